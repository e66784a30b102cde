/*
 * Loads a script file into an IronPython engine and lets the host call the script's functions
 * dynamically, recompiling whenever the file's last write time changes. Each access to theScript
 * goes through CompileScript, which either reuses the current wrapper or builds a new engine, runs
 * the file and wraps the resulting scope in SafeCallScriptScope. OldPythonDebugHooks and
 * OldPythonToolHooks each own a PythonScript and turn debugger and tool events into calls to
 * snake_case script functions. Script failures are logged to the Script output pane or swallowed,
 * and each hook then falls back to a neutral default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using System.IO;
using System.Reflection;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	public class PythonScript
	{
		public static bool nextLaunchIsAnAttach = false;
		
		static EnvDTE.DTE _dte;

		/// <summary>
		/// Dynamic wrapper over a script scope, so that calls like theScript.on_halt(...) become
		/// script function invocations. Real members such as callMethod and hasScriptCompiledOk are
		/// bound before TryInvokeMember, so they stay reachable through dynamic.
		/// </summary>
		public class SafeCallScriptScope : System.Dynamic.DynamicObject
		{
			Microsoft.Scripting.Hosting.ScriptScope scope;

			public SafeCallScriptScope(Microsoft.Scripting.Hosting.ScriptScope obj)
			{
				scope = obj;
			}

			public bool hasScriptCompiledOk()
			{
				return scope != null;
			}
			
			/// <summary>
			/// Invokes a script function by a name built at run time, which dynamic member syntax
			/// cannot express. It logs the formatted Python exception and then rethrows, so the
			/// caller sees the failure too.
			/// </summary>
			public bool callMethod(string name, object[] args, out object result)
			{
				try
				{
					result = scope.Engine.Operations.InvokeMember(scope, name, args);
					return true;
				}
				catch (Exception e)
				{
					result = null;
					var eo = scope.Engine.GetService<Microsoft.Scripting.Hosting.ExceptionOperations>();
					string eoString = eo.FormatException(e);
					Teltarex.Studio.Services.ATServiceProvider.StatusService.WriteOutputWindow("Error invoking " + name + " in script : " + eoString, "Script", Teltarex.Studio.Services.StatusSeverity.Error);
					throw;
				}
			}

			public override bool TryInvokeMember(System.Dynamic.InvokeMemberBinder binder, object[] args, out object result)
			{
				// With no scope, every dynamic call quietly yields null, which is why the hooks
				// treat a null result as "use the default".
				if (scope == null)
				{
					result = null;
					return true;
				}
				if (binder.Name == "GetVariableNames")
				{
					result = scope.GetVariableNames();
					return true;
				}
				dynamic function = null;
				try
				{
					// Looking the name up first makes a missing script function throw here, before
					// any invocation is attempted.
					function = scope.GetVariable(binder.Name);
				}
				catch (Exception)
				{
					result = null;
					throw;
				}
				try
				{
					result = scope.Engine.Operations.InvokeMember(scope, binder.Name, args);
				}
				catch (Exception e)
				{
					result = null;
					Teltarex.Studio.Services.ATServiceProvider.StatusService.WriteOutputWindow("Error invoking " + binder.Name + " in script : " + e.Message, "Script", Teltarex.Studio.Services.StatusSeverity.Error);
					throw;
				}
				return true;
			}

		}
		/// <summary>
		/// Fetched once from the shell and cached in a static field shared by all instances.
		/// </summary>
		public static EnvDTE.DTE dte
		{
			get
			{
				if(_dte==null)
					_dte = Teltarex.Studio.Utilities.Shell.ShellServices.DTE();
				return _dte;
			}
		}
		dynamic _theScript = null;
		public dynamic theScript
		{
			get
			{
				// Every read checks the file timestamp and can trigger a full recompile, so edits
				// to the script take effect on the next hook call.
				CompileScript();
				return _theScript;
			}
		}
		public Microsoft.Scripting.Hosting.ScriptScope scriptScope = null;
		/// <summary>
		/// Forwards debugger events to the script, passing the target's ScriptInterface as the
		/// first argument. Any exception yields the default: process the breakpoint, keep the
		/// launch properties, or leave the expression unchanged.
		/// </summary>
		public class OldPythonDebugHooks : IDebugHooks
		{
			DebugTarget t;
			PythonScript script = new PythonScript();
			public OldPythonDebugHooks(DebugTarget debuggedTarget, string file)
			{
				t = debuggedTarget;
				script.InitScript(file);
				t.RegisterDebugHook(this);
			}
			/// <summary>
			/// The finalizer unregisters the hook from the target in case Deregister was never
			/// called.
			/// </summary>
			~OldPythonDebugHooks()
			{
				Deregister();
			}
			public void Deregister()
			{
				t.UnregisterDebugHook(this);
			}

			#region IDebugHooks implementation
			public bool ShouldProcessBreakpoint(uint adr, string bpId)
			{
				try
				{
					if (!script.hasScriptCompiledOk()) return true;
					var result = script.theScript.should_process_breakpoint(t.ScriptInterface, adr, bpId, new object());
					// A function that returns nothing (None) means "process the breakpoint as
					// usual".
					if (result == null) return true;
					return (bool)result;
				}
				catch (Exception)
				{
					return true;
				}
			}

			public void HasProcessedBreakpoint(uint adr, string bpId)
			{
				try
				{
					if (!script.hasScriptCompiledOk()) return;
					script.theScript.has_processed_breakpoint(t.ScriptInterface, adr, bpId, new object());
				}
				catch (Exception)
				{
				}
			}

			public void OnReset(uint resetAddress)
			{
				try
				{
					if (!script.hasScriptCompiledOk()) return;
					script.theScript.on_reset(t.ScriptInterface, resetAddress);
				}
				catch (Exception)
				{
				}
			}

			public Dictionary<string, object> OnLaunch(Dictionary<string, object> debugProps)
			{
				try
				{
					if (!script.hasScriptCompiledOk()) return debugProps;
					Dictionary<string, object> modifiedProps = (Dictionary<string, object>)script.theScript.on_launch(t.ScriptInterface, debugProps);
					if (modifiedProps == null) return debugProps;
					return modifiedProps;
				}
				catch (Exception)
				{
					return debugProps;
				}
			}

			public string OnEvalExpr(string expression)
			{
				try
				{
					if (!script.hasScriptCompiledOk()) return expression;
					// If the script returns None, the cast yields null rather than the original
					// expression.
					return (string)script.theScript.on_eval_expr(t.ScriptInterface, expression);
				}
				catch (Exception)
				{
					return expression;
				}
			}

			public void OnAttached(Dictionary<string, object> debugProps)
			{
				try
				{
					if (!script.hasScriptCompiledOk()) return;
					script.theScript.on_attached(t.ScriptInterface, debugProps);
				}
				catch (Exception)
				{
				}
			}

			public void OnHalt(ulong address, string reason)
			{
				try
				{
					if (!script.hasScriptCompiledOk()) return;
					script.theScript.on_halt(t.ScriptInterface, address, reason);
				}
				catch (Exception)
				{
				}
			}

			public void OnResume()
			{
				try
				{
					if (!script.hasScriptCompiledOk()) return;
					script.theScript.on_resume(t.ScriptInterface);
				}
				catch (Exception)
				{
				}
			}
			#endregion
		}

		/// <summary>
		/// Handles connect events for tools whose names match the pattern. It also adds
		/// context-menu entries for every script variable named with menuPrefix.
		/// </summary>
		public class OldPythonToolHooks : IToolHook
		{
			const string menuPrefix = "toolContextMenu_ClickHandler_";

			public OldPythonToolHooks(string scriptFile)
			{
				script.InitScript(scriptFile);
				StudioInterface.singleton.RegisterToolConnectHandler(".*ATML.*", this);
			}
			~OldPythonToolHooks()
			{
				StudioInterface.singleton.UnregisterToolConnectHandler(".*ATML.*", this);
			}
			ToolSDK theToolClickedOn;
			PythonScript script = new PythonScript();
			/// <summary>
			/// Nothing is forwarded, and the tool is not disconnected, when the script did not
			/// compile. Otherwise the finally block disconnects the tool after any event, including
			/// unknown ones.
			/// </summary>
			public void ToolEvent(ToolSDK t, string theEvent)
			{
				if (!script.hasScriptCompiledOk()) return;
				try
				{        
					if (theEvent == "connected")
					{
						script.theScript.tool_connected(t);
					}
					else if (theEvent == "disconnected")
					{
						script.theScript.tool_disconnected(t);
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					t.Disconnect();
				}
			}

			void menu_handler(object sender, EventArgs e)
			{
				var s = sender as System.Windows.Forms.ToolStripMenuItem;
				object result;
				try
				{
					// Reverses the name mapping in ToolMenuShowing: the menu text "Read Fuses"
					// becomes a call to toolContextMenu_ClickHandler_Read_Fuses with the tool that
					// was right-clicked.
					script.theScript.callMethod(menuPrefix + s.Text.Replace(' ', '_'), new object[] { theToolClickedOn }, out result);
				}
				catch (Exception ex)
				{
					Teltarex.Studio.Services.ATServiceProvider.StatusService.WriteOutputWindow("Error invoking menu handler in script : " + ex.Message, "Script", Teltarex.Studio.Services.StatusSeverity.Error);
				}
			}
			public void ToolMenuShowing(ToolSDK theToolClickedOnArg, System.Windows.Forms.ContextMenuStrip menuStrip)
			{
				if (!script.hasScriptCompiledOk()) return;
				IEnumerable<string> varNames = script.theScript.GetVariableNames();
				if (varNames == null) return;

				// Stored for menu_handler, which runs later and receives only the menu item as
				// sender.
				theToolClickedOn = theToolClickedOnArg;
				// Strips the prefix and turns underscores into spaces. For example,
				// toolContextMenu_ClickHandler_Read_Fuses is shown as "Read Fuses".
				var items = from i in varNames where i.StartsWith(menuPrefix) select i.Substring(menuPrefix.Length).Replace('_',' '); 
				foreach (var mi in items)
				{
					bool found = false;
					// Entries already present, compared by their string form, are skipped, so
					// opening the menu repeatedly does not add duplicates.
					foreach (var existingI in menuStrip.Items) if (existingI.ToString() == mi) found = true;
					if (!found)
						menuStrip.Items.Add(mi, null, menu_handler);
				}
			}
		}

		public class ErrorReporter : Microsoft.Scripting.Hosting.ErrorListener
		{
			/// <summary>
			/// Formats each compile diagnostic as path(line,column): error code:message and reports
			/// every severity as an error.
			/// </summary>
			public override void ErrorReported(Microsoft.Scripting.Hosting.ScriptSource source, string message, Microsoft.Scripting.SourceSpan span, int errorCode, Microsoft.Scripting.Severity severity)
			{
				//No severity select
				String error = source.Path + "(" + span.Start.Line + "," + span.Start.Column + "): error " + errorCode + ":" + message;
				Teltarex.Studio.Services.ATServiceProvider.StatusService.WriteOutputWindow(error, "Script", Teltarex.Studio.Services.StatusSeverity.Error);
			}
		}
		Microsoft.Scripting.Hosting.ScriptEngine _engine = null;
		string m_scriptFile;
		DateTime lastCompileTime;
		public bool InitScript(string scriptFilePath)
		{
			m_scriptFile = scriptFilePath;
			return CompileScript();
		}
		public bool hasScriptCompiledOk()
		{
			return theScript.hasScriptCompiledOk();
		}
		bool CompileScript()
		{
			// A missing file leaves an empty wrapper, so hasScriptCompiledOk turns false and every
			// hook uses its default.
			if (!File.Exists(m_scriptFile))
			{
				_theScript = new SafeCallScriptScope(null);
				return false;
			}
			DateTime currWriteTime = File.GetLastWriteTime(m_scriptFile);
			// The timestamp is compared for equality, so any change, including moving to an older
			// time, forces a recompile.
			if (currWriteTime == lastCompileTime && _theScript != null) return true;

			lastCompileTime = currWriteTime;

			// A fresh engine on each recompile drops all state from the previous run of the
			// script.
			_engine = IronPython.Hosting.Python.CreateEngine();

			/* workaround for Iron Python - Somehow the Iron Python engine don't pick up files in the .Net Framework lib folder ?! Ordering of search folders will not help either ?!*/
			string ironPythonDotNetLib = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\IronPython 2.7\Platforms\Net40";
			/* Normal IronPython Lib folder added to search paths !
						   ... this is required to get os.py etc when running interactively
			 */
			string ironPythonLib = GetIronPythonLibPath();

			string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
			string scriptPath = System.IO.Path.GetDirectoryName(m_scriptFile);

			string fallbackLibPath = Path.GetFullPath(Path.Combine(GetProjectPath(), @"..\IronPython\Lib"));
			
			// Module imports are searched in this order: the executing assembly's location, the
			// IronPython Lib folder, the script's own folder, the .NET platform folder, and then
			// the fallback folder.
			var paths = new List<string> { assemblyPath, ironPythonLib, scriptPath, ironPythonDotNetLib, fallbackLibPath};
			_engine.SetSearchPaths(paths);

			// Makes these Visual Studio shell assemblies importable from the script.
			_engine.Runtime.LoadAssembly(typeof (Microsoft.VisualStudio.PlatformUI.DialogWindow).Assembly);
			_engine.Runtime.LoadAssembly(typeof (Microsoft.VisualStudio.Shell.ToolWindowPane).Assembly);
			_engine.Runtime.LoadAssembly(typeof (Microsoft.VisualStudio.Shell.DialogPage).Assembly);
			//To debug the compilation, the exception generates a message in the output windows
			try
			{
				// Execute needs the raw ScriptScope, so it is stored before being replaced by the
				// wrapper after execution.
				_theScript = scriptScope = _engine.CreateScope();
				var compileOk = _engine.CreateScriptSourceFromFile(m_scriptFile).Compile(new ErrorReporter());
				compileOk.Execute(_theScript);

				// These globals are set after the top-level code has run. Top-level statements
				// therefore cannot see them, but functions called later can.
				scriptScope.SetVariable("TeltarexStudio", StudioInterface.singleton);
				scriptScope.SetVariable("ATServiceProvider", Teltarex.Studio.Services.ATServiceProvider.Instance);
				_theScript = new SafeCallScriptScope(scriptScope);

			}
			catch (Exception e)
			{
				// A compile or runtime error leaves an empty wrapper while the method still
				// returns true. The return value only reports that the file exists.
				_theScript = new SafeCallScriptScope(null);

				var eo = _engine.GetService<Microsoft.Scripting.Hosting.ExceptionOperations>();
				string eoString = eo.FormatException(e);

				Teltarex.Studio.Services.ATServiceProvider.StatusService.WriteOutputWindow("Error during compilation : " + eoString, "Script", Teltarex.Studio.Services.StatusSeverity.Error);
			}
			
			return true;
		}
		/// <summary>
		/// Returns the shell's local app data folder, or an empty string when the shell or property
		/// is unavailable. In CompileScript, a result of D\Studio gives a fallback of
		/// D\IronPython\Lib.
		/// </summary>
		string GetProjectPath()
		{
			var shellService = Teltarex.Studio.Services.ATServiceProvider.GetService<Microsoft.VisualStudio.Shell.Interop.SVsShell, Microsoft.VisualStudio.Shell.Interop.IVsShell>();
			object result = null;
			if(shellService!=null)
				shellService.GetProperty((int)Microsoft.VisualStudio.Shell.Interop.__VSSPROPID4.VSSPROPID_LocalAppDataDir, out result);

			string path = result != null ? result.ToString() : null;
			if (path == null)
			{
				path = string.Empty;
			}
			return path;
		}
		/// <summary>
		/// When the studio info service exists, its path must exist or a DirectoryNotFoundException
		/// escapes CompileScript and the theScript getter. Without the service, the two install
		/// folders are tried in turn, then the IRONPYTHONPATH environment variable, which may be
		/// null.
		/// </summary>
		string GetIronPythonLibPath()
		{
			string ret = string.Empty;
			Teltarex.Studio.Services.IStudioInfoService studioInfoService = Teltarex.Studio.Services.ATServiceProvider.StudioInfoService;
			if (studioInfoService != null)
			{
				string ironPythonLibPath = (string)studioInfoService.IronPythonLibPath;
				if (!Directory.Exists(ironPythonLibPath))
				{
					throw new DirectoryNotFoundException("cannot find pythondir" + ironPythonLibPath);
				}
				ret = ironPythonLibPath;
			}
			else
			{
				string keyProgramFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Teltarex\AVR Studio 5.0\ironpython\lib";
				string keyProgramFile64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Teltarex\AVR Studio 5.0\ironpython\lib";
				if (Directory.Exists(keyProgramFile))
					ret = keyProgramFile;
				else if (Directory.Exists(keyProgramFile64))
					ret = keyProgramFile64;
				else
					ret = Environment.GetEnvironmentVariable("IRONPYTHONPATH");
			}
			return ret;
		}
	}
}
