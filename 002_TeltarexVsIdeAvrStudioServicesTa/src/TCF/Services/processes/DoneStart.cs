/*
 * Callback for IProcesses.start. It delivers an IToken, an Exception and an IProcessContext.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes
{
	public interface DoneStart 
	{
		void doneStart(IToken token, Exception error, IProcessContext process);
	}
}
