/*
 * Runs a TCP listener for one client at a time on a chosen local IPv4 address and port. The
 * constructor fills the address list and starts a 50 ms UI timer. Start_Click builds a TcpListener
 * and runs ServerHandler on a background thread, which accepts a client, sends it a greeting and
 * writes incoming data to the console. The background thread reports progress only by writing
 * _statusMessage, which the timer copies onto StateLabel on the UI thread. Both Start_Click (when
 * stopping) and Window_OnClose call CleanUp, which raises _stopServer and joins the thread before
 * it stops the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DataVisualizerLib.Views
{
    public partial class TCPServer : UserControl
    {
        private readonly DispatcherTimer _updateTimer;
        private string _statusMessage = "Server not started...";
        private TcpClient _client;
        private TcpListener _server;
        private Thread _serverThread; // thread encapsulating the server calls
        /// <summary>
        /// ServerHandler's loops read this on each pass. CleanUp sets it true to end them, and
        /// Start_Click sets it false before a new thread starts.
        /// </summary>
        private bool _stopServer;

        public TCPServer(MainControl app)
        {
            InitializeComponent();
            // Name of the adapter to prefer. It is null when the key is missing, and then the
            // first address of an adapter that is up is chosen below.
            String interfaceName = Registry.GetValue("HKEY_CURRENT_USER\\RemoteAccess", "InternetProfile", "") as string;

            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (IPAddressInformation ip in n.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses are listed, each as "address (adapter name)", which is
                    // the format Start_Click splits apart again.
                    if (ip.Address.AddressFamily.ToString() == "InterNetwork")
                    {
                        IPCombo.Items.Add(ip.Address + " (" + n.Name + ")");

                        // A name match always takes the selection, even over an earlier pick.
                        // Otherwise the first IPv4 address of an adapter that is up is chosen once
                        // and kept.
                        if (interfaceName != null && interfaceName.Equals(n.Name))
                        {
                            IPCombo.SelectedItem = ip.Address + " (" + n.Name + ")";
                        }
                        else if (n.OperationalStatus == OperationalStatus.Up && IPCombo.SelectedItem == null)
                        {
                            IPCombo.SelectedItem = ip.Address + " (" + n.Name + ")";
                        }
                    }
                }
            }

            // The timer runs on the UI thread, so UpdateCall may touch StateLabel. It polls every
            // 50 ms because ServerHandler cannot set the label from its own thread.
            _updateTimer = new DispatcherTimer();
            _updateTimer.Tick += UpdateCall;
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            _updateTimer.Start();
        }

        public void UpdateCall(object sender, EventArgs e)
        {
            StateLabel.Content = _statusMessage;
        }

        /// <summary>
        /// Runs on _serverThread. Pending is checked instead of blocking in AcceptTcpClient, so the
        /// loop can see _stopServer between checks. Each client is served until it leaves before
        /// the next one is accepted.
        /// </summary>
        private void ServerHandler()
        {
            while (!_stopServer)
            {
                if (_server.Pending())
                {
                    _client = _server.AcceptTcpClient();

                    _statusMessage = "Connected to " + ((IPEndPoint)_client.Client.RemoteEndPoint).Address;

                    try
                    {
                        NetworkStream vClientNetworkStream = _client.GetStream();

                        byte[] msg = new byte[100];
                        msg = Encoding.Default.GetBytes("I am a message!");
                        vClientNetworkStream.Write(msg, 0, msg.Length);


                        while (!_stopServer && _client.Connected)
                        {
                            // Readable means data has come or the client has closed its side.
                            if (_client.Client.Poll(0, SelectMode.SelectRead))
                            {
                                //Sample for receiving byte data directly
                                byte[] RxData = new byte[1024];
                                // Nothing read: the client has closed, so the next one is awaited.
                                if (vClientNetworkStream.Read(RxData, 0, RxData.Length) == 0)
                                    break;
                                Console.WriteLine(Encoding.Default.GetString(RxData));
                            }
                        }
                    }
                    catch (IOException)
                    {
                        // The client dropped the connection during a write or read.
                    }

                    // Reached after the client disconnects, after a stop request or after an
                    // IOException. The listener keeps running, so the outer loop goes on to the
                    // next pending client.
                    _client.Close();
                    _client = null;
                }
            }

            _client = null;
        }

        public void CleanUp()
        {
            // This is null before the first start. After a stop, the finished thread is still
            // referenced, and Join on it returns at once.
            if (_serverThread != null)
            {
                _stopServer = true;
                _serverThread.Join();
            }

            if (_server != null)
            {
                _server.Stop();
            }
        }
        /// <summary>
        /// Stops the server, then detaches this control from its parent, which must be a StackPanel
        /// or the cast throws.
        /// </summary>
        private void Window_OnClose(object sender, EventArgs e)
        {
            CleanUp();
            ((StackPanel) Parent).Children.Remove(this);
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            if (_server == null)
            {
                try
                {
                    // Takes the address part before the first space and splits it at the dots into
                    // four numbers, each of which must fit a byte; the adapter name in parentheses
                    // is dropped. A null selection, a bad number or a port that does not parse
                    // throws into the catch below.
                    String[] clientIP = IPCombo.SelectedItem.ToString().Split(' ')[0].Split('.');
                    var ipAd = new IPAddress(new[] {byte.Parse(clientIP[0]), byte.Parse(clientIP[1]), byte.Parse(clientIP[2]), byte.Parse(clientIP[3])});
                    _server = new TcpListener(ipAd, int.Parse(PortNumber.Text));

                    /* Start Listeneting at the specified port */
                    _server.Start();
                    _stopServer = false;
                    _serverThread = new Thread(ServerHandler);
                    _serverThread.Start();

                    StartButton.Content = "Stop";
                    // Address and port stay disabled while the server runs, so they cannot be
                    // changed until Stop.
                    IPCombo.IsEnabled = false;
                    PortNumber.IsEnabled = false;

                    _statusMessage = "Server waiting for incoming connection...";

                }
                catch (Exception)
                {
                    // A bad or missing address or port, or a port in use. Reset so the next click
                    // attempts a start again instead of taking the stop branch.
                    _server = null;
                }
            }
            else
            {
                // The handler thread leaves its loops and returns before the listener is stopped.
                CleanUp();
                _server = null;
                StartButton.Content = "Start";
                _statusMessage = "Server not started...";
                IPCombo.IsEnabled = true;
                PortNumber.IsEnabled = true;

            }
        }
    }
}
