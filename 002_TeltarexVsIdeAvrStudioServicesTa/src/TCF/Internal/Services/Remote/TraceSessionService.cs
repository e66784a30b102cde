/*
 * Acts as the client side of the remote "Trace" service, which looks up, lists, creates and
 * destroys trace sessions over one channel. Session objects it returns share this proxy's channel
 * and use this proxy as their service, so their commands go to the same service. Creating a
 * session takes two round trips: createSession returns an id, and GetContext then fetches that
 * session's properties.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class TraceProxy : ITcfTraceService
    {
        private AbstractChannel m_channel;

        public TraceProxy(AbstractChannel channel)
        {
            m_channel = channel;
        }

        //Returns the trace session with the given id, if it exists.
        public ITcfTraceSession GetContext(string id)
        {
            ITcfTraceSession session = null;
            IStatus status;
            Dictionary<string, object> props = m_channel.DoCommand<Dictionary<string, object>>(this, "getContext",
                new object[] {id}, out status);
            // A null reply, either an unknown id or a failed command, yields null instead of a
            // session object.
            if (props != null)
                session = new TCFTraceSession(m_channel, this, props);
            return session;
        }

        public List<string> GetChildren(string id)
        {
            IStatus status;
            return m_channel.DoStringListCommand(this, "getChildren", new object[] {id}, out status);
        }

        //Creates a new trace session
        public ITcfTraceSession CreateSession(string targetId)
        {
            IStatus status;
            string id = m_channel.DoCommand<string>(this, "createSession", new object[] {targetId}, out status);
            ITcfTraceSession session = null;
            // A null or empty id skips the second round trip and returns null.
            if (!String.IsNullOrEmpty(id))
                session = GetContext(id);
            return session;
        }

        //Destroys the given session
        public bool DestroySession(ITcfTraceSession session)
        {
            ErrorReport report;
            // The session's id is read locally, so a null session throws NullReferenceException
            // before anything is sent. A failure is reported to the status service as well as
            // returned as false.
            bool bOK = AbstractChannel.SendSyncroneouslyReturnBool(m_channel, this, new object[] {session.GetId()},
                "destroySession", out report);

            if (report != null)
            {
                ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
            }

            return bOK;
        }

        public string GetName()
        {
            return "Trace";
        }
    }

    internal class TraceEventListener : IEventListener
    {
        public void Event(string name, byte[] data)
        {
        }
    }
}
