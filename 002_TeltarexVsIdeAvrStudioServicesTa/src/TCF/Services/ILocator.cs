/*
 * Locator service. It returns known peers as a dictionary keyed by string and starts
 * callback-based Redirect and Sync requests, which report through DoneRedirect and DoneSync. It
 * also manages LocatorListener registrations.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface ILocator : IService
	{
		Dictionary<String, IPeer> GetPeers();
		IToken Redirect(String peerId, DoneRedirect done);
		IToken Sync(DoneSync done);		
		void AddListener(LocatorListener listener);
		void RemoveListener(LocatorListener listener);
	}
}
