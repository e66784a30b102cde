/*
 * A single shared instance that scripts use to reach the studio: running debugger statements,
 * writing to the Output window, reading and writing boolean registry settings, and creating or
 * fetching tool windows. It also keeps a list of hooks, each paired with a regular expression.
 * Tool events and context-menu openings are forwarded to every hook whose pattern matches the
 * tool's name.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using Teltarex.Studio.Services;
using System.Windows.Forms;
using System.Windows;
using Teltarex.VsIde.AvrStudio.Utils;
using RegistrySettings = DataVisualizerLib.RegistrySettings;
using Microsoft.VisualStudio.Shell;
using System.Text.RegularExpressions;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// A class for direct Dbg Python scripting access to the dte object-model for debugging
	/// </summary>
	public class StudioInterface
	{
		public static StudioInterface singleton = new StudioInterface();

        /// <summary>
        /// Pattern and hook pairs, in registration order. The same pair may be registered more than
        /// once.
        /// </summary>
        private List<KeyValuePair<string, IToolHook>> handlers = new List<KeyValuePair<string, IToolHook>>();

        public string ExecStmt(string s)
        {
			((EnvDTE._DTE)PythonScript.dte).Debugger.ExecuteStatement(s, -1, false);
			return "ok";
        }

        public void PrintOutputWindow(string s, string title)
        {
            ATServiceProvider.StatusService.WriteOutputWindow(s, title);
        }

		public bool GetRegistrySetting(string moduleName, string key, bool defaultValue)		
		{
			return RegistrySettings.GetRegistrySetting(moduleName, key, defaultValue);
		}
		
		public bool SetRegistrySetting(string moduleName, string key, bool value)		
		{
			return RegistrySettings.SetRegistrySetting(moduleName, key, value);
		}

        /// <summary>
        /// Returns null when there is no window or frame, or when the window's type derives from
        /// XdkWindow. An XdkWindow itself passes, because IsSubclassOf is false for the type
        /// itself.
        /// </summary>
        public ToolWindowPane CreateToolWindow(string id, object content)
        {
            ToolWindowPane win = Teltarex.VsIde.AvrStudio.Services.TargetService.TargetManagerPackage.GetOrCreateXdkWindow(id, content);            
            if (win == null || win.Frame == null || win.GetType().IsSubclassOf(typeof(XdkWindow))) return null;
            return win; 
        }

        public object GetToolWindowContent(string id)
        {
            return Teltarex.VsIde.AvrStudio.Services.TargetService.TargetManagerPackage.GetOrCreateXdkWindow(id, null);
        }

        public void SendToolEvent(KnownTool tool, string eventName)
        {
            // OnConnect on the tool's SDK runs before any hook receives the "connected" event.
            if (eventName == "connected") tool.ToolSdk.OnConnect();

            foreach (var h in handlers)
            {
                try
                {
                    // Patterns are unanchored, so "abc" matches any tool name containing it. An
                    // invalid pattern or a throwing hook is reported to the Output window, and the
                    // remaining hooks still run.
                    Regex regex = new Regex(h.Key);
                    if(regex.Match(tool.Name).Success)
                        h.Value.ToolEvent(tool.ToolSdk, eventName);
                }
                catch (Exception ex)
                {
                    ATServiceProvider.StatusService.WriteOutputWindow("Error calling ToolEvent callback " + ex.Message );
                }
            }
        }

        public void SendMenuOpeningEvent(KnownTool tool, ContextMenuStrip menuStrip)
        {
            foreach (var h in handlers)
            {
                try
                {
                    Regex regex = new Regex(h.Key);
                    if (regex.Match(tool.Name).Success)
                        h.Value.ToolMenuShowing(tool.ToolSdk, menuStrip);
                }
                catch (Exception ex)
                {
                    ATServiceProvider.StatusService.WriteOutputWindow("Error calling ToolMenuShowing callback " + ex.Message);
                }
            }
        }

        public void RegisterToolConnectHandler(string toolMatchString, IToolHook handler)
        {
            handlers.Add(new KeyValuePair<string, IToolHook>(toolMatchString, handler));
        }

        /// <summary>
        /// Removes only the first pair whose pattern and hook both match. Hooks are compared by
        /// reference.
        /// </summary>
        public void UnregisterToolConnectHandler(string toolMatchString, IToolHook handler)
        {
            for(int i=0; i < handlers.Count; i++)
            {
                var c = handlers[i];
                if (c.Key == toolMatchString && c.Value == handler)
                {
                    handlers.RemoveAt(i);
                    return;
                }
            }
        }

    }
}
