using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.Studio.Services;
using System;
using System.Threading;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
    /// <summary>
    /// This class hides the protocol handling
    /// and the command queuing within the protocol. When an instance is created, it it
    /// enqued in the protocol as a runnable. First when the protocol runs the runnable, _service
    /// and the arguments are known. So binding to a command can first occur when the protocol
    /// is ready to process it. Also this way MessageA that are waiting, and expecting a reply
    /// can be invoked first. GenericSyncroneusCommands can only be enqued once. 
    /// </summary>
    public class GenericSyncroneusCommand : Command, IRunnable
    {
        private readonly AbstractChannel _channel;
        private readonly IService _service;
        private readonly object[] _args;
        private readonly string _cmdString;
        private readonly int _timeoutValMs;

        public object Result;
        public ErrorReport ErrorReport;
        public Exception CommandException;
        public CommandState State;
        public object[] Reply;

        /// <summary>
        /// Action that can receive progress and intermediate results
        /// </summary>
        IIntermediateResult mAction;
        /// <summary>
        /// A protocol driver could return the error as
        /// the first argument. We must tell the protocol
        /// driver where the error preceeds the result.
        /// This splits up any error-code in case of a simple call
        /// to GenericSyncroneus where the order is known. In case
        /// of wrapper commands the order might not be known. Thus
        /// a wrapper command (sub-class) will decide the return
        /// order.
        /// 0: Error (if any) is returned as args[0] and result is args[1].
        /// 1: Result is args[0], and error is args[1].
        /// 2-NNN: Reserved for future use. defaults on 0.
        /// </summary>
        public int ErrorReturnOrder;

        /// <summary>
        /// Auto-reset, so each Set releases exactly one WaitOne and then clears. Done sets it once
        /// per reply, and the wait loops consume it.
        /// </summary>
        private EventWaitHandle MessageSentWH = new AutoResetEvent(false);

        public GenericSyncroneusCommand(IChannel channel, IService service, object[] args, string cmdString, int timeoutValMs = TCFConstants.UNDEFINED_TIMEOUT, IIntermediateResult action = null)
            : base()
        {
            // A default action keeps mAction non-null, so IntermediateResult can call it without a
            // null check.
            if (action == null)
                mAction = new IntermediateResult(0, 100, null);
            else
                mAction = action;

            // The "as" cast yields null for any IChannel that is not an AbstractChannel. Every
            // later _channel.GetState() call would then throw.
            _channel = channel as AbstractChannel;
            _service = service;
            _args = args;
            _cmdString = cmdString;
            // The sentinel -4711 means "no timeout given". PROTOCOL_TIMEOUT is read once here, so
            // later option changes do not affect this command.
            if (timeoutValMs == TCFConstants.UNDEFINED_TIMEOUT)
                _timeoutValMs = TCFConstants.PROTOCOL_TIMEOUT;
            else
                _timeoutValMs = timeoutValMs;

            State = CommandState.UNSENT;
            ErrorReturnOrder = 0; // Default order, that is Error, Result.

        }

        /// <summary>
        /// Called by the protocol-handler. </summary>
        public override void Done(Exception error, object[] args)
        {
            // Run and Done both lock this instance, so a reply cannot be processed while Send and
            // the SENDING state change are still in progress.
            lock (this)
            {
                Reply = args;
                // The state checks below only report problems. Parsing still runs afterwards and
                // overwrites State, including TIMEDOUT.
                if (_channel.GetState() != AbstractChannel.REQUEST_COMPLETE)
                {
                    // channel closed - no response 
                    State = CommandState.CHANNEL_CLOSED;
                    string message = "TCF command: " + _service.GetName() + ":" + _cmdString
                        + " receiving failed, channel is closed";
                    Protocol.Protocol.Debug(message);
                    ATServiceProvider.StatusService.ReportStatus(new Teltarex.Studio.Services.Status(20100, StatusSeverity.Warning, message));
                }
                else if (this.State == CommandState.TIMEDOUT)
                {
                    string message = "Reply to TCF command: " + _service.GetName() + ":" + _cmdString
                    + " has arrived after the command has timed out";
                    Protocol.Protocol.Debug(message);
                    ATServiceProvider.StatusService.ReportStatus(new Teltarex.Studio.Services.Status(20100, StatusSeverity.Warning, message));
                }
                else if (this.State != CommandState.SENDING)
                {
                    // This happens on transaction timeout. After trancation
                    // timout, the callback IS invoked when the TCF service
                    // finally returns. 
                    // This is SEVERE, as the commmand state and thus crucial data
                    // could be changed. I this only detects the fist time the 
                    // problem and not the result of having called Done twice, nor
                    // the fact that its subsequend calls which are problematic.
                    string message = "TCF command: " + _service.GetName() + ":" + _cmdString
                       + " invoked twice, message.state=" + State;
                    Protocol.Protocol.Debug(message);
                    ATServiceProvider.StatusService.ReportStatus(new Teltarex.Studio.Services.Status(20100, StatusSeverity.Error, message));
                }
                try
                {                
                    if (error == null)
                    {
                        State = CommandState.SENT;
                        object inEr = null;
                        object result = null;
                        // ErrorReturnOrder values other than 0 and 1 leave both inEr and result
                        // null, so only the args length checks below set State.
                        if (ErrorReturnOrder == 0)
                        {
                            if (args != null && args.Length > 0)
                            {
                                inEr = args[0];
                                if (args.Length > 1)
                                {
                                    result = args[1];
                                }
                            }
                        }
                        else if (ErrorReturnOrder == 1)
                        {
                            if (args != null && args.Length > 0)
                            {
                                result = args[0];
                                if (args.Length > 1)
                                {
                                    inEr = args[1];
                                }
                            }
                        }
                        // The assignment to object cannot throw InvalidCastException, so in
                        // practice only the default branch of the switch is reached.
                        if (result != null)
                        {
                            try
                            {
                                Result = result;
                            }
                            catch (InvalidCastException ice)
                            {
                                State = Core.CommandState.RECEIVED_REPLAY_ERROR_PARSING;
                                ErrorReport = new ErrorReport("TCF command: " + _service.GetName() + ":" + _cmdString
                                  + " failed: " + ice.Message);
                            }
                            switch (State)
                            {
                                case CommandState.RECEIVED_ERROR:
                                    State = Core.CommandState.RECEIVED_ERROR_AND_REPLY;
                                    break;
                                case CommandState.RECEIVED_REPLAY_ERROR_PARSING:
                                    break;
                                default:
                                    State = Core.CommandState.RECEIVED_REPLY;
                                    break;
                            }
                        }

                        // This runs after the result branch, so when both an error and a result
                        // are present, State ends as RECEIVED_ERROR, not RECEIVED_ERROR_AND_REPLY.
                        if (inEr != null)
                        {
                            State = Core.CommandState.RECEIVED_ERROR;
                            if (inEr is System.Collections.Generic.Dictionary<string, object>)
                            {
                                ErrorReport = new ErrorReport("TCF command: " + _service.GetName() + ":" + _cmdString
                                      + " failed.", inEr as System.Collections.Generic.Dictionary<string, object>);
                            }
                            else
                            {
                                ErrorReport = new ErrorReport("TCF command: " + _service.GetName() + ":" + _cmdString
                                      + " failed - unexpected error object: '" + inEr + "'.");
                            }
                        }

                        // Example: args {null} gives RECEIVED_REPLY. args {err} keeps
                        // RECEIVED_ERROR. With two or more elements the earlier state stands,
                        // except that a reply of nulls only, {null, null}, is a reply too. Null
                        // args leaves State as SENT.
                        if (args != null)
                        {
                            if (args.Length == 0)
                            {
                                State = Core.CommandState.RECEIVED_REPLY;
                            }
                            else if (args.Length == 1)
                            {
                                if (State == Core.CommandState.RECEIVED_ERROR)
                                {
                                }
                                else
                                {
                                    State = Core.CommandState.RECEIVED_REPLY;
                                }
                            }
                            else if (State == Core.CommandState.SENT)
                            {
                                State = Core.CommandState.RECEIVED_REPLY;
                            }
                        }
                    }
                    else
                    {
                        State = Core.CommandState.SENDING_FAILED;
                        this.CommandException = error;
                        this.ErrorReport = new Core.ErrorReport(error.Message, 0);
                    }
                }
                catch (Exception ex)
                {
                    CommandException = ex;
                    this.Result = null;
                    this.State = Core.CommandState.UNKNOWN_EXCEPTION;
                    // This releases anyone waiting on the channel's transaction handle after a
                    // parse failure. MessageSentWH below is still set as well.
                    _channel.TransactionWaitHandle.Set();
                    string message = "TCF command: " + _service.GetName() + ":" + _cmdString
                        + " Unknown exception caught when parsing reply: " + ex.Message;
                    Protocol.Protocol.Debug(message);
                    ATServiceProvider.StatusService.ReportStatus(new Teltarex.Studio.Services.Status(20100, StatusSeverity.Error, message));
                }

                // This is set on every path through Done, including channel-closed and late
                // replies, so waiters are always released once Done runs.
                MessageSentWH.Set();  // Un block callers blocking on WaitForReplyOrTimeout()
            }
            // This runs outside the lock, so completion listeners cannot deadlock against Run or
            // Done on this command.
            if (mAction != null)
            {
                mAction.setCompleted();
            }
        }

        /// <summary>
        /// This allows the protocol driver to report unsolicited data
        /// to clients. 
        /// </summary>
        public override void IntermediateResult(string description, int progressComplete, int progressTotal, object[] args)
        {
            mAction.setIntermediateResult(args);
            mAction.setProgress(description, progressComplete, progressTotal);
        }

        /// <summary>
        /// The protocol invokes this through InvokeLater. State changes to SENDING only after Send
        /// returns, inside the lock, so Done cannot see UNSENT-to-SENDING half done.
        /// </summary>
        public void Run()
        {
            lock (this)
            {
                if (_channel.GetState() != AbstractChannel.REQUEST_COMPLETE)
                {
                    string message = "TCF command: " + _service.GetName() + ":" + _cmdString
                       + " sending failed, channel is closed";
                    Protocol.Protocol.Debug(message);
                    ATServiceProvider.StatusService.ReportStatus(new Teltarex.Studio.Services.Status(20100, StatusSeverity.Info, message));

                    State = Core.CommandState.CHANNEL_CLOSED;
                    return;
                }
                Send(_channel, _service, _cmdString, _args);
                State = Core.CommandState.SENDING;
            }
        }

        /// <summary>
        /// Waits at most _timeoutValMs milliseconds for a reply and returns the resulting command state.
        /// </summary>
        public CommandState WaitForReplyOrTimeout()
        {
            return WaitForReplyOrTimeout(_timeoutValMs);
        }

        /// <summary>
        /// Waits at most timeoutMilliseconds for a reply and returns the resulting command state.
        /// </summary>
        public CommandState WaitForReplyOrTimeout(int timeoutMilliseconds)
        {
            try
            {
                DateTime start = DateTime.Now;

                if (_channel.GetState() == AbstractChannel.REQUEST_COMPLETE)
                {
                    // The command is queued here, not in the constructor. Calling
                    // WaitForReplyOrTimeout twice would enqueue the same command twice.
                    Protocol.Protocol.InvokeLater(this);

                    // The loop body always breaks on its first pass, so it runs exactly once.
                    while (true)
                    {
                        if (MessageSentWH.WaitOne(timeoutMilliseconds))
                        {
                            break;
                        }
                        string dstr = "TCF command: " + _service.GetName() + ":" + _cmdString + " timed out";
                        ATServiceProvider.StatusService.ReportStatus (new Teltarex.Studio.Services.Status(20100, StatusSeverity.Warning, dstr));
                        // A reply arriving later still reaches Done and replaces TIMEDOUT with a
                        // reply state. The caller has already received TIMEDOUT by then.
                        State = CommandState.TIMEDOUT; 
                        break;
                    }                    
                }
                else
                {
                    string dstr = "TCF command: " + _service.GetName() + ":" + _cmdString + " sending failed. Backend may have terminated";
                    ATServiceProvider.StatusService.ReportStatus(new Teltarex.Studio.Services.Status(20100, StatusSeverity.Info, dstr));
                    State = Core.CommandState.TIMEDOUT;
                }


                if (State == CommandState.TIMEDOUT) 
                {
                    bool keepWaiting = _channel.GetState() == AbstractChannel.REQUEST_COMPLETE;

                    string showPopupEnv = Environment.GetEnvironmentVariable("AVR_STUDIOS_SHOW_MODAL_DIALOGS");
                    // The dialog is shown only when the environment variable is exactly "1".
                    // Otherwise a timeout returns immediately.
                    if (string.IsNullOrEmpty(showPopupEnv) || !showPopupEnv.Equals("1"))
                        keepWaiting = false;

                    while (keepWaiting)
                    {
                        object[] options = new object[] { "Wait 1 more minute", "Stop waiting" };

                        var dlgService = ATServiceProvider.DialogService;
                        object result = dlgService.ShowDialogGrouped(
                            null,
                            "An ongoing operation is taking longer than expected.\n"
                            + "Details: " + _service.GetName() + "->" + _cmdString + "\n"
                            + "You can stop waiting for the operation, in which case you may"
                            + " need to restart AVR studio, or wait some more.\n"
                            + "\n"
                            + "(The timeout can be set using the \"Tools->Options->Debugger->Backend Agent->"
                            + "Communication Timeout\" option.) "
                            ,"Debugging",
                            "Waiting for an operation to complete", options);
                        // This compares references, so only the exact options[0] object returned
                        // by the dialog counts as "wait". If a late reply has changed State,
                        // waiting stops.
                        if (State == CommandState.TIMEDOUT && result == options[0])
                        {
                            // Each extra wait is one minute. If no reply comes, the loop asks
                            // again.
                            if (MessageSentWH.WaitOne(60000))
                                keepWaiting = false;
                        }
                        else
                        {
                            keepWaiting = false;
                        }
                    }
                }
                DateTime end = DateTime.Now;
                TimeSpan duration = end - start;
                System.Diagnostics.Trace.WriteLine(_service.GetName() + ":" + _cmdString + " " + duration.TotalMilliseconds + " msecs");
            }

            #region == exception handling ==

            catch (System.Exception e)
            {
                ATServiceProvider.StatusService.ReportStatus(
                    new Teltarex.Studio.Services.Status(20100, StatusSeverity.Error,
                       "TCF command: " + _service.GetName() + ":" + _cmdString +
                       " threw an unknown exception: " + e.Message)
                );
            }
            #endregion

            // After an exception, the State last reached is returned as is. It may still be
            // UNSENT.
            return State;
        }
    }
}
