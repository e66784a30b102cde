/*
 * Collects the string names used by the Tool service: the service name, tool state and connection
 * type values, top-level property keys, and slash-separated paths into the interface and board
 * property groups. The top-level values are const and are fixed at compile time into callers. The
 * path keys are static readonly, so they are read at run time and cannot serve as case labels or
 * attribute arguments.
 */
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Tool service name, tool states, connection types and tool property keys.
	/// </summary>
	public static class ToolConstants {
		/// <summary>
		/// Tool state values are plain strings, so under ordinary comparison they match only with
		/// exact casing; "ready" does not equal TOOL_STATE_READY.
		/// </summary>
		public const String TOOL_STATE_IDLE  = "Idle";
		public const String TOOL_STATE_READY = "Ready";
		public const String TOOL_STATE_BUSY  = "Busy";

		/// <summary>
		/// These name the kinds of connection; "None" is a value of its own, distinct from a null
		/// or empty string.
		/// </summary>
		public const String TOOL_CONNECTION_NONE = "None";
		public const String TOOL_CONNECTION_USB  = "Usb";
		public const String TOOL_CONNECTION_COM  = "Com";

		public const String NAME = "Tool";

		/// <summary>
		/// These are top-level keys of a tool context property map.
		/// </summary>
		public const String TOOL_PROP_ID                         = "ID";
		public const String TOOL_PROP_PARENT_ID                  = "ParentID";
		public const String TOOL_PROP_NAME                       = "Name";
		public const String TOOL_PROP_STATE                      = "State";
		public const String TOOL_PROP_SUPPORTED_CONNECTION_TYPES = "SupportedConnectionTypes";
		public const String TOOL_PROP_INTERFACE_TYPE             = "InterfaceType";
		public const String TOOL_PROP_INTERFACE_NAME             = "InterfaceName";
		public const String TOOL_PROP_DEVICE_NAME                = "DeviceName";
		public const String TOOL_PROP_DEVICE_ID                  = "DeviceId";
		public const String TOOL_PROP_PROGRAMFROMRAM             = "ProgFlashFromRam";
		public const String TOOL_PROP_RAMSNIPPETADDRESS          = "RamSnippetAddress";
		public const String TOOL_PROP_MEMORYRANGES               = "MemoryRanges";
		/// <summary>
		/// These two keys are the exact prefixes of every path below. Each path is one of them, a
		/// slash, then a sub-key; for example, InterfaceProperties, a slash and IspClock give
		/// TOOL_INTERFACE_ISP_CLOCK.
		/// </summary>
		public const String TOOL_PROP_INTERFACE_PROPS            = "InterfaceProperties";
		public const String TOOL_PROP_BOARD_PROPS                = "BoardProperties";

		/// <summary>
		/// SupportedDevices sits under the interface group, even though its constant name starts
		/// with TOOL_PROP like the top-level keys.
		/// </summary>
		public static readonly String TOOL_PROP_SUPPORTED_DEVICES         = "InterfaceProperties/SupportedDevices";
		public static readonly String TOOL_INTERFACE_ISP_CLOCK            = "InterfaceProperties/IspClock";
		public static readonly String TOOL_INTERFACE_SWD_CLOCK            = "InterfaceProperties/SwdClock";
		public static readonly String TOOL_INTERFACE_AWIRE_MAX_BAUD       = "InterfaceProperties/AWireMaxBaud";
		public static readonly String TOOL_INTERFACE_JTAG_PROG_CLOCK      = "InterfaceProperties/JtagProgClock";
		public static readonly String TOOL_INTERFACE_JTAG_DEBUG_CLOCK     = "InterfaceProperties/JtagDbgClock";
		public static readonly String TOOL_INTERFACE_JTAG_USE_EXT_RESET   = "InterfaceProperties/JtagEnableExtResetOnStartSession";
		public static readonly String TOOL_INTERFACE_PDI_CLOCK            = "InterfaceProperties/PdiClock";
		public static readonly String TOOL_INTERFACE_UPDI_CLOCK           = "InterfaceProperties/UpdiClock";
		public static readonly String TOOL_INTERFACE_DEBUGWIRE_CLOCK_DIV  = "InterfaceProperties/DebugWireClockDiv";

		/// <summary>
		/// These board paths are shared by several tool kinds, and the tool-specific lists below
		/// reuse some of these exact strings.
		/// </summary>
		public static readonly String BOARD_PROP_TARGET_VOLTAGE           = "BoardProperties/TargetVoltage";
		public static readonly String BOARD_PROP_FIRMWARE_VERSION         = "BoardProperties/FirmwareVersion";
		public static readonly String BOARD_PROP_HARDWARE_REVISION        = "BoardProperties/HardwareRevision";
		public static readonly String BOARD_PROP_FPGA_FILE_VERSION        = "BoardProperties/FpgaFileVersion";
		public static readonly String BOARD_PROP_FPGA_FILE_NAME           = "BoardProperties/FpgaFile";
		public static readonly String BOARD_PROP_PROBE_REVISION           = "BoardProperties/ProbeRevision";
		public static readonly String BOARD_PROP_MASTER_FIRMWARE_VERSION  = "BoardProperties/MasterFirmwareVersion";
		public static readonly String BOARD_PROP_SLAVE_FIRMWARE_VERSION   = "BoardProperties/SlaveFirmwareVersion";

		public static readonly String BOARD_PROP_STK600TOOL_CLOCK_FREQUENCY   = "BoardProperties/ClockFrequency";
		/// <summary>
		/// This is the same string as BOARD_PROP_FIRMWARE_VERSION, and the hardware revision below
		/// equals BOARD_PROP_HARDWARE_REVISION, so either name reaches the same entry.
		/// </summary>
		public static readonly String BOARD_PROP_STK600TOOL_FIRMWARE_VERSION  = "BoardProperties/FirmwareVersion";
		public static readonly String BOARD_PROP_STK600TOOL_HARDWARE_REVISION = "BoardProperties/HardwareRevision";
		public static readonly String BOARD_PROP_STK600TOOL_AREF0_VOLTAGE     = "BoardProperties/Aref0Voltage";
		public static readonly String BOARD_PROP_STK600TOOL_AREF1_VOLTAGE     = "BoardProperties/Aref1Voltage";
		public static readonly String BOARD_PROP_STK600TOOL_VTG_SETPOINT      = "BoardProperties/VtgSetpoint";
		public static readonly String BOARD_PROP_STK600TOOL_AREF0_SETPOINT    = "BoardProperties/Aref0Setpoint";
		public static readonly String BOARD_PROP_STK600TOOL_AREF1_SETPOINT    = "BoardProperties/Aref1Setpoint";
		public static readonly String BOARD_PROP_STK600TOOL_SOCKETCARD_ID     = "BoardProperties/SocketCardId";
		public static readonly String BOARD_PROP_STK600TOOL_ROUTINGCARD_ID    = "BoardProperties/RoutingCardId";

		/// <summary>
		/// This is the same string as the STK600 clock frequency key, so both constant names
		/// address one entry.
		/// </summary>
		public static readonly String BOARD_PROP_STK500TOOL_CLOCK_FREQUENCY   = "BoardProperties/ClockFrequency";
		public static readonly String BOARD_PROP_STK500TOOL_AREF_VOLTAGE      = "BoardProperties/ArefVoltage";

		/// <summary>
		/// These two keys carry no group prefix, so they name entries at the top level of the
		/// property map rather than inside BoardProperties.
		/// </summary>
		public static readonly String TOOL_PROP_MEDBG_CAN_SET_TARGET_VOLTAGE  = "CanSetTargetVoltage";
		public static readonly String TOOL_PROP_MEDBG_TARGET_VOLTAGE          = "TargetVoltage";
	}
}
