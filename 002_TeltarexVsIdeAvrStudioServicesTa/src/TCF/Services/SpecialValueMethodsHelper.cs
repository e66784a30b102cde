namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	/// <summary>
	/// Debugger error codes.
	/// </summary>
	public enum DebuggerErrorCode
	{
		/// <summary>
		/// Values 0 to 5 are general protocol failures; the values are not contiguous, because 10
		/// to 15 are unused.
		/// </summary>
		PEER_NOT_RESPONDING = 0,
		PEER_CLOSED_CHANNEL = 1,
		MALFORMED_REPLY = 2,
		JSON_SYNTAX_ERROR = 3,
		UNRECOGNIZED_COMMAND = 4,
		UNRECOGNIZED_SERVICE = 5,
		// Debugger specific
		ALREADY_ATTACHED = 6,
		FAILED_TO_ATTACH_TO_TOOL = 7,
		ALREADY_STOPPED = 8,
		INVALID_ADDRESS = 9,
		/// <summary>
		/// The codes jump from 9 to 16, so these values cannot be derived from their position.
		/// </summary>
		NO_SOURCE_FOR_ADDRESS = 16,
		UNKNOWN_SYMBOL = 17,
		SYMBOL_NOT_IN_SCOPE = 18,
		FAILED_TO_SET_PROGRAM_BREAKPOINT = 19,
		SYMBOL_LOCATION_NOT_FOUND = 20,
	}
	/// <summary>
	/// Target device properties
	/// </summary>
	public enum DeviceProperty
	{
		/// <summary>
		/// Security byte set check
		/// </summary>
		SECUREBIT_SET = 0
	}
	/// <summary>
	/// Device Special Operation
	/// </summary>
	public enum DeviceSpecialOperation
	{
		/// <summary>
		/// Disable Debug wire
		/// </summary>
		DisableDebugWire = 0,
		/// <summary>
		/// Disable clock optimization
		/// </summary>
		Disable_ClockOptimization = 1,
		/// <summary>
		/// Set security bit
		/// </summary>
		Set_SecurityBit = 2
	}
}
