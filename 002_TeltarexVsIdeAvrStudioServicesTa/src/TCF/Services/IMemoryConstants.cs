/*
 * Gathers the names and flags of the Memory service: the service name, context property keys,
 * write mode values, access type names and the memory-changed event name.
 */
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	public class IMemoryConstants {
		public const String NAME= "Memory";

		/// <summary>
		/// These are keys of a memory context property map, matched by exact case-sensitive text.
		/// </summary>
		public const String PROP_ID               = "ID";
		public const String PROP_PARENT_ID        = "ParentID";
		public const String PROP_NAME             = "Name";
		public const String PROP_PROCESS_ID       = "ProcessID";
		public const String PROP_BIG_ENDIAN       = "BigEndian";
		public const String PROP_ADDRESS_SIZE     = "AddressSize";
		public const String PROP_ACCESS_TYPES     = "AccessTypes";
		public const String PROP_START_BOUND      = "StartBound";
		public const String PROP_END_BOUND        = "EndBound";

		/// <summary>
		/// The two mode values are separate bits, 1 and 2, so OR-ing them gives 3 with no overlap.
		/// </summary>
		public const int MODE_CONTINUEONERROR = 1;
		public const int MODE_VERIFY = 2;

		public const String ACCESS_VIRTUAL = "virtual";
		public const String ACCESS_PHYSICAL = "physical";
		public const String ACCESS_CACHE = "cache";
		public const String ACCESS_TLB = "tlb";
		public const String ACCESS_USER = "user";
		public const String ACCESS_SUPERVISOR = "supervisor";
		public const String ACCESS_HYPERVISOR = "hypervisor";
		public const String ACCESS_INSTRUCTION = "instruction";
		public const String ACCESS_DATA = "data";
		public const String ACCESS_IO = "io";

		public const string MEMORY_CHANGED = "memoryChanged";
	}
}
