// Stand-in for the backend's tool and device layer: one simulated debugger/programmer (type,
// serial number, USB ids, firmware, target supply) wired to one simulated AVR device whose
// memories (flash, EEPROM, fuses, lock bits, signature) are byte arrays. It serves the Tool,
// Device, Memory and Stream commands of the target service and the Diagnostics echoes, and hands
// Modules to ModuleService. Replies are error-first ([error|null, result]), but for Memory get
// ([data|error, error ranges]) and Diagnostics echo/echoFP ([the value sent]); errors are
// {Code, Format, Time}.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace TcfBackend
{
	public class SimulatedTarget
	{
		public const string ToolType = "com.teltarex.avrdbg.tool.jtagice3plus";
		public const string ToolName = "Teltarex ICE";
		public const string SerialNumber = "J41800094012";
		public const long UsbVendorId = 0x03EB;
		public const long UsbProductId = 0x2140;
		public const string DeviceName = "TXmega32";
		public const uint Signature = 0x1E9531;
		public const int FlashPageSize = 128;

		public class Memory
		{
			public string Id;
			public string Name;
			public byte[] Data;
			public bool IsFlash;
			public bool ReadOnly;
		}

		public class TcfException : Exception
		{
			public readonly int Code;

			public TcfException(int code, string message) : base(message)
			{
				Code = code;
			}

			public Dictionary<string, object> Report()
			{
				return new Dictionary<string, object> {
					{ "Code", Code }, { "Format", Message },
					{ "Time", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds } };
			}
		}

		public const int ErrOther = 1, ErrInvContext = 16, ErrInvAddress = 17, ErrUnsupported = 23, ErrSecurity = 131121;

		private readonly TcfServer _server;
		private readonly ModuleService _modules;
		public readonly List<Memory> Memories;
		public string FirmwareVersion = "1.30";
		public string BundledFirmwareVersion = "1.30";
		public double TargetVoltage = 3.3;
		public uint LogBits;
		public bool PollingForTools;

		private int _nextId;
		private string _toolContextId;
		private bool _connected;
		private Dictionary<string, object> _toolProps;
		private string _deviceContextId;
		private string _session;

		public SimulatedTarget(TcfServer server)
		{
			_server = server;
			_modules = new ModuleService(this);
			Memories = new List<Memory> {
				NewMemory("prog", 32 * 1024, 0xFF, true),
				NewMemory("eeprom", 1024, 0xFF, false),
				new Memory { Id = "mem.fuses", Name = "fuses", Data = new byte[] { 0x62, 0xD9, 0xFF } },
				NewMemory("lockbits", 1, 0xFF, false),
				new Memory { Id = "mem.signatures", Name = "signatures", ReadOnly = true,
					Data = BitConverter.GetBytes(Signature).Take(3).Reverse().ToArray() } };
		}

		private static Memory NewMemory(string name, int size, byte fill, bool flash)
		{
			var data = new byte[size];
			for (int i = 0; i < size; i++)
				data[i] = fill;
			return new Memory { Id = "mem." + name, Name = name, Data = data, IsFlash = flash };
		}

		public Memory Find(string name)
		{
			return Memories.First(m => m.Name == name);
		}

		/// <summary>Runs one command; null means the command is unknown (sent back as N).</summary>
		public object[] Command(string service, string name, object[] args)
		{
			lock (this)
			{
				if (LogBits != 0)
					Console.Error.WriteLine("TCF C " + service + " " + name + " " + JsonConvert.SerializeObject(args));
				try
				{
					if (service == "Modules")
						return _modules.Command(name, args);
					if (service == "Memory")
						return MemoryCommand(name, args);
					if (service == "Diagnostics")
						return DiagnosticsCommand(name, args);
					object result = ToolOrDeviceCommand(service + "." + name, args);
					return result == null ? null : new[] { null, result };
				}
				catch (Exception x)
				{
					var e = x as TcfException ?? new TcfException(ErrOther, x.Message);
					// A failed Memory get replies with only two values, the error report in the
					// data's place and an empty list of error addresses, whereas a TCF Memory get
					// reply carries three values: the data, an error report and the error
					// addresses.
					if (service == "Memory" && name == "get")
						return new object[] { e.Report(), new List<object>() };
					return new object[] { e.Report(), null };
				}
			}
		}

		/// <summary>echo sends back its string and echoFP its number as a double.</summary>
		private static object[] DiagnosticsCommand(string name, object[] args)
		{
			switch (name)
			{
				case "echo":
					return new[] { args[0] };
				case "echoFP":
					return new object[] { Convert.ToDouble(args[0]) };
			}
			return null;
		}

		private object ToolOrDeviceCommand(string command, object[] args)
		{
			switch (command)
			{
				case "Tool.getAttachedTools":
					string type = Str(args, 0);
					var list = new List<object>();
					if (string.IsNullOrEmpty(type) || type == ToolType)
						list.Add(new Dictionary<string, object> {
							{ "ToolType", ToolType }, { "ConnectionType", "usb" },
							{ "ConnectionProperties", new Dictionary<string, object> {
								{ "SerialNumber", SerialNumber }, { "UsbVendorId", UsbVendorId },
								{ "UsbProductId", UsbProductId }, { "Type", "usb" } } } });
					return list;
				case "Tool.pollForTools":
					PollingForTools = Convert.ToBoolean(args[0]);
					return true;
				case "Tool.setupTool":
					var props = args.Length > 2 ? args[2] as Dictionary<string, object> : null;
					object serial = null;
					if (Str(args, 0) != ToolType || props == null || !props.TryGetValue("SerialNumber", out serial) || (string)serial != SerialNumber)
						throw new TcfException(131079, "Failed to attach to tool: no " + Str(args, 0) + " with serial number " + serial);
					if (_toolContextId == null)
					{
						_toolContextId = "tool." + ++_nextId;
						_toolProps = new Dictionary<string, object> { { "CanSetTargetVoltage", true } };
					}
					return _toolContextId;
				case "Tool.getContext":
					CheckTool(args);
					var ctx = new Dictionary<string, object>(_toolProps) {
						{ "ID", _toolContextId }, { "ParentID", "" }, { "Name", ToolName } };
					if (_deviceContextId != null)
						ctx["DeviceId"] = _deviceContextId;
					return ctx;
				case "Tool.connect":
					CheckTool(args);
					_connected = true;
					return true;
				case "Tool.disconnect":
					CheckTool(args);
					_connected = false;
					_session = null;
					return true;
				case "Tool.tearDownTool":
					CheckTool(args);
					_connected = false;
					_session = null;
					_toolContextId = null;
					_deviceContextId = null;
					return true;
				case "Tool.setProperties":
					CheckTool(args);
					SetToolProperties((Dictionary<string, object>)args[1]);
					return true;
				case "Tool.getTargetVoltage":
					CheckTool(args);
					return TargetVoltage;
				case "Tool.checkFirmware":
					CheckTool(args);
					return new Version(FirmwareVersion) >= new Version(BundledFirmwareVersion);
				case "Tool.selfTest":
					CheckConnected(args);
					string error = new Version(FirmwareVersion) < new Version(BundledFirmwareVersion) ? "Firmware " + FirmwareVersion + " is out of date"
						: TargetVoltage < 0 || TargetVoltage > 5.5 ? "Target supply reads " + TargetVoltage + " V" : "";
					return new Dictionary<string, object> { { "SelfTestPassed", error.Length == 0 ? "True" : "False" }, { "ErrorMessage", error } };
				case "Device.getContext":
					CheckDevice(args);
					return new Dictionary<string, object> {
						{ "ID", _deviceContextId }, { "ParentID", _toolContextId }, { "Name", _toolProps["DeviceName"] },
						{ "MemoryIDs", Memories.Select(m => (object)m.Id).ToList() } };
				case "Device.startSession":
					return StartSession(args);
				case "Device.endSession":
					CheckDevice(args);
					_session = null;
					return true;
				case "Device.erase":
					CheckDevice(args);
					Erase(Convert.ToInt32(((Dictionary<string, object>)args[1])["Type"]));
					return true;
				case "Device.getProperty":
					CheckDevice(args);
					if (Convert.ToInt32(args[1]) != 0)
						throw new TcfException(ErrUnsupported, "Unknown device property " + args[1]);
					return IsLocked();
				case "Stream.setLogBits":
					LogBits = Convert.ToUInt32(args[0]);
					return string.Format("0x{0:X8}", LogBits);
			}
			return null;
		}

		private void SetToolProperties(Dictionary<string, object> props)
		{
			bool wasPowered = TargetVoltage > 0;
			foreach (var kv in props)
				_toolProps[kv.Key] = kv.Value;
			object value;
			if (props.TryGetValue("DeviceName", out value) && _deviceContextId == null)
				_deviceContextId = "dev." + ++_nextId;
			if (props.TryGetValue("TargetVoltage", out value))
			{
				TargetVoltage = Convert.ToDouble(value);
				_toolProps.Remove("TargetVoltage");
				if (wasPowered != TargetVoltage > 0)
					_server.SendEvent("Device", "powerStateChanged", _deviceContextId ?? _toolContextId, TargetVoltage > 0 ? "True" : "False");
			}
		}

		private Dictionary<string, object> StartSession(object[] args)
		{
			CheckDevice(args);
			if (!_connected)
				throw new TcfException(ErrOther, "Tool is not connected");
			if (TargetVoltage < 1.6)
				throw new TcfException(ErrOther, "Target voltage " + TargetVoltage + " V is too low to enter programming mode");
			if ((string)_toolProps["DeviceName"] != DeviceName)
				throw new TcfException(ErrOther, string.Format("Unexpected signature {0:X8} read from device", Signature));
			_session = Str(args, 1);
			object iface, extReset;
			var ifaceProps = _toolProps.TryGetValue("InterfaceProperties", out iface) ? iface as Dictionary<string, object> : null;
			if (ifaceProps != null && ifaceProps.TryGetValue("JtagEnableExtResetOnStartSession", out extReset) && Convert.ToBoolean(extReset))
			{
				_server.SendEvent("Device", "externalReset", _deviceContextId, "True");
				_server.SendEvent("Device", "externalReset", _deviceContextId, "False");
			}
			return new Dictionary<string, object> { { "DeviceId", (long)Signature } };
		}

		/// <summary>Erase types: 0 chip (flash, EEPROM, lock bits), 2 application flash, 4 EEPROM.</summary>
		private void Erase(int type)
		{
			if (!_connected)
				throw new TcfException(ErrOther, "Tool is not connected");
			var erased = type == 0 ? new[] { "prog", "eeprom", "lockbits" } : type == 2 ? new[] { "prog" } : type == 4 ? new[] { "eeprom" } : null;
			if (erased == null)
				throw new TcfException(ErrUnsupported, "Erase type " + type + " is not supported by " + DeviceName);
			foreach (var name in erased)
			{
				var data = Find(name).Data;
				for (int i = 0; i < data.Length; i++)
					data[i] = 0xFF;
			}
		}

		public bool IsLocked()
		{
			return (Find("lockbits").Data[0] & 0x03) != 0x03;
		}

		private object[] MemoryCommand(string name, object[] args)
		{
			switch (name)
			{
				case "getChildren":
					var ids = Str(args, 0) == _deviceContextId && _deviceContextId != null ? Memories.Select(m => (object)m.Id).ToList() : new List<object>();
					return new object[] { null, ids };
				case "getContext":
					var mem = GetMemory(Str(args, 0));
					return new object[] { null, new Dictionary<string, object> {
						{ "ID", mem.Id }, { "ParentID", _deviceContextId }, { "ProcessID", _deviceContextId }, { "Name", mem.Name },
						{ "BigEndian", false }, { "AddressSize", 4 }, { "StartBound", 0 }, { "EndBound", mem.Data.Length - 1 },
						{ "AccessTypes", new List<object> { mem.ReadOnly ? "read" : "readwrite" } } } };
				case "get":
					var src = Access(args, false);
					var data = new byte[Convert.ToInt32(args[3])];
					Array.Copy(src.Data, Convert.ToInt64(args[1]), data, 0, data.Length);
					return new object[] { Convert.ToBase64String(data), new List<object>() };
				case "set":
					var dst = Access(args, true);
					var bytes = Convert.FromBase64String((string)args[5]);
					Write(dst, Convert.ToInt64(args[1]), bytes, 0, bytes.Length, dst.IsFlash);
					return new object[] { null, new List<object>() };
			}
			return null;
		}

		/// <summary>Checks a Memory get/set: a session, a known memory, the range, the lock bits.</summary>
		private Memory Access(object[] args, bool write)
		{
			var mem = RequireSession(Str(args, 0));
			// Of the Memory get and set arguments, only the address, the size and the set data are
			// read; the word size and mode arguments are ignored, so the TCF mode flags for
			// continuing past errors and for verifying have no effect here, unlike in the TCF
			// Memory service.
			long address = Convert.ToInt64(args[1]), count = Convert.ToInt64(args[3]);
			if (address < 0 || count < 0 || address + count > mem.Data.Length)
				throw new TcfException(ErrInvAddress, string.Format("Address range 0x{0:X}+{1} is outside {2}", address, count, mem.Name));
			if (write && mem.ReadOnly)
				throw new TcfException(ErrInvAddress, mem.Name + " is read-only");
			if (!write && IsLocked() && (mem.IsFlash || mem.Name == "eeprom"))
				throw new TcfException(ErrSecurity, "Memories are locked by the lock bits");
			return mem;
		}

		public Memory RequireSession(string memoryId)
		{
			var mem = GetMemory(memoryId);
			if (_session == null)
				throw new TcfException(ErrOther, "Device is not in a programming or debugging session");
			return mem;
		}

		private Memory GetMemory(string id)
		{
			var mem = _deviceContextId == null ? null : Memories.FirstOrDefault(m => m.Id == id);
			if (mem == null)
				throw new TcfException(ErrInvContext, "Unknown memory context " + id);
			return mem;
		}

		/// <summary>Flash written without an erase can only clear bits, as real flash does.</summary>
		public static void Write(Memory mem, long address, byte[] data, int offset, int count, bool noErase)
		{
			for (int i = 0; i < count; i++)
				mem.Data[address + i] = noErase ? (byte)(mem.Data[address + i] & data[offset + i]) : data[offset + i];
		}

		private void CheckTool(object[] args)
		{
			if (_toolContextId == null || Str(args, 0) != _toolContextId)
				throw new TcfException(ErrInvContext, "Unknown tool context " + Str(args, 0));
		}

		private void CheckConnected(object[] args)
		{
			CheckTool(args);
			if (!_connected)
				throw new TcfException(ErrOther, "Tool is not connected");
		}

		private void CheckDevice(object[] args)
		{
			if (_deviceContextId == null || Str(args, 0) != _deviceContextId)
				throw new TcfException(ErrInvContext, "Unknown device context " + Str(args, 0));
		}

		internal static string Str(object[] args, int i)
		{
			return args.Length > i ? args[i] as string : null;
		}
	}
}
