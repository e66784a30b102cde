using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Protocol Constants
	/// </summary>
	public class ToolServiceProtocol {
		/// <summary>
		/// Protocol Constant
		/// Gets the state of the current selected 'attached' tool.
		/// </summary>
		/// <param name="type">UNUSED, Pass String.Empty</param>
		/// <param name="port">UNUSED, Pass String.Empty</param>
		/// <param name="deviceDescriptionFiles">UNUSED, Pass NULL</param>
		public const String GET_ATTACHED_TOOLS = "getAttachedTools";

		/// <summary>
		/// Protocol Constant
		/// Retrieves list of child contexts belonging to a context group.
		/// Children in the list can be both containers and leaf registers.
		/// Containers have non-zero length of "Children" array.
		/// </summary>
		/// <param name="parentID">Context ID or NULL if root level elements needed.</param>
		public const String GET_CHILDREN = "getChildren";

		/// <summary>
		/// Protocol Constant
		/// Gets a list of all identifiers of supported tool types.
		/// </summary>
		public const String GET_SUPPORTED_TOOL_TYPES = "getSupportedToolTypes";

		/// <summary>
		/// Protocol Constant
		/// Establishes a connection to a tool.
		/// </summary>
		/// <param name="type">The type of tool.</param>
		/// <param name="port">The port the tool is attached.</param>
		/// <param name="deviceDescriptionFiles">A list of paths for device descriptions needed to open this connection.</param>
		public const String SETUP_TOOL = "setupTool";

		/// <summary>
		/// Protocol Constant
		/// Teardown the current connection to a tool.
		/// </summary>
		public const String TEAR_DOWN_TOOL = "tearDownTool";

		/// <summary>
		/// Protocol Constant
		/// Retrieve context info about the current tool.
		/// </summary>
		/// <param name="contextIds">NULL if list all, or the tool Id's to be listed.</param>
		public const String GET_CONTEXT = "getContext";

		/// <summary>
		/// Protocol Constant
		/// Sets properties for the connected tool.
		/// </summary>
		/// <param name="properties">A list of properties to be established. The list is context dependent.</param>
		public const String SET_PROPERTIES = "setProperties";

		/// <summary>
		/// Protocol Constant
		/// Event sent when a new context is added.
		/// This event should be issued after the contexts are added.
		/// It is only needed to notify about new top level contexts;
		/// there is no guarantee that the agent wil not do it for
		/// every child separately but at some latency.
		/// </summary>
		public const String CONTEXT_ADDED = "contextAdded";

		/// <summary>
		/// Protocol Constant
		/// Notification that the connection has changed,
		/// i.e. a tool has been attached/detached, or
		/// the connection has been lost. 
		/// </summary>
		public const String ATTACHEDTOOLSCHANGED = "attachedToolsChanged";

		/// <summary>
		/// Protocol Constant
		/// Notification that the connection was lost,
		/// i.e. a tool has been attached/detached, or
		/// the connection has been lost.
		/// </summary>
		public const String CONNECTIONLOST = "connectionLost";

		/// <summary>
		/// Protocol Constant
		/// Event sent when some context property like name, icon, working directory etc. has been changed.
		/// If location has not changed, then properties array contains only changed values.
		/// If location has been changed, then properties array contains all mandatory fields.
		/// </summary>
		public const String CONTEXT_CHANGED = "contextChanged";

		/// <summary>
		/// Protocol Constant
		/// Event sent when a context is removed.
		/// This event should be issued after the contexts are removed.
		/// </summary>
		public const String CONTEXT_REMOVED = "contextRemoved";
	}
}
