using Teltarex.AVRStudio.Internal.Device;
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Device;
using Teltarex.Studio.Services.Tool;
using Teltarex.VsIde.AvrStudio.Services.TargetService.SegmentMemoryOperation;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory;
using IMemoryContext = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory.IMemoryContext;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    /// <summary>
    /// Implementation of a programming target which uses an actual tool for programming or debugging
    /// </summary>
    public class ProgrammingTarget : Target
    {
        /// <summary>
        /// Public property-name keys that callers can use when addressing these settings by a
        /// shared string.
        /// </summary>
        public const string PROG_PROP_ADDRESSSPACEOFFSET = "AddressSpaceOffset";
        public const string PROG_PROP_TARGETPLATFORM = "TargetPlatform";

        /// <summary>
        /// Tool-only constructor; it marks the target as outside a session, so the first
        /// SetupSessionAndRunDelegate call opens one and also tears it down.
        /// </summary>
        public ProgrammingTarget(KnownTool tool)
            : base(tool)
        {
            IsInSession = false;
        }

        /// <summary>
        /// Passes the connection, tool info and service proxies straight to Target; IsInSession
        /// keeps its default of false.
        /// </summary>
        public ProgrammingTarget(KnownTool tool, TCF.Services.Connection toolconnection, IToolInfo toolInfo,
                                 TCF.Services.IDeviceService deviceProxy, TCF.Services.IModuleProxy moduleProxy,
                                 TCF.Services.IMemory memoryProxy, IDeviceInfoService deviceService)
            : base(tool, toolconnection, toolInfo, deviceProxy, moduleProxy, memoryProxy, deviceService)
        {
        }

        /// <summary>
        /// Backing field for DeviceIdRead. The custom accessors below maintain it so that a handler
        /// appears in it at most once.
        /// </summary>
        private Action<DeviceSignatures, bool> deviceIdReadDelegate = null;

        // Indicates if the device's id has been read. The 2nd argument indicates if the read device id
        // was expected and thus matched the device. This event is always fired when the device id has
        // been read and can be used to track if the id has been read.
        public event Action<DeviceSignatures, bool> DeviceIdRead
        {
            // Subscribing a handler that is already present is ignored, so it runs once per raise.
            // GetInvocationList with Contains compares delegates by target and method.
            add
            {
                if (deviceIdReadDelegate == null || !deviceIdReadDelegate.GetInvocationList().Contains(value))
                {
                    deviceIdReadDelegate += value;
                }
            }
            // Removing a handler that was never added leaves the list unchanged; removing the last
            // handler sets the field back to null, which OnDeviceIdRead treats as no subscribers.
            remove
            {
                deviceIdReadDelegate -= value;
            }
        }

        /// <summary>
        /// Backing field for VoltageRead; its accessors follow the same
        /// one-subscription-per-handler rule as DeviceIdRead.
        /// </summary>
        private Action<double, double, double, bool> voltageReadDelegate = null;

        // Indicates that the target voltage has been read. The arguments indicates:
        //   double voltage      , read voltage
        //   double vccMin       , device Vcc minimum
        //   double vccMax       , device Vcc maximum
        //   bool voltageIsInDeviceLimits, read voltage is within device voltage limits
        public event Action<double, double, double, bool> VoltageRead
        {
            // A duplicate subscription is skipped, so a handler sees each voltage reading once.
            add
            {
                if (voltageReadDelegate == null || !voltageReadDelegate.GetInvocationList().Contains(value))
                {
                    voltageReadDelegate += value;
                }
            }
            // Unsubscribing works like DeviceIdRead: a missing handler is a no-op, and the last
            // removal leaves null.
            remove
            {
                voltageReadDelegate -= value;
            }
        }

        /// <summary>
        /// Raises DeviceIdRead only when at least one handler is attached. isExpected is true after
        /// a session start that matched the device, and false when a mismatching signature was
        /// recognised.
        /// </summary>
        private void OnDeviceIdRead(DeviceSignatures deviceSignatures, bool isExpected)
        {
            if (deviceIdReadDelegate != null)
            {
                deviceIdReadDelegate(deviceSignatures, isExpected);
            }
        }

        /// <summary>
        /// Raises VoltageRead with the measured voltage, the limits used and the verdict, but only
        /// when handlers exist.
        /// </summary>
        private void OnVoltageRead(double voltage, double vccMin, double vccMax, bool vtgIsWithinDeviceLimits)
        {
            if (voltageReadDelegate != null)
            {
                voltageReadDelegate(voltage, vccMin, vccMax, vtgIsWithinDeviceLimits);
            }
        }

        /// <summary>
        /// Finds the widest Vcc range over every variant of the named device whose two limits are
        /// both positive, then tests the voltage against it. For example, variants 1.8–5.5 V and
        /// 2.7–5.5 V give 1.8–5.5 V, and a reading of 5.54 V rounds to 5.5 and passes. A NaN
        /// voltage fails both comparisons, so it returns false.
        /// </summary>
        public static bool IsVoltageWithinDeviceLimits(double voltage, string deviceName, out double vccMin,
                                                       out double vccMax)
        {
            // The sentinels make the first qualifying variant overwrite both bounds. If there is
            // no device service they stay in place, the range comparison cannot succeed, and the
            // method returns false.
            vccMin = double.MaxValue;
            vccMax = double.MinValue;
            IDeviceInfoService deviceService = ATServiceProvider.DeviceService;
            if (deviceService != null)
            {
                // An unknown device name yields null here. The loop is skipped and the sentinel
                // check below applies the default range.
                IDevice device = deviceService.GetDeviceFromName(deviceName);
                if (device != null)
                {
                    // Variants that report zero or negative limits are left out, so they cannot
                    // pull vccMin down to 0.
                    foreach (IVariant variant in device.Variants.Where(variant => variant.VccMin > 0 && variant.VccMax > 0))
                    {
                        vccMin = Math.Min(vccMin, variant.VccMin);
                        vccMax = Math.Max(vccMax, variant.VccMax);
                    }
                }

                // Assume max variant Targets for new 
                if (vccMin >= double.MaxValue || vccMax <= double.MinValue)
                {
                    // Used only when a device service exists but no qualifying variant was found.
                    // The limits then become a fixed 1.6–3.6 V, which are also the values reported
                    // in the warning text and to VoltageRead.
                    vccMin = 1.6;
                    vccMax = 3.6;
                }
            }
            // Each value is rounded to one decimal before comparing, so small measurement noise at
            // a limit is absorbed. For example, 1.58 V against a 1.6 V minimum rounds to 1.6 and
            // passes.
            bool vtgIsWithinDeviceLimits = Math.Round(voltage, 1) >= Math.Round(vccMin, 1) &&
                                           Math.Round(voltage, 1) <= Math.Round(vccMax, 1);

            return vtgIsWithinDeviceLimits;
        }

        /// <summary>
        /// Validates the inputs, then runs the session sequence with no delegate. This opens a
        /// session if needed, checks the voltage, raises DeviceIdRead and closes any session it
        /// opened. The data has an empty operation name, so the listener's failure line omits a
        /// name.
        /// </summary>
        public IStatus CheckDevice(string targetInterface, string deviceName, ITargetCmdListener listener = null)
        {
            IStatus result = ValidateInterfaceAndDevice(targetInterface, deviceName);
            if (result.IsOk())
            {
                // The empty name makes the check at the failure branch skip the "...Failed!" log
                // line for this operation.
                SessionDelegateData dataSet = new SessionDelegateData(string.Empty);
                SetupSessionAndRunDelegate(targetInterface, deviceName, dataSet, out result, null, listener);
            }

            return result;
        }

        /// <summary>
        /// Nested tool-property tree built by SetToolProperties. It is handed to CreateDeviceObject
        /// by the session setup, chip erase, OSCCAL and voltage paths. SetDebugWireFuse builds its
        /// own properties instead.
        /// </summary>
        private IDictionary<string, object> prgProperties = new Dictionary<string, object>();

        /// <summary>
        /// Runs one command against this target and turns any exception into an error status that
        /// quotes the command's string form, so callers always get a status back.
        /// </summary>
        public IStatus ExecuteCommand(ITargetCommand command)
        {
            IStatus status;
            try
            {
                status = command.Execute(this);
            }
            catch (Exception e)
            {
                status = StatusUtil.CreateErrorStatus("Exception caught when executing command '" + command + "'", e);
            }
            return status;
        }

        /// <summary>
        /// Runs a command set inside a single programming session: it validates, opens the session,
        /// checks the device, executes commands until one fails, reports any failure, then ends the
        /// session. If validation or session setup fails, it returns early; no session is open at
        /// that point.
        /// </summary>
        public IStatus SetupProgrammingSessionAndExecuteCommandSet(TargetCommandSet commandSet)
        {
            IStatus status = ValidateInterfaceAndDevice(commandSet.Interface, commandSet.Device);
            if (!status.IsOk())
            {
                return status;
            }

            // On failure SetupProgrammingSession has already reported the status and cleared
            // DeviceContext, so there is nothing to tear down here.
            bool setupProgSessionOk = SetupProgrammingSession(commandSet.Interface, commandSet.Device, out status);
            if (!setupProgSessionOk)
            {
                return status;
            }

            // IsInSession is true by now, so CheckDevice reuses this session and leaves it open.
            // It still checks the voltage (possibly showing a dialog) and raises DeviceIdRead. Its
            // returned status is not used by the loop below.
            CheckDevice(commandSet.Interface, commandSet.Device, commandSet.Listener);

            try
            {
                // Stops at the first command whose status is not OK, or when the set is exhausted.
                while (commandSet.HasNextCommand() && status.IsOk())
                {
                    // For xmegas we will get a few problems with chip erase unless we leave and re-enter the session after writing fuses
                    if (Device.Architecture == "AVR8_XMEGA")
                    {
                        // PreviousCommand is the one just executed. This check runs only while
                        // another command remains, so the session is cycled between a fuse or
                        // register write and the next command, and never after the last command.
                        ITargetCommand writeCommand = commandSet.PreviousCommand;
                        if (writeCommand is WriteRegisters ||
                            (writeCommand is WriteMemory && ((WriteMemory)writeCommand).AddressSpaceName == "fuses"))
                        {
                            // If re-entry fails, the set is aborted with that status and the loop
                            // exits. DeviceContext may be null then, which makes the final
                            // EndProgrammingSession report an error that the earlier failure
                            // outranks.
                            bool ok = LeaveAndReEnterProgrammingSession(commandSet.Interface, commandSet.Device, out status);
                            if (!ok)
                            {
                                commandSet.AbortExecution(status);
                                break;
                            }
                        }
                    }

                    // Executes the next command and advances the set; the resulting status decides
                    // whether the loop goes on.
                    commandSet.ExecuteNextCommand(this, out status);
                }
            }
            catch (Exception e)
            {
                // An exception from any command becomes an error status, and execution still
                // reaches the session teardown below.
                status = StatusUtil.CreateErrorStatus("Exception caught when executing command set", e);
            }

            if (!status.IsOk())
            {
                // Only failures go to the status service; success is reported to the caller
                // through the return value.
                ATServiceProvider.StatusService.ReportStatus(status);
            }

            // The session is always ended here. A command failure is returned as it is; otherwise
            // the end-session result is.
            IStatus endStatus;
            // The end-session status is kept separately so it can fill in the result without
            // hiding a command failure.
            EndProgrammingSession(out endStatus);
            if (status.IsOk())
            {
                status = endStatus;
            }

            return status;
        }

        /// <summary>
        /// Gets the current tool properties from the tool. Returned properties are in the internal format.
        /// If target interface and device non-null, getting tool properties is done setting up the tool and the device according it is programmed for the given
        /// interface and device.
        /// </summary>
        /// <param name="targetInterface"></param>
        /// <param name="deviceName"></param>
        /// <param name="properties"></param>
        /// <param name="status"></param>
        public bool GetToolProperties(string targetInterface, string deviceName, IDictionary<string, object> properties, out IStatus status)
        {
            // Without a device object, the tool is asked to set itself up for the given interface
            // and device before reporting properties. Once a device object exists, the properties
            // are read without setting the device again.
            if (DeviceContext == null)
            {
                return KnownTool.GetToolProperties(targetInterface, deviceName, properties, out status);
            }
            
            return KnownTool.GetToolPropertiesNoSetDevice(properties, out status);            
        }

        /// <summary>
        /// Rebuilds prgProperties from flat keys whose '/' separators mark nesting, then creates a
        /// new device object from that tree. For example, "InterfaceProperties/IspClock" = 8000
        /// becomes prgProperties["InterfaceProperties"]["IspClock"] = 8000. The first conflicting
        /// key stops the build, the failure is reported, and no device object is created.
        /// </summary>
        public bool SetToolProperties(string targetInterface, string deviceName, IDictionary<string, object> properties,
                                      out IStatus status)
        {
            status = ValidateInterfaceAndDevice(targetInterface, deviceName);
            if (!status.IsOk())
            {
                return false;
            }

            // Each call replaces the whole property set, so keys from an earlier call cannot leak
            // into the new device object.
            prgProperties.Clear();

            IDictionary<string, object> prop = prgProperties;
            IEnumerator<string> propertyKeys = properties.Keys.GetEnumerator();
            // Keys are applied one by one until AddPropertyToTree reports a structure conflict.
            // Keys after the conflict are not applied, and the tree keeps whatever was added
            // before it.
            while (propertyKeys.MoveNext() && status.IsOk())
            {
                string currentKey = propertyKeys.Current;
                object currentValue = properties[currentKey];
                AddPropertyToTree(prop, currentKey, currentValue, out status);
            }

            if (status.IsOk())
            {
                // On success DeviceContext is replaced with the new device object, which later
                // session setups replace again from the same tree.
                DeviceContext = KnownTool.CreateDeviceObject(out status, deviceName, targetInterface, prgProperties);
            }
            else
            {
                ATServiceProvider.StatusService.ReportStatus(status);
            }

            return status.IsOk();
        }

        /// <summary>
        /// Module options collected by AddProgrammingProperties. They are passed to moduleProxy.Add
        /// whenever GetModuleContext has to create a module for a file.
        /// </summary>
        private IDictionary<string, object> programmingProps = new Dictionary<string, object>();

        /// <summary>
        /// Merges options into programmingProps. An existing key takes the new value, and nothing
        /// is ever removed, so options stay in place across later file operations.
        /// </summary>
        public void AddProgrammingProperties(IDictionary<string, object> properties)
        {
            foreach (var kv in properties)
            {
                programmingProps[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Inserts one value into a nested dictionary tree along a '/'-separated path. It walks or
        /// creates one dictionary per segment except the last, then assigns the last segment. For
        /// example, "a/b/c" on an empty tree yields {a:{b:{c:value}}}. A key without '/' is set
        /// directly on the root.
        /// </summary>
        private void AddPropertyToTree(IDictionary<string, object> properties, string pathId, object value,
                                       out IStatus status)
        {
            status = KnownTool.OkStatus;
            IDictionary<string, object> tmpProperties = properties;
            int pathIndex = 0;
            // Split always yields at least one segment. "a//b" produces an empty middle segment,
            // which becomes a key named "" in the tree.
            string[] path = pathId.Split('/');
            string nodeId;
            // Only the intermediate segments are walked here; the final segment is the leaf and is
            // assigned after the loop.
            while (pathIndex < path.Length - 1 && status.IsOk())
            {
                nodeId = path[pathIndex];
                if (tmpProperties.ContainsKey(nodeId))
                {
                    object tmpValue = tmpProperties[nodeId];
                    if (tmpValue is IDictionary<string, object>)
                    {
                        // An existing dictionary at this level is reused, so several keys that
                        // share a prefix end up in the same subtree.
                        tmpProperties = tmpValue as IDictionary<string, object>;
                    }
                    else
                    {
                        // Builds a backslash-joined path up to the clashing segment for the
                        // message. For example, a clash at "b" in "a/b/c" reports "\a\b".
                        string tmpPath = string.Empty;
                        for (int i = 0; i <= pathIndex; i++)
                        {
                            tmpPath += "\\" + path[i];
                        }
                        status = StatusUtil.CreateErrorStatus("Property structure mismatch at " + tmpPath +
                                                              ", unexpected value type at this level.");
                    }
                }
                else
                {
                    // A missing intermediate node is created as an empty dictionary and the walk
                    // descends into it.
                    IDictionary<string, object> subProperties = new Dictionary<string, object>();
                    tmpProperties.Add(nodeId, subProperties);
                    tmpProperties = subProperties;
                }
                if (status.IsOk())
                {
                    // The index advances only on success. After an error the loop exits through
                    // the status check, and the leaf is left unassigned.
                    pathIndex++;
                }
            }
            if (status.IsOk())
            {
                nodeId = path[path.Length - 1];
                // The indexer overwrites whatever the leaf held before, including a whole subtree
                // stored under that name by an earlier key.
                tmpProperties[nodeId] = value;
            }
        }

        /// <summary>
        /// Selects the device on the base class, creates a device object from prgProperties, starts
        /// a programming session and captures the device signatures. On a start failure it adds a
        /// hint to the user message, clears DeviceContext and IsInSession, and reports the status.
        /// The return value mirrors status.IsOk.
        /// </summary>
        private bool SetupProgrammingSession(string targetInterface, string deviceName, out IStatus status)
        {
            // A device that cannot be selected stops here, before any tool object is created and
            // before anything is reported.
            SetDevice(deviceName, out status);
            if (!status.IsOk())
            {
                return false;
            }

            DeviceContext = KnownTool.CreateDeviceObject(out status, deviceName, targetInterface, prgProperties);
            if (status.IsOk())
            {
                DeviceContext.StartSession(TCF.Services.SessionType.ProgrammingSession, DeviceContextId, out status);
                // The signatures are read before the session status is checked. A failed start
                // still leaves whatever the device object returned, which
                // EvaluateStatusMessageAndUpdateDeviceIdListeners looks at before parsing the
                // error text.
                DeviceSignatures = DeviceContext.GetDeviceSignatures();
                // The device context is fetched again by id after the session starts, so later
                // calls work on the tool's current view of it.
                DeviceContext = KnownTool.RefreshDeviceContext(DeviceContextId);
                IsInSession = true;
                if (!status.IsOk())
                {
                    status.UserMessage +=
                        "\n\nUnable to enter programming mode. Verify device selection, interface settings, target power, security bit, and connections to the target device.";
                    // Clearing DeviceContext makes a later EndProgrammingSession return its
                    // internal-error status instead of calling EndSession on a session that never
                    // started.
                    DeviceContext = null;
                    IsInSession = false;
                }
            }
            if (!status.IsOk())
            {
                ATServiceProvider.StatusService.ReportStatus(status);
            }

            return status.IsOk();
        }

        /// <summary>
        /// Ends the current session and opens a new one for the same interface and device. The
        /// end-session status is overwritten, so only the result of re-entering is reported.
        /// </summary>
        private bool LeaveAndReEnterProgrammingSession(string targetInterface, string device, out IStatus status)
        {
            EndProgrammingSession(out status);
            return SetupProgrammingSession(targetInterface, device, out status);
        }

        /// <summary>
        /// Forgets an earlier "Yes" answer to the voltage dialog, so the next out-of-range reading
        /// prompts again.
        /// </summary>
        public void ResetVoltageWarnings()
        {
            ignoreVtgWarnings = false;
        }

        /// <summary>
        /// Shared runner for session-based operations. It enters a programming session unless one
        /// is already open, checks the voltage, and on success raises DeviceIdRead(true) and runs
        /// the delegate. On failure it rewrites the status, looks for a signature mismatch and
        /// closes the listener. Finally it ends the session only if this call opened it. Because an
        /// open session is reused and left open, an outer caller such as SetDebugWireFuse can run
        /// several of these operations inside its own session.
        /// </summary>
        private void SetupSessionAndRunDelegate(string targetInterface, string deviceName, ISessionDelegateData delegateData,
                                                out IStatus status, SessionMethod delegateMethod,
                                                ITargetCmdListener listener = null)
        {
            status = KnownTool.OkStatus;
            // Recorded before any work so that the teardown at the end matches exactly what this
            // call set up.
            bool wasAlreadyInProgrammingSession = IsInSession;
            if (!wasAlreadyInProgrammingSession)
            {
                // We need to enter a programming session to be able to read the device id and get device properties
                SetupProgrammingSession(targetInterface, deviceName, out status);
            }

            // The voltage check runs even after a failed session setup. It can only replace the
            // status with an error, never clear one, so an earlier failure survives.
            ReadAndCheckTargetVoltage(targetInterface, deviceName, ref status);

            if (status.IsOk())
            {
                // Success here means the session matched the selected device, so listeners get the
                // stored signatures with isExpected true.
                OnDeviceIdRead(DeviceSignatures, true);
                if (delegateMethod != null)
                {
                    // Continue operation with programming session active
                    delegateMethod(delegateData, out status, listener);
                }
                if (!status.IsOk())
                {
                    // The delegate usually reports to the listener itself; here the failure also
                    // goes to the global status service.
                    ATServiceProvider.StatusService.ReportStatus(status);
                }
            }
            else
            {
                // The raw message is saved before the status may be replaced, because signature
                // parsing below needs the tool's original text.
                string statusMessage = status.Message;
                if (status.IsLogged)
                {
                    // A logged status is replaced with an info status that carries the old user
                    // message as its message. Its user message is then rewritten with generic
                    // advice pointing at the details section.
                    status = StatusUtil.CreateInfoStatus(status.UserMessage);
                    status.UserMessage = "Unable to enter programming mode.";
                    status.UserMessage +=
                        "\n\nPlease verify device selection, interface settings, target power, security bit, and connections to the target device. Look in the details section for more information.";
                    status.UserMessage = status.UserMessage.Trim();
                }

                // May overwrite the user message again when the failure was caused by an
                // unexpected signature, and always raises DeviceIdRead in some form.
                EvaluateStatusMessageAndUpdateDeviceIdListeners(statusMessage, ref status);

                // We must end the listener session if the programming session fails
                if (listener != null)
                {
                    // The delegate never ran, so nothing else would call ReportAsDone. The
                    // listener is moved to 100% and closed here with the failure status.
                    listener.SetPercentage(100);
                    // Data built with the integer-only constructor has a null name. That passes
                    // this test, and UppercaseFirst turns it into an empty prefix, so the log line
                    // reads just "...Failed!".
                    if (delegateData.OperationName != String.Empty)
                    {
                        listener.WriteToLog(UppercaseFirst(delegateData.OperationName) + "...Failed!");
                    }
                    listener.ReportAsDone(status, null);
                }
            }

            // Unless we were in programming session when delegateMethod was invoked then the session needs to be torn down
            if (!wasAlreadyInProgrammingSession)
            {
                // The teardown status replaces the result only when everything before it
                // succeeded, so an operation failure is never masked by a clean session end.
                IStatus opStatus;
                EndProgrammingSession(out opStatus);
                if (status.IsOk())
                {
                    // The delegate operation succeeded, set status to the value returned by EndProgrammingSession()
                    status = opStatus;
                }
            }
        }

        // Determines if we were unable to enter programming mode because an unexpected device signature was read, if so read and store info in
        // status.UserMessage and "ReportAsDone". If any other error was detected make sure the status message provides a meaningful error to
        // the user
        private void EvaluateStatusMessageAndUpdateDeviceIdListeners(string statusMessage, ref IStatus status)
        {
            // Only these three markers in the tool's message are treated as a device mismatch. Any
            // other failure falls through and raises DeviceIdRead with an empty signature set and
            // isExpected true.
            if (statusMessage.Contains("Unexpected signature") || statusMessage.Contains("Unexpected Chip Identifier") ||
                statusMessage.Contains("Unexpected JTAG ID"))
            {
                // Current version of tcf doesn't return unexpected device signature, extract it from statusMessage
                // statusMessage.Message is sometimes truncated because someone converts the status into a string without enough buffer, add \n at the end since that
                // could truncate it even more
                if (DeviceSignatures == null || DeviceSignatures.Count == 0)
                {
                    // Parsing the message is a fallback, used only when the session produced no
                    // signatures.
                    ExtractUnexpectedDeviceSignature(statusMessage);
                }

                if (DeviceSignatures != null && DeviceSignatures.Count > 0)
                {
                    // Once a signature is known, the user message names the device it identifies
                    // and listeners are told the read id was not expected. The early return skips
                    // the generic raise below.
                    ResolveDeviceAndUpdateStatusMessage(ref status);
                    OnDeviceIdRead(DeviceSignatures, false);
                    return;
                }
            }

            // Only call event if listeners are added
            OnDeviceIdRead(new DeviceSignatures(), true);
        }

        /// <summary>
        /// Resolves the read signature to a known device, first by device id and then by JTAG id
        /// masked to its low 28 bits. A zero signature counts as absent. For example, a JTAG id of
        /// 0x3ABCDEF1 is looked up as 0x0ABCDEF1. Only the user message changes; the severity of
        /// the status is kept.
        /// </summary>
        private void ResolveDeviceAndUpdateStatusMessage(ref IStatus status)
        {
            IDevice readDevice = null;
            uint readSignature = DeviceSignatures.GetSignature(DeviceSignatures.SignatureTypes.DeviceId);
            if (readSignature != 0)
            {
                readDevice = DeviceService.GetDeviceFromDeviceId(readSignature);
            }

            if (readDevice == null)
            {
                // Used only when the device-id lookup found nothing, including when no device id
                // was stored.
                readSignature = DeviceSignatures.GetSignature(DeviceSignatures.SignatureTypes.JtagId);
                if (readSignature != 0)
                {
                    readDevice = DeviceService.GetDeviceFromJtagId(readSignature & 0x0FFFFFFF);
                }
            }

            if (readDevice != null)
            {
                // A resolved device is named so the user can correct the device selection
                // directly.
                status.UserMessage =
                    "Unable to enter programming mode. The read device id indicates that the connected device is an " +
                    readDevice.Name + ".";
                status.UserMessage += "\n\nPlease verify device selection.";
            }
            else
            {
                // With no match, the message asks for broader checks, since the id matches no
                // supported device.
                status.UserMessage =
                    "Unable to enter programming mode. The read device ID does not match the selected device or any other supported devices.";
                status.UserMessage +=
                    "\n\nPlease verify device selection, interface settings, target power and connections to the target device.";
            }
        }

        /// <summary>
        /// Measures the target voltage, compares it with the device limits, and on a mismatch
        /// warns, asks the user, and may set an error status. Nothing happens without a tool
        /// context, on the simulator, or when the interface is null, and VoltageRead is not raised
        /// then. In every other case VoltageRead is raised once at the end, with a NaN voltage if
        /// the read failed.
        /// </summary>
        private void ReadAndCheckTargetVoltage(string targetInterface, string deviceName, ref IStatus status)
        {
            if (KnownTool.ToolContext == null ||
                KnownTool.ToolContext.GetName().Equals(ToolBundleName.Simulator) || targetInterface == null)
            {
                return;
            }

            IStatus currentStatus;
            double voltage = KnownTool.ToolContext.GetTargetVoltage(out currentStatus);
            if (!currentStatus.IsOk())
            {
                // A failed voltage read becomes NaN instead of an error, so the operation can go
                // on without a reading.
                voltage = double.NaN;
            }

            double vccMin;
            double vccMax;
            bool vtgIsWithinDeviceLimits = IsVoltageWithinDeviceLimits(voltage, deviceName, out vccMin, out vccMax);

            // NaN is out of range according to IsVoltageWithinDeviceLimits but is accepted here,
            // and it also resets the remembered dialog answer.
            if (vtgIsWithinDeviceLimits || double.IsNaN(voltage))
            {
                ResetVoltageWarnings();
            }
            else
            {
                // Values are shown with one decimal. For example, 5.46 V against 1.8–3.6 V gives
                // "Read voltage 5.5V is outside ... 1.8 V to 3.6 V."
                string message = string.Format("Read voltage {0:F1}V is outside selected device's operating range: {1:F1} V to {2:F1} V.",
                                               voltage, vccMin, vccMax);
                // The warning is reported on every out-of-range reading, even when the dialog is
                // suppressed.
                ATServiceProvider.StatusService.ReportWarning(message);
                if (!ignoreVtgWarnings)
                {
                    // The dialog appears only if the user has not already chosen to continue since
                    // the last reset.
                    object result = ATServiceProvider.DialogService.ShowDialog(null,
                                                                               message + "\n\nDo you want to continue?", "Device voltage warning",
                                                                               DialogButtonSet.YesNo,
                                                                               DialogIcon.Question);
                    // A null dialog result is treated like Yes. Either way, later out-of-range
                    // readings no longer prompt and no longer fail.
                    ignoreVtgWarnings = (result == null || result.Equals(DialogButton.Yes));
                }

                if (!ignoreVtgWarnings)
                {
                    // Answering No turns the warning into an error status, which stops the
                    // delegate from running and leads to the failure branch in
                    // SetupSessionAndRunDelegate.
                    status = StatusUtil.CreateErrorStatus(message);
                }
            }

            // Raised after the dialog, so subscribers get the final verdict together with the
            // limits actually used.
            OnVoltageRead(voltage, vccMin, vccMax, vtgIsWithinDeviceLimits);
        }

        /// <summary>
        /// Windows has a few bugs that prevents reading the correct device id when doing auto use the following error message:
        /// Device ID returned (0)
        /// MEGA was selected, but a different device was found#30011# Unexpected signature read from device
        /// TCF returns an empty device id struct group in this case so we have to read it from the error message
        /// as a workaround
        ///
        /// It's also very much possible that we will read the wrong device id when the execution is outside programming
        /// session since we haven't verified what we have read with the selected device.
        ///
        /// If we were unable to programming mode because the read device signature is not the device signature
        /// we currently have then this method is used to determine what the read device signature actually
        /// is such that it can be:
        ///
        /// 1. Added to the xml device part if it doesn't already exist
        /// 2. Reported to the user
        /// </summary>
        /// <param name="statusMessage"></param>
        private void ExtractUnexpectedDeviceSignature(string statusMessage)
        {
            // Ensures a signature container exists before parsing adds entries to it.
            if (DeviceSignatures == null)
            {
                DeviceSignatures = new DeviceSignatures();
            }

            uint signature;
            if (statusMessage.Contains("Unexpected signature"))
            {
                // Takes the eight characters starting at index 21 and parses them as hexadecimal.
                // Convert throws if the message is shorter than 29 characters or if that slice is
                // not hex.
                signature = Convert.ToUInt32(statusMessage.Substring(21, 8), 16);
                DeviceSignatures.AddSignature(DeviceSignatures.SignatureTypes.DeviceId, signature);
            }
            if (statusMessage.Contains("Unexpected Chip Identifier"))
            {
                // Ten characters are read here. Convert.ToUInt32 with base 16 accepts them when
                // they are a 0x prefix followed by eight hex digits.
                signature = Convert.ToUInt32(statusMessage.Substring(27, 10), 16);
                DeviceSignatures.AddSignature(DeviceSignatures.SignatureTypes.DeviceId, signature);
            }
            if (statusMessage.Contains("Unexpected JTAG ID"))
            {
                // A JTAG id match is stored under the JtagId type, which
                // ResolveDeviceAndUpdateStatusMessage tries after the device id.
                signature = Convert.ToUInt32(statusMessage.Substring(19, 10), 16);
                DeviceSignatures.AddSignature(DeviceSignatures.SignatureTypes.JtagId, signature);
            }
        }

        /// <summary>
        /// Searches the device context's memories one by one for the first context whose name
        /// equals memoryName, using a case-sensitive comparison. It returns null for a null
        /// context, an empty name, no memory list or no match. Callers test the result with
        /// IsNullOrEmpty before using it.
        /// </summary>
        protected string GetMemoryContextId(TCF.Services.IDeviceContext deviceContext, string memoryName)
        {
            string memoryContextId = null;

            if (deviceContext != null && !String.IsNullOrEmpty(memoryName))
            {
                var memoryIds = deviceContext.GetMemories();
                if (memoryIds != null)
                {
                    var idsEnumerator = memoryIds.GetEnumerator();

                    while (memoryContextId == null && idsEnumerator.MoveNext())
                    {
                        var curId = idsEnumerator.Current;

                        // Ids for which Memory returns no context are skipped rather than failing
                        // the search.
                        IMemoryContext curMemoryCtx = Memory.GetContext(curId);

                        if (curMemoryCtx != null && memoryName.Equals(curMemoryCtx.GetName()))
                        {
                            memoryContextId = curId;
                        }
                    }
                }
            }

            return memoryContextId;
        }

        /// <summary>
        /// Returns the byte order of a memory context and defaults to big-endian. When the context
        /// is missing, the status carries the error and callers must check it before trusting the
        /// result.
        /// </summary>
        protected bool IsMemoryBigEndian(string memoryContextId, out IStatus status)
        {
            IMemoryContext memCtx = Memory.GetContext(memoryContextId);
            bool isBigEndian = true;
            status = KnownTool.OkStatus;

            if (memCtx != null)
            {
                isBigEndian = memCtx.IsBigEndian();
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Unable to get memory context for memory: " + memoryContextId);
            }

            return isBigEndian;
        }

        /// <summary>
        /// Reads each register in the list inside a session. Results are written into the
        /// TargetRegister objects themselves (Value and HasValue); the list reference is not
        /// reassigned. When validation fails, the listener is closed here because no delegate will
        /// run.
        /// </summary>
        public bool ReadRegisters(string targetInterface, string device, ref List<TargetRegister> registers,
                                  ITargetCmdListener listener, out IStatus status)
        {

            status = ValidateInterfaceAndDevice(targetInterface, device);

            if (status.IsOk())
            {
                SessionDelegateRegisterData registerDataSet = new SessionDelegateRegisterData("read registers", registers);

                SetupSessionAndRunDelegate(targetInterface, device, registerDataSet, out status, ReadRegisterDelegate,
                                           listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog(UppercaseFirst("read registers") + "...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status.IsOk();
        }

        /// <summary>
        /// Reads every register in order, clearing HasValue first and setting Value and HasValue
        /// only on success. The loop does not stop on a failed read; status is overwritten for each
        /// register, so the result reflects the last register processed. A null register list
        /// leaves the status OK and reads nothing.
        /// </summary>
        private bool ReadRegisterDelegate(ISessionDelegateData delegateData, out IStatus status, ITargetCmdListener listener = null)
        {
            string operationName = delegateData.OperationName;
            IList<TargetRegister> registers = null;

            if (delegateData is SessionDelegateRegisterData)
            {
                status = KnownTool.OkStatus;

                if (listener != null)
                {
                    listener.WriteToLog("Starting operation " + operationName + System.Environment.NewLine);
                }

                try
                {
                    // The type was already checked above, so this cast cannot yield null.
                    SessionDelegateRegisterData myDelegateData = (delegateData as SessionDelegateRegisterData);
                    registers = myDelegateData.Registers;

                    if (registers != null)
                    {
                        if (DeviceContext != null)
                        {
                            int count = 1;

                            // Once a cancellation is seen the flag stays set. Every remaining
                            // register is then skipped, given a cancel status, and still logged.
                            bool userCancelledOperation = false;

                            foreach (TargetRegister targetRegister in registers)
                            {
                                if (listener != null)
                                {
                                    listener.WriteToLog("Reading register " + targetRegister.Name + "...");
                                    if (listener.CancelCommandExecution)
                                    {
                                        userCancelledOperation = true;
                                        listener.WriteToLog(OperationStatusCancelled + Environment.NewLine);
                                    }
                                }

                                if (!userCancelledOperation)
                                {
                                    // A register whose read fails keeps HasValue false, so callers
                                    // can tell stale values from fresh ones.
                                    targetRegister.HasValue = false;
                                    uint regValue;
                                    status = ReadRegister(DeviceContext, targetRegister.AddressSpace,
                                                          targetRegister.Address, targetRegister.Size, out regValue);

                                    if (status.IsOk())
                                    {

                                        if (listener != null)
                                        {
                                            listener.WriteToLog(OperationStatusOk + Environment.NewLine);
                                            // Integer progress over the register count, advanced
                                            // only after successful reads. For example, with three
                                            // registers it moves through 33, 66 and 100.
                                            listener.SetPercentage(100 * count / registers.Count);
                                            count++;
                                        }

                                        targetRegister.Value = regValue;
                                        targetRegister.HasValue = true;
                                    }
                                    else
                                    {
                                        if (listener != null)
                                            listener.WriteToLog(OperationStatusFailed + Environment.NewLine);
                                    }
                                }
                                else
                                {
                                    status = StatusUtil.CreateCancelStatus("Operation cancelled");
                                }
                            }
                        }
                        else
                        {
                            status = StatusUtil.CreateErrorStatus("Device Context not set");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception during the loop becomes an error status carrying only the
                    // exception message; registers already read keep their values.
                    status = StatusUtil.CreateErrorStatus("Exception thrown: " + e.Message);
                }
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Invalid delegate parameter passed to ReadRegisterDelegate");
            }

            if (listener != null)
            {
                listener.SetPercentage(100);
                if (status.IsOk())
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...OK");
                }
                else if (status.Response == StatusResponse.Cancel)
                {
                    // Programming operation did not fail but was cancelled by the user
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Cancelled");
                }
                else
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Failed!");
                    // On a failure the listener receives null instead of the list. On success or
                    // cancellation it receives the list with whatever values were read.
                    registers = null;
                }
                listener.ReportAsDone(status, registers);
            }

            return status.IsOk();
        }

        /// <summary>
        /// Reads size bytes from the named address space and assembles them into a uint in the
        /// memory's byte order. For example, the bytes [0x12, 0x34] give 0x1234 when big-endian and
        /// 0x3412 when little-endian. A missing memory context or device context returns an error
        /// status and value 0.
        /// </summary>
        private IStatus ReadRegister(TCF.Services.IDeviceContext deviceContext, string addressSpace, uint address, uint size, out uint value)
        {
            value = 0;
            deviceContext = DeviceContext;

            if (deviceContext != null)
            {
                string memoryContextId = GetMemoryContextId(deviceContext, addressSpace);
                if (!string.IsNullOrEmpty(memoryContextId))
                {
                    IStatus currentStatus;
                    // The byte order has to be known before the bytes are combined, and failing to
                    // read it aborts the read.
                    bool isBigEndian = IsMemoryBigEndian(memoryContextId, out currentStatus);

                    if (!currentStatus.IsOk())
                    {
                        return currentStatus;
                    }

                    MemoryError[] memoryErrors;

                    byte[] memData = Memory.GetMemory(memoryContextId, address, 1, (int) size, 0,
                                                      out memoryErrors, out currentStatus);

                    // Any reported memory error replaces the read status with a warning that names
                    // the address, which the IsOk test below then judges.
                    if (memoryErrors != null && memoryErrors.Any())
                        currentStatus = StatusUtil.CreateWarningStatus(
                            string.Format("Memory read failed at offset 0x{0:X}.", address));
                    if (!currentStatus.IsOk()) return currentStatus;

                    if (isBigEndian)
                    {
                        for (int i = 0; i < size; i++)
                        {
                            // Big-endian: the last byte is the least significant, so byte i from
                            // the end is shifted left by 8*i bits.
                            value += (uint) (memData[size - 1 - i] << (8*i));
                        }
                    }
                    else
                    {
                        for (int i = 0; i < size; i++)
                        {
                            // Little-endian: byte i is shifted left by 8*i bits, so the first byte
                            // is the least significant.
                            value += (uint) (memData[i] << (8*i));
                        }
                    }
                    return KnownTool.OkStatus;
                }
                return
                    StatusUtil.CreateErrorStatus("Unable to get memory context for address space '" + addressSpace +
                                                 "'");
            }

            value = 0;
            return StatusUtil.CreateErrorStatus("no device context");
        }

        /// <summary>
        /// Writes each register's Value inside a session, using the same validation, failure
        /// handling and listener closing as ReadRegisters.
        /// </summary>
        public bool WriteRegisters(string targetInterface, string device, List<TargetRegister> registers,
                                   ITargetCmdListener listener, out IStatus status)
        {

            status = ValidateInterfaceAndDevice(targetInterface, device);

            if (status.IsOk())
            {
                SessionDelegateRegisterData dataSet = new SessionDelegateRegisterData("write registers", registers);
                SetupSessionAndRunDelegate(targetInterface, device, dataSet, out status, WriteRegistersDelegate, listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog(UppercaseFirst("write registers") + "...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status.IsOk();
        }

        /// <summary>
        /// Writes the registers in order and stops at the first status that is not OK, unlike the
        /// read delegate, which carries on. Progress counts only successful writes, and a
        /// cancellation seen before a write stops the loop with a cancel status.
        /// </summary>
        private bool WriteRegistersDelegate(ISessionDelegateData delegateData, out IStatus status, ITargetCmdListener listener = null)
        {
            string operationName = delegateData.OperationName;
            IList<TargetRegister> registers = null;

            if (delegateData is SessionDelegateRegisterData)
            {
                status = KnownTool.OkStatus;

                if (listener != null)
                {
                    listener.WriteToLog("Starting operation " + operationName + System.Environment.NewLine);
                }

                SessionDelegateRegisterData myDelegateData = (delegateData as SessionDelegateRegisterData);
                registers = myDelegateData.Registers;

                int count = 1;
                bool userCancelledOperation = false;
                IEnumerator<TargetRegister> regEnumerator = registers.GetEnumerator();
                while (regEnumerator.MoveNext() && status.IsOk())
                {
                    TargetRegister reg = regEnumerator.Current;
                    if (listener != null)
                    {
                        listener.WriteToLog("Writing register " + reg.Name + "...");
                        if (listener.CancelCommandExecution)
                        {
                            userCancelledOperation = true;
                            listener.WriteToLog(OperationStatusCancelled + Environment.NewLine);
                        }
                    }
                    if (!userCancelledOperation)
                    {
                        // Each register's own address space, address and size decide where and how
                        // many bytes are written.
                        status = WriteRegister(DeviceContext, reg.AddressSpace, reg.Address, reg.Size, reg.Value);
                        if (listener != null)
                        {
                            if (status.IsOk())
                            {
                                listener.WriteToLog(OperationStatusOk + Environment.NewLine);

                                listener.SetPercentage(100 * count / registers.Count);
                                count++;
                            }
                            else
                            {
                                listener.WriteToLog(OperationStatusFailed + Environment.NewLine);
                            }
                        }
                    }
                    else
                    {
                        status = StatusUtil.CreateCancelStatus("Operation cancelled");
                    }
                }
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Invalid delegate parameter passed to WriteRegistersDelegate");
            }

            if (listener != null)
            {
                if (status.IsOk())
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...OK");
                }
                else if (status.Response == StatusResponse.Cancel)
                {
                    // Programming operation did not fail but was cancelled by the user
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Cancelled");
                }
                else
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Failed!");
                    // On a failure the listener receives null; on success or cancellation it
                    // receives the list that was written.
                    registers = null;
                }
                listener.ReportAsDone(status, registers);
            }

            return status.IsOk();
        }

        /// <summary>
        /// Splits value into size bytes in the memory's byte order and writes them. For example,
        /// 0x1234 with size 2 becomes [0x12, 0x34] when big-endian and [0x34, 0x12] when
        /// little-endian. An empty error list from SetMemory returns the call's own status;
        /// otherwise an info status names the address in hex. When no memory context is found, the
        /// "no device context" error is returned.
        /// </summary>
        private IStatus WriteRegister(TCF.Services.IDeviceContext deviceContext, string addressSpace, uint address, uint size, uint value)
        {
            deviceContext = DeviceContext;

            if (deviceContext != null)
            {
                string tempMem = addressSpace;
                string memoryContextId = GetMemoryContextId(deviceContext, tempMem);
                if (!string.IsNullOrEmpty(memoryContextId))
                {
                    IStatus currentStatus;
                    bool isBigEndian = IsMemoryBigEndian(memoryContextId, out currentStatus);

                    if (!currentStatus.IsOk())
                    {
                        return currentStatus;
                    }

                    byte[] tempBuffer = new byte[size];

                    if (isBigEndian)
                    {
                        for (int i = 0; i < size; i++)
                        {
                            // Big-endian: byte i takes the bits at shift 8*(size-1-i), so the most
                            // significant byte comes first. The long casts keep the mask and shift
                            // in 64-bit arithmetic.
                            tempBuffer[i] = (byte) (((long)value & (255 << (int)(8 * ((long)size - 1 - i)))) >>
                                                    (int)(8 * ((long)size - 1 - i)));
                        }
                    }
                    else
                    {
                        for (int i = 0; i < size; i++)
                        {
                            // Little-endian: byte i takes the bits at shift 8*i, so the least
                            // significant byte comes first.
                            tempBuffer[i] = (byte) ((value & (255 << 8 * i)) >> 8 * i);
                        }
                    }

                    var result = Memory.SetMemory(memoryContextId, address, 1, (int) size, 0, tempBuffer, out currentStatus);
                    return result.Count == 0 ? currentStatus : StatusUtil.CreateInfoStatus("WriteRegister() failed to write at " + String.Format("{0:x}", address));
                }
            }

            return StatusUtil.CreateErrorStatus("no device context");
        }

        /// <summary>
        /// Verifies registers inside a session against the values stored in each TargetRegister,
        /// closing the listener itself when validation fails.
        /// </summary>
        public bool VerifyRegisters(string targetInterface, string device, List<TargetRegister> registers,
                                    ITargetCmdListener listener, out IStatus status)
        {

            status = ValidateInterfaceAndDevice(targetInterface, device);

            if (status.IsOk())
            {
                SessionDelegateRegisterData dataSet = new SessionDelegateRegisterData("verify registers ", registers);
                SetupSessionAndRunDelegate(targetInterface, device, dataSet, out status, VerifyRegistersDelegate,
                                           listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog(UppercaseFirst("verify registers ") + "...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status.IsOk();
        }

        /// <summary>
        /// Reads each register and compares it with the expected Value under the register's Mask. A
        /// mismatch becomes a warning and records the differing bits. The loop goes on through
        /// warnings, so every register is compared, but it stops on a hard failure or a
        /// cancellation. At the end, any recorded mismatch becomes one error status carrying a
        /// RegistersMismatchException with the per-register differences.
        /// </summary>
        private bool VerifyRegistersDelegate(ISessionDelegateData delegateData, out IStatus status, ITargetCmdListener listener = null)
        {
            string operationName = delegateData.OperationName;
            IList<TargetRegister> registers = null;

            if (delegateData is SessionDelegateRegisterData)
            {
                status = KnownTool.OkStatus;

                bool userCancelledOperation = false;

                if (listener != null)
                {
                    listener.WriteToLog("Starting operation " + operationName + System.Environment.NewLine);
                }

                SessionDelegateRegisterData myDelegateData = (delegateData as SessionDelegateRegisterData);
                registers = myDelegateData.Registers;

                int count = 1;

                IEnumerator<TargetRegister> regCollectionEnumer = registers.GetEnumerator();

                // Keeps track of register deviations 
                Dictionary<string, uint> pdiRegisterValues = new Dictionary<string, uint>();

                // Warnings from earlier mismatches keep the loop going; any other non-OK status
                // ends it.
                while (regCollectionEnumer.MoveNext()
                       && (status.Response == StatusResponse.OK || status.Severity == StatusSeverity.Warning))
                {
                    TargetRegister reg = regCollectionEnumer.Current;

                    if (listener != null)
                    {
                        listener.WriteToLog("Verify register " + reg.Name + "...");
                        if (listener.CancelCommandExecution)
                        {
                            userCancelledOperation = true;
                            listener.WriteToLog(OperationStatusCancelled + Environment.NewLine);
                        }
                    }

                    if (!userCancelledOperation)
                    {
                        uint pdiValue;

                        status = ReadRegister(DeviceContext, reg.AddressSpace, reg.Address, reg.Size, out pdiValue);

                        if (status.IsOk())
                        {
                            // Only bits inside the mask take part. For example, a mask of 0x0F
                            // with a read of 0x3C and an expected 0x2C compares 0x0C with 0x0C and
                            // passes.
                            uint maskedPdiVal = pdiValue & reg.Mask;
                            uint maskedRegVal = reg.Value & reg.Mask;

                            bool regsAreEqual = (maskedPdiVal == maskedRegVal);

                            if (!regsAreEqual)
                            {
                                status = StatusUtil.CreateWarningStatus("Register differs " + reg.Name);
                                // The XOR keeps exactly the masked bits that differ. For example,
                                // a read of 0x3C against 0x3F under mask 0xFF records 0x03.
                                // Dictionary.Add throws if two mismatching registers share a name.
                                pdiRegisterValues.Add(reg.Name, maskedPdiVal ^ maskedRegVal);
                            }
                        }

                        if (listener != null)
                        {
                            // A warning status still advances progress. It is logged as Failed
                            // whenever IsOk does not accept it, so a differing register appears as
                            // failed in the log.
                            if (status.Severity == StatusSeverity.Warning || status.Response == StatusResponse.OK)
                            {
                                if (status.IsOk())
                                {
                                    listener.WriteToLog(OperationStatusOk + Environment.NewLine);
                                }
                                else
                                {
                                    listener.WriteToLog(OperationStatusFailed + Environment.NewLine);
                                }

                                listener.SetPercentage(100*count/registers.Count);
                                count++;
                            }
                            else
                            {
                                listener.WriteToLog(OperationStatusFailed + Environment.NewLine);
                            }
                        }
                    }
                    else
                    {
                        status = StatusUtil.CreateCancelStatus("Operation cancelled");
                    }
                }

                // Report all register deviations    
                if (pdiRegisterValues.Count != 0)
                {
                    // All deviations are collected into one error, replacing any warning, so
                    // callers see a single failure with the full map.
                    status = StatusUtil.CreateErrorStatus("One or more registers differs",
                                                          new RegistersMismatchException(pdiRegisterValues));
                }
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Invalid delegate parameter passed to VerifyRegistersDelegate");
            }

            if (listener != null)
            {
                if (status.IsOk())
                {
                    listener.WriteToLog(string.Format("{0}... {1}", UppercaseFirst(operationName), OperationStatusOk));
                }
                else if (status.Response == StatusResponse.Cancel)
                {
                    // Programming operation did not fail but was cancelled by the user
                    listener.WriteToLog(string.Format("{0}... {1}", UppercaseFirst(operationName),
                                                      OperationStatusCancelled));
                }
                else
                {
                    listener.WriteToLog(string.Format("{0}... {1}", UppercaseFirst(operationName),
                                                      OperationStatusFailed));
                    registers = null;
                }
                listener.ReportAsDone(status, registers);
            }

            return status.IsOk();
        }

        /// <summary>
        /// Value-type bundle of arguments for one module/memory operation. Because it is a struct,
        /// changes ModuleMemoryOperation makes to its ModuleContext and MemoryContextId apply only
        /// to its own copy, which it then hands to the segment operation.
        /// </summary>
        public struct ModuleMemoryOperationArguments
        {
            public string OperationName;
            public TCF.Services.IModuleContext ModuleContext;
            public string MemoryContextId;
            public ulong Address;
            public uint Size;
            public ModuleServiceConstants.WriteMode WriteMode;
            public ModuleServiceConstants.ModuleMode ModuleMode;
            public bool VerifyModuleAndMemoryOverlaps;
        }

        /// <summary>
        /// Signature shared by the program, verify and read operations; the segment operation calls
        /// it with its own arguments.
        /// </summary>
        public delegate bool ModuleMemoryOperationDelegate(ModuleMemoryOperationArguments args, out IStatus status);

        /// <summary>
        /// Writes the module's data into the memory context over the given address range, using the
        /// chosen write mode.
        /// </summary>
        private static bool ProgramMemoryOperation(ModuleMemoryOperationArguments args, out IStatus status)
        {
            args.ModuleContext.WriteToMemory(args.MemoryContextId, args.Address, args.Size, args.WriteMode, out status);
            return status.IsOk();
        }

        /// <summary>
        /// Compares the module with device memory over the range. Any non-null error list, even an
        /// empty one, becomes an error status. Each error's fields are appended, with long values
        /// shown in hex. For example, address 0x1A2 and a value of 0x0F read " address=0x01a2
        /// value=0x0f" when the key matches the address field constant.
        /// </summary>
        private static bool VerifyMemoryOperation(ModuleMemoryOperationArguments args, out IStatus status)
        {
            IList<IDictionary<string, object>> verifyErrors = args.ModuleContext.VerifyMemory(args.MemoryContextId,
                                                                                               args.Address, args.Size,
                                                                                               out status);
            if (verifyErrors != null)
            {
                string verifyErrorReport = UppercaseFirst(args.OperationName) + "...Failed!";
                foreach (IDictionary<string, object> error in verifyErrors)
                {
                    foreach (KeyValuePair<string, object> kv in error)
                    {
                        if (kv.Value is long)
                        {
                            long value = (long) kv.Value;
                            string valueFormatter = "x2";
                            // The key is lowercased before the comparison. The matching address
                            // field gets four hex digits and every other long value gets two.
                            if (kv.Key.ToLower().Equals(ModuleServiceConstants.VerifyErrorLocationFields.Address))
                            {
                                valueFormatter = "x4";
                            }
                            verifyErrorReport += " " + kv.Key + "=0x" + value.ToString(valueFormatter);
                        }
                        else
                        {
                            verifyErrorReport += " " + kv.Key + "=" + kv.Value;
                        }
                    }
                }
                status = StatusUtil.CreateErrorStatus(verifyErrorReport);
            }
            return status.IsOk();
        }

        /// <summary>
        /// Reads device memory over the range into the module, which then holds the data in the
        /// format chosen by ModuleMode.
        /// </summary>
        private static bool ReadMemoryOperation(ModuleMemoryOperationArguments args, out IStatus status)
        {
            args.ModuleContext.ReadFromMemory(args.MemoryContextId, args.Address, args.Size, out status);
            return status.IsOk();
        }

        /// <summary>
        /// Reports whether any valid content entry of the file overlaps any memory segment. A null
        /// content list counts as overlapping. Each valid entry is tested against all segments, and
        /// the search stops at the first overlap.
        /// </summary>
        private static bool ModuleAndMemoryOverlaps(IEnumerable<IDictionary<string, object>> binaryContentInfo,
                                                    IEnumerator<IMemorySegment> memorySegments)
        {
            bool overlaps = false;

            if (binaryContentInfo == null)
            {
                overlaps = true; // Old target, doesn't support GetBinaryContentInfo
            }
            else
            {
                IEnumerator<IDictionary<string, object>> binContEnumerator = binaryContentInfo.GetEnumerator();

                while (!overlaps && binContEnumerator.MoveNext())
                {
                    IDictionary<string, object> binContent = binContEnumerator.Current;

                    if (ModuleServiceConstants.BinaryContentInfoProperties.IsValidBinaryContent(binContent, checkAddressSpaceName: true))
                    {
                        // AddressSpaceOffset and FileSegmentSize give the file range that is
                        // tested against each segment.
                        long address = (long) binContent[ModuleServiceConstants.BinaryContentInfoProperties.AddressSpaceOffset];
                        long size = (long) binContent[ModuleServiceConstants.BinaryContentInfoProperties.FileSegmentSize];

                        while (!overlaps && memorySegments.MoveNext())
                        {
                            var segment = memorySegments.Current;

                            // Currently we don't know what segment types we can expect from the .elf files we got from the compilers, so correct testing
                            // for mem segment types are currently ignored
                            overlaps = segment.OverlapsWith((ulong) address, (ulong) size, "unknown");
                        }
                        // Rewinds the segment enumerator so the next content entry is tested
                        // against all segments again; this relies on the enumerator supporting
                        // Reset.
                        memorySegments.Reset();
                    }
                }
            }

            return overlaps;
        }

        /// <summary>
        /// Reuses a module context already open for this file and mode. A new one is added, with
        /// programmingProps, only when none exists and the lookup itself succeeded.
        /// </summary>
        protected IModuleContext GetModuleContext(string filePath, ModuleServiceConstants.ModuleMode mode, out IStatus status)
        {
            IModuleContext moduleContext = moduleProxy.GetContext(filePath, mode, out status);
            if (moduleContext != null || !status.IsOk()) return moduleContext;

            return moduleProxy.Add(filePath, mode, out status, programmingProps);
        }

        /// <summary>
        /// Builds a text summary of the file's memory segments, one "Name: size" line each, with no
        /// trailing newline. Sizes below 1024 are shown in bytes and larger ones in whole KB by
        /// integer division. For example, 512 gives "512bytes" and 5000 gives "4KB". Failures are
        /// reported to the status service and leave the content empty or partial.
        /// </summary>
        public void GetBinaryContentDescription(out string content, string filePath)
        {
            content = string.Empty;
            IStatus status;
            ModuleMemoryOperationArguments args = new ModuleMemoryOperationArguments
                                                  {
                                                      ModuleContext = GetModuleContext(filePath, ModuleServiceConstants.ModuleMode.ReadAndDetectFormat, out status)
                                                  };

            if (status.IsOk() && args.ModuleContext != null)
            {
                var binaryContentInfo = args.ModuleContext.GetBinaryContentInfo(out status);
                // A null content list is treated as empty, so the summary is just empty text.
                foreach (var segment in binaryContentInfo ?? new List<IDictionary<string, object>>())
                {
                    if (ModuleServiceConstants.BinaryContentInfoProperties.IsValidBinaryContent(segment, checkAddressSpaceName: true))
                    {
                        string segmentName = segment[ModuleServiceConstants.BinaryContentInfoProperties.AddressSpaceName].ToString();
                        content += MemoryTypes.GetPresentationName(segmentName) + ": ";
                        long segmentSize = (long)segment[ModuleServiceConstants.BinaryContentInfoProperties.FileSegmentSize];
                        if (segmentSize < 1024)
                            content += segmentSize + "bytes";
                        else
                            content += segmentSize / 1024 + "KB";
                        content += Environment.NewLine;
                    }
                }
                // Only trailing line breaks are trimmed, so lines inside the summary keep their
                // separators.
                content = content.TrimEnd('\r', '\n');
            }

            if (!status.IsOk())
            {
                ATServiceProvider.StatusService.ReportStatus(status);
            }
        }


        /// <summary>
        /// Runs one file/memory operation. It logs the start at 5%, refreshes the device context,
        /// maps the memory type to an address space and segments, and opens the module. When asked,
        /// it checks that the file overlaps and fits device memory. It then resolves the memory
        /// context and executes a segment operation with the given delegate over the remaining
        /// progress. Finally it removes the module context and reports the outcome to the listener.
        /// </summary>
        private void ModuleMemoryOperation(string memoryType, string filePath, ITargetCmdListener listener, ModuleMemoryOperationDelegate moduleMemoryOperation,
                                          ModuleMemoryOperationArguments args, out IStatus status)
        {
            double progressPercentage = 0.0;

            if (listener != null)
            {
                char firstChar = char.ToUpper(args.OperationName[0]);
                string capitalizedStr = firstChar + args.OperationName.Substring(1);
                listener.WriteToLog(UppercaseFirst(capitalizedStr) + "...");
                progressPercentage += 5;
                listener.SetPercentage(Convert.ToInt32(progressPercentage));
            }

            // The context is fetched again by id so the operation works on the tool's current
            // state.
            DeviceContext = KnownTool.RefreshDeviceContext(DeviceContextId);

            if (DeviceContext != null)
            {
                string memoryAddressSpace = AddressSpaceMapper.GetValidAddressSpaceType(memoryType);
                string memorySegmentType = AddressSpaceMapper.GetValidMemorySegmentType(memoryType);

                // Merged segments of the requested address space and segment type. They serve both
                // the overlap and fit checks and the segment operation.
                var targetMemSegments = Device.GetAddressSpaceSegmentsMerged(memoryAddressSpace, memorySegmentType);

                // Stores the module context in this method's copy of the struct. The later segment
                // operation receives this copy.
                args.ModuleContext = GetModuleContext(filePath, args.ModuleMode, out status);

                if (status.IsOk())
                {
                    IList<IDictionary<string, object>> binContentInfo = args.ModuleContext.GetBinaryContentInfo(out status);
                    if (args.VerifyModuleAndMemoryOverlaps && status.IsOk())
                    {
                        // The overlap test comes first; the fit test runs only when the file maps
                        // to some device memory.
                        if (!ModuleAndMemoryOverlaps(binContentInfo, targetMemSegments.GetEnumerator()))
                        {
                            status = StatusUtil.CreateErrorStatus("File contents does not map to any valid device memory for " + args.OperationName);
                        }

                        if (status.IsOk() && (!ModuleFitsWithinMemory(memoryType, binContentInfo, targetMemSegments)))
                            status = StatusUtil.CreateErrorStatus("File contents does not fit within the device memory for " + args.OperationName);
                    }
                }

                if (status.IsOk())
                {
                    // The address space's Id is the name GetMemoryContextId searches for.
                    IAddressSpace memorySegment = Device.GetAddressSpace(memoryAddressSpace);
                    string targetMemName = memorySegment.Id;
                    args.MemoryContextId = GetMemoryContextId(DeviceContext, targetMemName);

                    if (!string.IsNullOrEmpty(args.MemoryContextId))
                    {
                        // The content info is fetched again here, so this step also runs when the
                        // earlier fetch was skipped because of a failed module open.
                        IList<IDictionary<string, object>> binaryContentInfo = args.ModuleContext.GetBinaryContentInfo(out status);

                        if (status.IsOk())
                        {

                            // The remaining share of the progress bar for the segment operation:
                            // 95 when the listener took 5% at the start, 100 without a listener.
                            double progressLeft = 100.0 - progressPercentage;
                            SegmentMemoryOperation.SegmentMemoryOperation segmentOperation = SegmentMemoryOperationCreator.CreateSegmentMemoryOperation(targetMemName, binaryContentInfo, targetMemSegments, moduleMemoryOperation, args, progressLeft, listener);

                            if (segmentOperation != null)
                            {
                                status = segmentOperation.Execute();
                            }
                            else
                            {
                                status = StatusUtil.CreateErrorStatus("Unable to get MemoryOperationExecutor details for " + args.OperationName);
                            }
                        }
                    }
                    else
                    {
                        status = StatusUtil.CreateErrorStatus("Unable to get memory context for " + args.OperationName + ": " + targetMemName);
                    }
                }
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Unable to get device context for " + args.OperationName + " using device context id: " + DeviceContextId);
            }

            // Remove the module context
            if (status.IsOk())
            {
                // On success a failed removal becomes the result. On failure the removal status is
                // only reported, so the original error is kept.
                moduleProxy.Remove(args.ModuleContext.GetContextId(), out status);
            }
            else if (args.ModuleContext != null)
            {
                IStatus removeStatus;
                moduleProxy.Remove(args.ModuleContext.GetContextId(), out removeStatus);
                if (!removeStatus.IsOk())
                {
                    ATServiceProvider.StatusService.ReportStatus(removeStatus);
                }
            }
            if (listener != null)
            {
                // The listener is closed here in every case, with OK, Cancelled or Failed chosen
                // from the final status.
                listener.SetPercentage(100);
                if (status.IsOk())
                {
                    listener.WriteToLog(OperationStatusOk);
                }
                else if (status.Response == StatusResponse.Cancel)
                {
                    // Programming operation did not fail but was cancelled by the user
                    listener.WriteToLog(OperationStatusCancelled);
                }
                else
                {
                    listener.WriteToLog(OperationStatusFailed);
                }
                listener.ReportAsDone(status, null);
            }
        }

        /// <summary>
        /// Erases the device. Mode 0 runs a chip erase without a programming session; other modes
        /// run ChipEraseDelegate inside a session. The mode travels as OperationIntData and is
        /// passed to the tool as the erase "Type".
        /// </summary>
        public IStatus Erase(string targetInterface, string deviceName, int mode = 0, ITargetCmdListener listener = null)
        {
            IStatus status = ValidateInterfaceAndDevice(targetInterface, deviceName);

            int eraseMode = mode;
            SessionDelegateData dataSet = new SessionDelegateData(eraseMode);

            if (status.IsOk())
            {
                if (mode == 0)
                {
                    status = ChipErase(targetInterface, deviceName, dataSet, listener);
                }
                else
                {
                    SetupSessionAndRunDelegate(targetInterface, deviceName, dataSet, out status, ChipEraseDelegate,
                                               listener);
                }
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog(UppercaseFirst(eraseMode.ToString(CultureInfo.InvariantCulture)) +
                                        "...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status;
        }

        /// <summary>
        /// Performs the mode-0 erase directly: it selects the device, creates a device object from
        /// prgProperties and calls the delegate. It skips StartSession, the voltage check and
        /// DeviceIdRead, and leaves IsInSession unchanged.
        /// </summary>
        private IStatus ChipErase(string targetInterface, string deviceName, ISessionDelegateData delegateData,
                                  ITargetCmdListener listener)
        {
            IStatus status;
            // Do the chip erase without using a session
            SetDevice(deviceName, out status);
            if (!status.IsOk())
                return status;
            DeviceContext = KnownTool.CreateDeviceObject(out status, deviceName, targetInterface, prgProperties);
            if (status.IsOk())
                ChipEraseDelegate(delegateData, out status, listener);
            return status;
        }

        /// <summary>
        /// Reads the security-bit property inside a session. The listener receives the raw property
        /// value through ReportAsDone.
        /// </summary>
        public IStatus GetSecurityBit(string targetInterface, string deviceName, ITargetCmdListener listener)
        {
            IStatus status = ValidateInterfaceAndDevice(targetInterface, deviceName);
            if (status.IsOk())
            {
                SessionDelegateData dataSet = new SessionDelegateData("Read SecurityBit");
                SetupSessionAndRunDelegate(targetInterface, deviceName, dataSet, out status, GetSecurityBitDelegate,
                                           listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog("Getting security bit...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status;
        }

        /// <summary>
        /// Fetches SECUREBIT_SET from the device context and passes it to the listener unchanged. A
        /// missing context or an exception becomes an error status.
        /// </summary>
        private bool GetSecurityBitDelegate(ISessionDelegateData delegateData, out IStatus status, ITargetCmdListener listener = null)
        {
            string operationName = delegateData.OperationName;
            object resultValue = null;

            if (delegateData is SessionDelegateData)
            {
                try
                {
                    if (DeviceContext != null)
                    {
                        resultValue = DeviceContext.getProperty(DeviceProperty.SECUREBIT_SET, out status);
                    }
                    else
                    {
                        status = StatusUtil.CreateErrorStatus("Device Context not set");
                    }
                }
                catch (Exception e)
                {
                    status = StatusUtil.CreateErrorStatus("Exception thrown: " + e.Message);
                }
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Invalid delegate parameter passed to DeviceInfoDelegate");
            }

            if (listener != null)
            {
                if (status.IsOk())
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...OK");
                }
                else if (status.Response == StatusResponse.Cancel)
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Cancelled");
                }
                else
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Failed!");
                }
                listener.ReportAsDone(status, resultValue);
            }

            return status.IsOk();
        }

        /// <summary>
        /// Checks inside a session that the security bit reads as set; failures are turned into
        /// statuses by VerifySecurityBitDelegate.
        /// </summary>
        public IStatus VerifySecurityBit(string targetInterface, string deviceName, ITargetCmdListener listener)
        {
            IStatus status = ValidateInterfaceAndDevice(targetInterface, deviceName);
            if (status.IsOk())
            {
                SessionDelegateData dataSet = new SessionDelegateData("Verify SecurityBit");
                SetupSessionAndRunDelegate(targetInterface, deviceName, dataSet, out status,
                                           VerifySecurityBitDelegate, listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog("Verifying security bit...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status;
        }

        /// <summary>
        /// Reads the same property as GetSecurityBitDelegate but judges it instead of passing it
        /// on. The listener receives null as the result.
        /// </summary>
        private bool VerifySecurityBitDelegate(ISessionDelegateData delegateData, out IStatus status, ITargetCmdListener listener = null)
        {
            string operationName = delegateData.OperationName;
            object resultValue = null;

            if (delegateData is SessionDelegateData)
            {
                try
                {
                    if (DeviceContext != null)
                    {
                        resultValue = DeviceContext.getProperty(DeviceProperty.SECUREBIT_SET, out status);
                    }
                    else
                    {
                        status = StatusUtil.CreateErrorStatus("Device context not set");
                    }
                }
                catch (Exception e)
                {
                    status = StatusUtil.CreateErrorStatus("Exception thrown: " + e.Message);
                }
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Invalid delegate parameter passed to DeviceInfoDelegate");
            }

            // When no value came back (missing context or exception), the status from that step
            // stands unchanged.
            if (resultValue != null)
            {
                if(status.IsOk())
                {
                    Type valueType = resultValue.GetType();
                    // The security bit counts as verified only when the property comes back as
                    // the string "True". "False" and non-string values fail.
                    if (valueType.Name == "String" && resultValue.ToString() == "False")
                        status = StatusUtil.CreateErrorStatus("Security bit not set");
                    else if (valueType.Name != "String")
                        status = StatusUtil.CreateErrorStatus("Verify Security bit failed");
                }
                else
                {
                    // A value that came with a non-OK status is reported as a generic verify
                    // failure instead of the read error.
                    status = StatusUtil.CreateErrorStatus("Verify Security bit failed");
                }
            }

            if (listener != null)
            {
                if (status.IsOk())
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...OK");
                }
                else if (status.Response == StatusResponse.Cancel)
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Cancelled");
                }
                else
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Failed!");
                }
                listener.ReportAsDone(status, null);
            }

            return status.IsOk();
        }

        /// <summary>
        /// The erase mode in OperationIntData picks the log text and is sent to the tool as the
        /// "Type" parameter. Modes outside 0–10 log no description but are still sent. Progress
        /// jumps to 30% before the erase and to 100% after.
        /// </summary>
        private bool ChipEraseDelegate(ISessionDelegateData ignored, out IStatus status, ITargetCmdListener listener)
        {
            if (listener != null)
            {
                switch (ignored.OperationIntData)
                {
                    case 0:
                        listener.WriteToLog("Erasing device... ");
                        break;
                    case 1:
                        listener.WriteToLog("Erasing Flash... ");
                        break;
                    case 2:
                        listener.WriteToLog("Erasing Application section... ");
                        break;
                    case 3:
                        listener.WriteToLog("Erasing Boot section... ");
                        break;
                    case 4:
                        listener.WriteToLog("Erasing EEPROM... ");
                        break;
                    case 5:
                        listener.WriteToLog("Erasing Application page... ");
                        break;
                    case 6:
                        listener.WriteToLog("Erasing EEPROM page... ");
                        break;
                    case 7:
                        listener.WriteToLog("Erasing Boot page... ");
                        break;
                    case 8:
                        listener.WriteToLog("Erasing User Signatures... ");
                        break;
                    case 9:
                        listener.WriteToLog("Erasing User Page... ");
                        break;
                    case 10:
                        listener.WriteToLog("Erasing User Signatures... ");
                        break;
                }
                listener.SetPercentage(30);
            }


            if (DeviceContext != null)
            {
                // A single-entry parameter set; the tool interprets the Type number.
                Dictionary<string, int> paramDictionary = new Dictionary<string, int>() { { "Type", ignored.OperationIntData } };
                DeviceContext.Erase(paramDictionary, out status);
                if (!status.IsOk())
                {
                    // A failed erase keeps its status but swaps in a short user message.
                    status.UserMessage = "Erasing device failed";
                }
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Device context not set");
            }

            if(listener != null)
            {
                listener.SetPercentage(100);
                listener.WriteToLog(status.IsOk() ? OperationStatusOk : OperationStatusFailed);
            }

            if (listener != null)
            {
                listener.ReportAsDone(status, null);
            }

            return status.IsOk();
        }

        /// <summary>
        /// Sets the security bit inside a session. The payload carries only the integer 0 and no
        /// name.
        /// </summary>
        public IStatus SetSecurityBit(string targetInterface, string device, ITargetCmdListener listener = null)
        {
            IStatus status = ValidateInterfaceAndDevice(targetInterface, device);
            SessionDelegateData dataSet = new SessionDelegateData(0);

            if (status.IsOk())
            {
                SetupSessionAndRunDelegate(targetInterface, device, dataSet, out status, SetSecurityBitDelegate,
                                           listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog("Setting security bit...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status;
        }

        /// <summary>
        /// Asks the device context for the special security-bit operation, with progress at 30%
        /// before and 100% after.
        /// </summary>
        private bool SetSecurityBitDelegate(ISessionDelegateData ignored, out IStatus status, ITargetCmdListener listener)
        {
            if (listener != null)
            {
                listener.WriteToLog("Writing Security bit...");
                listener.SetPercentage(30);
            }


            if (DeviceContext != null)
            {
                DeviceContext.SpecialOperation(DeviceSpecialOperation.Set_SecurityBit, out status);

                if (!status.IsOk())
                {
                    status.UserMessage = "Programming Security bit failed";
                }
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Device context not set");
            }

            if (listener != null)
            {
                listener.SetPercentage(100);
                listener.WriteToLog(status.IsOk() ? OperationStatusOk : OperationStatusFailed);
            }

            if (listener != null)
            {
                listener.ReportAsDone(status, null);
            }

            return status.IsOk();
        }

        /// <summary>
        /// Programs a file into one memory type inside a session. The operation name becomes
        /// "programming " plus the memory's presentation name, or "programming memory" when the
        /// type is unknown, in which case the status is an error and nothing runs. Overlap and fit
        /// checks are always on for programming.
        /// </summary>
        public bool Program(string memoryType, string targetInterface, string deviceName, string filePath, bool erasedBeforeProgramming
                            , bool verifyAfterProgram, ITargetCmdListener listener, out IStatus status)
        {
            ModuleMemoryOperationArguments args = new ModuleMemoryOperationArguments { OperationName = "programming " };
            
            // Handle memory name
            string memoryPresentationName = GetMemoryPresentationName(memoryType, out status);
            if (status.IsOk())
            {
                args.OperationName += memoryPresentationName;
            }
            else
            {
                args.OperationName += "memory";
            }

            if (status.IsOk())
            {
                status = ValidateInterfaceAndDevice(targetInterface, deviceName);
            }

            if (status.IsOk())
            {
                args.VerifyModuleAndMemoryOverlaps = true;
                args.ModuleMode = ModuleServiceConstants.ModuleMode.ReadAndDetectFormat;

                // The write mode combines two flags. Erased plus verify gives
                // NoEraseThenWriteAndCompare, and neither gives WriteOnly.
                if (erasedBeforeProgramming)
                    args.WriteMode = verifyAfterProgram
                                         ? ModuleServiceConstants.WriteMode.NoEraseThenWriteAndCompare
                                         : ModuleServiceConstants.WriteMode.NoEraseThenWrite;
                else
                    args.WriteMode = verifyAfterProgram
                                         ? ModuleServiceConstants.WriteMode.WriteAndVerify
                                         : ModuleServiceConstants.WriteMode.WriteOnly;

                // The payload carries the capitalized name, the program delegate, a copy of the
                // arguments, the memory type and the file path, for ModuleSessionDelegate to
                // unpack.
                ModelMemoryOperationSessionDelegateData dataSet =
                    new ModelMemoryOperationSessionDelegateData(UppercaseFirst(args.OperationName),
                                                                ProgramMemoryOperation, args, memoryType, filePath);
                SetupSessionAndRunDelegate(targetInterface, deviceName, dataSet, out status, ModuleSessionDelegate,
                                           listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog(UppercaseFirst(args.OperationName) + "...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status.IsOk();
        }

        /// <summary>
        /// Writes a single OSCCAL byte to the given address space and address inside a session. The
        /// value travels as OperationIntData and must fit 0–255, because Convert.ToByte throws
        /// OverflowException otherwise.
        /// </summary>
        public bool WriteOsccalValue(string addressSpaceName, string selectedInterface, string selectedDevice, uint address, int value,
                                     ITargetCmdListener listener, out IStatus status)
        {
            string operationName = "Writting OSCCAL value to ";

            // Handle memory name
            string memoryPresentationName = GetMemoryPresentationName(addressSpaceName, out status);
            if (status.IsOk())
            {
                operationName += memoryPresentationName;
            }
            else
            {
                operationName += "memory";
            }

            if (status.IsOk())
            {
                status = ValidateInterfaceAndDevice(selectedInterface, selectedDevice);
            }

            if (status.IsOk())
            {
                SessionDelegateMemoryData dataSet = new SessionDelegateMemoryData(UppercaseFirst(operationName),
                                                                                  addressSpaceName, address, value);
                SetupSessionAndRunDelegate(selectedInterface, selectedDevice, dataSet, out status, WriteMemorySessionDelegate,
                                           listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status.IsOk();
        }

        /// <summary>
        /// Reads one byte at the address inside a session and compares it with the expected OSCCAL
        /// value, using the same name building and validation as the write.
        /// </summary>
        public bool VerifyOsccalValue(string addressSpaceName, string selectedInterface, string selectedDevice, uint address, int value,
                                     ITargetCmdListener listener, out IStatus status)
        {
            string operationName = "Verifying OSCCAL value in ";
            // Handle memory name
            string memoryPresentationName = GetMemoryPresentationName(addressSpaceName, out status);
            if (status.IsOk())
            {
                operationName += memoryPresentationName;
            }
            else
            {
                operationName += "memory";
            }

            if (status.IsOk())
            {
                status = ValidateInterfaceAndDevice(selectedInterface, selectedDevice);
            }

            if (status.IsOk())
            {
                SessionDelegateMemoryData dataSet = new SessionDelegateMemoryData(UppercaseFirst(operationName), addressSpaceName, address, value);
                SetupSessionAndRunDelegate(selectedInterface, selectedDevice, dataSet, out status, VerifyMemorySessionDelegate, listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status.IsOk();
        }

        /// <summary>
        /// Unpacks the memory payload and writes the byte. The listener receives the address as the
        /// result.
        /// </summary>
        private bool WriteMemorySessionDelegate(ISessionDelegateData delegateData, out IStatus status, ITargetCmdListener listener = null)
        {
            string operationName = delegateData.OperationName;
            uint address = 0;

            if (delegateData is SessionDelegateMemoryData)
            {
                if (listener != null)
                {
                    listener.WriteToLog("Starting operation " + operationName + System.Environment.NewLine);
                }

                SessionDelegateMemoryData memoryData = (delegateData as SessionDelegateMemoryData);
                address = memoryData.Address;
                status = WriteMemory(memoryData.MemoryType, memoryData.Address, memoryData.OperationIntData);
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Invalid delegate parameter passed to WriteMemoryDelegate");
            }

            if (listener != null)
            {
                if (status.IsOk())
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...OK");
                }
                else
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Failed!");
                }
                listener.ReportAsDone(status, address);
            }

            return status.IsOk();
        }

        /// <summary>
        /// Writes one byte through the memory service. An empty error list returns the call's
        /// status; otherwise an info status names the hex address. An unresolved memory context
        /// yields the "no device context" error.
        /// </summary>
        private IStatus WriteMemory(string addressSpaceName, uint address, int value)
        {
            TCF.Services.IDeviceContext deviceContext = DeviceContext;
            string memoryContextId = GetMemoryContextId(deviceContext, addressSpaceName);
            byte[] buffer = new byte[1];
            buffer[0] = Convert.ToByte(value);

            if (!string.IsNullOrEmpty(memoryContextId))
            {
                IStatus currentStatus;
                var result = Memory.SetMemory(memoryContextId, address, 1, 1, 0, buffer, out currentStatus);
                return result.Count == 0 ? currentStatus : StatusUtil.CreateInfoStatus("WriteMemory() failed to write at " + String.Format("{0:x}", address));
            }

            return StatusUtil.CreateErrorStatus("no device context");
        }

        /// <summary>
        /// Unpacks the memory payload and verifies the byte. As with the write, the listener
        /// receives the address as the result.
        /// </summary>
        private bool VerifyMemorySessionDelegate(ISessionDelegateData delegateData, out IStatus status, ITargetCmdListener listener = null)
        {
            string operationName = delegateData.OperationName;
            uint address = 0;

            if (delegateData is SessionDelegateMemoryData)
            {
                if (listener != null)
                {
                    listener.WriteToLog("Starting operation " + operationName + System.Environment.NewLine);
                }

                SessionDelegateMemoryData memoryData = (delegateData as SessionDelegateMemoryData);
                address = memoryData.Address;
                status = VerifyMemory(memoryData.MemoryType, memoryData.Address, memoryData.OperationIntData);
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Invalid delegate parameter passed to VerifyMemoryDelegate");
            }

            if (listener != null)
            {
                if (status.IsOk())
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...OK");
                }
                else
                {
                    listener.WriteToLog(UppercaseFirst(operationName) + "...Failed!");
                }
                listener.ReportAsDone(status, address);
            }

            return status.IsOk();
        }

        /// <summary>
        /// Reads one byte and compares it with the expected value. A memory error gives a warning,
        /// and a null read or a mismatch gives a warning naming the location, which replaces any
        /// earlier one.
        /// </summary>
        private IStatus VerifyMemory(string addressSpaceName, uint address, int value)
        {
            TCF.Services.IDeviceContext deviceContext = DeviceContext;
            string memoryContextId = GetMemoryContextId(deviceContext, addressSpaceName);
            byte expectedValue = Convert.ToByte(value);

            if (!string.IsNullOrEmpty(memoryContextId))
            {
                IStatus currentStatus;
                MemoryError[] memoryErrors;
                byte[] memData = Memory.GetMemory(memoryContextId, address, 1, 1, 0, out memoryErrors, out currentStatus);

                if (memoryErrors != null && memoryErrors.Any())
                    currentStatus = StatusUtil.CreateWarningStatus(
                        string.Format("Memory read failed at offset 0x{0:X}.", address));
                if (memData == null || expectedValue != memData[0])
                    currentStatus = StatusUtil.CreateWarningStatus(
                        string.Format("Verifying Osccal value in location {0} is failed", address));
                return currentStatus;
            }

            return StatusUtil.CreateErrorStatus("no device context");
        }

        /// <summary>
        /// Base payload for session delegates. The string constructor leaves OperationIntData at 0
        /// and the integer constructor leaves OperationName null; the protected constructor sets
        /// both.
        /// </summary>
        protected class SessionDelegateData : ISessionDelegateData
        {
            public SessionDelegateData(string operationName)
            {
                OperationName = operationName;
            }

            public SessionDelegateData(int operationintdata)
            {
                OperationIntData = operationintdata;
            }
            protected SessionDelegateData(string operationName, int operationintdata)
            {
                OperationName = operationName;
                OperationIntData = operationintdata;
            }

            public string OperationName { get; private set; }
            public int OperationIntData { get; private set; }
        }

        /// <summary>
        /// Payload for register operations. The delegates read and update the TargetRegister
        /// objects in this list in place.
        /// </summary>
        protected class SessionDelegateRegisterData : SessionDelegateData
        {
            public SessionDelegateRegisterData(string operationName, IList<TargetRegister> registers)
                : base(operationName)
            {
                Registers = registers;
            }

            public IList<TargetRegister> Registers { get; private set; }
        }
       
        /// <summary>
        /// Payload for single-byte memory operations. The byte value is stored as OperationIntData
        /// through the protected base constructor.
        /// </summary>
        protected class SessionDelegateMemoryData : SessionDelegateData
        {
            public SessionDelegateMemoryData(string operationName, string memoryType, uint address, int value)
                : base(operationName, value)
            {
                MemoryType = memoryType;
                Address = address;
            }
            public string MemoryType { get; private set; }
            public uint Address { get; private set; }
        }

        /// <summary>
        /// Payload for file/memory operations. It holds the delegate to run per segment, a copy of
        /// the arguments, and the memory type and file path for ModuleMemoryOperation.
        /// </summary>
        protected class ModelMemoryOperationSessionDelegateData : SessionDelegateData
        {
            public ModelMemoryOperationSessionDelegateData(string operationName, ModuleMemoryOperationDelegate operationDelegate, ModuleMemoryOperationArguments args, string memoryType, string filePath)
                : base(operationName)
            {
                Delegate = operationDelegate;
                Args = args;
                MemoryType = memoryType;
                FilePath = filePath;
            }

            public ModuleMemoryOperationArguments Args { get; private set; }
            public ModuleMemoryOperationDelegate Delegate { get; private set; }

            public string MemoryType { get; private set; }

            public string FilePath { get; private set; }
        }

        /// <summary>
        /// Common view of every payload; delegates test for the concrete type before using the
        /// extra fields.
        /// </summary>
        protected interface ISessionDelegateData
        {
            string OperationName { get; }
            int OperationIntData { get; }
        }

        /// <summary>
        /// Signature for the work run inside a session. Implementations set status and usually
        /// close the listener themselves.
        /// </summary>
        protected delegate bool SessionMethod(ISessionDelegateData data, out IStatus status, ITargetCmdListener listener = null);

        /// <summary>
        /// Public verify that always checks the file overlaps device memory before comparing.
        /// </summary>
        public bool Verify(string memoryType, string targetInterface, string deviceName, string filePath,
                           ITargetCmdListener listener, out IStatus status)
        {
            return Verify(memoryType, targetInterface, deviceName, filePath, true, listener, out status);
        }

        /// <summary>
        /// Overload that lets internal callers skip the overlap and fit checks through
        /// testModuleContents. It otherwise mirrors Program, with the verify delegate.
        /// </summary>
        internal bool Verify(string memoryType, string targetInterface, string deviceName, string filePath,
                           bool testModuleContents, ITargetCmdListener listener, out IStatus status)
        {
            ModuleMemoryOperationArguments args = new ModuleMemoryOperationArguments { OperationName = "verifying " };

            // Handle memory name
            string memoryPresentationName = GetMemoryPresentationName(memoryType, out status);
            if (status.IsOk())
            {
                args.OperationName += memoryPresentationName;
            }
            else
            {
                args.OperationName += "memory";
            }

            if (status.IsOk())
            {
                status = ValidateInterfaceAndDevice(targetInterface, deviceName);
            }

            if (status.IsOk())
            {
                args.VerifyModuleAndMemoryOverlaps = testModuleContents;
                args.ModuleMode = ModuleServiceConstants.ModuleMode.ReadAndDetectFormat;

                ModelMemoryOperationSessionDelegateData dataSet =
                    new ModelMemoryOperationSessionDelegateData(UppercaseFirst(args.OperationName),
                                                                VerifyMemoryOperation, args, memoryType, filePath);
                SetupSessionAndRunDelegate(targetInterface, deviceName, dataSet, out status, ModuleSessionDelegate,
                                           listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog(UppercaseFirst(args.OperationName) + "...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status.IsOk();
        }

        /// <summary>
        /// Reads a memory type into a file inside a session, with the overlap and fit checks off.
        /// </summary>
        public bool Read(string memoryType, string targetInterface, string deviceName, string filePath,
                         ITargetCmdListener listener, out IStatus status)
        {
            ModuleMemoryOperationArguments args = new ModuleMemoryOperationArguments { OperationName = "reading " };

            // Handle memory name
            string memoryPresentationName = GetMemoryPresentationName(memoryType, out status);
            if (status.IsOk())
            {
                args.OperationName += memoryPresentationName;
            }
            else
            {
                args.OperationName += "memory";
            }

            if (status.IsOk())
            {
                status = ValidateInterfaceAndDevice(targetInterface, deviceName);
            }

            if (status.IsOk())
            {
                args.VerifyModuleAndMemoryOverlaps = false;
                args.ModuleMode = ModuleServiceConstants.ModuleMode.WriteToHex;
                // The output format follows the extension, compared case-sensitively. "out.bin"
                // and "out.dat" are written as binary, while "out.BIN" or "out.hex" are written as
                // hex.
                if(Path.GetExtension(filePath) == ".bin" || Path.GetExtension(filePath) == ".dat")
                    args.ModuleMode = ModuleServiceConstants.ModuleMode.WriteToBin;
                ModelMemoryOperationSessionDelegateData dataSet =
                    new ModelMemoryOperationSessionDelegateData(UppercaseFirst(args.OperationName), ReadMemoryOperation,
                                                                args, memoryType, filePath);
                SetupSessionAndRunDelegate(targetInterface, deviceName, dataSet, out status, ModuleSessionDelegate,
                                           listener);
            }
            else
            {
                if (listener != null)
                {
                    listener.WriteToLog(UppercaseFirst(args.OperationName) + "...Failed!");
                    listener.SetPercentage(100);
                    listener.ReportAsDone(status, null);
                }
            }

            return status.IsOk();
        }

        /// <summary>
        /// Unpacks the file/memory payload and runs ModuleMemoryOperation; any other payload type
        /// produces an error status.
        /// </summary>
        private bool ModuleSessionDelegate(ISessionDelegateData delegateData, out IStatus status, ITargetCmdListener listener = null)
        {
            if (delegateData is ModelMemoryOperationSessionDelegateData)
            {
                ModelMemoryOperationSessionDelegateData modDelegateData =
                    (delegateData as ModelMemoryOperationSessionDelegateData);
                ModuleMemoryOperation(modDelegateData.MemoryType, modDelegateData.FilePath, listener,
                                      modDelegateData.Delegate, modDelegateData.Args, out status);
            }
            else
            {
                status = StatusUtil.CreateErrorStatus("Invalid delegate parameter passed to DeviceInfoDelegate");
            }

            return status.IsOk();
        }

        /// <summary>
        /// Ends the device context's session. IsInSession is cleared even when EndSession fails. A
        /// null context gives an internal error and leaves IsInSession as it was.
        /// </summary>
        private void EndProgrammingSession(out IStatus status)
        {
            status = KnownTool.OkStatus;
            if (DeviceContext == null)
            {
                status = StatusUtil.CreateErrorStatus("Internal error: null sent as device context when trying to tear down programming session.");
            }
            else
            {
                bool sessionEnded = DeviceContext.EndSession();
                IsInSession = false;
                if (!sessionEnded)
                {
                    status = StatusUtil.CreateErrorStatus("Error occured when trying to end programming session, see output/log for details.");
                }
            }
        }

        /// <summary>
        /// Capitalizes only the first character, for example "reading flash" becomes "Reading
        /// flash". A null or empty string returns empty.
        /// </summary>
        private static string UppercaseFirst(string s)
        {
            // Check for empty string.
            if (string.IsNullOrEmpty(s))
            {
                return String.Empty;
            }
            // Return char and concat substring.
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Checks that the file's data fits inside device memory. A null content list passes. A raw
        /// "Binary" file is tested by its address-space offset, and a single hex entry with an
        /// empty address-space name by its file offset; both are tested only when there is exactly
        /// one merged segment and pass otherwise. In every other case, each valid entry for this
        /// memory type must lie wholly inside some segment, entries of other types are ignored, and
        /// no matching entries passes.
        /// </summary>
        private static bool ModuleFitsWithinMemory(string memoryType, IList<IDictionary<string, object>> binaryContentInfo,
                                                   IList<IMemorySegment> memorySegments)
        {
            if (binaryContentInfo == null)
                return true;

            if ((string)binaryContentInfo[0][ModuleServiceConstants.BinaryContentInfoProperties.FileSegmentName] == "Binary")
            {
                long offset = (long)binaryContentInfo[0][ModuleServiceConstants.BinaryContentInfoProperties.AddressSpaceOffset];
                long size = (long)binaryContentInfo[0][ModuleServiceConstants.BinaryContentInfoProperties.FileSegmentSize];
                // With more or fewer than one segment the binary case is not tested and counts as
                // fitting.
                return memorySegments.Count != 1 || memorySegments[0].Contains((ulong) offset, (ulong) size, "unknown");
            }
            else if (MatchesHexFileContent(binaryContentInfo))
            {
                long offset = (long)binaryContentInfo[0][ModuleServiceConstants.BinaryContentInfoProperties.FileSegmentOffset];
                long size = (long)binaryContentInfo[0][ModuleServiceConstants.BinaryContentInfoProperties.FileSegmentSize];
                return memorySegments.Count != 1 || memorySegments[0].Contains((ulong) offset, (ulong) size, "unknown");
            }
            else
            {
                // All over an empty sequence is true, so a file with no entries for this memory
                // type is accepted by this check.
                return binaryContentInfo
                    .Where(
                        binaryContent =>
                        ModuleServiceConstants.BinaryContentInfoProperties.IsValidBinaryContent(binaryContent, checkAddressSpaceName: true) &&
                        binaryContent[ModuleServiceConstants.BinaryContentInfoProperties.AddressSpaceName].ToString() ==
                        memoryType)
                    .Select(binaryContent => new
                                             {
                                                 binaryContent,
                                                 address =
                                              (long)
                                              binaryContent[ModuleServiceConstants.BinaryContentInfoProperties.AddressSpaceOffset
                                                  ]
                                             })
                    .Select(a => new
                                 {
                                     binaryContent = a, size =
                    (long)a.binaryContent[ModuleServiceConstants.BinaryContentInfoProperties.FileSegmentSize]
                                 })
                    .Select(a => memorySegments.Any(segment => segment.Contains((ulong) a.binaryContent.address,(ulong) a.size, "unknown")))
                    .All(fitsWithinSegment => fitsWithinSegment);
            }
        }

        /// <summary>
        /// Looks up the display name of a memory type. The lookup's "unknown" result becomes an
        /// error status, but the name is still returned so callers can build their log text.
        /// </summary>
        private static string GetMemoryPresentationName(string memoryType, out IStatus status)
        {
            status = KnownTool.OkStatus;
            string memoryPresentationName = MemoryTypes.GetPresentationName(memoryType);
            if(memoryPresentationName.Equals("unknown"))
            {
                status = StatusUtil.CreateErrorStatus("Unknown memory type: " + memoryType);
            }
            return memoryPresentationName;
        }

        /// <summary>
        /// True only for exactly one valid entry whose address-space name is empty, which
        /// ModuleFitsWithinMemory then checks by its file offset.
        /// </summary>
        private static bool MatchesHexFileContent(IList<IDictionary<string, object>> binaryContentInfo)
        {
            return binaryContentInfo != null && binaryContentInfo.Count == 1 &&
                    ModuleServiceConstants.BinaryContentInfoProperties.IsValidBinaryContent(
                        binaryContentInfo[0], checkAddressSpaceName: true) &&
                    binaryContentInfo[0][ModuleServiceConstants.BinaryContentInfoProperties.AddressSpaceName]
                        .ToString()
                        .Length == 0;
        }

        /// <summary>
        /// Reads one value from the "osccal" memory in its own session, started directly on a new
        /// device object. It does not go through SetupSessionAndRunDelegate and does not change
        /// IsInSession. Failed validation returns 0 without reporting; later failures are reported
        /// and also return 0. The session is ended only on the successful read path.
        /// </summary>
        public ushort GetOscCal(string targetInterface, string device, ushort address, out IStatus status)
        {
            ushort osccalValue = 0;
            status = ValidateInterfaceAndDevice(targetInterface, device);

            if (!status.IsOk())
                return 0;

            DeviceContext = KnownTool.CreateDeviceObject(out status, device, targetInterface, prgProperties);

            if (status.IsOk())
            {
                DeviceContext.StartSession(TCF.Services.SessionType.ProgrammingSession, DeviceContextId, out status);
                // As in SetupProgrammingSession, the signatures are captured before the session
                // status is checked.
                DeviceSignatures = DeviceContext.GetDeviceSignatures();
                if (status.IsOk())
                {
                    DeviceContext = KnownTool.RefreshDeviceContext(DeviceContextId);

                    MemoryErrorRange[] readWriteErrors;
                    string memoryContextId = GetMemoryContextId(DeviceContext, "osccal");
                    var Values = GetMemory(memoryContextId, address,
                                                                        1,
                                                                        1,
                                                                        1,
                                                                        out readWriteErrors);
                    osccalValue = Values[0];
                    DeviceContext.EndSession();
                }
            }
            if (!status.IsOk())
            {
                ATServiceProvider.StatusService.ReportStatus(status);
            }
            return osccalValue;
        }

        /// <summary>
        /// Measures the target voltage after creating a device object, without starting a session.
        /// It returns -1 when validation fails, 0 when creating the device object fails, and the
        /// measured value otherwise.
        /// </summary>
        public double GetTargetVtg(string targetInterface, string device, out IStatus status)
        {
            double targetVoltage = 0;
            status = ValidateInterfaceAndDevice(targetInterface, device);

            if (!status.IsOk())
                return -1;

            DeviceContext = KnownTool.CreateDeviceObject(out status, device, targetInterface, prgProperties);
            if (status.IsOk())
            {
                targetVoltage = KnownTool.ToolContext.GetTargetVoltage(out status);
            }

            if (!status.IsOk())
            {
                ATServiceProvider.StatusService.ReportStatus(status);
            }

            return targetVoltage;
        }

        /// <summary>
        /// True from a successful session start until EndProgrammingSession.
        /// SetupSessionAndRunDelegate uses it to reuse an open session, and SetDebugWireFuse uses
        /// it to refuse a change.
        /// </summary>
        private bool IsInSession;

        /// <summary>
        /// Set when the user accepts an out-of-range voltage; cleared by ResetVoltageWarnings when
        /// a reading is in range or unavailable.
        /// </summary>
        private bool ignoreVtgWarnings;

        // Toggle the target power supplied by the tool in lieu of exiting/entering programming.
        private bool CyclePower()
        {
            // Works only when the tool reports that it can set the target voltage. It sets the
            // voltage to 0, waits 2 s, sets 5, and waits 2 s. Each step goes through
            // SetToolProperties for ISP and the current device, which rebuilds prgProperties and
            // the device object. Any failure, or a tool without that ability, returns false so the
            // caller shows manual power-cycle instructions.
            IStatus createToolContextStatus;
            KnownTool.CreateToolContextOnConnection(out createToolContextStatus);
            if (KnownTool.ToolContext == null)
                return false;

            var p = KnownTool.ToolContext.GetProperties();

            if (p.ContainsKey(ToolConstants.TOOL_PROP_MEDBG_CAN_SET_TARGET_VOLTAGE))
            {
                // The first step cuts the target supply, and the pause gives the target time to
                // lose power before it is restored.
                p.Add(ToolConstants.TOOL_PROP_MEDBG_TARGET_VOLTAGE, 0);
                IStatus setStatus;
                SetToolProperties(ToolDeviceInterfaceName.Isp, Device.Name, p, out setStatus);
                if (!setStatus.IsOk())
                    return false;
                Thread.Sleep(2000);
                p[ToolConstants.TOOL_PROP_MEDBG_TARGET_VOLTAGE] = 5;
                SetToolProperties(ToolDeviceInterfaceName.Isp, Device.Name, p, out setStatus);
                if (!setStatus.IsOk())
                    return false;
                Thread.Sleep(2000);
            }
            else
            {
                return false; // Handle it in the UI.
            }
            return true;
        }

        /// <summary>
        /// Asks the user, programs DWEN, then power-cycles the target, or explains how to do it by
        /// hand. It returns false only when the user declines or the fuse change fails; manual
        /// power cycling still returns true.
        /// </summary>
        public bool PromptAndEnableDebugWire()
        {
            var message = Resources.SetDebugWIREPrompt;

            var result = ATServiceProvider.DialogService.ShowDialog(null,
                                                                       message,
                                                                       Resources.LaunchFailed,
                                                                       DialogButtonSet.YesNo,
                                                                       DialogIcon.Warning);
            if (result != DialogButton.Yes)
                return false;

            IStatus status;

            // True requests the enabled state, which SetDebugWireFuse writes by clearing the DWEN
            // bit.
            SetDebugWireFuse(out status, true);

            if (status.IsOk())
            {
                if (!CyclePower())
                {
                    // The help text depends on the tool, because the manual power-cycle steps are
                    // shown only when automatic cycling failed.
                    var text = KnownTool.ToolName == ToolName.AvrDragon
                                   ? Resources.SetDebugWIREDragonHelp
                                   : Resources.SetDebugWIREHelp;
                    ATServiceProvider.DialogService.ShowDialog(null,
                                                               text,
                                                               Resources.CyclePower,
                                                               null,
                                                               DialogIcon.Configure);
                }
            }
            else
            {
                message = status.Message;
                // Keeps only the text after the peer marker, which is 19 characters long. For
                // example, "X,Message from peer: busy" is shown as " busy".
                int i = message.IndexOf(@",Message from peer:");
                if (i != -1)
                    message = message.Substring(i + 19);
                ATServiceProvider.DialogService.ShowDialog(null,
                    "Failed to enable DW : " + message,
                    Resources.LaunchFailed,
                    DialogButtonSet.Abort,
                    DialogIcon.Error);
                return false;
            }
            return true; 
           
        }

        /// <summary>
        /// Wraps the first register found in the "Lockbits" groups, labelled with its group's
        /// address-space name. It returns null when no such register exists.
        /// </summary>
        public TargetRegister GetLockBitsRegister()
        {
            IList<IRegisterGroup> lockbitGroups = Device.GetRegister("Lockbits");
            TargetRegister udataReg =
                lockbitGroups.SelectMany(
                    lockbitGroup => lockbitGroup.Registers, (lockbitGroup, lockbitReg) =>
                    new TargetRegister(lockbitReg, lockbitGroup.AddressSpace.Name)).FirstOrDefault();
            return udataReg;
        }

        /// <summary>
        /// Programs or clears the DWEN fuse through ISP in a dedicated session. It scans the fuse
        /// registers for DWEN, CKDIV8 and RSTDISBL and opens a session with the ISP clock set to
        /// 8000. After checking the signature, it reads the lock bits and fuses and warns about
        /// programmed lock bits or CKDIV8. It refuses when RSTDISBL is programmed; otherwise it
        /// writes DWEN and reads it back. At the end it closes the session and restores the
        /// original ISP clock.
        /// </summary>
        public void SetDebugWireFuse(out IStatus result, bool setDw)
        {
            if (IsInSession)
            {
                // The change needs its own ISP session, so it cannot run while another session is
                // open.
                result = StatusUtil.CreateErrorStatus("Cannot change DWEN in session.");
                return;
            }

            var device = Device;

            if (device == null)
            {
                result = StatusUtil.CreateErrorStatus("No device is selected.");
                return;
            }

            // Get the DWEN bit.
            IRegister dwe = null, ckdivReg = null;
            TargetRegister dwenReg;
            IBitfield bfDwen = null, bfCkdiv = null;
            string addressSpace = string.Empty;
            IRegister rstdivReg = null;
            IBitfield bfDis = null;
            var fuses = device.GetFuses();
            // Later matches overwrite earlier ones, so if a bitfield name appears more than once,
            // its last occurrence is used.
            foreach (var x in fuses)
            {
                foreach (var r in x.Registers)
                {
                    foreach (var bf in r.Bitfields)
                    {
                        if (bf.Name == "DWEN")
                        {
                            bfDwen = bf;
                            dwe = r;
                            // This address space, taken from the DWEN fuse group, is also used for
                            // the CKDIV8 and RSTDISBL registers built below.
                            addressSpace = x.AddressSpace != null ? x.AddressSpace.Name : string.Empty;
                        }
                        if (bf.Name == "CKDIV8")
                        {
                            bfCkdiv = bf;
                            ckdivReg = r;
                        }
                        if (bf.Name == "RSTDISBL")
                        {
                            bfDis = bf;
                            rstdivReg = r;
                        }
                    }
                }
            }

            // Only a missing DWEN stops here. Without CKDIV8 or RSTDISBL the corresponding check
            // is simply skipped.
            if (dwe == null)
            {
                result = StatusUtil.CreateErrorStatus("Cannot find DWEN or RSTDISBL fuse in XML file.");
                return;
            }

            var tr = new TargetRegister(dwe, addressSpace);
            List<TargetRegister> registerList = new List<TargetRegister>();
            var lockbitReg = GetLockBitsRegister();
            // Lock bits come first and the DWEN register second, and both are read in one pass
            // before any decision.
            registerList.Add(lockbitReg);
            registerList.Add(tr);
            // When CKDIV8 shares DWEN's register the same object is reused, so one read serves
            // both. Otherwise its own register is added. dwenReg ends up as the register that
            // holds CKDIV8, or null.
            if (ckdivReg == dwe)
                dwenReg = tr;
            else if (ckdivReg != null)
            {
                dwenReg = new TargetRegister(ckdivReg, addressSpace);
                registerList.Add(dwenReg);
            }
            else dwenReg = null;

            // c is the register the RSTDISBL test reads. It stays the DWEN register when RSTDISBL
            // lives there, reuses the CKDIV8 register when they share one, and is a new register
            // added to the list otherwise.
            var c = tr; // assume not reset.
            if (rstdivReg != null)
            {
                if (rstdivReg == ckdivReg)
                    c = dwenReg;
                else if (rstdivReg != dwe)
                {
                    c = new TargetRegister(rstdivReg, addressSpace);
                    registerList.Add(c);
                }
            }
            // Open a session in programming mode.
            var toolInstanceInfo = new ToolInstanceInfo(ToolInstanceInfo.CreateDefaultProperties());
            // The session always uses ISP, whatever interface the caller normally uses.
            toolInstanceInfo.SetInterface(ToolDeviceInterfaceName.Isp);
            var properties = toolInstanceInfo.GetOptionsInTargetFormat(this.KnownTool.IsSegger());
            string packPath = string.Empty;
            if (ATServiceProvider.PackService != null && ATServiceProvider.PackService.DeviceManager != null)
                packPath = ATServiceProvider.PackService.DeviceManager.GetPackPath(device.Name);
            // The pack path of the selected device is passed to the tool; it is empty when no pack
            // service or device manager is available.
            properties["PackPath"] = packPath;
            // Modify the ISP clock as DWEN change is sensitive.
            object ispClock = null;
            if (!properties.ContainsKey("InterfaceProperties"))
                properties.Add("InterfaceProperties", new Dictionary<string, object>());
            var inf = properties["InterfaceProperties"] as Dictionary<string, object>;
            if (inf != null && inf.ContainsKey("IspClock"))
                ispClock = inf["IspClock"];
            // The previous clock value, if any, is saved above and restored after the session
            // closes.
            inf["IspClock"] = 8000;
            // Enter programming mode.
            DeviceContext = KnownTool.CreateDeviceObject(out result, device.Name, null, properties); // NULL so SPI is used implicitly
            // If no device object can be created, the method returns before any session starts,
            // leaving IsInSession false.
            if (!result.IsOk())
            {
                return;
            }
            IStatus s;
            DeviceContext.StartSession(SessionType.ProgrammingSession, DeviceContextId, out s);
            // The context is fetched again by id after the session starts, as in
            // SetupProgrammingSession.
            DeviceContext = KnownTool.RefreshDeviceContext(DeviceContextId);
            // Setting IsInSession makes the ReadRegisters and WriteRegisters calls below reuse
            // this session rather than opening and closing their own.
            IsInSession = s.IsOk();
            if (!s.IsOk())
            {
                result = s;
                return;
            }
            string foo;
            // The signature has to match the selected device before any fuse is read or written.
            if (!DoesSignatureMatch(null, out foo))
            {
                result = StatusUtil.CreateErrorStatus("Unable to read a correct signature.");
            }
            else
            {
                // check for lock bits, chip erase before disabling the debugWire
                ReadRegisters(ToolDeviceInterfaceName.Isp, device.Name, ref registerList, null,
                              out result);

                // The warnings and the write happen only when all listed registers were read
                // successfully.
                if (result.IsOk())
                {
                    // Any lock bit cleared from 0xFF triggers a warning, but the fuse change still
                    // goes ahead.
                    if (lockbitReg.Value != 0xFF)
                    {
                        ATServiceProvider.StatusService.ReportWarning("One or more lockbits are programmed. You may need to chiperase to proceed.");
                        Trace.WriteLine(string.Empty);
                    }

                    if (ckdivReg != null)
                    {
                        // A zero CKDIV8 bit means it is programmed; this only produces a warning.
                        if ((dwenReg.Value & bfCkdiv.Mask) == 0)
                        {
                            ATServiceProvider.StatusService.ReportWarning("CKDIV8 is programmed and may interfere with debugging operation.");
                        }
                    }

                    // DWEN can be changed only when  RSTDSBLE is unprogrammed
                    if (rstdivReg != null && (c.Value & bfDis.Mask) == 0)
                    {
                        // A zero RSTDISBL bit means the reset pin is disabled, so the write is
                        // refused with an error.
                        result = StatusUtil.CreateErrorStatus("The RSTDSBL fuse is programmed, turning the RESET pin into an IO pin and thus effectively disabling the debugWIRE interface. In order to use debugWIRE the RSTDSBL fuse must be un-programmed.");
                    }

                    else
                    {
                        // setDw clears the DWEN bit and false sets it, with other bits kept. For
                        // example, 0xD9 with mask 0x40 becomes 0x99 to enable and stays 0xD9 to
                        // disable.
                        uint w = setDw ? tr.Value & ~bfDwen.Mask : tr.Value | bfDwen.Mask;
                        tr.Value = w;
                        var l = new List<TargetRegister> { tr };
                        // The status of the write is replaced by the read-back, so success is
                        // decided by comparing the re-read value with w.
                        WriteRegisters(ToolDeviceInterfaceName.Isp, device.Name, l, null, out result);
                        ReadRegisters(ToolDeviceInterfaceName.Isp, device.Name, ref l, null,
                                      out result);
                        if (tr.Value != w)
                            result = StatusUtil.CreateErrorStatus("Could not program the DWEN fuse");
                        
                    }
                }
            }

            // The session is closed on every path that reached the session start. A failure to
            // close is only traced.
            if (!DeviceContext.EndSession())
            {
                Trace.WriteLine("Error ending the programming session after changing the DWEN fuse.");
            }
            // Cleared unconditionally so later operations open their own sessions again.
            IsInSession = false;

            // Put back the ISP clock.
            if (inf != null && ispClock != null)
            {
                // The clock is restored only when an original value existed. The whole property
                // set is sent to the tool context, and a failure is only traced.
                inf["IspClock"] = ispClock;
                IStatus st;
                KnownTool.ToolContext.SetProperties(properties, out st);
                if (!st.IsOk())
                {
                    Trace.WriteLine("Error restoring tool properties after changing the DWEN fuse.");
                }
            }
        }

    }
}
