/*
 * Client-side proxy for a remote "Device" service: each call sends a named command with its
 * arguments over a channel and turns the reply into contexts, lists or strings, passing failures
 * to the status service. DeviceProxy gets contexts by id, and each DeviceContext wraps the
 * property map the backend returned, reading its own id from that map for every per-device
 * command. Listeners are wrapped in event adapters registered on the channel under the service
 * name "Device". Each wrapper is kept in a dictionary keyed by the caller's listener so that
 * removal can find it. A context's session type is set only by a successful StartSession and reset
 * by EndSession.
 */
using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Device;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote {
	public class DeviceProxy : IDeviceService {
		/// <summary>
		/// Status that Erase and SpecialOperation hand back when the reply carries no error report.
		/// </summary>
		private static readonly IStatus s_statusOk = new Status(20100, default(StatusResponse), "Operation successful");

		#region Nested type: DeviceEventListener

		/// <summary>
		/// Both this adapter and DeviceServiceEventListener are registered under the same service
		/// name, so each receives every Device event and acts only on the names it knows. Any other
		/// event name is ignored here.
		/// </summary>
		public class DeviceEventListener : IEventListener {
			private readonly IDeviceListener m_listener;

			public DeviceEventListener(IDeviceListener listener) {
				m_listener = listener;
			}

			#region IEventListener Members

			public void Event(string name, byte[] data) {
				object[] parts = JSON.ParseSequence(data);

				if (name.Equals("externalReset")) {
					var ps = parts[0] as string;
					var flag = parts[1] as string;
					var bflag = false;
					// The comparison is exact and case-sensitive: "True" gives true, while "true"
					// or a missing flag gives false.
					if (flag == "True")
						bflag = true;
					m_listener.ExternalReset(ps, bflag);
				} else if (name.Equals("powerStateChanged")) {
					var port = parts[0] as string;
					var state = parts[1] as string;

					var bstate = false;
					if (state == "True")
						bstate = true;
					else
						bstate = false;

					m_listener.PowerStateChanged(port, bstate);
				}
			}

			#endregion
		}

		#endregion

		#region Nested type: DeviceContext

		public class DeviceContext : IDeviceContext {
			private readonly IChannel _channel;
			private readonly Dictionary<string, object> _props;
			private readonly IService _service;
			/// <summary>
			/// Maps each caller listener to its channel adapter so RemoveListener can unregister
			/// the same object; Dictionary.Add throws on a listener added twice.
			/// </summary>
			private Dictionary<IDeviceListener, IEventListener> m_listeners = new Dictionary<IDeviceListener, IEventListener>();
			private readonly DeviceSignatures _deviceSignatures = new DeviceSignatures();	
			private SessionType _sessionType = SessionType.NoSession;
			public DeviceContext(IChannel channel, IService service, Dictionary<string, object> props) {
				_channel = channel;
				_service = service;
				_props = props;
			}

			/// <summary>
			/// Unregisters every adapter still in the map from the channel when the context is
			/// collected.
			/// </summary>
			~DeviceContext() {
				foreach ( var pair in m_listeners ) {
					_channel.RemoveEventListener(_service.GetName(), pair.Value);
				}
			}

			#region IDeviceContext Members

			/// <summary>
			/// A missing key yields an empty string, and that empty id is then what the commands
			/// below send.
			/// </summary>
			public string GetId() {
				if ( _props.ContainsKey("ID") )
					return _props["ID"] as string;
				return "";
			}

			public string GetParentId() {
				if ( _props.ContainsKey("ParentID") )
					return _props["ParentID"] as string;
				return "";
			}

			public string GetName() {
				if ( _props.ContainsKey("Name") )
					return _props["Name"] as string;
				return "";
			}

			public DeviceSignatures GetDeviceSignatures() {
				return _deviceSignatures;
			}

			public uint GetDeviceSignature(DeviceSignatures.SignatureTypes signatureType) {
				return _deviceSignatures.GetSignature(signatureType);	
			}

			/// <summary>
			/// Returns null both when the key is absent and when the stored value is not an
			/// IProcessContext.
			/// </summary>
			public IProcessContext GetProcess() {
				if (_props.ContainsKey("ProcessID"))
					return _props["ProcessID"] as IProcessContext;
				return null;
			}

			/// <summary>
			/// Returns an empty list when there are no properties or no MemoryIDs entry; each entry
			/// is cast to string, so a non-string entry throws.
			/// </summary>
			public List<string> GetMemories() {
				var ret = new List<string>();
				if ( _props != null ) {
					if ( _props.ContainsKey("MemoryIDs") ) {
						var list = _props["MemoryIDs"] as List<object>;
						foreach (var entry in list) {
							ret.Add((string)entry);
						}
					}
				}
				return ret;
			}

			/// <summary>
			/// Hands out the backing dictionary itself, so caller edits change what the getters
			/// above return.
			/// </summary>
			public Dictionary<string, object> GetProperties() {
				return _props;
			}

			public bool SetProperties(Dictionary<string, object> properties) {
				ErrorReport report;
				// An error report is published with Error severity, yet the returned bool is still
				// the channel's result.
				var ok = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] {GetId(), properties}, "setProperties", out report, -4711);
				if ( report != null )
					ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
				return ok;
			}

			public void AddListener(IDeviceListener listener) {
				var jlist = new DeviceEventListener(listener);
				// The adapter is registered on the channel first and only then recorded in the
				// map.
				_channel.AddEventListener(_service.GetName(), jlist);
				m_listeners.Add(listener, jlist);
			}

			public void RemoveListener(IDeviceListener listener) {
				IEventListener jlist;
				// A listener that was never added is silently ignored.
				if ( m_listeners.TryGetValue(listener, out jlist) ) {
					_channel.RemoveEventListener(_service.GetName(), jlist);
					m_listeners.Remove(listener);
				}
			}

			public bool StartSession(SessionType session, string deviceId, out IStatus status) {
				// Sends the caller's deviceId rather than GetId(), and the session as its enum
				// name. Signatures from the reply are merged before the status is checked, while
				// the session type changes only on success.
				var ret = ((AbstractChannel)_channel).DoCommand<Dictionary<string, object>>(_service, "startSession", new object[] {deviceId, session.ToString()}, out status);	
				_deviceSignatures.AddSignatures(ret);					
				if ( status.IsOk() )
					_sessionType = session;
				return status.IsOk();
			}

			public bool EndSession() {
				ErrorReport report;
				var ok = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] {GetId()}, "endSession", out report, -4711);
				// The session type is cleared whatever the outcome of the call.
				_sessionType = SessionType.NoSession;
				if ( report != null )
					ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
				return ok;
			}

			public SessionType GetSessionType() {
				return _sessionType;
			}

			/// <summary>
			/// Switches the device into the mode and returns the mode the backend reports; null on
			/// failure, which is reported.
			/// </summary>
			public string SetMode(string mode) {
				IStatus status;
				var ret = ((AbstractChannel)_channel).DoCommand<string>(_service, "setMode", new object[] {GetId(), mode}, out status);
				if ( status.IsOk() )
					return ret;
				ATServiceProvider.StatusService.ReportStatus(status);
				return null;
			}

			public bool Erase(Dictionary<string, int> erasedata, out IStatus status) {
				ErrorReport report;
				// Erase uses the dedicated ERASE_TIMEOUT instead of the value the other calls
				// pass.
				var ok = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] {GetId(), erasedata}, "erase", out report, TCFConstants.ERASE_TIMEOUT);
				// The status goes back to the caller and is not published centrally, unlike
				// SetProperties and EndSession.
				status = (report != null) ? report.ToStatusObject(StatusSeverity.Error) : s_statusOk;
				return ok;
			}

			public bool SpecialOperation(DeviceSpecialOperation operation, out IStatus status) {
				ErrorReport report;
				// The operation is sent as its integer value.
				var ok = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] {GetId(), (int)operation}, "specialOperation", out report, -4711);
				status = (report != null) ? report.ToStatusObject(StatusSeverity.Error) : s_statusOk;
				return ok;
			}

			public object getProperty(DeviceProperty prop, out IStatus status) {
				// The status is returned untouched and not reported; the value is whatever object
				// the reply held.
				var o = ((AbstractChannel)_channel).DoCommand<object>(_service, "getProperty", new object[] {GetId(), (int)prop}, out status);
				return o;
			}

			#endregion
		}

		#endregion

		/// <summary>
		/// Shared with every DeviceContext this proxy creates, including those built from events.
		/// </summary>
		private readonly IChannel channel;

		public DeviceProxy(IChannel channel) {
			this.channel = channel;
		}

		#region IService Members

		public string GetName() {
			// This name identifies the service in commands and is the key under which all
			// listeners are registered on the channel.
			return "Device";
		}

		#endregion

		#region IDeviceService Members

		public IDeviceContext GetContext(string contextId) {
			IStatus status;
			// On success the returned map becomes the new context's backing property store.
			var props = ((AbstractChannel)channel).DoCommand<Dictionary<string, object>>(this, "getContext", new object[] {contextId}, out status);

			if ( status.IsOk() )
				return new DeviceContext(channel, this, props);
			ATServiceProvider.StatusService.ReportStatus(status);
			return null;
		}

		public List<object> GetAvailableApplets(string dev) {
			IStatus status;
			var props = ((AbstractChannel)channel).DoCommand<List<object>>(this, "getAvailableApplets", new object[] {dev}, out status);

			if ( status.IsOk() )
				return props;
			ATServiceProvider.StatusService.ReportStatus(status);
			return null;
		}

		public List<string> GetChildren(string id) {
			IStatus status;
			// On failure the status is published and null is returned instead of an empty list.
			var list = ((AbstractChannel)channel).DoStringListCommand(this, "getChildren", new object[] {id}, out status);
			if ( status.IsOk() )
				return list;
			ATServiceProvider.StatusService.ReportStatus(status);
			return null;
		}

		public string GetDeviceConfigurationFile(string deviceName) {
			IStatus status;
			var file = ((AbstractChannel)channel).DoCommand<string>(this, "getDeviceConfigurationFile", new object[] {deviceName}, out status);
			if ( status.IsOk() )
				return file;
			ATServiceProvider.StatusService.ReportStatus(status);
			return null;
		}

		/// <summary>
		/// Same scheme as the per-context map: the caller's listener is the key and the channel
		/// adapter is the value.
		/// </summary>
		private readonly Dictionary<IDeviceServiceListener, IEventListener> m_serviceListeners = new Dictionary<IDeviceServiceListener, IEventListener>();

		public void AddListener(IDeviceServiceListener listener) {
			var jlist = new DeviceServiceEventListener(this, listener);
			channel.AddEventListener(GetName(), jlist);
			m_serviceListeners.Add(listener, jlist);
		}

		public void RemoveListener(IDeviceServiceListener listener) {
			IEventListener jlist;
			if ( m_serviceListeners.TryGetValue(listener, out jlist) ) {
				channel.RemoveEventListener(GetName(), jlist);
				m_serviceListeners.Remove(listener);
			}
		}

		/// <summary>
		/// Passes on the Device service's contextAdded/Changed (lists of property maps) and
		/// contextRemoved (a list of ids) events; other events are left to the context listeners.
		/// </summary>
		private class DeviceServiceEventListener : IEventListener {
			private readonly DeviceProxy m_proxy;
			private readonly IDeviceServiceListener m_listener;

			public DeviceServiceEventListener(DeviceProxy proxy, IDeviceServiceListener listener) {
				m_proxy = proxy;
				m_listener = listener;
			}

			public void Event(string name, byte[] data) {
				object[] parts = JSON.ParseSequence(data);
				if ( name.Equals("contextAdded") || name.Equals("contextChanged") ) {
					// Each property map is wrapped in a new DeviceContext, so contexts from events
					// are separate objects from those returned by GetContext.
					var contexts = ((List<object>)parts[0]).ConvertAll(p => (IDeviceContext)new DeviceContext(m_proxy.channel, m_proxy, p as Dictionary<string, object>));
					if ( name.Equals("contextAdded") )
						m_listener.ContextAdded(contexts);
					else
						m_listener.ContextChanged(contexts);
				} else if ( name.Equals("contextRemoved") ) {
					// Ids are passed on as the ToString form of each list element.
					m_listener.ContextRemoved(((List<object>)parts[0]).ConvertAll(o => o.ToString()));
				}
			}
		}

		public List<string> GetSupportedDevices() {
			IStatus status;
			// Takes no arguments, so an empty argument array is sent.
			var list = ((AbstractChannel)channel).DoStringListCommand(this, "getSupportedDevices", new object[0], out status);
			if ( status.IsOk() )
				return list;
			ATServiceProvider.StatusService.ReportStatus(status);
			return null;
		}

		#endregion
	}
}
