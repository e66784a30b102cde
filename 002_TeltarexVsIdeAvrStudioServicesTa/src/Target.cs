using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Device;
using Teltarex.Studio.Services.Tool;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// The common part of a debug and a programming target: one device on one tool. It holds the
	/// proxies made on the tool's channel, the selected device and its device context.
	/// </summary>
	public class Target : ITarget
	{
		public delegate void TargetMethodDelegate(Target target, object argument);

		public const string OperationStatusOk = "OK";
		public const string OperationStatusFailed = "Failed!";
		public const string OperationStatusCancelled = "Cancelled";

		// The read id follows the marker after one separator, e.g. "Unexpected JTAG ID 0x4970203F".
		private static readonly Regex signatureInMessage = new Regex(@"Unexpected (signature|Chip Identifier|JTAG ID).(?:0x)?([0-9A-Fa-f]{1,8})");

		private IDeviceContext deviceContext;
		private DeviceSignatures sessionSignatures;

		/// <summary>
		/// The project's settings for the device, handed on by KnownTool.SetSavedTargetAttributes.
		/// </summary>
		public Dictionary<string, object> debugProperties = new Dictionary<string, object>();
		public Dictionary<string, object> ifaceProperties = new Dictionary<string, object>();

		public IModuleProxy moduleProxy;

		/// <summary>
		/// Reports external resets and power changes of the device while a session runs.
		/// </summary>
		protected readonly IDeviceListener deviceListener = new DeviceListener();

		/// <summary>
		/// Counts the target's state changes; caches taken at an older age are stale. It starts
		/// ahead of a cache that has never been filled.
		/// </summary>
		protected int targetAge = 1;

		public Target(KnownTool tool)
			: this(tool, null, null, null, null, null, ATServiceProvider.DeviceService)
		{
			AbstractChannel channel = KnownTool.GetChannel();
			if (channel != null)
			{
				moduleProxy = new ModuleProxy(channel);
				Memory = KnownTool.GetMemoryService();
			}
		}

		public Target(KnownTool tool, Connection toolconnection, IToolInfo toolInfo, IDeviceService deviceProxy,
					  IModuleProxy moduleProxy, IMemory memoryProxy, IDeviceInfoService deviceService)
		{
			// Without a tool, one is made of the connection, info and device proxy; it has no peer,
			// so no channel and none of the proxies below.
			KnownTool = tool ?? new KnownTool(null, deviceProxy, toolconnection, toolInfo);
			this.moduleProxy = moduleProxy;
			Memory = memoryProxy;
			DeviceService = deviceService;

			AbstractChannel channel = KnownTool.GetChannel();
			if (channel != null)
			{
				ExpressionsProxy = new ExpressionsProxy(channel);
				StackTraceProxy = new StackTraceProxy(channel);
				SymbolsProxy = new SymbolsProxy(channel);
				LineNumbersProxy = new CachingLineNumberService(KnownTool.GetLineNumberService());
				ProcessesProxyObject = new ProcessesProxy(channel);
				TraceProxy = new TraceProxy(channel);
			}
		}

		#region Tool and proxies

		public KnownTool KnownTool { get; private set; }

		public IKnownTool Tool
		{
			get { return KnownTool; }
		}

		/// <summary>
		/// The tool's name and serial number, e.g. "JTAGICE3 (J30200001234)".
		/// </summary>
		public string Name
		{
			get { return KnownTool.Name; }
		}

		public TargetStateEnum TargetState { get; set; }

		public IMemory Memory { get; set; }

		public ExpressionsProxy ExpressionsProxy { get; private set; }

		public StackTraceProxy StackTraceProxy { get; private set; }

		public SymbolsProxy SymbolsProxy { get; private set; }

		public LineNumbersProxy LineNumbersProxy { get; private set; }

		public ProcessesProxy ProcessesProxyObject { get; private set; }

		public ITcfTraceService TraceProxy { get; private set; }

		public IProcessContext ProcessContext { get; set; }

		/// <summary>
		/// The id of the launched process, or null when no process runs.
		/// </summary>
		public string ProcessesContextid
		{
			get { return ProcessContext == null ? null : ProcessContext.getID(); }
		}

		/// <summary>
		/// Sends the queued expression disposals and drops the cached memory and line lookups.
		/// </summary>
		public void FlushProxies()
		{
			if (ExpressionsProxy != null)
				ExpressionsProxy.Flush();
			InvalidateCaches();
			CachingLineNumberService lines = LineNumbersProxy as CachingLineNumberService;
			if (lines != null)
				lines.Flush();
		}

		/// <summary>
		/// Called when the target ran, stopped or had its registers or memory changed: cached
		/// stacks and memory no longer hold.
		/// </summary>
		public void InvalidateCaches()
		{
			lock (this)
			{
				targetAge++;
			}
			CachingMemoryService memory = Memory as CachingMemoryService;
			if (memory != null)
				memory.Flush();
		}

		#endregion

		#region Device

		public IDeviceInfoService DeviceService { get; private set; }

		public IDevice Device { get; set; }

		public DeviceSignatures DeviceSignatures { get; set; }

		/// <summary>
		/// The interface the project chose for the device when it was registered with the tool.
		/// </summary>
		public string Interface
		{
			get
			{
				CoreProperties props = Device == null ? null : KnownTool.GetDeviceDebugInfo(Device.Name);
				return props == null ? null : props.Iface;
			}
		}

		/// <summary>
		/// The backend's context of the device. A refresh gives a new context object for the same
		/// id, without the signatures its session start read; those are kept for
		/// DoesSignatureMatch.
		/// </summary>
		public IDeviceContext DeviceContext
		{
			get { return deviceContext; }
			set
			{
				if (value == null || deviceContext == null || value.GetId() != deviceContext.GetId())
					sessionSignatures = null;
				else if (deviceContext.GetDeviceSignatures().Count > 0)
					sessionSignatures = deviceContext.GetDeviceSignatures();
				deviceContext = value;
			}
		}

		public string DeviceContextId
		{
			get { return deviceContext == null ? null : deviceContext.GetId(); }
		}

		/// <summary>
		/// Selects the device by name; the status tells when the device is unknown.
		/// </summary>
		public void SetDevice(string deviceName, out IStatus status)
		{
			IDevice device = DeviceService == null ? null : DeviceService.GetDeviceFromName(deviceName);
			if (device == null)
			{
				status = StatusUtil.CreateErrorStatus("Unknown device: '" + deviceName + "'.");
				return;
			}
			if (Device == null || Device.Name != device.Name)
			{
				DeviceContext = null;
				DeviceSignatures = null;
			}
			Device = device;
			status = KnownTool.OkStatus;
		}

		/// <summary>
		/// Checks that the device is known and that the tool has the interface. A null interface
		/// leaves the choice to the tool.
		/// </summary>
		public IStatus ValidateInterfaceAndDevice(string targetInterface, string deviceName)
		{
			if (string.IsNullOrEmpty(deviceName))
				return StatusUtil.CreateErrorStatus("No device selected.");
			IDevice device = DeviceService == null ? null : DeviceService.GetDeviceFromName(deviceName);
			if (device == null)
				return StatusUtil.CreateErrorStatus("Unknown device: '" + deviceName + "'.");
			if (targetInterface == null)
				return KnownTool.OkStatus;

			InterfaceName iface = new InterfaceName(targetInterface);
			if (!iface.IsValidInterface())
				return StatusUtil.CreateErrorStatus("Unknown interface: '" + targetInterface + "'.");
			// The tool's own list of interfaces spells debugWIRE "DW".
			string toolName = iface.Current == ToolDeviceInterfaceName.DebugWire ? "DW" : iface.Current;
			if (!KnownTool.ToolSdk.SupportsInterface(toolName))
				return StatusUtil.CreateErrorStatus("The tool has no " + iface.Current + " interface.");
			return KnownTool.OkStatus;
		}

		/// <summary>
		/// Tells if the signature read from the part belongs to the selected device. With a message,
		/// the signature is the one the tool reported there ("Unexpected signature ..."); without,
		/// it is the one the device context read. checksumDevice names the part the signature
		/// belongs to, or is null when no known part has it.
		/// </summary>
		public bool DoesSignatureMatch(string message, out string checksumDevice)
		{
			checksumDevice = null;
			DeviceSignatures signatures = new DeviceSignatures();
			if (message != null)
			{
				foreach (Match match in signatureInMessage.Matches(message))
				{
					uint value = Convert.ToUInt32(match.Groups[2].Value, 16);
					signatures.AddSignature(match.Groups[1].Value == "JTAG ID" ? DeviceSignatures.SignatureTypes.JtagId : DeviceSignatures.SignatureTypes.DeviceId, value);
				}
			}
			else if (DeviceContext != null && DeviceContext.GetDeviceSignatures().Count > 0)
				signatures = DeviceContext.GetDeviceSignatures();
			else if (sessionSignatures != null)
				signatures = sessionSignatures;

			IDevice readDevice = null;
			uint signature = signatures.GetSignature(DeviceSignatures.SignatureTypes.DeviceId);
			if (signature != 0)
				readDevice = DeviceService.GetDeviceFromDeviceId(signature);
			signature = signatures.GetSignature(DeviceSignatures.SignatureTypes.JtagId);
			if (readDevice == null && signature != 0)
				readDevice = DeviceService.GetDeviceFromJtagId(signature & 0x0FFFFFFF);
			if (readDevice == null)
				return false;

			checksumDevice = readDevice.Name;
			return Device != null && Device.Name == readDevice.Name;
		}

		#endregion

		#region Memory

		/// <summary>
		/// The memory context id of the device's memory with the given name, or null.
		/// </summary>
		public virtual string GetMemType(string memName)
		{
			List<string> memories = DeviceContext == null ? null : DeviceContext.GetMemories();
			if (memories == null || Memory == null)
				return null;
			return memories.FirstOrDefault(id =>
			{
				var context = Memory.GetContext(id);
				return context != null && context.GetName() == memName;
			});
		}

		public virtual string hmGetAddressSpaceName(string memoryType)
		{
			return GetMemType(memoryType);
		}

		/// <summary>
		/// Reads memory; errors lists the ranges the tool could not read.
		/// </summary>
		public byte[] GetMemory(string memoryContextId, ulong address, int wordSize, int byteCount, int mode, out MemoryErrorRange[] errors)
		{
			MemoryError[] memoryErrors;
			byte[] data = Memory.GetMemory(memoryContextId, address, wordSize, byteCount, mode, out memoryErrors);
			errors = memoryErrors == null ? new MemoryErrorRange[0] : memoryErrors.Select(e => new MemoryErrorRange(e.addr, e.size, e.msg)).ToArray();
			return data;
		}

		#endregion
	}
}
