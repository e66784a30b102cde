using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using System.Collections.ObjectModel;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory;
using System.Collections.Generic;
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
	/// <summary>
	/// Lenient view of a memory context: absent keys give "", false or 0, and numbers go through
	/// Convert, so any numeric box is accepted.
	/// </summary>
	public class MemoryContext : IMemoryContext
	{
		private readonly IChannel _channel;
		private readonly IService _service;
		private readonly Dictionary<string, object> _props;

		public MemoryContext(IChannel channel, IService service, Dictionary<string, object> props)
		{
			_channel = channel;
			_service = service;
			_props = props;
		}

		/// <summary>
		/// Return context ID.
		/// ID is a string that identifies target memory context.OS provides a list
		/// of memory ranges that can be accessed and for each range an ID.
		/// </summary>
		public string GetID()
		{
			if(_props.ContainsKey("ID"))
				return (string)_props["ID"];
			// An empty string, not null, signals a missing ID.
			return "";
		}

		/// <summary>
		/// Return parent context ID.
		/// ID is a string that identifies target memory context.OS provides a list
		/// of memory ranges that can be accessed and for each range an ID.
		/// </summary>
		public string GetParentID()
		{
			throw new System.NotSupportedException();
		}

		/// <summary>
		/// Return process ID.
		/// ID is a string that identifies target process.
		/// </summary>
		public string GetProcessID()
		{
			if (_props.ContainsKey("ProcessID"))
				return (string)_props["ProcessID"];
			return "";
		}

		/// <summary>
		/// Check if memory is big endian.
		/// </summary>
		/// <returns>if target memory management use so-called "Motorola" big endian format.</returns>
		public bool IsBigEndian()
		{
			if(_props.ContainsKey("BigEndian"))
				return Convert.ToBoolean(_props["BigEndian"]);
			return false;
		}

		/// <summary>
		/// Return size in bits.
		/// </summary>
		public ulong GetAddressSize()
		{
			if(_props.ContainsKey("AddressSize"))
				return Convert.ToUInt64(_props["AddressSize"]);
			return 0;
		}

		/// <summary>
		/// Return context name.
		/// </summary>
		public string GetName()
		{
			if(_props.ContainsKey("Name"))
				return (string)_props["Name"];
			return "";
		}

		/// <summary>
		/// Return lower accessible bound security token.
		/// </summary>
		public ulong GetStartBound()
		{
			if(_props.ContainsKey("StartBound"))
				return Convert.ToUInt64(_props["StartBound"]);
			// A missing bound reads as 0, which cannot be told apart from a real bound of 0.
			return 0;
		}

		/// <summary>
		/// Return upper accessible bound security token.
		/// </summary>
		public ulong GetEndBound()
		{
			if(_props.ContainsKey("EndBound"))
				return Convert.ToUInt64(_props["EndBound"]);
			else
				return 0;
		}

		/// <summary>
		/// Return list of reported accessibility types. Can be subset of standard types
		/// mmu, cache, physical.
		/// </summary>
		public Collection<string> GetAccessTypes()
		{
			// This accessor, the parent ID and the property map are not supported here and throw
			// NotSupportedException.
			throw new System.NotSupportedException();
		}

		/// <summary>
		/// Return resource properties map. No standard properties are currently defined.
		/// </summary>
		public Dictionary<string, object> GetProperties()
		{
			throw new System.NotSupportedException();
		}
	}
}
