/*
 * Callback for IProcesses.getEnvironment. It delivers an IToken, an Exception and the environment
 * as a string-to-string dictionary.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes
{
	public interface DoneGetEnvironment 
	{
		void doneGetEnvironment(IToken token, Exception error, Dictionary<String,String> environment);
	}
}
