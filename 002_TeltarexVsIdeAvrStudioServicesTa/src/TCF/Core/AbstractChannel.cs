/*
 * A receiver thread collects bytes from the subclass stream into messages and queues each one to
 * the protocol dispatch thread. There, HandleMessage splits off the header fields and routes the
 * message by type: commands go to command servers, R, P and N go to the waiting command token in
 * out_tokens, and events go to listeners or to OnHello. Outgoing messages are written whole under
 * out_lock, and SendCommand records the token before writing so the reply can find it. Shutdown
 * closes the channel once; OnClosed then fails the pending commands and tells the managers and
 * listeners. ParseResult turns parsed reply maps into typed objects through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Local;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	/// <summary>
	/// A TCF channel over a byte stream that subclasses provide. Each message is a type char
	/// (C command, R result, P progress, E event, N unknown command, F flow) followed by
	/// NUL-terminated fields and ends with the end-of-message marker (-2). The channel opens when
	/// the peer's "Locator Hello" event, listing its services, arrives. Received messages are
	/// handled on the protocol dispatch thread.
	/// </summary>
	public abstract partial class AbstractChannel : IChannel
	{
		/// <summary>
		/// The state a channel must be in for commands to be sent.
		/// </summary>
		public const int REQUEST_COMPLETE = IChannelConstants.STATE_OPEN;

		/// <summary>
		/// Set when a reply cannot be parsed, to release anyone waiting on the channel.
		/// </summary>
		public readonly EventWaitHandle TransactionWaitHandle = new AutoResetEvent(false);

		public interface TraceListener
		{
			/// <summary>
			/// Called on the dispatch thread for each parsed message, before it is routed or
			/// forwarded. token, service and name are null where the message type has no such
			/// field, and data is null for N messages or when no bytes follow the header.
			/// </summary>
			void OnMessageReceived(char type, string token, string service, string name, byte[] data);
			/// <summary>
			/// Called only after the whole message was written and flushed; a closed channel or a
			/// failed write skips it.
			/// </summary>
			void OnMessageSent(char type, string token, string service, string name, byte[] data);
			/// <summary>
			/// Called last in OnClosed, after the channel listeners; error is null after Close().
			/// </summary>
			void OnChannelClosed(Exception error);
		}

		/// <summary>
		/// Static, so Token creation in SendCommand is serialized across all channels, not just
		/// this one.
		/// </summary>
		private static readonly object token_lock = new object();

		private readonly IPeer local_peer;
		private readonly IPeer remote_peer;
		/// <summary>
		/// Volatile because the receiver thread, the open timer and callers read it without a lock.
		/// OnHello moves it to OPEN, Redirect back to OPENING, and Shutdown to CLOSED once.
		/// </summary>
		private volatile int state = IChannelConstants.STATE_OPENING;
		/// <summary>
		/// Keeps the bytes of messages from different threads from interleaving. Shutdown sets
		/// CLOSED under the same lock, so nothing is written after the end of stream.
		/// </summary>
		private readonly object out_lock = new object();
		/// <summary>
		/// Set on the first open or on close and never reset, so later WaitOpen calls return at
		/// once.
		/// </summary>
		private readonly ManualResetEvent open_or_closed = new ManualResetEvent(false);
		/// <summary>
		/// Set at the first Hello; the Hello after a redirect only renews the remote services.
		/// </summary>
		private bool announced;

		/// <summary>
		/// Filled by ServiceManager in the constructor; its keys are the service names announced in
		/// Hello.
		/// </summary>
		private readonly Dictionary<string, IService> local_services = new Dictionary<string, IService>();
		/// <summary>
		/// Replaced as a whole on each Hello rather than edited in place.
		/// </summary>
		private Dictionary<string, IService> remote_services = new Dictionary<string, IService>();
		/// <summary>
		/// Entries here take precedence over remote_services in GetRemoteService(Type).
		/// </summary>
		private readonly Dictionary<Type, IService> service_proxies = new Dictionary<Type, IService>();
		/// <summary>
		/// One server per service name; adding again replaces the earlier one.
		/// </summary>
		private readonly Dictionary<string, ICommandServer> command_servers = new Dictionary<string, ICommandServer>();
		private readonly Dictionary<string, List<IEventListener>> event_listeners = new Dictionary<string, List<IEventListener>>();
		private readonly List<IChannelListener> channel_listeners = new List<IChannelListener>();
		private readonly List<TraceListener> trace_listeners = new List<TraceListener>();
		/// <summary>
		/// Commands still awaiting R or N, keyed by token id. It is locked because SendCommand may
		/// run off the dispatch thread while HandleMessage and OnClosed remove entries.
		/// </summary>
		private readonly Dictionary<string, Token> out_tokens = new Dictionary<string, Token>();

		/// <summary>
		/// Set by ChannelProxy: received messages then go to the other channel.
		/// </summary>
		internal ChannelProxy proxy;

		protected AbstractChannel(IPeer remote_peer) : this(LocatorService.GetLocalPeer(), remote_peer) {
		}

		protected AbstractChannel(IPeer local_peer, IPeer remote_peer) {
			this.local_peer = local_peer;
			this.remote_peer = remote_peer;
			// Runs in the base constructor, so the local services exist before any subclass code
			// starts the channel.
			ServiceManager.OnChannelCreated(this, local_services);
		}

		protected abstract int Read();
		protected abstract void Write(int n);
		protected abstract void Write(byte[] buf);
		protected abstract void Flush();
		protected abstract void Stop();

		/// <summary>
		/// Starts reading and says Hello. A channel still not open after msecsTimeout ms
		/// (when positive) is terminated.
		/// </summary>
		protected void Start(int msecsTimeout) {
			Thread input = new Thread(InputLoop);
			input.Name = "TCF Channel Receiver";
			// A background thread does not keep the process alive.
			input.IsBackground = true;
			input.Start();
			// The Hello body is a one-element JSON sequence holding the collection of local
			// service names.
			WriteMessage('E', null, "Locator", "Hello", JSON.ToJSONSequence(new object[] { local_services.Keys }));
			if (msecsTimeout > 0) {
				// One-shot check: it terminates the channel only if no Hello has opened it by
				// then.
				Protocol.Protocol.WaitThenInvoke(msecsTimeout, new Runner(delegate {
					if (state == IChannelConstants.STATE_OPENING)
						Terminate(new TimeoutException("Channel open timeout"));
				}));
			}
		}

		/// <summary>
		/// Waits until the channel is open or closed; false when it is not open by then.
		/// </summary>
		protected bool WaitOpen(int msecsTimeout) {
			// The wait result is ignored; the state decides, so a time-out and a close both give
			// false.
			open_or_closed.WaitOne(msecsTimeout);
			return state == IChannelConstants.STATE_OPEN;
		}

		private void InputLoop() {
			Exception error = null;
			try {
				MemoryStream msg = new MemoryStream();
				for (;;) {
					// Read gives a byte (0 to 255), -1 for end of stream, or -2 for the
					// end-of-message marker.
					int n = Read();
					if (n == -1) break;
					if (n == -2) {
						// The array is copied out before the buffer is cleared, so the queued
						// handler owns its bytes while the buffer is reused.
						byte[] bytes = msg.ToArray();
						msg.SetLength(0);
						Protocol.Protocol.InvokeLater(new Runner(delegate { HandleMessage(bytes); }));
					}
					else {
						msg.WriteByte((byte)n);
					}
				}
			}
			catch (Exception x) {
				error = x;
			}
			// End of stream or a read error closes the channel without sending end of stream;
			// error stays null on a plain end.
			if (state != IChannelConstants.STATE_CLOSED) Shutdown(error, false);
		}

		/// <summary>
		/// Returns the text up to the next NUL, or to the end, and moves pos past it. For
		/// "R\012\0…" with pos 2 it returns "12" and leaves pos at 5; it returns null once pos is
		/// past the end.
		/// </summary>
		private static string NextField(byte[] msg, ref int pos) {
			if (pos >= msg.Length) return null;
			int end = pos;
			while (end < msg.Length && msg[end] != 0) end++;
			string s = Encoding.UTF8.GetString(msg, pos, end - pos);
			pos = end + 1;
			return s;
		}

		private void HandleMessage(byte[] msg) {
			if (msg.Length == 0) return;
			try {
				char type = (char)msg[0];
				// Skips the type char and the NUL that WriteMessage writes after it.
				int pos = 2;
				string token = null, service = null, name = null;
				// C carries token, service and name; R, P and N carry a token; E carries service
				// and name; F carries none.
				if (type == 'C' || type == 'R' || type == 'P' || type == 'N') token = NextField(msg, ref pos);
				if (type == 'C' || type == 'E') {
					service = NextField(msg, ref pos);
					name = NextField(msg, ref pos);
				}
				byte[] data = null;
				// Whatever follows the header fields is the data; N never keeps any.
				if (type != 'N' && pos < msg.Length) {
					data = new byte[msg.Length - pos];
					Array.Copy(msg, pos, data, 0, data.Length);
				}
				foreach (TraceListener l in trace_listeners.ToArray()) l.OnMessageReceived(type, token, service, name, data);
				bool hello = type == 'E' && service == "Locator" && name == "Hello";
				if (proxy != null) {
					proxy.Forward(this, msg);
					// With a proxy, messages are only forwarded. Hello is still handled here so
					// this channel opens.
					if (!hello) return;
				}
				switch (type) {
				case 'C':
					ICommandServer server;
					// The token is rebuilt from the received id, so SendResult or RejectCommand
					// can echo it back.
					Token t = new Token(Encoding.UTF8.GetBytes(token));
					if (command_servers.TryGetValue(service, out server)) server.Command(t, name, data);
					else RejectCommand(t);
					break;
				case 'R':
				case 'P':
				case 'N':
					Token cmd;
					lock (out_tokens) {
						// An unknown token throws, which terminates the channel through the catch
						// below.
						if (!out_tokens.TryGetValue(token, out cmd)) throw new IOException("Invalid token received: " + token);
						// P keeps the token because more progress or the final result follows.
						if (type != 'P') out_tokens.Remove(token);
					}
					if (type == 'R') cmd.GetListener().CmdResult(cmd, data);
					else if (type == 'P') cmd.GetListener().Progress(cmd, data);
					else cmd.GetListener().Terminated(cmd, new ErrorReport("Command is not recognized", IErrorReportConstants.TCF_ERROR_INV_COMMAND));
					break;
				case 'E':
					if (hello) {
						OnHello(JSON.ParseSequence(data));
					}
					else {
						List<IEventListener> list;
						if (event_listeners.TryGetValue(service, out list)) {
							// Iterating a copy lets listeners register or unregister while being
							// called. Each exception is logged, so the remaining listeners still
							// run.
							foreach (IEventListener l in list.ToArray()) {
								try {
									l.Event(name, data);
								}
								catch (Exception x) {
									Protocol.Protocol.Log("Exception in " + service + " event listener", x);
								}
							}
						}
					}
					break;
				}
			}
			catch (Exception x) {
				// A malformed message, a missing service entry or an unknown token ends the
				// channel with that exception.
				Terminate(x);
			}
		}

		private void OnHello(object[] args) {
			List<string> names = new List<string>();
			// args[0] is the list of service names from the peer's Hello.
			foreach (object o in (IEnumerable)args[0]) names.Add((string)o);
			Dictionary<string, IService> services = new Dictionary<string, IService>();
			ServiceManager.OnChannelOpened(this, names, services);
			remote_services = services;
			// A Hello that arrives after close still refreshes the services but does not reopen
			// the channel.
			if (state == IChannelConstants.STATE_CLOSED) return;
			state = IChannelConstants.STATE_OPEN;
			open_or_closed.Set();
			// After a redirect the state returns to open, but transport and channel listeners are
			// not told a second time.
			if (announced) return;
			announced = true;
			TransportManager.ChannelOpened(this);
			foreach (IChannelListener l in channel_listeners.ToArray()) l.OnChannelOpened();
		}

		/// <summary>
		/// Null fields are skipped along with their NUL. A command goes out as
		/// 'C',0,id,0,service,0,name,0,args and then -2.
		/// </summary>
		private void WriteMessage(char type, string token, string service, string name, byte[] data) {
			try {
				lock (out_lock) {
					if (state == IChannelConstants.STATE_CLOSED) return;
					Write(type);
					Write(0);
					foreach (string field in new string[] { token, service, name }) {
						if (field == null) continue;
						Write(Encoding.UTF8.GetBytes(field));
						Write(0);
					}
					if (data != null) Write(data);
					Write(-2);
					Flush();
				}
			}
			catch (Exception x) {
				Terminate(x);
				return;
			}
			foreach (TraceListener l in trace_listeners.ToArray()) l.OnMessageSent(type, token, service, name, data);
		}

		/// <summary>
		/// Writes a message as it was received on another channel (ChannelProxy).
		/// </summary>
		internal void WriteRaw(byte[] msg) {
			try {
				lock (out_lock) {
					if (state == IChannelConstants.STATE_CLOSED) return;
					// msg already holds the type char and header fields, so only the end marker is
					// added.
					Write(msg);
					Write(-2);
					Flush();
				}
			}
			catch (Exception x) {
				Terminate(x);
			}
		}

		public int GetState() {
			return state;
		}

		/// <summary>
		/// Sends at once; the listener is told on the dispatch thread.
		/// </summary>
		public IToken SendCommand(IService service, string name, byte[] args, ICommandListener done) {
			if (state != IChannelConstants.STATE_OPEN) throw new InvalidOperationException("Channel is not open");
			Token token;
			lock (token_lock) token = new Token(done);
			// The token is registered before writing, so a reply handled quickly on the dispatch
			// thread finds it.
			lock (out_tokens) out_tokens.Add(token.GetID(), token);
			done.SetToken(token);
			WriteMessage('C', token.GetID(), service.GetName(), name, args);
			return token;
		}

		public void SendResult(IToken token, byte[] results) {
			WriteMessage('R', ((Token)token).GetID(), null, null, results);
		}

		public void RejectCommand(IToken token) {
			WriteMessage('N', ((Token)token).GetID(), null, null, null);
		}

		public void SendEvent(IService service, string name, byte[] data) {
			WriteMessage('E', null, service.GetName(), name, data);
		}

		public int GetCongestion() {
			// The number of commands sent and not yet answered.
			lock (out_tokens) return out_tokens.Count;
		}

		/// <summary>
		/// A listener added to a channel that is already open is told it is open, on the dispatch thread.
		/// </summary>
		public void AddChannelListener(IChannelListener listener) {
			channel_listeners.Add(listener);
			if (state == IChannelConstants.STATE_OPEN) Protocol.Protocol.InvokeLater(new Runner(listener.OnChannelOpened));
		}

		public void RemoveChannelListener(IChannelListener listener) {
			channel_listeners.Remove(listener);
		}

		public void AddTraceListener(TraceListener listener) {
			trace_listeners.Add(listener);
		}

		public void AddCommandServer(string service, ICommandServer listener) {
			command_servers[service] = listener;
		}

		public void RemoveCommandServer(string service, ICommandServer listener) {
			ICommandServer current;
			// Removes only if this listener is still the registered one, so removing a replaced
			// server leaves its successor in place.
			if (command_servers.TryGetValue(service, out current) && current == listener) command_servers.Remove(service);
		}

		public void AddEventListener(string service, IEventListener listener) {
			List<IEventListener> list;
			if (!event_listeners.TryGetValue(service, out list)) event_listeners[service] = list = new List<IEventListener>();
			list.Add(listener);
		}

		public void RemoveEventListener(string service, IEventListener listener) {
			List<IEventListener> list;
			if (event_listeners.TryGetValue(service, out list)) list.Remove(listener);
		}

		public IPeer GetLocalPeer() {
			return local_peer;
		}

		public IPeer GetRemotePeer() {
			return remote_peer;
		}

		public ICollection<string> GetLocalServices() {
			return local_services.Keys;
		}

		public IService GetLocalService(string service_name) {
			IService s;
			local_services.TryGetValue(service_name, out s);
			return s;
		}

		public IService GetLocalService(Type service_interface) {
			// Returns the first local service implementing the type, in dictionary order.
			return local_services.Values.FirstOrDefault(service_interface.IsInstanceOfType);
		}

		public ICollection<string> GetRemoteServices() {
			return remote_services.Keys;
		}

		public IService GetRemoteService(string service_name) {
			IService s;
			remote_services.TryGetValue(service_name, out s);
			return s;
		}

		public IService GetRemoteService(Type cls) {
			IService s;
			if (service_proxies.TryGetValue(cls, out s)) return s;
			return remote_services.Values.FirstOrDefault(cls.IsInstanceOfType);
		}

		public void SetServiceProxy(Type service_interface, IService service_proxy) {
			service_proxies[service_interface] = service_proxy;
		}

		/// <summary>
		/// Sends end of stream, so the peer closes too.
		/// </summary>
		public void Close() {
			Shutdown(null, true);
		}

		public void Terminate(Exception error) {
			Shutdown(error, false);
		}

		/// <summary>
		/// Asks the peer's locator to connect this channel to another peer; the channel reopens
		/// with that peer's Hello.
		/// </summary>
		public void Redirect(string peer) {
			Services.ILocator locator = (Services.ILocator)GetRemoteService(typeof(Services.ILocator));
			state = IChannelConstants.STATE_OPENING;
			locator.Redirect(peer, new RedirectDone(this));
		}

		private class RedirectDone : Services.Locator.DoneRedirect
		{
			private readonly AbstractChannel channel;

			internal RedirectDone(AbstractChannel channel) {
				this.channel = channel;
			}

			public void DoneRedirect(IToken token, Exception error) {
				// Only a failure acts here; on success the channel waits for the new peer's Hello.
				if (error != null) channel.Terminate(error);
			}
		}

		private void Shutdown(Exception error, bool send_eos) {
			lock (out_lock) {
				if (state == IChannelConstants.STATE_CLOSED) return;
				// Set under out_lock, so a concurrent WriteMessage writes nothing more, and a
				// second call returns above.
				state = IChannelConstants.STATE_CLOSED;
				try {
					if (send_eos) {
						// -1 asks the subclass to send end of stream; write errors are ignored
						// because the channel is closing anyway.
						Write(-1);
						Flush();
					}
				}
				catch (Exception) {
				}
				try {
					Stop();
				}
				catch (Exception x) {
					Protocol.Protocol.Log("Cannot stop TCF channel", x);
				}
			}
			// Releases WaitOpen callers, who then see CLOSED.
			open_or_closed.Set();
			// Listeners and pending commands are handled on the dispatch thread.
			Protocol.Protocol.InvokeLater(new Runner(delegate { OnClosed(error); }));
		}

		private void OnClosed(Exception error) {
			Token[] pending;
			lock (out_tokens) {
				pending = out_tokens.Values.ToArray();
				out_tokens.Clear();
			}
			// Each pending command fails with the close error, or with an IOException after a
			// plain close.
			foreach (Token t in pending) t.GetListener().Terminated(t, error ?? new IOException("Channel is closed"));
			TransportManager.ChannelClosed(this, error);
			AbstractPeer peer = remote_peer as AbstractPeer;
			if (peer != null) peer.OnChannelTerminated();
			foreach (IChannelListener l in channel_listeners.ToArray()) {
				try {
					l.OnChannelClosed(error);
				}
				catch (Exception x) {
					Protocol.Protocol.Log("Exception in channel listener", x);
				}
			}
			foreach (TraceListener l in trace_listeners.ToArray()) l.OnChannelClosed(error);
		}

		/// <summary>
		/// Copies a reply map onto the public fields of a new T, matching names without regard to
		/// case; nested maps and lists are converted to the field's type.
		/// </summary>
		public static T ParseResult<T>(Dictionary<string, object> map) where T : new() {
			if (map == null) return default(T);
			return (T)ParseObject(typeof(T), map);
		}

		private static object ParseObject(Type type, Dictionary<string, object> map) {
			object obj = Activator.CreateInstance(type);
			foreach (KeyValuePair<string, object> e in map) {
				// Keys match public instance fields without regard to case. Unknown keys and null
				// values are skipped, so those fields keep their defaults.
				FieldInfo f = type.GetField(e.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
				if (f == null || e.Value == null) continue;
				try {
					f.SetValue(obj, ConvertValue(f.FieldType, e.Value));
				}
				catch (Exception x) {
					// A value that cannot be converted is logged, and the other fields are still
					// set.
					Protocol.Protocol.Log("Cannot convert " + e.Key + " of " + type.Name, x);
				}
			}
			return obj;
		}

		private static object ConvertValue(Type type, object value) {
			if (type.IsInstanceOfType(value)) return value;
			if (type == typeof(byte[])) {
				// byte[] accepts a Base64 string or a list of numbers; [1, 2] gives { 1, 2 }.
				if (value is string) return Convert.FromBase64String((string)value);
				return ((IEnumerable)value).Cast<object>().Select(Convert.ToByte).ToArray();
			}
			// Enums are built from the numeric value.
			if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(value));
			Dictionary<string, object> map = value as Dictionary<string, object>;
			if (map != null) {
				ConstructorInfo c = type.GetConstructor(new Type[] { map.GetType() });
				// A type with a constructor taking the map gets the map; otherwise its fields are
				// filled recursively.
				return c != null ? c.Invoke(new object[] { map }) : ParseObject(type, map);
			}
			if (value is IList && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
				Type item = type.GetGenericArguments()[0];
				IList list = (IList)Activator.CreateInstance(type);
				// List elements are converted one by one to the item type, and null elements are
				// kept.
				foreach (object o in (IList)value) list.Add(o == null ? null : ConvertValue(item, o));
				return list;
			}
			// Fallback conversion with the invariant culture, so a parsed long 5 fits an int field
			// and "12" becomes 12.
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Runs a delegate as an IRunnable.
		/// </summary>
		private class Runner : IRunnable
		{
			private readonly ThreadStart run;

			internal Runner(ThreadStart run) {
				this.run = run;
			}

			public void Run() {
				run();
			}
		}
	}
}
