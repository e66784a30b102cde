/*
 * Sends arbitrary commands to a named remote service over a channel and turns the reply into an
 * IStatus. The constructor wraps the service name in a ServiceNameProvider, which is the IService
 * that both send paths pass to the command machinery. The generic SendCommand waits on a
 * GenericSyncroneusCommand and casts its result, while the other overload uses the channel's
 * boolean helper. Failures from both paths become error statuses through
 * GenerateCommandErrorStatus.
 */
using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class ServiceCommandHandler : IServiceCommandHandler
    {
        /// <summary>
        /// This one instance is shared by every successful call from every handler, so callers must
        /// not modify the status they get back on success.
        /// </summary>
        private static readonly IStatus OkStatus = new Status(20100, StatusResponse.Recovered, "Operation successful.");

        private IChannel m_tcfChannel = null;
        private IService m_serviceNameProvider = null;

        #region inner classes
        /// <summary>
        /// Supplies only a name, which lets commands be addressed to any service without a
        /// dedicated proxy class.
        /// </summary>
        private class ServiceNameProvider : IService
        {
            private string m_serviceName=string.Empty;

            public ServiceNameProvider(string serviceName)
            {
                m_serviceName = serviceName;
            }

            #region IService Members

            public string GetName()
            {
                return m_serviceName;
            }

            #endregion
        }

        #endregion

        public ServiceCommandHandler(string serviceName, IChannel channel)
        {
            m_serviceNameProvider = new ServiceNameProvider(serviceName);
            m_tcfChannel = channel;
        }

        #region IServiceCommandHandler Members


        public bool SendCommand<T>(string command, IEnumerable<object> commandArguments, ref T returnValues, out IStatus status)
        {
            status = OkStatus;

            List<Object> arguments = new List<Object>();
            // A null argument sequence is allowed here and sends an empty argument array.
            if (commandArguments != null)
            {
                foreach (object arg in commandArguments)
                {
                    arguments.Add(arg);
                }
            }

            GenericSyncroneusCommand commandObject = new GenericSyncroneusCommand(m_tcfChannel, m_serviceNameProvider, arguments.ToArray(), command, 
                -4711, null);
            CommandState cs = commandObject.WaitForReplyOrTimeout();

            if (CommandState.RECEIVED_REPLY == cs)
            {
                // The reply is cast directly to T. On any other command state, returnValues keeps
                // the value the caller passed in.
                returnValues = (T)commandObject.Result;
            }
            else
            {
                status = GenerateCommandErrorStatus(m_serviceNameProvider.GetName(), command, commandArguments, commandObject.ErrorReport);
            }

            return status.IsOk();
        }

        // somewhat a duplicate of SendCommand<T>.
        public bool SendCommand(string command, IEnumerable<object> commandArguments, out IStatus status)
        {
            status = OkStatus;
            // Unlike the generic overload, a null argument sequence makes this List constructor
            // throw ArgumentNullException.
            List<object> arguments = new List<object>(commandArguments);
            ErrorReport error;

            bool result = AbstractChannel.SendSyncroneouslyReturnBool(m_tcfChannel,m_serviceNameProvider,arguments.ToArray(), command, out error, -4711);

            if (error != null)
            {
                status = GenerateCommandErrorStatus(m_serviceNameProvider.GetName(), command, commandArguments, error);
                // UserMessage falls back to ModuleName when the message is empty. The method
                // returns the reply bool, not status.IsOk().
                status.UserMessage = string.IsNullOrEmpty(status.Message) ? status.ModuleName : status.Message;
            }

            return result;
        }

        #endregion


        private static IStatus GenerateCommandErrorStatus(string serviceName, string commandName, IEnumerable<object> commandArguments,
            ErrorReport errorReport)
        {
            string message="";

            // A missing report is replaced by a generic communication error, so the status built
            // below always has a source.
            if (errorReport==null)
                errorReport= new ErrorReport("Error communicating with backend");

            // Error code 131121 gets a fixed two-line message about locked memories instead of the
            // report's own text.
            if (131121 == errorReport.GetErrorCode())
            {
                message += "Security Bit is set, memories are locked for external access\n";
                message += "Perform a Chip Erase command to enable programming.";
            }
            else
            {
                message = errorReport.Message;
            }

            return new Status(20100, StatusSeverity.Error, errorReport.GetFormat(), null, message, errorReport.GetErrorCode());
        }


    }
}
