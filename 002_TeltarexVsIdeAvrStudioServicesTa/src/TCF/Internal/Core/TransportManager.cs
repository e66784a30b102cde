using System;
using System.Collections.Generic;
using System.Linq;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core
{
	/**
	 * TransportManager manages transport protocols instances.
	 */
	public class TransportManager
	{
		/**
		 * All open channels.
		 */
		private static ICollection<AbstractChannel> channels;

		/**
		 * Channel open listeners.
		 */
		private static ICollection<ChannelOpenListener> listeners;

		/**
		 * Transports indexed by transport names.
		 */
		private static Dictionary<String, ITransportProvider> transports;

        #region nested types

        /// <summary>
        /// Requires both "Host" and "Port" attributes; the port must parse as an int or Int32.Parse
        /// throws.
        /// </summary>
        private class TCPTransportProvider : ITransportProvider
        {
            public TCPTransportProvider()
            {
                Protocol.Protocol.Debug("Creating new TCPTransportProvider");
            }

            public string GetName()
            {
                return "TCP";
            }

            public IChannel OpenChannel(IPeer peer, int msecsTimeout)
            {
                Dictionary<string, string> p = peer.GetAttributes();
                if (!p.ContainsKey("Host"))
                {
                    throw new Exception("No host name");
                }
                if (!p.ContainsKey("Port"))
                {
                    throw new Exception("No port number");
                }
                string host = p["Host"];
                string port = p["Port"];
                ChannelTCP channel = new ChannelTCP(peer, host, Int32.Parse(port), false);
                // A failed connect within the timeout gives null rather than an exception.
                if (channel.Connect(msecsTimeout) == false)
                {
                    return null;
                }
                return channel;
            }
        }

        private class LoopTransportProvider : ITransportProvider
        {
            public LoopTransportProvider()
            {
                Protocol.Protocol.Debug("Creating new LoopTransportProvider");
            }

            public string GetName()
            {
                return "Loop";
            }

            public IChannel OpenChannel(IPeer peer, int msecsTimeout)
            {
                return new ChannelLoop(peer);
            }
        }

        /**
	    * Own implementation of the DoneSync callback method.
	    */
        private class DoneSyncInstance : Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator.DoneSync
        {
            private HashSet<IToken> set;
            private IRunnable done;

            internal DoneSyncInstance(HashSet<IToken> set, IRunnable done)
            {
                this.set = set;
                this.done = done;
            }
			
            /// <summary>
            /// Runs done once, when the last pending token completes; a token not in the set still
            /// triggers done if the set is empty.
            /// </summary>
            public void DoneSync(IToken token)
            {
                set.Remove(token);
                if (set.Count == 0)
                    done.Run();
            }
        }
        #endregion

		 /// <summary>
		 /// Both built-in transports are registered here; adding another provider named "TCP" or
		 /// "Loop" throws.
		 /// </summary>
		 static TransportManager() 
		 {
			channels = new LinkedList<AbstractChannel>();
			listeners = new LinkedList<ChannelOpenListener>();
			transports = new Dictionary<string,ITransportProvider>();
			AddTransportProvider(new TCPTransportProvider());
			AddTransportProvider(new LoopTransportProvider());
		}

        /**
		 * Add a new transport to the protocol stack.
		 * @param transport - a new transport.
		 */
        public static void AddTransportProvider(ITransportProvider transport)
        {
            String name = transport.GetName();
            if (transports.ContainsKey(name))
                throw new Exception("Already registered: " + name);
            transports.Add(name, transport);
        }

        /**
		 * Remove a transport from the protocol stack.
		 * @param transport - the transport to be removed.
		 */
        public static void RemoveTransportProvider(ITransportProvider transport)
        {
            String name = transport.GetName();
            // Throws KeyNotFoundException if no transport has this name; another provider under
            // the same name is left registered.
            var current = transports[name];
            if (current == transport)
                transports.Remove(name);
        }

        /**
		 * Open a channel to a given peer, using the peer's transport name.
		 * Returns null if failed to open the channel before timeout.
		 * @param peer
		 * @return new channel or null
		 */
        public static IChannel OpenChannel(IPeer peer, int msecsTimeout)
        {
            String transport = peer.GetTransportName();
            if (transport == null) 
                throw new Exception("No transport name");
            if (!transports.ContainsKey(transport))
                throw new Exception("Unknown transport name: " + transport);
            var tp = transports[transport];
            return tp.OpenChannel(peer, msecsTimeout);
        }

		/**
		 * Called when a channel is open.
		 * This is done automatically by AbstractIChannel class.
		 * @param channel
		 */
        public static void ChannelOpened(AbstractChannel channel)
        {
            // Listener failures are logged so one bad listener does not stop the rest.
            channels.Add(channel);
            foreach (ChannelOpenListener listener in listeners)
            {
                try
                {
                    listener.OnChannelOpen(channel);
                }
                catch (Exception x)
                {
                    Protocol.Protocol.Log("Exception in channel listener", x);
                }
            }
        }

		/**
		 * Called when a channel is closed.
		 * This is done automatically by AbstractIChannel class.
		 * @param channel
		 */
        public static void ChannelClosed(AbstractChannel channel, Exception x)
        {
            channels.Remove(channel);
        }

		/**
		 * Return all open channels.
		 * @return  array of currently open channels.
		 */
        public static IChannel[] GetOpenChannels()
        {
            return channels.ToArray();
        }

        /**
         * Add a listener for open channels.
         * @param listener
         */
        public static void AddChannelOpenListener(ChannelOpenListener listener)
        {
            listeners.Add(listener);
        }

        public static void RemoveChannelOpenListener(ChannelOpenListener listener)
        {
            listeners.Remove(listener);
        }

        public static void PeerDisposed(AbstractPeer peer)
        {
            Exception x = null;
            // A copy is iterated because Terminate may remove the channel from channels.
            foreach (AbstractChannel c in channels.ToList().Where(channel => channel.GetRemotePeer() == peer))
            {
                    // One exception instance is created lazily and shared by all terminated
                    // channels.
                    c.Terminate(x ?? (x = new Exception("Peer is disposed")));
            }
        }
   
        public static void SendEvent(string service_name, string event_name, byte[] data)
        {
		    // Only channels that have a local service with this name get the event.
		    foreach (AbstractChannel c in channels) {
			    IService service = c.GetLocalService(service_name);
			    if (service != null) c.SendEvent(service, event_name, data);
		    }
	    }

        /**
	    * Wait for all remote TCF services to execute commands issued so far.
	    * When all pending commands are completed, 'done' runnable is posted on TCF event dispatch thread.
	        *
	    * Can be used as a high level alternative to synchronization messages in Protocol API.
	    *
	    * If notification service events are not delivered over TCF channels then
	    * Diagnostics.sync()/ Locator.SyncDone() might not be enough to guarantee that event processing is finished.
	    * Such case client code can use registered event listeners to find
	    * out when all events are delivered.
	    */
        public static void Sync(IRunnable done)
        {
            // Tokens are collected from every channel whose remote side has a Locator; done runs
            // when all have replied.
            HashSet<IToken> tokenSet = new HashSet<IToken>();
            Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator.DoneSync d = new DoneSyncInstance(tokenSet, done);
            foreach (var channel in channels)
            {
                Type type = typeof (Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.ILocator);
                Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.ILocator locator = 
                    (Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.ILocator)channel.GetRemoteService(type);

                if (locator != null)
                    tokenSet.Add(locator.Sync(d));
            }
            // With no channel to wait for, done is still posted asynchronously instead of run
            // inline.
            if (tokenSet.Count == 0) Protocol.Protocol.InvokeLater(done);
        }
    }
}
