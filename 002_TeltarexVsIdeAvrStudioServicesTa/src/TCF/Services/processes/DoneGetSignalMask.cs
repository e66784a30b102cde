/*
 * Callback for IProcesses.getSignalMask. It gives dont_stop, dont_pass and pending as three ints.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes
{
	public interface DoneGetSignalMask 
	{
		void doneGetSignalMask(IToken token, Exception error, int dont_stop, int dont_pass, int pending);
	}
}
