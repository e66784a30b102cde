/*
 * Mirrors the remote Locator's peer table. The event listener registered at construction updates
 * the peers dictionary from peerAdded, peerChanged and peerRemoved events and notifies the
 * listeners. Redirect and Sync send commands whose replies reach the caller's callback through
 * LocatorCommand. GetPeers returns a copy, so callers cannot change the table.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
	/// <summary>
	/// The Locator service of the other end of a channel. It learns that end's peers from its
	/// peerAdded/peerChanged/peerRemoved events and passes them on to the listeners.
	/// </summary>
	public class LocatorProxy : ILocator
	{
		private readonly IChannel channel;
		/// <summary>
		/// Keyed by peer ID; peerAdded and peerChanged both store by ID, so a repeated ID replaces
		/// the earlier peer object.
		/// </summary>
		private readonly Dictionary<string, IPeer> peers = new Dictionary<string, IPeer>();
		private readonly List<LocatorListener> listeners = new List<LocatorListener>();

		public LocatorProxy(IChannel channel) {
			this.channel = channel;
			channel.AddEventListener(GetName(), new EventListener(this));
		}

		public string GetName() {
			return "Locator";
		}

		public Dictionary<string, IPeer> GetPeers() {
			return new Dictionary<string, IPeer>(peers);
		}

		public IToken Redirect(string peerId, DoneRedirect done) {
			return new LocatorCommand(channel, this, "redirect", new object[] { peerId }, done, null).token;
		}

		public IToken Sync(DoneSync done) {
			return new LocatorCommand(channel, this, "sync", null, null, done).token;
		}

		public void AddListener(LocatorListener listener) {
			listeners.Add(listener);
		}

		public void RemoveListener(LocatorListener listener) {
			listeners.Remove(listener);
		}

		private class LocatorCommand : Command
		{
			private readonly DoneRedirect redirect;
			private readonly DoneSync sync;

			internal LocatorCommand(IChannel channel, IService service, string command, object[] args, DoneRedirect redirect, DoneSync sync) {
				this.redirect = redirect;
				this.sync = sync;
				Send(channel, service, command, args);
			}

			/// <summary>
			/// A sync reply reports only completion: any error or returned values are dropped.
			/// </summary>
			public override void Done(Exception error, object[] args) {
				if (sync != null) {
					sync.DoneSync(token);
					return;
				}
				// With no transport error, the first reply value is the peer's error object; a
				// null value or an empty reply gives a null error, which tells the callback the
				// redirect succeeded.
				if (error == null) error = ToError(args.Length > 0 ? args[0] : null);
				redirect.DoneRedirect(token, error);
			}
		}

		/// <summary>
		/// A peer the other end knows; channels to it open through this side's transports.
		/// </summary>
		private class Peer : AbstractPeer
		{
			internal Peer(Dictionary<string, string> attrs) : base(attrs, false) {
			}
		}

		private class EventListener : IEventListener
		{
			private readonly LocatorProxy locator;

			internal EventListener(LocatorProxy locator) {
				this.locator = locator;
			}

			public void Event(string name, byte[] data) {
				object[] args = JSON.ParseSequence(data);
				if (name == "peerAdded" || name == "peerChanged") {
					Dictionary<string, string> attrs = new Dictionary<string, string>();
					// Attribute values that are not strings become null.
					foreach (KeyValuePair<string, object> e in (Dictionary<string, object>)args[0]) attrs[e.Key] = e.Value as string;
					Peer peer = new Peer(attrs);
					locator.peers[peer.GetID()] = peer;
					// ToArray takes a snapshot, so a callback can add or remove listeners without
					// breaking the loop.
					foreach (LocatorListener l in locator.listeners.ToArray()) {
						if (name == "peerAdded") l.PeerAdded(peer);
						else l.PeerChanged(peer);
					}
				}
				else if (name == "peerRemoved") {
					// Removing an ID that was never added changes nothing, but listeners are still
					// told.
					string id = (string)args[0];
					locator.peers.Remove(id);
					foreach (LocatorListener l in locator.listeners.ToArray()) l.PeerRemoved(id);
				}
				else if (name == "peerHeartBeat") {
					// Heartbeats leave the peer table untouched and are only forwarded; event
					// names not matched here are ignored.
					foreach (LocatorListener l in locator.listeners.ToArray()) l.PeerHeartBeat((string)args[0]);
				}
			}
		}
	}
}
