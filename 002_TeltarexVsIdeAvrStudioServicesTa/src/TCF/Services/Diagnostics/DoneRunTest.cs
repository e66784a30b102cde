/*
 * Callback contract for IDiagnostics.RunTest. It returns a token, an Exception and a contextId
 * string.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics
{
	public interface DoneRunTest 
	{
		void DoneRunTest(IToken token, Exception error, String contextId);
	}
}
