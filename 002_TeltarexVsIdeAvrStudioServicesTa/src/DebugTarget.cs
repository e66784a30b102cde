using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using Teltarex.Studio.Extensibility.Toolchain;
using Teltarex.Studio.Services.Device;
using Teltarex.Studio.Services.Tool;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Local;
using Teltarex.VsIde.AvrStudio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory;
using IMemoryContext = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory.IMemoryContext;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.RunControl;
using Teltarex.VsIde.AvrStudio.Utils;
using Teltarex.Studio.Services;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Linq;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	public class DebugTarget : Target, IRunControlListener, IEventListener
	{
		//Keeps track of sections in the currently launched file
		public List<KeyValuePair<string, string>> SegmentsInLaunchedFile = new List<KeyValuePair<string, string>>();
		private static List<string> ignoreWarningFileList = new List<string>();

		public class TargetHaltedEventArgs : EventArgs
		{
			public TargetHaltedEventArgs(ulong pc, string reason, string context, Dictionary<string, object> contextStateData)
			{
				PC = (UInt32)pc;
				Reason = reason;
				Context = context;
				ContextStateData = contextStateData;
			}


			public UInt32 PC { get; set; }
			public string Reason { get; set; }
			public string Context { get; set; }
			public Dictionary<string, object> ContextStateData { get; set; }
		}

		public class TargetResumedEventArgs : EventArgs
		{
			public TargetResumedEventArgs(string context)
			{
				Context = context;
			}

			public string Context { get; set; }
		}

		public delegate void SuspendAction(EventArgs e);
		public delegate void TargetBreaked(Object sender, EventArgs e);
		public delegate void TargetRunning(Object sender, EventArgs e);
		public delegate void ResetBpHandler();
		public ResetBpHandler ResetBp = null;
		private bool attachNotLaunch = false;

		public int debuggedProcessId;

		public string m_LaunchedExecutable;

		public enum ResumeBehaviour { Resume, RunTo, Nothing, IssueEntrypointEvent, IssueBreakEvent };

		public delegate void SuspendedTask();

		public DebugTarget(KnownTool tool)
			: base(tool)
		{
			TargetState = TargetStateEnum.InUse;
			ScriptInterface = new DebuggerInterface(this);
			InitProxies();
			ResetBp = null;
		}

		public DebugTarget(KnownTool tool, Connection toolconnection, IToolInfo toolInfo, IDeviceService deviceProxy, IModuleProxy moduleProxy, IMemory memoryProxy, IDeviceInfoService deviceService)
			: base(tool, toolconnection, toolInfo, deviceProxy, moduleProxy, memoryProxy, deviceService)
		{
			TargetState = TargetStateEnum.InUse;
			ScriptInterface = new DebuggerInterface(this);
		}



		/// <summary>
		/// Set up proxies and event listening
		/// </summary>
		/// <returns> True if the setup worked out ok, otherwise False.</returns>
		private bool InitProxies()
		{
			if (KnownTool == null)
				return false;

			AbstractChannel tcfProtocolInstance = KnownTool.GetChannel();
			if( tcfProtocolInstance == null )
				return false;

			Memory = new CachingMemoryService(Memory);
			RunControlProxy = new RunControlProxy(tcfProtocolInstance);
			RegistersProxy = new RegistersProxy(tcfProtocolInstance);
			DisassemblyProxy = new DisassemblyProxy(tcfProtocolInstance);
			tcfProtocolInstance.AddEventListener("Registers", this);
			tcfProtocolInstance.AddEventListener("Memory", this);

			return true;
		}

		public void Cleanup()
		{
			RunControlProxy = null;
			if (RegistersProxy != null)
			{
				RegistersProxy.Cleanup();
				RegistersProxy = null;
			}
				
			AbstractChannel tcfProtocolInstance = KnownTool.GetChannel();
			if( tcfProtocolInstance == null )
				return;
			tcfProtocolInstance.RemoveEventListener("Registers", this);
			tcfProtocolInstance.RemoveEventListener("Memory", this);
		}


		#region Transport

		[Category("Transport")]
		[Description("The disassembly service proxy object for the TCF communication.")]
		public DisassemblyProxy DisassemblyProxy { get; set; }

		[Category("Transport")]
		[Description("The registers service proxy object for the TCF communication.")]
		public RegistersProxy RegistersProxy { get; set; }

		// The run control proxy object for the TCF communication.
		private RunControlProxy runControlProxy;
		[Category("Transport")]
		[Description("The run control service proxy object for the TCF communication.")]
		public RunControlProxy RunControlProxy
		{
			get { return runControlProxy; }
			set
			{
				// Remove the existing listener if any.
				if (runControlProxy != null)
				{
					runControlProxy.removeListener(this);
					runControlProxy = null;
				}

				if (value != null)
				{
					// Set the runControlProxy object.
					runControlProxy = value;
					if (runControlProxy != null)
						runControlProxy.addListener(this);
				}
			}
		}

		[Category("Transport")]
		[Description("The run control ContextId for the TCF communication.")]
		private IRunControlContext RunControlContext { get; set; }

		public void MaskInterrupts(int doMask)
		{
			Dictionary<String, object> properties = new Dictionary<string, object>(){{ "IsrStepInto", doMask }};
			
			IStatus status;
			RunControlContext.SetProperties(properties, out status);
		}

		public bool Suspend(out IStatus status)
		{
			return RunControlContext.Suspend(out status);
		}

		public bool Resume(int mode, ulong arg, out IStatus status)
		{
			targetIsStopped = false;
			return RunControlContext.Resume(mode, arg, out status);
		}
		#endregion

		#region memory context ids

		// Names and contextids of all the memory regions in the target
		private Dictionary<string, string> memoryTypes = null;

		public override string GetMemType(string memName)
		{
			if (memoryTypes != null && memoryTypes.ContainsKey(memName))
				return memoryTypes[memName];
			else
				return null;
		}
		#endregion

		#region interface overrides
		public override string hmGetAddressSpaceName(string memoryType)
		{
			return GetMemType(memoryType);
		}
		#endregion


		//A list of registers associated with the launched process.
		private List<string> processRegistersContextIds = null;

		public const int ChipErase = 0;
		public const int EraseOnlyChangedPages = 1;
		public const int SkipProgramming = 2;
		public const int DiffPrev = 4;
		public const int CustomTool = 6;
		public const int ManagedByScript = 7;

		string tcfProcessContextId;
		[Category("Transport")]
		[Description("The Process ContextId object for the TCF communication.")]
		// The Process ContextId object for the TCF communication.
		public String ProcessesContextid
		{
			get { return tcfProcessContextId; }
			set
			{
				tcfProcessContextId = value;
				// A null or blank id drops every per-process lookup, so later register, memory and
				// run control calls see null instead of contexts from an ended session.
				if (string.IsNullOrWhiteSpace(tcfProcessContextId))
				{
					if (memoryTypes != null)
						memoryTypes.Clear();
					processRegistersContextIds = null;
					registerContexts = null;
					ProcessContext = null;
					RunControlContext = null;
				}
				else
				{
					//make sure the proxies are flushed before using the new context id.
					FlushProxies();
					
					// The process context must be resolved before the run control context, since
					// the run control id is taken from it.
					ProcessContext = (ProcessesProxy.ProcessContext)ProcessesProxyObject.getContext(value);
					RunControlContext = RunControlProxy.getContext(ProcessContext.getRunControlContextID());

					List<string> memCtxIds = Memory.GetChildren(tcfProcessContextId);

					TargetManagerOptions options = TargetService.GetTargetManagerOptions();
					if(options != null ) options.SendProperties(this);
					
					// Create mapping of memory types => memory context id
					memoryTypes = new Dictionary<string, string>();
					if (memCtxIds != null)
					{
						foreach (string ctxId in memCtxIds)
						{
							IMemoryContext memContext = Memory.GetContext(ctxId);
							
							// A name that appears twice is reported, and the last id seen for it
							// is kept.
							if( memoryTypes.ContainsKey(memContext.GetName() ) )
							{
								ATServiceProvider.StatusService.ReportStatus(StatusUtil.CreateErrorStatus("Fetched duplicate memory context names from backend, overwriting context" + memContext.GetName()));
								memoryTypes[memContext.GetName()] = memContext.GetID();
							}
							else
								memoryTypes.Add(memContext.GetName(), memContext.GetID());
						}
					}

					processRegistersContextIds = RegistersProxy.GetChildren(ProcessesContextid);
					registerContexts = new Dictionary<string, RegistersContext>();
					
					foreach (string regContextId in processRegistersContextIds)
					{
						RegistersContext regContext = RegistersProxy.GetContext(regContextId) as RegistersContext;
						if (regContext == null) continue;

						string regName = regContext.GetName();
						// Names of exactly two characters starting with "R" get a zero inserted,
						// so "R5" is stored as "R05" and sorts and looks up beside "R10" through
						// "R31".
						if (regName.Length == 2 && regName.StartsWith("R"))
							regName = "R0" + regName[1];
						// A later context with the same normalized name replaces the earlier one
						// rather than throwing.
						registerContexts[regName] = regContext;
					}
				}
			}
		}

		//Allow the DebugTarget to be invoked as a script interface
		public DebuggerInterface ScriptInterface { get; set; }

		/// <summary>
		/// fetch the current value of all known registers
		/// </summary>
		/// <returns>the updated register dictionary, or null if backend communication failed.</returns>
		public Dictionary<string, RegistersContext> RefreshRegisters()
		{
			if (processRegistersContextIds == null)
				return null;

			// Build the location name array.
			int i = 0;
			// The locations array and the unpacking loop below both walk registerContexts, and
			// both rely on the same enumeration order so that each register's bytes line up with
			// its slot in the returned buffer.
			Location[] locations = new Location[registerContexts.Count];
			foreach (KeyValuePair<string, RegistersContext> kvp in registerContexts)
			{
				locations[i] = new Location(kvp.Value.GetId(), 0, kvp.Value.GetSize());
				++i;
			}

			byte[] data;
			try
			{
				data = RegistersProxy.Getm(locations);
			}
			catch (Exception)
			{
				//The backend probably crashed, due to a busy communication channel. Return an old register file.
				return registerContexts;
			}
			if (data == null)
				return registerContexts;

			i = 0;
			int p = 0;
			foreach (KeyValuePair<string, RegistersContext> kvp in registerContexts)
			{
				byte[] regValue = new byte[kvp.Value.GetSize()];

				for (int j = 0; j < kvp.Value.GetSize(); j++)
					regValue[j] = data[p + j];
				// The read offset advances by each register's size, so for registers of sizes 1, 1
				// and 2 the values start at bytes 0, 1 and 2 of the reply.
				p += kvp.Value.GetSize();

				// The backend bytes are turned into little-endian order first, because
				// BitConverter reads them in host order on this platform.
				byte[] normalized = Utils.ByteOperations.ByteEndianess.LittleEndian(regValue, kvp.Value.IsBigEndian());
				ulong finalValue = 0UL;

				// Only sizes 1, 2, 4 and 8 are decoded; any other size leaves the value at zero.
				if (normalized.Length == 1)
					finalValue = normalized[0];
				else if (normalized.Length == 2)
					finalValue = BitConverter.ToUInt16(normalized, 0);
				else if (normalized.Length == 4)
					finalValue = BitConverter.ToUInt32(normalized, 0);
				else if (normalized.Length == 8)
					finalValue = BitConverter.ToUInt64(normalized, 0);

				kvp.Value.m_val = finalValue;
				
				++i;
			}
			return registerContexts;
		}

		// For each register's contextId, store the RegistersContext object for the register.
		private Dictionary<string, RegistersContext> registerContexts;


		// The stack IDs of an identified process. Commonly one per thread.
		private List<StackTraceInfo> currentStacks = null;

		// registers the Age of the currently fetched stackIds and stackFrames
		int stacksAge;
		/// <summary>
		/// Fetches the current stacks of the target, or a cached version of the last state read.
		/// </summary>
		/// <returns>a list of StackTraceInfo object.</returns>
		public List<StackTraceInfo> GetCurrentStacks()
		{
			lock (this)
			{
				// The stack list is refetched only when the target age has moved on since the last
				// fetch; otherwise the cached list is used.
				if (stacksAge != targetAge)
				{
					// Get the stack IDs for this thread context.
					List<string> stackids = StackTraceProxy.GetChildren(ProcessesContextid);
					currentStacks = new List<StackTraceInfo>(stackids.Count);
					string[] chunk = new string[stackids.Count]; int cx = 0;
					foreach (string stackId in stackids) chunk[cx++] = stackId;

					currentStacks = StackTraceProxy.GetContext(chunk);
					stacksAge = targetAge;
				}
				// A copy is returned so callers cannot change the cached list that is shared under
				// the lock.
				return new List<StackTraceInfo>(currentStacks);
			}
		}

		public void TerminateDebugSessionAfterLaunch()
		{
			lock (flagMutex)
			{
				TerminateProcessOnReturn = true;
				
			}
		}

		public void TerminateDebugSession()
		{
			TargetTracker.OnTerminateDebugSession(this);
			TargetState = TargetStateEnum.Connected;
			try
			{
				InternalTerminateDebugSession();
			}
			catch { }
		}

		private bool InternalTerminateDebugSession()
		{
			IStatus status = KnownTool.OkStatus;
			
			if (DeviceContext != null)
			{
				DeviceContext.RemoveListener(deviceListener);
			}
			
			FlushProxies();
			
			if (ProcessContext == null)
			{
			}
			else if (!ProcessContext.terminate())
				status = StatusUtil.CreateErrorStatus("Failed to terminate the session.");
			
			ProcessesContextid = null;
			if (!status.IsOk())
			{
				ATServiceProvider.StatusService.ReportStatus(status);
			}
			return status.IsOk();
		}

		/// <summary>
		/// Read the segments of a file and store them in SegmentsInLaunchedFile.
		/// </summary>
		/// <param name="filePath">The file to read the segments from.</param>
		public void ReadSegmentsFromLaunchedFile(string filePath)
		{
			SegmentsInLaunchedFile.Clear();
			IStatus status;
			IModuleContext module = moduleProxy.Add(filePath, ModuleServiceConstants.ModuleMode.ReadAndDetectFormat, out status, null);
			if (module == null)
				return;

			IList<IDictionary<string, object>> contentInfo = module.GetBinaryContentInfo(out status);
			foreach (IDictionary<string, object> segment in contentInfo)
			{
				string addressSpace = segment[ModuleServiceConstants.BinaryContentInfoProperties.AddressSpaceName].ToString();
				string segmentName = segment[ModuleServiceConstants.BinaryContentInfoProperties.FileSegmentName].ToString();
				string segmentOffset = segment[ModuleServiceConstants.BinaryContentInfoProperties.FileSegmentOffset].ToString();
				SegmentsInLaunchedFile.Add(new KeyValuePair<string, string>(segmentName, segmentOffset + "," + addressSpace));
			}
		}

		// Mutex to protect flag members.
		private Mutex flagMutex = new Mutex();
		public bool targetIsStopped = false;

		#region flags

		public bool IsLaunching { get; private set; }
		public bool TerminateProcessOnReturn { get; private set; }
		public bool ProcessExternallyTerminated { get; private set; }

		private bool doNotSDMPropagateSuspendEvents = false;
		
		public bool LaunchSuspended(string objectFilePath, string packPath, bool launchSuspended, bool launchAttached, out IStatus status, bool debugWireEnablingWasAttempted = false, bool tryUpdi12VActivation = false)
		{
			IsLaunching = true;
			bool result;
			
			try
			{
				// Suspend events are held back from the session debug manager during a plain
				// launch, but passed through while attaching. The finally block always clears this
				// flag again.
				doNotSDMPropagateSuspendEvents = !IsAttaching();
				result = InternalLaunchSuspended(objectFilePath, packPath, launchSuspended, launchAttached, out status, debugWireEnablingWasAttempted, tryUpdi12VActivation );
			}
			finally
			{
				IsLaunching = false;
				doNotSDMPropagateSuspendEvents = false;
				// A termination request made during the launch overrides any result and any
				// status, and the launch reports failure.
				if (TerminateProcessOnReturn)
				{
					status = null;
					result = false;
				}
			}
			return result;
		}
		///<summary>
		/// Is called by LaunchSuspended to do actual work
		/// </summary>
		private bool InternalLaunchSuspended(string objectFilePath, string packPath, bool launchSuspended, bool launchAttached, out IStatus status, bool debugWireEnablingWasAttempted, bool tryUpdi12VActivation)
		{
			status = null;
			
			m_LaunchedExecutable = objectFilePath;
						
			try
			{

				// -----------------------------------
				//  1) Check avrtool values and setup alternative debugging if needed
				//
				string debugInterface = Interface;
				
				//Get backend intialization data
				Dictionary<string, object> deviceInitData = new Dictionary<string, object>(ifaceProperties);
				object interfaceProperties;
				
				// The interface properties dictionary is edited in place below. When attaching, a
				// copy is made instead so the stored settings keep the reset flag.
				if (deviceInitData.TryGetValue("InterfaceProperties", out interfaceProperties) && interfaceProperties is Dictionary<string, object>)
				{
					Dictionary<string, object> properties = interfaceProperties as Dictionary<string, object>;
					
					if(IsAttaching())
					{
						//Check if there is a stale EnableExtResetOnStartSession. We can't set this when attaching, it
						//makes open sessions part with a crash.
						if (properties.ContainsKey("JtagEnableExtResetOnStartSession"))
						{
							Dictionary<string, object> newInterfaceProps = new Dictionary<string, object>(properties);
							newInterfaceProps.Remove("JtagEnableExtResetOnStartSession");
							deviceInitData["InterfaceProperties"] = newInterfaceProps;
							properties = newInterfaceProps;
						}
					}
					
					//The JTAG controller of the DragonPro f_cpu == f_tck/4. PE clock is used for programming
					//however, and therefore that clock should be used both for programming and debugging when
					//using the Dragon PE
					if(properties.ContainsKey("JtagProgClock") && properties.ContainsKey("JtagDbgClock"))
						properties["JtagProgClock"] = properties["JtagDbgClock"];
					
					//Do 12V activation, but only if all other preconditions has been met.
					if (tryUpdi12VActivation)
						properties["Do12VUpdiActivation"] = true;
				}

				// The simulator always starts from a chip erase, whatever rule the project sets.
				if(this.KnownTool.IsSimulator())
					debugProperties["eraseonlaunchrule"] = ChipErase.ToString();
				
				// When a custom programming tool is chosen and the target is not being attached,
				// the tool programs the chip with the debug tool disconnected, and the launch then
				// skips its own programming.
				if(debugProperties.ContainsKey("eraseonlaunchrule") && ((string)debugProperties["eraseonlaunchrule"]).Equals(CustomTool.ToString()) && !IsAttaching())
				{
					debugProperties["eraseonlaunchrule"] = SkipProgramming.ToString();
					
					CustomProgrammingTool.CustomToolProps customProgProps
						= CustomProgrammingTool.GetCustomProgrammingToolPropertiesFromProject(KnownTool.GetDeviceDebugInfo(Device.Name).ProjectInfo.GetEvaluatedProjectProperty);
					
					if(!(bool)KnownTool.ToolSdk.RunCallbackWithToolDisconnected( o => CustomProgrammingTool.ProgramWithCustomTool(customProgProps.Command, customProgProps.Timeout), null))
						return false;
				}

				//Pick up device and device interface, and verify signature
				DeviceContext = this.KnownTool.CreateDeviceObject(out status, Device.Name, null, deviceInitData);
				// A null device context or a pending termination ends the launch with no dialog.
				if (TerminateProcessOnReturn || DeviceContext == null)
					return false;
				
				if (!status.IsOk())
				{
					ATServiceProvider.DialogService.ShowDialog(null,
					                                    !string.IsNullOrEmpty(status.Message)
					                                    ? status.Message
					                                    : "Launch error while setting tool, part and interface.",
					                                    Resources.LaunchFailed,
					                                    DialogButtonSet.Ok,
					                                    DialogIcon.Error);

					if (ATServiceProvider.EventsService is ISupportsRaisingStudioEvents)
					{
						(ATServiceProvider.EventsService as ISupportsRaisingStudioEvents).RaiseLaunchError(new LaunchErrorEventArgs(status, Device));
					}
					// A null status tells the caller the user has already seen the error, so no
					// further message is wanted.
					status = null;
					return false;
				}

				//------------------------------------------------------
				// Notify user about override 
				//
				if(!ignoreWarningFileList.Any(f => f == m_LaunchedExecutable))
				{
					
					Dictionary<string, object> props = KnownTool.ToolContext.GetProperties();
					bool overrideIsActive = props.ContainsKey("JlinkDeviceOverride") && (props["JlinkDeviceOverride"] as string) == "1";
					
					if(overrideIsActive)
					{
						string jlinkOverrideName = props.ContainsKey("JlinkDeviceOverrideName") ? (props["JlinkDeviceOverrideName"] as string) : "<not defined>";
						
						string title =  "Jlink Device Override";
						string message = "Device type is overridden in Jlink configuration settings to "+jlinkOverrideName+".\n" +
							"Press Yes to continue launch and not be warned again.\n" +
							"Press No to cancel launch and open Jlink configuration utility.";
						
						object answer = ATServiceProvider.DialogService.ShowDialog(null, message, title, DialogButtonSet.YesNo, DialogIcon.Question);
						if( answer != DialogButton.Yes )
						{
							KnownTool.ShowToolSpecificSettingsDialog();
							ATServiceProvider.DialogService.ShowDialog(null, "Press OK when finished configuring Jlink.", "Configure Jlink", DialogButtonSet.Ok, DialogIcon.Information);
							status = StatusUtil.CreateInfoStatus("Launch canceled by user.");
							return false;
						}
						
						ignoreWarningFileList.Add(m_LaunchedExecutable);
					}
				}

				//---------------------------------------------------
				//  2) Launch the device
				//
				Dictionary<string, object> launch_parameters = new Dictionary<string, object>();
				
				launch_parameters["LaunchSuspended"] = launchSuspended;
				launch_parameters["LaunchAttached"] = launchAttached;

				//If we are attaching, we must ensure resetOnConnect configuration is turned off.
				if(IsAttaching())
					launch_parameters["AllowResetOnConnect"] = false;

				ToolInstanceInfo toolInstanceInfo = new ToolInstanceInfo(debugProperties);
				toolInstanceInfo.populateLaunchProperties(launch_parameters);
				// A startup command that begins with "!" marks a session restore. The mark is
				// stripped, and the reset sequence is skipped later as it is for attach.
				bool replaceStartupCmdWithSessionRestoreCmd = launch_parameters.ContainsKey("GdbStartupCmd") && ((string)launch_parameters["GdbStartupCmd"])[0] == '!';
				if (replaceStartupCmdWithSessionRestoreCmd)
					launch_parameters["GdbStartupCmd"] = (launch_parameters["GdbStartupCmd"] as string).Substring(1);  //Strip the !

				if (IsAttaching())
				{
					if (ATServiceProvider.DeviceService.GetPlatform(Device.Name) == Platforms.AVR32)
					{
						ATServiceProvider.DialogService.ShowDialog(null, "Attach to Target is not supported for AVR32 devices", "Attach to Target failed for AVR32",
						                                    DialogButtonSet.Ok, DialogIcon.Error);
						TerminateDebugSessionAfterLaunch();
						status = null;
						return false;

					}
					launch_parameters["EraseRule"] = SkipProgramming;
				}


				launch_parameters["PackPath"] = packPath;
				
				// Each hook gets the parameters returned by the previous hook and may replace
				// them, so hook order matters.
				GetDebugHooks().ForEach(x => { launch_parameters = x.OnLaunch(launch_parameters); });

				string toolctx = ProcessesProxyObject.launch(objectFilePath, DeviceContextId, launch_parameters, out status);
				
				// The event is reset after the launch call. A suspend that arrives before the
				// context id is set is queued in suspendEventsDuringLaunch and replayed by
				// ProcessLostEvents, so it is not lost.
				SuspendEventReceived.Reset();
					
				//-----------------------------------------
				//  3) Wait for the preReset event, if this is called though LaunchAttached
				//
				ProcessesContextid = toolctx;
				
				if (TerminateProcessOnReturn)
					return false;
					
				if (status.IsOk())
				{
					if (!launchAttached)
						return true;
					
					ProcessLostEvents();
					
					// The wait is 10 s, and after the user dismisses the timeout dialog there is
					// one more 1 s wait before the launch is given up.
					if( !SuspendEventReceived.WaitOne(10000) )
					{
						//XMEGA, asm("nop") etc which doesn't produce code
						if (!TerminateProcessOnReturn)
							ATServiceProvider.DialogService.ShowDialog(null, "Timed out waiting for initial target stop event", Resources.LaunchFailed, DialogButtonSet.Ok, DialogIcon.Error);
						
						if (!SuspendEventReceived.WaitOne(1000))
						{
							// This is a fatal error, this must not happen
							status = null;
							return false;
						}
					}

					//-------------------------------------
					//  4) Execute low-level reset sequence
					//
					TargetTracker.OnLaunchingTarget(this);

					SuspendedTask suspendedTask = new SuspendedTask(() => 
					                                                {
					                                                	GetDebugHooks().ForEach(x => x.OnAttached(launch_parameters));
					                                                }
					                                               );

					IStatus resetStatus;
					// Attach and session restore must not reset the device, so only the hooks and
					// the breakpoint reset run.
					if (IsAttaching() || replaceStartupCmdWithSessionRestoreCmd)
					{
						suspendedTask.Invoke();
						if (ResetBp != null)
							ResetBp();
					}
					else
					{
						if (!ExecAndWaitLowLevelReset(out resetStatus, suspendedTask))
						{
							if (resetStatus != null)
							{
								ATServiceProvider.DialogService.ShowDialog(null, resetStatus.UserMessage, Resources.LaunchFailed, DialogButtonSet.Ok, DialogIcon.Error);
							}
							TargetTracker.OnTerminateDebugSession(this);
							TerminateDebugSessionAfterLaunch();
							status = null;
							return false;
						}

						// Suspend events were held back during the reset, so the last break is
						// passed on to the debug manager here.
						NotifySDMOfLastBreak();
					}
				}

				//-------------------------------------
				// 5) Check for device error(no launch needed)
				//
				if (status.IsOk())
				{
					ATServiceProvider.StatusService.ReportInformation("Successfully launched " + objectFilePath);
					DeviceContext.AddListener(deviceListener);
					return true;
				}

				string msg = status.Message;
				Debug.WriteLine("DeviceContext.StartSession failed:" + msg);
				
				//We need to read the target voltage only when launch fails, and switch to a dialog
				//box in lieu of the Output pane warning
				double targetVoltage = 0;
				if (!this.KnownTool.IsSimulator())
				{
					IStatus getTargetVoltageStatus;
					targetVoltage = this.KnownTool.ToolContext.GetTargetVoltage(out getTargetVoltageStatus);
					// The voltage dialog appears only when the read failed but still returned a
					// number, not NaN.
					if (!getTargetVoltageStatus.IsOk() && !Double.IsNaN(targetVoltage))
					{
						ATServiceProvider.DialogService.ShowDialog(null,
						                                                 "Launch has failed and Studio could not read the target voltage. Please check your connections and try again.",
						                                                 Resources.LaunchFailed,
						                                                 DialogButtonSet.Ok,
						                                                 DialogIcon.Error);
						status = null;
					}
				}

				//-------------------------------------
				// 6) Check for signature mismatch
				//
				int signatureMismatchLocation = msg.IndexOf("Unexpected JTAG ID");
				if (signatureMismatchLocation == -1)
					signatureMismatchLocation = msg.IndexOf("Unexpected signature");

				//The launch failed for another reason than a signature mismatch.
				//We don't want to ignore the launch failed error, since the device may be in an inconsistent state.
				string alternativeMessage = msg;
				// A null status means a dialog was already shown. In that case the signature
				// checks are skipped.
				if (status != null && signatureMismatchLocation >= 0 )
				{
					// A programming session is tried on a signature mismatch. If it works, the
					// device context is refreshed and the message is cleared before the signature
					// is checked.
					DeviceContext.StartSession(SessionType.ProgrammingSession, DeviceContextId, out status);
					if (status.IsOk())
					{
						// Update deviceContext now that it matches
						DeviceContext = this.KnownTool.RefreshDeviceContext(DeviceContextId);
						alternativeMessage = null;
						DeviceContext.EndSession();
					}

					string checksumDevice;
					
					if (!DoesSignatureMatch(alternativeMessage, out checksumDevice))
					{
						// The message contains the real signature that we read from a part, so we can add
						// some message that explains what's going on.
						if (checksumDevice == null)
							ATServiceProvider.DialogService.ShowDialog(null,
							                                       "Device signature does not match. Make sure you have selected the right device and interface, and that your interface clock speed is set to a safe value.",
							                                       Resources.LaunchFailed,
							                                       DialogButtonSet.Ok,
							                                       DialogIcon.Error);
						else
							ATServiceProvider.DialogService.ShowDialog(null,
							                                       "Device signature seems to indicate a different part (" + checksumDevice +
							                                       ").\nMake sure you have selected the right device and interface, and that your interface clock speed is set to a safe value.",
							                                       Resources.LaunchFailed,
							                                       DialogButtonSet.Ok,
							                                       DialogIcon.Error);
						status = null;
					}
				}

				//--------------------------------------
				// 7)  Could be a DebugWire issue
				//
				if (debugInterface.ToString().Equals(ToolDeviceInterfaceName.DebugWire, StringComparison.CurrentCultureIgnoreCase))
				{
					if (IsAttaching())
					{
						ATServiceProvider.DialogService.ShowDialog(null, "Attach to target failed. Make sure that the device is in debugWire mode.", Resources.LaunchFailed,
						                                    DialogButtonSet.Ok, DialogIcon.Error);
						status = null;
						return false;
					}

					//-------------------------------------------------
					// 8) Enable dw and relaunch if the user has selected to try that
					//
					if (debugWireEnablingWasAttempted)
						ATServiceProvider.DialogService.ShowDialog(null, "Setting debugWire fuse seems to have failed. Check your clock and fuse settings.", Resources.LaunchFailed,
						                                    DialogButtonSet.Ok, DialogIcon.Error);
					else
					{
						ProgrammingTarget programmingTarget = KnownTool.CreateProgrammingTarget();
						programmingTarget.Device = Device;
						if (programmingTarget.PromptAndEnableDebugWire())
						{
							// Kill the massive amounts of disposed object referenced exceptions the Python
							// interpreter produces by running the garbage collector
							KnownTool.DeleteProgrammingTarget(programmingTarget);
							// This relaunches through the public entry with the debugWire attempt
							// flag set, so a second failure shows the fuse dialog instead of
							// looping.
							return LaunchSuspended(objectFilePath, packPath, launchSuspended, launchAttached, out status, true);
						}
						KnownTool.DeleteProgrammingTarget(programmingTarget);
						status = null;
						return false;
					}
				}

				//--------------------------------------
				//  9) This could be any unexpected condition, limited usefulness in informing user
				//    - Try to inform about other know conditions
				//
				else if (debugInterface.ToString().Equals(ToolDeviceInterfaceName.Updi, StringComparison.CurrentCultureIgnoreCase))
				{
					Dictionary<string, object> props = KnownTool.ToolContext.GetProperties();
					bool canDo12VUpdiActivation = false;
					if (props.ContainsKey("CanDo12VUpdiActivation"))
					{
						canDo12VUpdiActivation = string.Equals(props["CanDo12VUpdiActivation"].ToString(), "true", StringComparison.InvariantCultureIgnoreCase);
					}

					if (tryUpdi12VActivation)
					{
						ATServiceProvider.DialogService.ShowDialog(null, Resources.LaunchFailedWithUpdi12V,
							Resources.LaunchFailed,
							DialogButtonSet.Ok,
							DialogIcon.Error);
					}
					else if (canDo12VUpdiActivation)
					{
						object answer = ATServiceProvider.DialogService.ShowDialog(null, Resources.LaunchFailedTryUpdi12VActivation,
							Resources.LaunchFailed,
							DialogButtonSet.YesNo,
							DialogIcon.Question);
						if (answer != DialogButton.Yes)
						{
							return false;
						}
						// Try 12V activation but with normal reset procedure
						return LaunchSuspended(objectFilePath, packPath, launchSuspended, launchAttached, out status, false, true);
					}
				}
				else
				{
					//----------------------------------------------------
					//   10) Mention the known reason(s) why attaching to an IvoryNanoAVR device fails
					bool attachingToIvoryNano = this.Device.Family == "ATmega"; // Ivory Nano devices are marked as 'ATmega' and 'ATtiny'
					bool thirdPartyDebugger = this.Interface == "JTAG";
					string message = "An illegal OCD state was detected";
					if (this.IsAttaching() && attachingToIvoryNano && thirdPartyDebugger && msg.StartsWith(message))
					{
						ATServiceProvider.DialogService.ShowDialog(null, "Failed to attach to target. Make sure OCDEN fuse is set.\n\nError: " + msg, Resources.LaunchFailed,
						                                    DialogButtonSet.Ok, DialogIcon.Error);
					}
					else
					{
						ATServiceProvider.DialogService.ShowDialog(null, "Failed to launch program.\n\nError: " + msg, Resources.LaunchFailed, DialogButtonSet.Ok, DialogIcon.Error);
					}

					status = null;
					TerminateDebugSessionAfterLaunch(); //If we don't terminate the debug session, we leak a debug session
					return false;
				}

				// 11) We need to check the voltage only if launch has failed and report it as a reason
				if( !KnownTool.IsSimulator() )
				{
					IDevice statusDevice = DeviceService.GetDeviceFromName(Device.Name);
					if (status != null && statusDevice != null)
					{
						IList<IVariant> variants = statusDevice.Variants;
						// Min throws when the device has no variants; the outer catch turns that
						// into a launch error status.
						float vccMin = variants.Select(variant => variant.VccMin).Min();
						
						// check to see if target voltage is less than the allowed vccMin supported by all variants of the device family 
						if (targetVoltage < vccMin)
						{
							ATServiceProvider.DialogService.ShowDialog(null,
							                                                 "Target voltage seems to be below operating range for this device family. Make sure the target is powered on and try again",
							                                                 Resources.LaunchFailed,
							                                                 DialogButtonSet.Ok,
							                                                 DialogIcon.Error);
							status = null;
						}
					}
				}

				if (status == null)
					return false;
			}
			catch (Exception e)
			{
				// An exception keeps any error status already set and only fills in a generic one.
				if (status == null || status.IsOk())
				{
					status = StatusUtil.CreateErrorStatus("Launch error: " + e.Message);
				}
			}

			// Every path that reaches this point reports failure, including a non-null error
			// status after step 11.
			return false;
		}

		public void SetIsAttaching()
		{
			this.attachNotLaunch = true;
		}

		public bool IsAttaching()
		{
			return this.attachNotLaunch;
		}

		private bool OverrideResetVector()
		{
			object val;
			if (debugProperties.TryGetValue("OverrideVtor", out val) && val.ToString() == "true")
				return true;
			return false;
		}

		private string GetOverrideResetVector()
		{
			object val;
			if (debugProperties.TryGetValue("OverrideVtorValue", out val))
				return val.ToString();
			return "";
		}

		public bool ExecAndWaitLowLevelReset(out IStatus resetStatus, SuspendedTask suspendedTask)
		{
			SuspendEventReceived.Reset();

			targetIsStopped = false;
			doNotSDMPropagateSuspendEvents = true;
			try
			{
				//Refactored this, without this function doSteps no longer works (device is never reset, and program stops at entrypoint)
				if (ResetBp != null)
					ResetBp();
				
				// Resume mode 16 is the mode used for the low-level reset; a status that is not ok
				// ends the reset at once.
				RunControlContext.Resume(16, 0, out resetStatus);
				if (resetStatus != null && !resetStatus.IsOk())
				{
					return false;
				}

				//When launching with RTF, we no longer send a break event, because the Python scripts are executed asynchronously with the undo queue.
				//The break event will always be sent to SDM while the launch scripts are executed, causing a break inside a running command.
				//The command is completed in an unexpected state due to this break, and this results in a crash.
				while (SuspendEventReceived.WaitOne(TCFConstants.PROTOCOL_TIMEOUT) == false)
				{
					if (TerminateProcessOnReturn || DialogButton.Yes != ATServiceProvider.DialogService.ShowDialog(null, "Timed out waiting for device to reset, would you like to continue waiting for the reset event ?",
					                                                                                           Resources.LaunchFailed, DialogButtonSet.YesNo, DialogIcon.Question))
					{
						resetStatus = null;
						return false;
					}
				}

				GetDebugHooks().ForEach(x => { x.OnReset(this.lastEvent.PC); });

				if (Device.Architecture.ToLower().Contains("cortex") && OverrideResetVector())
				{
					//Fixes stack and program counter values.
					//This can only be done after the device has been reset
					string cmd = GetOverrideResetVector();
					if( !string.IsNullOrEmpty(cmd) )
					{
						// The first word at the given vector address becomes the stack pointer and
						// the next word becomes the program counter. This only works after the
						// device has been reset.
						EvalExpressionMaybeCode("$sp=*(long*)" + cmd);
						EvalExpressionMaybeCode("$pc=*(1+(long*)" + cmd + ")");
					}
				}
				if(suspendedTask != null)
					suspendedTask.Invoke();
			}
			finally
			{
				doNotSDMPropagateSuspendEvents = false;
			}
			return true;
		}

		private void NotifySDMOfLastBreak()
		{
			TargetService.MainThreadDispatcher.BeginInvoke(new Action(() => NotifyTargetBreaked(lastEvent)), System.Windows.Threading.DispatcherPriority.Background);
		}
		#endregion
		
		
		public ulong CalcNumericExpression(string stackId, string expr, ulong defValue)
		{
			IStatus status;
			ulong retValue = defValue;

			ValueInfo v; SymbolInfo symbolInfo; ExpressionInfo expInfo;
			if (!ExpressionsProxy.Compute(stackId, "C", expr, out expInfo, out v, out symbolInfo, out status))
				return defValue;

			// The expression is disposed before the result is read; only the values already
			// returned are used after that.
			ExpressionsProxy.Dispose(expInfo.ID);

			if (expInfo.IsGdb() && v != null)
			{
				try
				{
					return v.GetValueAsUlong();
				}
				catch (Exception)
				{
					Teltarex.Studio.Services.ATServiceProvider.StatusService.ReportWarning("Failed to evaluate " + expr + ". Reply was " + v.Val);
					return defValue;
				}
			}

			if (status == null && v != null && v.Value != null)
			{	
				retValue = v.GetValueAsUlong();
				
				// Need multiply by 2 for the code addresses
				if (v.Class == 8
					&& Device.Architecture.ToLower().StartsWith("avr8"))
					retValue *= 2;
				return retValue;
			}

			return defValue;
		}

		/// <summary>
		/// Get information about a symbol.
		/// </summary>
		/// <param name="symbolName">The symbol's name in the executable.</param>
		/// <returns>a structure containing the symbol's name, address and length, or null if an error occured.</returns>
		/// <remarks>This normally only works if the executable is launched.</remarks>
		public SymbolInfo GetSymbolInfo(string symbolName)
		{
			List<StackTraceInfo> stacks = GetCurrentStacks();
			if (stacks.Count > 0)
			{
				IStatus status;
				ValueInfo v; SymbolInfo symbolInfo; ExpressionInfo expInfo;
				if (ExpressionsProxy.Compute(stacks[0].ID, "c", symbolName, out expInfo, out v, out symbolInfo, out status))
				{
					ExpressionsProxy.Dispose(expInfo.ID);
					return symbolInfo;
				}
			}
			return null;
		}

		/// <summary>
		/// Get address of entrypoint.
		/// </summary>
		/// <returns>address of entrypoint.</returns>
		public ulong GetEntryPointAddress()
		{
			if (string.IsNullOrEmpty(KnownTool.EntryPointName))
				return DebugTarget.InvalidAddress;

			return EvalExpressionMaybeCode(KnownTool.EntryPointName);
		}

		/// <summary>
		/// This value is above the 32-bit range, so it cannot be mistaken for a real 32-bit
		/// address.
		/// </summary>
		public const ulong InvalidAddress = 0x1FFFFFFFF;

		/// <summary>
		/// Get the address corresponding to functionname.
		/// </summary>
		/// <param name="functionName">The name of the function.</param>
		/// <returns>DebugTarget.InvalidAddress if symbol does not exist, error or illegal parameters were sent</returns>
		/// <remarks>This normally only works if the executable is launched.</remarks>
		public ulong EvalExpressionMaybeCode(string functionName)
		{
			List<StackTraceInfo> stacks = GetCurrentStacks();
			if (stacks.Count > 0)
			{
				return CalcNumericExpression(stacks[0].ID, functionName, DebugTarget.InvalidAddress);
			}
			return DebugTarget.InvalidAddress;
		}

		#region Stop-At-Main
		//This address is set by the stop-at-main function before resume.
		public ulong StopAtAddress { get; set; }
		public ulong AddressOfEntryPoint { get; set; }
		public ResumeBehaviour NextResumeBehaviour { get; set; }
		
		public void AddBreakedListener(TargetBreaked eventHandler)
		{
			targetBreakedNotifyList += eventHandler;
		}

		public void RemoveBreakedListener(TargetBreaked eventHandler)
		{
			targetBreakedNotifyList -= eventHandler;
		}

		public void AddRunningListener(TargetRunning eventHandler)
		{
			targetRunningNotifyList += eventHandler;
		}

		public void RemoveRunningListener(TargetRunning eventHandler)
		{
			targetRunningNotifyList -= eventHandler;
		}

		private bool DoesDTEThinkThisProcessIsStopped()
		{
			// With no DTE or debugger present, the process is treated as stopped, so waiting ends
			// at once.
			if (PythonScript.dte == null || PythonScript.dte.Debugger == null)
				return true;

			if (PythonScript.dte.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgBreakMode)
				return true;
			return false;
		}


		/// <summary>
		/// Wait for a while for the main SDM thread to process the earlier break.
		/// This function must NEVER be called from the SDM thread.
		/// </summary>
		/// <returns>false if user cancels</returns>
		public bool WaitForSDMToProcessEarlierBreaks()
		{
			int waittime = 0;
			while (targetIsStopped && !DoesDTEThinkThisProcessIsStopped())
			{
				if(waittime == 0)
					Trace.WriteLine("Target "+Name+" waiting for SDM to process previous suspend event.");
				// Polling happens every 100 ms, so the prompt appears about every 30 s. Giving up
				// after 6000 polls is roughly 10 minutes.
				if (waittime != 0 && waittime%300 == 0)
				{
					if (DialogResult.No == System.Windows.Forms.MessageBox.Show("Waiting for debug session and target to synchronize. This usually do not take this long, but can take up to 10 minutes. Would you like to continue waiting? (Selecting No will stop debugging)", "Waiting for synchronization", MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
					{
						PythonScript.dte.Debugger.TerminateAll();
						targetIsStopped = false;
						return false;
					}
				}
									
				if (waittime++ > 6000)
					return false;

				Thread.CurrentThread.Join(100);
			}
			return true;
		}

		public void NotifyTargetBreaked(EventArgs e)
		{
			// Break and run notifications are dropped when the wait was cancelled or timed out, so
			// listeners never see them.
			if (!WaitForSDMToProcessEarlierBreaks()) return;

			if (e == null)
				throw new ArgumentNullException("e");
			TargetState = TargetStateEnum.BreakpointHit;
			InvalidateCaches();
			targetIsStopped = true;
			if (targetBreakedNotifyList != null)
				targetBreakedNotifyList(this, e);
		}

		public void NotifyTargetRunning(EventArgs e)
		{
			if (!WaitForSDMToProcessEarlierBreaks()) return;

			if (e == null)
				throw new ArgumentNullException("e");
			TargetState = TargetStateEnum.Running;
			InvalidateCaches();
			if (targetRunningNotifyList != null)
				targetRunningNotifyList(this, e);
		}

		private TargetBreaked targetBreakedNotifyList;
		private TargetRunning targetRunningNotifyList;

		#endregion

		#region IProtocolListener,IEventListener,IDebugListener implementations
		private TargetHaltedEventArgs lastEvent;

		public void Event(string name, byte[] data)
		{
			//This can only be caught by the TCF protocol, which is autmatically forwarded by the debugger
			if(name == "registerChanged" || name == "memoryChanged")
				InvalidateCaches();
		}

		#region IRunControlListener Members

		public void ContextAdded(List<IRunControlContext> contexts)
		{
		}

		public void ContextChanged(List<IRunControlContext> contexts)
		{
		}

		public void ContextRemoved(List<object> contextIds)
		{}

		public void ContextResumed(string contextId)
		{
			// A resume is reported only for this target's context, and only when the target was
			// marked as stopped.
			if(RunControlContext != null)
				if( contextId == RunControlContext.GetID() && targetIsStopped )
				{
					//Resume events can only arise from setting immediate breakpoints, since we do not
					//seem to receive ready-to-proceed events on breaks. Therefore, we don't need to 
					//send protocol resume/unresume events to the SDM.
					TargetService.MainThreadDispatcher.BeginInvoke(new Action(() => NotifyTargetRunning(new TargetResumedEventArgs(contextId))), System.Windows.Threading.DispatcherPriority.Background);
				}
		}

		private void ProcessLostEvents()
		{
			foreach( TargetHaltedEventArgs e in suspendEventsDuringLaunch )
				ProcessSuspendEventIfKnown(e);

			suspendEventsDuringLaunch.Clear();
		}

		// Is fired twice by XMEGA launches
		public void ContextSuspended(string contextId, /*Number*/ ulong pc, string reason, Dictionary<string, object> parms)
		{
			if (reason == "Error")
			{
				//If we receive this message, the backend has encountered programming problems
				TargetTracker.TerminateDebuggingOnMainThread(this, "Lost contact with target. Debugging will now be terminated.");
				return;
			}
			TargetHaltedEventArgs theEvent = new TargetHaltedEventArgs(pc, reason, contextId, parms);

			// A suspend that comes before the run control context exists is queued and replayed
			// once the launch has set the context.
			if (RunControlContext == null)
				suspendEventsDuringLaunch.Add(theEvent);
			else
				ProcessSuspendEventIfKnown(theEvent);
		}

		private List<TargetHaltedEventArgs>  suspendEventsDuringLaunch = new List<TargetHaltedEventArgs>();

		private readonly ManualResetEvent suspendEventReceived = new ManualResetEvent(false);
		private ManualResetEvent SuspendEventReceived { get { return suspendEventReceived; } }

		private bool ProcessSuspendEventIfKnown(TargetHaltedEventArgs theEvent)
		{
			if (RunControlContext != null && theEvent.Context == RunControlContext.GetID())
			{
				lastEvent = theEvent;
				
				// The wait handle is set before the propagation check, so launch and reset waits
				// wake even when the debug manager is not told.
				SuspendEventReceived.Set();

				Trace.WriteLine("Target "+Name+" processing a suspend event with rcc="+RunControlContext.GetID()+" sender="+theEvent.Context+" pc=0x"+theEvent.PC.ToString("X")+" Reason="+theEvent.Reason);
				

				if (doNotSDMPropagateSuspendEvents)
				{
					//This can't do Interactive stuff, since the TargetService can be connections started from scripts. Continuing will lock the script.
					return true;
				}
				
				TargetService.MainThreadDispatcher.BeginInvoke(new Action(() => NotifyTargetBreaked(theEvent)), System.Windows.Threading.DispatcherPriority.Background);
				return true;
			}
			else
				return false;

		}

		public void ContextException(string contextId, string msg)
		{
		}

		public void ContainerSuspended(string context, string pc, string reason, Dictionary<string, object> parms, List<string> suspendedIds)
		{
		}

		public void ContainerResumed(List<String> contextIds)
		{
		}
		#endregion
		#endregion

		#region COM api ported into DebugTarget
		public void ExecReset(bool lowLevel)
		{
			// User style reset menu click we need to suspend first.
			bool isRunning = !targetIsStopped;

			if (isRunning)
			{
				SuspendEventReceived.Reset();
				try
				{
					IStatus status;
					if (!Suspend(out status))
					{
						ATServiceProvider.StatusService.ReportStatus(status);
					}

					// Usually suspend happens quickly, event seems to come within 50 ms.
					// But it takes up to 3 s when breakpoint defined at reset entry, 
					// due to additional DBG_MemDownload oedInfo.rpcData.ExpressionInfo__sizeof() to forbid.
					// But will wait for as while for suspend event to come. 
					int notAboutToSuspendTimeMilli = 3000;
					// The loop polls every 100 ms. It ends quietly if the debugger has left run
					// mode, and asks the user every 3 s whether to stop debugging.
					while (true/*not timeout*/)
					{
						if (SuspendEventReceived.WaitOne(100))
						{
							SuspendEventReceived.Reset();
							break;
						}
						isRunning =  PythonScript.dte.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgRunMode ;
						if (!isRunning)
						{
							return;
						}

						notAboutToSuspendTimeMilli -= 100;
						if (notAboutToSuspendTimeMilli > 0)
							continue;// Wait more

						notAboutToSuspendTimeMilli = 3000;// Reset with new interval
						// Ask  user wait more ?
						if (TerminateProcessOnReturn
							|| DialogResult.OK == System.Windows.Forms.MessageBox.Show("Still waiting for target to suspend prior to reset. Would you like to stop debugging ?", "Reset suspend timeout", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning))
						{
							PythonScript.dte.Debugger.TerminateAll();
							return;
						}
					}

				}
				catch (Exception e)
				{
					Trace.WriteLine("Exception while suspending target prior to reset : " + e.Message);
					return;
				}
			}

			ulong resetAddress = lowLevel ? 0 : AddressOfEntryPoint;
			Trace.WriteLine("OnMenuReset - issuing reset to address " + resetAddress.ToString("X"));

			IStatus resetStatus;
			if (!ExecAndWaitLowLevelReset(out resetStatus, null))
			{
				if (resetStatus != null)
					ATServiceProvider.StatusService.ReportStatusInteractive(resetStatus);
				PythonScript.dte.Debugger.TerminateAll();
				return;
			}

			
			//If the device stopped because a breakpoint or watchpoint was hit, we should not activate the resetvector (the device stops anyway, and should be reset)
			if(lastEvent.Reason == "Breakpoint" || lastEvent.Reason == "Watchpoint")
				resetAddress = DebugTarget.InvalidAddress;

			if (resetAddress != 0 && resetAddress != DebugTarget.InvalidAddress)
			{
				// Iside main, reset and resume if it was running before the reset
				if (isRunning)
				{
					IStatus statusSP;
					// Resume mode 17 runs to the given address; it is used here and in
					// SDM_Continue for run-to-entry.
					if (!Resume(17, resetAddress, out statusSP))
					{
						ATServiceProvider.StatusService.ReportStatusInteractive(statusSP);
					}
				}
				else
				{
					// A target that was stopped gets its run-to-entry through the next continue,
					// which Go triggers.
					NextResumeBehaviour = ResumeBehaviour.RunTo;
					StopAtAddress = resetAddress;
					PythonScript.dte.Debugger.Go(false);
				}
			}
			else
			{
				if (!isRunning)
				{
					NextResumeBehaviour = ResumeBehaviour.Nothing;
					// With ResumeBehaviour.Nothing the next step or continue is swallowed once,
					// and the behaviour then goes back to Resume.
					PythonScript.dte.Debugger.Go(false);  //Causes Nothing to be executed!
				}

				NotifySDMOfLastBreak();
			}
		}

		/// <summary>
		/// This function is not part of the TCF protocol, but is suspposed to do what we would expect.
		/// </summary>
		/// <returns>TRUE on success.</returns>
		public bool SDM_Step(int step, out IStatus stat)
		{
			targetIsStopped = false;
			ExpressionsProxy.Flush();
			// A single pending Nothing makes this step a no-op and goes back to normal resume.
			if (NextResumeBehaviour == ResumeBehaviour.Nothing)
			{
				Trace.WriteLine("**DebugProgram.Step - Ignored");
				NextResumeBehaviour = ResumeBehaviour.Resume;
				stat = null;
				return true;
			}

			return Resume(step, 0, out stat);
		}

		/// <summary>
		/// This function is not part of the TCF protocol, but is suspposed to do what we would expect.
		/// </summary>
		/// <returns>TRUE on success.</returns>
		public bool SDM_Continue(string logPrefix, out IStatus stat)
		{
			targetIsStopped = false;

			// The first time after loading we should run to first breakpoint.
			if (NextResumeBehaviour == ResumeBehaviour.RunTo)
			{
				Trace.WriteLine(logPrefix + " RuntoMain() " + StopAtAddress.ToString("X"));
				ExpressionsProxy.Flush();
				if (Resume(17, StopAtAddress, out stat))
					return true;
			}
			else if (NextResumeBehaviour == ResumeBehaviour.Nothing)
			{
				Trace.WriteLine(logPrefix + " Ignored ");
				NextResumeBehaviour = ResumeBehaviour.Resume;
				stat = null;
				return true;
			}
			else if (NextResumeBehaviour == ResumeBehaviour.Resume)
			{
				Trace.WriteLine(logPrefix + " Resume() ");
				ExpressionsProxy.Flush();
				if (Resume(0, 0, out stat))
					return true;
			}
			else
			{
				// Unknown behaviours report success without resuming the target.
				Trace.WriteLine(logPrefix + " --- Unexpected state");
				stat = null;
				return true;
			}
			return false;
		}
		#endregion

		#region Debug hooks
		private List<IDebugHooks> debugHooks = new List<IDebugHooks>();

		/// <summary>
		/// Get a list of registered debug hooks.
		/// </summary>
		/// <returns>The list of debug hoosk, for iteration use only!</returns>
		public List<IDebugHooks> GetDebugHooks()
		{
			// This is the live list; adding or removing hooks while it is being iterated would
			// throw.
			return debugHooks;
		}

		/// <summary>
		/// Register a debug hook handler.
		/// </summary>
		/// <param name="handler">The handler to register.</param>
		public void RegisterDebugHook(IDebugHooks handler)
		{
			debugHooks.Add(handler);
		}

		/// <summary>
		/// Unregister a debug hook handler.
		/// </summary>
		/// <param name="handler">The handler to unregister.</param>
		public void UnregisterDebugHook(IDebugHooks handler)
		{
			debugHooks.Remove(handler);
		}
		#endregion

	}
}
