/*
 * Represents one remote trace session, identified by the "ID" entry of the property dictionary it
 * was built from. Every operation sends a command to the same service over the same channel, with
 * that ID as the first argument. Query methods use the channel's generic DoCommand and return the
 * decoded reply. State-changing methods use SendSyncroneouslyReturnBool and forward any error
 * report to the global status service with Error severity. The ID, parent ID and name are read
 * locally from the stored dictionary without a round trip.
 */
using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class TCFTraceSession : ITcfTraceSession
    {
        private readonly AbstractChannel m_channel;
        private readonly IService m_service;
        private readonly Dictionary<string, object> m_props;

        public TCFTraceSession(AbstractChannel channel, IService service, Dictionary<string, object> props)
        {
            m_channel = channel;
            m_service = service;
            m_props = props;
        }

        public string GetId()
        {
            // A missing "ID" key gives an empty string, which then goes out as the session id in
            // every command below.
            return m_props.ContainsKey("ID") ? (string)m_props["ID"] : "";
        }

        public string GetParentId()
        {
            return m_props.ContainsKey("ParentID") ? (string)m_props["ParentID"] : "";
        }

        public string GetName()
        {
            return m_props.ContainsKey("Name") ? (string)m_props["Name"] : "";
        }

        public Dictionary<string, object> GetProperties()
        {
            IStatus status;
            // The dictionary returned by DoCommand is passed back unchanged, and it may be null.
            Dictionary<string, object> props = m_channel.DoCommand<Dictionary<string, object>>(m_service, "getProperties",
                new object[] { GetId() }, out status);
            return props;

        }

        public bool SetProperties(Dictionary<string, object> properties)
        {
            ErrorReport report;

            // Arguments go out as the session id followed by the new property dictionary.
            bool bOK = AbstractChannel.SendSyncroneouslyReturnBool(m_channel, m_service, new object[] { GetId(), properties }, "setProperties",
                out report);

            if (report != null)
            {
                ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
            }

            return bOK;
        }

        public string Activate(TraceSourceType type, Dictionary<string, object> properties, out IStatus status)
        {
            // The trace source type is sent as its integer value. When the status is not OK, an
            // empty string is returned in place of an id.
            string szID = m_channel.DoCommand<string>(m_service, "activate",
                new object[] { GetId(), (int)type, properties }, out status);
            return status.IsOk() ? szID : "";
        }

        public bool Deactivate(string contextId, out IStatus status)
        {
            // Pre-set so the out parameter is always assigned; it is replaced when the backend
            // confirms the deactivation or an error report comes back.
            status = new Status(42000, StatusResponse.Error, "OK");

            ErrorReport report;
            bool bOK = AbstractChannel.SendSyncroneouslyReturnBool(m_channel, m_service, new object[] { GetId(), contextId }, "deactivate",
                out report);

            // Order matters here. A true result first sets an OK status, then any error report
            // overwrites it, so a report wins even when bOK is true.
            if (bOK)
            {
                status = new Status(42000, StatusResponse.OK, "OK");
            }

            if (report != null)
            {
                status = report.ToStatusObject(StatusSeverity.Error);
                ATServiceProvider.StatusService.ReportStatus(status);
            }

            return bOK;
        }

        public bool Clear()
        {
            ErrorReport report;
            bool bOK = AbstractChannel.SendSyncroneouslyReturnBool(m_channel, m_service, new object[] { GetId() }, "clear",
                out report);

            if (report != null)
            {
                ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
            }
            return bOK;
        }

        public List<int> GetSupportedTraceSourceTypes()
        {
            IStatus status;
            List<object> types = m_channel.DoCommand<List<object>>(m_service, "getSupportedTraceSourceTypes",
                new object[] { GetId() }, out status);

            List<int> retList = new List<int>();

            if(types!=null)
            {
                // Each element goes through ToString and then Convert.ToInt32, so a long 3 and a
                // string "3" both become 3. A null reply yields an empty list, and a non-numeric
                // element throws FormatException.
                foreach (var t in types)
                {
                    retList.Add(Convert.ToInt32(t.ToString()));
                }
            }

            return retList;
        }

        public List<object> WriteToFile(string outputfilename, string filetype)
        {
            IStatus status;
            // Arguments are the session id, the output file name and the file type, in that order.
            // The reply list is returned as decoded.
            List<object> files = m_channel.DoCommand<List<object>>(m_service, "writeToFile",
                new object[] { GetId(), outputfilename, filetype }, out status);
            return files;
        }

        // get the trace data. parameters: filter, start offset, size to read.
        public List<object> GetTraceData(Dictionary<string, object> filter, long start, ulong size)
        {
            IStatus status;
            // The session id and filter precede the start offset and read size in the argument
            // array.
            List<object> data = m_channel.DoCommand<List<object>>(m_service, "getTraceData",
                new object[] { GetId(), filter, start, size }, out status);
            return data;
        }
    }
}
