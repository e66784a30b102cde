/*
 * Listens for "Message" service events on the channel and writes each "message" event to the
 * output window as a warning; context and child queries are not supported and throw.
 */
using System;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    using TCF.Protocol;

    /// <summary>
    /// Proxy that implements the message service using the TCF protocols.
    /// </summary>
    public class MessageProxy : IMessageService, IEventListener
    {
        private IChannel channel;

        /// <summary>
        /// Registers with the channel for events under the name GetName returns, "Message".
        /// </summary>
        public MessageProxy(IChannel channel)
        {
            this.channel = channel;
            channel.AddEventListener(GetName(), this);
        }

        public string GetName()
        {
            return "Message";
        }

        public IDeviceContext GetContext(string id)
        {
            throw new System.NotSupportedException();
        }

        public System.Collections.Generic.List<string> GetChildren(string id)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Parses every event, but only "message" is used: its third element is passed as the first
        /// argument and its second as the second. Bad JSON, fewer than three elements or any other
        /// exception is reported as a warning status instead of being thrown.
        /// </summary>
        public void Event(string name, byte[] data)
        {
            try
            {
                Object[] objArray = JSON.ParseSequence(data);
                if (name.Equals("message"))
                {
                    ATServiceProvider.StatusService.WriteOutputWindow(objArray[2].ToString(), objArray[1].ToString(), StatusSeverity.Warning);
                }
            }
            catch (System.Exception exception)
            {
                // Report error: failed to parse messages
                IStatus status = new Status(20100, StatusSeverity.Warning, "failed to parse events", exception);
                ATServiceProvider.StatusService.ReportStatus(status);
            }
        }
    }
}
