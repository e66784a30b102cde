/*
 * Callback passed to ILocator.Redirect. It receives an IToken and an Exception.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator
{
	public interface DoneRedirect 
	{
		void DoneRedirect(IToken token, Exception error);
	}
}
