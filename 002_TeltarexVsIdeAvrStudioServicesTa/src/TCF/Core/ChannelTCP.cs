using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	/// <summary>
	/// TCF channel over a TCP socket: a client made from host and port and opened with Connect,
	/// or the server side of a socket a listener accepted.
	/// </summary>
	public class ChannelTCP : StreamChannel
	{
		private readonly string host;
		private readonly int port;
		private Socket socket;
		private Stream inp;
		private Stream outp;

		public ChannelTCP(IPeer remote_peer, string host, int port, bool ssl) : base(remote_peer) {
			if (ssl) throw new NotSupportedException("TCF over SSL is not supported");
			this.host = host;
			this.port = port;
		}

		public ChannelTCP(IPeer local_peer, IPeer remote_peer, Socket socket) : base(local_peer, remote_peer) {
			IPEndPoint ep = (IPEndPoint)socket.RemoteEndPoint;
			host = ep.Address.ToString();
			port = ep.Port;
			SetSocket(socket);
			Start(0);
		}

		private void SetSocket(Socket socket) {
			this.socket = socket;
			socket.NoDelay = true;
			NetworkStream ns = new NetworkStream(socket, true);
			inp = new BufferedStream(ns);
			outp = new BufferedStream(ns);
		}

		/// <summary>
		/// Connects and says Hello. Off the dispatch thread it waits for the peer's Hello and
		/// returns whether the channel opened within msecsTimeout; on the dispatch thread, or with
		/// no timeout, it returns once connected and the channel opens later.
		/// </summary>
		public bool Connect(int msecsTimeout) {
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try {
				IAsyncResult ar = s.BeginConnect(host, port, null, null);
				if (!ar.AsyncWaitHandle.WaitOne(msecsTimeout > 0 ? msecsTimeout : System.Threading.Timeout.Infinite)) {
					s.Close();
					return false;
				}
				s.EndConnect(ar);
			}
			catch (Exception x) {
				Protocol.Protocol.Log("Cannot connect to " + GetHostString(), x);
				s.Close();
				return false;
			}
			SetSocket(s);
			Start(msecsTimeout);
			if (msecsTimeout <= 0 || Protocol.Protocol.IsDispatchThread()) return true;
			if (WaitOpen(msecsTimeout)) return true;
			Terminate(new TimeoutException("No Hello from " + GetHostString()));
			return false;
		}

		public string GetHostString() {
			return host + ":" + port;
		}

		/// <summary>
		/// The endpoint of this channel, for handing it on to another program.
		/// </summary>
		public Dictionary<string, object> Serialize() {
			Dictionary<string, object> map = new Dictionary<string, object>();
			map.Add("TransportName", "TCP");
			map.Add("Host", host);
			map.Add("Port", port);
			return map;
		}

		protected override int Get() {
			return inp.ReadByte();
		}

		protected override void Put(int n) {
			outp.WriteByte((byte)n);
		}

		protected override void Flush() {
			outp.Flush();
		}

		protected override void Stop() {
			if (socket == null) return;
			try {
				socket.Shutdown(SocketShutdown.Both);
			}
			catch (SocketException) {
			}
			socket.Close();
		}
	}
}
