using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes {
	//************************************************************************
	//*
	//* Processes Service - provides access to OS processes and supports
	//* process control.
	//*
	//* OS processes are structured into four classes: containers, images,
	//* processes, and threads.  Specific OS implementations may wish to
	//* create contexts that inherit from these IDs.
	//*
	//* 1 A container holds multiple images and processes. Containers do
	//* not execute instructions, but they may have registers or memory
	//* reachable by some transport means.
	//*
	//* 2 Images hold the instruction text of a program. In the case
	//* of non-shared read-write memory regions, the image may also hold
	//* instance specific element the program text. Statically linked
	//* programs have only a single memory image and no access to
	//* resolved external references. Dynamically linked program have
	//* only a partial program text with external references fixed up
	//* by special code and the run-time linker/loader program.
	//* Shared libraries add execution modules to the image that cannot
	//* be run on their own.
	//*
	//* 3 Processes hold the resolved program text and execution
	//* modules of a image instance that was loaded into memory by
	//* some local program. Processes have a private address space
	//* consisting of the local memory regions used by the local program
	//* and may attach shared memory regions, communicate with signals
	//* or other interprocess mechanisms, and open channels to TCF
	//* peers.
	//*
	//* 4 Threads consists of registers and control logic, such as instruction
	//* counters, status registers, exception vectors, floating point units or
	//* co-processors. Two threads of the same process may share memory
	//* or IRQ configuration or other global configuration aspects.
	//*
	//* This service is used to:
	//*         Obtain and produce run control contexts
	//*         Start new tasks
	//*         Start independent processes
	//*         Attach to any context
	//*         Terminate processes and threads
	//*         Obtain process lists
	//*         Send signals to processes
	//*
	//* Interaction is provided by the Processes service; while program text and instance
	//* locations are provided by the Images service.
	//*
	//* Actual register and memory controls and accesses are performed on a
	//* Run Control (RunControl) or other service.  These contexts may
	//* be a child of a process, a thread, or some executable structure
	//* identified by another service.  Thus, Run Control contexts
	//* express domains of execution including multicore machines,
	//* thread pools, and containers.
	//*
	//*
	//* This service interface provides the capability to:
	//*         Start and stop processes
	//*         Start and stop threads of a process
	//*         Get a list of running processes and threads
	//*         Provide signal information
	//*         Send signals to stop a process or thread
	//*
	//************************************************************************
	public class ProcessesConsts
	{
		/// <summary>
		/// Service name.
		/// </summary>
		public const String NAME = "Processes";

		// Properties of process context
		/// <summary>
		/// Id of the process.
		/// </summary>
		public const String PROP_ID = "ID";
		/// <summary>
		/// Parent id, if any.
		/// </summary>
		public const String PROP_PARENTID = "ParentID";
		/// <summary>
		/// Whether the process is attached (debugged).
		/// </summary>
		public const String PROP_ATTACHED = "Attached";
		/// <summary>
		/// Whether the process can be stopped.
		/// </summary>
		public const String PROP_CAN_TERMINATE = "CanTerminate";
		/// <summary>
		/// name of the process executable image
		/// </summary>
		public const String PROP_NAME = "Name";
		/// <summary>
		/// id of process' StdStream
		/// </summary>
		public const String PROP_STDIN_ID = "StdInID";
		/// <summary>
		/// id of process' StdStream
		/// </summary>
		public const String PROP_STDOUT_ID = "StdOutID";
		/// <summary>
		/// id of process' StdStream
		/// </summary>
		public const String PROP_STDERR_ID = "StdErrID";
		/// <summary>
		/// runControlId is provided for "started" processes, and it is
		/// identifying a thread the debuger could attach to
		/// also returned by 'start' command.
		/// </summary>
		public const String PROP_RUNCONTROL_CONTEXTID = "RunControlId";

		// Signal description
		/// <summary>
		/// Index of signal
		/// </summary>
		public const String SIG_INDEX = "Index";
		/// <summary>
		/// Name of signal
		/// </summary>
		public const String SIG_NAME = "Name";
		/// <summary>
		/// Code of signal
		/// </summary>
		public const String SIG_CODE = "Code";
		/// <summary>
		/// Human readable description of signal
		/// </summary>
		public const String SIG_DESCRIPTION = "Description";

		// The flag to launch process suspended.
		/// <summary>
		/// Launch the process suspended or not.
		/// </summary>
		public const String LAUNCH_SUSPENDED = "LaunchSuspended";

		// The property specifies context ID under which newly started should be launched
		public const String LAUNCH_CONTEXT_ID = "LaunchContextId";
	}
}
