/*
 * Client side of the remote Processes service over a TCF channel. getContext and launch send
 * commands through the channel and either wrap the reply or return it. The nested ProcessContext
 * reads process properties from the dictionary the server returned, and sends attach, detach,
 * terminate and GDB commands for its own ID. Failures go to the studio status service, except in
 * launch, which hands its status back through an out parameter.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes;
using System.Collections.Generic;
using System.Windows.Forms;
using Teltarex.Studio.Services;


namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class ProcessesProxy : IProcesses, IService
    {
        /// <summary>
        /// This must be an AbstractChannel, because getContext and the nested context cast it to
        /// one to send commands.
        /// </summary>
        private IChannel _channel;

        public ProcessesProxy(IChannel channel)
        {
            _channel = channel;
        }

        public string GetName()
        {
            return "Processes";
        }

        public IProcessContext getContext(string contextId)
        {
            IStatus status;
            // Sends getContext with the context ID as its only argument and expects a property
            // dictionary back.
            Dictionary<string,object> result = ((AbstractChannel) _channel).DoCommand<Dictionary<string,object>>(this, "getContext", new object[]
            {
                contextId
            }, out status);


            // On success the reply becomes a ProcessContext that shares this channel and this
            // service. Otherwise the status is reported and the caller gets null.
            if (status.IsOk())
                return new ProcessContext(_channel, this, result);

            ATServiceProvider.StatusService.ReportStatus(status);
            return null;
        }

        public IToken getChildren(string parent_context_id, bool attached_only, DoneGetChildren done)
        {
            throw new NotImplementedException();
        }

        public void addListener(ProcessesListener listener)
        {
            throw new NotImplementedException();
        }

        public void removeListener(ProcessesListener listener)
        {
            throw new NotImplementedException();
        }

        public IToken getSignalList(string context_id, DoneGetSignalList done)
        {
            throw new NotImplementedException();
        }

        public IToken getSignalMask(string context_id, DoneGetSignalMask done)
        {
            throw new NotImplementedException();
        }

        public IToken setSignalMask(string context_id, int dont_stop, int dont_pass, DoneCommand done)
        {
            throw new NotImplementedException();
        }

        public IToken signal(string context_id, long signal, DoneCommand done)
        {
            throw new NotImplementedException();
        }

        public IToken getEnvironment(DoneGetEnvironment done)
        {
            throw new NotImplementedException();
        }

        public IToken start(string directory, string file, string[] command_line, Dictionary<string, string> environment, bool attach, DoneStart done)
        {
            throw new NotImplementedException();
        }

        public string launch(string file, string deviceLaunchContext, Dictionary<string,object> launchProps, out IStatus status)
        {
            // Starts as success and is replaced only when no reply arrives.
            status = new Status(20000, StatusResponse.Success, "Operation successful.");
            // Locking the proxy stops launches on the same instance from overlapping: each one
            // waits until the previous one has its reply or times out.
            lock (this)
            {
                // The file, the device launch context and the launch properties are sent as the
                // launch command, with TCFConstants.LAUNCH_TIMEOUT as the wait limit.
                GenericSyncroneusCommand res = new GenericSyncroneusCommand(_channel, this,new object[]{file, deviceLaunchContext, launchProps},
                            "launch", TCFConstants.LAUNCH_TIMEOUT, null);

                if (res.WaitForReplyOrTimeout() == CommandState.RECEIVED_REPLY)
                {
                    // The reply is expected to be a string and is returned to the caller
                    // unchanged.
                    return (string)res.Result;
                }
                else
                {
                    // The error report gives the status; without one (a timeout or a closed
                    // channel) the launch fails with the command's state.
                    if (res.ErrorReport != null)
                    {
                        status = res.ErrorReport.ToStatusObject(StatusSeverity.Error);
                    }
                    else
                    {
                        status = new Status(20000, StatusSeverity.Error, "TCF command: " + GetName() + ":launch failed: " + res.State);
                    }

                    // A result is still returned on failure, so callers must check the status
                    // rather than the return value.
                    return (string)res.Result;
                }
            }
        }

        public class ProcessContext : IProcessContext
        {
            private readonly IChannel _channel;
            private readonly IService _service;
            /// <summary>
            /// Property dictionary from the server's getContext reply. The string getters read from
            /// it and return "" when a key is absent instead of throwing.
            /// </summary>
            private readonly Dictionary<string,object> _props;

            public ProcessContext(IChannel channel, IService service, Dictionary<string,object> props)
            {
                _channel = channel;
                _service = service;
                _props = props;
            }

            public string getID()
            {
                if (_props.ContainsKey("ID"))
                    return (string)_props["ID"];
                return "";
            }

            public string getParentID()
            {
                if (_props.ContainsKey("ParentID"))
                    return (string)_props["ParentID"];
                return "";
            }

            public string getName()
            {
                if (_props.ContainsKey("Name"))
                    return (string)_props["Name"];
                return "";
            }

            public bool isAttached()
            {
                throw new NotImplementedException();
            }

            public bool canTerminate()
            {
                throw new NotImplementedException();
            }

            public Dictionary<string, object> getProperties()
            {
                // Returns the same dictionary object, so any change a caller makes is seen by
                // every getter.
                return _props;
            }

            public string getRunControlContextID()
            {
                if (_props.ContainsKey("RunControlId"))
                    return (string)_props["RunControlId"];
                return "";
            }

            public bool attach()
            {
                ErrorReport report;
                // Sends this context's ID with the attach command. An error report is also passed
                // to the status service, and the command's flag is returned either way.
                bool res = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { getID() }, "attach", out report);

                if (report != null)
                {
                    ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
                }

                return res;
            }

            public bool detach()
            {
                ErrorReport report;
                // Same pattern as attach, with the detach command.
                bool res = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { getID() }, "detach", out report);

                if (report != null)
                {
                    ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
                }

                return res;
            }

            public bool terminate()
            {
                ErrorReport report;
                // Same pattern as attach, with the terminate command.
                bool res = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { getID() }, "terminate", out report);

                if (report != null)
                {
                    ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
                }

                return res;
            }

            public string ExecuteGdbCommand(string gdbCommand)
            {
                IStatus status;
                // Sends the ID and the GDB command text and expects a string reply. On failure the
                // status is reported, and whatever DoCommand returned is still passed back.
                string res = ((AbstractChannel)_channel).DoCommand<string>(_service, "executeGdbCommand", new object[] { getID(), gdbCommand }, out status);
                if (!status.IsOk())
                {
                    ATServiceProvider.StatusService.ReportStatus(status);
                }
                return res;
            }
        }
    }
}
