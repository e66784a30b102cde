/*
 * Callback for IProcesses.getChildren. It delivers an IToken, an Exception and a string array of
 * context ids.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes
{
	public interface DoneGetChildren 
	{
		void doneGetChildren(IToken token, Exception error, String[] context_ids);
	}
}
