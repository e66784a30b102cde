/*
 * Wraps a nested property dictionary describing one debugger or programmer instance in a project:
 * top-level tool fields, a "ToolOptions" dictionary, and inside it an "InterfaceProperties"
 * dictionary holding interface and clock settings. The constructor guarantees both nested
 * dictionaries exist and renames the older InterfaceType key, so the getters and setters can index
 * them directly. Clock values are stored as strings under keys built by FormatClockName from the
 * current interface name. GetOptionsInTargetFormat and populateLaunchProperties read this state
 * and produce separate, typed dictionaries for launching a session. getDictCopy gives a recursive
 * copy for callers that must not share nested dictionaries.
 */
using Teltarex.Studio.Extensibility.Toolchain;
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Device;
using Teltarex.Studio.Services.Tool;
using Teltarex.Studio.Utilities;
using Teltarex.Studio.Utilities.Shell;
using Teltarex.VsIde.AvrStudio.Utils;
using EnvDTE;
using EnvDTE80;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    public class ToolInstanceInfo : IToolInstanceInfo
    {
        /// <summary>
        /// Shared backing store for every accessor; the constructor keeps the caller's dictionary
        /// itself, so changes made through this object are visible to whoever built that
        /// dictionary.
        /// </summary>
        private Dictionary<string, object> props { get; set; }

       public delegate void ProjectSaver(ToolInstanceInfo to);

        public string SerialNumber => getToolSerial();

        /// <summary>
        /// Repairs the caller's dictionary in place. A missing or non-dictionary "ToolOptions" or
        /// "InterfaceProperties" entry is replaced by an empty dictionary, so GetToolOptions and
        /// GetInterfaceProperties never return null afterwards.
        /// </summary>
        public ToolInstanceInfo(Dictionary<string, object> toolInstanceProperties)
        {
            if (!toolInstanceProperties.ContainsKey("ToolOptions") ||
                !(toolInstanceProperties["ToolOptions"] is Dictionary<string, object>))
            {
                toolInstanceProperties["ToolOptions"] = new Dictionary<string, object>();
            }

            var tool_options = toolInstanceProperties["ToolOptions"] as Dictionary<string, object>;

            if (!tool_options.ContainsKey("InterfaceProperties") ||
                !(tool_options["InterfaceProperties"] is Dictionary<string, object>))
            {
                tool_options["InterfaceProperties"] = new Dictionary<string, object>();
            }

            // Runs after the nested dictionaries are ensured, so the InterfaceType to
            // InterfaceName rename always finds a ToolOptions dictionary to work on.
            UpdatePropertiesIfOldProjectFormat(ref toolInstanceProperties);

            this.props = toolInstanceProperties;
        }

        /// <summary>
        /// Builds the minimal shape the constructor expects: a top level with "ToolOptions", which
        /// holds an empty "InterfaceProperties".
        /// </summary>
        public static Dictionary<string, object> CreateDefaultProperties()
        {
            var toolInstanceProperties = new Dictionary<string, object>();
            var toolOptions = new Dictionary<string, object>();
            var interfaceProps = new Dictionary<string, object>();
            toolOptions["InterfaceProperties"] = interfaceProps;
            toolInstanceProperties["ToolOptions"] = toolOptions;
            return toolInstanceProperties;
        }

        /// <summary>
        /// Simulators get only serial, name and type. EDBG tools also get the first supported
        /// interface in the order SWD, then JTAG, plus a starting debug clock. Other tools get no
        /// interface.
        /// </summary>
        public static ToolInstanceInfo CreateDefaultToolInstance(KnownTool toolFrom, string deviceName)
        {
            var toolInstanceProperties = CreateDefaultProperties();
            var ret = new ToolInstanceInfo(toolInstanceProperties);
            ret.setToolSerial(toolFrom.ToolSerialNumber);
            ret.setToolName(toolFrom.ToolName);
            ret.setToolType(toolFrom.ToolInfo.Type);

            if (toolFrom.IsSimulator())
            {
                return ret;
            }
            if (toolFrom.ToolSdk.IsEdbg())
            {
                var interfaces = new[]
                {
                    "SWD",
                    "JTAG"
                };
                foreach (var it in interfaces)
                {
                    if (toolFrom.ToolSdk.SupportsInterface(it))
                    {
                        ret.SetInterface(it);
                        // Uses the unguarded SetClock overload so the clock key is created. SWD
                        // gives "SwdClock"; for JTAG the debug flag gives the Dbg variant. The
                        // value is 4000000 when the device platform is AVR32, otherwise 220000.
                        ret.SetClock(ATServiceProvider.DeviceService.GetPlatform(deviceName) == Platforms.AVR32 ? 4000000 : 220000, true);
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// additional things to set on project file load
        /// </summary>
        /// <param name="from">toolinstance being loaded</param>
        public void SetPropertiesReadFromProjectFile(ToolInstanceInfo from)
        {
            // Skips null input, input without props, and self-assignment, since copying an
            // instance onto itself would only re-point ToolOptions to a copy of itself.
            if (null != from && null != from.props && this != from)
            {
                var props = from.props;
                // Every top-level key of the loaded instance overwrites or adds to this one.
                // ToolOptions is copied by reference here and replaced three lines below.
                from.props.ForEach(k => this.props[k.Key] = k.Value);
                UpdatePropertiesIfOldProjectFormat(ref props);
                // Takes a new top-level ToolOptions dictionary, so later SetToolOptionAsString
                // calls do not write into the loaded instance. Nested values such as the
                // InterfaceProperties dictionary are still the same objects.
                var toolOptions = new Dictionary<string, object>((Dictionary<string, object>)props["ToolOptions"]);
                if (!toolOptions.ContainsKey("InterfaceProperties")) toolOptions["InterfaceProperties"] = new Dictionary<string, object>();
                this.props["ToolOptions"] = toolOptions;
            }
        }

        /// <summary>
        /// Moves ToolOptions["InterfaceType"] to "InterfaceName" only when the new key is absent,
        /// so running it twice does nothing. The same rename inside InterfaceProperties is tried
        /// only when the outer rename happened. For example, {InterfaceType: "JTAG"} becomes
        /// {InterfaceName: "JTAG"}.
        /// </summary>
        private void UpdatePropertiesIfOldProjectFormat(ref Dictionary<string, object> toolProperties)
        {
            if (!toolProperties.ContainsKey("ToolOptions")) return;

            var toolOptions = toolProperties["ToolOptions"] as Dictionary<string, object>;
            if (null != toolOptions && toolOptions.ContainsKey("InterfaceType") && !toolOptions.ContainsKey("InterfaceName"))
            {
                // Modification to fix older project files that still use old field name for interface type
                toolOptions.Add("InterfaceName", toolOptions["InterfaceType"]);
                toolOptions.Remove("InterfaceType");
                if (toolOptions.ContainsKey("InterfaceProperties"))
                {
                    var ifaceOptions = toolOptions["InterfaceProperties"] as Dictionary<string, object>;
                    if (null != ifaceOptions && ifaceOptions.ContainsKey("InterfaceType") && !ifaceOptions.ContainsKey("InterfaceName"))
                    {
                        // Modification to fix older project files that still use old field name for interface type
                        ifaceOptions.Add("InterfaceName", ifaceOptions["InterfaceType"]);
                        ifaceOptions.Remove("InterfaceType");
                    }
                }
            }
        }

        /// <summary>
        /// Maps an interface name to the InterfaceProperties key holding its clock. DebugWire and
        /// AWire map to fixed keys. Any other name is capitalised, lower-cased after the first
        /// letter, and suffixed with "Clock", so "PDI" becomes "PdiClock". A name matching the Jtag
        /// constant also gets "Dbg" or "Prog" before "Clock". Empty input yields "".
        /// </summary>
        string FormatClockName(string clockName, bool isDebugClock)
        {
            if (string.IsNullOrEmpty(clockName)) return "";

            var debugCompileText = "";
            if (clockName.Equals(ToolDeviceInterfaceName.Jtag, StringComparison.CurrentCultureIgnoreCase))
            {
                debugCompileText = isDebugClock ? "Dbg" : "Prog";
            }
            if (clockName.Equals(ToolDeviceInterfaceName.DebugWire, StringComparison.CurrentCultureIgnoreCase))
            {
                return "DebugWireClockDiv";
            }
            else if (clockName.Equals(ToolDeviceInterfaceName.AWire, StringComparison.CurrentCultureIgnoreCase))
            {
                return "AWireMaxBaud";
            }
            else
            {
                // For every name except Jtag, debugCompileText is empty, so the debug and program
                // keys are identical; GetOptionsInTargetFormat relies on that equality.
                clockName = clockName.Substring(0, 1).ToUpper() + clockName.Substring(1).ToLower() + debugCompileText + "Clock";
                return clockName;
            }
        }


        /// <summary>
        /// Compares by string form, so a stored "250" and a new "250" count as unchanged. It
        /// returns true whether the key was added or its value replaced.
        /// </summary>
        bool setIfChanged(Dictionary<string, object> d, string key, string val)
        {
            if (d.ContainsKey(key) && (d[key]).ToString() == val.ToString()) return false;
            d[key] = val;
            return true;
        }

        /// <summary>
        /// Writes all JTAG chain settings as strings and reports whether any of them changed. The
        /// frequency goes to JtagDbgClock or JtagProgClock depending on debugclock.
        /// </summary>
        public bool SetJtagChain(string useExtReset, string inChainStr, string devicesBeforeValue, string devicesAfterValue,
               string bitsBeforeValue, string bitsAfterValue, string selectedDevice, double frequency, bool debugclock,
               Dictionary<string, object> daisyChainConfigs)
        {
            var ifProps = GetInterfaceProperties();
            bool changed = setIfChanged(ifProps, "JtagEnableExtResetOnStartSession", useExtReset);
            changed |= setIfChanged(ifProps, "JtagInChain", inChainStr);
            changed |= setIfChanged(ifProps, "JtagDevicesBefore", devicesBeforeValue);
            changed |= setIfChanged(ifProps, "JtagDevicesAfter", devicesAfterValue);
            changed |= setIfChanged(ifProps, "JtagInstrBitsBefore", bitsBeforeValue);
            changed |= setIfChanged(ifProps, "JtagInstrBitsAfter", bitsAfterValue);
            changed |= setIfChanged(ifProps, "JtagSelectedDeviceIndexInChain", selectedDevice);
            changed |= setIfChanged(ifProps, debugclock ? "JtagDbgClock" : "JtagProgClock", frequency.ToString());
            // The daisy-chain dictionary is stored every time and never affects the returned flag.
            if (ifProps.ContainsKey("JtagDaisyChainDevices"))
            {
                ifProps["JtagDaisyChainDevices"] = daisyChainConfigs;
            }
            else
            {
                ifProps.Add("JtagDaisyChainDevices", daisyChainConfigs);
            }
            return changed;
        }


        /// <summary>
        /// True even when the stored interface name is empty or null, because only the key's
        /// presence is tested.
        /// </summary>
        public bool HasInterface()
        {
            return GetToolOptions().ContainsKey("InterfaceName");
        }

        public InterfaceName GetInterface()
        {
            // Passes "" to InterfaceName when no interface is set, because GetToolOptionString
            // never returns null.
            return new InterfaceName(GetToolOptionString("InterfaceName"));
        }

        public string GetInterfaceString()
        {
            return GetToolOptionString("InterfaceName");
        }

        public void SetInterface(string interfaceName)
        {
            var to = GetToolOptions();
            to["InterfaceName"] = interfaceName;
        }

        /// <summary>
        /// Relies on the constructor invariant that this entry exists and is a dictionary.
        /// </summary>
        public Dictionary<string, object> GetInterfaceProperties()
        {
            return GetToolOptions()["InterfaceProperties"] as Dictionary<string, object>;
        }

        public Dictionary<string, object> GetToolOptions()
        {
            return props["ToolOptions"] as Dictionary<string, object>;
        }

        /// <summary>
        /// The guard checks whether the current interface already has a clock key. The value is
        /// then written under the key derived from toolinterface, which may differ from the current
        /// interface.
        /// </summary>
        public void SetClock(long Value, string toolinterface, bool isDebugClock)
        {
            if (!HasClock(isDebugClock)) return;
            var name = FormatClockName(toolinterface, isDebugClock);
            var ifaceProps = GetInterfaceProperties();
            ifaceProps[name] = Value.ToString();
        }

        /// <summary>
        /// Unlike the other overload, this creates the key if missing. CreateDefaultToolInstance
        /// depends on that to seed the first clock.
        /// </summary>
        public void SetClock(long Value, bool isDebugClock)
        {
            string name = FormatClockName(GetToolOptionString("InterfaceName"), isDebugClock);
            var ifaceProps = GetInterfaceProperties();
            ifaceProps[name] = Value.ToString();
        }

        /// <summary>
        /// Returns 0 when there is no interface, no clock key, or text that is not a whole number.
        /// For example, a stored "220000" gives 220000.
        /// </summary>
        public long GetClock(bool isDebugClock)
        {
            if (!HasClock(isDebugClock)) return 0;

            var name = FormatClockName(GetToolOptionString("InterfaceName"), isDebugClock);
            long val;
            if (!long.TryParse(GetInterfacePropertyString(name).ToString(), out val))
                val = 0;
            return val;
        }

        /// <summary>
        /// Both the interface name and the derived clock key must exist; a value under a different
        /// interface's clock key does not count.
        /// </summary>
        public bool HasClock(bool isDebugClock)
        {
            var tool = GetToolOptionString("InterfaceName");
            if (string.IsNullOrEmpty(tool)) return false;
            var name = FormatClockName(tool, isDebugClock);
            return GetInterfaceProperties().ContainsKey(name);
        }

        /// <summary>
        /// Missing keys, null values and values whose text is empty all become "", so callers can
        /// compare strings without null checks.
        /// </summary>
        public string GetToolOptionString(string propName)
        {
            var opts = GetToolOptions();
            if (!opts.ContainsKey(propName)) return "";
            var o = opts[propName];

            if (o == null || string.IsNullOrEmpty(o.ToString())) return "";
            return o.ToString();
        }

        public string GetInterfacePropertyString(string propName)
        {
            var opts = GetInterfaceProperties();
            if (!opts.ContainsKey(propName)) return "";
            var o = opts[propName];
            if (o == null || string.IsNullOrEmpty(o.ToString())) return "";
            return o.ToString();
        }

        public string GetPropertyString(string propName)
        {
            if (!props.ContainsKey(propName)) return "";
            var o = props[propName];
            if (o == null || string.IsNullOrEmpty(o.ToString())) return "";
            return o.ToString();
        }

        //General properties
        public string getToolType() { return GetPropertyString("ToolType"); }
        public string getToolName() { return GetPropertyString("ToolName"); }
        public string getToolSerial() { return GetPropertyString("ToolNumber"); }

        public void setToolType(string s) { props["ToolType"] = s; }
        public void setToolName(string s) { props["ToolName"] = s; }
        public void setToolSerial(string s) { props["ToolNumber"] = s; }
        /// <summary>
        /// Case-insensitive substring test of ToolType against the simulator name, so any type
        /// containing it counts.
        /// </summary>
        public bool isSimulator() { return GetPropertyString("ToolType").ToLower().Contains(ToolName.Simulator.ToLower()); }

        //Support for properties of ToolInstanceInfo, because some values are in other locations in
        //the project file.
        static string GetPropertyStringOrEmpty(Dictionary<string, object> props, string s)
        {
            if (!props.ContainsKey(s) || props[s] == null) return "";
            return props[s].ToString();
        }
        private void setStringVarIfNotEmpty(Dictionary<string, object> to, Dictionary<string, object> from, string varName, string newName = null)
        {
            // Reads from this instance's props field rather than the from parameter; every caller
            // here passes that same dictionary.
            string s = GetPropertyStringOrEmpty(props, varName);
            if (!string.IsNullOrEmpty(s)) to[newName ?? varName] = s;
        }
        private void setBoolVarIfNotEmpty(Dictionary<string, object> to, Dictionary<string, object> from, string varName, string newName = null)
        {
            string s = GetPropertyStringOrEmpty(props, varName);
            // Any non-empty text other than "false" in any case becomes true. For example, "0" or
            // "no" both store true.
            if (!string.IsNullOrEmpty(s)) to[newName ?? varName] = (s.ToLower() != "false");
        }
        /// <summary>
        /// Always writes an int, falling back to defVal when the value is missing or not parseable.
        /// "abc" for BootSegment yields 2.
        /// </summary>
        private void setIntVarWithDefault(Dictionary<string, object> to, Dictionary<string, object> from, string varName, int defVal, string newName = null)
        {
            string s = GetPropertyStringOrEmpty(props, varName);
            int val;
            if (string.IsNullOrEmpty(s) || !int.TryParse(s, out val)) val = defVal;
            to[newName ?? varName] = val;
        }

        private void setObjectVarIfExists(Dictionary<string, object> to, Dictionary<string, object> from, string varName, string newName = null)
        {
            // Copies the object reference, not a clone, so MemoryRanges and Modules stay shared
            // with props.
            if (!from.ContainsKey(varName) || from[varName] == null) return;
            to[newName ?? varName] = from[varName];
        }

        //Launch options must not be nested in another dictionary
        public void populateLaunchProperties(Dictionary<string, object> launchProps)
        {
            // Each call may rename the key on the way out: eraseonlaunchrule becomes EraseRule
            // with default 0, and preserveEEPROM becomes PreserveEeprom. BootSegment defaults to 2
            // and ResetRule to 0.
            setBoolVarIfNotEmpty(launchProps, props, "CacheFlash");
            setStringVarIfNotEmpty(launchProps, props, "UncachedRange");
            setIntVarWithDefault(launchProps, props, "eraseonlaunchrule", 0, "EraseRule");
            setBoolVarIfNotEmpty(launchProps, props, "preserveEEPROM", "PreserveEeprom");
            setStringVarIfNotEmpty(launchProps, props, "RamSnippetAddress");
            setBoolVarIfNotEmpty(launchProps, props, "ProgFlashFromRam");
            setObjectVarIfExists(launchProps, props, "MemoryRanges");
            setObjectVarIfExists(launchProps, props, "Modules");
            setBoolVarIfNotEmpty(launchProps, props, "UseGdb");
            setStringVarIfNotEmpty(launchProps, props, "GdbLocation");
            setStringVarIfNotEmpty(launchProps, props, "GdbStartupCmd");
            setStringVarIfNotEmpty(launchProps, props, "GdbXPath");
            setStringVarIfNotEmpty(launchProps, props, "GdbXEnv");
            setIntVarWithDefault(launchProps, props, "BootSegment", 2);
            setIntVarWithDefault(launchProps, props, "ResetRule", 0);
        }

        /// <summary>
        /// Joins the solution file's folder with the concatenated startup project entries, then
        /// drops the last path part. For example, a solution in folder W with startup entry
        /// "P\\P.cproj" yields W\\P. Any failure in that string handling returns "".
        /// </summary>
        private static string GetStartupProjectFolder(DTE myDte)
        {
            if (myDte == null)
                return "";

            var startupProject = string.Empty;
            var solutionBuild = ((Solution)myDte.Solution).SolutionBuild;
            if (solutionBuild == null) return startupProject;

            var startupProj = solutionBuild.StartupProjects;
            if (startupProj == null) return startupProject;

            foreach (var proj in startupProj as Array)
            {
                // Several startup projects are joined without a separator; with one startup
                // project this is just its entry.
                startupProject += proj;
            }

            try
            {
                var workingDir = Path.Combine(((Solution)myDte.Solution).FullName.Substring(0, ((Solution)myDte.Solution).FullName.LastIndexOf('\\')), startupProject);
                return workingDir.Substring(0, workingDir.LastIndexOf('\\'));
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Gets all the fields of ToolInstanceInfo except the ToolOptions dictionary
        /// </summary>
        public Dictionary<string, object> GetDebugOptions()
        {
            // Builds a new top-level dictionary, but nested values are the same objects as in
            // props.
            return props.Where(prop => prop.Key != "ToolOptions")
                .ToDictionary(prop => prop.Key, prop => prop.Value);
        }
        
        
        /// <summary>
        /// Gets all the fields of ToolInstanceInfo in a dictionary that is formatted for AVR Exe and EDGB interface
        /// </summary>
        public Dictionary<string, object> GetOptionsInTargetFormat(bool isSegger)
        {
            // The result holds at most two keys: InterfaceProperties, as a shallow copy of the
            // stored interface properties, and InterfaceName. Values in the copy are converted to
            // int and bool, while the stored strings stay unchanged.
            var returnDictionary = new Dictionary<string, object>();
            var ifaceProps = new Dictionary<string, object>();
            var toolOptionsDict = GetToolOptions();
            var ifacePropsDict = GetInterfaceProperties();

            foreach (var it in ifacePropsDict)
                ifaceProps.Add(it.Key, it.Value);

            // Stored as a bool that is false only for the exact text "false".
            if (props.ContainsKey("KeepTimersRunning"))
                ifaceProps.Add("KeepTimersRunning", GetPropertyString("KeepTimersRunning") != "false");

            if (props.ContainsKey("JtagEnableExtResetOnStartSession"))
            {
                // A top-level JtagEnableExtResetOnStartSession overrides the one in the interface
                // properties.
                ifaceProps["JtagEnableExtResetOnStartSession"] = props["JtagEnableExtResetOnStartSession"];
                returnDictionary.Remove("JtagEnableExtResetOnStartSession");
            }

            returnDictionary["InterfaceProperties"] = ifaceProps;

            if (toolOptionsDict.ContainsKey("InterfaceName"))
            {
                returnDictionary["InterfaceName"] = toolOptionsDict["InterfaceName"] as string;
                // The program clock is replaced by its parsed int value, or gets a default when
                // absent: 0 for the DebugWire divider, 1000000 otherwise.
                var pName = FormatClockName(toolOptionsDict["InterfaceName"] as string, false);
                if (ifaceProps.ContainsKey(pName))
                {
                    // GetClock reads the live stored string, not the copy, and returns 0 if it is
                    // not a number.
                    ifaceProps[pName] = (int)GetClock(false);
                }
                else
                {
                    ifaceProps[pName] = pName == "DebugWireClockDiv" ? 0 : 1000000;
                }

                var dName = FormatClockName(toolOptionsDict["InterfaceName"] as string, true);
                if (!string.IsNullOrEmpty(dName))
                {
                    // dName differs from pName only for Jtag, so only JTAG gets a separate debug
                    // clock. Its default is 249000, or 0 for the DebugWire divider.
                    if (ifaceProps.ContainsKey(dName) && dName != pName)
                    {
                        ifaceProps[dName] = (int)GetClock(true);
                    }
                    else if (dName != pName)
                    {
                        if (dName != "AWireMaxBaud" && dName != "UpdiClock" &&
                            dName != "PdiClock" && dName != "IspClock" && dName != "SwdClock")
                        {
                            ifaceProps[dName] = dName == "DebugWireClockDiv" ? 0 : 249000;
                        }
                    }
                }
            }

            // format the various integer properties correctly
            // looping so we do it for all at once with minimal code
            var clockPropList = new string[]
            {
                "JtagDbgClock",
                "JtagProgClock",
                "IspClock",
                "SwdClock",
                "JtagDevicesBefore",
                "JtagDevicesAfter",
                "JtagInstrBitsBefore",
                "JtagInstrBitsAfter",
                "JtagSelectedDeviceIndexInChain"
            };

            int x;
            // Converts any listed key whose value is not already an int. Parseable strings become
            // numbers, for example "2" becomes 2. Empty strings, unparseable text and non-string
            // values become 0.
            foreach (var key in clockPropList.Where(prop => ifaceProps.ContainsKey(prop))
                .Where(prop => !(ifaceProps[prop] is int)))
            {
                ifaceProps[key] = !string.IsNullOrWhiteSpace(ifaceProps[key] as string) &&
                                    int.TryParse((string)ifaceProps[key], out x)
                    ? x
                    : 0;
            }

            // Only the exact lowercase text "true" becomes true; "True" becomes false.
            if (ifaceProps.ContainsKey("JtagInChain"))
            {
                var exchain = (string)ifaceProps["JtagInChain"];
                ifaceProps["JtagInChain"] = (exchain == "true");
            }

            if (ifaceProps.ContainsKey("JtagEnableExtResetOnStartSession"))
            {
                var externalReset = (string)ifaceProps["JtagEnableExtResetOnStartSession"];
                ifaceProps["JtagEnableExtResetOnStartSession"] = (externalReset == "true");
            }

            var myDte = ShellServices.DTE();
            if (myDte != null)
            {

                var startupProjFolder = GetStartupProjectFolder(myDte);
                // ProjectFolder, and for Segger tools a jlink.config path inside it, are added
                // only when the startup project folder exists on disk.
                if (Directory.Exists(startupProjFolder))
                {
                    if (ifaceProps.ContainsKey("ProjectFolder"))
                    {
                        ifaceProps["ProjectFolder"] = startupProjFolder;
                    }
                    else
                    {
                        ifaceProps.Add("ProjectFolder", startupProjFolder);
                    }

                    if (isSegger)
                    {
                        var jlinkPath = startupProjFolder + "\\jlink.config";
                        if (ifaceProps.ContainsKey("JlinkConfigFile"))
                        {
                            ifaceProps["JlinkConfigFile"] = jlinkPath;
                        }
                        else
                        {
                            ifaceProps.Add("JlinkConfigFile", jlinkPath);
                        }
                    }
                }
            }
            return returnDictionary;
        }

        public void SetProperty(string propName, object propVal)
        {
            // Replaces the value for propName or adds it at the top level, outside ToolOptions.
            props[propName] = propVal;
        }

        public void SetPropertyAsString(string propName, string propVal)
        {
            props[propName] = propVal;
        }

        public void SetInterfacePropertyAsString(string propName, string propVal)
        {
            // Written as text; GetOptionsInTargetFormat converts known numeric and flag keys when
            // building target options.
            var iface = GetInterfaceProperties();
            iface[propName] = propVal;
        }

        public void SetToolOptionAsString(string propName, string propVal)
        {
            var opts = GetToolOptions();
            opts[propName] = propVal;
        }

        public Dictionary<string, object> getDictCopy() { return getDictCopy(props); }

        //readonly copies. KeyValuePair instance memory can be shared in C#. It is not clear if there is a way to allocate
        //an object that replaces a given field of an existing complex object. Therefore, we must copy the entire structure recursively.
        //icky deep copy is nececessary in the current stupid model
        public static Dictionary<string, object> getDictCopy(Dictionary<string, object> props)
        {
            var props_copy = new Dictionary<string, object>();
            // Only values that are exactly Dictionary<string, object> are copied; lists and other
            // objects remain shared with the source.
            foreach (KeyValuePair<string, object> kvp in props)
                if (kvp.Value is Dictionary<string, object>)
                    props_copy.Add(kvp.Key, getDictCopy(kvp.Value as Dictionary<string, object>));
                else
                    props_copy.Add(kvp.Key, kvp.Value);
            return props_copy;
        }

        /// <summary>
        /// External reset is enabled only if the device has an AVR32_RESET property group with
        /// NumberOfResetDomains equal to "1". Otherwise, including when no such group exists,
        /// "false" is written. When the device has no property groups at all, the method returns
        /// without writing anything.
        /// </summary>
        void setExternalReset(IDevice device)
        {
            //Determine if the port can support external reset, and update the appropriate
            //Hardware setting.
            var extResetEnable = 0;
            var propGroups = device.PropertyGroups;
            if (propGroups == null) return;
            foreach (var group in propGroups)
            {
                if (group.Name == "AVR32_RESET" && group.Properties != null)
                {
                    var properties = group.Properties;
                    foreach (var property in properties)
                    {
                        if (property.Name == "NumberOfResetDomains" && property.Value == "1")
                        {
                            extResetEnable = 1;
                            break;
                        }
                    }
                }
            }

            SetInterfacePropertyAsString("JtagEnableExtResetOnStartSession", extResetEnable == 1 ? "true" : "false");
        }

        //Erase Pages on startup is supported on many - sadly, not all - tools, and not all devices.
        //This takes into account the device as passed in (if the part is not an XMEGA, we can erase pages)
        //and determines if that device is an XMEGA, if the tool is a known-one-that-can.
        public bool CanErasePages(IDevice device)
        {
            var deviceSeries = device.Family;
            // The family is compared case-sensitively: exactly "ATmega" cannot erase pages, any
            // family without "XMEGA" can, and XMEGA families depend on the tool.
            if (deviceSeries == "ATmega") return false;
            if (!deviceSeries.Contains("XMEGA")) return true;
            //We are an xmega device

            //For encapsulation's sake, we shouldn't really be reaching down like this - we're willfully short-sighted here.
            //but we must form a better alternate d/scription of what a tool can and can't do in the future.

            //Note: we are testing tool by project-file name, not by full device name.
            //Note 2: This should be totally genericized... during refactoring, we can revisit, but we shouldn't be
            //showing this level of tool awareness. We should test for a feature not know how an individual tool does it.

            var tooli = ATServiceProvider.ToolService.GetToolInfo(getToolType()).FirstOrDefault();
            // Only the first tool info for this ToolType is examined. The presence of a
            // CanEraseXmegaPages entry in its Features group is enough, whatever its value.
            if (tooli != null)
                foreach (var it in tooli.ToolInfoProperties)
                {
                    if (it.Description != "Features") continue;
                    foreach (var ip in it.Properties)
                    {
                        if (ip.Name == "CanEraseXmegaPages")
                            return true;
                    }
                }

            return false;    
        }

        public void validateDeviceParams(string deviceName)
        {
            var device = ATServiceProvider.DeviceService.GetDeviceFromName(deviceName);

            var erasePagesPost = GetPropertyString("eraseonlaunchrule");
            // For example, a stored rule equal to EraseOnlyChangedPages on a device where
            // CanErasePages is false is reset to "0". Any other non-empty stored rule is left
            // unchanged.
            var erasePages = CanErasePages(device);

            // The rule is set when it is empty, to the stored value or "0", or when page erase is
            // not possible and the rule erases only changed pages, which resets it to "0".
            if (string.IsNullOrEmpty(erasePagesPost) ||
                !erasePages && erasePagesPost == DebugTarget.EraseOnlyChangedPages.ToString())
                SetPropertyAsString("eraseonlaunchrule", erasePages ? erasePagesPost : "0");
        }

        /// <summary>
        /// Two instances match when ToolName and ToolNumber are equal and ToolType is equal.
        /// Differing types also match when both are among the two listed jtagice identifiers. A
        /// missing key or a null argument throws inside the try and yields false.
        /// </summary>
        public bool Equals(ToolInstanceInfo t)
        {
            try
            {
                if (!props["ToolType"].Equals(t.props["ToolType"]))
                {
                    if (!(props["ToolType"].Equals("com.teltarex.avrdbg.tool.jtagicemk3") || props["ToolType"].Equals("com.teltarex.avrdbg.tool.jtagice3plus")))
                        return false;
                    if (!(t.props["ToolType"].Equals("com.teltarex.avrdbg.tool.jtagicemk3") || t.props["ToolType"].Equals("com.teltarex.avrdbg.tool.jtagice3plus")))
                        return false;
                }
                if (!props["ToolName"].Equals(t.props["ToolName"])) return false;
                if (!props["ToolNumber"].Equals(t.props["ToolNumber"])) return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

    }
}
