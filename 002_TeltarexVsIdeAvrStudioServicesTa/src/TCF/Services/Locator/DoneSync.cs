/*
 * Callback passed to ILocator.Sync. Its method receives only an IToken, with no Exception.
 */
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator
{
	public interface DoneSync 
	{
		void DoneSync(IToken token);
	}
}
