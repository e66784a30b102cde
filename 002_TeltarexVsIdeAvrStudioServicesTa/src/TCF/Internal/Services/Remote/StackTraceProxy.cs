/*
 * Produces stack frame descriptions for the StackTrace service in one of two ways, chosen by the
 * first ID. IDs that do not start with "gdb" are split locally into process ID, frame pointer and
 * program counter. The rest are sent to the target as a getContext command, and each map in the
 * reply becomes a StackTraceInfo. GetChildren asks the target for a context's frame IDs and
 * returns them as strings.
 */
#region Using directives

using System;
using System.Collections.Generic;

#endregion

using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.RunControl;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class StackTraceProxy : IStackTrace
    {
        private AbstractChannel channel;

        public StackTraceProxy(AbstractChannel channel)
        {
            this.channel = channel;
        }

        #region IService Members

        public string GetName()
        {
            return "StackTrace";
        }

        #endregion

        #region IStackTrace Members

        /// <summary>
        /// String ids are created by MemoryMap service in format: processid:FP:PC.
        /// </summary>
        public List<StackTraceInfo> GetContext(string[] ids)
        {
            List<StackTraceInfo> result = new List<StackTraceInfo>(ids.Length);
            // An empty array returns at once, before ids[0] is inspected.
            if (ids.Length == 0)
                return result;
            // Only the first ID decides the path, so a mixed array is handled entirely by one
            // branch.
            if (!ids[0].StartsWith("gdb"))
            {
                foreach (string id in ids)
                {
                    // Worked example: "7:4096:512" gives ProcessID "7", FP 4096 and IP 512.
                    // Without a second colon, FP and IP keep their default values.
                    int i = id.IndexOf(':');
                    StackTraceInfo info = new StackTraceInfo();
                    info.Line = -1; // reset the line no to invalid value. Till the proper value is not fetched from VMD.
                    info.ID = id;
                    info.ProcessID = id.Substring(0, i);
                    string fp_pc = id.Substring(i + 1);
                    i = fp_pc.IndexOf(':');
                    if (i != -1)
                    {
                        string fp = fp_pc.Substring(0, i);
                        info.FP = ulong.Parse(fp);
                        string pc = fp_pc.Substring(i + 1);
                        info.IP = ulong.Parse(pc);
                    }
                    result.Add(info);
                }
            }
            else
            {
                IStatus status;
                List<object> o = channel.DoCommand<List<object>>(this, "getContext", new object[] { ids }, out status);

                if (o != null)
                {
                    foreach (Dictionary<string, object> data in o)
                    {
                        List<StackTraceInfo.Argument> argList = null;
                        // Args is parsed into Argument objects and removed from the map first, so
                        // the generic ParseResult never sees it; the list is attached to the frame
                        // afterwards.
                        if (data.ContainsKey("Args"))
                        {
                            argList = ParseStackframeArgumentArgs(data);
                            data.Remove("Args");
                        }
                        StackTraceInfo info = AbstractChannel.ParseResult<StackTraceInfo>(data);
                        info.Args = argList;
                        result.Add(info);
                    }
                }
                return result;
            }
            return result;
        }

        private List<StackTraceInfo.Argument> ParseStackframeArgumentArgs(Dictionary<string, object> frame)
        {
            List<StackTraceInfo.Argument> list = new List<StackTraceInfo.Argument>();
            // A non-list Args value gives null. Entries whose Argument constructor throws are
            // skipped, and if none remain, null is returned rather than an empty list.
            List<object> args = frame["Args"] as List<object>;

            if (args == null)
                return null;

            foreach (Dictionary<string, object> argArg in args)
            {
                try
                {
                    list.Add(new StackTraceInfo.Argument(argArg));
                }
                catch (Exception)
                {
                }
            }
            return list.Count == 0 ? null : list;
        }

        public List<string> GetChildren(string contextId)
        {
            IStatus status;
            // A null reply gives an empty list; each item in the reply is turned into text with
            // ToString.
            List<object> o = channel.DoCommand<List<object>>(this, "getChildren", new object[] { contextId }, out status);
            List<string> args = new List<string>();
            if (o != null)
            {
                foreach (object item in o)
                    args.Add(item.ToString());

            }
            return args;
        }

        #endregion
    }
}
