using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	/**
	 * Implementation of TCF server and TCP peer. The channel(s) are communicating over TCP/IP in server mode, i.e. it is 
	 * accepting incoming connections from remote clients.
	 */
	public class ServerTCP
	{
		/// <summary>
		/// Used as the "Name" attribute of every local peer and as the worker thread name.
		/// </summary>
		private readonly string name;
		private List<ServerPeer> peers;
		private Thread thread;
		private int localPort;
		private TcpListener server = null;

		/**
		 * Constructs and starts a new TCF server in background thread, only IPv4 TCP/IP is supported
		 * @param name BE name
		 * @param port the target port number
		 */

		public ServerTCP(string name, int port)
		{
			Protocol.Protocol.Debug(name + " port " + port);
			try
			{
				this.localPort = port;
				this.name = name;
				peers = new List<ServerPeer>();
				// Every unicast, multicast and anycast address of every interface becomes a local
				// peer, though the listener binds only to loopback.
				IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
				NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
				foreach (NetworkInterface nic in nics)
				{
					IPInterfaceProperties properties = nic.GetIPProperties();
					UnicastIPAddressInformationCollection unicastAddresses = properties.UnicastAddresses;
					foreach (IPAddressInformation addr in unicastAddresses)
					{
						// GetLocalPeer returns an existing peer for a repeated address, yet the
						// result is added again, so the list can hold the same peer more than
						// once.
						peers.Add(GetLocalPeer(addr.Address.ToString()));
					}
					MulticastIPAddressInformationCollection multicastAddresses = properties.MulticastAddresses;
					foreach (IPAddressInformation addr in multicastAddresses)
					{
						peers.Add(GetLocalPeer(addr.Address.ToString()));
					}
					IPAddressInformationCollection anycastAddresses = properties.AnycastAddresses;
					foreach (IPAddressInformation addr in anycastAddresses)
					{
						peers.Add(GetLocalPeer(addr.Address.ToString()));
					}
				}
				// The listener is created on the worker thread, so a bind failure there is not
				// seen by this constructor's catch.
				thread = new Thread(TCPServerThreadFunk);
				thread.Name = name;
				thread.IsBackground = true;
				thread.Start();
			} catch (Exception x)
			{
				Protocol.Protocol.Debug(x);
			}
		}

		/// <summary>
		/// Worker thread function
		/// </summary>
		public void TCPServerThreadFunk()
		{
			try
			{
				// Only IPv4 loopback connections are accepted.
				IPAddress localAddr = IPAddress.Parse("127.0.0.1");
				server = new TcpListener(localAddr, localPort);
				server.Start();
				while(true)
				{
					try{
						// Blocks until a client connects; Close stops the listener, which makes
						// this throw and ends the loop.
						TcpClient client = server.AcceptTcpClient();
						Socket socket = client.Client;
						// Channel creation is posted to the protocol dispatch thread rather than
						// done on this accept thread.
						Protocol.Protocol.InvokeLater(new CreateChannel(this, socket));
					}catch (Exception x) {
						Protocol.Protocol.InvokeLater(new ServerTCP.ProtocolLog("TCF Server thread aborted", x));
						break;
					}
				}
			} catch (SocketException e)
			{
				Console.WriteLine("SocketException: {0}", e);
			}
			finally
			{
				server.Stop();
			}
		}

		/// <summary>
		/// Peers are matched by the "Host" attribute, so one peer exists per address string.
		/// </summary>
		private ServerPeer GetLocalPeer(String addr)
		{
			// Search existing peer
			foreach (ServerPeer p in peers)
			{
				if (addr.Equals(p.GetAttributes()["Host"]))
				{
					return p;
				}
			}
			// Create new peer
			Dictionary<String, String> attrs = new Dictionary<String, String>();
			attrs.Add("ID", "TCP:" + addr + ":" + localPort.ToString());
			attrs.Add("Name", name);
			attrs.Add("OSName", Environment.OSVersion.ToString());
			attrs.Add("TransportName", "TCP");
			attrs.Add("Host", addr);
			attrs.Add("Port", localPort.ToString());
			ServerPeer peer = new ServerPeer(attrs);
			peers.Add(peer);
			return peer;
		}

		/// <summary>
		/// The local peer is keyed by the socket's remote address and the remote peer by its local
		/// address; on loopback both are usually the same IP.
		/// </summary>
		private IPeer GetLocalPeer(Socket socket)
		{
			return GetLocalPeer(((IPEndPoint)socket.RemoteEndPoint).Address.ToString());
		}

		private IPeer GetRemotePeer(Socket socket)
		{
			String ip = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
			// Reuses a peer the locator already knows for this host before making a new one.
			foreach (IPeer p in Protocol.Protocol.GetLocator().GetPeers().Values)
			{
				var pa = p.GetAttributes();
				
				if (ip.Equals(pa["Host"]))
				{
					return p;
				}
			}
			Dictionary<String, String> attrs = new Dictionary<String, String>();
			attrs.Add("ID", "TCP:" + ip + ":");
			attrs.Add("TransportName", "TCP");
			attrs.Add("Host", ip);
			return new RemotePeer(attrs);
		}

		/**
		 * Stop TCF server.
		 */
		public void Close()
		{
			// Peers are discarded before the listener is stopped; peers is then null, so a second
			// Close skips this block.
			if (peers != null)
			{
				foreach (ServerPeer peer in peers)
				{
					peer.DiscardPeer();
				}
				peers = null;
			}
			server.Stop();
			if (thread != null)
			{
				try
				{
					// Waits for the accept loop to end after the listener is stopped.
					thread.Join();
					thread = null;
				}
				catch (Exception x)
				{
					throw x;
				}
			}
		}

		/**
		 * Implementation of local TCP Peer. It extends AbstractPeer.
		 * Local TCP Peer listens on the preconfigured port for incoming TCF connections. Application can open multiple 
		 * channels to a single Local TCP Peer - every incoming connection is creating new channel.
		 */
		internal class ServerPeer : AbstractPeer
		{
			internal ServerPeer(Dictionary<String, String> attrs) : base(attrs) { }
		}

		/**
		 * Implementation of remote TCP Peer. It extends AbstractPeer.
		 */
		internal class RemotePeer : AbstractPeer
		{
			internal RemotePeer(Dictionary<String, String> attrs) : base(attrs) { }
		}
	
		private class CreateChannel : IRunnable
		{
			private ServerTCP serverTCP;
			private Socket socket;
			
			public CreateChannel(ServerTCP parentObj, Socket socket)
			{
				serverTCP = parentObj;
				this.socket = socket;
			}
			
			/// <summary>
			/// Runs on the dispatch thread; a failure is only logged, and the accepted socket is
			/// left as it is.
			/// </summary>
			public void Run()
			{
				try{
					new ChannelTCP(serverTCP.GetLocalPeer(socket), serverTCP.GetRemotePeer(socket), socket);
				} catch (System.Exception x) {
					Protocol.Protocol.Log("TCF Server: failed to create a channel", x);
				}
			}
		}

        private class ProtocolLog : IRunnable
        {
            private string txt;
            private Exception x;
            public ProtocolLog(string logTxt, Exception x)
            {
                this.txt = logTxt;
                this.x = x;
            }

            public void Run()
            {
                Protocol.Protocol.Log(txt, x);
            }
        }
    }
}
