using System;
using System.Collections.Generic;
using System.Linq;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Local;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	/// <summary>
	/// A peer described by its attributes. It registers with the local locator when made, and
	/// the locator's listeners and the channels offering Locator hear of its changes.
	/// </summary>
	public class AbstractPeer : IPeer
	{
		private Dictionary<string, string> attrs;

		public AbstractPeer(Dictionary<string, string> attrs) : this(attrs, true) {
		}

		/// <summary>
		/// A peer that the other end of a channel told of is not registered with this side's locator.
		/// </summary>
		protected AbstractPeer(Dictionary<string, string> attrs, bool register) {
			this.attrs = attrs;
			if (register) LocatorService.AddPeer(this);
		}

		public Dictionary<string, string> GetAttributes() {
			return attrs;
		}

		private string Get(string key) {
			string s;
			attrs.TryGetValue(key, out s);
			return s;
		}

		public string GetID() {
			return Get(IPeerAttributes.ATTR_ID);
		}

		public string GetName() {
			return Get(IPeerAttributes.ATTR_NAME);
		}

		public string GetOSName() {
			return Get(IPeerAttributes.ATTR_OS_NAME);
		}

		public string GetTransportName() {
			return Get(IPeerAttributes.ATTR_TRANSPORT_NAME);
		}

		public virtual IChannel OpenChannel(int msecsTimeout) {
			return TransportManager.OpenChannel(this, msecsTimeout);
		}

		/// <summary>
		/// Called when a channel to this peer has closed.
		/// </summary>
		public virtual void OnChannelTerminated() {
		}

		/// <summary>
		/// Unregisters the peer and terminates the channels open to it.
		/// </summary>
		public virtual void DiscardPeer() {
			LocatorService.RemovePeer(this);
			TransportManager.PeerDisposed(this);
		}

		/// <summary>
		/// New attributes are announced as a change; the same ones as a heart beat.
		/// </summary>
		public virtual void UpdateAttributes(Dictionary<string, string> attrs) {
			bool same = attrs.Count == this.attrs.Count && !attrs.Except(this.attrs).Any();
			this.attrs = attrs;
			if (same) {
				foreach (LocatorListener l in LocatorService.GetListeners().ToArray()) Notify(() => l.PeerHeartBeat(GetID()));
				return;
			}
			foreach (LocatorListener l in LocatorService.GetListeners().ToArray()) Notify(() => l.PeerChanged(this));
			SendLocatorEvent("peerChanged", attrs);
		}

		public void SendPeerAddedEvent() {
			foreach (LocatorListener l in LocatorService.GetListeners().ToArray()) Notify(() => l.PeerAdded(this));
			SendLocatorEvent("peerAdded", attrs);
		}

		public void SendPeerRemovedEvent() {
			foreach (LocatorListener l in LocatorService.GetListeners().ToArray()) Notify(() => l.PeerRemoved(GetID()));
			SendLocatorEvent("peerRemoved", GetID());
		}

		/// <summary>
		/// Tells the channels that offer Locator. Channels are opened and closed on the dispatch
		/// thread, so the event is sent from there.
		/// </summary>
		private static void SendLocatorEvent(string name, object arg) {
			byte[] data = JSON.ToJSONSequence(new object[] { arg });
			if (Protocol.Protocol.IsDispatchThread()) Protocol.Protocol.SendEvent("Locator", name, data);
			else if (Protocol.Protocol.GetEventQueue() != null) Protocol.Protocol.InvokeLater(new LocatorEvent(name, data));
		}

		private class LocatorEvent : IRunnable
		{
			private readonly string name;
			private readonly byte[] data;

			internal LocatorEvent(string name, byte[] data) {
				this.name = name;
				this.data = data;
			}

			public void Run() {
				Protocol.Protocol.SendEvent("Locator", name, data);
			}
		}

		private static void Notify(Action call) {
			try {
				call();
			}
			catch (Exception x) {
				Protocol.Protocol.Log("Exception in locator listener", x);
			}
		}
	}
}
