/*
 * Exposes the remote RunControl service over a channel. getContext sends a "getContext" command
 * and wraps the returned property map in a RunControlContext. That context's own methods then send
 * setProperties, resume, suspend and terminate commands, each carrying the context ID taken from
 * that map. Listeners are not attached directly: addListener wraps each one in a
 * RunControlEventListener registered on the channel under the service name, and the dictionary
 * remembers the pairing so removeListener can hand back the same wrapper. The wrapper parses
 * incoming JSON events and rebuilds context objects through the proxy's ToContextList.
 */
#region Using directives

using System;
using System.Collections.Generic;

#endregion

using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.RunControl;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class RunControlProxy : IRunControl
    {
        private IChannel _channel;
        /// <summary>
        /// Maps each caller's listener to the channel-side wrapper made for it; without this,
        /// removeListener could not give the channel the exact object it registered.
        /// </summary>
        private Dictionary<IRunControlListener, IEventListener> _listeners = new Dictionary<IRunControlListener, IEventListener>();

        public RunControlProxy(IChannel channel)
        {
            _channel = channel;
        }

        #region IService Members

        public string GetName()
        {
            // This name is the key under which event listeners are registered and removed on the
            // channel in addListener and removeListener.
            return "RunControl";
        }

        #endregion

        #region IRunControl Members

        public IRunControlContext getContext(string contextId)
        {
            IStatus status;
            // The channel is cast to AbstractChannel to reach DoCommand; the reply is expected as
            // a property map that becomes the new context's backing store.
            Dictionary<string, object> o = ((AbstractChannel)_channel).DoCommand<Dictionary<string, object>>(this, "getContext", new object[] { contextId }, out status);
            if (status.IsOk())
                return new RunControlContext(_channel, this, o);
            // On a failed status the problem is reported through the status service, and the
            // caller gets null rather than an exception.
            ATServiceProvider.StatusService.ReportStatus(status);
            return null;
        }

        public void addListener(IRunControlListener listener)
        {
            // The channel calls the wrapper, not the listener itself; the wrapper parses each
            // event and forwards it.
            IEventListener listenerProxy = new RunControlEventListener(_channel, this, listener);
            _channel.AddEventListener(GetName(), listenerProxy);
            // Each listener may be added once: a second Add with the same key throws
            // ArgumentException.
            _listeners.Add(listener, listenerProxy);
        }

        public void removeListener(IRunControlListener listener)
        {
            // Removing a listener that was never added, or was already removed, does nothing.
            if (_listeners.ContainsKey(listener))
            {
                IEventListener listenerProxy = _listeners[listener];
                _channel.RemoveEventListener(GetName(), listenerProxy);
                _listeners.Remove(listener);
            }
        }

        #endregion

        private class RunControlEventListener : IEventListener
        {
            IChannel channel;
            IRunControlListener listener;
            private RunControlProxy proxy;

            public RunControlEventListener(IChannel channel, RunControlProxy proxy, IRunControlListener listener)
            {
                this.channel = channel;
                this.listener = listener;
                this.proxy = proxy;
            }

            #region IEventListener Members

            /// <summary>
            /// Event payloads are a JSON sequence whose elements depend on the event name. Any
            /// exception is caught and reported as an error status rather than reaching the
            /// channel, including the one thrown below for an unknown name.
            /// </summary>
            public void Event(string name, byte[] data)
            {
                try
                {
                    object[] args = JSON.ParseSequence(data);
                    switch (name)
                    {
                        case "contextAdded":
                            // contextAdded and contextChanged carry a list of property maps in
                            // args[0]; each map is wrapped as a RunControlContext sharing this
                            // proxy's channel.
                            listener.ContextAdded(proxy.ToContextList(proxy, args[0]));
                            break;

                        case "contextChanged":
                            listener.ContextChanged(proxy.ToContextList(proxy, args[0]));
                            break;

                        case "contextRemoved":
                            // contextRemoved carries only IDs, so the raw list is passed on
                            // without building contexts.
                            listener.ContextRemoved((List<object>)args[0]);
                            break;

                        case "contextSuspended":
                            string id = args[0] as string;
                            // The program counter arrives as a JSON number and is widened with
                            // Convert.ToUInt64, so 4660 becomes 4660UL. The reason and the extra
                            // map are taken with as, so a value of another type reaches the
                            // listener as null.
                            ulong pc = Convert.ToUInt64(args[1]);
                            string reason = args[2] as string;
                            Dictionary<string, object> map = args[3] as Dictionary<string, object>;
                            listener.ContextSuspended(id, pc, reason, map);
                            break;

                        case "contextResumed":
                            listener.ContextResumed(args[0] as string);
                            break;

                        case "contextException":
                            listener.ContextException(args[0] as string, args[1] as string);
                            break;

                        // Container suspend and resume events are accepted and dropped, so they do
                        // not fall through to the unknown-event exception.
                        case "containerSuspended":
                            break;

                        case "containerResumed":
                            break;

                        default:
                            throw new System.IO.IOException("RunControl service: unknown event: " + name);
                    }
                }
                catch (Exception e)
                {
                    ATServiceProvider.StatusService.ReportStatus(new Status(20100, StatusSeverity.Error, "failed to parse event", e));
                }
            }

            #endregion
        }

        /// <summary>
        /// Wraps one property map received from the target. The getters read that map directly, and
        /// the command methods send the map's ID as their first argument.
        /// </summary>
        private class RunControlContext : IRunControlContext
        {
            private readonly IChannel _channel;
            private readonly IService _service;
            private Dictionary<string, object> _props;
            public RunControlContext(IChannel channel, IService service, Dictionary<string, object> props)
            {
                _channel = channel;
                _service = service;
                _props = props;
            }

            #region IRunControlContext Members

            public string GetID()
            {
                // A missing ID key gives null, and that null is what the command methods below
                // then send as the context argument.
                if (_props.ContainsKey("ID"))
                    return _props["ID"] as string;
                return null;
            }

            public string GetParentID()
            {
                if (_props.ContainsKey("ParentID"))
                    return _props["ParentID"] as string;
                return null;
            }

            /// <summary>
            /// Returns the backing dictionary itself, so any change the caller makes to it is seen
            /// by every getter on this context.
            /// </summary>
            public Dictionary<string, object> GetProperties()
            {
                return _props;
            }

            public bool SetProperties(Dictionary<string, object> properties, out IStatus status)
            {
                ErrorReport error;
                // setProperties is sent with the ID and the new map. The local map is not updated
                // here, so the getters keep returning the old values.
                bool ok = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetID(), properties }, "setProperties", out error, -4711);
                // The outcome is folded into one status: an error report becomes an Error status,
                // a false reply an Abort status and a true reply a Recovered status. The method
                // returns that status's IsOk result.
                if (error != null)
                {
                    status = error.ToStatusObject(StatusSeverity.Error);
                }
                else
                {
                    if (!ok)
                    {
                        status = new Status(41000, StatusResponse.Abort, "Unknown error occurred when trying to set run-control context properties.");
                    }
                    else
                    {
                        status = new Status(41000, StatusResponse.Recovered, "Operation successful");
                    }
                }
                return status.IsOk();
            }

            public bool IsContainer()
            {
                // Each capability flag defaults to false when its key is absent; a value that is
                // present must be a boxed bool, or the cast throws.
                if (_props.ContainsKey("IsContainer"))
                    return (bool)_props["IsContainer"];
                return false;
            }

            public bool HasState()
            {
                if (_props.ContainsKey("HasState"))
                    return (bool)_props["HasState"];
                return false;
            }

            public bool CanSuspend()
            {
                if (_props.ContainsKey("CanSuspend"))
                    return (bool)_props["CanSuspend"];
                return false;
            }

            public bool CanResume(int mode)
            {
                // The mode argument is not consulted: the single CanResume flag answers for every
                // mode, and CanCount below works the same way.
                if (_props.ContainsKey("CanResume"))
                    return (bool)_props["CanResume"];
                return false;
            }

            public bool CanCount(int mode)
            {
                if (_props.ContainsKey("CanCount"))
                    return (bool)_props["CanCount"];
                return false;
            }

            public bool CanTerminate()
            {
                if (_props.ContainsKey("CanTerminate"))
                    return (bool)_props["CanTerminate"];
                return false;
            }

            public bool Resume(int mode, ulong arg, out IStatus status)
            {
                ErrorReport error;
                // Unlike SetProperties, status is null when no error report came back, and the
                // returned bool is the reply itself. Callers must check status for null before
                // using it.
                bool ok = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetID(), mode, arg }, "resume", out error, -4711);
                if (error != null)
                {
                    status = error.ToStatusObject(StatusSeverity.Warning);
                }
                else
                    status = null;
                return ok;
            }

            /// <summary>
            /// Resumes count times with extra options; a failure is reported, not returned.
            /// </summary>
            public bool Resume(int mode, int count, Dictionary<string, object> parms)
            {
                ErrorReport error;
                bool ok = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetID(), mode, count, parms }, "resume", out error, -4711);
                // Here an error report goes to the status service as a warning instead of being
                // handed back, and only the reply bool reaches the caller.
                if (error != null)
                    ATServiceProvider.StatusService.ReportStatus(error.ToStatusObject(StatusSeverity.Warning));
                return ok;
            }

            public bool Suspend(out IStatus status)
            {
                ErrorReport error;
                // suspend and terminate follow the same pattern as the first Resume: a warning
                // status on an error report, and a null status otherwise.
                bool ok = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetID() }, "suspend", out error, -4711);
                if (error != null)
                {
                    status = error.ToStatusObject(StatusSeverity.Warning);
                }
                else
                    status = null;
                return ok;
            }

            public bool Terminate(out IStatus status)
            {
                ErrorReport error;
                bool ok = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetID() }, "terminate", out error, -4711);
                if (error != null)
                {
                    status = error.ToStatusObject(StatusSeverity.Warning);
                }
                else
                    status = null;
                return ok;
            }

            #endregion
        }

        /// <summary>
        /// Turns an event's list of property maps into contexts. A null list yields an empty list,
        /// and an entry that is not a map produces a context with a null backing map.
        /// </summary>
        private List<IRunControlContext> ToContextList(RunControlProxy proxy, object o)
        {
            List<object> list = (List<object>)o;
            List<IRunControlContext> contexts = new List<IRunControlContext>();
            if (list != null)
            {
                foreach (object item in list)
                {
                    contexts.Add(new RunControlContext(_channel, proxy, item as Dictionary<string, object>));
                }
            }
            return contexts;
        }
    }
}
