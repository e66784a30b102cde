/*
 * Callback contract passed to IDiagnostics.DisposeTestStream. Its method gets an IToken and an
 * Exception and no other result.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics
{
	public interface DoneDisposeTestStream 
	{
		void DoneDisposeTestStream(IToken token, Exception error);
	}
}
