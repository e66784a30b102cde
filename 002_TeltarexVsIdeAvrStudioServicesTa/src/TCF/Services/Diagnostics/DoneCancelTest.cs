/*
 * Callback contract passed to IDiagnostics.CancelTest. Its one method receives an IToken and an
 * Exception.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics
{
	public interface DoneCancelTest 
	{
		void DoneCancelTest(IToken token, Exception error);
	}
}
