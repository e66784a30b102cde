/*
 * Callback contract for IDiagnostics.EchoFP. It is shaped like DoneEcho, but its result is a
 * double instead of a string.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics
{
	public interface DoneEchoFP 
	{
		void DoneEchoFP(IToken token, Exception error, double n);
	}
}
