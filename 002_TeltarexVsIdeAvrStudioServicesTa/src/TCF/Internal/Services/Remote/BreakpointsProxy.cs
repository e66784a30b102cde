/*
 * Forwards breakpoint operations to a remote "Breakpoints" service as named commands ("add",
 * "change", "enable", "disable", "remove", "getIDs", "getProperties", "getError") sent through the
 * channel, and reports success from the status each command returns. Each overload without a
 * status parameter calls the overload that has one and drops the status. BreakpointData wraps the
 * property dictionary that add and change send and that getProperties returns, and reads typed
 * values from it with defaults for missing keys.
 */
using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;
using System.Linq;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    using TCF.Core;
    using TCF.Protocol;
    using TCF.Services;

    public class BreakpointsProxy : IBreakpoints, IService
    {
        /// <summary>
        /// Must be an AbstractChannel at run time: every command method casts it to one, and any
        /// other IChannel implementation makes those calls throw InvalidCastException.
        /// </summary>
        private IChannel m_channel;

        public BreakpointsProxy(IChannel channel)
        {
            m_channel = channel;
        }

        /// <summary>
        /// Replacing the whole breakpoint set is not supported; both Set overloads throw
        /// NotSupportedException.
        /// </summary>
        public bool Set(List<IBreakpointData> breakpoints)
        {
            throw new NotSupportedException();
        }

        public bool Add(IBreakpointData breakpoint)
        {
            IStatus status;
            return Add(breakpoint, out status);
        }

        public List<string> GetIds()
        {
            IStatus status;
            return GetIds(out status);
        }

        public IBreakpointData GetProperties(string breakpointId)
        {
            IStatus status;
            return GetProperties(breakpointId, out status);
        }

        public bool Change(IBreakpointData breakpoint)
        {
            IStatus status;
            return Change(breakpoint, out status);
        }

        public bool Enable(List<string> breakpointIds)
        {
            IStatus status;
            return Enable(breakpointIds, out status);
        }

        public bool Disable(List<string> breakpointIds)
        {
            IStatus status;
            return Disable(breakpointIds, out status);
        }

        public bool Remove(List<string> breakpointIds)
        {
            IStatus status;
            return Remove(breakpointIds, out status);
        }
        public string GetName()
        {
            return "Breakpoints";
        }

        public string GetError(string breakpointId)
        {
            IStatus status;
            return GetError(breakpointId, out status);
        }
        public bool Set(List<IBreakpointData> breakpoints, out IStatus status)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sends the breakpoint's whole property dictionary as the single argument; any reply value
        /// is discarded and only the status decides the result.
        /// </summary>
        public bool Add(IBreakpointData breakpoint, out IStatus status)
        {
            ((AbstractChannel)m_channel).DoCommand<object>(this, "add", new object[] { breakpoint.GetProperties() }, out status);           
            return status.IsOk();
        }

        public bool Change(IBreakpointData breakpoint, out IStatus status)
        {
            ((AbstractChannel)m_channel).DoCommand<object>(this, "change", new object[] { breakpoint.GetProperties() }, out status);
            return status.IsOk();
        }

        /// <summary>
        /// Enable, Disable and Remove each send the id list as one argument and return only whether
        /// the status is OK.
        /// </summary>
        public bool Enable(List<string> breakpointIds, out IStatus status)
        {
            object res = ((AbstractChannel)m_channel).DoCommand<object>(this, "enable", new object[] { breakpointIds }, out status);           
            return status.IsOk();
        }

        public bool Disable(List<string> breakpointIds, out IStatus status)
        {
            object res = ((AbstractChannel)m_channel).DoCommand<object>(this, "disable", new object[] { breakpointIds }, out status);
            return status.IsOk();
        }

        public bool Remove(List<string> breakpointIds, out IStatus status)
        {
            object res = ((AbstractChannel)m_channel).DoCommand<object>(this, "remove", new object[] { breakpointIds }, out status);
            return status.IsOk();
        }

        /// <summary>
        /// Converts each returned id to text with ToString. A null reply gives an empty list
        /// whatever the status says, so callers must read the status to tell a failure from having
        /// no breakpoints.
        /// </summary>
        public List<string> GetIds(out IStatus status)
        {
            AbstractChannel channel = ((AbstractChannel)m_channel);
            List<object> result = channel.DoCommand<List<object>>(this, "getIDs", null, out status);
            if (result == null)
                return new List<string>();
            return result.Select(o => o.ToString()).ToList();
        }

        /// <summary>
        /// On success wraps the reply dictionary in a BreakpointData; on failure reports the status
        /// to the status service and returns null.
        /// </summary>
        public IBreakpointData GetProperties(string breakpointId, out IStatus status)
        {
            Dictionary<string, object> result = ((AbstractChannel)m_channel).DoCommand<Dictionary<string, object>>(this, "getProperties", new object[] { breakpointId }, out status);
            if (status.IsOk())
            {                
                return new BreakpointData(result);
            }
            else
            {
                ATServiceProvider.StatusService.ReportStatus(status);
                return null;
            }
        }

        /// <summary>
        /// Returns the reply as text when the status is OK, which is null if the reply is not a
        /// string; a failed command gives an empty string.
        /// </summary>
        public string GetError(string breakpointId, out IStatus status)
        {
            object result = ((AbstractChannel)m_channel).DoCommand<object>(this, "getError", new object[] { breakpointId }, out status);
            if (status.IsOk())
                return result as string;

            return string.Empty;
        }
    }

    public class BreakpointData : IBreakpointData
    {
        private readonly Dictionary<string, object> m_properties;

        public BreakpointData(Dictionary<string, object> properties)
        {
            m_properties = properties;
        }

        public Dictionary<string, object> GetProperties()
        {
            return m_properties;
        }

        /// <summary>
        /// Returns null when the "ID" key is absent or its value is not a List&lt;string&gt;.
        /// </summary>
        public List<string> GetID()
        {
            if (m_properties.ContainsKey("ID"))
                return m_properties["ID"] as List<string>;
            return null;
        }

        /// <summary>
        /// A missing "Enabled" key counts as disabled; otherwise any value not equal to the string
        /// "False" counts as enabled, so "True" gives true.
        /// </summary>
        public bool IsEnabled()
        {
            if (m_properties.ContainsKey("Enabled"))
                return !m_properties["Enabled"].Equals("False");

            return false;
        }

        public string GetFile()
        {
            if (m_properties.ContainsKey("File"))
                return m_properties["File"] as string;

            return null;
        }

        public string GetFunction()
        {
            if (m_properties.ContainsKey("Function"))
                return m_properties["Function"] as string;

            return null;
        }

        /// <summary>
        /// Line and Column default to 0 when absent; Convert.ToInt32 accepts numbers or numeric
        /// text, so "12" gives 12, and throws on other text.
        /// </summary>
        public int GetLine()
        {
            return m_properties.ContainsKey("Line") ? Convert.ToInt32(m_properties["Line"]) : 0;
        }

        public int GetColumn()
        {
            return m_properties.ContainsKey("Column") ? Convert.ToInt32(m_properties["Column"]) : 0;
        }

        /// <summary>
        /// Defaults to 0 when absent; the value goes through Convert.ToUInt64, so a negative number
        /// throws OverflowException.
        /// </summary>
        public UInt64 GetAddress()
        {
            return (UInt64)(m_properties.ContainsKey("Address") ? Convert.ToUInt64(m_properties["Address"]) : 0);
        }
    }
}
