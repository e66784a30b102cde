namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	//************************************************************************
	//*
	//* Trace Service - interface for trace context property names and commands
	//*
	//* The service manages trace contexts associated with a debug target.
	//* Trace contexts are top level trace node and represent sessions in which
	//* the target platform contributes with coverage information. The trace
	//* node itself has no knowledge on the supported features or the data it
	//* holds - this is entirely up to the cortex service and its mapping to
	//* the specific target platform.
	//*
	//************************************************************************
	/// <summary>
	/// Constants that should be implemented by all Trace types of services.
	/// </summary>
	public abstract class TcfTraceConstants {
		/// <summary>
		/// The service name.
		/// </summary>
		public const string Name= "Trace";

		// Command constants
		public const string CommandGetContext= "getContext";
		/// <summary>
		/// Command names of the Trace service; the string values are sent on the wire and must
		/// match the agent.
		/// </summary>
		public const string CommandGetChildren= "getChildren";
		public const string CommandSetProperties= "setProperties";
		public const string CommandGetProperties = "getProperties";

		public const string CommandCreateSession = "createSession";
		public const string CommandDestroySession = "destroySession";

		public const string CommandActivate = "activate";
		public const string CommandDeactivate = "deactivate";
		public const string CommandClear = "clear";

		/// <summary>
		/// Coverage queries; the results are read using the covered-range and covered-block
		/// property keys below.
		/// </summary>
		public const string CommandGetCoveredAddressRanges = "getCoveredAddressRanges";
		public const string CommandGetCoveredStatements = "getCoveredStatements";
		public const string CommandGetFunctionViceCoverage = "getFunctionViceCoverage";
		public const string CommandGetCoveredBlocks = "getCoveredBlocks";
		/// <summary>
		/// The constant name differs from its wire name, which asks for the next uncovered range
		/// rather than all of them.
		/// </summary>
		public const string CommandGetUncoveredAddressRanges = "findNextUncoveredAddressRange";

		public const string CommandGetTraceData = "getTraceData";
		public const string CommandWriteToFile = "writeToFile";

		public const string CommandGetSupportedTraceSourceTypes = "getSupportedTraceSourceTypes";

		// Property constants
		public const string PropertyId = "ID";
		/// <summary>
		/// Keys of trace context maps and of coverage results.
		/// </summary>
		public const string PropertyTraceActive = "Active";
		public const string PropertyTraceMode = "Trace";
		public const string PropertyTraceCoveredRangeStart = "Start";
		public const string PropertyTraceCoveredRangeSize = "Size";
		/// <summary>
		/// Count is shared by ranges and block data; both constants have the same value, so they
		/// cannot be told apart by key alone.
		/// </summary>
		public const string PropertyTraceCoveredRangeCount = "Count";
		/// <summary>
		/// Coverage is shared by the trace context and block data in the same way.
		/// </summary>
		public const string PropertyTraceCoverageInPercent = "Coverage";
		public const string PropertyTraceCoveredName = "Name";
		public const string PropertyTraceSessionIsActive = "IsActive";
		public const string PropertyTraceCoveredBlockCodeLocation = "CodeLocation";
		public const string PropertyTraceCoveredBlockData = "Data";
		public const string PropertyTraceCoveredBlockDataCount = "Count";
		public const string PropertyTraceCoveredBlockDataCoverage = "Coverage";
	}
}
