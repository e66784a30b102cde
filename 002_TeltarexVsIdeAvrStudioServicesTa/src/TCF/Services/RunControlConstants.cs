using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	//************************************************************************
	//*
	//* A generic interface to context run control.
	//*
	//* The service provides operations to control execution of a program
	//* and identify stop reasons.
	//*
	//************************************************************************
	public sealed class RunControlConstants
	{
		/// <summary>
		/// Service name of the RunControl service.
		/// </summary>
		public const String NAME = "RunControl";

		/**
		 * Properties of run control objects
		 * "ID": String
		 *    Context ID. An unique identifier of the context.
		 *    Context ID is assigned by target agent and persists across
		 *    target sessions.  The format of the identifier is
		 *    agent-specific. The only requirement is that it can be
		 *    used as a part of URI string.
		 * "ParentID": String
		 *    The ID of this context's parent if any, otherwise do not set.
		 *
		 * Additional properties specific to run control are:
		 * "IsContainer": boolean
		 *    If true, this run-control context contains a set of threads,
		 *    but holds no registers or memory of its own. If false, this context
		 *    is executable, and holds its own registers, memory and/or machine
		 *    instructions.
		 * "HasState": boolean
		 *    Run control context can be suspended, executed by the machine,
		 *    or killed. Containers never have its own state, the state is
		 *    always inherited from its owner thread or process.
		 *    If true, the context have "Suspended" state property,
		 *    if false, no state property exist.
		 * "CanResume": int
		 *    The context can be resumed from suspend. This is a bit-mask of RM_* constants,
		 *    where each bit indicates supported mode,
		 *    for example, "1" indicates that RM_RESUME is supported, "3" indicates that
		 *    RM_RESUME and RM_STEP_OVER are supported.
		 * "CanCount": int
		 *    The context can count down instruction execution to 0. This is a bit-mask
		 *    of RM_* constants where each bit indicates supported mode. See CanResume.
		 * "CanSuspend": bool
		 *    True if the context can be suspended by the client, false otherwise.
		 * "CanTerminate": bool
		 *    True if the context can be destroyed (terminated) by the client terminate() command,
		 *    false otherwise.
		 *
		 * CanResume, CanCount, CanSuspend, CanTerminate properties were added to make it
		 * easier for the front end clients to decide what commands it must provide to the user.
		 * Instead of calling resume many times to determine what modes are applicable, the clients will
		 * decide based on the value of CanResume properties whether a specific mode is supported or not.
		 */
		public const String PROP_ID                  = "ID";
		/// <summary>
		/// Property keys of run control contexts.
		/// </summary>
		public const String PROP_PARENT_ID           = "ParentID";
		public const String PROP_IS_CONTAINER        = "IsContainer";
		public const String PROP_HAS_STATE           = "HasState";
		public const String PROP_CAN_RESUME          = "CanResume";
		public const String PROP_CAN_COUNT           = "CanCount";
		public const String PROP_CAN_SUSPEND         = "CanSuspend";
		public const String PROP_CAN_TERMINATE       = "CanTerminate";
		/// <summary>
		/// IsrStepInto is a key beyond the list described above.
		/// </summary>
		public const String PROP_INTCTRL_STEP        = "IsrStepInto";

		/// <summary>
		/// Resume mode codes. CanResume and CanCount use each value as a bit position, so the mask
		/// bit is 1 &lt;&lt; mode; for example, STEP_INTO and STEP_OUT give 4 | 32 = 36.
		/// </summary>
		public const int RM_RESUME                   = 0;
		public const int RM_STEP_OVER                = 1;
		public const int RM_STEP_INTO                = 2;
		public const int RM_STEP_OVER_LINE           = 3;
		public const int RM_STEP_INTO_LINE           = 4;
		public const int RM_STEP_OUT                 = 5;
		public const int RM_REVERSE_RESUME           = 6;
		public const int RM_REVERSE_STEP_OVER        = 7;
		public const int RM_REVERSE_STEP_INTO        = 8;
		public const int RM_REVERSE_STEP_OVER_LINE   = 9;
		public const int RM_REVERSE_STEP_INTO_LINE   = 10;
		public const int RM_REVERSE_STEP_OUT         = 11;
		public const int RM_STEP_OVER_RANGE          = 12;
		public const int RM_STEP_INTO_RANGE          = 13;
		public const int RM_REVERSE_STEP_OVER_RANGE  = 14;
		public const int RM_REVERSE_STEP_INTO_RANGE  = 15;
		/// <summary>
		/// Reset and goto continue the numbering after the standard range modes.
		/// </summary>
		public const int RM_RESET		             = 16;
		public const int RUN_CTRL_RM_GOTO            = 17;

		/// <summary>
		/// Suspend reason strings; user request is sent as "Suspended".
		/// </summary>
		public const String REASON_USER_REQUEST      = "Suspended";
		public const String REASON_STEP              = "Step";
		public const String REASON_BREAKPOINT        = "Breakpoint";
		public const String REASON_EXCEPTION         = "Exception";
		public const String REASON_CONTAINER         = "Container";
		public const String REASON_WATCHPOINT        = "Watchpoint";
		public const String REASON_SIGNAL            = "Signal";
		/// <summary>
		/// This reason contains a space.
		/// </summary>
		public const String REASON_SHAREDLIB         = "Shared Library";
		public const String REASON_ERROR             = "Error";
		public const String REASON_RESET             = "Reset";

		/// <summary>
		/// Keys in the suspend data map that identify the breakpoints hit.
		/// </summary>
		public const String CONTEXT_DATA_BREAKPOINT_ID  = "BreakpointID";
		public const String CONTEXT_DATA_BREAKPOINTS_HIT = "BreakpointsHit";
	}
}
