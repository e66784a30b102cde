/*
 * Callback contract for IDiagnostics.GetSymbol. It delivers an IToken, an Exception and an ISymbol
 * from the Diagnostics namespace.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics
{
	public interface DoneGetSymbol 
	{
		void DoneGetSymbol(IToken token, Exception error, ISymbol symbol);
	}
}
