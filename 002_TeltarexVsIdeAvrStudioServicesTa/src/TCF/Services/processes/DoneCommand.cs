/*
 * Callback shared by IProcesses.setSignalMask and IProcesses.signal. It receives an IToken and an
 * Exception.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes
{
	public interface DoneCommand 
	{
		void doneCommand(IToken token, Exception error);
	}
}
