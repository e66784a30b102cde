// Stand-in for the backend TCF agent's transport: a TCP server on 127.0.0.1 speaking TCF messages
// (fields separated by \0: C command, R result, N unknown command, E event) in the ESC-framed
// stream of the client's StreamChannel (ESC 0 = literal ESC, ESC 1 = end of message, ESC 2 = end
// of stream). It greets every client with `E Locator Hello [services]` and hands commands to
// SimulatedTarget.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TcfBackend
{
	public class TcfServer : IDisposable
	{
		public const int ESC = 3;
		private readonly TcpListener _listener;
		private readonly List<Channel> _channels = new List<Channel>();

		public SimulatedTarget Target { get; private set; }

		public string[] Services = { "Locator", "Tool", "Device", "Memory", "Processes", "Modules", "Stream", "Diagnostics" };

		public TcfServer(int port)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			Target = new SimulatedTarget(this);
		}

		public int Port
		{
			get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			_listener.Start();
			new Thread(AcceptLoop) { IsBackground = true, Name = "TCF accept" }.Start();
		}

		private void AcceptLoop()
		{
			while (true)
			{
				TcpClient client;
				try { client = _listener.AcceptTcpClient(); }
				catch (Exception) { return; }
				var channel = new Channel(this, client);
				lock (_channels) _channels.Add(channel);
				new Thread(channel.Run) { IsBackground = true, Name = "TCF channel" }.Start();
			}
		}

		/// <summary>Sends an event to every open channel.</summary>
		public void SendEvent(string service, string name, params object[] args)
		{
			Channel[] channels;
			lock (_channels) channels = _channels.ToArray();
			foreach (var c in channels)
				c.Send("E", service, name, args);
		}

		public void Dispose()
		{
			_listener.Stop();
			lock (_channels)
			{
				foreach (var c in _channels.ToArray())
					c.Close();
				_channels.Clear();
			}
		}

		internal void Remove(Channel channel)
		{
			lock (_channels) _channels.Remove(channel);
		}

		/// <summary>Turns a parsed JSON value into the plain objects the handlers use.</summary>
		internal static object Plain(JToken t)
		{
			switch (t.Type)
			{
				case JTokenType.Object:
					return ((JObject)t).Properties().ToDictionary(p => p.Name, p => Plain(p.Value));
				case JTokenType.Array:
					return t.Select(Plain).ToList();
				case JTokenType.Integer:
					return t.Value<long>();
				case JTokenType.Float:
					return t.Value<double>();
				case JTokenType.Null:
					return null;
				default:
					return ((JValue)t).Value;
			}
		}

		internal class Channel
		{
			private readonly TcfServer _server;
			private readonly TcpClient _client;
			private readonly Stream _stream;

			public Channel(TcfServer server, TcpClient client)
			{
				_server = server;
				_client = client;
				_stream = client.GetStream();
			}

			public void Run()
			{
				Send("E", "Locator", "Hello", new object[] { _server.Services });
				var msg = new MemoryStream();
				var input = new BufferedStream(_stream);
				try
				{
					while (true)
					{
						int b = input.ReadByte();
						if (b < 0)
							break;
						if (b != ESC)
						{
							msg.WriteByte((byte)b);
							continue;
						}
						int b2 = input.ReadByte();
						if (b2 == 0)
							msg.WriteByte(ESC);
						else if (b2 == 1)
						{
							Handle(msg.ToArray());
							msg.SetLength(0);
						}
						else
							break;
					}
				}
				catch (IOException) { }
				catch (ObjectDisposedException) { }
				Close();
			}

			private void Handle(byte[] message)
			{
				string[] fields = Encoding.UTF8.GetString(message).Split('\0');
				// Anything but a command, such as an event the client sends, is dropped here,
				// while a TCF agent passes incoming events on to its listeners.
				if (fields.Length < 4 || fields[0] != "C")
					return;
				string token = fields[1];
				object[] reply;
				try
				{
					object[] args = fields.Skip(4).Where(f => f.Length > 0)
						.Select(f => Plain(JToken.Parse(f))).ToArray();
					reply = _server.Target.Command(fields[2], fields[3], args);
				}
				catch (JsonException x)
				{
					reply = new object[] { new SimulatedTarget.TcfException(2, x.Message).Report(), null };
				}
				if (reply == null)
					Send("N", token, null, null);
				else
					Send("R", token, null, reply);
			}

			/// <summary>
			/// Writes one message: the type, the header fields and each value as JSON, all ended by
			/// \0, then ESC 1.
			/// </summary>
			public void Send(string type, string field1, string field2, object[] values)
			{
				var text = new StringBuilder(type).Append('\0').Append(field1).Append('\0');
				if (field2 != null)
					text.Append(field2).Append('\0');
				if (values != null)
					foreach (var v in values)
						text.Append(JsonConvert.SerializeObject(v)).Append('\0');
				byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
				var frame = new MemoryStream(bytes.Length + 16);
				foreach (byte b in bytes)
				{
					frame.WriteByte(b);
					if (b == ESC)
						frame.WriteByte(0);
				}
				frame.WriteByte(ESC);
				frame.WriteByte(1);
				try
				{
					lock (this)
					{
						_stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
						_stream.Flush();
					}
				}
				catch (Exception) { }
			}

			public void Close()
			{
				_server.Remove(this);
				_client.Close();
			}
		}
	}
}
