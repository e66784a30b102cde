/*
 * Queues packet data for one DGI handle and pushes it out through DgiLib.dgi_send. Send turns a
 * packet list into bytes according to the sink source's endpoint type, and SendByteArray cuts
 * those bytes into chunks of at most 256 bytes and appends them to a shared FIFO list. The head
 * chunk is sent at once when the retry timer is idle. Any chunks that remain, including one that
 * failed, are retried by a 25 ms DispatcherTimer until the list is empty. SetActive switches the
 * base class between Start and Stop, and subclasses supply their id, their running state and
 * whether they support timestamps or standalone use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using DataVisualizerLib.UI;
using System.Windows.Threading;
using DataVisualizerLib.Endpoints;

namespace DataVisualizerLib.Devices.DGI.Subscriptions
{
    abstract class DgiSubscription : Interface
    {
        /// <summary>
        /// Handle given to every dgi_send call this subscription makes; fixed at construction.
        /// </summary>
        protected readonly UInt32 _dgiHndl;
        /// <summary>
        /// Members are cast to int and stored in SubscriptionId; NONE is the value it holds until a
        /// subclass assigns one.
        /// </summary>
        public enum Sub
        {
            NONE        = -99,

            Timestamp   = 0,
            SPI         = 32,
            USART       = 33,
            TWI         = 34,
            GPIO        = 48,
            POWER       = 64,
            POWER_SYNC  = 65,
            DEBUG       = 80,
            PRINT       = 81,
            NOP         = 255
        }
        /// <summary>
        /// GetId returns this as is, so it stays -99 unless a derived class sets it.
        /// </summary>
        protected int SubscriptionId = (int)Sub.NONE;

        /// <summary>
        /// Send and genericDgiSend both check this flag; this class only reads it, so a derived
        /// class must set it before any data leaves.
        /// </summary>
        protected Boolean _isStarted;
        protected Boolean _timestamp;
        protected double _timestampTick;
        protected Boolean _active;

        protected Int32 _bufferSize;

        protected TimeSpan _timestamp_start;
        /// <summary>
        /// GetCount reports this value unchanged; this class never writes it.
        /// </summary>
        protected Int32 _byteCounter;
        /// <summary>
        /// FIFO of byte chunks, each at most 256 bytes; index 0 is the next chunk to send, and it
        /// is removed only after dgi_send returns RET_OK.
        /// </summary>
        protected List<byte[]> _dataToSend;

        protected MainControl _mainControl;
        /// <summary>
        /// Runs only while chunks are waiting: it is started when the list still holds chunks after
        /// an immediate send, and it stops itself once the list is empty.
        /// </summary>
        private readonly DispatcherTimer _sendDataTimer;

        protected DgiSubscription(UInt32 hndl)
        {
            _dgiHndl = hndl;
            _dataToSend = new List<byte[]>();
            _sendDataTimer = new DispatcherTimer();
            _sendDataTimer.Tick += SendBufferedData;
            // 25 ms, so a chunk that keeps failing is retried about 40 times a second.
            _sendDataTimer.Interval = new TimeSpan(0, 0, 0, 0, 25);
        }


        public abstract void SetRunning(Boolean running);

        public virtual void SetApp(MainControl app)
        {
            _mainControl = app;
        }

        public virtual int GetId()
        {
            return SubscriptionId;
        }

        public abstract bool TimestampSupport();

        public abstract bool StandaloneSupport();

        public virtual void StartTime(TimeSpan time)
        {
            _timestamp_start = time;
        }

        /// <summary>
        /// Also sets the base Enabled flag, then calls the base Start or Stop.
        /// </summary>
        public override void SetActive(bool active)
        {
            _active = active;
            Enabled = active;
            if (active) Start();
            else
            {
                // The timer is stopped before Stop so no retries run while inactive; chunks
                // already queued stay in _dataToSend.
                _sendDataTimer.Stop();
                Stop();
            }
        }

        public override bool IsActive()
        {
            return _active;
        }

        public virtual void SetBufferSize(Int32 bufSize)
        {
            _bufferSize = bufSize;
        }

        public virtual void SetTimestamping(Boolean timestamp)
        {
            _timestamp = timestamp;
        }

        public virtual Boolean GetTimestamping()
        {
            return _timestamp;
        }

        public virtual void SetTimestampTick(double tick)
        {
            _timestampTick = tick;
        }

        /// <summary>
        /// Picks the DGI interface from Name, so a subscription whose Name is not one of these
        /// strings never sends anything. Power data goes out on the SPI interface.
        /// </summary>
        private int genericDgiSend(UInt32 hndl, byte[] buffer, ref int length)
        {
            DgiLib.Interfaces interf = DgiLib.Interfaces.NONE;
            switch (Name)
            {
                case "SPI":
                case "Power": interf = DgiLib.Interfaces.SPI; break;
                case "UART":
                case "USART": interf = DgiLib.Interfaces.USART; break;
                case "TWI": interf = DgiLib.Interfaces.TWI; break;
                case "GPIO": interf = DgiLib.Interfaces.GPIO; break;
                default: return (int)DgiLib.ReturnCodes.RET_FAILED;
            }

            // Checked after the name lookup, so both an unknown name and a stopped subscription
            // give RET_FAILED, and the caller keeps the chunk queued.
            if (!_isStarted) return (int)DgiLib.ReturnCodes.RET_FAILED;
            // The DgiLib return code is passed back as is; both callers treat only RET_OK as
            // success.
            return DgiLib.dgi_send(interf, hndl, buffer, ref length);
        }

        private void SendBufferedData(object sender, EventArgs e)
        {
            // Reads index 0 without a count check, which works because the timer only runs while
            // the list holds at least one chunk.
            int size = _dataToSend[0].Length;
            // On any result other than RET_OK the head stays in place and is tried again on the
            // next tick, so chunks always go out in queue order.
            if (genericDgiSend(_dgiHndl, _dataToSend[0], ref size) == (int)DgiLib.ReturnCodes.RET_OK) _dataToSend.RemoveAt(0);
            if (_dataToSend.Count == 0) _sendDataTimer.Stop();
        }

        /// <summary>
        /// Writes one fixed-size entry per packet, with multi-byte integers high byte first, e.g.
        /// an Int16 value 0x1234 becomes 0x12, 0x34. The buffer stays null for any type not handled
        /// below, and Send then sends nothing. Each Convert call throws if Data cannot be converted
        /// to the target type.
        /// </summary>
        public virtual void PacketToByteArray(SinkUI sender, List<Packet> packet, out byte[] buffer)
        {
            Int32 i = 0;
            buffer = null;

            EndpointType type = sender.GetSource().Type;
            switch (type)
            {
                case EndpointType.Int8:
                    buffer = new byte[packet.Count];
                    i = 0;
                    foreach (Packet p in packet)
                        buffer[i++] = (byte)Convert.ToSByte(p.Data);
                    break;

                case EndpointType.UInt8:
                    buffer = new byte[packet.Count];
                    i = 0;
                    foreach (Packet p in packet)
                        buffer[i++] = Convert.ToByte(p.Data);
                    break;

                case EndpointType.Int16:
                    buffer = new byte[packet.Count * 2];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        buffer[i++] = (byte)(Convert.ToInt16(p.Data) >> 8);
                        buffer[i++] = (byte)(Convert.ToInt16(p.Data));
                    }
                    break;

                case EndpointType.UInt16:
                    buffer = new byte[packet.Count * 2];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        buffer[i++] = (byte)(Convert.ToUInt16(p.Data) >> 8);
                        buffer[i++] = (byte)(Convert.ToUInt16(p.Data));
                    }
                    break;

                case EndpointType.Int32:
                    buffer = new byte[packet.Count * 4];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        buffer[i++] = (byte)(Convert.ToInt32(p.Data) >> 24);
                        buffer[i++] = (byte)(Convert.ToInt32(p.Data) >> 16);
                        buffer[i++] = (byte)(Convert.ToInt32(p.Data) >> 8);
                        buffer[i++] = (byte)(Convert.ToInt32(p.Data));
                    }
                    break;

                case EndpointType.UInt32:
                    buffer = new byte[packet.Count * 4];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        buffer[i++] = (byte)(Convert.ToUInt32(p.Data) >> 24);
                        buffer[i++] = (byte)(Convert.ToUInt32(p.Data) >> 16);
                        buffer[i++] = (byte)(Convert.ToUInt32(p.Data) >> 8);
                        buffer[i++] = (byte)(Convert.ToUInt32(p.Data));
                    }
                    break;

                // Float and Double both become 4-byte singles. The bytes are copied in
                // BitConverter's order, which follows the machine's byte order rather than the
                // high-byte-first order used for the integers.
                case EndpointType.Float:
                case EndpointType.Double:
                    buffer = new byte[packet.Count * 4];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        byte[] arr = BitConverter.GetBytes(Convert.ToSingle(p.Data));
                        buffer[i++] = arr[0];
                        buffer[i++] = arr[1];
                        buffer[i++] = arr[2];
                        buffer[i++] = arr[3];
                    }
                    break;

                case EndpointType.Boolean:
                    buffer = new byte[packet.Count];
                    i = 0;
                    foreach (Packet p in packet)
                        buffer[i++] = (byte)(((Boolean)p.Data) ? 1 : 0);
                    break;

                case EndpointType.XY8:
                    buffer = new byte[packet.Count * 2];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        // The explicit cast needs Data to be exactly this tuple type, otherwise it
                        // throws InvalidCastException; the same holds for the other XY cases.
                        Tuple<sbyte, sbyte> xy = (Tuple<sbyte, sbyte>)p.Data;
                        buffer[i++] = (byte)(xy.Item1);
                        buffer[i++] = (byte)(xy.Item2);
                    }
                    break;

                case EndpointType.XYu8:
                    buffer = new byte[packet.Count * 2];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        Tuple<byte, byte> xy = (Tuple<byte, byte>)p.Data;
                        buffer[i++] = (xy.Item1);
                        buffer[i++] = (xy.Item2);
                    }
                    break;

                case EndpointType.XY16:
                    buffer = new byte[packet.Count * 4];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        Tuple<Int16, Int16> xy = (Tuple<Int16, Int16>)p.Data;
                        buffer[i++] = (byte)(xy.Item1 >> 8);
                        buffer[i++] = (byte)(xy.Item1);
                        buffer[i++] = (byte)(xy.Item2 >> 8);
                        buffer[i++] = (byte)(xy.Item2);
                    }
                    break;

                case EndpointType.XYu16:
                    buffer = new byte[packet.Count * 4];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        Tuple<UInt16, UInt16> xy = (Tuple<UInt16, UInt16>)p.Data;
                        buffer[i++] = (byte)(xy.Item1 >> 8);
                        buffer[i++] = (byte)(xy.Item1);
                        buffer[i++] = (byte)(xy.Item2 >> 8);
                        buffer[i++] = (byte)(xy.Item2);
                    }
                    break;

                case EndpointType.XY32:
                    buffer = new byte[packet.Count * 8];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        Tuple<Int32, Int32> xy = (Tuple<Int32, Int32>)p.Data;
                        buffer[i++] = (byte)(xy.Item1 >> 24);
                        buffer[i++] = (byte)(xy.Item1 >> 16);
                        buffer[i++] = (byte)(xy.Item1 >> 8);
                        buffer[i++] = (byte)(xy.Item1);
                        buffer[i++] = (byte)(xy.Item2 >> 24);
                        buffer[i++] = (byte)(xy.Item2 >> 16);
                        buffer[i++] = (byte)(xy.Item2 >> 8);
                        buffer[i++] = (byte)(xy.Item2);
                    }
                    break;

                case EndpointType.XYu32:
                    buffer = new byte[packet.Count * 8];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        Tuple<UInt32, UInt32> xy = (Tuple<UInt32, UInt32>)p.Data;
                        buffer[i++] = (byte)(xy.Item1 >> 24);
                        buffer[i++] = (byte)(xy.Item1 >> 16);
                        buffer[i++] = (byte)(xy.Item1 >> 8);
                        buffer[i++] = (byte)(xy.Item1);
                        buffer[i++] = (byte)(xy.Item2 >> 24);
                        buffer[i++] = (byte)(xy.Item2 >> 16);
                        buffer[i++] = (byte)(xy.Item2 >> 8);
                        buffer[i++] = (byte)(xy.Item2);
                    }
                    break;

                case EndpointType.XYDouble:
                    buffer = new byte[packet.Count * 8];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        Tuple<double, double> xy = (Tuple<double, double>)p.Data;
                        // Each coordinate is cast to int, dropping the fraction, and then written
                        // as 4 bytes high byte first, e.g. 3.7 becomes 3, giving 00 00 00 03.
                        buffer[i++] = (byte)((int)xy.Item1 >> 24);
                        buffer[i++] = (byte)((int)xy.Item1 >> 16);
                        buffer[i++] = (byte)((int)xy.Item1 >> 8);
                        buffer[i++] = (byte)((int)xy.Item1);
                        buffer[i++] = (byte)((int)xy.Item2 >> 24);
                        buffer[i++] = (byte)((int)xy.Item2 >> 16);
                        buffer[i++] = (byte)((int)xy.Item2 >> 8);
                        buffer[i++] = (byte)((int)xy.Item2);
                    }
                    break;

                case EndpointType.String:
                    // Allocates one byte per character across all strings, and i moves forward by
                    // the byte count the encoder actually wrote.
                    Int32 sum = packet.Sum(pack => ((String)pack.Data).Length);
                    buffer = new byte[sum];
                    i = 0;
                    foreach (Packet p in packet)
                    {
                        // A new encoder is made for each packet, so no encoder state carries from
                        // one string into the next.
                        Encoder enc = Encoding.GetEncoding(0).GetEncoder();
                        char[] elements = ((String)p.Data).ToCharArray();
                        i += enc.GetBytes(elements, 0, elements.Length, buffer, i, false);
                    }
                    break;

                // These types leave buffer null, so Send does not queue anything for them.
                case EndpointType.Integer:
                case EndpointType.Numeric:
                case EndpointType.XYInteger:
                case EndpointType.XYFloat:
                case EndpointType.XYNumeric:
                case EndpointType.Grid:
                case EndpointType.Grid8:
                case EndpointType.Gridu8:
                case EndpointType.Grid16:
                case EndpointType.Gridu16:
                case EndpointType.Grid32:
                case EndpointType.Gridu32:
                case EndpointType.GridFloat:
                case EndpointType.GridDouble:
                case EndpointType.StringNumeric:
                    break;
            }
        }

        /// <summary>
        /// Splits the buffer into 256-byte chunks plus a remainder, e.g. 600 bytes gives count 2,
        /// then chunks of 256, 256 and 88. An exact multiple such as 512 ends with a rest chunk of
        /// length 0, which is queued too. A null buffer queues nothing.
        /// </summary>
        public virtual void SendByteArray(ref byte[] buffer)
        {
            List<byte[]> splitted = new List<byte[]>();
            if (buffer != null)
            {
                // A buffer of 256 bytes or fewer is queued as the same array, without copying.
                if (buffer.Length > 256)
                {
                    Int32 count = (Int32)Math.Floor((Double)buffer.Length / 256);
                    for (Int32 j = 0; j < count; j++)
                    {
                        byte[] temp = new byte[256];
                        for (Int32 k = 0; k < 256; k++)
                        {
                            temp[k] = buffer[j * 256 + k];
                        }
                        splitted.Add(temp);
                    }

                    byte[] rest = new byte[buffer.Length - 256 * count];
                    for (Int32 k = 0; k < rest.Length; k++)
                    {
                        rest[k] = buffer[count * 256 + k];
                    }
                    splitted.Add(rest);

                }
                else splitted.Add(buffer);
            }

            if (splitted.Count != 0)
            {
                // Appending the chunks and the first send attempt happen together under a lock on
                // the list itself.
                lock (_dataToSend)
                {
                    foreach (byte[] arr in splitted)
                        _dataToSend.Add(arr);

                    // If the timer is running, its later ticks will reach the new chunks in order,
                    // so no immediate send is made here.
                    if (!_sendDataTimer.IsEnabled)
                    {
                        int size = _dataToSend[0].Length;
                        if (genericDgiSend(_dgiHndl, _dataToSend[0], ref size) == (int)DgiLib.ReturnCodes.RET_OK) _dataToSend.RemoveAt(0);
                        // E.g. three chunks are queued and the first sends: two remain and the
                        // timer starts. If the first send fails, all three remain and the timer
                        // retries them.
                        if (_dataToSend.Count != 0) _sendDataTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless the subscription is started and the sender has a source; the
        /// conversion may be overridden, and its output goes through the chunked queue.
        /// </summary>
        public virtual void Send(SinkUI sender, List<Packet> packet)
        {
            if (_isStarted && sender.GetSource()!=null)
            {
                byte[] arr;
                PacketToByteArray(sender, packet, out arr);
                if (arr != null) SendByteArray(ref arr);
            }
        }

        /// <summary>
        /// Returns _byteCounter without changing it.
        /// </summary>
        public override int GetCount()
        {
            return _byteCounter;
        }
    }
}
