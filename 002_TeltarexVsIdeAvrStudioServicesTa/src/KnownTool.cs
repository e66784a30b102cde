/*
 * Holds one tool connection: its peer, Connection, tool metadata, the tool and device service
 * proxies, the debug and programming targets created on it, and per-device settings saved by
 * RegisterDevice. Connecting runs through ConnectToTool, which waits for the tool to be on the USB
 * list. CreateToolContextOnConnection then gets a context id from ToolProxy, and
 * RefreshToolContext loads the tool context and its device contexts before the context's Connect
 * sets ToolState. Most tool queries sit between ToolSdk.ConnectWithStatus and ToolSdk.Disconnect.
 * RefreshToolContext, CreateDeviceObject and RefreshDeviceContext lock on the instance, and the
 * extension class classifies tools by case-insensitive substring matches on ToolName.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Security;
    using Teltarex.Studio.Services;
    using Teltarex.Studio.Services.Tool;
    using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
    using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
    using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
    using Teltarex.VsIde.AvrStudio.Utils;

    /// <summary>
    /// This class holds the state for a connection to a toll, and the data for creating a toolcontext.
    /// </summary>
    [DebuggerDisplay("KnownTool: {Name} ({ToolSerialNumber}")]
    public class KnownTool : IKnownTool
    {
        /// <summary>
        /// One shared status instance is used as the success value: methods assign it to their out
        /// status first and overwrite it only when a step fails.
        /// </summary>
        internal static readonly IStatus OkStatus = new Status(20000, default(StatusResponse), "Operation successful.");

        /// <summary>
        /// Gets or sets the peer.
        /// </summary>
        public ASOPeer peer { get; set; }

        /// <summary>
        /// Host and Port mirror the peer and are null whenever no peer is set, for example after
        /// Close.
        /// </summary>
        public string Host
        {
            get { return peer == null ? null : peer.Host; }
        }

        public string Port
        {
            get { return peer == null ? null : peer.Port; }
        }

        public string EntryPointName { get; set; }

        /// <summary>
        /// Starting settings that GetDefaultSettings adjusts and returns; other tools get them back
        /// without changes.
        /// </summary>
        internal ToolInstanceInfo templateToolInstanceInfo;

        #region Device Registration
        /// <summary>
        /// Targets created on this tool. Close flushes their proxies, and only the first debug
        /// target decides the state text in GetToolStateAsStringForToolsWindow.
        /// </summary>
        internal List<DebugTarget> debugTargets = new List<DebugTarget>();
        internal List<ProgrammingTarget> programmingTargets = new List<ProgrammingTarget>();
        /// <summary>
        /// Holds at most one CoreProperties per device name, written by RegisterDevice and read
        /// through GetDeviceDebugInfo.
        /// </summary>
        private List<CoreProperties> LiveDevices = new List<CoreProperties>();
        /// <summary>
        /// Rebuilt from scratch by RefreshToolContext and searched by name in CreateDeviceObject or
        /// by id in RefreshDeviceContext.
        /// </summary>
        private List<IDeviceContext> deviceContexts = new List<IDeviceContext>();
        /// <summary>
        /// Replaced only when the proxy returns a non-null context with an ok status, and cleared
        /// by DisconnectFromTool.
        /// </summary>
        IToolContext toolContext;

        /// <summary>
        /// "Registers" the device name with the tool by passing the information to the device.
        /// Has to be called before the device can be used for debugging or programming.
        /// </summary>
        /// <param name="dev">Device name in string form</param>
        /// <param name="iface">Interface name in string form</param>
        /// <param name="ifaceProps">Interface properties for the possible future dev object</param>
        /// <param name="debugProps">Debug properties for the possible future dev object</param>
        public void RegisterDevice(string dev, string iface, System.Collections.Generic.Dictionary<string, object> ifaceProps, System.Collections.Generic.Dictionary<string, object> debugProps, IProjectInfo projectInfo)
        {
            // Any earlier entry for the same name is removed first, so registering "devA" twice
            // leaves one entry holding the second call's interface, debug and project values.
            CoreProperties props = GetDeviceDebugInfo(dev);
            if (props != null)
                LiveDevices.Remove(props);
            LiveDevices.Add(new CoreProperties() { Device = dev, Iface = iface, ifaceProps = ifaceProps, debugProps = debugProps, ProjectInfo=projectInfo });
        }


        #endregion

        /// <summary>
        /// Init runs first so ToolState and ToolSdk exist, then both service proxies are fetched
        /// from the peer.
        /// </summary>
        public KnownTool(ASOPeer peer, Connection toolConnection, IToolInfo toolInfo)
        {
            this.peer = peer;
            Init(toolConnection, toolInfo);
            this.ToolProxy = this.peer.GetToolService();
            DeviceProxy = this.peer.GetDeviceService();
        }

        /// <summary>
        /// Takes ready-made proxies instead of fetching them from a peer, and marks the tool as on
        /// the USB list, so IsAvailable returns true and ConnectToTool does not wait.
        /// </summary>
        public KnownTool(ITool tp, IDeviceService dp, Connection toolConnection, IToolInfo toolInfo)
        {
            peer = peer;
            Init(toolConnection, toolInfo);
            ToolProxy = tp;
            DeviceProxy = dp;
            IsOnUsbList = true;
        }

        /// <summary>
        /// Resets ToolState to Disconnected and builds a new ToolSDK bound to this instance, so
        /// calling it again replaces the earlier ToolSdk.
        /// </summary>
        public void Init(Connection toolConnection, IToolInfo toolInfo)
        {
            this.ToolConnection = toolConnection;
            this.ToolInfo = toolInfo;
            ToolState = ToolState.Disconnected;
            ToolSdk = new ToolSDK(this);
        }

        public ToolSDK ToolSdk { get; private set; }

        /// <summary>
        /// Gets or sets the state of the ICE/tool
        /// </summary>
        public ToolState ToolState { get; set; }

        /// <summary>
        /// Gets or sets the tool connection data.
        /// </summary>
        [System.ComponentModel.Category("Transport")]
        [System.ComponentModel.Description("The connection to the target")]
        public Connection ToolConnection { get; set; }

        /// <summary>
        /// Gets the serial number if available, empty string otherwise.
        /// </summary>
        [System.ComponentModel.Category("Composition")]
        [System.ComponentModel.Description("Serial number for he attached ICE.")]
        public string ToolSerialNumber
        {
            get
            {
                if (ToolConnection == null)
                {
                    return String.Empty;
                }

                return ToolConnection.SerialNumber;
            }
        }

        /// <summary>
        /// Gets or sets the tool type's metadata. Describes the properties of this type of tool
        /// </summary>
        [System.ComponentModel.Category("Composition")]
        [System.ComponentModel.Description("The attached ICE.")]
        public IToolInfo ToolInfo { get; set; }

        /// <summary>
        /// Gets or sets the tool services used by a KnownTool
        /// </summary>
        [System.ComponentModel.Category("Transport")]
        [System.ComponentModel.Description("The tool service proxy object for the TCF communication.")]
        public ITool ToolProxy { get; set; }

        /// <summary>
        /// Gets or sets the device services used by the KnownTool
        /// </summary>
        [System.ComponentModel.Category("Transport")]
        [System.ComponentModel.Description("The tool service proxy object for the TCF communication.")]
        public IDeviceService DeviceProxy { get; set; }

        public IToolContext ToolContext
        {
            get { return toolContext; }
        }

        /// <summary>
        /// Gets or sets the ICE context/connection to the ICE.
        /// </summary>
        [System.ComponentModel.Category("Transport")]
        [System.ComponentModel.Description("The ToolContextId object for the TCF communication.")]
        public string ToolContextId { get; set; }

        /// <summary>
        /// The only input to IsAvailable. ConnectToTool polls it while pumping window messages, so
        /// that wait ends only when code running during the loop sets it.
        /// </summary>
        public bool IsOnUsbList { get; set; }

        public bool IsConnected
        {
            get { return ToolState == ToolState.Connected; }
        }

        public bool IsAvailable()
        {
            return this.IsOnUsbList;
        }

        /// <summary>
        /// Combines the tool type name, serial number and port name if available
        /// </summary>
        [System.ComponentModel.Category("Composition")]
        [System.ComponentModel.Description("Unique name (tool name and serial number or com port")]
        public string Name
        {
            // Serial number takes priority over port name; for example, tool name "X" with serial
            // "123" gives "X (123)". With neither serial nor port, only the tool name is returned,
            // and an empty string if ToolInfo is also null.
            get
            {
                string name = string.Empty;

                if (ToolInfo != null)
                {
                    name += ToolInfo.Name;
                }

                if (ToolConnection != null)
                {
                    if (!string.IsNullOrEmpty(ToolConnection.SerialNumber))
                    {
                        name += " (" + ToolConnection.SerialNumber + ")";
                    }
                    else if (!string.IsNullOrEmpty(ToolConnection.PortName))
                    {
                        name += " (" + ToolConnection.PortName + ")";
                    }
                }

                return name;
            }
        }

        /// <summary>
        /// Gets ToolName from KnownTool.ToolInfo.Name
        /// </summary>
        [System.ComponentModel.Category("Composition")]
        [System.ComponentModel.Description("The tool type's name")]
        public string ToolName
        {
            get { return ToolInfo != null ? ToolInfo.Name : "<no name>"; }
        }

        /// <summary>
        /// Gets the serial number if available, the port name otherwise.
        /// </summary>
        public string ToolIdentifier
        {
            // The serial number wins when present; otherwise the port name is returned as it is,
            // which may itself be null or empty.
            get
            {
                if (ToolConnection == null)
                {
                    return String.Empty;
                }

                if (!string.IsNullOrEmpty(ToolConnection.SerialNumber))
                {
                    return ToolConnection.SerialNumber;
                }

                return ToolConnection.PortName;
            }
        }


        /// <summary>
        /// A tool that is off the USB list always reads as disconnected. Otherwise the first debug
        /// target's state is mapped to its text, and any other state, or having no debug target at
        /// all, reads as connected.
        /// </summary>
        public string GetToolStateAsStringForToolsWindow()
        {
            if (!IsOnUsbList)
            {
                return Resources.TargetStateDisconnected;
            }

            if (debugTargets.Count > 0)
            {
                switch (debugTargets[0].TargetState)
                {
                    case TargetStateEnum.BreakpointHit:
                        return Resources.TargetStateBreakpointHit;
                    case TargetStateEnum.Error:
                        return Resources.TargetStateError;
                    case TargetStateEnum.InUse:
                        return Resources.TargetStateInUse;
                    case TargetStateEnum.Running:
                        return Resources.TargetStateRunning;
                    case TargetStateEnum.Disconnected:
                        return Resources.TargetStateDisconnected;
                    default:
                        return Resources.TargetStateConnected;
                }
            }

            if (programmingTargets.Count > 0)
            {
                return Resources.TargetStateConnected;
            }

            return Resources.TargetStateConnected;
        }

        public void Close()
        {
            // Proxies of every target are flushed before the channel closes. The targets stay in
            // their lists.
            debugTargets.ForEach(x => x.FlushProxies());
            programmingTargets.ForEach(x => x.FlushProxies());

            if (this.peer != null)
            {
                IChannel channel = this.peer.GetChannel(false);
                if (channel != null)
                    channel.Close();
            }

            // Once the peer is cleared, Host, Port and GetChannel return null.
            this.peer = null;
        }

        public AbstractChannel GetChannel()
        {
            return peer == null ? null : (AbstractChannel)peer.GetChannel(false);
        }

        public ILineNumbers GetLineNumberService()
        {
            return peer.GetLineNumberService();
        }

        public IMemory GetMemoryService()
        {
            return peer.GetMemoryService();
        }

        #region creating passing down of device information
        public CoreProperties GetDeviceDebugInfo(string dev)
        {
            // Exact, case-sensitive match on the registered device name; null when the name was
            // never registered.
            return LiveDevices.Find(x => x.Device == dev);
        }

        public DebugTarget CreateDebugTarget()
        {
            // The target is added before ToolSdk.Connect, and DeleteDebugTarget makes the matching
            // ToolSdk.Disconnect call.
            DebugTarget debugTarget = new DebugTarget(this);
            debugTargets.Add(debugTarget);
            ToolSdk.Connect();

            return debugTarget;
        }

        public DebugTarget CreateDebugTargetNoConnect()
        {
            // Same as CreateDebugTarget, minus the ToolSdk.Connect call.
            DebugTarget debugTarget = new DebugTarget(this);
            debugTargets.Add(debugTarget);

            return debugTarget;
        }

        public bool SetSavedTargetAttributes(Target t, string deviceName)
        {
            // Returns false and leaves t untouched when the device was never registered.
            CoreProperties props = GetDeviceDebugInfo(deviceName);
            if (props == null)
                return false;

            IStatus status;
            // The properties below are assigned and true is returned whatever status SetDevice
            // reports.
            t.SetDevice(deviceName, out status);
            t.debugProperties = props.debugProps;
            t.ifaceProperties = props.ifaceProps;

            return true;
        }

        public ProgrammingTarget CreateProgrammingTarget()
        {
            ProgrammingTarget programmingTarget = new ProgrammingTarget(this);
            programmingTargets.Add(programmingTarget);
            ToolSdk.Connect();

            return programmingTarget;
        }

        public void SetStimuliFile(string file)
        {
            ToolProxy.SetStimuliFile(ToolContextId, file);
        }

        public void DeleteProgrammingTarget(ProgrammingTarget t)
        {
            // ToolSdk.Disconnect balances the Connect made in CreateProgrammingTarget.
            ToolSdk.Disconnect();
            programmingTargets.Remove(t);
        }

        public void DeleteDebugTarget(DebugTarget t)
        {
            // After disconnecting and removing the target, Cleanup runs on it, a step the
            // programming-target removal does not take.
            ToolSdk.Disconnect();
            debugTargets.Remove(t);
            t.Cleanup();
        }

        public DebugTarget GetDebugTarget(string dev)
        {
            // Returns null when no debug target's device has that name.
            return debugTargets.FirstOrDefault(target => target.Device.Name == dev);
        }

        public ProgrammingTarget GetProgrammingTarget(string dev = null)
        {
            // With no name given, the first programming target is returned. With a name, or with
            // an empty list, the lookup is by device name, so a null name on an empty list yields
            // null.
            if (dev == null && programmingTargets.Count > 0)
                return programmingTargets[0];
            else
                return programmingTargets.FirstOrDefault(target => target.Device.Name == dev);
        }
        #endregion

        #region Context Creation

        public void RefreshToolContext()
        {
            lock (this)
            {
                IStatus status;
                // When this call fails, the previous toolContext is kept, but the device list
                // below is still rebuilt from it.
                IToolContext context = ToolProxy.GetContext(ToolContextId, out status);
                if (context != null && status.IsOk())
                    toolContext = context;
                deviceContexts.Clear();
                if (this.toolContext == null)
                    return;
                // Device slots 0 through 8 are queried. Empty ids and ids the device proxy cannot
                // resolve are skipped, so the list holds only contexts that were found.
                for (int i = 0; i < 9; i++)
                {
                    var deviceId = this.toolContext.GetDeviceId(i);
                    IDeviceContext dtx = null;
                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        dtx = DeviceProxy.GetContext(deviceId);
                        if (dtx != null)
                        {
                            deviceContexts.Add(dtx);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Setup happens only while ToolContextId is empty; with an id already present, OkStatus is
        /// returned without contacting the tool.
        /// </summary>
        public void CreateToolContextOnConnection(out IStatus status)
        {
            status = OkStatus;
            if (String.IsNullOrEmpty(ToolContextId))
            {
                ToolContextId = ToolProxy.SetupTool(ToolConnection);
                if (String.IsNullOrEmpty(ToolContextId))
                {
                    status = StatusUtil.CreateCancelStatus("Failed to set-up tool (no context id returned).");
                }
                else
                {
                    RefreshToolContext();
                    if (toolContext == null)
                    {
                        // If no context can be read, the tool set up just above is torn down and
                        // the id cleared, so the next call starts setup again.
                        ToolProxy.TearDownTool(ToolContextId);
                        ToolContextId = null;
                        status = StatusUtil.CreateCancelStatus("Failed to get tool context.");
                    }
                }
            }
        }

        internal void DisconnectFromTool(out IStatus status)
        {
            status = OkStatus;
            if (this.toolContext != null)
            {
                // Teardown uses the context's own id. Clearing both id and context makes the next
                // CreateToolContextOnConnection set the tool up anew.
                ToolProxy.TearDownTool(ToolContext.GetId());
                ToolContextId = null;
                toolContext = null;
            }

            // ToolState becomes Disconnected even when no context existed.
            ToolState = ToolState.Disconnected;
        }

        internal bool ConnectToTool(out IStatus status)
        {
            status = OkStatus;
            if (!IsOnUsbList)
            {
                int elapsed = 0;
                // Polls in 10 ms steps for at most 60 * 100 = 6000 ms, with DoEvents letting the
                // UI and any handler that sets IsOnUsbList run. If the tool appears after 250 ms,
                // elapsed ends at 250 and that wait is logged.
                while (!IsOnUsbList && elapsed < 60 * 100)
                {
                    System.Threading.Thread.Sleep(10);
                    System.Windows.Forms.Application.DoEvents();
                    elapsed += 10;
                }

                if (elapsed > 0)
                    System.Diagnostics.Trace.WriteLine("Waited for target : msecs " + elapsed);

                if (!IsOnUsbList)
                {
                    status = StatusUtil.CreateCancelStatus(
                        "The tool specified has been disconnected. Please reconnect the tool or choose another one");
                    return false;
                }
            }

            CreateToolContextOnConnection(out status);

            if (!(status.IsOk()))
                return false;

            // Connect can fail while leaving an ok status, so an error status naming the context
            // is built for that case.
            if (ToolContext.Connect(out status))
            {
                ToolState = ToolState.Connected;
            }
            else
            {
                ToolState = ToolState.Disconnected;
                if (status.IsOk())
                {
                    status = StatusUtil.CreateErrorStatus("Unable to connect to tool context: '" + ToolContext + "'.");
                }

                IStatus disconnectStatus;
                // Tears down the context so the next attempt starts clean; the teardown status is
                // dropped so the caller sees the connect failure.
                DisconnectFromTool(out disconnectStatus);
                return false;
            }

            // True here, since ToolState was set to Connected just above.
            return IsConnected;
        }

        public IDeviceContext CreateDeviceObject(out IStatus status, string deviceName, string iface, IDictionary<string, object> props = null)
        {
            lock (this)
            {
                // PackPath stays an empty string when there is no pack service or device manager.
                var packPath = string.Empty;
                if (ATServiceProvider.PackService != null && ATServiceProvider.PackService.DeviceManager != null)
                    packPath = ATServiceProvider.PackService.DeviceManager.GetPackPath(deviceName);
                // Without a PackService or DeviceManager there are no prerequisites to check.
                var prereqs = (ATServiceProvider.PackService != null && ATServiceProvider.PackService.DeviceManager != null)
                    ? ATServiceProvider.PackService.DeviceManager.GetPrerequisiteManager(deviceName)
                    : null;

                // Failing prerequisites throw an Exception carrying the prerequisite message
                // instead of returning a status.
                if (prereqs != null && !prereqs.IsStudioVersionHonoured)
                {
                    var ex = prereqs.PrerequisiteErrorMessage;
                    throw new Exception(ex);
                }


                // A caller-supplied dictionary is modified in place: DeviceName and PackPath are
                // always overwritten, and InterfaceName only when iface is non-null.
                if (props == null)
                    props = ToolInstanceInfo.CreateDefaultProperties();

                if (iface != null)
                    props["InterfaceName"] = iface;
                props["DeviceName"] = deviceName;
                props["PackPath"] = packPath;

                // On a failed connection, null is returned before the tool context is touched.
                ToolSdk.ConnectWithStatus(out status);
                if (!status.IsOk())
                    return null;

                // Setting these properties on the tool context is what creates the device object.
                // Only on success is the device list reloaded, and ToolSdk.Disconnect runs either
                // way.
                ToolContext.SetProperties(props, out status);
                if (status.IsOk())
                    this.RefreshToolContext();
                ToolSdk.Disconnect();

                // The first device context with a matching name is returned. Null comes back when
                // none matches, including after a failed SetProperties, whose status the caller
                // still receives.
                foreach (IDeviceContext dc in this.deviceContexts)
                    if (dc.GetName() == deviceName)
                        return dc;
                return null;
            }
        }

        public IDeviceContext RefreshDeviceContext(string id)
        {
            lock (this)
            {
                foreach (IDeviceContext dc in this.deviceContexts)
                    if (dc.GetId() == id)
                    {
                        // Returning right after Remove ends the foreach before it sees the
                        // modified list. If the proxy no longer knows the id, the entry is dropped
                        // and null returned.
                        deviceContexts.Remove(dc);
                        IDeviceContext dc2 = DeviceProxy.GetContext(id);
                        if (dc2 != null)
                            deviceContexts.Add(dc2);
                        return dc2;
                    }
            }
            return null;
        }


        /// <summary>
        /// The created device object itself is unused; only its status decides whether the
        /// requested keys are read into the caller's dictionary. A failure is reported to the
        /// status service.
        /// </summary>
        public bool GetToolProperties(string targetInterface, string deviceName, IDictionary<string, object> properties, out IStatus status)
        {
           
            ToolSdk.ConnectWithStatus(out status);
            if (!status.IsOk())
                return false;
            IDeviceContext dc = this.CreateDeviceObject(out status, deviceName, targetInterface);
            if (status.IsOk())
            {
                getToolProperties(properties, out status);
            }
            else
                ATServiceProvider.StatusService.ReportStatus(status);
            ToolSdk.Disconnect();
            return status.IsOk();
        }

        public string StartUpgrade(out IStatus status, bool setBootMode, TCF.Core.IIntermediateResult updater)
        {
            // On a setup failure, the status message is returned in place of the upgrade result.
            this.CreateToolContextOnConnection(out status);
            if(!status.IsOk())
                return status.Message;
            var toolState = ToolState;
            // Previous state is restored in finally, so ToolState leaves FWUpdationInProgress even
            // when StartUpgrade throws.
            ToolState = ToolState.FWUpdationInProgress;
            try
            {
                return this.ToolContext.StartUpgrade(out status, setBootMode, updater);
            }
            finally
            {
                ToolState = toolState;
            }
        }
        public bool CheckFirmware(out IStatus status)
        {
            // When ToolSdk cannot connect, true is returned and status carries the connection
            // failure.
            if (!ToolSdk.ConnectWithStatus(out status))
                return true;
            var result = this.ToolContext.CheckFirmware(out status);
            ToolSdk.Disconnect();
            return result;
        }

        /// <summary>
        /// This method returns the default settings for use with ToolInstanceInfo. Assumes online connection to tool (no connection to device needed).
        /// If no settings are found, returns a default empty one. 
        /// </summary>
        /// <returns></returns>
        public ToolInstanceInfo GetDefaultSettings()
        {
            // Only tools for which ToolSdk.IsEdbg is true and that report exactly one device get
            // changes. Non-SAM devices take the first supported interface in the order JTAG, PDI,
            // UPDI, DW, ISP, while SAM devices set the erase rule and prefer SWD over JTAG. If
            // nothing matches, the interface is left unchanged.
            ToolInstanceInfo tii = templateToolInstanceInfo;
            if (!ToolSdk.IsEdbg())
                return tii;
            string dev;
            if (ToolSdk.GetSingleDevice(out dev))
            {
                var platform = ATServiceProvider.DeviceService.GetPlatform(ATServiceProvider.DeviceService.GetDeviceFromName(dev).Name);
                if (platform != Studio.Extensibility.Toolchain.Platforms.SAM) // Mega
                {
                    if (ToolSdk.SupportsInterface("JTAG"))
                    {
                        tii.SetInterface(ToolDeviceInterfaceName.Jtag);
                        var str = "248000";
                        tii.SetInterfacePropertyAsString("JtagDbgClock", str);
                    }
                    else if (ToolSdk.SupportsInterface("PDI"))
                    {
                        tii.SetInterface(ToolDeviceInterfaceName.Pdi);
                        tii.SetInterfacePropertyAsString("PdiClock", "1000000");
                    }
                    else if (ToolSdk.SupportsInterface("UPDI"))
                    {
                        tii.SetInterface(ToolDeviceInterfaceName.Updi);
                        tii.SetInterfacePropertyAsString("UpdiClock", "1000000");
                    }
                    else if (ToolSdk.SupportsInterface("DW"))
                    {
                        tii.SetInterface(Studio.Services.Tool.ToolDeviceInterfaceName.DebugWire);
                    }
                    else if (ToolSdk.SupportsInterface("ISP")) //last choice since we want debugging on most products though programming isn't too terrible
                    {
                        tii.SetInterface(Studio.Services.Tool.ToolDeviceInterfaceName.Isp);
                        tii.SetInterfacePropertyAsString("IspClock", "1000000");
                    }
                }
                else // Sam
                {
                    var p = tii.GetInterfaceProperties();
                    // Returns before the erase rule is set when the template has no interface
                    // properties.
                    if (p == null)
                        return tii;
                    tii.SetProperty("eraseonlaunchrule", DebugTarget.EraseOnlyChangedPages.ToString());
                    if (ToolSdk.SupportsInterface("SWD"))
                    {
                        tii.SetInterface(ToolDeviceInterfaceName.Swd);
                        tii.SetInterfacePropertyAsString("SwdClock", "1000000");
                    }
                    else if (ToolSdk.SupportsInterface("JTAG"))
                    {
                        tii.SetInterface(Studio.Services.Tool.ToolDeviceInterfaceName.Jtag);
                        var str = "1000000";
                        tii.SetInterfacePropertyAsString("JtagDbgClock", str);
                    }
                }
            }
            return tii;
        }


        /// <summary>
        /// Like GetToolProperties, but reads from the refreshed tool context without creating a
        /// device object.
        /// </summary>
        public bool GetToolPropertiesNoSetDevice(IDictionary<string, object> properties, out IStatus status)
        {
            if (!ToolSdk.ConnectWithStatus(out status))
                return false;
            this.RefreshToolContext();
            getToolProperties(properties, out status);
            ToolSdk.Disconnect();
            return status.IsOk();
        }

        internal void getToolProperties(IDictionary<string, object> propertyValues, out IStatus status)
        {
            status = OkStatus;
            // Keys are copied so the dictionary can be written during the loop. Each current value
            // goes in by ref as the starting value, and reading stops at the first failing key,
            // leaving that key and all later ones unchanged.
            IList<string> keys = new List<string>(propertyValues.Keys);
            IEnumerator<string> enu = keys.GetEnumerator();
            while (status.IsOk() && enu.MoveNext())
            {
                string key = enu.Current;
                object value = propertyValues[key];
                ToolContext.GetProperty(key, ref value, out status);//-V3038
                if (status.IsOk())
                {
                    propertyValues[key] = value;
                }
            }
        }

        public bool ShowToolSpecificSettingsDialog()
        {
            try
            {
                // Any exception ends in false, including a NullReferenceException when there is no
                // tool context.
                this.ToolContext.SpecialOperation("ShowControlPanel", new System.Collections.Generic.Dictionary<string, object>());
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every row is scanned, so the last matching row wins, and within a row a JTAG id match
        /// overrides a signature match. Zero arguments never match, null is returned when the file
        /// is missing or nothing matches, and UInt32.Parse throws on non-numeric cells.
        /// </summary>
        public string GetMatchingDevice(UInt32 signature, UInt32 jtagId)
        {
            string matchedDev = null;
            string fileStr = Installation.GetDevicesCacheDirectory();

            fileStr = fileStr + @"\DeviceSummary.xml";
            if (System.IO.File.Exists(fileStr))
            {
                var dt = new System.Data.DataTable();
                dt.ReadXml(fileStr);
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    if (signature != 0 && signature == UInt32.Parse((string)dr["Signature"]))
                        matchedDev = (string)dr["Name"];
                    if (jtagId != 0 && jtagId == UInt32.Parse((string)dr["JtagId"]))
                        matchedDev = (string)dr["Name"];
                }
            }
            return matchedDev;
        }

        #endregion
        public bool RunToolSelfTest(out string msg, out IStatus outStatus)
        {
            bool passed = false;
            msg = string.Empty;
            if (!ToolSdk.ConnectWithStatus(out outStatus))
            {
                return false;
            }

            // Without a connection, msg stays empty and false is returned. A failing self-test
            // status is also reported to the status service before disconnecting.
            passed = ToolContext.SelfTest(out msg, out outStatus);

            if (!outStatus.IsOk())
            {
                ATServiceProvider.StatusService.ReportStatus(outStatus);
            }
            
            ToolSdk.Disconnect();

            return passed;
        }
    }
    /// <summary>
    /// Tool kinds are found by lower-casing both names and checking substring containment; IsSegger
    /// accepts either of two names. ToolConnectionType returns an empty string when there is no
    /// connection.
    /// </summary>
    public static class IKnownToolExtensions
    {
        public static bool IsSimulator(this IKnownTool self)
        {
            return self.ToolName.ToLower().Contains(ToolName.Simulator.ToLower());
        }

        public static bool IsSamIce(this IKnownTool self)
        {
            return self.ToolName.ToLower().Contains(ToolName.SamIce.ToLower());
        }

        public static bool IsSegger(this IKnownTool self)
        {
            return self.ToolName.ToLower().Contains(ToolName.SamIce.ToLower()) || self.ToolName.ToLower().Contains(ToolName.JLink.ToLower());
        }

        public static string ToolConnectionType(this IKnownTool self)
        {
            if (self.ToolConnection == null)
            {
                return String.Empty;
            }

            return self.ToolConnection.ConnectionType;
        }
    }
}
