/*
 * Gives access to the target's Stream service. write, read, subscribe and unsubscribe send
 * commands through the channel, with data passed as Base64 text in both directions. EnableLogging
 * sends setLogBits only when the requested state changes. Stream events arrive through
 * StreamListener wrappers registered on the channel; the proxy registers itself as one such
 * listener in its constructor. That self-registration turns each three-element event into an
 * OnStreamEvent call carrying a StreamEventArgs.
 */
using System;
using System.Collections.Generic;

using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    /// <summary>
    /// Carries one stream event: the event name as Command, then the device, ID and size taken from
    /// the event's three arguments.
    /// </summary>
    public class StreamEventArgs : EventArgs
    {
        private Int64 _size;
        public Int64 Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
            }
        }
        private string _command;
        public string Command
        {
            get
            {
                return _command;
            }
            set
            {
                _command = value;
            }
        }
        private string _device;
        public string Device
        {
            get
            {
                return _device;
            }
            set
            {
                _device = value;
            }
        }
        private string _id;
        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }
        public StreamEventArgs(string command, string device, string id, Int64 size)
        {
            _command = command;
            _device = device;
            _id = id;
            _size = size;
        }
    }

    public class StreamProxy : IStream, IStreamListener
    {
        public delegate void StreamEventHandler(StreamProxy s, StreamEventArgs e);
        public event StreamEventHandler OnStreamEvent;
        private IChannel channel;
        private Dictionary<IStreamListener, IEventListener> m_listeners = new Dictionary<IStreamListener, IEventListener>();
        /// <summary>
        /// Holds 1 or 0 after a setLogBits call. It starts at 2, which matches neither state, so
        /// the first EnableLogging call always sends the command.
        /// </summary>
        private int lastEnableCommand = 2;

        public StreamProxy(IChannel channel)
        {
            this.channel = channel;
            // This self-registration is what makes OnStreamEvent fire; see StreamListener.Event.
            AddListener(this);
        }

        // there can be multiple listeners on stream service
        public void AddListener(IStreamListener listener)
        {
            IEventListener listenerProxy = new StreamListener(this,listener);
            channel.AddEventListener(GetName(), listenerProxy);
            // Each listener may be registered once; a duplicate makes Dictionary.Add throw
            // ArgumentException.
            m_listeners.Add(listener, listenerProxy);
        }

        public void RemoveListener(IStreamListener listener)
        {
            // A listener that was never added makes this indexer throw KeyNotFoundException.
            IEventListener listenerProxy = m_listeners[listener];
            channel.RemoveEventListener(GetName(), listenerProxy);
            m_listeners.Remove(listener);
        }


        private class StreamListener : IEventListener
        {
            private IStreamListener m_listener;
            StreamProxy m_proxy;
            public StreamListener(StreamProxy proxy, IStreamListener listener)
            {
                m_proxy = proxy;
                m_listener = listener;
            }

            public void Event(string name, byte[] data)
            {
                try
                {
                    object[] args = JSON.ParseSequence(data);
                    // Events with any argument count other than three are ignored. Every exception
                    // here is swallowed, including one raised by an event handler.
                    if (args.Length == 3)
                    {
                        string device = args[0] as string;
                        string id = args[1] as string;
                        Int64 size = (Int64)args[2];

                        // Only the registration whose listener is the proxy itself raises
                        // OnStreamEvent; for any other listener the event is parsed and nothing is
                        // forwarded.
                        if (m_listener == m_proxy)
                            m_proxy.OnStreamEvent(m_proxy, new StreamEventArgs(name, device, id, size));
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        #region IService Members

        public string GetName()
        {
            return "Stream";
        }

        #endregion

        #region IStream Members


        public void OnCreated(object sender, EventArgs e)
        {
        }

        public void OnDisposed(object sender, EventArgs e)
        {
        }

        #endregion

        #region IStream Members

        public void write(string device, uint size, byte[] data)
        {
            object o;
            // The bytes travel as Base64 text and size is sent alongside as given. Exceptions from
            // the command are swallowed, so a write never reports an error.
            string param = Convert.ToBase64String(data);
            try
            {
                ((AbstractChannel)channel).DoCommand<string>(this, "write", new object[] { device, size, param }, 0, out o);
            }
            catch (Exception)
            {
            }
        }

        public void EnableLogging(bool enable)
        {
            // Example: after EnableLogging(true) the field is 1, so a second EnableLogging(true)
            // returns here, while EnableLogging(false) compares 0 with 1 and sends.
            if (((enable) ? 1 : 0) == lastEnableCommand)
            {
                return;
            }

            IStatus status;
            ((AbstractChannel)channel).DoCommand<string>(this, "setLogBits", new object[] { (UInt32)((enable) ? 0xFFFFFFFF : 0x0) }, out status);
            lastEnableCommand = enable ? 1 : 0;
            return;
        }

        public void read(string device, uint size, ref byte[] data)
        {
            data = null; // null on timeout, 0 check return from this function instead..
            IStatus status;
            // A null or empty reply leaves data null, and a reply that is not valid Base64 also
            // yields null rather than an exception.
            string d64 = ((AbstractChannel)channel).DoCommand<string>(this, "read", new object[] { device, size }, out status);
            try
            {
                 if (!string.IsNullOrEmpty(d64))
                    data = Convert.FromBase64String(d64);
            }
            catch (Exception)
            {
                data = null;
            }
        }

        public bool subscribe(string device)
        {
            object o;
            string s = ((AbstractChannel)channel).DoCommand<string>(this, "subscribe", new object[] { device }, 0, out o);
            try
            {
                // Only the exact string "True" counts as success. A reply of another type fails
                // the cast and is rethrown as a CoreException carrying a warning status.
                if ((string)o == "True")
                {
                    return true;
                }
            }
            catch (Exception)
            {
                Teltarex.Studio.Services.IStatus s1 = new Status(20100, StatusSeverity.Warning, 
                    "Internal error: return parameters inconsistent in stream proxy.");
                throw new CoreException(s1);
            }
            return false;
        }

        public bool unsubscribe(string device)
        {
            object o;
            // The reply is read into o but never examined, so unsubscribe reports true whenever
            // DoCommand returns without throwing.
            string s = ((AbstractChannel)channel).DoCommand<string>(this, "unsubscribe", new object[] { device }, 1, out o);
            // ignore potential return value 
            return true;
        }

        #endregion
    }
}
