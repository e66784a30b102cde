/*
 * Exposes debugger operations to Python scripts over COM: memory reads and writes, loading and
 * saving image files, expression evaluation, code and data breakpoints, and tool commands. Each
 * call is forwarded to the DebugTarget given at construction, to the DTE debugger or to the studio
 * services. Memory reads record their errors in a shared field that GetLastError later reports.
 * Breakpoints made here are tracked in two tables so they can be removed by id or all at once,
 * which Dispose does.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EnvDTE;
using System.IO;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.Studio.Services;
using System.Text;
using Microsoft.VisualStudio.Shell;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    /// <summary>
    /// A class for direct Dbg Python scripting access to the dte object-model for debugging
    /// </summary>
    [ComVisible(true)]
    public class DebuggerInterface : IDisposable
    {
        private DebugTarget target;
        /// <summary>
        /// Holds the errors of the most recent Read8, Read32 or ReadMemory call. GetLastError
        /// reports whether it contains any.
        /// </summary>
        private MemoryError[] memErrors;

        /// <summary>
        /// Code breakpoints created by CreateBpAtAddress, keyed by the number returned to the
        /// script. One address can yield several DTE breakpoints under one number.
        /// </summary>
        private Dictionary<int, List<Breakpoint>> managedBps = new Dictionary<int, List<Breakpoint>>();
        /// <summary>
        /// Data breakpoints created by createDataBp, keyed by the id the data breakpoint service
        /// assigned.
        /// </summary>
        private Dictionary<string, IDataBreakpoint> managedDataBps = new Dictionary<string, IDataBreakpoint>();
        /// <summary>
        /// The next number CreateBpAtAddress hands out. It starts at 0 and only grows, so numbers
        /// are never reused within one instance.
        /// </summary>
        private int currentBpNumber = 0;

        public DebuggerInterface(DebugTarget t)
        {
            target = t;
        }

        /// <summary>
        /// Passes the text to the DTE debugger as a statement rather than an expression, and
        /// returns "ok" whatever the statement did.
        /// </summary>
        public string ExecStmt(string s)
        {
            ((EnvDTE._DTE)PythonScript.dte).Debugger.ExecuteStatement(s, -1, false);
            return "ok";
        }

        public void Print(string s, string title)
        {
            ATServiceProvider.StatusService.WriteOutputWindow(s, title);
        }

        /// <summary>
        /// An unknown memory type gives an empty list. Otherwise the list from SetMemory is
        /// returned as is, and Write8/Write32 treat an empty list as success.
        /// </summary>
        public List<string> WriteMemory(byte[] data, ulong adr, string type)
        {
            string context = target.GetMemType(type);
            if (string.IsNullOrEmpty(context))
                return new List<string>();

            IStatus st;
            List<string> res = target.Memory.SetMemory(context, adr, 1, data.GetLength(0), 0, data, out st);
            return res;
        }

        public bool Write32(ulong adr, ulong val, string adrSpace = "")
        {
            string context = findMemContext(adrSpace);
            if (context == null)
                return false;

            // Only the low 32 bits are written, in BitConverter's machine byte order. For example,
            // 0x1_2345_6789 writes 0x23456789.
            byte[] values = BitConverter.GetBytes((UInt32)(val & 0xFFFFFFFFul));
            IStatus st;
            List<string> res = target.Memory.SetMemory(context, adr, 1, 4, 0, values, out st);
            
            // An empty result list from SetMemory counts as a successful write.
            return (res.Count==0);
        }

        public bool Write8(ulong adr, byte val, string adrSpace = "")
        {
            string context = findMemContext(adrSpace);
            if (context == null)
                return false;

            IStatus st;
            byte[] data = new byte[1]; data[0] = val;
            List<string> res = target.Memory.SetMemory(context, adr, 1, 1, 0, data, out st);

            return (res.Count == 0);
        }

        /// <summary>
        /// An empty address space name becomes "base" before GetMemType maps it to a memory
        /// context. Callers treat a null result as an unknown space.
        /// </summary>
        private string findMemContext(string adrSpace)
        {
            if (adrSpace.Length == 0) adrSpace = "base";
            return target.GetMemType(adrSpace);
        }

        public UInt64 Read32(ulong adr, string adrSpace = "")
        {
            string context = findMemContext(adrSpace);
            // memErrors is preset to one entry, so when the context is unknown the early return
            // leaves GetLastError reporting 1.
            memErrors = new MemoryError[] { new MemoryError() };
            memErrors[0].addr = adr;
            if (context == null)
                return 0;
            byte[] data = target.Memory.GetMemory(context, adr, 1, 4, 1, out memErrors);

            // Any reported error or a short read returns 0. Only GetLastError tells that apart
            // from a stored zero.
            if (memErrors.Length != 0 || data.Length != 4)
                return 0;
            return BitConverter.ToUInt32(data, 0);
        }

        public byte Read8(ulong adr, string adrSpace = "")
        {
            string context = findMemContext(adrSpace);
            memErrors = new MemoryError[] { new MemoryError() };
            memErrors[0].addr = adr;
            if (context == null)
                return 0;
            byte[] data = target.Memory.GetMemory(context, adr, 1, 1, 1, out memErrors);

            if (memErrors.Length != 0 || data.Length != 1)
                return 0;
            return (byte)data[0];
        }

        public bool LoadFile(string file, ulong adrOffset = 0, string adrSpace = "base", ulong adrSpaceOffset = 0)
        {
            // A relative name is resolved against the directory of the launched executable, trying
            // '\' and then '/' as the separator. For example, dir\app.elf with boot.hex gives
            // dir\boot.hex. With no separator, the name stays unchanged.
            if (!Path.IsPathRooted(file))
            {
                try
                {
                    string prgFile = target.m_LaunchedExecutable;
                    int slashPos = prgFile.LastIndexOf('\\');
                    if (slashPos == -1)
                        slashPos = prgFile.LastIndexOf('/');

                    if (slashPos != -1)
                        file = prgFile.Substring(0, slashPos + 1) + file;
                }
                catch (Exception ex)
                {
                    Print("Error resolving file for LoadFile " + ex.Message, "Script");
                    return false;
                }
            }

            IStatus st;
            Dictionary<string, object> moduleData = new Dictionary<string, object>();
            // The address space offset option is passed to the module service only when it is
            // nonzero.
            if (adrSpaceOffset != 0)
                moduleData["AddressSpaceOffset"] = adrSpaceOffset;
            IModuleContext mod = target.moduleProxy.Add(file, ModuleServiceConstants.ModuleMode.ReadAndDetectFormat, out st, moduleData);
            if (mod == null)
                return false;

            // Each entry describes one section of the file: its address space name, offset and
            // size.
            IList<IDictionary<string, object>> ctxs = mod.GetBinaryContentInfo(out st);

            // resiliency: ignore contents we don't know how to handle
            foreach(IDictionary<string, object> ctx in ctxs)
            {
                string addressSpace = ctx[ModuleServiceConstants.BinaryContentInfoProperties.AddressSpaceName].ToString();
                try
                {
                    long segmentOffset = (long)ctx[ModuleServiceConstants.BinaryContentInfoProperties.AddressSpaceOffset];
                    string targetAdrspace = ctx[ModuleServiceConstants.BinaryContentInfoProperties.AddressSpaceName].ToString();
                    long size = (long)ctx[ModuleServiceConstants.BinaryContentInfoProperties.FileSegmentSize];

                    // The caller's offset is added and the sum is kept to 32 bits. For example,
                    // adrOffset 0x1000 and a section offset 0xFFFFF800 give 0x800.
                    segmentOffset = ((long)adrOffset + segmentOffset) & 0xFFFFFFFF;
                    // filter by source address space name - if specified
                    if (targetAdrspace.Length > 0 && targetAdrspace != adrSpace)
                    {
                        // filter out unspecified adrspace
                        continue;
                    }

                    // Write file section to it's target address
                    mod.WriteToMemory(target.GetMemType(adrSpace), (ulong)segmentOffset, (uint)size,
                        ModuleServiceConstants.WriteMode.WriteOnly, out st);
                }
                catch (Exception)
                {
                    // failing gracefully and continue with other content infos
                }
            }

            // The module is removed once its sections have been written. The method still returns
            // true even if some sections threw and were skipped.
            target.moduleProxy.Remove(mod.GetContextId(), out st);

            return true;
        }

        /// <summary>
        /// Dumps size bytes, starting at adrOffset of the named address space, into a file. The
        /// file is hex when fileFormat is 0 and ELF for any other value.
        /// </summary>
        public bool WriteFile(string file, ulong adrOffset, uint size, string adrSpace = "base", uint fileFormat = 0)
        {
            IStatus st;
            try
            {
                // The name is joined to the directory of the launched executable whenever that
                // path contains a separator.
                string prgFile = target.m_LaunchedExecutable;
                int slashPos = prgFile.LastIndexOf('\\');
                if (slashPos == -1)
                    slashPos = prgFile.LastIndexOf('/');

                if (slashPos != -1)
                    file = prgFile.Substring(0, slashPos + 1) + file;
            }
            catch (Exception ex)
            {
                Print("Error resolving file for LoadFile " + ex.Message, "Script");
                return false;
            }
            ModuleServiceConstants.ModuleMode mode;
            if (fileFormat == 0)
                mode = ModuleServiceConstants.ModuleMode.WriteToHex;
            else
                mode = ModuleServiceConstants.ModuleMode.WriteToElf;

            IModuleContext mod = target.moduleProxy.Add(file, mode, out st, null);
            if (mod == null)
                return false;

            mod.ReadFromMemory(target.GetMemType(adrSpace), adrOffset,
                size, out st);

            target.moduleProxy.Remove(mod.GetContextId(), out st);
            return true;
        }

        /// <summary>
        /// Returns 1 when the last memory read recorded any error and 0 otherwise. Write methods do
        /// not change the result.
        /// </summary>
        public int GetLastError()
        {
            if (memErrors.Length == 0)
                return 0;
            return 1;
        }

        public byte[] ReadMemory(ulong adr, string type, int count)
        {
            // memErrors is cleared first, so an unknown memory type returns an empty array and
            // GetLastError then reports 0.
            memErrors = new MemoryError[0];

            string context = target.GetMemType(type);
            if (string.IsNullOrEmpty(context))
            {
                return new byte[0];
            }

            var ret = target.Memory.GetMemory(context, adr, 1, count, 1, out memErrors);
            return ret;
        }

        public ulong CalcNumericValue(string s, ulong defValue)
        {
            // Evaluates the expression in the first frame returned. When there is no stack,
            // defValue is returned.
            List<StackTraceInfo> frames = target.GetCurrentStacks();
            if (frames.Count == 0)
                return defValue;
            return target.CalcNumericExpression(frames[0].ID, s, defValue);
        }

        /// <summary>
        /// Returns a Python list. On failure it holds a single message string. On success it holds
        /// the value, the symbol, the expression info and the value formatted as text, in that
        /// order.
        /// </summary>
        public IronPython.Runtime.PythonList CalcValue(string expr)
        {
            List<StackTraceInfo> currentStacks = target.GetCurrentStacks();
            IronPython.Runtime.PythonList ret = new IronPython.Runtime.PythonList();
            if (currentStacks.Count == 0)
                return ret;

            ValueInfo value;
            SymbolInfo symbol;
            ExpressionInfo expressionInfo;
            bool limitDisplayed = false;
            IStatus status;
            if (!target.ExpressionsProxy.Compute(currentStacks[0].ID, "C", expr, out expressionInfo, out value, out symbol, out status)
                || status != null)
            {
                ret.Add(status.Message);
                return ret;
            }

            if (expressionInfo == null || value == null || symbol == null)
            {
                ret.Add("Some error");
                return ret;
            }

            // The expression is released on the target before formatting. Formatting works only
            // from the value and symbol already fetched.
            target.ExpressionsProxy.Dispose(expressionInfo.ID);
            string val = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote.ExpressionsProxy.GetExpressionValueAsString(null, null, expressionInfo, symbol, value, 10, ref limitDisplayed, ref symbol.Name);
            ret.Add(value);
            ret.Add(symbol);
            ret.Add(expressionInfo);
            ret.Add(val);
            return ret;
        }

        public DTE GetDTE()
        {
            return PythonScript.dte;
        }

        public void Dispose()
        {
            delAllManagedBreakpoints();
        }

        /// <summary>
        /// Deletes every DTE breakpoint stored under the number. Unknown numbers are ignored.
        /// </summary>
        public void DelBp(int nr)
        {
            if (managedBps.ContainsKey(nr))
            {
                foreach (Breakpoint bp in managedBps[nr])
                    bp.Delete();
                managedBps.Remove(nr);
            }
        }

        // Send a string command to the connected tool
        public string SendToolStringCommand(string cmd)
        {
            IStatus status;
            return target.KnownTool.ToolContext.GenericStringCommand(cmd, out status);
        }

        // return -1 if no breakpoint could be created
        // breakpoint at address adr created
        // breakpoint id (can be used to delete breakpoint created) is returned
        public int CreateBpAtAddress(ulong adr, string tag = "")
        {
            List<Breakpoint> bps = new List<Breakpoint>();
            // The default tag encodes the address in hex. For example, 0x1A0 gives
            // "progrBpAt#1A0".
            if (tag == "")
                tag = "progrBpAt#" + adr.ToString("X");
            // Earlier breakpoints with the same tag are dropped from the tables and deleted in
            // DTE, so re-creating a tag replaces them. The old number stays in managedBps with an
            // empty list.
            foreach (List<Breakpoint> l in managedBps.Values)
                l.RemoveAll(b => b.Tag == tag);
            foreach (object o in ((_DTE)PythonScript.dte).Debugger.Breakpoints)
            {
                Breakpoint bp = o as Breakpoint;
                if (bp.LocationType == dbgBreakpointLocationType.dbgBreakpointLocationTypeAddress && bp.Tag == tag)
                    bp.Delete();
            }
            // The address location is passed to DTE as a 0x-prefixed hex string.
            Breakpoints newbps = ((_DTE)PythonScript.dte).Debugger.Breakpoints.Add("", "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "",
                    "", 1, "0x" + adr.ToString("X"), 0, dbgHitCountType.dbgHitCountTypeNone);
            if (newbps.Count == 0)
                // DTE breakpoint creation failed
                return -1;

            foreach(object s in newbps)
            {
                Breakpoint bp = s as Breakpoint;
                bp.Tag = tag;
                bps.Add(bp);
            }
            managedBps.Add(currentBpNumber, bps);

            // Returns the current number and then advances it, so the first breakpoint gets 0.
            return currentBpNumber++;
        }

        /// <summary>
        /// Deletes the code and data breakpoints made through this object and empties both tables.
        /// </summary>
        public void delAllManagedBreakpoints()
        {
            foreach(KeyValuePair<int, List<Breakpoint>> v in managedBps)
            {
                foreach (Breakpoint bp in v.Value) bp.Delete();
            }
            foreach (KeyValuePair<string, IDataBreakpoint> db in managedDataBps)
                ATServiceProvider.DataBreakpointService.Remove(db.Key);
            managedBps.Clear();
            managedDataBps.Clear();
        }

        public string createDataBp(string location, bool read = true, bool write = true)
        {
            IDataBreakpointService service = ATServiceProvider.DataBreakpointService;
            // read and write both true give ReadAndWrite, and read alone gives ReadOnly. read
            // false gives WriteOnly whatever write is.
            DataBreakpointAccessMode prop = read ? (write ? DataBreakpointAccessMode.ReadAndWrite :
                DataBreakpointAccessMode.ReadOnly) :
                DataBreakpointAccessMode.WriteOnly;

            IDataBreakpoint bp = service.AddBreakpoint(location, prop);
            // Dictionary.Add throws if the service returns an id that is already in the table.
            managedDataBps.Add(bp.Id, bp);
            return bp.Id;
        }

        public bool delDataBp(string bpid)
        {
            // Only ids created through createDataBp are removed from the service. Any other id
            // returns false.
            if (managedDataBps.Remove(bpid))
            {
                ATServiceProvider.DataBreakpointService.Remove(bpid);
                return true;
            }
            else
                return false;
        }

        public string ExpandMacro(string macrostring)
        {
            // Macros are expanded with the project info of the current device, as reported by the
            // connected tool.
            var toolinfo = target.KnownTool.GetDeviceDebugInfo(target.Device.Name);
            string result = toolinfo.ProjectInfo.ExpandMacroString(macrostring);
            return result;
        }

        public void DisplayDialogBox(string header, string text, int type)
        {
            // type is cast directly to DialogIcon, so scripts pass the enum's numeric value. The
            // dialog offers only an OK button.
            ATServiceProvider.DialogService.ShowDialog(null, text, header, DialogButtonSet.Ok, (DialogIcon)type);
        }

    }
}
