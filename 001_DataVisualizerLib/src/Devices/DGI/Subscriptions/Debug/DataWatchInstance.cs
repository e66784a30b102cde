/*
 * Bridges a watched target memory address to the data endpoints. Values written into the sink are
 * queued by AddData under a lock, and a 50 ms dispatcher timer packs the newest queued value into
 * a 10-byte big-endian write message for the registered senders. Values read from the target go
 * the other way: AddValue turns raw 32-bit words into typed packets, and Broadcast flushes them to
 * the source. SetEndpointType keeps both endpoints on one type, so a write and a read of the same
 * address are read the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;

namespace DataVisualizerLib.Devices.DGI.Subscriptions.Debug
{
    /// <summary>
    /// Owns one SourceUI and one SinkUI, both named after the current address.
    /// </summary>
    public class DataWatchInstance
    {
        /// <summary>
        /// Receives the encoded message and how many bytes of it to send; send_tick always passes
        /// 10.
        /// </summary>
        public delegate void SendData(byte[] buffer, uint length);

        /// <summary>
        /// Multicast delegate, so every sender added by RegisterSender receives each message.
        /// </summary>
        private DataWatchInstance.SendData _send;
        private bool _isRunning;
        /// <summary>
        /// Runs on the dispatcher thread, so send_tick never overlaps another tick.
        /// </summary>
        private DispatcherTimer _sendTimer;

        /// <summary>
        /// Written big-endian into bytes 1 to 4 of each outgoing message.
        /// </summary>
        private uint address;
        private uint length;
        private uint id;
        /// <summary>
        /// Incoming samples collected by AddValue; they stay here until Broadcast is called.
        /// </summary>
        private List<Packet> _buffer;

        private SourceUI _dataSource;
        private SinkUI _dataSink;

        /// <summary>
        /// The setter relabels both endpoints as "0x" plus eight uppercase hex digits, e.g.
        /// 0x2000ABCD becomes "0x2000ABCD". It uses _dataSource and _dataSink, so both must exist
        /// before the first assignment.
        /// </summary>
        public uint Address { get { return address; } set { address = value; _dataSource.SourceName = "0x" + Address.ToString("X8"); _dataSource.SourceTag = "0x" + Address.ToString("X8"); _dataSink.SinkName = "0x" + Address.ToString("X8"); _dataSink.SinkTag = "0x" + Address.ToString("X8"); } }
        public uint Length { get { return length; } set { length = value; } }
        public uint Id { get { return id; } set { id = value; } }

        /// <summary>
        /// Shared between AddData and send_tick, which both lock on this list.
        /// </summary>
        private List<Packet> _sendPacket;

        public DataWatchInstance()
        {
            _dataSource = new SourceUI();
            _dataSink = new SinkUI();
            // Packets delivered to the sink reach AddData and are queued for the next timer tick.
            _dataSink.RegisterReader(AddData);

            _buffer = new List<Packet>();

            _isRunning = false;
            _sendTimer = new DispatcherTimer();
            _sendTimer.Tick += new EventHandler(send_tick);
            _sendTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            // The timer starts here and runs whether or not Run has been called.
            _sendTimer.Start();

            _sendPacket = new List<Packet>();

            // Assigned last because the setter writes the names of the endpoints created above.
            Address = 0x20000000;
        }

        /// <summary>
        /// Only the last packet queued since the previous tick is sent, so earlier values in the
        /// same 50 ms window are dropped. The queue is cleared after every tick, whether or not a
        /// message went out.
        /// </summary>
        private void send_tick(object sender, EventArgs e)
        {
            lock (_sendPacket)
            {
                if (_sendPacket.Count > 0)
                {
                    // Layout: byte 0 is a fixed 16, bytes 1 to 4 the address, bytes 5 to 8 the
                    // value, and byte 9 a size code (0 for 8-bit, 1 for 16-bit, 2 for 32-bit and
                    // float).
                    byte[] buffer = new byte[10];
                    buffer[0] = 16;
                    // Holds the same list as _sendPacket, not a copy.
                    List<Packet> packet = _sendPacket;
                    try
                    {
                        bool send = false;

                        // The encoding follows the sink's type; any type not listed here leaves
                        // send false, so nothing is sent.
                        switch (_dataSink.Type)
                        {
                            case EndpointType.UInt32:
                                // Most significant byte first, e.g. 0x20000010 gives 20 00 00 10.
                                buffer[1] = (byte)(address >> 24);
                                buffer[2] = (byte)(address >> 16);
                                buffer[3] = (byte)(address >> 8);
                                buffer[4] = (byte)(address);
                                // The value is also sent most significant byte first, e.g.
                                // 0x12345678 gives 12 34 56 78.
                                buffer[5] = (byte)(Convert.ToUInt32(packet.Last().Data) >> 24);
                                buffer[6] = (byte)(Convert.ToUInt32(packet.Last().Data) >> 16);
                                buffer[7] = (byte)(Convert.ToUInt32(packet.Last().Data) >> 8);
                                buffer[8] = (byte)(Convert.ToUInt32(packet.Last().Data));
                                buffer[9] = 2;
                                send = true;
                                break;

                            case EndpointType.Int32:
                                buffer[1] = (byte)(address >> 24);
                                buffer[2] = (byte)(address >> 16);
                                buffer[3] = (byte)(address >> 8);
                                buffer[4] = (byte)(address);
                                // Right shifts of a negative int keep the sign bits, so -2 gives
                                // FF FF FF FE.
                                buffer[5] = (byte)(Convert.ToInt32(packet.Last().Data) >> 24);
                                buffer[6] = (byte)(Convert.ToInt32(packet.Last().Data) >> 16);
                                buffer[7] = (byte)(Convert.ToInt32(packet.Last().Data) >> 8);
                                buffer[8] = (byte)(Convert.ToInt32(packet.Last().Data));
                                buffer[9] = 2;
                                send = true;
                                break;

                            case EndpointType.UInt16:
                                buffer[1] = (byte)(address >> 24);
                                buffer[2] = (byte)(address >> 16);
                                buffer[3] = (byte)(address >> 8);
                                buffer[4] = (byte)(address);
                                // 16-bit values leave the two upper value bytes zero and use size
                                // code 1.
                                buffer[5] = 0;
                                buffer[6] = 0;
                                buffer[7] = (byte)(Convert.ToUInt16(packet.Last().Data) >> 8);
                                buffer[8] = (byte)(Convert.ToUInt16(packet.Last().Data));
                                buffer[9] = 1;
                                send = true;
                                break;

                            case EndpointType.Int16:
                                buffer[1] = (byte)(address >> 24);
                                buffer[2] = (byte)(address >> 16);
                                buffer[3] = (byte)(address >> 8);
                                buffer[4] = (byte)(address);
                                buffer[5] = 0;
                                buffer[6] = 0;
                                // The short is promoted to int before shifting, so -2 (0xFFFE)
                                // still yields FF FE in bytes 7 and 8.
                                buffer[7] = (byte)(Convert.ToInt16(packet.Last().Data) >> 8);
                                buffer[8] = (byte)(Convert.ToInt16(packet.Last().Data));
                                buffer[9] = 1;
                                send = true;
                                break;

                            case EndpointType.UInt8:
                                buffer[1] = (byte)(address >> 24);
                                buffer[2] = (byte)(address >> 16);
                                buffer[3] = (byte)(address >> 8);
                                buffer[4] = (byte)(address);
                                buffer[5] = 0;
                                buffer[6] = 0;
                                buffer[7] = 0;
                                // Convert.ToByte throws OverflowException for values outside 0 to
                                // 255, and the catch below swallows it, so nothing is sent for
                                // them.
                                buffer[8] = Convert.ToByte(packet.Last().Data);
                                buffer[9] = 0;
                                send = true;
                                break;

                            case EndpointType.Int8:
                                buffer[1] = (byte)(address >> 24);
                                buffer[2] = (byte)(address >> 16);
                                buffer[3] = (byte)(address >> 8);
                                buffer[4] = (byte)(address);
                                buffer[5] = 0;
                                buffer[6] = 0;
                                buffer[7] = 0;
                                // Casting the sbyte to byte keeps its two's-complement bits, so -1
                                // is sent as 0xFF.
                                buffer[8] = (byte)Convert.ToSByte(packet.Last().Data);
                                buffer[9] = 0;
                                send = true;
                                break;

                            case EndpointType.Float:
                                buffer[1] = (byte)(address >> 24);
                                buffer[2] = (byte)(address >> 16);
                                buffer[3] = (byte)(address >> 8);
                                buffer[4] = (byte)(address);
                                // BitConverter returns bytes in machine order, so reading them
                                // back from index 3 to 0 gives big-endian on a little-endian host,
                                // e.g. 1.0f gives 3F 80 00 00.
                                byte[] data = BitConverter.GetBytes(Convert.ToSingle(packet.Last().Data));
                                buffer[5] = data[3];
                                buffer[6] = data[2];
                                buffer[7] = data[1];
                                buffer[8] = data[0];
                                buffer[9] = 2;
                                send = true;
                                break;
                        }

                        // Sends only when a type matched and a sender is registered. Conversion
                        // errors are caught and discarded, so a bad value produces no message and
                        // the queue is still cleared.
                        if (send && (_send != null))
                            _send(buffer, 0xA);
                    }
                    catch (InvalidCastException)
                    {
                    }
                    catch (OverflowException)
                    {
                    }
                    catch (FormatException)
                    {
                    }
                }

                // Runs even when the queue was empty or the send failed, so stale values never
                // carry over to the next tick.
                _sendPacket.Clear();
            }
        }

        /// <summary>
        /// Combines with any earlier senders instead of replacing them.
        /// </summary>
        public void RegisterSender(DataWatchInstance.SendData send)
        {
            _send += send;
        }

        /// <summary>
        /// Has the ReaderDelegate signature; it can run on a different thread from the timer, hence
        /// the lock.
        /// </summary>
        public void AddData(SinkUI sender, List<Packet> packet)
        {
            lock (_sendPacket)
            {
                _sendPacket.AddRange(packet);
            }
        }

        public bool IsRunning()
        {
            return _isRunning;
        }

        /// <summary>
        /// Run and Stop only set the flag that IsRunning reports; they do not start or stop the
        /// timer.
        /// </summary>
        public void Run()
        {
            _isRunning = true;
        }

        public void Stop()
        {
            _isRunning = false;
        }

        public SinkUI GetSink()
        {
            return _dataSink;
        }

        public SourceUI GetSource()
        {
            return _dataSource;
        }

        /// <summary>
        /// Reinterprets a raw 32-bit word as the source's type. Narrowing casts keep only the low
        /// bits: 0x0001FFFF becomes 65535 as UInt16 and -1 as Int16. For types not listed, v stays
        /// null and a packet with null data is still buffered.
        /// </summary>
        public void AddValue(TimeSpan timestamp, uint value)
        {
            if (_dataSource == null)
                return;

            // Cast buffer to Type
            object v = null;
            switch (_dataSource.Type)
            {
                case EndpointType.UInt32:
                    v = value;
                    break;
                case EndpointType.Int32:
                    v = (Int32)value;
                    break;
                case EndpointType.UInt16:
                    v = (UInt16)value;
                    break;
                case EndpointType.Int16:
                    v = (Int16)value;
                    break;
                case EndpointType.UInt8:
                    v = (byte)value;
                    break;
                case EndpointType.Int8:
                    v = (sbyte)value;
                    break;
                case EndpointType.Float:
                    // The bytes are laid out least significant first, so BitConverter.ToSingle
                    // reads the word's IEEE bits on a little-endian host, e.g. 0x3F800000 gives
                    // 1.0.
                    byte[] buffer = new byte[4];
                    buffer[3] = (byte)(value >> 24);
                    buffer[2] = (byte)(value >> 16);
                    buffer[1] = (byte)(value >> 8);
                    buffer[0] = (byte)(value);
                    v = BitConverter.ToSingle(buffer, 0);
                    break;
            }

            _buffer.Add(new Packet(timestamp, v));
        }

        /// <summary>
        /// Flushes the samples collected by AddValue; until it is called they keep accumulating.
        /// </summary>
        public void Broadcast()
        {
            if (_dataSource == null)
                return;

            if (_buffer.Count > 0)
                _dataSource.Broadcast(_buffer);
            // Cleared whether or not anything was broadcast.
            _buffer.Clear();
        }



        /// <summary>
        /// Both endpoints get the same type, so the sink side (send_tick) and the source side
        /// (AddValue) encode and decode the same way.
        /// </summary>
        public void SetEndpointType(EndpointType type)
        {
            if (_dataSource != null)
                _dataSource.Type = type;

            if (_dataSink != null)
                _dataSink.Type = type;
        }

        /// <summary>
        /// The source's type wins, and UInt32 is returned only when both endpoints are null.
        /// </summary>
        public EndpointType GetEndpointType()
        {
            if (_dataSource != null)
                return _dataSource.Type;

            if (_dataSink != null)
                return _dataSink.Type;

            return EndpointType.UInt32;
        }
    }
}
