/*
 * Gives client-side access to a remote "Tool" service over a TCF-style channel, sending commands
 * and turning replies into tool contexts, connection descriptions and statuses. ToolProxy handles
 * service-wide requests such as listing attached tools, setting up or tearing down a tool and
 * fetching a context by id. Each ToolContext wraps one context's property map with the channel and
 * the proxy, and sends commands scoped to its own id. Incoming channel events under the service
 * name "Tool" are parsed by ToolEventListener or ToolContextEventListener and passed on to
 * registered listeners. The proxy registers itself as one of those listeners when it is built, so
 * its id-to-context map follows contextAdded, contextChanged and contextRemoved events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    /// <summary>
    /// Connection description built from a getAttachedTools reply or an attachedToolsChanged event.
    /// </summary>
    public class ToolConnection : Connection
    {
        /// <summary>
        /// Creates ConnectionProperties up front because ParseListOfTools adds entries straight
        /// into it and reads its "Type" key.
        /// </summary>
        public ToolConnection()
        {
            // Initialize the ConnectionProperties
            ConnectionProperties = new Dictionary<string, object>();
        }
    }

    public class ToolProxy : IToolServiceListener, ITool, IService
    {
        /// <summary>
        /// Read-only view of one remote tool context's property map, plus commands addressed to
        /// that context by its "ID" property. Several lookups return null when a key is absent or
        /// holds a non-string value.
        /// </summary>
        public class ToolContext : IToolContext
        {
            /// <summary>
            /// Channel every command from this context is sent over.
            /// </summary>
            readonly IChannel _channel;
            /// <summary>
            /// The owning proxy; its GetName() gives the service name used when sending commands
            /// and registering event listeners.
            /// </summary>
            readonly IService _service;
            /// <summary>
            /// Property map from the getContext reply or an event. It is kept as given, so
            /// GetProperties hands out the same instance.
            /// </summary>
            readonly Dictionary<string, object> _props;

            public ToolContext(IChannel channel, IService service, Dictionary<string, object> props)
            {
                _channel = channel;
                _service = service;
                _props = props;
            }

            /// <summary>
            /// Every command below sends this id as its first argument. A context whose map lacks
            /// "ID" sends null.
            /// </summary>
            public string GetId()
            {
                if (_props.ContainsKey("ID"))
                    return _props["ID"] as string;
                return null;
            }

            public string GetParentId()
            {
                if (_props.ContainsKey("ParentID"))
                    return _props["ParentID"] as string;
                return null;
            }
            /// <summary>
            /// Unlike the other getters, this returns an empty string instead of null when "Name"
            /// is missing or not a string.
            /// </summary>
            public string GetName()
            {
                string ret = null;
                if (_props.ContainsKey("Name"))
                    ret = _props["Name"] as string;
                return ret == null ? String.Empty : ret;
            }
            public string GetInterface()
            {
                if (_props.ContainsKey("InterfaceName"))
                    return _props["InterfaceName"] as string;
                return null;
            }
            /// <summary>
            /// Validates the presence of a specific property in the tool context. 
            /// </summary>
            /// <returns>True if the property is present. </returns>
            public bool GetProperty<T>(string propertyId, ref T propertyValue, out IStatus status)
            {
                IDictionary<string, object> props = _props;
                // Split always gives at least one segment, so an empty path looks up the key "".
                IEnumerator<string> e = propertyId.Split('/').ToList().GetEnumerator();
                bool b = e.MoveNext();
                bool found = false;
                while (b)
                {
                    string key = e.Current;
                    // A missing key stops the walk at once, and propertyValue is later reset to
                    // default(T).
                    if (props.ContainsKey(key))
                    {
                        object v = props[key];
                        if (v is IDictionary<string, object>)
                        {
                            props = v as IDictionary<string, object>;
                        }
                        b = e.MoveNext();
                        // Only the last segment's value can be returned. Intermediate values are
                        // used only to choose the next dictionary.
                        if (!b)
                        {
                            if (v is T)
                            {
                                propertyValue = (T) v;
                                found = true;
                            }
                        }
                    }
                    else
                    {
                        b = false;
                    }
                }
                if (found)
                {
                    status = new Status(41000, StatusResponse.OK, "Operation successful");
                }
                else
                {
                    // On failure the caller's propertyValue is overwritten with default(T), even
                    // if it held a value before.
                    status = new Status(41000, StatusSeverity.Error, "Property not found: " + string.Join(".", propertyId));
                    propertyValue = default(T);
                }
                return found;
            }

            /// <summary>
            /// Returns all properties for the context. Use with caution!
            /// </summary>
            public Dictionary<string, object> GetProperties()
            {
                return _props;
            }

            /// <summary>
            /// Sends setProperties with only the "InterfaceName" key. An error report is sent to
            /// the global status service, not returned.
            /// </summary>
            public bool SetInterface(string interfaceType)
            {
                ErrorReport report;
                bool res = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetId(), new Dictionary<string, object>() { { "InterfaceName", interfaceType } } }, "setProperties", out report, -4711);
                if (report != null)
                    ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
                return res;
            }

            /// <summary>
            /// Success needs both a true reply and no error report. It gets a longer timeout, 20 ×
            /// PROTOCOL_TIMEOUT, than the other setProperties calls.
            /// </summary>
            public bool SetDevice(string deviceType, out IStatus status)
            {
                ErrorReport report;
                bool res = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetId(), new Dictionary<string, string>() { { "DeviceName", deviceType } } }, "setProperties", out report, TCFConstants.PROTOCOL_TIMEOUT * 20);
                if (report != null)
                {
                    status = report.ToStatusObject(StatusSeverity.Error);
                }
                else
                {
                    status = new Status(41000, StatusResponse.OK, "Operation successful");
                }
                return res && status.IsOk();
            }

            /// <summary>
            /// Private, parameterless form used for index 0. Index n &gt; 0 reads "DeviceId" + n,
            /// so index 2 reads "DeviceId2".
            /// </summary>
            string GetDeviceId()
            {
                if (_props.ContainsKey("DeviceId"))
                    return _props["DeviceId"] as string;
                return null;
            }
            public string GetDeviceId(int n)
            {
                if (n == 0)
                    return GetDeviceId();
                if (_props.ContainsKey("DeviceId" + n.ToString()))
                    return _props["DeviceId" + n.ToString()] as string;
                return null;
            }

            /// <summary>
            /// Returns NaN when the command status is not OK. A numeric reply is widened to double,
            /// so a long 3300 becomes 3300.0, and any other reply type gives 0.
            /// </summary>
            public double GetTargetVoltage(out IStatus status)
            {
                status = new Status(20100, StatusResponse.OK, "Operation successful.");
                // The handler is built from the service name and channel, not from the proxy
                // object, unlike the other commands.
                ServiceCommandHandler handler = new ServiceCommandHandler(_service.GetName(), _channel);
                IList<object> args = new List<object>();
                args.Add(GetId());
                string command = "getTargetVoltage";
                // Boxed 0 as the starting value; SendCommand may replace it with the reply through
                // ref.
                object result = 0;
                handler.SendCommand<object>(command, args, ref result, out status);
                if (!status.IsOk())
                    return double.NaN;
                return result is long ? (long) result : result is double ? (double) result : 0d;
            }

            /// <summary>
            /// The status is chosen in a set order: an error report wins first. With no report, a
            /// false reply becomes a generic error, and only a true reply gives OK. The return
            /// value mirrors that status.
            /// </summary>
            public bool SetProperties(IDictionary<string, object> properties, out IStatus status)
            {
                ErrorReport report;
                bool res = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetId(), properties }, "setProperties", out report, -4711);
                if (report != null)
                {
                    status = report.ToStatusObject(StatusSeverity.Error);
                }
                else
                    if (!res)
                    {
                        status = new Status(
                            41000, StatusSeverity.Error,
                            "Unknown error occurred when trying to set tool context properties.");
                    }
                    else
                    {

                        status = new Status(41000, StatusResponse.OK, "Operation successful");
                    }

                return status.IsOk();
            }

            /// <summary>
            /// Sends startUpgrade with the boot-mode flag and an optional progress sink, then
            /// blocks until a reply arrives or the wait below expires.
            /// </summary>
            public string StartUpgrade(out IStatus status, bool setBootMode, IIntermediateResult progress)
            {
                status = new Status(20100, StatusResponse.OK, "Operation successful.");
                // Locking on the context object makes a second StartUpgrade on the same instance
                // wait until the first has finished.
                lock (this)
                {
                    GenericSyncroneusCommand gsc = new GenericSyncroneusCommand(_channel, _service, new object[] { GetId(), setBootMode }, "startUpgrade", TCFConstants.LAUNCH_TIMEOUT, progress);
                    int maxminutes = 3;
                    // Waits up to maxminutes minutes, 3 × 60000 ms = 180000 ms, for the upgrade to
                    // finish. On timeout without an error report the status is set to an error and
                    // the result may be null.
                    if (gsc.WaitForReplyOrTimeout(60000 * maxminutes) != CommandState.RECEIVED_REPLY)
                    {
                        if (gsc.ErrorReport != null)
                        {
                            status = gsc.ErrorReport.ToStatusObject(StatusSeverity.Error);
                        }
                        else
                        {
                            status = new Status(20100, StatusSeverity.Error, "Timed out waiting for the firmware upgrade to finish.");
                        }
                    }
                    return (string) gsc.Result;
                }
            }

            public bool CheckFirmware(out IStatus status)
            {
                status = new Status(20100, StatusResponse.OK, "Operation successful.");
                ErrorReport error;
                bool retVal = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetId() }, "checkFirmware", out error, -4711);
                if (error != null)
                    status = error.ToStatusObject(StatusSeverity.Error);
                return retVal;
            }

            /// <summary>
            /// The bytes travel as a Base64 string and the reply is decoded the same way. A reply
            /// that is not a string gives null. The status stays OK in every case, because the
            /// command's own outcome is not copied into it.
            /// </summary>
            public byte[] SendCmd(byte[] cmd, out IStatus status)
            {
                status = new Status(20100, StatusResponse.OK, "Operation successful.");
                string sendCmd = Convert.ToBase64String(cmd);
                object oResult, oProgress = null;

                oResult = ((AbstractChannel) _channel).DoCommand<object>(_service, "cmd", new object[] { GetId(), sendCmd }, 1, out oProgress);
                if (oResult != null && oResult.GetType().Name == "String")
                    return Convert.FromBase64String(oResult.ToString());
                return null;
            }

            /// <summary>
            /// Returns true when the status is OK or the reply is non-null. The reply's contents
            /// are not otherwise used.
            /// </summary>
            public bool SpecialOperation(string command, Dictionary<string, object> properties)
            {
                IStatus status = new Status(20100, StatusResponse.OK, "Operation successful.");
                Dictionary<string, object> reply = ((AbstractChannel) _channel).DoCommand<Dictionary<string, object>>(_service, "SpecialOperation", new object[] { GetId(), command, properties }, out status);
                return status.IsOk() || reply != null;
            }

            /// <summary>
            /// Sends a simple string command and returns any possible reply from it
            /// </summary>
            public string GenericStringCommand(string command, out IStatus status)
            {
                // This overload returns the reply string as received. The overload with properties
                // instead expects Base64 and decodes it.
                object reply = ((AbstractChannel) _channel).DoCommand<object>(_service, "genericStringCommand", new object[] { GetId(), command }, out status);
                if (!status.IsOk())
                    return null;
                return reply as string;
            }


            /// <summary>
            /// Sends a simple string command and returns any possible reply from it
            /// </summary>
            public string GenericStringCommand(string command, Dictionary<string, object> properties, out IStatus status)
            {
                // The reply is expected to be Base64-encoded UTF-8 text. A non-string reply gives
                // null while the status stays OK.
                object reply = ((AbstractChannel) _channel).DoCommand<object>(_service, "genericStringCommand", new object[] { GetId(), command, properties }, out status);

                if (!status.IsOk())
                    return null;
                if (!(reply is string))
                    return null;
                try { 
                    return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(reply.ToString()));
                }
                catch (Exception ex)
                {
                    // A decode failure, such as invalid Base64, is turned into an error status
                    // that carries the exception.
                    status = new Status(20100, StatusSeverity.Error, ex.Message, ex);
                    return null;
                }
            }
            /// <summary>
            /// Send a selftest command to the tool and returns the result. The out string should contain additional 
            /// information IF the selftest didn't pass.
            /// </summary>
            /// <returns>True if the selftest passed OK, otherwise false.</returns>
            public bool SelfTest(out string msg, out IStatus status)
            {
                status = new Status(20100, StatusResponse.OK, "Operation successful.");
                // The status written by DoCommand replaces the OK status set above. A null reply
                // with an OK status is still treated as a failed self test.
                Dictionary<string, object> selfTestResult = ((AbstractChannel) _channel).DoCommand<Dictionary<string, object>>(_service, "selfTest", new object[] { GetId() }, out status);
                if (!status.IsOk() || selfTestResult == null)
                {
                    msg = "Missing or incorrect reply from selftest.";
                    ATServiceProvider.StatusService.ReportStatus(status);
                    return false;
                }
                // The flag is compared as lower-case text, so both a boolean true and the string
                // "True" count as passed. Both keys are read with the indexer, so a reply lacking
                // one throws KeyNotFoundException.
                string selfTestPassed = selfTestResult["SelfTestPassed"].ToString();
                if (selfTestPassed.ToLower() == "true")
                {
                    msg = "Self test passed OK.";
                    return true;
                }
                msg = selfTestResult["ErrorMessage"].ToString();
                return false;
            }

            /// <summary>
            /// Lower-case form used through the interface: it reports a non-OK status to the status
            /// service instead of returning it.
            /// </summary>
            public bool connect()
            {
                IStatus status;
                bool result = Connect(out status);
                if (!status.IsOk())
                    ATServiceProvider.StatusService.ReportStatus(status);

                return result;
            }


            public bool Connect(out IStatus status)
            {
                status = new Status(20100, StatusResponse.OK, "Operation successful.");
                ErrorReport error;
                bool retVal = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetId() }, "connect", out error, -4711);
                if (error != null)
                    status = error.ToStatusObject(StatusSeverity.Error);
                return retVal;
            }

            /// <summary>
            /// Failures are only reported; the caller gets just the boolean reply.
            /// </summary>
            public bool disconnect()
            {
                ErrorReport report = null;
                bool res = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetId() }, "disconnect", out report, -4711);
                if (report != null)
                    ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
                return res;
            }

            /// <summary>
            /// The devices the tool finds on its interface, one property map each; null on
            /// failure, which is reported.
            /// </summary>
            public List<Dictionary<string, object>> DetectDevices()
            {
                IStatus status;
                // The reply is a list of maps, one per device.
                List<object> reply = ((AbstractChannel) _channel).DoCommand<List<object>>(_service, "detectDevices", new object[] { GetId() }, out status);
                if (!status.IsOk())
                {
                    ATServiceProvider.StatusService.ReportStatus(status);
                    return null;
                }
                // A successful call with no reply gives an empty list, not null. Entries that are
                // not maps become null elements.
                return reply == null ? new List<Dictionary<string, object>>() : reply.ConvertAll(d => d as Dictionary<string, object>);
            }

            /// <summary>
            /// Cancels the operation the tool is busy with; a failure is reported.
            /// </summary>
            public void Cancel()
            {
                ErrorReport report;
                // The boolean reply is ignored; only an error report is acted on.
                AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetId() }, "cancel", out report, -4711);
                if (report != null)
                    ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
            }

            /// <summary>
            /// Maps each caller's listener to the wrapper registered on the channel, so
            /// RemoveListener can unregister that same wrapper.
            /// </summary>
            readonly Dictionary<IToolContextListener, IEventListener> _listeners = new Dictionary<IToolContextListener, IEventListener>();

            /// <summary>
            /// The wrapper filters channel events down to this context's id. Dictionary.Add throws
            /// on a listener that is already in the map.
            /// </summary>
            public void AddListener(IToolContextListener listener)
            {
                IEventListener eListen = new ToolContextEventListener(GetId(), listener);
                _channel.AddEventListener(_service.GetName(), eListen);
                _listeners.Add(listener, eListen);
            }

            /// <summary>
            /// Removing a listener that was never added does nothing.
            /// </summary>
            public void RemoveListener(IToolContextListener listener)
            {
                IEventListener eListen;
                if (_listeners.TryGetValue(listener, out eListen))
                {
                    _channel.RemoveEventListener(_service.GetName(), eListen);
                    _listeners.Remove(listener);
                }
            }
        }

        /// <summary>
        /// Passes on the Tool events about one context: contextChanged naming it, and
        /// boardPropertiesChanged / interfacePropertiesChanged with its id.
        /// </summary>
        class ToolContextEventListener : IEventListener
        {
            readonly string _id;
            readonly IToolContextListener _listener;

            public ToolContextEventListener(string id, IToolContextListener listener)
            {
                _id = id;
                _listener = listener;
            }

            /// <summary>
            /// Event data is a JSON sequence; args[0] holds the event's first argument.
            /// </summary>
            public void Event(string name, byte[] data)
            {
                try
                {
                    object[] args = JSON.ParseSequence(data);
                    if (name.Equals("contextChanged"))
                    {
                        // contextChanged carries a list of context maps. The listener is called
                        // once for each entry whose "ID" equals this context's id.
                        foreach (object o in (List<object>)args[0])
                        {
                            object id;
                            // Equals with the string id on the left compares by value, so a boxed
                            // non-string id never matches.
                            if (o is Dictionary<string, object> && ((Dictionary<string, object>)o).TryGetValue("ID", out id) && _id.Equals(id))
                                _listener.ContextChanged();
                        }
                    }
                    else if (name.Equals("boardPropertiesChanged") && _id.Equals(args[0]))
                        _listener.BoardPropertiesChanged();
                    else if (name.Equals("interfacePropertiesChanged") && _id.Equals(args[0]))
                        _listener.InterfacePropertiesChanged();
                }
                catch (Exception x)
                {
                    // Any parse or cast failure, such as a malformed payload, is reported as a
                    // status instead of being thrown back to the channel.
                    ATServiceProvider.StatusService.ReportStatus(new Status(20100, StatusSeverity.Error, "failed to parse events", x));
                }
            }
        }

        /// <summary>
        /// Turns service-wide Tool events into calls on an IToolServiceListener, building contexts
        /// through the proxy.
        /// </summary>
        class ToolEventListener : IEventListener
        {
            IToolServiceListener listener;
            ToolProxy proxy;
            public ToolEventListener(ToolProxy proxy, IToolServiceListener listener)
            {
                this.listener = listener;
                this.proxy = proxy;
            }

            /// <summary>
            /// Each event name maps to one listener method. Context payloads become ToolContext
            /// objects, and id lists become strings through ToString.
            /// </summary>
            public void Event(string name, byte[] data)
            {
                try
                {
                    object[] args = JSON.ParseSequence(data);
                    if (name.Equals("contextAdded"))
                    {
                        listener.ContextAdded(proxy.ToContextList(proxy, args[0]));
                    }
                    else if (name.Equals("contextChanged"))
                    {
                        listener.ContextChanged(proxy.ToContextList(proxy, args[0]));
                    }
                    else if (name.Equals("contextRemoved"))
                    {
                        List<object> l = args[0] as List<object>;
                        List<string> ls = new List<string>();
                        foreach (object o in l)
                            ls.Add(o.ToString());
                        listener.ContextRemoved(ls);
                    }
                    else if (name.Equals("attachedToolsChanged"))
                    {
                        // attachedToolsChanged uses the same parsing as the getAttachedTools
                        // reply, so listeners and callers see the same Connection shape.
                        List<Connection> res = ParseListOfTools(args[0] as List<object>);
                        listener.attachedToolsChanged(res);
                    }
                    else if (name.Equals("connectionLost"))
                    {
                        List<object> l = args[0] as List<object>;
                        List<string> ls = new List<string>();
                        foreach (object o in l)
                            ls.Add(o.ToString());
                        listener.connectionLost(ls);
                    }
                    else
                    {
                        // Unknown event names are thrown here and caught just below, so they end
                        // up reported as a parse failure.
                        throw new System.IO.IOException("Tool service: unknown event: " + name);
                    }
                }
                catch (Exception x)
                {
                    ATServiceProvider.StatusService.ReportStatus(new Status(20100, StatusSeverity.Error, "failed to parse events", x));
                }
            }
        }

        /// <summary>
        /// Channel shared by every command and event registration. AddListener and RemoveListener
        /// tolerate it being null.
        /// </summary>
        private IChannel channel;
        /// <summary>
        /// Contexts known from events, keyed by id. It is only updated by the ContextAdded,
        /// ContextRemoved and ContextChanged overrides, each under a lock on this map.
        /// </summary>
        private Dictionary<string, IToolContext> _toolContexts = new Dictionary<string, IToolContext>();
        /// <summary>
        /// Maps each service listener to the event wrapper registered for it, so removal can find
        /// that wrapper.
        /// </summary>
        private Dictionary<IToolServiceListener, IEventListener> listeners = new Dictionary<IToolServiceListener, IEventListener>();

        public ToolProxy(IChannel channel)
        {
            // The channel must be stored before AddListener, which registers on it.
            this.channel = channel;

            // Registers the proxy as its own listener, so contextAdded, contextChanged and
            // contextRemoved events keep _toolContexts current.
            AddListener(this);
        }

        /// <summary>
        /// Service name used to route commands and to register and remove event listeners.
        /// </summary>
        public string GetName()
        {
            return "Tool";
        }

        /// <summary>
        /// Sets only the "stimulifile" property of the given context. The reply map is not used,
        /// and a failure is reported.
        /// </summary>
        public void SetStimuliFile(string id, string file)
        {
            IDictionary<string, object> props = new Dictionary<string, object>();
            props.Add("stimulifile", file);
            IStatus status;
            Dictionary<string, object> retVal = ((AbstractChannel) channel).DoCommand<Dictionary<string, object>>(this, "setProperties", new object[] {id, props}, out status);
            if (status.IsOk())
                return;
            ATServiceProvider.StatusService.ReportStatus(status);
        }

        /// <summary>
        /// On success, wraps the returned property map in a new ToolContext. On failure, reports
        /// the status and returns null.
        /// </summary>
        public IToolContext GetContext(string contextId)
        {
            IStatus status;
            Dictionary<string, object> retVal = ((AbstractChannel) channel).DoCommand<Dictionary<string, object>>(this, "getContext", new object[] {contextId}, out status);
            if (status.IsOk())
                return (new ToolContext(channel, this, retVal));
            ATServiceProvider.StatusService.ReportStatus(status);
            return null;
        }

        /// <summary>
        /// Same as the overload above, except the status is also returned. A failure is reported as
        /// well as returned.
        /// </summary>
        public IToolContext GetContext(string contextId, out IStatus status)
        {
            Dictionary<string, object> retVal = ((AbstractChannel) channel).DoCommand<Dictionary<string, object>>(
                this, "getContext", new object[] {contextId}, out status);
            if (status.IsOk())
                return (new ToolContext(channel, this, retVal));
            ATServiceProvider.StatusService.ReportStatus(status);
            return null;
        }

        public List<string> GetSupportedToolTypes()
        {
            IStatus status;
            List<string> retVal = ((AbstractChannel) channel).DoStringListCommand(this, "getSupportedToolTypes", null,
                out status);
            if (status.IsOk())
                return retVal;
            ATServiceProvider.StatusService.ReportStatus(status);
            return null;
        }

        public List<string> GetChildren(string id)
        {
            IStatus status;
            List<string> retVal = ((AbstractChannel) channel).DoStringListCommand(this, "getChildren", new object[] { id }, out status);
            if (status.IsOk())
                return retVal;
            ATServiceProvider.StatusService.ReportStatus(status);
            return null;
        }

        /// <summary>
        /// Sends the tool type, connection type and connection properties. On success it returns
        /// the reply string, and on failure null.
        /// </summary>
        public string SetupTool(Connection connection)
        {
            IStatus status;
            string retVal = ((AbstractChannel) channel).DoCommand<string>(this, "setupTool",
                new object[] {connection.ToolType, connection.ConnectionType, connection.ConnectionProperties},
                out status);
            if (status.IsOk())
                return retVal;
            ATServiceProvider.StatusService.ReportStatus(status);
            return null;
        }

        /// <summary>
        /// Only an error report is acted on; the boolean reply is not used.
        /// </summary>
        public void TearDownTool(string id)
        {
            ErrorReport report = null;
            bool res = AbstractChannel.SendSyncroneouslyReturnBool(channel, this, new object[] { id }, "tearDownTool", out report, -4711);
            if (report != null)
            {
                ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
            }
        }

        /// <summary>
        /// The timeout depends on whether any known tool is busy with a firmware update.
        /// </summary>
        public List<Connection> GetAttachedTools(string type)
        {
            IStatus status;
            int timeOut = GetTimeOutForAtttachedTools();
            List<object> retVal = ((AbstractChannel) channel).DoCommand<List<object>>(this, "getAttachedTools",
                new object[] {type}, timeOut, out status);
            if (status.IsOk())
                return ParseListOfTools(retVal);
            ATServiceProvider.StatusService.ReportStatus(status);
            return null;
        }

        // Hack to make sure we wait longer than 60sec if we have a device
        // with a firmware upgrade ongoing
        private int GetTimeOutForAtttachedTools()
        {
            int timeOut = TCFConstants.PROTOCOL_TIMEOUT;
            ITargetService targetService = ATServiceProvider.GetService<STargetService, ITargetService>();
            if (targetService != null)
            {
                List<KnownTool> tools = targetService.GetTools();
                if (tools.Any())
                {
                    List<KnownTool> firwareUpdatingTools = tools.FindAll(target => (target.ToolContext != null) && target.ToolState == ToolState.FWUpdationInProgress);
                    if (firwareUpdatingTools.Any())
                        timeOut = 120000; // 2 minutes
                }
            }
            return timeOut;
        }

        /// <summary>
        /// Each list entry must be a map. Keys other than ToolType, ConnectionType and
        /// ConnectionProperties are ignored.
        /// </summary>
        private static List<Connection> ParseListOfTools(List<object> listOfTools)
        {
            List<Connection> toolInformation = new List<Connection>();

            foreach(Dictionary<string, object> entry in listOfTools)
            {
                ToolConnection tc = new ToolConnection();
                foreach(KeyValuePair<string, object> kvp in entry)
                {
                    switch(kvp.Key)
                    {
                        case "ToolType":
                            tc.ToolType = (string) kvp.Value;
                            break;
                        case "ConnectionType":
                            tc.ConnectionType = (string) kvp.Value;
                            break;
                        case "ConnectionProperties":
                            // Copies the nested map entry by entry into the dictionary that
                            // ToolConnection created.
                            foreach (KeyValuePair<string, object> kvp2 in (Dictionary<string, object>)kvp.Value)
                                tc.ConnectionProperties.Add(kvp2.Key, kvp2.Value);
                            break;
                    }
                }
                // Fallback for entries with no ConnectionType key. {ToolType: "x",
                // ConnectionProperties: {Type: "usb"}} gives ConnectionType "usb".
                if (tc.ConnectionType == null && tc.ConnectionProperties.ContainsKey("Type"))
                    tc.ConnectionType = (string) tc.ConnectionProperties["Type"];
                toolInformation.Add(tc);
            }

            return toolInformation;
        }

        /// <summary>
        /// Sends one flag that turns tool polling on or off. Only an error report is acted on.
        /// </summary>
        public void StartPollingForTools(bool doStartPollingForTools)
        {
            ErrorReport report = null;
            bool res = AbstractChannel.SendSyncroneouslyReturnBool(channel, this, new object[] { doStartPollingForTools }, "pollForTools", out report, -4711);
            if (report != null)
            {
                ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
            }
        }

        /// <summary>
        /// Every listener gets its own wrapper. Adding a listener twice throws from Dictionary.Add.
        /// </summary>
        public void AddListener(IToolServiceListener listener)
        {
            IEventListener eListen = new ToolEventListener(this, listener);
            if (channel != null)
                channel.AddEventListener(GetName(), eListen);
            listeners.Add(listener, eListen);
        }

        /// <summary>
        /// Unregisters the stored wrapper, not a new one, so the channel can match the instance it
        /// holds.
        /// </summary>
        public void RemoveListener(IToolServiceListener listener)
        {
            if (listeners.ContainsKey(listener))
            {
                IEventListener eListen = listeners[listener];
                if (channel != null)
                    channel.RemoveEventListener(GetName(), eListen);
                listeners.Remove(listener);
            }
        }

        /// <summary>
        /// Builds a fresh ToolContext for each map in the event payload. A null list gives an empty
        /// result, and entries that are not maps get a null property map.
        /// </summary>
        List<IToolContext> ToContextList(ToolProxy proxy, object o)
        {
            List<object> l = (List<object>)o;
            List<IToolContext> cl = new List<IToolContext>();
            if (l != null)
            {
                foreach (object o2 in l)
                {
                    cl.Add(new ToolContext(channel, this, o2 as Dictionary<string, object>));
                }
            }
            return cl;
        }

        /// <summary>
        /// Keeps the first context seen for each id; a later duplicate in an add event is ignored.
        /// </summary>
        public override void ContextAdded(List<IToolContext> list)
        {
            lock (_toolContexts)
            {
                foreach (IToolContext context in list)
                {
                    string id = context.GetId();
                    if (!_toolContexts.ContainsKey(id))
                        _toolContexts.Add(id, context);
                }
            }
        }

        /// <summary>
        /// Ids that are not tracked are skipped.
        /// </summary>
        public override void ContextRemoved(List<string> contextIds)
        {
            lock (_toolContexts)
            {
                foreach (string id in contextIds)
                    if (_toolContexts.ContainsKey(id))
                        _toolContexts.Remove(id);
            }
        }

        /// <summary>
        /// Lost connections do not change _toolContexts.
        /// </summary>
        public override void connectionLost(List<string> list)
        {
        }

        /// <summary>
        /// Replaces the stored context with the newer property snapshot, but only for ids already
        /// tracked. A change to an unknown id does not add it.
        /// </summary>
        public override void ContextChanged(List<IToolContext> list)
        {
            lock (_toolContexts)
            {
                foreach (IToolContext context in list)
                {
                    string id = context.GetId();
                    if (_toolContexts.ContainsKey(id))
                        _toolContexts[id] = context;
                }
            }
        }
    }
}
