/*
 * Client side of the remote Registers service over a TCF channel. RegistersProxy sends no requests
 * to fill its map of register contexts by ID: the map changes only through Registers events. A
 * private RegistersListener parses those events from JSON and hands them to the proxy, which
 * registers itself as a listener in its constructor. Each RegistersContext wraps one property
 * dictionary from an event, reads register attributes from it, and reads or writes the register
 * value as Base64-encoded bytes over the channel. Getm fetches several register slices in one
 * command, and failures are reported to the studio status service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Utils.ByteOperations;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    public class RegistersContext : IRegistersContext
    {
        /// <summary>
        /// Last value passed to Set. It is stored before the command is sent and before its result
        /// is known.
        /// </summary>
        public ulong m_val = 0;

        private readonly IChannel _channel;
        private readonly IService _service;
        /// <summary>
        /// Properties from the event that created this context. Getters fall back to "", 0, false
        /// or null when a key is missing.
        /// </summary>
        private readonly Dictionary<string, object> _props;

        public RegistersContext(IChannel channel, IService service, Dictionary<string,object> props)
        {
            _channel = channel;
            _service = service;
            _props = props;
        }

        public String GetId()
        {
            if (_props.ContainsKey("ID"))
                return (String)_props["ID"];
            return "";
        }

        public String GetProcessId()
        {
            if (_props.ContainsKey("ProcessID"))
                return (String)_props["ProcessID"];
            return "";
        }

        public String GetName()
        {
            if (_props.ContainsKey("Name"))
                return (String)_props["Name"];
            return "";
        }

        public Dictionary<string, object> GetProperties()
        {
            return _props;
        }

        public bool SetProperties(Dictionary<string, string> properties)
        {
            lock (this)
            {
                ErrorReport report;
                // Sends this register's ID with the new properties while holding a lock on the
                // context. Any error report is passed on before the command's flag is returned.
                bool res = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetId(), properties }, "setProperties", out report);

                if (report != null)
                {
                    ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
                }

                return res;
            }
        }

        public String GetDescription()
        {
            if (_props.ContainsKey("Description"))
                return (String)_props["Description"];
            return "";
        }

        public int GetSize()
        {
            if (_props.ContainsKey("Size"))
                return Convert.ToInt32(_props["Size"]);
            return 0;
        }

        public bool IsReadable()
        {
            // Each boolean attribute reads true when the key is present and its value is not equal
            // to the string "False". For example, "True" gives true, "False" gives false and a
            // missing key gives false.
            if (_props.ContainsKey("Readable"))
                return _props["Readable"].Equals("False") ? false : true;
            return false;
        }

        public bool IsReadOnce()
        {
            if (_props.ContainsKey("ReadOnce"))
                return _props["ReadOnce"].Equals("False") ? false : true;
            return false;
        }

        public bool IsWriteable()
        {
            if (_props.ContainsKey("Writeable"))
                return _props["Writeable"].Equals("False") ? false : true;
            return false;
        }

        public bool IsWriteOnce()
        {
            if (_props.ContainsKey("WriteOnce"))
                return _props["WriteOnce"].Equals("False") ? false : true;
            return false;
        }

        public bool HasSideEffects()
        {
            if (_props.ContainsKey("SideEffects"))
                return _props["SideEffects"].Equals("False") ? false : true;
            return false;
        }

        public bool IsVolatile()
        {
            if (_props.ContainsKey("Volatile"))
                return _props["Volatile"].Equals("False") ? false : true;
            return false;
        }

        public bool IsFloat()
        {
            if (_props.ContainsKey("Float"))
                return _props["Float"].Equals("False") ? false : true;
            return false;
        }

        public bool IsBigEndian()
        {
            if (_props.ContainsKey("BigEndian"))
                return _props["BigEndian"].Equals("False") ? false : true;
            return false;
        }

        public bool IsLeftToRight()
        {
            if (_props.ContainsKey("LeftToRight"))
                return _props["LeftToRight"].Equals("False") ? false : true;
            return false;
        }

        public int GetFirstBitNumber()
        {
            if (_props.ContainsKey("FirstBit"))
                return Convert.ToInt32(_props["FirstBit"]);
            return 0;
        }

        public List<int> GetBitNumbers()
        {
            // The JSON reader gives lists as List<object> holding longs, so each bit number is
            // converted.
            if (_props.ContainsKey("Bits"))
                return ((System.Collections.IEnumerable)_props["Bits"]).Cast<object>().Select(b => Convert.ToInt32(b)).ToList();
            return null;
        }

        public List<INamedValue> GetNamedValues()
        {
            throw new NotImplementedException();
        }

        public long GetMemoryAddress()
        {
            // Unlike Size, the address is cast directly, so the stored value must be a boxed long.
            if (_props.ContainsKey("MemoryAddress"))
                return (long)_props["MemoryAddress"];
            return 0;
        }

        public IMemoryContext GetMemoryContext()
        {
            // Cast directly, so the entry must already be an IMemoryContext object rather than raw
            // JSON data.
            if (_props.ContainsKey("MemoryContext"))
                return (IMemoryContext)_props["MemoryContext"];
            return null;
        }

        public List<string> CanSearch()
        {
            // Cast<string> throws while ToList enumerates if any element is not a string.
            if (_props.ContainsKey("CanSearch"))
                return ((System.Collections.IEnumerable)_props["CanSearch"]).Cast<string>().ToList();
            return null;
        }

        public string GetRole()
        {
            if (_props.ContainsKey("Role"))
                return (string)_props["Role"];
            return null;
        }

        public byte[] Get()
        {
            IStatus status;
            // The get reply is a Base64 string holding the raw register bytes. On failure the
            // status is reported and an empty array is returned.
            string data = ((AbstractChannel)_channel).DoCommand<string>(_service, "get", new object[] {GetId()}, out status);
            if (status.IsOk())
                return Convert.FromBase64String(data);
            ATServiceProvider.StatusService.ReportStatus(status);
            return new byte[0];
        }

        /// <summary>
        /// Truncates val to size bytes with BitConverter, which uses the machine's byte order. On a
        /// little-endian machine, val 0x1234 gives [0x34] for size 1 and [0x34, 0x12] for size 2.
        /// Sizes other than 1, 2, 4 and 8, including 3, return null.
        /// </summary>
        public static byte[] ToByteArray(ulong val, int size)
        {
            byte[] r = null;

            switch (size)
            {
                case 1:
                    byte bval = (byte) val;

                    r = new byte[1];
                    r[0] = bval;

                    break;
                case 2:
                    ushort ushortVal = (ushort)val;
                    r = BitConverter.GetBytes(ushortVal);
                    break;
                case 3:
                    // 3 byte values are not supported
                    break;
                case 4:
                    uint uintVal = (uint)val;
                    r = BitConverter.GetBytes(uintVal);
                    break;
                case 8:
                    ulong ulongVal = val;
                    r = BitConverter.GetBytes(ulongVal);
                    break;
            }

            return r;
        }

        public bool Set(ulong val)
        {
            // The width comes from the context's Size property, so a register without one, or with
            // size 3, gets null bytes.
            byte[] bytes = ToByteArray(val, GetSize());

            // Save the value we send, NOW!. Do not wait for reply.
            m_val = val;

            // Unsupported sizes return false without sending anything, even though m_val has
            // already been updated.
            if (bytes == null)
                return false;

            // For registers the server marks big-endian, the BitConverter output is passed through
            // ByteEndianess.LittleEndian before sending.
            if (IsBigEndian())
                bytes = ByteEndianess.LittleEndian(bytes, true);

            ErrorReport report;
            // The value is sent Base64-encoded, together with the register ID, as the set command.
            // An error report goes to the status service and the command's flag is returned.
            bool res = AbstractChannel.SendSyncroneouslyReturnBool(_channel, _service, new object[] { GetId(), Convert.ToBase64String(bytes) }, "set", out report);

            if (report != null)
            {
                ATServiceProvider.StatusService.ReportStatus(report.ToStatusObject(StatusSeverity.Error));
            }

            return res;
        }

        public List<List<string>> Search(Dictionary<string, object> filter)
        {
            throw new NotImplementedException();
        }
    }

    public class RegistersProxy : IRegistersService, IService, IRegistersListener
    {
        private IChannel _channel;

        /// <summary>
        /// Maps each registered IRegistersListener to the event wrapper added to the channel, so
        /// RemoveListener can unregister that same wrapper object.
        /// </summary>
        private Dictionary<IRegistersListener, IEventListener> _listeners = new Dictionary<IRegistersListener, IEventListener>();
        /// <summary>
        /// Register contexts by ID. Only the ContextAdded, ContextRemoved and ContextChanged
        /// handlers change this map.
        /// </summary>
        private Dictionary<string, IRegistersContext> regs = new Dictionary<string, IRegistersContext>();

        public RegistersProxy(IChannel channel)
        {
            _channel = channel;
            // The proxy listens to its own events, and that is how regs gets filled; Cleanup
            // undoes this registration.
            AddListener(this);
        }

        public void Cleanup()
        {
            RemoveListener(this);
        }

        string IService.GetName()
        {
            return "Registers";
        }

        public List<string> GetChildren(string processId)
        {
            List<string> res = new List<string>();
            // Answers from the event-fed map only, with no channel traffic. The order of the
            // result follows the dictionary's enumeration.
            foreach ( KeyValuePair<string, IRegistersContext> pair in regs)
            {
                if (pair.Value.GetProcessId() == processId)
                    res.Add(pair.Key);
            }
            return res;
        }

        public IRegistersContext GetContext(string contextId)
        {
            IRegistersContext res = null;
            // Null for any ID that no contextAdded event has announced yet.
            regs.TryGetValue(contextId, out res);
            return res;
        }

        public byte[] Getm(Location[] locs)
        {

            string v = null;

            AbstractChannel channel = (AbstractChannel) _channel;
            // Each location becomes an [id, offset, size] triple, and all triples are sent as one
            // list argument, so a single getm command reads several registers.
            object[] locs_list = new object[locs.GetLength(0)];

            for (int i = 0; i < locs.GetLength(0); i++)
            {
                locs_list[i] = new  object[] {locs[i].id, locs[i].offs, locs[i].size };
            }

            object res = null;

            IStatus status;
            res = channel.DoCommand<object>(this, "getm", new object[] { locs_list }, out status);
            if (!status.IsOk())
            {
                ATServiceProvider.StatusService.ReportStatus(status);
                return null;
            }
            
            // A null reply is treated like a non-string reply.
            Type type = res == null ? null : res.GetType();
            // Only a string reply is decoded. A non-string, null or empty reply gives null, just
            // as a failed command does.
            if (type != null && type.Name == "String")
                v = res.ToString();

            byte[] bytes = null;

            if (!String.IsNullOrEmpty(v))
                bytes = Convert.FromBase64String(v);

            return bytes;
        }

        public void AddListener(IRegistersListener listener)
        {
            IEventListener evl = new RegistersListener(this, listener);
            _channel.AddEventListener("Registers", evl);
            // Dictionary.Add throws for a listener that is already registered, but only after the
            // new wrapper has been added to the channel.
            _listeners.Add(listener, evl);
        }

        public void RemoveListener(IRegistersListener listener)
        {
            // The indexer throws KeyNotFoundException for a listener that was never added, before
            // the channel is touched.
            IEventListener evl = _listeners[listener];
            _channel.RemoveEventListener("Registers", evl);
            _listeners.Remove(listener);
        }

        private List<IRegistersContext> ToContextList(RegistersProxy proxy, object o)
        {
            // The event argument must be a List<object>. A null list gives an empty result, and
            // elements that are not property dictionaries become contexts with null properties.
            List<object> list = (List<object>) o;
            List<IRegistersContext> ret = new List<IRegistersContext>();

            if (list != null)
            {
                foreach (var el in list)
                {
                    ret.Add(new RegistersContext(_channel, this, el as Dictionary<string, object>));
                }
            }
            return ret;
        }

        public void ContextAdded(List<IRegistersContext> list)
        {
            foreach (IRegistersContext element in list)
            {
                string id = element.GetId();

                // An ID already present keeps its first context; later duplicates are ignored.
                if (!regs.ContainsKey(id))
                    regs.Add(id, element);
            }
        }

        public void ContextRemoved(List<string> contextIds)
        {
            lock (this)
            {
                // IDs that are not in the map are skipped.
                foreach (string id in contextIds)
                    if (regs.ContainsKey(id))
                        regs.Remove(id);
            }

        }

        public void ContextChanged(List<IRegistersContext> list)
        {
            lock (this)
            {
                foreach (var context in list)
                {
                    String id = context.GetId();
                    // Only known registers get the new context. Unknown IDs are written to Trace
                    // and are not added.
                    if (regs.ContainsKey(id))
                        regs[id] = context;
                    else Trace.WriteLine("Received context changed event for unknown register " + id);
                }
            }
        }

        public void RegisterChanged(string contextId)
        {
            if (regs.ContainsKey(contextId))
            {
                
            }
        }

        private class RegistersListener : IEventListener
        {
            private IRegistersListener listener;
            private RegistersProxy proxy;

            public RegistersListener(RegistersProxy proxy, IRegistersListener listener)
            {
                this.listener = listener;
                this.proxy = proxy;
            }
            
            public void Event(string name, byte[] data)
            {
                try
                {
                    // Event data is a JSON sequence, and each handled event uses only its first
                    // argument.
                    object[] args = JSON.ParseSequence(data);

                    if (name.Equals("registerChanged"))
                    {
                        listener.RegisterChanged(args[0] as string);
                    }
                    else if (name.Equals("contextChanged"))
                    {
                        listener.ContextChanged(proxy.ToContextList(proxy, args[0]));
                    }
                    else if (name.Equals("contextAdded"))
                    {
                        listener.ContextAdded(proxy.ToContextList(proxy, args[0]));
                    }
                    else if (name.Equals("contextRemoved"))
                    {
                        // Each ID is converted with ToString, so entries that are not strings are
                        // accepted too.
                        List<object> oList = args[0] as List<object>;
                        List<string> list = new List<string>();

                        foreach (var o in oList)
                            list.Add(o.ToString());

                        listener.ContextRemoved(list);
                    }
                    else
                    {
                        // Unknown event names throw here, and the catch below reports them the
                        // same way as parse errors.
                        throw new IOException("Registers service: unknown event: " + name);
                    }
                }
                catch (Exception e)
                {
                    // Every exception from parsing or dispatch is reported and swallowed here, so
                    // it never reaches the code that delivers channel events.
                    ATServiceProvider.StatusService.ReportStatus(new Status(20100,
                        StatusSeverity.Error,
                        "failed to parse events", e));
                }
            }
        }
    }
}
