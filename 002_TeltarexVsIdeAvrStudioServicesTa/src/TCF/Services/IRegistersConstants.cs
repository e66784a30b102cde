using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/**
	 * Registers service interface.
	 * Registers service provides access to CPU registers.
	 * The direction "read"/"write" is viewed from host tools, i.e. "write" means
	 * register update.
	 */
	public class IRegistersConstants {
		/// <summary>
		/// Service name of the Registers service.
		/// </summary>
		public const String NAME= "Registers";

		/**
		 *   Register context property names.
		 *   "ID": String
		 *      Register ID, an unique identifier of the register.
		 *      Register ID is assigned by target agent and persists across
		 *      target sessions.  The format of the identifier is
		 *      agent-specific. The only requirement is that it can be
		 *      used as a part of URI string.
		 *   "ParentID": String
		 *      null if the context is a root register group, otherwise
		 *      contains ID of the parent register group.
		 *   "ProcessID": String
		 *      ID of parent process context.
		 *   "Name": String
		 *      Register name, localization-free symbolic identifier valid
		 *      in assembly language expressions.
		 *   "Description":
		 *      Human readable description of register content.
		 *   "Size": int
		 *      Number of bytes needed to hold the value of the register.
		 *   "Readable": boolean
		 *      True if the register has read access.
		 *   "Writeable": boolean
		 *      True if the register has write access.
		 *   "SideEffects": boolean
		 *      True if reading from the register has side effects.
		 *   "Volatile": boolean
		 *      True if value can be different even if it was not written.
		 *   "Float": boolean
		 *      True if the register contains floating point value.
		 *   "BigEndian": boolean
		 *      True if the register contains big endian value.
		 *   "LeftToRight": boolean
		 *      True if the register contains left-to-right bit numbered value.
		 *   "FirstBit": int
		 *      Number of first bit defined in the register value.
		 *   "Bits": Context[]
		 *      Bit field sub-contexts. Present for leaf registers.
		 *   "Values": Context[]
		 *      Value description sub-contexts. Present for leaf
		 *      registers that have no bit fields.
		 *
		 *   "MemoryAddress": long
		 *      The lowest memory address that the register is obtained from.
		 *      Only valid for registers that can be mapped to memory and
		 *      that have context functions "get" and "set" implemented.
		 *   "MemoryContext": String
		 *      ID of memory context used to access the register.
		 *      Only valid for registers that can be mapped to memory and
		 *      that have context functions "get" and "set" implemented.
		 *
		 *   "CanSearch":
		 *      Search is a mechanism defined by Registers service to identify contexts that
		 *      support "search by name" or "search by value" features.
		 *
		 *      Context can have property "CanSearch" equals to:
		 *          array of strings - names for search functions implemented by the context;
		 *                      currently predefined names are "Name" and "Value".
		 *          true - indicates a context with "search by name" capability;
		 *          false (or property doesn't exist) - indicates a context with no searching
		 *                      capability at all.
		 *
		 *      The "search" mechanism must be implemented by registers service parent context.
		 *      Registers service parent context is a context that implements function
		 *      "search(functionName,functionArgument)". When "functionName" is set to
		 *      "Name" or "Value", the function returns an array of contexts with all
		 *      contexts found by the search. "functionArgument" for "search by name" represents
		 *      a pattern to be matched with context identifiers. "functionArgument" for
		 *      "search by value" represents a value to be matched with context value.
		 *      If there is no context(s) that match the search pattern then the function
		 *      returns a null.
		 *
		 *      This property is new in TCF Protocol 1.1.
		 *
		 *   "Role": String
		 *      A special register role:
		 *          "PC" - program counter;
		 *          "SP" - stack pointer;
		 *          "FP" - frame pointer;
		 *          "RET" - function return value;
		 *          "CORE" - core register (GDB g/G register)
		 *      null if the register does not have any special role.
		 *
		 *      This property is new in TCF Protocol 1.1.
		 */

		public const String PROP_ID           = "ID";
		/// <summary>
		/// Property keys of register contexts, as described in the comment above.
		/// </summary>
		public const String PROP_PARENT_ID    = "ParentID";
		public const String PROP_PROCESS_ID   = "ProcessID";
		public const String PROP_NAME         = "Name";
		public const String PROP_DESCRIPTION  = "Description";
		public const String PROP_SIZE         = "Size";
		public const String PROP_READABLE     = "Readable";
		/// <summary>
		/// ReadOnce and WriteOnce are accepted keys that the list above does not describe.
		/// </summary>
		public const String PROP_READ_ONCE    = "ReadOnce";
		public const String PROP_WRITEABLE    = "Writeable";
		public const String PROP_WRITE_ONCE   = "WriteOnce";
		public const String PROP_SIDE_EFFECTS = "SideEffects";
		public const String PROP_VOLATILE     = "Volatile";
		public const String PROP_FLOAT        = "Float";
		public const String PROP_BIG_ENDIAN   = "BigEndian";
		public const String PROP_LEFT_TO_RIGHT= "LeftToRight";
		/// <summary>
		/// Name spelling (FIST) differs from the key; the wire value is "FirstBit".
		/// </summary>
		public const String PROP_FIST_BIT     = "FirstBit";
		public const String PROP_BITS         = "Bits";
		public const String PROP_VALUES       = "Values";
		public const String PROP_MEMORY_ADDRESS="MemoryAddress";
		public const String PROP_MEMORY_CONTEXT="MemoryContext";
		public const String PROP_CAN_SEARCH    ="CanSearch";
		/// <summary>
		/// Values of the Role property; a register with no special role has no Role value.
		/// </summary>
		public const String PROP_ROLE    	  = "Role";

		public const String ROLE_PC           = "PC";
		public const String ROLE_SP           = "SP";
		public const String ROLE_FP           = "FP";
		public const String ROLE_RET          = "RET";
		public const String ROLE_CORE         = "CORE";

		/// <summary>
		/// Names of search functions that a context can list in CanSearch; EqualValue here stands
		/// in for the "Value" name in the description above.
		/// </summary>
		public const String SEARCH_NAME       = "Name";
		public const String SEARCH_EQUAL_VALUE= "EqualValue";

		/**
		 * Event sent when a new context is added.
		 * This event should be issued after the contexts are added.
		 * It is only needed to notify about new top level contexts;
		 * there is no guarantee that the agent wil not do it for every child separately
		 * but at some latency.
		 *
		 * Arguments: array of Context.
		 */
		public const String CONTEXT_ADDED= "contextAdded";

		/**
		 * Event sent when some context property like name, icon, working directory etc.
		 * has been changed.
		 * If location has not changed, then properties array contains only changed values.
		 * If location has been changed, then properties array contains all mandatory fields.
		 *
		 * Arguments: idlist of register contexts (ID's), idlist of property names for each.
		 */
		public const String CONTEXT_CHANGED= "contextChanged";

		/**
		 * Event sent when a context is removed.
		 * This event should be issued after the contexts are removed.
		 *
		 * Arguments: idlist of register contexts (ID's)
		 */
		public const String CONTEXT_REMOVED= "contextRemoved";

		/// <summary>
		/// Event name sent when a register value changes, separate from the context events.
		/// </summary>
		public const String REGISTER_CHANGED= "registerChanged";

		/**
		 * Retrieve list of child contexts belonging to a context group.
		 * Children in the list can be both containers and leaf registers.
		 * Containers have nonzero length of "Children" array.
		 *
		 * Arguments: parentContextID - context ID (String).
		 * Return (as JSON array): child register context IDs ( array of
		 * String)
		 */
		public const String GET_CHILDREN= "getChildren";

		/**
		 * Retrieve context info.
		 *
		 * Arguments: parentContextID - context ID (String).
		 * Return (as JSON array): context as array of Maps (with properties listed above).
		 */
		public const String GET_CONTEXT= "getContext";
		
		/**
		 * Get register value. The command should block until completion.
		 *
		 * Arguments:
		 *     ID - register ID.
		 * Return:
		 *     error report in case of error, regular completion otherwise;
		 *     array of bytes - register value.
		 */
		public const String GET= "get";

		/**
		 * Set context value. The command should block until completion.
		 *
		 * Arguments:
		 *     "ID" - register ID.
		 *     "Value": array of bytes - value to write
		 * Return:
		 *     error report in case of error, regular completion otherwise.
		 */
		public const String SET= "set" ;
		
		/**
		 * Get value of a number of registers. The command should block until completion.
		 *
		 * Arguments:
		 *        IDs - array of register IDs
		 * Return:
		 *        array of <array of bytes> - array of register values
		 */
		public const String GET_MULTIPLE= "getm";

		/**
		 * Set value of a number of registers. The command should block until completion.
		 *
		 * Arguments:
		 *         IDs - array of register IDs.
		 *         Values - array of <array of bytes>, value to write
		 */
		public const String SET_MULTIPLE= "setm";
	}
}
