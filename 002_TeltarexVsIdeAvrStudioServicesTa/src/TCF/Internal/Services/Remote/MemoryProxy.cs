/*
 * Client-side proxy for the remote memory service: it turns context lookups, reads and writes into
 * channel commands, and turns incoming memoryChanged events into listener callbacks. Reads and
 * writes carry data as Base64 strings. Failed lookups are reported through the status service and
 * give null, while GetMemory and SetMemory hand their status back to the caller. AddListener,
 * RemoveListener and Event share one listener list under one lock, and the proxy stays registered
 * on the channel only while that list is non-empty. GetContext wraps replies in MemoryContext,
 * whose accessors fall back to defaults, whereas the nested MemContext reads its keys strictly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory;
using IMemoryContext = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory.IMemoryContext;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
	public class MemoryProxy : IMemory, IService, IEventListener
	{
		private IChannel channel;
		/// <summary>
		/// Guarded by locking on the list itself; its count decides when the proxy is attached to
		/// the channel's event stream.
		/// </summary>
		private List<IMemoryListener> m_listeners = new List<IMemoryListener>();

		public MemoryProxy(IChannel channel)
		{
			this.channel = channel;
		}

		#region IMemory
		
		/// <summary>
		/// Adds a listener for memory changes.
		/// </summary>
		/// <param name="listener">the listener to register.</param>
		public void AddListener(IMemoryListener listener)
		{
			lock (m_listeners) {
				// Register with the channel under the service name only for the first listener, so
				// each event is received once however many listeners are added.
				if (m_listeners.Count == 0)
					channel.AddEventListener(GetName(), this);
				m_listeners.Add(listener);
			}
		}

		/// <summary>
		/// Removes the memory changed listener and unregisters for events which
		/// is no longer interested in.
		/// </summary>
		/// <param name="listener">the memory changed listener which should be removed and unregistered.</param>
		public void RemoveListener(IMemoryListener listener)
		{
			lock (m_listeners) {
				m_listeners.Remove(listener);
				// The count is checked after the removal, so removing the sole listener detaches
				// the proxy from the channel.
				if (m_listeners.Count == 0)
					channel.RemoveEventListener(GetName(), this);
			}
		}

		public List<string> GetChildren(string contextId)
		{
			IStatus status;
			// The channel is used through AbstractChannel; on a non-OK status the error is
			// reported and null is returned rather than an empty list.
			var result = ((AbstractChannel)channel).DoStringListCommand(this, "getChildren", new object[] { contextId }, out status);

			if (status.IsOk())
				return result;
			ATServiceProvider.StatusService.ReportStatus(status);

			return null;
		}

		public byte[] GetMemory(string contextId, ulong address, int wordSize, int byteCount, int mode, out MemoryError[] errRanges)
		{
			IStatus status;
			return GetMemory(contextId, address, wordSize, byteCount, mode, out errRanges, out status);
		}

		public byte[] GetMemory(string contextId, ulong address, int wordSize, int byteCount, int mode, out MemoryError[] errRanges, out IStatus status)
		{
			errRanges = null;
			// Status starts as success, so the early null return for a null context or a negative
			// byte count, and the null returns from the catch blocks below, all leave it reporting
			// OK.
			status = new Status(20100, StatusResponse.OK, "Operation successful.");

			if (contextId == null || byteCount < 0)
			{
				return null;
			}

			var ac = (AbstractChannel)channel;
			object result;

			string res = "";
			// The first reply value is either the Base64 data string or a dictionary error report;
			// the out value carries the list of error ranges.
			object o = ac.DoCommand<object>(this, "get", new object[] { contextId, address, wordSize, byteCount, mode }, 1, out result);
			Type objType = o.GetType();
			// Only a value whose type is named String counts as data; anything else is treated as
			// an error report dictionary, and the read gives null with an error status.
			if (objType.Name == "String")
			{
				res = o.ToString();
			}
			else
			{
				Dictionary<string, object> data = (Dictionary<string, object>)o;
				ErrorReport errorReport = new ErrorReport("", (Dictionary<string, object>)o);
				status = GenerateCommandErrorStatus(errorReport);
				return null;
			}
			

			try
			{
				byte[] dataArray = null;
				// A null or empty data string leaves dataArray null while the error ranges are
				// still parsed.
				if (!string.IsNullOrEmpty(res))
					dataArray = Convert.FromBase64String(res);

				List<object> arr = (List<object>)result;
				// Each element of the error list must be a dictionary, and each one is parsed into
				// one MemoryError in the same order.
				errRanges = new MemoryError[arr.Count];
				for (int i = 0; i < arr.Count; i++)
				{
					Dictionary<string, object> err = (Dictionary<string, object>)arr[i];
					errRanges[i] = AbstractChannel.ParseResult<MemoryError>(err);
				}

				return dataArray;
			}
			catch (ArgumentNullException)
			{
				return null;
			}
			catch (FormatException)
			{
				return null;
			}
		}

		#region private static methods
		private static IStatus GenerateCommandErrorStatus(ErrorReport errorReport)
		{
			string message = "";

			// Code 131121 gets a fixed message about the security bit and chip erase; every other
			// code keeps the report's own message, and the code also goes into the returned
			// status.
			if (131121 == errorReport.GetErrorCode())
			{
				message += "Security Bit is set, memories are locked for external access\n";
				message += "Perform a Chip Erase command to enable programming.";
			}
			else
			{
				message = errorReport.Message;
			}

			return new Status(20100, StatusSeverity.Error, message, new System.Exception("Error in getting memory"), (long)errorReport.GetErrorCode());
		}
		#endregion

		public List<string> SetMemory(string contextId, ulong address, int wordSize, int byteCount, int mode, byte[] byteArray, out IStatus status)
		{
			if (contextId == null)
			{
				status = new Status(20100, StatusSeverity.Error, "no device context");
				return null;
			}

			// byteArray must be non-null, since Convert.ToBase64String throws on null; the Base64
			// text is sent after the byte count and mode.
			string data = Convert.ToBase64String(byteArray);

			var ac = (AbstractChannel)channel;
			var result = ac.DoStringListCommand(this, "set", new object[] { contextId, address, wordSize, byteCount, mode, data }, out status);

			return result;
		}

		public IMemoryContext GetContext(string contextId)
		{
			IStatus status;
			var result = ((AbstractChannel)channel).DoCommand<Dictionary<string, object>>(this, "getContext", new object[] { contextId }, out status);

			// On success the raw property dictionary is wrapped in a MemoryContext; on failure the
			// status is reported and null is returned.
			if (status.IsOk())
				return new MemoryContext(channel, this, result);

			ATServiceProvider.StatusService.ReportStatus(status);

			return null;
		}
		#endregion

		/// <summary>
		/// Returns the service name.
		/// </summary>
		public string GetName()
		{
			// This name is the key used for channel event registration in AddListener and
			// RemoveListener.
			return "Memory";
		}

		//
		// Utility functions that parse the result
		//
		#region private conversion methods
		private IMemoryContext[] ToContextArray(object o)
		{
			// Expects a Collection of dictionaries; a null input gives an empty array, not null.
			Collection<Dictionary<string, object>> ctxList = (Collection<Dictionary<string, object>>)o;

			if (ctxList == null)
				return new IMemoryContext[0];

			int i = 0;
			IMemoryContext[] ret = new IMemoryContext[ctxList.Count];
			foreach (Dictionary<string, object> ctx in ctxList)
			{
				ret[i++] = new MemContext(channel, this, ctx);
			}

			return ret;
		}

		private ulong[] ToSizeArray(object o)
		{
			Collection<Dictionary<string, object>> ctxList = (Collection<Dictionary<string, object>>)o;

			if (ctxList == null)
				return null;

			ulong[] ret = new ulong[ctxList.Count];
			int i = 0;
			foreach (Dictionary<string, object> ctx in ctxList)
			{
				// A missing size becomes 0, so positions stay aligned with the input: for three
				// contexts where only the second has size 8, the result is [0, 8, 0]. A present
				// size must be boxed as a ulong, or the unboxing cast throws.
				if (ctx.ContainsKey("size"))
				{
					var size = (ulong)ctx["size"];
					ret[i++] = size;
				}
				else
				{
					ret[i++] = 0;
				}
			}

			return ret;
		}

		private ulong[] ToAddrArray(object o)
		{
			Collection<Dictionary<string, object>> ctxList = (Collection<Dictionary<string, object>>)o;

			if (ctxList == null)
				return null;

			ulong[] ret = new ulong[ctxList.Count];
			int i = 0;
			foreach (Dictionary<string, object> ctx in ctxList)
			{
				// Unlike ToSizeArray, every entry must have an addr key holding a boxed ulong.
				ret[i++] = (ulong)ctx["addr"];
			}

			return ret;
		}

		private string[] ToStringArray(object o)
		{
			if (o == null)
				return null;

			var list = new List<string>();
			var col = (List<object>)o;

			foreach (object val in col)
			{
				// Each element is turned into text by ToString, so non-string values appear in
				// their string form.
				list.Add(val.ToString());
			}

			return list.ToArray();
		}
		#endregion  

		#region Internal Memory Context
		/// <summary>
		/// Strict view over the property dictionary: only AddressSize and BigEndian have defaults.
		/// The other getters throw KeyNotFoundException when their key is missing, and the unboxing
		/// casts need the exact stored type.
		/// </summary>
		class MemContext : IMemoryContext
		{
			private Dictionary<string, object> props;
			private readonly IChannel channel;
			private readonly IService service;

			public MemContext(IChannel channel, IService service, Dictionary<string, object> props)
			{
				this.props = props;
				this.channel = channel;
				this.service = service;
			}

			public string GetID()
			{
				return (string)props["ID"];
			}

			public string GetParentID()
			{
				return (string)props["ParentID"];
			}

			public ulong GetAddressSize()
			{
				if (!props.ContainsKey("AddressSize"))
				{
					return 0;
				}

				return (ulong)props["AddressSize"];
			}

			public string GetProcessID()
			{
				return (string)props["ProcessID"];
			}

			public bool IsBigEndian()
			{
				if (!props.ContainsKey("BigEndian"))
				{
					return false;
				}

				return (bool)props["BigEndian"];
			}

			public Collection<string> GetAccessTypes()
			{
				return (Collection<string>)props["AccessTypes"];
			}

			public ulong GetEndBound()
			{
				return (ulong)props["EndBound"];
			}

			public string GetName()
			{
				return (string)props["Name"];
			}

			public ulong GetStartBound()
			{
				return (ulong)props["StartBound"];
			}

			public Dictionary<string, object> GetProperties()
			{
				// Returns the same dictionary instance the context was built with, so changes made
				// through it are seen by the getters.
				return props;
			}

			public override string ToString()
			{
				return "[Memory Context " + props.ToString() + "]";
			}

		}
		#endregion

		public void Event(string name, byte[] data)
		{
			try
			{
				// Only memoryChanged events are handled. An event must carry exactly two values,
				// and listeners receive the first one as a string, or null if it is not a string.
				if (name.Equals("memoryChanged"))
				{
					Object[] args = JSON.ParseSequence(data);
					if (args.Length != 2) return;
					lock (m_listeners) {
						// Listeners are called in registration order while the lock is held.
						m_listeners.ForEach(z => z.OnMemoryChanged(args[0] as string));
					}
				}
			}
			catch (Exception e)
			{
				// Any parse or listener exception is reported through the status service instead
				// of propagating to the channel.
				ATServiceProvider.StatusService.ReportStatus(new Status(20100, StatusSeverity.Error, "Failed to parse memory change event", e));
			}
		}
	}
}
