/*
 * Implements UDP peer discovery: it announces local peers to the LAN, collects peers announced by
 * other agents, and answers Locator commands on channels. The constructor binds a shared UDP
 * socket and starts two background threads; the receiver hands each datagram to
 * HandleDatagramPacket, and the timer runs Refresh_Timer every 15 seconds, both through
 * Protocol.InvokeAndWait. Every datagram starts with an 8-byte "TCF1" header whose byte 4 holds
 * the packet kind: 1 requests peer info, 2 carries peer info, 3 requests the slave list, and 4
 * carries slave entries. An instance that cannot bind the well-known port takes a random port and
 * acts as a "slave", relying on other agents to relay packets to it. The peer table, listener list
 * and local peer are static and shared by all code in the process.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator;
using System.Net.Sockets;
using System.Net;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using System.Threading;
using System.Diagnostics;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Local {

    /**
     * Locator service protocol implementation.
     */
    public class LocatorService : ILocator, IService {
	/// <summary>
	/// Well-known port that one agent per host binds; subnet broadcasts are always sent to it.
	/// </summary>
	private const int DISCOVERY_PORT = 1534;
	
	/// <summary>
	/// Size of out_buf; peer info packets stop adding attributes once the next one would not fit.
	/// </summary>
	private const int MAX_PACKET_SIZE = 8952; 
	/// <summary>
	/// Soft limit used to split long slave lists into several datagrams.
	/// </summary>
	private const int PREF_PACKET_SIZE = 1452; 

	/// <summary>
	/// IPv4 network described by a prefix length, the local interface address and the broadcast
	/// address. The comparison in Contains is made against the broadcast address, so its host bits
	/// never matter.
	/// </summary>
	private class SubNet { 
	    private int prefix_length;
	    public IPAddress address;
	    public IPAddress broadcast;
	    public long last_slaves_req_time;
	    public bool beacon_ok;

	    public SubNet(int prefix_length, IPAddress address, IPAddress broadcast) {
		this.prefix_length = prefix_length;
		this.address = address;
		this.broadcast = broadcast;
	    }

	    /// <summary>
	    /// Compares the first prefix_length bits of addr with the broadcast address, whole bytes
	    /// first and then single bits. With prefix 20, the first loop checks bytes 0 and 1 (n = 0,
	    /// 8), then the second loop checks bits 16..19 of byte 2 with masks 0x80, 0x40, 0x20, 0x10.
	    /// Null returns false.
	    /// </summary>
	    public bool Contains(IPAddress addr) { 
		if (addr == null) return false;
		byte[] a1 = addr.GetAddressBytes();
		byte[] a2 = broadcast.GetAddressBytes();
		int n = 0;
		while (n + 8 <= prefix_length) {
		    int k = n / 8;
		    if (a1[k] != a2[k]) return false;
		    n += 8;
		}
		while (n < prefix_length) {
		    int k = n / 8;
		    int mask = 1 << (7 - (n % 8));
		    if ((a1[k] & mask) != (a2[k] & mask)) return false;
		    n++;
		}
		return true;
	    }

	    public override bool Equals(Object o) { 
		if (!(o is SubNet)) return false;
		SubNet n = (SubNet)o;
		return prefix_length == n.prefix_length && broadcast.Equals(n.broadcast)
		    && address.Equals(n.address);
	    }
	    
	    /// <summary>
	    /// Hashes only the broadcast address; equal subnets always share it, so this agrees with
	    /// Equals.
	    /// </summary>
	    public override int GetHashCode() { 
		return broadcast.GetHashCode();
	    }

	    public override string ToString() {
		return broadcast.ToString() + "/" + prefix_length;
	    }
	};

	/// <summary>
	/// Agent on a non-discovery port that this instance relays packets to. last_req_slaves_time is
	/// set when it asks for the slave list and marks it as linked for 60 seconds.
	/// </summary>
	private class Slave {
	    public IPAddress address;
	    public int port;
	    public long last_packet_time;
	    public long last_req_slaves_time;

	    public Slave(IPAddress address, int port) {
		this.address = address;
		this.port = port;
	    }

	    public override string ToString() {
		return address.ToString() + ":" + port;
	    }
	};

	/// <summary>
	/// Rebuilt by RefreshSubNetList; replacing the set also discards beacon_ok and
	/// last_slaves_req_time.
	/// </summary>
	private HashSet<SubNet> subnets = new HashSet<SubNet>();
	private List<Slave> slaves = new List<Slave>();

	private static LocatorService locator;
	private static Dictionary<String, IPeer> peers;
	private static List<LocatorListener> listeners;
	private static LocalPeer local_peer;
	private static LocalHilPeer _localHilPeer = null;
        private UdpClient socket;

	/// <summary>
	/// Single send buffer; bytes 0..7 hold the header set in the constructor and each sender
	/// overwrites byte 4 and the payload, so two sends must not overlap.
	/// </summary>
	private byte[] out_buf = new byte[MAX_PACKET_SIZE];
	/// <summary>
	/// Set when a packet comes from one of this host's own interface addresses while running on a
	/// non-discovery port; nothing in this class reads it.
	/// </summary>
	private long last_master_packet_time;

	/// <summary>
	/// Returns the live values of the static table, not a copy; GetPeers takes a snapshot instead.
	/// </summary>
	public static IEnumerable<IPeer> Peers {
	    get {
		return peers == null ? null : peers.Values;
	    }
	}

	/**
	 * Start TCF agent service components.
	 * This method should be called after services are initialized.
	 */
	public LocatorService() {
	    // Threads are created before the try block but started only after the socket is open, so a
	    // socket failure leaves them unstarted.
	    Thread timer_thread = new Thread(this.TimerThread_Run);
 	    Thread input_thread = new Thread(this.InputThread_Run);
	    locator = this;
	    ServiceManager.AddServiceProvider(new LocatorService_Runner(this));
	    try {
		out_buf[0] = (byte)'T';
		out_buf[1] = (byte)'C';
		out_buf[2] = (byte)'F';
		out_buf[3] = (byte)'1';
		out_buf[4] = 0;
		out_buf[5] = 0;
		out_buf[6] = 0;
		out_buf[7] = 0;
		// Falls back to port 0 (any free port) when another process already holds the discovery
		// port; that makes this instance a slave, which changes behavior in Refresh_Timer and
		// HandleDatagramPacket.
		if (IsTaken(DISCOVERY_PORT)) {
		    socket = new UdpClient(0);
		}
		else {
                    socket = new UdpClient(DISCOVERY_PORT);
		}
                socket.EnableBroadcast = true;
		input_thread.Name = "TCF Locator Receiver";
		timer_thread.Name = "TCF Locator Timer";
		input_thread.IsBackground = true;
		timer_thread.IsBackground = true;

		input_thread.Start();
		timer_thread.Start();

                // The listener rebroadcasts peer info whenever a peer is added or changed; this
                // requires the static constructor to have created listeners.
                listeners.Add(new LocatorServiceLocatorListener(this));

		// Subnets must be known before the first request, because SendPeerRequest with a null
		// address broadcasts to each subnet.
		RefreshSubNetList();
		SendPeerRequest(null, 0);
	    }
	    catch (Exception x) {
		Protocol.Protocol.Log("Cannot open UDP socket for TCF discovery protocol", x);
	    }
	}
	
        /**
	 * Timer thread that is responsible for:
	 *   aging remote peers and slaves datagram port TCF masters
	 *   making sure new local peers are noticed by the other instances on the same LAN
	 *   sending "beacon" messages for LAN subnets where no other TCF agent present yet
	 *   making sure new TCF agents are noticed when a new LAN becomes available
	 */
	private void TimerThread_Run() {
	    // Any exception, including an interrupt during Sleep, ends the loop and stops the periodic
	    // refresh for good.
	    while (true) {
		try {
		    Protocol.Protocol.InvokeAndWait(new RunnerInvokeAndWait(this));
		    Thread.Sleep(15000);
		}
		catch (Exception x) {
		    return;
		}
	    }
	}

        /// <summary>
        /// Adapter that lets the timer thread run Refresh_Timer on the protocol dispatch thread.
        /// </summary>
        private class RunnerInvokeAndWait : IRunnable {
            private LocatorService ls;

            public RunnerInvokeAndWait(LocatorService ls) {
                this.ls = ls;
            }

            public void Run() {
                ls.Refresh_Timer();
            }
        }

	/**
	 * Input stream thread is responsible for:
	 *  reading incoming datagram packets
	 *  handling "request for peer information" packets
	 *  handling "request for slave agents list" packets
	 */
        private class RunnerInputThread : IRunnable {
            private LocatorService ls;
            private byte[] p;
            private IPEndPoint remoteIP;

            public RunnerInputThread(LocatorService ls, byte[] p, IPEndPoint remoteIP) {
                this.ls = ls;
                this.p = p;
                this.remoteIP = remoteIP;
            }

            public void Run() {
                ls.HandleDatagramPacket(p, remoteIP);
            }
        }

        /// <summary>
        /// Receives on the shared socket and blocks in InvokeAndWait until each packet is handled,
        /// so packets are processed one at a time in arrival order.
        /// </summary>
        public void InputThread_Run() {
	    while (true) {
		try {
		    IPEndPoint remoteIP = new IPEndPoint(IPAddress.Any, 0);
                    byte[] p = socket.Receive(ref remoteIP);
                    Protocol.Protocol.InvokeAndWait(new RunnerInputThread(this, p, remoteIP));
		}
		catch (InvalidOperationException e) {
		    // socket closed
		    return;
		}
		catch (Exception e) {
		    Protocol.Protocol.Log("Cannot read from datagram socket", e);
		}
	    }
	}

	/// <summary>
	/// Probes the port by binding a throwaway socket; a SocketException from Bind means some other
	/// socket owns it.
	/// </summary>
	private bool IsTaken(int port) {
	    IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, port);
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
	    try {
                socket.Bind(endPoint);
	    }
	    catch (SocketException e) {
                Protocol.Protocol.Debug("TCF discovery port is taken");
		return true;
	    }
	    socket.Close();
	    return false;
	}

	/// <summary>
	/// Runs before the first instance is built, so the constructor can add to listeners.
	/// </summary>
	static LocatorService() {
	    peers = new Dictionary<String, IPeer>();
            listeners = new List<LocatorListener>();
	}

	public static LocatorService GetLocator() {
	    return locator;
	}

        private class LocatorService_CommandServer_Runner : ICommandServer {
            private LocatorService locator;
            private IChannel channel;

            public LocatorService_CommandServer_Runner(LocatorService locator, IChannel channel) {
                this.locator = locator;
                this.channel = channel;
            }

            public void Command(IToken token, String name, byte[] data) {
                locator.Command((AbstractChannel)channel, token, name, data);
            }
        }

        /// <summary>
        /// Registered with ServiceManager so that each new channel gets a command server routing
        /// Locator commands to this instance; it provides no remote proxy.
        /// </summary>
        private class LocatorService_Runner : Protocol.IServiceProvider {
            private LocatorService locator;

            public LocatorService_Runner(LocatorService locator) {
                this.locator = locator;
            }

            public IService[] GetLocalService(IChannel channel) {
                LocatorService_CommandServer_Runner commandServer = new LocatorService_CommandServer_Runner(locator, channel);
                channel.AddCommandServer(locator.GetName(), commandServer);
                return new IService[] { locator };
            }

            public IService GetServiceProxy(IChannel channel, String service_name) {
                return null;
            }

        }

	public static LocalPeer GetLocalPeer() {
	    return local_peer;
	}

        public static List<LocatorListener> GetListeners() {
            return LocatorService.listeners;
        }

	/// <summary>
	/// Dictionary.Add throws if a peer with the same ID is already registered, so the added event
	/// is then not sent.
	/// </summary>
	public static void AddPeer(TCF.Core.AbstractPeer peer) {
	    if (peer is LocalPeer) local_peer = (LocalPeer)peer;
	    if (peer is LocalHilPeer) _localHilPeer = (LocalHilPeer)peer;
	    peers.Add(peer.GetID(), peer);
	    peer.SendPeerAddedEvent();
	}

	/// <summary>
	/// The removed event is sent even when the ID was not registered.
	/// </summary>
	public static void RemovePeer(TCF.Core.AbstractPeer peer) {
	    String id = peer.GetID();
	    if (peers.ContainsKey(id)) {
		peers.Remove(id);
	    }
	    else {
		Trace.WriteLine("RemovePeer was called on unregistered ");
	    }
	    peer.SendPeerRemovedEvent();
	}
	
	/// <summary>
	/// Builds the error object sent back for a failed command: timestamp in milliseconds, numeric
	/// code and message text.
	/// </summary>
	private Dictionary<String,Object> makeErrorReport(int code, String msg) {
	    Dictionary<String,Object> org = new Dictionary<String, Object>();
	    org.Add("Time", JavaSystem.currentTimeMillis());
	    org.Add("Code", code);
	    org.Add("Format", msg);
	    return org;
	}

	/// <summary>
	/// Handles Locator commands arriving on a channel. Any exception, such as malformed JSON or a
	/// failed OpenChannel, terminates the whole channel instead of replying.
	/// </summary>
	public void Command(AbstractChannel channel, IToken token, String name, byte[] data) {
	    try {
		if (name.Equals("redirect")) {
                    // The arguments are a JSON sequence whose first element is the target peer ID.
                    String peer_id = (String)JSON.ParseSequence(data)[0];
		    IPeer peer;
		    peers.TryGetValue(peer_id, out peer);
		    if (peer == null) {
			channel.SendResult(token,
                            JSON.ToJSONSequence(new Object[] { makeErrorReport(
						    7,
						    "Unknown peer ID") }));
		    }
		    else {
			// Success is reported before the redirect itself; a local peer then gets a Hello event
			// listing local services, while any other peer is bridged through a ChannelProxy onto
			// a newly opened channel.
			channel.SendResult(token, JSON.ToJSONSequence(new Object[] { null }));
			if (peer is LocalPeer) {
			    channel.SendEvent(Protocol.Protocol.GetLocator(), "Hello",
                                  JSON.ToJSONSequence(new Object[] { channel.GetLocalServices() }));
			}
			else {
			    new ChannelProxy(channel, peer.OpenChannel(0));
			}
		    }
		}
		else if (name.Equals("sync")) {
		    channel.SendResult(token, null);
		}
		else if (name.Equals("getPeers")) {
		    // The reply holds a null error followed by the attribute maps of all registered peers.
		    int n = 0;
		    Object[] arr = new Object[peers.Count];
		    foreach (IPeer p in peers.Values) {
			arr[n++] = p.GetAttributes();
		    }
                    channel.SendResult(token, JSON.ToJSONSequence(new Object[] { null, arr }));
		}
		else {
		    channel.RejectCommand(token);
		}
	    }
	    catch (Exception e) {
		channel.Terminate(e);
	    }
	}

	/*---------------------------------------------------------------*/
	/*
	 * Called by TimerThread only 
	 */
	public void Refresh_Timer() {
	    long time_now = JavaSystem.currentTimeMillis();

	    // Drops slaves that have sent nothing for 60 seconds; the index advances only when nothing
	    // is removed.
	    if (slaves.Count > 0) {
		int i = 0;
		while (i < slaves.Count) {
		    Slave s = slaves[i];
		    if (s.last_packet_time + 60000 < time_now) {
			slaves.Remove(s);
		    }
		    else {
			i++;
		    }
		}
	    }
	    // Remote peers not updated for 60 seconds are collected first and discarded afterwards, so
	    // the peer table is not changed while it is being enumerated.
	    List<RemotePeer> list = null;
            foreach(IPeer p in peers.Values) {
		if (p is RemotePeer) {
		    RemotePeer r = (RemotePeer)p;
		    if (r.GetLastUpdateTime() + 60000 < time_now) {
                        if (list == null) list = new List<RemotePeer>();
                        list.Add(r);
		    }
		}
	    }
	    if (list != null) {
		IChannel[] channels = TransportManager.GetOpenChannels();
		List<IPeer> list2 = new List<IPeer>();
		foreach (IChannel c in channels) {
		    list2.Add(c.GetRemotePeer());
		}
		foreach (RemotePeer p in list) {
		    // A stale peer is kept while an open channel still uses it as its remote peer.
		    if (!list2.Contains(p)) {
			p.DiscardPeer();
		    }
		}
	    }

	    IPEndPoint localEP = (IPEndPoint)socket.Client.LocalEndPoint;
	    RefreshSubNetList();
            // beacon_ok is cleared on every subnet and set again by SendPeerInfo for each subnet
            // that receives a broadcast of local peer info.
            foreach (SubNet s in subnets) {
		s.beacon_ok = false;
	    }
	    foreach (IPeer p in peers.Values) {
		SendPeerInfo(p, null, 0);
	    }
	    localEP = (IPEndPoint)socket.Client.LocalEndPoint;
	    // Only a slave sends beacons; each is an empty slave list broadcast to subnets where no
	    // local peer was announced, which lets agents find this instance.
	    if (localEP.Port != DISCOVERY_PORT) SendSlavesBeacon();
	}

	/// <summary>
	/// Known slaves just get their timestamp refreshed. A new one is asked for its peers, sent
	/// every local peer, and announced to linked slaves before it joins the list, so it is not told
	/// about itself.
	/// </summary>
	private Slave AddSlave(IPAddress addr, int port) {
	    long now = JavaSystem.currentTimeMillis();
	    foreach (Slave s in slaves) {
		if (s.port == port && s.address.Equals(addr)) {
		    s.last_packet_time = now;
		    return s;
		}
	    }
	    Slave s1 = new Slave(addr, port);
	    s1.last_packet_time = now;
	    SendPeerRequest(addr, port);
	    foreach (IPeer p in peers.Values) {
		SendPeerInfo(p, addr, port);
	    }
	    SendSlavesInfo(s1);
	    slaves.Add(s1);
	    return s1;
	}

	/// <summary>
	/// Takes the host's IPv4 addresses only, assumes each is a /24 network, and forms the broadcast
	/// address by setting the last byte to 255.
	/// </summary>
	private void RefreshSubNetList() {
	    HashSet<SubNet> list = new HashSet<SubNet>();
	    String mnm = Dns.GetHostName();
            IPAddress[] adrList = Dns.GetHostAddresses(mnm);
	    foreach (IPAddress adr in adrList)
	    {
		byte[] abs = adr.GetAddressBytes();
		if (abs.Length != 4) continue;
		abs[3] = (byte)255;
		SubNet sn = new SubNet(24, adr, new IPAddress(abs));
		list.Add(sn);
	    }
	    subnets = list;
	}

	/// <summary>
	/// Sends a bare header with kind 1. A null address broadcasts to each subnet on the discovery
	/// port and also unicasts to each known slave; otherwise only addr:port is asked.
	/// </summary>
	private void SendPeerRequest(IPAddress addr, int port) {
	    try {
		out_buf[4] = 1;
                if (addr == null) {
		    foreach (SubNet subnet in subnets) {
                        socket.Send(out_buf, 8, new IPEndPoint(subnet.broadcast, DISCOVERY_PORT));
		    }
		    foreach (Slave s in slaves) {
                        socket.Send(out_buf, 8, new IPEndPoint(s.address, s.port));
		    }
                }
		else {
                    socket.Send(out_buf, 8, new IPEndPoint(addr, port));
		}
	    }
	    catch (Exception x) {
		Protocol.Protocol.Log("Cannot send datagram packet", x);
	    }
	}

	public void SendPeerInfo(IPeer peer, IPAddress addr, int port) {
	    /*
             * Do not send remote peers (only local ones).
             * Otherwise, we may flood foreign subnets with not needed packets.
             * It also creates a loop for indirectly connected segments:
             * A _ B _ A, B connected only with each other using static discovery
             */
	    if (peer is RemotePeer) return;
	    // Peers without both Host and Port are not announced, since receivers could not connect to
	    // them.
	    Dictionary<String, String> attrs = peer.GetAttributes();
            if (!attrs.ContainsKey("Host")) return;
            if (!attrs.ContainsKey("Port")) return;
	    try {
		out_buf[4] = 2;
		// Payload entries are "key=value" in UTF-8, each followed by a zero byte, written from
		// offset 8. The check uses >= so the terminator always fits, and attributes past the limit
		// are dropped.
		int ind = 8;
                foreach (KeyValuePair<String, String> e in attrs) {

                    String s = e.Key + "=" + e.Value;
		    byte[] b = UTF8Encoding.UTF8.GetBytes(s);
		    if (ind + b.Length >= out_buf.Length) break;
		    Array.Copy(b, 0, out_buf, ind, b.Length);
		    ind += b.Length;
		    out_buf[ind++] = 0;
		}
                // A Host value that is not a numeric address makes Parse throw, and the packet is
                // then only logged.
                IPAddress dst = IPAddress.Parse(attrs["Host"]);
		// Packets go only to subnets that contain the peer's Host address and, for a unicast
		// reply, the destination too.
		foreach (SubNet subnet in subnets) {
                    if (addr != null && !subnet.Contains(addr)) continue;
		    if (!subnet.Contains(dst)) continue;
		    if (addr == null) {
                        socket.Send(out_buf, ind, new IPEndPoint(subnet.broadcast, DISCOVERY_PORT));
			foreach (Slave slave in slaves) {
			    if (!subnet.Contains(slave.address)) continue;
                            socket.Send(out_buf, ind, new IPEndPoint(slave.address, slave.port));
			}
			subnet.beacon_ok = true;
		    }
		    else {
                        socket.Send(out_buf, ind, new IPEndPoint(addr, port));
		    }
		}
	    }
	    catch (Exception x) {
		Protocol.Protocol.Log("Cannot send datagram packet", x);
	    }
	}

	private void SendSlavesRequest(IPAddress addr, int port) {
	    try {
		out_buf[4] = 3;
                socket.Send(out_buf, 8, new IPEndPoint(addr, port));
	    }
	    catch (Exception x) {
		Protocol.Protocol.Log("Cannot send datagram packet", x);
	    }
	}

	/// <summary>
	/// Announces one new slave as "port:address" to every slave that asked for the slave list
	/// within the last 60 seconds.
	/// </summary>
	private void SendSlavesInfo(Slave x) {
	    try {
		long time_now = JavaSystem.currentTimeMillis();
		out_buf[4] = 4;
		int ind = 8;
		if (x != null) {
                    String s = x.port + ":" + x.address.ToString();
		    byte[] b = UTF8Encoding.UTF8.GetBytes(s);
		    Array.Copy(b, 0, out_buf, ind, b.Length);
		    ind += b.Length;
		    out_buf[ind++] = 0;
		}
		foreach (Slave s in slaves) {
		    if (s.last_req_slaves_time + 60000 < time_now) continue;
                    socket.Send(out_buf, ind, new IPEndPoint(s.address, s.port));
		}
	    }
	    catch (Exception t) {
		Protocol.Protocol.Log("Cannot send datagram packet", t);
	    }
	}

	/// <summary>
	/// Answers addr:port with the slaves sharing a subnet with it, leaving out the requester itself
	/// and, when only_linked is set, slaves not linked in the last 60 seconds.
	/// </summary>
	private void SendSlavesInfo(IPAddress addr, int port, bool only_linked) {
	    try {
		long time_now = JavaSystem.currentTimeMillis();
		out_buf[4] = 4;
		int ind = 8;
		foreach (SubNet subnet in subnets) {
		    if (!subnet.Contains(addr)) continue;
		    foreach (Slave s in slaves) {
			if (s.port == port && s.address.Equals(addr)) continue;
			if (!subnet.Contains(s.address)) continue;
			if (only_linked && s.last_req_slaves_time + 60000 < time_now) continue;
                        String x = s.port + ":" + s.address.ToString();
			byte[] b = UTF8Encoding.UTF8.GetBytes(x);
			// Flushes the current packet before an entry that would reach PREF_PACKET_SIZE; the
			// ind > 8 check keeps an entry that is too long on its own from producing an empty
			// packet.
			if (ind > 8 && ind + b.Length >= PREF_PACKET_SIZE) {
                            socket.Send(out_buf, ind, new IPEndPoint(addr, port));
			    ind = 8;
			}
			Array.Copy(b, 0, out_buf, ind, b.Length);
			ind += b.Length;
			out_buf[ind++] = 0;
		    }
		}
		// Nothing is sent when no slave qualified.
		if (ind > 8) {
                    socket.Send(out_buf, ind, new IPEndPoint(addr, port));
		}
	    }
	    catch (Exception t) {
		Protocol.Protocol.Log("Cannot send datagram packet", t);
	    }
	}

	private void SendSlavesBeacon() {
	    foreach (SubNet s in subnets) {
		if (s.beacon_ok) continue;
		try {
		    out_buf[4] = 4;
                    socket.Send(out_buf, 8, new IPEndPoint(s.broadcast, DISCOVERY_PORT));
		}
		catch (Exception t) {
		    Protocol.Protocol.Log("Cannot send datagram packet", t);
		}
	    }
	}

	/// <summary>
	/// Only a packet from this socket's own port and from one of this host's interface addresses
	/// counts as local; that filters out echoes of our own broadcasts.
	/// </summary>
	private bool IsRemote(IPEndPoint ipEndPoint) {
	    IPEndPoint p = (IPEndPoint)socket.Client.LocalEndPoint;
	    if (ipEndPoint.Port != p.Port) return true;
	    IPAddress addr = ipEndPoint.Address;
	    foreach (SubNet s in subnets) {
		if (s.address.Equals(addr)) return false;
	    }
	    return true;
	}

	/// <summary>
	/// Entry point for every received datagram, run on the protocol thread. Packets shorter than 8
	/// bytes or without the "TCF1" signature are ignored.
	/// </summary>
	public void HandleDatagramPacket(byte[] p, IPEndPoint ipEndPoint) {
	    try {
		long time_now = JavaSystem.currentTimeMillis();
		byte[] bf = p;
                int len = p.Length;
		if (len < 8) return;
		if (bf[0] != 'T') return;
		if (bf[1] != 'C') return;
		if (bf[2] != 'F') return;
		if (bf[3] != '1') return;
		if (IsRemote(ipEndPoint)) {
		    Slave s = null;
		    // Any remote sender not on the discovery port is taken to be a slave and registered or
		    // refreshed.
		    if (ipEndPoint.Port != DISCOVERY_PORT) {
			s = AddSlave(ipEndPoint.Address, ipEndPoint.Port);
		    }
		    if (bf[4] == 2) {
			HandlePeerInfoPacket(p);
		    }
		    else if (bf[4] == 1) {
			HandleReqInfoPacket(ipEndPoint);
		    }
		    else if (bf[4] == 4) {
			HandleSlavesInfoPacket(p);
		    }
		    else if (bf[4] == 3) {
			// Marks the sender as linked, so SendSlavesInfo(Slave) will tell it about new slaves.
			s.last_req_slaves_time = s.last_packet_time;
			HandleReqSlavesPacket(ipEndPoint);
		    }

		    IPEndPoint localEP = (IPEndPoint)socket.Client.LocalEndPoint;
		    // A slave asks each sender on a shared subnet for its slave list at most once every 20
		    // seconds per subnet.
		    if (localEP.Port != DISCOVERY_PORT) {
                        foreach (SubNet subnet in subnets) {
			    if (!subnet.Contains(ipEndPoint.Address)) continue;
                            if (subnet.last_slaves_req_time + 20000 <= time_now) {
                                SendSlavesRequest(ipEndPoint.Address, ipEndPoint.Port);
				subnet.last_slaves_req_time = time_now;
			    }
                            if (subnet.address.Equals(ipEndPoint.Address)) {
				last_master_packet_time = time_now;
			    }
			}
		    }
		}
	    }
	    catch (Exception x) {
		Protocol.Protocol.Log("Invalid datagram packet received", x);
	    }
	}

	private void HandlePeerInfoPacket(byte[] p) {
	    try {
                Dictionary<String, String> attrs = new Dictionary<String, String>();
		// The payload is split on zero bytes after trimming; entries not holding exactly one '='
		// are skipped, and a repeated key makes Add throw, which drops the whole packet.
		String[] arr = UTF8Encoding.UTF8.GetString(p, 8, p.Length - 8).Trim().Split('\0');
		foreach (String s in arr) {
                    String[] x = s.Split('=');
		    if (x.Length == 2) {
			attrs.Add(x[0], x[1]);
		    }
		}
                if (!attrs.ContainsKey("ID")) throw new Exception("Invalid peer info: no ID");
                String id = attrs["ID"];
                // Known remote peers get their attributes updated; info that carries the ID of a
                // local peer is ignored.
                if (peers.ContainsKey(id)) {
                    IPeer peer = peers[id];
                    if (peer is RemotePeer) {
                        ((RemotePeer)peer).UpdateAttributes(attrs);
                    }
                }
                else {
                    new RemotePeer(attrs);
                }
	    }
	    catch (Exception x) {
		Protocol.Protocol.Log("Invalid datagram packet received", x);
	    }
	}

	/// <summary>
	/// Replies to a peer request by unicasting each local peer's info and the linked slaves on the
	/// requester's subnet.
	/// </summary>
	private void HandleReqInfoPacket(IPEndPoint ipEndPoint) {
            IPAddress addr = ipEndPoint.Address;
            int port = ipEndPoint.Port;
            foreach (IPeer p in peers.Values) {
		SendPeerInfo(p, addr, port);
	    }
	    SendSlavesInfo(addr, port, true);
	}

	/// <summary>
	/// Parses "port:host" entries separated by zero bytes. For a payload holding two entries, one
	/// on port 1600 and one on the discovery port, the first is registered through AddSlave and the
	/// second is skipped. A non-numeric port makes int.Parse throw and abandons the rest of the
	/// packet, and an empty beacon payload adds nothing.
	/// </summary>
	private void HandleSlavesInfoPacket(byte[] p) {
	    try {
		String s = UTF8Encoding.UTF8.GetString(p, 8, p.Length - 8);
		int l = s.Length;
		int i = 0;
		while (i < l) {
		    int i0 = i;
		    while (i < l && s[i] != ':' && s[i] != 0) i++;
		    int i1 = i;
		    if (i < l && s[i] == ':') i++;
		    int i2 = i;
		    while (i < l && s[i] != 0) i++;
		    int i3 = i;
		    if (i < l && s[i] == 0) i++;
                    int port = int.Parse(s.Substring(i0, i1 - i0));
		    if (port == DISCOVERY_PORT) continue;
                    String host = s.Substring(i2, i3 - i2);
                    IPAddress adr;
                    if (!IPAddress.TryParse(host, out adr)) continue;
                    // Only hosts on one of this host's subnets are accepted as slaves.
                    if (!IsInSubNet(adr)) continue;
                    AddSlave(adr, port);
		}
	    }
	    catch (Exception x) {
		Protocol.Protocol.Log("Invalid datagram packet received", x);
	    }
	}

	private bool IsInSubNet(IPAddress addr) {
	    foreach (SubNet subnet in subnets) {
		if (subnet.Contains(addr)) return true;
	    }
	    return false;
	}

	private void HandleReqSlavesPacket(IPEndPoint ipEndPoint) {
            SendSlavesInfo(ipEndPoint.Address, ipEndPoint.Port, false);
	}

	public String GetName() {
	    return "Locator";
	}

	/// <summary>
	/// Returns a copy taken under a lock on the peer table, so callers can enumerate it while peers
	/// change.
	/// </summary>
	public Dictionary<string, IPeer> GetPeers() {
            Dictionary<String, IPeer> map = new Dictionary<String, IPeer>();
	    lock (peers) {
                foreach (KeyValuePair<String, IPeer> e in peers) {
		    map.Add(e.Key, e.Value);
		}
	    }
	    return map;
	}

	/// <summary>
	/// Redirect and Sync are remote operations and cannot be invoked on the local service object.
	/// </summary>
	public IToken Redirect(String peer_id, DoneRedirect done) {
	    throw new Exception("Channel redirect cannot be done on local peer");
	}

	public IToken Sync(DoneSync done) {
	    throw new Exception("Channel sync cannot be done on local peer");
	}

	public void AddListener(LocatorListener listener) {
	    listeners.Add(listener);
	}

	public void RemoveListener(LocatorListener listener) {
	    listeners.Remove(listener);
	}

        /// <summary>
        /// Listener added by the constructor that broadcasts a peer's info as soon as it is added
        /// or changed, without waiting for the next timer tick.
        /// </summary>
        private class LocatorServiceLocatorListener : LocatorListener {
            private LocatorService ls;

            public LocatorServiceLocatorListener(LocatorService ls) {
                this.ls = ls;
            }

            public void PeerAdded(IPeer peer) {
                ls.SendPeerInfo(peer, null, 0);
            }

            public void PeerChanged(IPeer peer) {
                ls.SendPeerInfo(peer, null, 0);
            }

            public void PeerHeartBeat(String id) {
            }

            public void PeerRemoved(String id) {
            }
        }
    }
}
