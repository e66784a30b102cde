using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Event and command names of the RunControl service, sent on the wire.
	/// </summary>
	unsafe public class RunControlServiceProtocol {
		/**
		 * Event sent when a new context is added.
		 * This event should be issued after the contexts are added.
		 * It is only needed to notify about new top level contexts;
		 * there is no guarantee that the agent will not do it for
		 * every child separately.
		 *
		 * Arguments: array of Context objects (maps).
		 */
		public const String CONTEXT_ADDED = "contextAdded";

		/**
		 * Event sent when some context properties has been changed.
		 * If location has not changed, then properties array contains only changed values.
		 * If location has been changed, then properties array contains all mandatory fields.
		 *
		 * Arguments: idlist of run control contexts (ID's), idlist of property names for each.
		 */
		public const String CONTEXT_CHANGED = "contextChanged";

		/**
		 * Event sent when a context is removed.
		 * This event should be issued after the contexts are removed.
		 *
		 * Arguments: idlist of run control contexts (ID's)
		 */
		public const String CONTEXT_REMOVED = "contextRemoved";

		/**
		 * Event sent when execution of a context is suspend by a breakpoint or signal etc.
		 * Arguments:
		 * threadID - context ID (String)
		 * pc - program counter where execution was suspend (long)
		 * reason - brief human readable description of suspend reason
		 * data - additional data that depend on reason argument.
		 */
		public const String CONTEXT_SUSPENDED = "contextSuspended";

		/**
		 * Event sent when a context can no longer be suspended by breakpoints or signals.
		 * Arguments:
		 * threadID - context ID (String)
		 * data - additional data that depend on reason argument.
		 */
		public const String CONTEXT_RESUMED = "contextResumed";

		/**
		 * Event sent when an exception is thrown by the executable code and run control
		 * finds a catch block and executes from it.
		 * Arguments:
		 * threadID - context ID (String)
		 * pc - program counter where exception was accepted (long)
		 * desc - human readable description for the exception
		 */
		public const String CONTEXT_EXCEPTION = "contextException";

		/**
		 * Event sent when all threads in a container are suspended.
		 * Arguments:
		 * groupID - container context ID (String)
		 * pc - program counter where execution was suspend (long)
		 * reason - suspend reason
		 * params - suspend parameters
		 */
		public const String CONTAINER_SUSPENDED = "containerSuspended";

		/**
		 * Event sent when one of threads in container is no longer suspended.
		 * Arguments:
		 * groupID - container context ID (String)
		 * pc - program counter where execution was suspend (long)
		 * reason - suspend reason
		 * params - suspend parameters
		 */
		public const String CONTAINER_RESUMED = "containerResumed";

		/**
		 * Resume execution of a context.
		 * Arguments:
		 * threadID - context ID (String)
		 * mode - RM_* value
		 * count - how many times to execute suspend-resume transition before suspend (valid values are 0..Integer.MAX_VALUE):
		 *     if count is 0 then the context will not be resumed at all,
		 *     if count is 1 then the context will be resumed minimal allowed amount of time and then suspend,
		 *     if count is N then the context will be resumed N times before suspend.
		 * Signal sigNum - what OS signal to propagate to the context or null for no signal
		 */
		public const String RESUME = "resume";

		/**
		 * Suspend execution of a context.
		 * Arguments:
		 * threadID - context ID (String)
		 */
		public const String SUSPEND = "suspend";

		/**
		 * Terminate a context.
		 * Arguments:
		 * threadID - context ID (String)
		 */
		public const String TERMINATE = "terminate";

		/**
		 * Retrieve list of child contexts belonging to a context group.
		 * Children in the list can be both execution contexts and
		 * run control groups.
		 *
		 * Arguments: groupID - parent context ID (String) or NULL for root level process contexts.
		 * Return (as JSON array): context IDs (array of String).
		 *
		 */
		public const String GET_CHILDREN = "getChildren";

		/**
		 * Retrieve context info.
		 *
		 * Arguments: outContextID - parent context ID (String).
		 * Return (as JSON array): context as array of Maps (with properties listed above).
		 */
		public const String GET_CONTEXT = "getContext";

		/**
		 * Sets properties for the run control context
		 *
		 * Arguments: outContextID - context ID (String)
		 *            properties - list of properties to be set in the context
		 * Return: IErrorReport
		 */
		public const String SET_PROPERTIES = "setProperties";
	}
}
