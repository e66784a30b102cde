/*
 * Peer events for ILocator listeners. Added and changed peers come as IPeer, while removals and
 * heartbeats come as id strings.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator
{
	public interface LocatorListener 
	{
		void PeerAdded(IPeer peer);

		void PeerChanged(IPeer peer);

		void PeerRemoved(String id);

		void PeerHeartBeat(String id);
	}
}
