/*
 * Lists the debug kits that the DGI library reports, connects to the selected one, and then either
 * shows its interfaces for manual use or runs a timed search for an ADP or data-stream protocol
 * before wiring views onto the dashboard. DeviceChanged may run off the UI thread, so it only
 * edits the shared devices list under a lock, and a 50 ms discovery timer copies that list into
 * the combo box on the UI thread and watches for the connected device dropping. Polling runs in a
 * BackgroundWorker that a 50 ms kick timer starts whenever it is idle, with Broadcast called when
 * each poll finishes. The _connected and _pollStarted flags decide whether ConnectButton_Click and
 * StartButton_Click open or close, so the code also calls those handlers directly to toggle state.
 * CleanUp must run before the panel is discarded so that polling stops and the status callback is
 * unregistered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Data;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.Converters.Data_Streamer;
using DataVisualizerLib.Views.Dashboard;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views.ADP;
using DataVisualizerLib.Views.Graph;
using System.Management;
using FolderSelect;
using DataVisualizerLib.Views;
using DataVisualizerLib.Devices.DGI;
using DataVisualizerLib.Devices.DGI.Subscriptions;
using DataVisualizerLib.Endpoints;

namespace DataVisualizerLib.Devices.UI
{

    public partial class EDBGControlPanel
    {
        /// <summary>
        /// Registry module name and value names under which RegistrySettings keeps the auto-detect
        /// choice, the reset-target choice and the last folder picked for configuration files.
        /// </summary>
        const string RegistryModuleName = "DataVisualizer";
        const string RegistryDGIAutoDetect = "EdbgDGIAutoDetect";
        const string RegistryEdbgResetMcu = "EdbgResetMcu";
        const string RegistryConfigPreviousFolder = "ConfigPathPreviousFolder";

        private MainControl _app;
        private DispatcherTimer _attemptConnectionTimer; 
        private DispatcherTimer _discoverkitsTimer;
        /// <summary>
        /// Filled by DGI.Initialize and then handed to the register, unregister and uninitialize
        /// calls; all of them must get the same handle.
        /// </summary>
        private uint _notifyHndl;
        private DispatcherTimer _pollDeviceKickTimer;
        /// <summary>
        /// The same delegate instance is registered in the constructor and unregistered in CleanUp.
        /// </summary>
        private DGI.DgiLib.DeviceStatusChangedCallBack _statusChanged;
        /// <summary>
        /// True from the moment a kit whose IsMbedKit returns true is switched to DGI mode until it
        /// reappears in the list or the 10 s timeout fires.
        /// </summary>
        private bool _mbedIsConnecting = false;
        private DispatcherTimer _mbedTimeoutTimer;
        private DispatcherTimer _mbedDelayedConnect;
        /// <summary>
        /// Set only by StartButton_Click when it builds a power view; the GPIO and code-profiling
        /// couplings check it for null and skip when no view was made.
        /// </summary>
        private Power _powerGraph;
        private ConfigPath _configPath;
        /// <summary>
        /// Shown on the dashboard during the automatic protocol search, and removed on detection,
        /// on timeout or on disconnect.
        /// </summary>
        private Label _protocolSearchLabel;

        /// <summary>
        /// Takes the main control that holds the dashboard stack panel and the status bar.
        /// </summary>
        public EDBGControlPanel(MainControl app)
        {
            InitializeComponent();
            // The interface list stays inactive until a device is connected.
            InterfacesListBox.Active = false;

            // Discovery starts at once and runs whether or not a device is connected; the
            // poll-kick and serial-connect timers are only created here and started later.
            _discoverkitsTimer = new DispatcherTimer();
            _discoverkitsTimer.Tick += discoverKits_tick;
            _discoverkitsTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            _discoverkitsTimer.Start();

            _backgroundPoll = new BackgroundWorker();
            _backgroundPoll.DoWork += PollDevice;
            _backgroundPoll.RunWorkerCompleted += PollCompleted;
            _backgroundPoll.WorkerSupportsCancellation = true;

            _pollDeviceKickTimer = new DispatcherTimer();
            _pollDeviceKickTimer.Tick += PollDeviceKick;
            _pollDeviceKickTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
           
            _attemptConnectionTimer = new DispatcherTimer();
            _attemptConnectionTimer.Tick += attempConnection_tick;
            _attemptConnectionTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);

            _app = app;
            _statusChanged = DeviceChanged;
            // The devices list already exists at this point because field initializers run before
            // the constructor body, so a status callback that arrives right after registration can
            // add to it.
            DGI.DGI.Initialize(ref _notifyHndl);
            DGI.DGI.RegisterForDeviceStatusChangeNotifications(_notifyHndl, _statusChanged);
            _configPath = new ConfigPath("DGIConfigPath");
            // The binding is OneWay, so the text box shows ConfigPathString but typed edits do not
            // reach _configPath; ConnectButton_Click copies the typed text across before an
            // automatic search.
            Binding b = new Binding();
            b.Path = new PropertyPath("ConfigPathString");
            b.Source = _configPath;
            b.Mode = System.Windows.Data.BindingMode.OneWay;
            ConfigurationPathBox.ConfigPathTextBox.SetBinding(TextBox.TextProperty, b);
            _app.StatusMessage("EDBG Control Panel added.");
            // The matching RemoveDemoModeHandler call is in Window_OnClose.
            app.AddDemoModeHandler(SetDemoMode);

        }

        /// <summary>
        /// Restores both check boxes from the registry, with true as the default for each. The
        /// configuration path box is shown only when auto-detect is on and ShowConfigPath is
        /// checked. Setting IsChecked here can raise the AutoCheck handlers, which write the same
        /// value back to the registry.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AutoCheck.IsChecked = RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistryDGIAutoDetect, true);
            ResetTarget.IsChecked = RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistryEdbgResetMcu, true);
            if(AutoCheck.IsChecked == true)
            {
                ShowConfigPath.Visibility = Visibility.Visible;
                if(ShowConfigPath.IsChecked == true)
                    ConfigurationPathBox.Show();
                else
                    ConfigurationPathBox.Hide();
            }
            else
            {
                ConfigurationPathBox.Hide();
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Serial looked for by attempConnection_tick; it is set by Connect.
        /// </summary>
        private string serialToConnect = "";
        /// <summary>
        /// Connects by serial number without user input. The value of _adpSearch becomes the
        /// auto-detect choice. The counter is reset after Start, but no tick can run in between
        /// because ticks arrive on the same dispatcher thread.
        /// </summary>
        public void Connect(string serial, bool _adpSearch)
        {
            AutoCheck.IsChecked = _adpSearch;
            this.serialToConnect = serial;
            _attemptConnectionTimer.Start();            
            serialConnectionAttempts = 0;
        }

        private int serialConnectionAttempts;
        /// <summary>
        /// Runs every 50 ms until the serial shows up in the combo box, then connects through the
        /// normal button path. Because _app is passed as the sender rather than this, status
        /// messages are shown and the automatic search can run. The post-increment gives up on the
        /// twelfth tick without a match (the counter is 11 &gt; 10 then), which is about 600 ms.
        /// </summary>
        private void attempConnection_tick(object sender, EventArgs e)
        {
            foreach (DgiDevice d in DevicesComboBox.Items)
            {
                if (d.GetSerial().Equals(serialToConnect))
                {
                    DevicesComboBox.SelectedItem = d;
                    ConnectButton_Click(_app, null);
                    _attemptConnectionTimer.Stop();
                    return;
                }
                
            }
            if (serialConnectionAttempts++ > 10)
            {
                _app.StatusMessage("Couldn't automatically connect to serial: " + serialToConnect);
                _attemptConnectionTimer.Stop();
            }
        }


        /// <summary>
        /// Demo mode hides the whole panel window, and leaving demo mode shows it again.
        /// </summary>
        private void SetDemoMode(bool enable)
        {
            this.Window.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Called by the DGI library when a board is plugged in or removed, and by
        /// discoverKits_tick after a sudden disconnect. It only edits the devices list under its
        /// lock and leaves the combo box to discoverKits_tick on the UI thread. When a board is
        /// removed and several entries carry its serial, only the last match is removed.
        /// </summary>
        public void DeviceChanged(string boardName, string boardSerial, bool connected)
        {
            if (connected)
            {
                DgiDevice new_dev = new DgiDevice(boardName, boardSerial, _app);
                lock (devices)
                {                                    
                    devices.Add(new_dev);
                }
            }

            else
            {
                lock (devices)
                {
                    DgiDevice disconnected = null;
                    foreach (DgiDevice d in devices)
                    {
                        if (d.GetSerial().Equals(boardSerial))
                        {
                            disconnected = d;
                        }
                    }
                    if (disconnected != null)
                        devices.Remove(disconnected);
                }
            }
        }

        /// <summary>
        /// CleanUp runs first so that polling and notifications stop before the panel is taken out
        /// of its parent stack panel.
        /// </summary>
        private void Window_OnClose(object sender, EventArgs e)
        {
            CleanUp();
            (this.Parent as StackPanel).Children.Remove(this);
            _app.RemoveDemoModeHandler(SetDemoMode);
            _app.StatusMessage("EDBG Control Panel closed.");
        }

        /// <summary>
        /// One ADP detector and one stream detector per SPI, USART or TWI interface, each reading
        /// source 0. The list is filled when a search starts and emptied after a detection.
        /// </summary>
        private List<Tuple<ADPDetector, StreamDetector>> _detectors = new List<Tuple<ADPDetector, StreamDetector>>();

        /// <summary>
        /// Stops discovery, winds down polling and the device connection if they are active, and
        /// then unregisters from and uninitializes the DGI library with the handle made in the
        /// constructor.
        /// </summary>
        public void CleanUp()
        {
            _discoverkitsTimer.Stop();

            if (_connectedDevice != null && _connectedDevice.IsConnected())
            {
                // When polling is running, the worker is cancelled and polling ended before Stop,
                // with a 10 ms pause on the UI thread in between.
                if(_pollStarted)
                {
                    _backgroundPoll.CancelAsync();
                    _connectedDevice.EndPolling();
                    Thread.Sleep(10);

                    _connectedDevice.Stop();
                }

                _connectedDevice.Disconnect();
            }

                  
            DGI.DGI.UnRegisterForDeviceStatusChangeNotifications(_notifyHndl, _statusChanged);
            DGI.DGI.UnInitialize(_notifyHndl);
            InterfacesListBox.CleanUp();
        }

        /// <summary>
        /// RunWorkerAsync throws when the worker is already busy, so the IsBusy check lets the 50
        /// ms timer fire freely while at most one Poll runs at a time.
        /// </summary>
        private void PollDeviceKick(object sender, EventArgs e)
        {
            if (!_backgroundPoll.IsBusy)
            {
                _backgroundPoll.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Raised on the thread that called RunWorkerAsync, which is the UI thread here because the
        /// kick timer is a DispatcherTimer.
        /// </summary>
        private void PollCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _connectedDevice.Broadcast();
        }

        /// <summary>
        /// Runs on a worker thread, so Poll executes off the UI thread; the handler never checks
        /// for a cancellation request.
        /// </summary>
        private void PollDevice(object sender, DoWorkEventArgs e)
        {
            _connectedDevice.Poll();
        }

        /// <summary>
        /// Toggles polling on the connected device. Starting calls Start and StartPolling and then
        /// starts the kick timer. It builds a power view only when an active Power interface has
        /// none of its sources coupled yet, and then attaches GPIO and program-counter sources to
        /// that view. Stopping reverses these steps.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_pollStarted)
            {
                _app.StatusMessage("Polling started on " + _connectedDevice.Name + ".");
                StartButton.Content = "Stop";
                StartButton.ToolTip = "Stop communication";
                _pollStarted = true;
                _connectedDevice.Start();
                _connectedDevice.StartPolling();
                _pollDeviceKickTimer.Start();

                _powerGraph = null;
                List<Interface> interfaces = new List<Interface>(_connectedDevice.GetInterfaces());
                foreach (Interface intf in interfaces)
                {
                    if (intf.Name == "Power" && intf.IsActive())
                    {
                        bool coupOpts = false;
                        foreach (SourceUI s in intf.SourceUi)
                        {
                            if (s.IsConnected)
                                coupOpts = true;
                        }

                        // An existing coupling on any Power source is taken to mean the user
                        // already wired it, so no power view is added.
                        if(!coupOpts)
                        {
                            _powerGraph = new Power(_app);

                            _app.stackPanel1.Children.Add(_powerGraph);

                            // The power view's sinks are used by index: 0 A current, 1 A voltage,
                            // 2 A range, 3 B current, 4 B voltage. Each source is matched by a
                            // substring of its name.
                            List<SinkUI> sinkUIs = _powerGraph.GetPowerSinkUIs(); ;
                            foreach (SourceUI s in intf.SourceUi)
                            {
                                if (s.SourceName.Contains("A Channel Current"))
                                    Coupler.Couple(s, sinkUIs[0]);
                                if (s.SourceName.Contains("A Channel Voltage"))
                                    Coupler.Couple(s, sinkUIs[1]);
                                if (s.SourceName.Contains("A Channel Range"))
                                    Coupler.Couple(s, sinkUIs[2]);
                                if (s.SourceName.Contains("B Channel Current"))
                                    Coupler.Couple(s, sinkUIs[3]);
                                if (s.SourceName.Contains("B Channel Voltage"))
                                    Coupler.Couple(s, sinkUIs[4]);
                            }

                        }
                    }
                }

                // couple GPIOs to power graph
                foreach (Interface intf in interfaces)
                {
                    if (intf.Name == "GPIO" && intf.IsActive())
                    {
                        // Each tuple is one configuration of the GPIO interface. Item2 is its
                        // name, and Item4[0].Item3 is the flag that has to be true before pin N is
                        // coupled.
                        List < Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>> s = intf.GetConfigurations();
                        foreach (Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>> t in s)
                        {
                            // ToLower makes the match on configuration names case-insensitive.
                            switch (t.Item2.ToLower())
                            {
                                case "gpio 0 monitor":
                                    // GPIO pin N is coupled to the power view's GPIO sink N only
                                    // if its monitor flag is set, its source is not already
                                    // connected, a power view exists, and the source is Boolean.
                                    // The interface is switched to pin mode before coupling.
                                    if (t.Item4[0].Item3 && !((DgiSubscriptionGpio)intf).SourceEndpointConnected(0) && _powerGraph != null)
                                    {
                                        if(intf.SourceUi[0].Type == DataVisualizerLib.Endpoints.EndpointType.Boolean)
                                        {
                                            ((DgiSubscriptionGpio)intf).ChangeMode(DgiSubscriptionGpio.Mode.Pin);
                                            Coupler.Couple(intf.SourceUi[0], _powerGraph.GetGpioSinkUI(0));
                                        } 
                                    }

                                    break;
                                case "gpio 1 monitor":
                                    if (t.Item4[0].Item3 && !((DgiSubscriptionGpio)intf).SourceEndpointConnected(1) && _powerGraph != null)
                                    {
                                        if(intf.SourceUi[1].Type == DataVisualizerLib.Endpoints.EndpointType.Boolean)
                                        {
                                            ((DgiSubscriptionGpio)intf).ChangeMode(DgiSubscriptionGpio.Mode.Pin);
                                            Coupler.Couple(intf.SourceUi[1], _powerGraph.GetGpioSinkUI(1));
                                        } 
                                    }
                                    break;
                                case "gpio 2 monitor":
                                    if (t.Item4[0].Item3 && !((DgiSubscriptionGpio)intf).SourceEndpointConnected(2) && _powerGraph != null)
                                    {
                                        if(intf.SourceUi[2].Type == DataVisualizerLib.Endpoints.EndpointType.Boolean)
                                        {
                                            ((DgiSubscriptionGpio)intf).ChangeMode(DgiSubscriptionGpio.Mode.Pin);
                                            Coupler.Couple(intf.SourceUi[2], _powerGraph.GetGpioSinkUI(2));
                                        } 
                                    }
                                    break;
                                case "gpio 3 monitor":
                                    if (t.Item4[0].Item3 && !((DgiSubscriptionGpio)intf).SourceEndpointConnected(3) && _powerGraph != null)
                                    {
                                        if(intf.SourceUi[3].Type == DataVisualizerLib.Endpoints.EndpointType.Boolean)
                                        {
                                            ((DgiSubscriptionGpio)intf).ChangeMode(DgiSubscriptionGpio.Mode.Pin);
                                            Coupler.Couple(intf.SourceUi[3], _powerGraph.GetGpioSinkUI(3));
                                        } 
                                    }
                                    break;
                            }

                        }
                    }
                }                
                
                // Couple PC to power graph 
                foreach (Interface intf in interfaces)
                {
                    // Source 0 of an active Code Profiling interface goes to the power view's
                    // program-counter sink, but only when its tag is "Code Location".
                    if (intf.Name == "Code Profiling" && intf.IsActive() && _powerGraph != null && intf.SourceUi[0] != null)
                    {
                        if(intf.SourceUi[0].SourceTag == "Code Location")
                            Coupler.Couple(intf.SourceUi[0], _powerGraph.GetPCSinkUI());
                    }
                }

                // Devices that cannot be reconfigured at runtime lock the interface list while
                // polling runs.
                if (!_connectedDevice.SupportsRuntimeConfiguration())
                    InterfacesListBox.Active = false;

            }
            else
            {
                // Stopping ends the kick timer before cancelling the worker, so no new poll is
                // started while polling is shutting down.
                _app.StatusMessage("Polling stopped on " + _connectedDevice.Name + ". Configurations have been reset to default.");
                _pollDeviceKickTimer.Stop();
                _backgroundPoll.CancelAsync();
                _connectedDevice.EndPolling();
                StartButton.Content = "Start";
                StartButton.ToolTip = "Start communication";
                _pollStarted = false;
                _connectedDevice.Stop();

                // For devices without runtime configuration, the first ConnectButton_Click call
                // disconnects and the second reconnects, which rebuilds the interfaces. Passing
                // this as the sender keeps both calls quiet and skips the automatic search.
                if (!_connectedDevice.SupportsRuntimeConfiguration())
                {
                    InterfacesListBox.Active = true;
                    ConnectButton_Click(this, null);
                    ConnectButton_Click(this, null);
                }

            }
        }

        /// <summary>
        /// Fires once, 10 s after a kit is switched to DGI mode, if the kit has not reappeared. It
        /// puts the connect controls back so the user can try again.
        /// </summary>
        private void MbedTimedOut(object sender, EventArgs e)
        {
            ConnectButton.Content = "Connect";
            ConnectButton.IsEnabled = true;
            DevicesComboBox.IsEnabled = true;
            _mbedIsConnecting = false;
            _mbedTimeoutTimer.Stop();
        }
        
        private Device _connectedDevice;
        private bool _wasMbedKit = false;
        /// <summary>
        /// Toggles the connection. When connecting, a kit whose IsMbedKit returns true is first
        /// switched to DGI mode, and the connect finishes later through discoverKits_tick and
        /// mbedConnect. Any other device is connected and then either searched for protocols or
        /// listed for manual use. When disconnecting, the handler stops polling or the search,
        /// removes every coupling the device's interfaces hold, optionally clears its dashboard
        /// views, and releases the device.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_connected)
            {
                if (DevicesComboBox.SelectedIndex == -1)
                    return;
                
                _connectedDevice = DevicesComboBox.SelectedItem as Device;
                if(_connectedDevice == null)
                    return;
    
                // The kit drops off the bus and comes back in DGI mode. discoverKits_tick spots
                // the same serial returning with IsMbedKit false and connects through mbedConnect.
                if ((_connectedDevice as DgiDevice).IsMbedKit())
                {
                    ConnectButton.Content = "Connecting...";
                    ConnectButton.IsEnabled = false;
                    DevicesComboBox.IsEnabled = false;
                    _wasMbedKit = true;

                    _mbedTimeoutTimer = new DispatcherTimer();
                    _mbedTimeoutTimer.Tick += new EventHandler(MbedTimedOut);
                    _mbedTimeoutTimer.Interval = new TimeSpan(0, 0, 0, 10);
                    _mbedTimeoutTimer.Start();
                    (_connectedDevice as DgiDevice).SetMode(DgiDevice.Mode.DGI);
                    _mbedIsConnecting = true;    
                }
                else
                {
                    // With the post-decrement, Connect is tried up to 11 times back to back before
                    // the handler gives up. A kit that was switched out of mbed mode is then put
                    // back into it.
                    int tries = 10;
                    while (!_connectedDevice.Connect())
                    {
                        if (tries-- == 0)
                        {
                            if (_wasMbedKit)
                                (_connectedDevice as DgiDevice).SetMode(DgiDevice.Mode.MBED);
                            _wasMbedKit = false;    
                            return;
                        }
                    }

                    _connectedDevice.UseReset(ResetTarget.IsChecked == true);
                    ResetTarget.IsEnabled = false;
                    AutoCheck.IsEnabled = false;
                    
                    DevicesComboBox.IsEnabled = false;
                    ConnectButton.Content = "Disconnect";
                    ConnectButton.ToolTip = "Disconnect from selected device";
                    _connected = true;

                    // A sender equal to this marks an internal reconnect: status messages are
                    // suppressed and no automatic search is run.
                    if (!sender.Equals(this)) _app.StatusMessage("Connected to " + _connectedDevice.Name + ".");

                    if (!sender.Equals(this) && AutoCheck.IsChecked == true)
                    {
                        _app.StatusMessage("Attempting to autodetect protocols on " + _connectedDevice.Name + ".");
                        // Needed because the text box binding is one-way, so a typed path has to
                        // be pushed into _configPath by hand.
                        if (ConfigurationPathBox.ConfigPathTextBox.Text != _configPath.ConfigPathString)
                            _configPath.SetConfigPath(ConfigurationPathBox.ConfigPathTextBox.Text);

                        ConnectButton.IsEnabled = false;
                        _protocolSearchLabel = new Label() { Content = "Searching for protocols", FontSize = 48 };
                        _app.stackPanel1.Children.Add(_protocolSearchLabel);
                        _detectors.Clear();

                        foreach (Interface intf in new List<Interface>(_connectedDevice.GetInterfaces()))
                        {
                            // SPI and TWI are activated at once. USART is only set to the first
                            // baud rate, bauds[0], and DetectorPoll activates it later.
                            // Configuration 4 gets 1 for the 0 entry of bauds and 0 otherwise,
                            // which matches the flag that DetectorPoll passes to ChangeBaud.
                            if (intf.Name == "SPI" || intf.Name == "USART" || intf.Name == "TWI")
                            {
                                if (intf.Name == "USART")
                                {
                                    intf.SetConfiguration(0, bauds[0]);
                                    if (bauds[0] == 0)
                                    {
                                        intf.SetConfiguration(4, 1);
                                    }
                                    else
                                    {
                                        intf.SetConfiguration(4, 0);
                                    }
                                }
                                else
                                {
                                    intf.SetActive(true);
                                }
                                _detectors.Add(new Tuple<ADPDetector, StreamDetector> (new ADPDetector(intf.Name, intf.SourceUi[0]), new StreamDetector(intf.Name, intf.SourceUi[0])));
                            }
                        }
                        // The search polls the device directly without going through
                        // StartButton_Click, so _pollStarted stays false, and a disconnect during
                        // the search takes the detector branch below. DetectorPoll runs every 300
                        // ms.
                        _baudTest = 0;
                        _detectorCounter = 0;
                        _detectorTimer = new DispatcherTimer();
                        _detectorTimer.Tick += DetectorPoll;
                        _detectorTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
                        _connectedDevice.Start();
                        _connectedDevice.StartPolling();
                        _pollDeviceKickTimer.Start();
                        _detectorTimer.Start();
                        InterfacesListBox.Active = true;
                    }
                    else
                    {
                        // Manual mode lists the interfaces and enables Start. The status text
                        // joins the names with commas, for example "SPI, USART".
                        List<Interface> interfaces = new List<Interface>(_connectedDevice.GetInterfaces());
                        foreach (Interface i in interfaces)
                        {
                            InterfacesListBox.Add(i);                            
                        }

                        string intfs = "";
                        foreach (Interface i in interfaces)
                        {
                            if (intfs.Length != 0)
                                intfs += ", ";
                            intfs += i.Name;
                        }
                        if (!sender.Equals(this)) _app.StatusMessage("Available interfaces on " + _connectedDevice.Name + " is " + intfs + ".");

                        InterfacesListBox.Active = true;
                        StartButton.IsEnabled = true;
                    }

                                      
                }
            }
            else
            {
                // Disconnecting first stops whichever activity is running, either normal polling
                // or an automatic search.
                if(_pollStarted)
                {
                    // Rather than copying what StartButton_Click does to stop polling, just call the function again.
                    StartButton_Click(sender, e);
                }
                else if (_detectorTimer != null && _detectorTimer.IsEnabled)
                {
                    _detectorTimer.Stop();
                    _pollDeviceKickTimer.Stop();
                    _backgroundPoll.CancelAsync();
                    _connectedDevice.EndPolling();
                    _app.stackPanel1.Children.Remove(_protocolSearchLabel);
                    ConnectButton.IsEnabled = true;
                }

                DevicesComboBox.IsEnabled = true;
                ConnectButton.Content = "Connect";
                ConnectButton.ToolTip = "Connect to selected device";

                InterfacesListBox.Active = false;

                // Cleanup plots it added to dashboard
                List<Interface> interfaces = new List<Interface>(_connectedDevice.GetInterfaces());
                foreach (Interface i in interfaces)
                {
                    if(i.SourceUi != null)
                    {
                        foreach (SourceUI s in i.SourceUi)
                        {
                            if (s != null)
                                s.DecoupleAllSinks();
                        }
                    }
                    if(i.SinkUi != null)
                    {
                        foreach (SinkUI s in i.SinkUi)
                        {
                            if (s != null)
                                Coupler.Decouple((s.GetSource() as SourceUI), s);
                        }
                    }
                    
                }

                InterfacesListBox.Clear();

                ResetTarget.IsEnabled = true;
                AutoCheck.IsEnabled = true;
                StartButton.IsEnabled = false;

                // The device is stopped before it is disconnected. A kit that was switched out of
                // mbed mode on connect is put back into it.
                _connectedDevice.Stop();
                _connectedDevice.Disconnect();
                if (_wasMbedKit)
                    (_connectedDevice as DgiDevice).SetMode(DgiDevice.Mode.MBED);
                _wasMbedKit = false;

                _discoverkitsTimer.Start();
                _connected = false;
                // Walks the children from last to first so that removing one does not shift the
                // indexes still to be visited. Views are matched by the device serial; dashboard
                // panels also match the literal id "HawkeyeDevice", and auto-configured converters
                // are removed whatever their id. Panels and ADP views are disposed as well as
                // removed.
                if (ClearDashboard.IsChecked == true)
                {
                    for (int i = _app.stackPanel1.Children.Count - 1; i >= 0; i--)
                    {
                        UIElement el = _app.stackPanel1.Children[i];
                        if (el is DashboardPanel)
                        {
                            if (_connectedDevice.Serial == (el as DashboardPanel).DeviceId || "HawkeyeDevice" == (el as DashboardPanel).DeviceId)
                            {
                                _app.stackPanel1.Children.Remove(el);
                                (el as IDisposable).Dispose();
                            }
                        }
                        else if (el is Terminal)
                        {
                            if (_connectedDevice.Serial == (el as Terminal).DeviceId)
                                _app.stackPanel1.Children.Remove(el);
                        }
                        else if (el is Adp)
                        {
                            if (_connectedDevice.Serial == (el as Adp).DeviceId)
                            {
                                _app.stackPanel1.Children.Remove(el);
                                (el as IDisposable).Dispose();
                            }
                        }
                        else if (el is HawkeyeConverter && (el as HawkeyeConverter).IsAutoConfig)
                            _app.stackPanel1.Children.Remove(el);
                    }
                }

                Logger.Cleanup();
                // Hidden until DetectorPoll detects a protocol again.
                ClearDashboard.Visibility = Visibility.Hidden;

                if (!sender.Equals(this)) _app.StatusMessage("Disconnected from " + _connectedDevice.Name + ".");
                
                GC.Collect();
            }
        }

        /// <summary>
        /// One-shot handler fired 100 ms after a kit that was switched from mbed mode reappears. It
        /// resets the connect controls and calls ConnectButton_Click again, which now takes the
        /// normal connect path because the selected entry reports IsMbedKit false. The timer passed
        /// as the sender allows status messages and the automatic search.
        /// </summary>
        private void mbedConnect(object sender, EventArgs e)
        {
            ConnectButton.Content = "Connect";
            ConnectButton.IsEnabled = true;
            DevicesComboBox.IsEnabled = true;
            _mbedIsConnecting = false;
            ConnectButton_Click(sender, null);
            _mbedDelayedConnect.Stop();
        }

        /// <summary>
        /// Written by DeviceChanged and read by discoverKits_tick; every access in this file holds
        /// its lock.
        /// </summary>
        private List<DgiDevice> devices = new List<DgiDevice>();
        /// <summary>
        /// USART baud rates tried in order during the automatic search. The final 0 entry is the
        /// case for which the extra flag is passed as true.
        /// </summary>
        private List<uint> bauds = new List<uint>{9600, 19200, 38400, 57600, 115200, 230400, 500000, 1000000, 2000000, 0};
        /// <summary>
        /// Every 50 ms while disconnected, adds newly reported devices to the combo box, drops
        /// devices that are no longer reported, and selects the first entry if nothing is selected.
        /// Only one missing device is removed per tick (the last one found), so several vanished
        /// boards leave over successive ticks. While connected, the tick only checks whether the
        /// device has dropped.
        /// </summary>
        private void discoverKits_tick(object sender, EventArgs e)
        {
            if (!_connected)
            {

                lock (devices)
                {
                    foreach (DgiDevice d in devices)
                    {
                        if (!DevicesComboBox.Items.Contains(d))
                        {
                            DevicesComboBox.Items.Add(d);
                            // This is the reappearance of a kit that was switched from mbed mode:
                            // same serial, now reporting IsMbedKit false. A delayed connect is
                            // scheduled and the 10 s timeout is cancelled.
                            if (_mbedIsConnecting && d.Serial.Equals(_connectedDevice.Serial) && !d.IsMbedKit())
                            {
                                _mbedDelayedConnect = new DispatcherTimer();
                                _mbedDelayedConnect.Tick += new EventHandler(mbedConnect);
                                _mbedDelayedConnect.Interval = new TimeSpan(0, 0, 0, 0, 100);
                                _mbedDelayedConnect.Start();
                                DevicesComboBox.SelectedItem = d;
                                _mbedTimeoutTimer.Stop();
                            }
                        }
                    }

                    DgiDevice disconnectedDevice = null;
                    foreach (DgiDevice d in DevicesComboBox.Items)
                    {
                        if (!devices.Contains(d))
                        {
                            disconnectedDevice = d;
                            _app.StatusMessage("EDBG Device disconnected; " + d.Name + ".");
                        }
                    }
                    if (disconnectedDevice != null)
                        DevicesComboBox.Items.Remove(disconnectedDevice);
                }

                if (DevicesComboBox.SelectedIndex != -1)
                    return;

                if (DevicesComboBox.Items.Count == 0)
                    return;

                DevicesComboBox.SelectedIndex = 0;

            }
            else
            {
                // On a sudden loss, the device is removed from the list, and ConnectButton_Click
                // with _connected still true runs the full disconnect. The combo box is then
                // resynchronized as in the disconnected case.
                if (_connectedDevice == null || !_connectedDevice.IsConnected())
                {

                    if(_connectedDevice != null)
                        DeviceChanged(_connectedDevice.Name, _connectedDevice.Serial, false);
                    ConnectButton_Click(sender, new RoutedEventArgs());
                    _app.StatusMessage("Sudden disconnect!");
                    lock (devices)
                    {
                        foreach (DgiDevice d in devices)
                        {
                            if (!DevicesComboBox.Items.Contains(d))
                                DevicesComboBox.Items.Add(d);
                        }

                        DgiDevice disconnectedDevice = null;
                        foreach (DgiDevice d in DevicesComboBox.Items)
                        {
                            if (!devices.Contains(d))
                                disconnectedDevice = d;
                        }
                        if (disconnectedDevice != null)
                            DevicesComboBox.Items.Remove(disconnectedDevice);
                    }

                    if (DevicesComboBox.SelectedIndex != -1)
                        return;

                    if (DevicesComboBox.Items.Count == 0)
                        return;

                    DevicesComboBox.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Fires once, 50 ms after the converter is put on the dashboard, to minimize its window,
        /// and then discards its own timer.
        /// </summary>
        private void MinimizeDataStream(object sender, EventArgs e)
        {
            _dataStreamer.Window.Minimize();
            _dataStreamMinimizeTimer.Stop();
            _dataStreamMinimizeTimer = null;
        }

        /// <summary>
        /// Runs every 300 ms during an automatic search and counts ticks in _detectorCounter. On
        /// the first tick where a detector sees ADP or a stream, the search stops and the device is
        /// reconnected with fresh interfaces. The matching interface is activated, an ADP view or
        /// data-stream converter is coupled to it, and polling resumes with the panel marked as
        /// connected and polling. Without a detection, USART baud rates are stepped, SPI is swapped
        /// for USART at tick 2, and the search gives up at tick 29.
        /// </summary>
        private void DetectorPoll(object sender, EventArgs e)
        {            
            bool found = false;
            foreach(Tuple<ADPDetector, StreamDetector> detector in _detectors)
            {
                bool adp = detector.Item1.ADPDetected();
                bool stream = detector.Item2.StreamDetected();

                if (adp || stream)
                {
                    Window.Minimize();

                    ConnectButton.IsEnabled = true;

                    _detectorTimer.Stop();
                    _pollDeviceKickTimer.Stop();
                    _backgroundPoll.CancelAsync();
                    
                    _connectedDevice.EndPolling();
                    _connectedDevice.Stop();
                    _connectedDevice.Disconnect();
                    _connectedDevice.Connect();
                    foreach (Interface i in new List<Interface>(_connectedDevice.GetInterfaces()))
                    {
                        InterfacesListBox.Add(i);
                    }

                    InterfacesListBox.Active = true;

                    // Relies on the reconnected device exposing an interface named like the
                    // detector's. First throws if none matches.
                    Interface intf = _connectedDevice.GetInterfaces().First(new Func<Interface, bool>((Interface candidate) => { return candidate.Name == detector.Item1.GetName(); }));
                    intf.SetActive(true);

                    _app.StatusMessage("Detected ADP on " + _connectedDevice.Name + " over " + intf.Name + ".");
                    if (adp)
                    {
                        // The ADP view is coupled both ways: its data source feeds the interface
                        // sink, and the interface source feeds its data sink.
                        Adp adpLog = new Adp(_app, _connectedDevice.Serial);
                        _app.stackPanel1.Children.Remove(_protocolSearchLabel);
                        _app.stackPanel1.Children.Add(adpLog);
                        Coupler.Couple(adpLog.DataSourceUI, intf.SinkUi[0]);
                        Coupler.Couple(intf.SourceUi[0], adpLog.DataSinkUI);
                    }
                    else if(stream)
                    {
                        _dataStreamer = new DataVisualizerLib.Views.Converters.Data_Streamer.HawkeyeConverter(_app, detector.Item2.GetStreamUID(), _configPath);
                        _app.stackPanel1.Children.Remove(_protocolSearchLabel);
                        // Inserted just before the last child of the dashboard stack panel, not
                        // appended.
                        _app.stackPanel1.Children.Insert(_app.stackPanel1.Children.Count - 1, _dataStreamer);
                        _app.StatusMessage("Detected data stream on " + _connectedDevice.Name + " over " + intf.Name + ".");
                        Coupler.Couple(intf.SourceUi[0], _dataStreamer.SinkUi);
                        
                        _dataStreamMinimizeTimer = new DispatcherTimer();
                        _dataStreamMinimizeTimer.Tick += MinimizeDataStream;
                        _dataStreamMinimizeTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
                        _dataStreamMinimizeTimer.Start();

                    }

                    StartButton.IsEnabled = true;
                    StartButton.Content = "Stop";
                    _pollStarted = true;
                    _connected = true;
                    // Reset is turned off so that restarting polling after detection does not
                    // reset the target that was just found talking.
                    _connectedDevice.UseReset(false);
                    _connectedDevice.Start();
                    _connectedDevice.StartPolling();
                    _pollDeviceKickTimer.Start();
                    ClearDashboard.Visibility = Visibility.Visible;

                    found = true;
                }
                else if (detector.Item1.GetName() == "USART" && _detectorCounter %3 == 2 && _detectorCounter != 2)
                {                    
                    if (_baudTest < bauds.Count - 1)
                        _baudTest++;
                    foreach (Interface i in new List<Interface>(_connectedDevice.GetInterfaces()))
                    {
                        if (i.Name == "USART")
                        {
                            if (bauds[_baudTest] == 0)
                            {
                                (i as DgiSubscriptionUsart).ChangeBaud(bauds[_baudTest], true);
                            }
                            else
                            {
                                (i as DgiSubscriptionUsart).ChangeBaud(bauds[_baudTest], false);
                            }
                        }
                    }
                }
            }


            // At the third tick (counter 2, about 600 ms in) SPI is switched off and USART on, but
            // only when the device has both.
            if(_detectorCounter == 2 && !found)
            {
                //turn off SPI subscription, turn on USART subscription
                Interface SPIintf = null;
                Interface USARTintf = null;
                foreach (Interface i in new List<Interface>(_connectedDevice.GetInterfaces()))
                {
                    if (i.Name == "SPI")
                    {
                        SPIintf = i;
                    }
                    else if (i.Name == "USART")
                    {
                        USARTintf = i;
                    }
                }
                if(USARTintf != null && SPIintf != null)
                {
                    SPIintf.SetActive(false);
                    USARTintf.SetActive(true);
                }

            }

            // The counter only advances without a detection. After 29 ticks (about 8.7 s) the
            // search gives up: polling stops, the device is reconnected, its interfaces are
            // listed, and Start is enabled for manual use. _connected stays true from the original
            // connect.
            if (!found && ++_detectorCounter == 29)
            {
                _app.StatusMessage("Protocol not detected on " + _connectedDevice.Name + ".");
                ConnectButton.IsEnabled = true;

                StartButton.IsEnabled = true;

                _detectorTimer.Stop();
                _pollDeviceKickTimer.Stop();
                _backgroundPoll.CancelAsync();
                Thread.Sleep(10);
                _connectedDevice.EndPolling();

                _connectedDevice.Stop();
                _connectedDevice.Disconnect();
                _connectedDevice.Connect();
                List<Interface> interfaces = new List<Interface>(_connectedDevice.GetInterfaces());
                foreach (Interface i in interfaces)
                {
                    InterfacesListBox.Add(i);
                }
                InterfacesListBox.Active = true;

                string intfs = "";
                foreach (Interface i in interfaces)
                {
                    if (intfs.Length != 0)
                        intfs += ", ";
                    intfs += i.Name;
                }
                // The sender here is the detector timer, so this message is always shown.
                if (!sender.Equals(this)) _app.StatusMessage("Available interfaces on " + _connectedDevice.Name + " is " + intfs + ".");

                _app.stackPanel1.Children.Remove(_protocolSearchLabel);

            }

            // Unhooks every detector from its source and empties the list, so the detectors
            // receive no more data after a detection.
            if (found)
            {
                foreach (Tuple<ADPDetector, StreamDetector> detector in _detectors)
                {
                    detector.Item1.GetSinkUI().DisconnectSource();
                    detector.Item2.GetSinkUI().DisconnectSource();
                }
                _detectors.Clear();
                
            }


        }

        /// <summary>
        /// Picks the folder for ADP logs. A cancelled dialog leaves SelectedPath empty and the
        /// current path unchanged.
        /// </summary>
        private void LogPathLink_OnClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog();
            d.ShowNewFolderButton = true;
            d.Description = "Select the path for ADP logs";
            d.ShowDialog();
            if (d.SelectedPath != "")
            {
                Logger.LogPath = d.SelectedPath;
            }
        }

        private void AdpLogging_OnChecked(object sender, RoutedEventArgs e)
        {
            _app.LoggingEnabled = true;
        }

        private void AdpLogging_OnUnchecked(object sender, RoutedEventArgs e)
        {
            _app.LoggingEnabled = false;
        }

        /// <summary>
        /// Opens at the last folder saved in the registry, or c:\ by default. A chosen folder is
        /// applied to _configPath, which refreshes the bound text box, and is saved for next time.
        /// </summary>
        private void AutoCheckLink_OnClick(object sender, RoutedEventArgs e)
        {
            FolderSelectDialog d = new FolderSelectDialog();
            d.InitialDirectory = RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistryConfigPreviousFolder, @"c:\");
            d.Title = "Select path for auto configuration files";
            d.ShowDialog(IntPtr.Zero);
            if (d.FileName != "")
            {
                _configPath.SetConfigPath(d.FileName);
                RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryConfigPreviousFolder, d.FileName);
            }
        }

        private void ShowConfigPath_OnChecked(object sender, RoutedEventArgs e)
        {
            ConfigurationPathBox.Show();
        }

        private void ShowConfigPath_OnUnchecked(object sender, RoutedEventArgs e)
        {
            ConfigurationPathBox.Hide();
        }

        /// <summary>
        /// The registry is written before the null check, so the choice is kept even if the handler
        /// runs before ConfigurationPathBox has been assigned.
        /// </summary>
        private void AutoCheck_OnChecked(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryDGIAutoDetect, true);
            if (ConfigurationPathBox == null) return;
            ShowConfigPath.Visibility = Visibility.Visible;
            if (ShowConfigPath.IsChecked == true)
                ConfigurationPathBox.Show();
        }

        private void AutoCheck_OnUnchecked(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryDGIAutoDetect, false);

            if (ConfigurationPathBox == null) return;
            ConfigurationPathBox.Hide();
            ShowConfigPath.Visibility = Visibility.Hidden;
        }

        private bool _PowerDebuggerSelected = false;
        bool _autoCheckState;
        /// <summary>
        /// Selecting a device whose name starts with the checked prefix forces auto-detect off. The
        /// earlier choice is saved only when moving onto such a device from another kind, so
        /// switching between two of them keeps the original value. That value is restored when a
        /// different kind of device is selected.
        /// </summary>
        private void DevicesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (DevicesComboBox.SelectedItem == null)
                return;

            if ((DevicesComboBox.SelectedItem as Device).Name.StartsWith("Power Debugger"))
            {
                if(!_PowerDebuggerSelected)
                {
                    _autoCheckState = AutoCheck.IsChecked == true;
                }

                AutoCheck.IsChecked = false;
                _PowerDebuggerSelected = true;
            }
            else if (_PowerDebuggerSelected)
            {
                _PowerDebuggerSelected = false;
                AutoCheck.IsChecked = _autoCheckState;
            }

        }

        /// <summary>
        /// Keeps the reset choice; it is applied through UseReset on the next connect.
        /// </summary>
        private void ResetTarget_Click(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryEdbgResetMcu, ResetTarget.IsChecked == true);
        }
        

        #region Variables
        /// <summary>
        /// Index into bauds for the USART rate being tried in the automatic search.
        /// </summary>
        private int _baudTest;
        private bool _connected;
        /// <summary>
        /// Ticks of DetectorPoll since the search started, used for the SPI-to-USART switch, the
        /// baud steps and the 29-tick limit.
        /// </summary>
        private int _detectorCounter;
        private DispatcherTimer _detectorTimer;
        private bool _pollStarted;
        
        private BackgroundWorker _backgroundPoll;
        private HawkeyeConverter _dataStreamer;
        private DispatcherTimer _dataStreamMinimizeTimer;

        #endregion
    }
}
