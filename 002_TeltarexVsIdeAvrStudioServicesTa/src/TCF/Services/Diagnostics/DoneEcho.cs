/*
 * Callback contract for IDiagnostics.Echo. It hands back an IToken, an Exception and a string
 * result.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics
{
	public interface DoneEcho 
	{
		void DoneEcho(IToken token, Exception error, String s);
	}
}
