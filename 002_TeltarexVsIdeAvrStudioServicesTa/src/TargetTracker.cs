/*
 * Keeps one process-wide list of the debug and programming tools reachable through TCF backend
 * peers, plus tools the user added by hand, and notifies listeners whenever that list changes. The
 * static constructor builds the singleton, loads tool-info scripts, registers with the locator,
 * subscribes to WMI device changes, replays the user-added targets saved in the registry and feeds
 * every peer already known into PeerAdded. Each peer then goes through UpdateTargets: a channel is
 * opened (or retried on a 5-second timer), the peer is wrapped in an ASOPeer, and its attached
 * tool connections are reconciled by SetNewTargetList into the detected-tool dictionary. That
 * reconciliation raises "connected" and "disconnected" tool events and, for connected tools that
 * vanished, terminates their debug sessions on the main-thread dispatcher. User-added tools live
 * in a separate dictionary and are saved as a delimited string under a registry group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Tool;
using Teltarex.Studio.Utilities.Shell;
using Teltarex.VsIde.AvrStudio.Services.BackendService;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator;
using Teltarex.VsIde.AvrStudio.Utils;
using RegistrySettings = DataVisualizerLib.RegistrySettings;
using EnvDTE;
using Microsoft.VisualStudio.ExtensionManager;
using Microsoft.VisualStudio.Shell;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    /// <summary>
    /// TargetTracker it monitors for changes in the list of the displayed device, update the list when a change is detected
    /// </summary>
    public partial class TargetTracker : LocatorListener
    {
        #region
        /// <summary>
        /// Detected tools keyed by the identifier from ConstructTargetIdentifier, so every key
        /// begins with the owning peer's ID; PeerRemoved relies on that prefix.
        /// </summary>
        private readonly Dictionary<String, KnownTool> m_detectedTools = new Dictionary<string, KnownTool>();
        /// <summary>
        /// Tools that were connected but missing from the latest reconciliation; TerminateDebugging
        /// detaches such a tool once its debug session has ended, and each reconciliation clears
        /// the list first.
        /// </summary>
        private readonly List<KnownTool> m_removedConnectedTools = new List<KnownTool>();
        /// <summary>
        /// Tools the user added by hand, keyed by KnownTool.Name; an existing name blocks a second
        /// add of the same name.
        /// </summary>
        private readonly Dictionary<String, KnownTool> m_userAddedTools = new Dictionary<String, KnownTool>();
        /// <summary>
        /// In-memory copy of the requests saved in the registry; the whole list is rewritten to the
        /// registry after each add or remove.
        /// </summary>
        private List<TargetUserRequest> m_userAddTargetsRequests = new List<TargetUserRequest>();
        /// <summary>
        /// One ASOPeer per backend peer that UpdateTargets got past the channel check, whether or
        /// not it offers the needed services.
        /// </summary>
        private List<ASOPeer> m_backends = new List<ASOPeer>();
        /// <summary>
        /// Created lazily by UpdateTargets when a backend channel cannot be opened; ticks every 5
        /// seconds until OnReconnectTick reaches a peer.
        /// </summary>
        private DispatcherTimer _reconnectTimer;
        /// <summary>
        /// Created on the first WMI device change; ticks on the main-thread dispatcher every 2
        /// minutes and nothing in this class stops it.
        /// </summary>
        private DispatcherTimer _getToolListTimer;

        /// <summary>
        /// Debug targets currently launching; entries are removed when their session ends or their
        /// tool disconnects.
        /// </summary>
        internal List<DebugTarget> LaunchedTargets = new List<DebugTarget>();
        /// <summary>
        /// Tool metadata lookup used to resolve connections into tool info; when it is null
        /// AddNonDetectableTarget does nothing.
        /// </summary>
        private static  IToolInfoService s_mToolInfoService;
        #endregion

        #region class TargetUserRequest

        /// <summary>
        /// Parameters of one hand-added target, kept so it can be persisted as one comma-separated
        /// entry and recreated at startup.
        /// </summary>
        private class TargetUserRequest
        {
            public readonly string ToolType;
            public readonly string ConnectionType;
            public readonly string SerialNumber;
            public readonly string PortName;

            public TargetUserRequest(string toolType, string connectionType,
                                     string serialNumber, string portName)
            {
                ToolType = toolType;
                ConnectionType = connectionType;
                SerialNumber = serialNumber;
                PortName = portName;
            }

            /// <summary>
            /// Parses the form written by ToString; with fewer than four comma-separated parts
            /// every field stays null, and parts beyond the fourth are ignored.
            /// </summary>
            public TargetUserRequest(string parametersAsString)
            {
                string[] parameters = parametersAsString.Split(',');
                if (parameters.Count() > 3)
                {
                    ToolType = parameters[0];
                    ConnectionType = parameters[1];
                    SerialNumber = parameters[2];
                    PortName = parameters[3];
                }
            }

            /// <summary>
            /// Two requests match when tool type and connection type are equal and either the
            /// serial number or the port name is equal and non-empty; for example, both serials
            /// null but both ports "COM3" is a match, while both serials and ports empty is never a
            /// match, not even with itself.
            /// </summary>
            public override bool Equals(object obj)
            {
                TargetUserRequest tmpRequest = obj as TargetUserRequest;
                if (tmpRequest == null)
                    return false;

                if (tmpRequest.ToolType == ToolType)
                {
                    if (tmpRequest.ConnectionType == ConnectionType)
                    {
                        if (
                            (tmpRequest.SerialNumber == SerialNumber && !String.IsNullOrEmpty(SerialNumber)) ||
                            (tmpRequest.PortName == PortName && !String.IsNullOrEmpty(PortName)))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// List.Contains and List.Remove, the only collection lookups used on these requests
            /// here, use Equals and not this hash.
            /// </summary>
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Four fields joined by commas, e.g. type "t", connection "usb", serial "S1" and no
            /// port gives "t,usb,S1,", which the string constructor parses back into the same four
            /// fields.
            /// </summary>
            public override string ToString()
            {
                return ToolType + "," + ConnectionType + "," + SerialNumber + "," + PortName;
            }
        }

        #endregion
    }

    //singleton Instance
    public partial class TargetTracker : LocatorListener
    {
        /// <summary>
        /// Assigned once by the static constructor; the other static helpers reach the shared state
        /// through Instance.
        /// </summary>
        private static readonly TargetTracker s_instance;

        public static TargetTracker Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// The steps run in order: the tool service is set before SetupUndiscoverableTargets
        /// because AddNonDetectableTarget returns early without it, and the WMI hook is attached
        /// before DetectPeers feeds the known peers in.
        /// </summary>
        static TargetTracker()
        {
            s_instance = new TargetTracker();
            s_mToolInfoService = ATServiceProvider.ToolService;
            // Any exception from the environment-variable hook inside InitToolScripting is not
            // caught there, so it would escape this constructor.
            InitToolScripting();
            ILocator locator = TCF.Protocol.Protocol.GetLocator();
            if (locator != null)
                locator.AddListener(s_instance);
            //TargetTracker does native platform polling.
            s_instance.SetupLocalRefreshHook();
            // At this point m_backends is still empty, so the registry requests are loaded but no
            // tools are built yet; PeerAdded repeats this after each backend is added.
            s_instance.SetupUndiscoverableTargets();
            DetectPeers();
            dialogService = ATServiceProvider.DialogService;
        }
        
        /// <summary>
        /// Constructs a script hook object for each enabled extension that declares tool-info
        /// Python content, and one more for a path named by an environment variable; failures for
        /// extension scripts only go to the output window.
        /// </summary>
        private static void InitToolScripting()
        {
            IVsExtensionManager em = ServiceProvider.GlobalProvider.GetService(typeof(SVsExtensionManager)) as IVsExtensionManager;
            if (null != em)
            {
                IEnumerable<string> scripts = em.GetEnabledExtensionContentLocations("com.teltarex.studio.toolinfopythonscript");
                foreach (string script in scripts)
                {
                    try
                    {
                        // Only the construction matters here; the created object is not stored.
                        PythonScript.OldPythonToolHooks pyscript = new PythonScript.OldPythonToolHooks(script);
                    }
                    catch (Exception e)
                    {
                        ATServiceProvider.StatusService.WriteOutputWindow("Error " + e.Message + " tool info script " + script + " not found.", "Script");
                    }
                }
            }

            string path = null;
            // The environment-variable path is used only when the variable exists, and this
            // construction is not wrapped in a try block.
            if (null != (path =  Environment.GetEnvironmentVariable("AVRSTUDIO_TOOL_CONNECT_HOOK"))) {
                    PythonScript.OldPythonToolHooks pyscript = new PythonScript.OldPythonToolHooks(path);
            }
        }

        /// <summary>
        /// user specified tool interace service
        /// </summary>
        /// <param name="toolInfoService"></param>
        public void SetToolService(IToolInfoService toolInfoService)
        {
            // Replaces the static service for the whole process, even though this is an instance
            // method.
            s_mToolInfoService = toolInfoService;
        }

        /// <summary>
        /// Replays every peer the locator already knows through PeerAdded, because the listener was
        /// attached after discovery may already have begun.
        /// </summary>
        private static void DetectPeers()
        {
            ILocator locator = TCF.Protocol.Protocol.GetLocator();
            if (locator == null) return;
            IDictionary<String, IPeer> peers = locator.GetPeers();
            foreach (KeyValuePair<String, IPeer> entry in peers) s_instance.PeerAdded(entry.Value);
        }

        /// <summary>
        /// Clears the USB-list flag, queues the "disconnected" tool event and drops the tool's
        /// debug targets from LaunchedTargets; it does not detach the tool SDK.
        /// </summary>
        public static void OnDisconnectTarget(KnownTool tool)
        {
            if (tool.IsOnUsbList)
                tool.IsOnUsbList = false;

            SendToolEvent(tool, "disconnected");
            // List.Remove drops the first equal entry and ignores targets that are not in the
            // list.
            foreach (DebugTarget target in tool.debugTargets)
                Instance.LaunchedTargets.Remove(target);
        }

        /// <summary>
        /// Add the target to the list of targets being launched.
        /// </summary>
        /// <param name="t"></param>
        public static void OnLaunchingTarget(DebugTarget t) 
        {
            Instance.LaunchedTargets.Add(t);
        }


        /// <summary>
        /// Remove the target from the list of targets being launched if
        /// it is no longer launching. 
        /// </summary>
        public static void OnTerminateDebugSession(DebugTarget t)
        {
            // Only the first occurrence is removed, so a target added twice through
            // OnLaunchingTarget stays in the list once.
            if (Instance.LaunchedTargets.Contains(t)) Instance.LaunchedTargets.Remove(t);
        }

        /// <summary>
        /// Builds the template instance properties for a tool: defaults, then type, name and serial
        /// number, then the serialized channel when it is TCP, and finally interface and clock
        /// defaults when the tool has properties.
        /// </summary>
        private static ToolInstanceInfo CreateInstanceInfoForTool(IChannel theChannel, Connection theConnection, IToolInfo theTool)
        {
            Dictionary<string, object> tooldict = ToolInstanceInfo.CreateDefaultProperties();
            // need to set the tool Type since that is how devicecontrollers are looked up in BE
            ChannelTCP channel = theChannel as ChannelTCP;
            tooldict["ToolType"] = theTool.Type;
            tooldict["ToolName"] = theTool.Name;
            tooldict["ToolNumber"] = theConnection.SerialNumber;

            //Serialize channel info for StudioProxy
            if (channel != null)
            {
                var channelDictionary = channel.Serialize();
                // Add throws if the default properties already contain a "Channel" key, unlike the
                // indexer assignments above.
                tooldict.Add("Channel", channelDictionary);
            }
                
            if (theTool.HasProps())
            {
                var tooloptions = tooldict["ToolOptions"] as Dictionary<string,object>;
                var interfacetopdict = tooloptions["InterfaceProperties"] as Dictionary<string, object>;

                // The interface name always starts as JTAG here; only the clock values depend on
                // the tool.
                tooloptions["InterfaceName"] = ToolDeviceInterfaceName.Jtag;
                // A name containing the lower-cased SamIce tool name gets 8000000 for both SWD and
                // JTAG debug clock, every other tool gets 249000; the per-interface defaults below
                // then override these.
                if (theTool.Name.Contains(ToolName.SamIce.ToLower()))
                {
                    interfacetopdict["SwdClock"] = interfacetopdict["JtagDbgClock"] = "8000000";
                }
                else
                {
                    interfacetopdict["SwdClock"] = interfacetopdict["JtagDbgClock"] = "249000";
                }
                // Debugging interfaces are written before programming interfaces, so for a key
                // shared by both, such as "SwdClock", the programming default wins; JTAG keeps
                // them apart as JtagDbgClock and JtagProgClock.
                try
                {
                    foreach (IProgDbgInterface iface in theTool.DebuggingInterfaces)
                    {
                        if (iface is IClockedInterface)
                            interfacetopdict[GetIfaceClockParamName(iface, false)] = ((iface as IClockedInterface).InterfaceClock.DefaultFrequency).ToString();
                    }
                    foreach (IProgDbgInterface iface in theTool.ProgrammingInterfaces)
                        if (iface is IClockedInterface)
                            interfacetopdict[GetIfaceClockParamName(iface, true)] = ((iface as IClockedInterface).InterfaceClock.DefaultFrequency).ToString();
                }
                catch (Exception) { }
            }

            return new ToolInstanceInfo(tooldict);
        }


        /// <summary>
        /// Return string key of current frequency in defdict for given interface.
        /// minimum functionality: jtag programming and debugging, swd, pdi, isp
        /// </summary>
        /// <param name="iface"></param>
        /// <returns></returns>
        public static string GetIfaceClockParamName(IProgDbgInterface iface, bool progIface)
        {
            // The checks run in order and the first matching interface type decides the key; only
            // JTAG depends on progIface, and an unknown interface falls back to "Clock".
            if(iface is IJtagInterface)
                return progIface ? "JtagProgClock" : "JtagDbgClock";
            else if(iface is ISwdInterface)
                return "SwdClock";
            else if(iface is IPdiInterface)
                return "PdiClock";
            else if(iface is IIspInterface)
                return "IspClock";
            else if(iface is IAWireInterface)
                return "AWireMaxBaud";
            else
                return "Clock";
        }

        /// <summary>
        /// Construct an identifier for a target for the target service to communicated with a given
        /// target and identify it.
        /// </summary>
        /// <param name="peerId">The target peer ID</param>
        /// <param name="toolConnection">The tool connection properties</param>
        /// <param name="toolName">The name of the tool</param>
        /// <returns>the complete ID string</returns>
        private static string ConstructTargetIdentifier(string peerId, Connection toolConnection, string toolName)
        {
            // Example: peer "BE1", serial "S42", tool name "MyTool", vendor ID 10 and product ID
            // 20 give "BE1:S42:mytool:10:20".
            return string.Format("{0}:{1}:{2}:{3}:{4}", peerId, toolConnection.SerialNumber,
                                 toolName.ToLowerInvariant(),
                                 toolConnection.VendorId, toolConnection.ProductId);
        }
        public static void TerminateDebuggingOnMainThread(Target target, string reason)
        {
            // Queued asynchronously on the main thread, because TerminateDebugging touches the
            // debugger and shows a dialog.
            TargetService.MainThreadDispatcher.BeginInvoke(new Target.TargetMethodDelegate(TerminateDebugging), target, reason);
        }

        /// <summary>
        /// A non-null target stops the debugger if it is running or in break mode; a null target
        /// means the backend channel dropped and makes every backend reconnect or restart.
        /// </summary>
        private static void TerminateDebugging(Target target, object reason)
        {
            string reasonStr = (string)reason;
            //UI Change should be performed on joined thread.
            DTE dte = ShellServices.DTE();
            // The dialog, the termination and the detach all happen only in run or break mode; in
            // design mode a non-null target leads to nothing.
            if (dte.Debugger.CurrentMode == dbgDebugMode.dbgRunMode ||
                dte.Debugger.CurrentMode == dbgDebugMode.dbgBreakMode)
            {

                dialogService.ShowDialogGrouped(null, reasonStr, "Debugging", "Error", new object[] { "OK" });

                dte.Debugger.TerminateAll();
                if (target != null)
                {

                    lock (Instance)
                    {
                        // A tool that vanished from the USB list while connected is detached only
                        // once its session is terminated, and is taken off the pending list so
                        // this happens once.
                        if (Instance.m_removedConnectedTools.Contains(target.KnownTool))
                        {
                            Instance.m_removedConnectedTools.Remove(target.KnownTool);
                            Instance.DetachFromTool(target.KnownTool);
                        }
                    }
                }
            }
            // Runs regardless of debugger mode: remote backends get their targets refreshed, local
            // backends are restarted on a thread-pool thread so the main thread is not blocked.
            if (target == null)
            {
                /* Ask the backendservice to restart the connection to the backend.
               * This is called sometimes during the launch of the OPENOCD backend.
               */
                IBackendService backendService = ATServiceProvider.GetService<SBackendService, IBackendService>();
                foreach (IBackend backend in backendService.Backends)
                {
                    // remote backends are updated, local backends are restarted
                    if (!backend.Options.IsLocalBackend)
                    {
                        TargetTracker instance = Instance;
                        if (instance != null)
                        {
                            instance.UpdateTargets(backend.Peer as IPeer);
                        }
                    }
                    else // restart local BE:
                    {
                        System.Threading.ThreadPool.QueueUserWorkItem(
                            new System.Threading.WaitCallback(
                                o => TargetService.RestartBackend()));
                    }
                }
            }
        }
        
        /// <summary>
        /// Installed as the terminate callback of LocalHilPeer and BackendPeer peers in
        /// UpdateTargets; passing a null target selects the backend-reconnect path in
        /// TerminateDebugging.
        /// </summary>
        internal void ChannelTerminated(Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core.RemotePeer l)
        {
            TerminateDebuggingOnMainThread(null, "Local backend agent has disconnected. Debugging will now be terminated.");
        }

        /// <summary>
        /// Send the string to the hooks, and display any errors 
        /// on the studio status bar.
        /// </summary>
        public static void SendToolEvent(KnownTool t, string ev)
        {
            // The tool is captured now, but the hook call runs later on the main thread.
            if (t == null) return; // do not do anything if the tool does not exist anymore

            TargetService.MainThreadDispatcher.BeginInvoke(new Action(() =>
            { StudioInterface.singleton.SendToolEvent(t, ev); }));
        }
    }

    public partial class TargetTracker : LocatorListener
    {
        #region Backend Restart
        private static IDialogService dialogService;
        /// <summary>
        /// Handles each 5-second reconnect tick: it probes each remote backend, or each local one
        /// that is running, and refreshes targets for any peer that answers.
        /// </summary>
        private void OnReconnectTick(object o, EventArgs e)
        {
            IBackendService backendService = ATServiceProvider.GetService<SBackendService, IBackendService>();
            if (backendService != null)
            {
                // get timeout from options
                int timeout = backendService.BackendServiceOptions != null
                    ? backendService.BackendServiceOptions.ConnectionTimeout
                    : 60;

                List<RemotePeer> timedOutPeers = new List<RemotePeer>();

                foreach (
                    RemotePeer peer in
                        backendService.Backends.Where(
                            backend =>
                            backend != null && (!backend.Options.IsLocalBackend || backend.IsRunning) &&
                            (backend.Peer is RemotePeer)).Select(backend => (RemotePeer)backend.Peer))
                {
                    // The timer stops on the first peer that answers, yet the loop still probes
                    // the remaining peers on this tick.
                    if (peer.OpenChannel(500) != null)
                    {
                        _reconnectTimer.Stop();
                        this.UpdateTargets(peer);
                    }
                        // check timeout
                    else if ((DateTime.Now - peer.ConnectionTimeoutStart).TotalSeconds > timeout)
                    {
                        timedOutPeers.Add(peer);
                    }
                }

                if (timedOutPeers.Count > 0)
                    foreach (RemotePeer peer in timedOutPeers)
                        ATServiceProvider.StatusService.ReportStatus(new Status(21100, StatusSeverity.Info, "No backend agent responding at " + peer.GetAttributes()["Host"] + ":" + peer.GetAttributes()["Port"]), "Backend Agent");
            }
        }
        #endregion //Backend Restart
    }

    public partial class TargetTracker : LocatorListener
    {
        /// <summary>
        /// Turns a peer into a tracked backend: it checks the channel, wraps the peer in an
        /// ASOPeer, queries its attached tools and reconciles them, then sets up debug logging.
        /// </summary>
        private void UpdateTargets(IPeer peer)
        {
            //Our LocalBackendAgent is a special case, since it is not actually connecting to any tool.
            if (peer == null || peer is LocalPeer)
                return;

            var peerAsRemote = peer as RemotePeer;
            // Only LocalHilPeer and BackendPeer are probed here; other remote peers go straight to
            // ASOPeer creation.
            if (peerAsRemote != null && (peer is LocalHilPeer || peer is BackendPeer))
            {
                // Restarts the timeout window used by OnReconnectTick for this peer.
                peerAsRemote.ConnectionTimeoutStart = DateTime.Now;
                peerAsRemote.terminateCallback = new RemotePeer.channelTerminated(ChannelTerminated);
                if (peerAsRemote.OpenChannel(500) == null)
                {
                    ATServiceProvider.StatusService.ReportStatus(new Status(21100, StatusSeverity.Info, "Connecting to backend at " + peerAsRemote.GetAttributes()["Host"] + ":" + peerAsRemote.GetAttributes()["Port"]), "Backend Agent");

                    // the backend is currenty restarting or in communication issues
                    // try reconnect in 5 seconds; if connection not successful in backendService.BackendServiceOptions.ConnectionTimeout seconds: report it
                    if (_reconnectTimer == null)
                    {
                        _reconnectTimer = new DispatcherTimer();
                        _reconnectTimer.Interval = new TimeSpan(0, 0, 5);
                        _reconnectTimer.Tick += OnReconnectTick;
                    }

                    if (!_reconnectTimer.IsEnabled)
                    {
                        _reconnectTimer.Start();
                    }

                    // Returning here leaves m_backends unchanged; OnReconnectTick calls this
                    // method again once the channel opens.
                    return; // no ASOPeer initialization if no channel can be opened
                }
            }

            ASOPeer backendPeer = new ASOPeer(this, peer as RemotePeer);
            // The peer is added before the service check, so an incompatible peer is still polled
            // by StartPollForTools and matched by PeerRemoved.
            m_backends.Add(backendPeer);

            //ensure that the peer has the services needed by Studio TS
            if (!backendPeer.HasASOServices())
            {
                ATServiceProvider.StatusService.ReportStatus(
                    new Status(20100, StatusSeverity.Warning,
                               "The following TCF peer is incompatible with Teltarex Studio : " + backendPeer.Host + ":" +
                               backendPeer.Port));
            }
            else
            {
                ATServiceProvider.StatusService.ReportStatus(new Status(21100, StatusSeverity.Info, "Connected to backend at " + backendPeer.Host + ":" + backendPeer.Port ), "Backend Agent");

                /*
                 * Get the information of the connection to the tool, from which we can identify details such as
                 * Type, Serial number and Name
                 */
                ToolProxy p = backendPeer.GetToolService();
                // An empty filter string is passed to ask for the attached tools; the result feeds
                // SetNewTargetList as the full current set for this peer.
                List<Connection> connectedToolConnections = p.GetAttachedTools(string.Empty);

                /*
                 * Set the list of detected tools to this new set of targets
                 */
                SetNewTargetList(backendPeer, connectedToolConnections);

                TargetManagerOptions o = TargetService.GetTargetManagerOptions();
                if (o != null)
                {
                    // A separate channel carries the stream proxy that switches backend debug
                    // logging on or off from the target manager options.
                    var logChannel = peer.OpenChannel(0);
                    if (logChannel != null)
                    {
                        var pp = new StreamProxy(logChannel);
                        pp.EnableLogging(o.EnableDebugLog);
                    }
                }
            }
        }
        #region Performance Improvements

        //USB List polling is reverted, and we are using WMI based device enumeration for detecting tool attach/detach events.
        #region WMI
        /// <summary>
        /// Setup WMI as the primary target changed notification mechanism.
        /// </summary>
        private void SetupLocalRefreshHook()
        {
            // WMI device changes, not periodic USB polling, drive tool refreshes; the handler may
            // be raised off the main thread, so work is pushed to the dispatcher.
            WmiDeviceListener.Instance.DeviceChangedEvent += this.UsbToolListChanged;
        }

        /// <summary>
        /// Re-inits the polling engine for TCF discovered targets or tools.
        /// This is used to set the appropriate polling times in different scenarios.
        /// </summary>
        private void UsbToolListChanged()
        {
            // The first change creates a 2-minute repoll timer on the main-thread dispatcher; each
            // change also triggers an immediate poll with start set to true, while later timer
            // ticks poll with false.
            if (_getToolListTimer == null)
            {
                //Start on the main thread, run on the dispatcher's main thread
                _getToolListTimer = new DispatcherTimer(DispatcherPriority.Background, TargetService.MainThreadDispatcher);
                _getToolListTimer.Tick += this.UsbToolListChangedMainThread;
                _getToolListTimer.Interval = new TimeSpan(0, 0, 2, 0); //2 minutes
            }
            _getToolListTimer.Start();

            TargetService.MainThreadDispatcher.BeginInvoke(new Action(() => this.StartPollForTools(true)));
        }

        /// <summary>
        /// Called when the timer for repolling USB tools expires. It forces a hard updation
        /// of the connected tool list on the main thread.
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        private void UsbToolListChangedMainThread(object o, EventArgs e)
        {
            // A timer tick schedules a poll with start set to false on the main thread.
            TargetService.MainThreadDispatcher.BeginInvoke(new Action(() => this.StartPollForTools(false)));
        }

        /// <summary>
        /// While a long operation has polling paused, the request is only remembered so
        /// UnPauseUsbToolListChangePoll can replay it; otherwise every backend is asked to poll,
        /// and any exception from that is dropped.
        /// </summary>
        private void StartPollForTools(bool start)
        {
            if (this.inLongRunningOperation)
            {
                this.shouldPollLater = true;
            }
            else
            {
                try
                {
                    foreach (ASOPeer backendPeer in m_backends)
                    {
                        backendPeer.StartPollingForTools(start);
                    }
                }
                catch (Exception)
                {
                    //Known Issue with this code. We dont need to raise this exception to the user. 
                }
            }
        }
        #endregion WMI

        #region User Pause and Resume
        /// <summary>
        /// Set by PauseUsbToolListChangePoll; these flags are plain fields without locking.
        /// </summary>
        private bool inLongRunningOperation = false;
        private bool shouldPollLater = false;

        /// <summary>
        /// Pause the periodic polling for connected tools. This is done when 
        /// performing bad things (such long running operations like FW upgrade) which
        /// cause tool reconnects. This will prevent such logic from running.
        /// </summary>
        public void PauseUsbToolListChangePoll()
        {
            this.inLongRunningOperation = true;
        }


        /// <summary>
        /// Resume periodic polling for connected tools. 
        /// </summary>
        public void UnPauseUsbToolListChangePoll()
        {
            // A poll skipped during the pause is replayed as one full device-change cycle, which
            // also starts the repoll timer if it is not running.
            this.inLongRunningOperation = false;
            if (this.shouldPollLater)
            {
                this.UsbToolListChanged();
                this.shouldPollLater = false;
            }
        }
        #endregion
        #endregion


        #region UserTargets
        /// <summary>
        /// Defines which targets should be available even if they couldn't be discovered.
        /// The TargetTracker keep these objects in memory and makes them visible 
        /// on the Targets and Connect-To-Target lists. 
        /// The User targets are saved in Registry and loaded at startup.
        /// </summary>
        private void SetupUndiscoverableTargets()
        {
            // Replaces the in-memory request list with the registry contents, then rebuilds a tool
            // for each request on every backend currently in m_backends.
            m_userAddTargetsRequests = GetUserRequestFromRegistry();
            foreach (TargetUserRequest userRequest in m_userAddTargetsRequests)
            {
                AddNonDetectableTarget(userRequest.ToolType, userRequest.ConnectionType, userRequest.SerialNumber,
                                       userRequest.PortName);
            }
        }
        #endregion // existing tools from file
    }

    //Transparent Callbacks
    public partial class TargetTracker : LocatorListener
    {
        #region Transparent Callbacks
        /// <summary>
        /// Called within Backend Peer, executes the strategy for the event of a connection lost
        /// </summary>
        /// <param name="ctxId">the informing context</param>
        internal void ConnectionLost(string ctxId)
        {
            // Handles only the first tool with this context ID that is still connected; tools with
            // the ID that are already disconnected are skipped so the search continues past them.
            foreach (KeyValuePair<string, KnownTool> kvp in m_detectedTools)
            {
                KnownTool t = kvp.Value;
                if (t.ToolContextId == ctxId)
                {
                    if (!t.IsConnected) // we do already know that this tool is not connected
                        continue;

                    // Terminate all Debug Sessions for this target
                    foreach (DebugTarget debugTarget in t.debugTargets)
                    {
                        // Each non-null debug target gets its own queued termination with a fixed
                        // lost-connection message.
                        if (debugTarget != null)
                            TerminateDebuggingOnMainThread(debugTarget,
                                                       "Lost connection with target. Debugging will now be terminated.");
                    }

                    // Detach from the tool if it has a Programming Session.
                    foreach (ProgrammingTarget programmingTarget in t.programmingTargets)
                    {
                        // A single detach is queued for the tool as soon as any non-null
                        // programming target exists, however many there are.
                        if (programmingTarget != null)
                        {
                            TargetService.MainThreadDispatcher.BeginInvoke(new Action(() => DetachFromTool(t)));
                            break;
                        }
                    }

                    // Runs right away on the calling thread, before the queued terminations and
                    // detach run on the main thread.
                    OnDisconnectTarget(t);
                    break;
                }
            }
        }
        #endregion // Transparent callbacks
    }

    public partial class TargetTracker : LocatorListener
    {
        #region SetNewTargetList
        /// <summary>
        /// Reconciles one peer's attached tool connections with m_detectedTools: it adds new tools,
        /// marks seen tools as on the USB list, then handles the tools that were not seen in this
        /// pass.
        /// </summary>
        internal void SetNewTargetList(ASOPeer peer, List<Connection> connectedToolConnections)
        {
            HashSet<string> detectedToolsToKeepAliveKeys = new HashSet<string>();
            //Get the tool info and find the full tool name
            foreach (Connection toolConnection in connectedToolConnections)
            {
                IToolInfo info = ToolInfoServiceQueries.GetToolInfoFromConnection(s_mToolInfoService, toolConnection);

                // Connections whose tool info cannot be resolved are skipped and are not kept
                // alive in this pass.
                if (info == null)
                {
                    continue;
                }

                //Construct the main uniqueID for the KnownTool class
                //(PeerID:SerialNumber:ToolNameInLowerCase:VendorID:ProductID)
                string id = ConstructTargetIdentifier(peer.GetID(), toolConnection, info.Name);
                lock (m_detectedTools)
                {
                    KnownTool tool;

                    // The instance template is built before the channel check, so it may be
                    // created for a tool that is then thrown away.
                    if (!m_detectedTools.ContainsKey(id))
                    {
                        tool = new KnownTool(peer, toolConnection, info);
                        tool.templateToolInstanceInfo = CreateInstanceInfoForTool(peer.GetChannel(false), toolConnection, info);

                        // Continue skips the keep-alive step below as well, so an existing entry
                        // with this ID would be treated as gone in the sweep.
                        if (peer.GetChannel(false) == null)
                        {
                            // do not ever build up a Known Tool if no channel could be established for the Peer
                            continue;
                        }

                        // A new jtagice3plus tool removes one existing jtagicemk3 entry with the
                        // same name and serial number; the entry is only dropped from the
                        // dictionary, with no disconnect event or detach.
                        if (toolConnection.ToolType.CompareTo("com.teltarex.avrdbg.tool.jtagice3plus") == 0)
                        {
                            //Known Hack: Remove the ice3 mk3
                            foreach (KeyValuePair<String, KnownTool> kvp in m_detectedTools)
                            {
                                if (kvp.Value.ToolInfo.Type == "com.teltarex.avrdbg.tool.jtagicemk3" &&
                                    kvp.Value.ToolName == info.Name &&
                                    kvp.Value.ToolSerialNumber == toolConnection.SerialNumber)
                                {
                                    m_detectedTools.Remove(kvp.Key);
                                    // Breaking right after Remove avoids continuing to enumerate a
                                    // dictionary that has just changed.
                                    break;
                                }
                            }
                        }

                        // The "EDBG MSD" and plain "EDBG" variants of one serial number replace
                        // each other, so at most one of the two entries stays after this add.
                        if (info.Name.Contains("EDBG") && info.Name.Contains("MSD"))
                        {
                            foreach (KeyValuePair<String, KnownTool> kvp in m_detectedTools)
                            {
                                if (kvp.Value.ToolInfo.Type == "com.teltarex.avrdbg.tool.edbg" &&
                                    kvp.Value.ToolName == "EDBG" &&
                                    kvp.Value.ToolSerialNumber == toolConnection.SerialNumber)
                                {
                                    m_detectedTools.Remove(kvp.Key);
                                    break;
                                }
                            }
                        }

                        if (info.Name.Contains("EDBG") && !info.Name.Contains("MSD"))
                        {
                            foreach (KeyValuePair<String, KnownTool> kvp in m_detectedTools)
                            {
                                if (kvp.Value.ToolInfo.Type == "com.teltarex.avrdbg.tool.edbg" &&
                                    kvp.Value.ToolName == "EDBG MSD" &&
                                    kvp.Value.ToolSerialNumber == toolConnection.SerialNumber)
                                {
                                    m_detectedTools.Remove(kvp.Key);
                                    break;
                                }
                            }
                        }

                        m_detectedTools.Add(id, tool);
                    }
                    else
                        tool = m_detectedTools[id];

                    // Only the transition from off to on the USB list sends "connected" and loads
                    // default settings, so a tool seen on every poll triggers them once.
                    bool wasOnUsbList = tool.IsOnUsbList;
                    tool.IsOnUsbList = true;

                    if (!wasOnUsbList)
                    {
                        SendToolEvent(tool, "connected");
                        tool.GetDefaultSettings();
                    }
                }
                // Keys of every tool seen in this pass; anything else in the dictionary counts as
                // gone in the sweep below.
                detectedToolsToKeepAliveKeys.Add(id);
            }

            //Reset the m_removedConnectedTools list
            m_removedConnectedTools.Clear();

            // Tools that were not seen stay in the dictionary; connected ones are recorded and
            // lose their connection, disconnected ones are detached.
            lock (m_detectedTools)
            {
                //Clean up the kill list.
                foreach (KeyValuePair<string, KnownTool> kvp in m_detectedTools)
                {
                    if (!detectedToolsToKeepAliveKeys.Contains(kvp.Key))
                    {
                        KnownTool crtTool = kvp.Value;
                        if (crtTool.IsConnected)
                        {
                            // Recorded before the skips below, so TerminateDebugging can still
                            // detach these tools even when ConnectionLost is skipped for them.
                            m_removedConnectedTools.Add(crtTool);

                            // disconnect usbgw during zigbee load, needed for B and C release. will reconnect automatically
                            if (crtTool.ToolConnection.ConnectionType.Contains("jungousb")) 
                                continue; 
                            // ignore monitor interface
                            if (crtTool.ToolConnection.ConnectionType.Contains("mchp")) 
                                continue;

                            // ConnectionLost only reads the dictionary, so calling it inside this
                            // enumeration does not change the collection.
                            this.ConnectionLost(crtTool.ToolContextId);
                        }
                        else
                        {
                            this.DetachFromTool(crtTool);
                        }
                    }
                }
            }

            // Listeners are told once per reconciliation, even when nothing changed.
            this.NotifyTargetEventListeners(new EventArgs());
        }

        /// <summary>
        /// The state values are not passed on; every state change just raises the generic
        /// targets-changed notification.
        /// </summary>
        public static void NotifyTargetStateChanged(Target t, TargetStateEnum oldState, TargetStateEnum newState)
        {
            Instance.NotifyTargetEventListeners(new EventArgs());
        }

        /// <summary>
        /// Clears the USB-list flag first, then tells the tool SDK about the detach and disconnects
        /// it.
        /// </summary>
        private void DetachFromTool(KnownTool crtTool)
        {
            crtTool.IsOnUsbList = false;
            crtTool.ToolSdk.onToolDetached();
            crtTool.ToolSdk.Disconnect();
        }
        #endregion // set new target list
    }

    public partial class TargetTracker : LocatorListener
    {
        #region AddNonDetectableTool
        /// <summary>
        /// Add a new physically undiscoverable tool (because of lack of functional VendorId/ProductId) 
        /// which will later on be manualy connected to by the user.
        /// </summary>
        /// <param name="toolType">The type of the tool</param>
        /// <param name="connectionType">communication channel</param>
        /// <param name="serialNumber">ID</param>
        /// <param name="portName">Alternate ID in the case a serial port communication is used</param>
        /// <returns></returns>
        public void AddNonDetectableTarget(string toolType, string connectionType, string serialNumber, string portName)
        {
            // Uses a fresh empty property dictionary, so only the serial number and port name
            // given here end up in it.
            AddNonDetectableTarget(toolType, connectionType, serialNumber, portName, new Dictionary<string, object>());
        }

        /// <summary>
        /// Builds a tool for a type from the non-detectable list on every known backend and stores
        /// the request in the registry; with no backends, or an unknown type, nothing is added or
        /// saved.
        /// </summary>
        public void AddNonDetectableTarget(string toolType, string connectionType, string serialNumber, string portName, Dictionary<string, object> toolConnectionProperties)
        {
            if (s_mToolInfoService == null)
                return;

            IToolInfo info =
                s_mToolInfoService.GetNonDetectableTools().FirstOrDefault(x => x.Type == toolType) as IToolInfo;
            
            if (info == null)
                return;

            // The caller's property dictionary is used as is, so the serial number and port name
            // added below also appear in that dictionary.
            ToolConnection conn = new ToolConnection()
                                      {
                                          ToolType = info.Type,
                                          ConnectionType = connectionType,
                                          ConnectionProperties = toolConnectionProperties
                                      };

            // Values already in the supplied properties win; empty serial or port arguments are
            // not stored.
            if (!String.IsNullOrEmpty(serialNumber) && !conn.ConnectionProperties.ContainsKey("SerialNumber"))
            {
                conn.ConnectionProperties.Add("SerialNumber", serialNumber);
            }
            if (!String.IsNullOrEmpty(portName) && !conn.ConnectionProperties.ContainsKey("PortName"))
            {
                conn.ConnectionProperties.Add("PortName", portName);
            }

            foreach (ASOPeer backend in m_backends)
            {
                KnownTool knownTool = new KnownTool(backend, conn, info);

                knownTool.templateToolInstanceInfo = CreateInstanceInfoForTool(backend.GetChannel(false), conn, info);

                if (knownTool != null)
                {
                    if (!knownTool.ToolInfo.Detectable)
                    {
                        // A tool that cannot be detected is shown as present at once, since no USB
                        // reconciliation will ever mark it.
                        knownTool.IsOnUsbList = true;
                    }
                }

                // Only the first tool with a given name is kept; later backends producing the same
                // name add nothing, and the request is saved once.
                if (!m_userAddedTools.ContainsKey(knownTool.Name))
                {
                    m_userAddedTools.Add(knownTool.Name, knownTool);
                    AddUserRequest(new TargetUserRequest(toolType, connectionType, serialNumber, portName));
                    // The whole request list is written back, not only the new entry.
                    WriteUserRequestsToRegistry(m_userAddTargetsRequests);
                    NotifyTargetEventListeners(new EventArgs());
                }
            }


        }
        #endregion // AddNonDetectableTool
    }

    public partial class TargetTracker : LocatorListener
    {
        #region RemoveNonDetectableTool
        /// <summary>
        /// Unknown names are ignored; RemoveUserRequest runs before the dictionary removal because
        /// it finds the tool through GetAllKnownTools, which reads m_userAddedTools.
        /// </summary>
        public void RemoveNonDetectableTarget(string toolName)
        {
            if(m_userAddedTools.ContainsKey(toolName))
            {
                this.RemoveUserRequest(toolName);
                WriteUserRequestsToRegistry(m_userAddTargetsRequests);
                m_userAddedTools.Remove(toolName);
                NotifyTargetEventListeners(new EventArgs());
            }
        }
        #endregion // RemoveNonDetectableTool

        #region GetAllKnownTools
        /// <summary>
        /// Returns detected and user-added tools combined and deduplicated with KnownTool's own
        /// equality; when duplicates were dropped a warning is reported, but the deduplicated list
        /// is still returned.
        /// </summary>
        public List<KnownTool> GetAllKnownTools()
        {
            List<KnownTool> tools = new List<KnownTool>(m_detectedTools.Values);
            tools.AddRange(from tool in m_userAddedTools select tool.Value);
            List<KnownTool> tools1 = tools.Distinct().ToList();
            if (tools1.Count != tools.Count)
            {
                ATServiceProvider.StatusService.ReportStatus(new Status(20000, StatusSeverity.Warning, "The system is unable to update the list of available tools. It is highly recommended to restart the application."));
            }
            return tools1;
        }
        #endregion // GetAllKnownTools

    }

    //Event Handling
    public partial class TargetTracker : LocatorListener
    {
        #region Event Handling
        /// <summary>
        /// A single multicast delegate; handlers run synchronously on whichever thread raises the
        /// notification.
        /// </summary>
        private TargetsChangedEventHandler m_targetsChanged;

        public void AddTargetsChangedEventHandler(TargetsChangedEventHandler eventHandler)
        {
            m_targetsChanged += eventHandler;
        }

        public void RemoveTargetsChangedEventHandler(TargetsChangedEventHandler eventHandler)
        {
            m_targetsChanged -= eventHandler;
        }

        internal void NotifyTargetEventListeners(EventArgs e)
        {
            // A null argument is rejected even when no handler is registered.
            if (e == null)
                throw new ArgumentNullException("e");
            if (m_targetsChanged != null)
                m_targetsChanged(this, e);
        }
        #endregion // Event Handling

    }

    //IPeer Callbacks
    public partial class TargetTracker : LocatorListener
    {
        #region IPeer Callbacks
        /// <summary>
        /// Re-running SetupUndiscoverableTargets after UpdateTargets builds the user-added tools on
        /// the backend that was just added.
        /// </summary>
        public void PeerAdded(IPeer peer)
        {
            UpdateTargets(peer);
            SetupUndiscoverableTargets();
        }

        public void PeerChanged(IPeer peer)
        {
        }

        /// <summary>
        /// Call back from underlying locator, removes tool after it disconnects
        /// </summary>
        /// <param name="id"></param>
        public void PeerRemoved(String id)
        {
            // Removes every detected tool whose key begins with this peer ID, then the first
            // ASOPeer with that ID; the listeners are notified after the lock is released.
            lock (this)
            {
                /*
                 * Remove all detected tools on this backend from the list of
                 * know tools.
                 */
                List<string> tmpList = (from kvp in m_detectedTools where kvp.Key.StartsWith(id) select kvp.Key).ToList();
                foreach (string key in tmpList)
                {
                    m_detectedTools.Remove(key);
                }

                //Remove from the backends 
                foreach (ASOPeer backend in m_backends.Where(backend => backend.GetID() == id))
                {
                    m_backends.Remove(backend);
                    // Stopping after the first removal avoids continuing to enumerate a list that
                    // has just changed.
                    break;
                }
            }
            this.NotifyTargetEventListeners(new EventArgs());
        }

        public void PeerHeartBeat(String id)
        {
        }
        #endregion // IPeer Callbacks
    }

    public partial class TargetTracker : LocatorListener
    {
        #region Methods that handle persistency (registry)
        private const string RegistryGroupName = "TargetTracker";
        private const string RegistryName = "UserAddedTargets";

        /// <summary>
        /// Joins the ToString form of each request, each followed by ";", e.g.
        /// "t,usb,S1,;u,com,,COM3;"; an empty sequence stores an empty string.
        /// </summary>
        private static void WriteUserRequestsToRegistry(IEnumerable<TargetUserRequest> userRequests)
        {
            string userRequestString = "";
            foreach (TargetUserRequest item in userRequests)
            {
                userRequestString += item + ";";
            }

            RegistrySettings.SetRegistrySetting(RegistryGroupName, RegistryName, userRequestString);
        }

        /// <summary>
        /// Splits the stored string on ";" and skips empty pieces such as the one after the
        /// trailing separator; a missing or empty value gives an empty list.
        /// </summary>
        private static List<TargetUserRequest> GetUserRequestFromRegistry()
        {
            List<TargetUserRequest> targetUserRequests = new List<TargetUserRequest>();

            string requests = RegistrySettings.GetRegistrySetting(RegistryGroupName, RegistryName, string.Empty);

            if (String.IsNullOrEmpty(requests))
                return targetUserRequests;

            string[] userRequests = requests.Split(';');
            foreach (string userRequest in userRequests)
            {
                if (!String.IsNullOrEmpty(userRequest))
                {
                    targetUserRequests.Add(new TargetUserRequest(userRequest));
                }
            }
            return targetUserRequests;
        }

        /// <summary>
        /// Contains relies on TargetUserRequest.Equals, so a request with the same type and
        /// connection type and a matching serial or port is not added again.
        /// </summary>
        private void AddUserRequest(TargetUserRequest userRequest)
        {
            var curContains = m_userAddTargetsRequests.Contains(userRequest);
            if (!curContains)
                m_userAddTargetsRequests.Add(userRequest);

        }

        /// <summary>
        /// Finds the named tool among all known tools, where the last match wins, then drops the
        /// first saved request with the same tool type and either an equal port name or an equal
        /// serial number.
        /// </summary>
        private void RemoveUserRequest(string targetName)
        {
            KnownTool target = null;

            foreach (KnownTool tmpTarget in GetAllKnownTools())
            {
                if (String.Equals(tmpTarget.Name, targetName))
                    target = tmpTarget;
            }

            if (target == null)
                return;

            foreach (TargetUserRequest userRequest in m_userAddTargetsRequests)
            {
                // String.Equals treats two null port names as equal, so in that case the tool type
                // alone decides the match.
                if (String.Equals(target.ToolInfo.Type, userRequest.ToolType) &&
                    (String.Equals(target.ToolConnection.PortName, userRequest.PortName)
                     || target.ToolConnection.SerialNumber == userRequest.SerialNumber))
                {
                    m_userAddTargetsRequests.Remove(userRequest);
                    // Stopping after the first removal avoids continuing the foreach over a list
                    // that has just changed.
                    break;
                }
            }
        }

        #endregion // methods for persistency
    }
}
