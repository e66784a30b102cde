/*
 * Bridges a raw byte stream, identified by an id and a name, to the endpoint graph of the
 * visualizer. The constructor maps the stream's Type to a sample width in bytes, an EndpointType
 * and a decoder. It then builds a SourceUI for Direction.Out or a SinkUI for Direction.In. For an
 * Out stream, bytes passed to the Receive delegate are decoded into timestamped Packets and
 * broadcast through the SourceUI. For an In stream, the SinkUI hands Packets to Send, which queues
 * them in _dataBuffer; a caller then checks DataCount and calls FetchDataFromBuffer to turn queued
 * packets back into bytes, with all three methods locking _dataBuffer itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.UI;
using DataVisualizerLib.Endpoints;

namespace DataVisualizerLib.Views.ADP
{
    /// <summary>
    ///     Interaction logic for Stream.xaml
    /// </summary>
    public partial class Stream
    {
        /// <summary>
        /// Direction decides which endpoint the constructor builds: Out makes a SourceUI that the
        /// Receive decoders broadcast through, and In makes a SinkUI that feeds _dataBuffer.
        /// </summary>
        public enum Direction
        {
            In = 0,
            Out = 1,
        };
        public enum State
        {
            On = 0,
            Off = 1,
        };
        /// <summary>
        /// Mode is read only by Send: Value keeps just the newest packet, and Stream (or any other
        /// value) queues every packet.
        /// </summary>
        public enum Mode
        {
            Stream = 0,
            Value = 1
        };

        /// <summary>
        /// Bytes per sample for the chosen Type; for Grid it is the byte size of one whole frame.
        /// It starts at 1 and stays 1 for a Type the constructor's switch does not list.
        /// </summary>
        private readonly int _sampleSize = 1;
        /// <summary>
        /// Queue of packets received from the sink, oldest first. It is created only for
        /// Direction.In and also serves as the lock object, so Send, DataCount and
        /// FetchDataFromBuffer all need an In stream.
        /// </summary>
        private readonly List<Packet> _dataBuffer;
        private readonly Direction _dir;
        private readonly ushort _id;
        private readonly Mode _mode;
        private readonly string _name;
        /// <summary>
        /// Set only for Direction.In; for an Out stream it stays null.
        /// </summary>
        private readonly SinkUI _sinkUI;
        /// <summary>
        /// Set only for Direction.Out; every Receive_ decoder broadcasts through it, so the
        /// decoders need an Out stream.
        /// </summary>
        private readonly SourceUI _sourceUI;
        private readonly State _state;
        private readonly Type _type;
        /// <summary>
        /// Entry point for raw incoming bytes, bound by the constructor to the decoder that matches
        /// the Type; it stays null for a Type the switch does not list.
        /// </summary>
        public ReceiveDelegate Receive;
        /// <summary>
        /// Grid frame size in elements, taken from parameters[1] and parameters[2]; it is zero for
        /// every non-Grid type.
        /// </summary>
        private readonly int _gridWidth;
        private readonly int _gridDepth;

        /// <summary>
        /// The numeric values matter: for Grid, parameters[0] is cast straight to this enum to pick
        /// the element type, so a byte of 4 selects Uint16.
        /// </summary>
        public enum Type
        {
            Event = 0,
            String = 1,
            Uint8 = 2,
            Int8 = 3,
            Uint16 = 4,
            Int16 = 5,
            Uint32 = 6,
            Int32 = 7,
            XY8 = 8,
            XY16 = 9,
            XY32 = 10,
            Bool = 11,
            Float = 12,
            Double = 13,

            Grid = 20,
        };
        /// <summary>
        /// Signature shared by the decoders: the buffer holds raw bytes for zero or more whole
        /// samples, and every packet built from one call gets the same time.
        /// </summary>
        public delegate void ReceiveDelegate(List<byte> buffer, TimeSpan time);

        /// <summary>
        /// parameters is read only when type is Grid.
        /// </summary>
        public Stream(ushort id, string name, Type type, Direction dir, State state, Mode mode, byte[] parameters)
        {
            InitializeComponent();
            _id = id;
            _name = name;
            _dir = dir;
            _state = state;
            _type = type;
            _mode = mode;

            StreamName.Content = _name;

            // Integer is the fallback that remains when the switch has no case for the Type.
            var destType = EndpointType.Integer;
            // Each case sets three things together: the sample width in bytes, the endpoint type
            // offered to other endpoints, and the decoder. DataCount and FetchDataFromBuffer use
            // the same widths.
            switch (_type)
            {
                case Type.Uint8:
                    _sampleSize = 1;
                    destType = EndpointType.UInt8;
                    Receive = Receive_UInt8;
                    break;
                case Type.Int8:
                    _sampleSize = 1;
                    destType = EndpointType.Int8;
                    Receive = Receive_Int8;
                    break;
                case Type.Uint16:
                    _sampleSize = 2;
                    destType = EndpointType.UInt16;
                    Receive = Receive_UInt16;
                    break;
                case Type.Int16:
                    _sampleSize = 2;
                    destType = EndpointType.Int16;
                    Receive = Receive_Int16;
                    break;
                case Type.Uint32:
                    _sampleSize = 4;
                    destType = EndpointType.UInt32;
                    Receive = Receive_UInt32;
                    break;
                case Type.Int32:
                    _sampleSize = 4;
                    destType = EndpointType.Int32;
                    Receive = Receive_Int32;
                    break;
                case Type.XY8:
                    _sampleSize = 2;
                    destType = EndpointType.XY8;
                    Receive = Receive_XY8;
                    break;
                case Type.XY16:
                    _sampleSize = 4;
                    destType = EndpointType.XY16;
                    Receive = Receive_XY16;
                    break;
                case Type.XY32:
                    _sampleSize = 8;
                    destType = EndpointType.XY32;
                    Receive = Receive_XY32;
                    break;
                case Type.String:
                    _sampleSize = 1;
                    destType = EndpointType.String;
                    Receive = Receive_String;
                    break;
                case Type.Bool:
                    _sampleSize = 1;
                    destType = EndpointType.Boolean;
                    Receive = Receive_Bool;
                    break;
                case Type.Float:
                    _sampleSize = 4;
                    destType = EndpointType.Float;
                    Receive = Receive_Float;
                    break;
                case Type.Double:
                    _sampleSize = 8;
                    destType = EndpointType.Double;
                    Receive = Receive_Double;
                    break;
                // Events carry one byte each and are offered as UInt8 values.
                case Type.Event:
                    _sampleSize = 1;
                    destType = EndpointType.UInt8;
                    Receive = Receive_Event;
                    break;
                // For Grid, parameters must hold at least three bytes: element type, width and
                // depth. The frame size is width × depth × element bytes; for example, element
                // Uint16 with width 4 and depth 3 gives 4 × 3 × 2 = 24 bytes.
                case Type.Grid:
                    _gridWidth = parameters[1];
                    _gridDepth = parameters[2];
                    var gridType = (Type)parameters[0];
                    // An element type outside the eight listed cases leaves destType at Integer
                    // and _sampleSize at 1. Receive_Grid then matches no case and broadcasts an
                    // empty list.
                    switch (gridType)
                    {
                        case Type.Uint8:
                            destType = EndpointType.Gridu8;
                            _sampleSize = (parameters[1] * parameters[2]);
                            break;
                        case Type.Int8:
                            destType = EndpointType.Grid8;
                            _sampleSize = (parameters[1] * parameters[2]);
                            break;
                        case Type.Uint16:
                            destType = EndpointType.Gridu16;
                            _sampleSize = (parameters[1] * parameters[2] * 2);
                            break;
                        case Type.Int16:
                            destType = EndpointType.Grid16;
                            _sampleSize = (parameters[1] * parameters[2] * 2);
                            break;
                        case Type.Uint32:
                            destType = EndpointType.Gridu32;
                            _sampleSize = (parameters[1] * parameters[2] * 4);
                            break;
                        case Type.Int32:
                            destType = EndpointType.Grid32;
                            _sampleSize = (parameters[1] * parameters[2] * 4);
                            break;
                        case Type.Float:
                            destType = EndpointType.GridFloat;
                            _sampleSize = (parameters[1] * parameters[2] * 4);
                            break;
                        case Type.Double:
                            destType = EndpointType.GridDouble;
                            _sampleSize = (parameters[1] * parameters[2] * 8);
                            break;
                    }
                    Receive = Receive_Grid;
                    break;
            }

            // An Out stream exposes the decoded data as a source under the stream name; an In
            // stream exposes a sink.
            if (_dir == Direction.Out)
            {
                _sourceUI = new SourceUI { SourceName = _name, Type = destType }; ;
                Panel.Children.Add(_sourceUI);
            }
            else
            {
                // Every scalar numeric type is offered as the generic Numeric kind, so any numeric
                // source can be coupled. FetchDataFromBuffer chooses its conversion path by this
                // Numeric type.
                if (destType == EndpointType.UInt8 || destType == EndpointType.Int8 || destType == EndpointType.UInt16 ||
                    destType == EndpointType.Int16 || destType == EndpointType.UInt32 || destType == EndpointType.Int32 ||
                    destType == EndpointType.Float || destType == EndpointType.Double)
                {
                    destType = EndpointType.Numeric;
                }

                _sinkUI = new SinkUI {SinkName = "ADP Stream - " + _name, Type = destType};
                // Send becomes the reader callback, so packets reaching the sink land in
                // _dataBuffer.
                _sinkUI.RegisterReader(Send);
                Panel.Children.Add(_sinkUI);

                _dataBuffer = new List<Packet>();
            }
        }

        /// <summary>
        /// Detaches whichever endpoint the direction created; the null checks skip the one that was
        /// never built.
        /// </summary>
        public void CleanUp()
        {
            if (_sinkUI != null)
            {
                _sinkUI.DisconnectSource();
            }

            if (_sourceUI != null)
            {
                _sourceUI.DecoupleAllSinks();
            }
        }

        public string GetName()
        {
            return _name;
        }

        /// <summary>
        /// Null for an In stream.
        /// </summary>
        public SourceUI GetSourceUI()
        {
            return _sourceUI;
        }

        /// <summary>
        /// Null for an Out stream.
        /// </summary>
        public SinkUI GetSinkUI()
        {
            return _sinkUI;
        }

        /// <summary>
        /// Couples an external source to this stream's sink. It returns false for an Out stream,
        /// whose sink is null, or for a null source.
        /// </summary>
        public bool ConnectSource(SourceUI source, Dictionary<string,uint> parameters = null)
        {
            var sink = GetSinkUI();
            if (source != null && sink != null)
            {
                Endpoints.Coupler.Couple(source, sink);
                return true;
            }
            return false;
        }

        public Direction GetDirection()
        {
            return _dir;
        }

        public Type GetDataType()
        {
            return _type;
        }

        /// <summary>
        /// For Grid this is the byte size of a whole frame, not of one element.
        /// </summary>
        public int GetSampleSize()
        {
            return _sampleSize;
        }

        public ushort GetId()
        {
            return _id;
        }

        /// <summary>
        /// Widens one boxed sample to double. A uint goes through int so that the later
        /// (int)value shifts keep the same 32-bit pattern.
        /// </summary>
        private static double ReadNumeric(object data)
        {
            if (data is byte) return (byte)data;
            if (data is sbyte) return (sbyte)data;
            if (data is ushort) return (ushort)data;
            if (data is short) return (short)data;
            if (data is uint) return (int)(uint)data;
            if (data is int) return (int)data;
            if (data is float) return (float)data;
            if (data is double) return (double)data;
            // Any other boxed type, such as bool, string or a tuple, maps to 0.
            return 0;
        }

        /// <summary>
        /// Splits the bytes into strings at each zero byte, turning each byte into the char with
        /// the same code. For example, 'a','b',0,'c' gives "ab" and "c". A trailing run without a
        /// terminator is still emitted, and two adjacent zeros yield an empty string.
        /// </summary>
        private void Receive_String(List<byte> buffer, TimeSpan time)
        {
            var value = new List<Packet>();
            var partial = "";
            foreach (var current in buffer)
            {
                if (current == 0)
                {
                    value.Add(new Packet(time, partial));
                    partial = "";
                }
                else
                {
                    partial = partial.Insert(partial.Length, string.Format("{0}", (char)current));
                }
            }
            if (partial.Length > 0)
            {
                value.Add(new Packet(time, partial));
            }
            _sourceUI.Broadcast(value);
        }
        /// <summary>
        /// One packet per byte; any nonzero byte is true.
        /// </summary>
        private void Receive_Bool(List<byte> buffer, TimeSpan time)
        {
            var value = new List<Packet>();
            foreach (var current in buffer)
            {
                value.Add(new Packet(time, current != 0));
            }
            _sourceUI.Broadcast(value);
        }

        /// <summary>
        /// Event bytes pass through unchanged, one packet each, as with UInt8.
        /// </summary>
        private void Receive_Event(List<byte> buffer, TimeSpan time)
        {
            var value = new List<Packet>();
            foreach (var current in buffer)
            {
                value.Add(new Packet(time, current));
            }
            _sourceUI.Broadcast(value);
        }

        private void Receive_UInt8(List<byte> buffer, TimeSpan time)
        {
            var value = new List<Packet>();
            foreach (var current in buffer)
            {
                value.Add(new Packet(time, current));
            }
            _sourceUI.Broadcast(value);
        }

        /// <summary>
        /// The cast reads the byte as signed, so 0xFF becomes -1.
        /// </summary>
        private void Receive_Int8(List<byte> buffer, TimeSpan time)
        {
            var value = new List<Packet>();
            foreach (var current in buffer)
            {
                value.Add(new Packet(time, (sbyte)current));
            }
            _sourceUI.Broadcast(value);
        }

        /// <summary>
        /// If the byte count is not a multiple of the sample width, the whole buffer is dropped
        /// without a broadcast; the other fixed-width decoders follow the same rule.
        /// </summary>
        private void Receive_UInt16(List<byte> buffer, TimeSpan time)
        {
            if (buffer.Count%2 != 0u) 
            {
                return; //error since the data flow should be in pairs
            }
            var value = new List<Packet>();
            for (var index = 0; index < buffer.Count; index += 2)
            {
                // Little-endian: the low byte comes first, so 0x34, 0x12 becomes 0x1234.
                value.Add(new Packet(time, (ushort)(buffer[index] + (buffer[index+1] << 8))));
            }
            _sourceUI.Broadcast(value);
        }

        private void Receive_Int16(List<byte> buffer, TimeSpan time)
        {
            if (buffer.Count%2 != 0u) 
            {
                return; //error since the data flow should be in pairs
            }
            var value = new List<Packet>();
            for (var index = 0; index < buffer.Count; index += 2)
            {
                // The sum is an int of at most 65535, and the short cast keeps its low 16 bits, so
                // 0xFF, 0xFF gives -1.
                value.Add(new Packet(time, (short)(buffer[index] + (buffer[index + 1] << 8))));
            }
            _sourceUI.Broadcast(value);
        }

        private void Receive_UInt32(List<byte> buffer, TimeSpan time)
        {
            if (buffer.Count%4 != 0u) 
            {
                return; //error since the data flow should be in chunks
            }
            var value = new List<Packet>();
            for (var index = 0; index < buffer.Count; index += 4)
            {
                // The shifts run in int, so a top byte of 0x80 or more gives a negative sum. In
                // the default unchecked context the uint cast keeps the same 32 bits, so 00 00 00
                // 80 yields 2147483648.
                value.Add(new Packet(time, (uint)(buffer[index] + (buffer[index + 1] << 8) + (buffer[index + 2] << 16) + (buffer[index + 3] << 24))));
            }
            _sourceUI.Broadcast(value);
        }

        private void Receive_Int32(List<byte> buffer, TimeSpan time)
        {
            if (buffer.Count % 4 != 0)
            {
                return; //error since the data flow should be in chunks
            }
            var value = new List<Packet>();
            for (var index = 0; index < buffer.Count; index += 4)
            {
                // Same little-endian assembly as the unsigned case; four 0xFF bytes give -1.
                value.Add(new Packet(time, (int)(buffer[index] + (buffer[index + 1] << 8) + (buffer[index + 2] << 16) + (buffer[index + 3] << 24))));
            }
            _sourceUI.Broadcast(value);
        }

        private void Receive_XY8(List<byte> buffer, TimeSpan time)
        {
            if (buffer.Count % 2 != 0)
            {
                return; //error since the data flow should be in pairs
            }
            var value = new List<Packet>();
            for (var index = 0; index < buffer.Count; index += 2)
            {
                // Each pair is X then Y, both kept as unsigned bytes.
                value.Add(new Packet(time,new Tuple<byte,byte>(buffer[index],buffer[index+1])));
            }
            _sourceUI.Broadcast(value);
        }

        private void Receive_XY16(List<byte> buffer, TimeSpan time)
        {
            if (buffer.Count % 4 != 0)
            {
                return; //error since the data flow should be in chunks
            }
            var value = new List<Packet>();
            for (var index = 0; index < buffer.Count; index += 4)
            {
                // Four bytes per point: X comes from bytes 0–1 and Y from bytes 2–3, each
                // little-endian and signed.
                value.Add(new Packet(time,new Tuple<short, short>((short)(buffer[index] + (buffer[index + 1] << 8)),(short)(buffer[index + 2] + (buffer[index + 3] << 8)))));
            }
            _sourceUI.Broadcast(value);
        }

        private void Receive_XY32(List<byte> buffer, TimeSpan time)
        {
            if (buffer.Count % 8 != 0)
            {
                return; //error since the data flow should be in chunks
            }
            var value = new List<Packet>();
            for (var index = 0; index < buffer.Count; index += 8)
            {
                // Eight bytes per point: X comes from bytes 0–3 and Y from bytes 4–7, each built
                // little-endian as a signed int.
                value.Add(new Packet(time,new Tuple<int, int>((buffer[index] + (buffer[index + 1] << 8) + (buffer[index + 2] << 16) + (buffer[index + 3] << 24)), (buffer[index + 4] + (buffer[index + 5] << 8) + (buffer[index + 6] << 16) + (buffer[index + 7] << 24)))));
            }
            _sourceUI.Broadcast(value);
        }

        private void Receive_Float(List<byte> buffer, TimeSpan time)
        {
            if (buffer.Count % 4 != 0)
            {
                return; //error since the data flow should be in chunks
            }
            var value = new List<Packet>();
            for (var index = 0; index < buffer.Count; index += 4)
            {
                // BitConverter reads the four bytes in the host's byte order, which
                // FetchDataFromBuffer also uses when it packs floats.
                value.Add(new Packet(time, BitConverter.ToSingle(buffer.GetRange(index, 4).ToArray(), 0)));
            }
            _sourceUI.Broadcast(value);
        }

        private void Receive_Double(List<byte> buffer, TimeSpan time)
        {
            if (buffer.Count % 8 != 0)
            {
                return; //error since the data flow should be in chunks
            }
            var value = new List<Packet>();
            for (var index = 0; index < buffer.Count; index += 8)
            {
                value.Add(new Packet(time, BitConverter.ToDouble(buffer.GetRange(index, 8).ToArray(), 0)));
            }
            _sourceUI.Broadcast(value);
        }

        /// <summary>
        /// Each chunk of _sampleSize bytes is one frame, decoded into a [width, depth] array in
        /// which x indexes within a row and y selects the row.
        /// </summary>
        private void Receive_Grid(List<byte> buffer, TimeSpan time)
        {
            // A width or depth of 0 makes _sampleSize 0, and this modulo then throws
            // DivideByZeroException.
            if (buffer.Count % _sampleSize != 0)
            {
                return; //error
            }
            var value = new List<Packet>();
            for (var offset = 0; offset < buffer.Count; offset += _sampleSize)
            {
                // The element type comes from the SourceUI's endpoint type, which the constructor
                // set, not from parameters.
                switch (_sourceUI.Type)
                {
                    case EndpointType.Grid8:
                        {
                            var grid = new sbyte[_gridWidth, _gridDepth];
                            for (var y = 0; y < _gridDepth; ++y)
                            {
                                for (var x = 0; x < _gridWidth; ++x)
                                {
                                    // Rows are stored one after another: element (x, y) sits at
                                    // index y × width + x within the frame, so with width 4,
                                    // element (1, 2) is element 9.
                                    var pos = offset + (y * _gridWidth + x);
                                    grid[x, y] = (sbyte) buffer[pos];
                                }
                            }
                            value.Add(new Packet(time, grid));
                            break;
                        }
                    case EndpointType.Gridu8:
                        {
                            var grid = new byte[_gridWidth, _gridDepth];
                            for (var y = 0; y < _gridDepth; ++y)
                            {
                                for (var x = 0; x < _gridWidth; ++x)
                                {
                                    var pos = offset + (y * _gridWidth + x);
                                    grid[x, y] = buffer[pos];
                                }
                            }
                            value.Add(new Packet(time, grid));
                            break;
                        }
                    case EndpointType.Grid16:
                        {
                            var grid = new short[_gridWidth, _gridDepth];
                            for (var y = 0; y < _gridDepth; ++y)
                            {
                                for (var x = 0; x < _gridWidth; ++x)
                                {
                                    // The element index is multiplied by the element width; with
                                    // width 4, element (1, 2) occupies frame bytes 18 and 19, low
                                    // byte first.
                                    var pos = offset + ((y * _gridWidth + x) * 2);
                                    grid[x, y] = (short)(buffer[pos] + (buffer[pos + 1] << 8));
                                }
                            }
                            value.Add(new Packet(time, grid));
                            break;
                        }
                    case EndpointType.Gridu16:
                        {
                            var grid = new ushort[_gridWidth, _gridDepth];
                            for (var y = 0; y < _gridDepth; ++y)
                            {
                                for (var x = 0; x < _gridWidth; ++x)
                                {
                                    var pos = offset + ((y * _gridWidth + x) * 2);
                                    grid[x, y] = (ushort)(buffer[pos] + (buffer[pos + 1] << 8));
                                }
                            }
                            value.Add(new Packet(time, grid));
                            break;
                        }
                    case EndpointType.Grid32:
                        {
                            var grid = new Int32[_gridWidth, _gridDepth];
                            for (var y = 0; y < _gridDepth; ++y)
                            {
                                for (var x = 0; x < _gridWidth; ++x)
                                {
                                    var pos = offset + ((y * _gridWidth + x) * 4);
                                    grid[x, y] = (Int32)(buffer[pos] + (buffer[pos + 1] << 8) + (buffer[pos + 2] << 16) + (buffer[pos + 3] << 24));
                                }
                            }
                            value.Add(new Packet(time, grid));
                            break;
                        }
                    case EndpointType.Gridu32:
                        {
                            var grid = new UInt32[_gridWidth, _gridDepth];
                            for (var y = 0; y < _gridDepth; ++y)
                            {
                                for (var x = 0; x < _gridWidth; ++x)
                                {
                                    var pos = offset + ((y * _gridWidth + x) * 4);
                                    // The sum is built in int and then cast, so the top byte keeps
                                    // its bit pattern as in Receive_UInt32.
                                    grid[x, y] = (UInt32)(buffer[pos] + (buffer[pos + 1] << 8) + (buffer[pos + 2] << 16) + (buffer[pos + 3] << 24));
                                }
                            }
                            value.Add(new Packet(time, grid));
                            break;
                        }
                    case EndpointType.GridFloat:
                        {
                            var grid = new float[_gridWidth, _gridDepth];
                            for (var y = 0; y < _gridDepth; ++y)
                            {
                                for (var x = 0; x < _gridWidth; ++x)
                                {
                                    var pos = offset + ((y * _gridWidth + x) * 4);
                                    // GetRange copies the four bytes so BitConverter can read them
                                    // from the start of an array.
                                    var result = BitConverter.ToSingle(buffer.GetRange(pos, 4).ToArray(), 0);
                                    grid[x, y] = result;
                                }
                            }
                            value.Add(new Packet(time, grid));
                            break;
                        }
                    case EndpointType.GridDouble:
                        {
                            var grid = new Double[_gridWidth, _gridDepth];
                            for (var y = 0; y < _gridDepth; ++y)
                            {
                                for (var x = 0; x < _gridWidth; ++x)
                                {
                                    var pos = offset + ((y * _gridWidth + x) * 8);
                                    var result = BitConverter.ToDouble(buffer.GetRange(pos, 8).ToArray(), 0);
                                    grid[x, y] = result;
                                }
                            }
                            value.Add(new Packet(time, grid));
                            break;
                        }
                }
            }
             // All frames from one buffer go out in a single broadcast and share its time.
             _sourceUI.Broadcast(value);
        }

        /// <summary>
        /// Reader callback registered with the SinkUI. Value mode replaces the buffer with the last
        /// packet of the batch, so after batches [a, b] and then [c] only c remains; Stream mode
        /// appends in arrival order. In Value mode an empty batch makes Last() throw
        /// InvalidOperationException.
        /// </summary>
        private void Send(SinkUI sender, List<Packet> packet)
        {
            lock (_dataBuffer)
            {
                switch (_mode)
                {
                    case Mode.Value: //Value - Overwrite buffer current sample
                        _dataBuffer.Clear();
                        _dataBuffer.Add(packet.Last());
                        break;
                    default: //Stream - Add to the end of the queue
                        _dataBuffer.AddRange(packet);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns how many bytes FetchDataFromBuffer could produce from the queued packets, which
        /// is the packet count times the sample width; for example, 3 queued Int16 packets give 6.
        /// Types with no case here, Grid among them, report 0.
        /// </summary>
        public int DataCount()
        {
            int count = 0;
            lock (_dataBuffer)
            {
                switch (_type)
                {
                    case Type.Event:
                    case Type.Uint8:
                    case Type.Int8:
                        count = _dataBuffer.Count;
                        break;
                    case Type.Uint16:
                    case Type.Int16:
                        count = _dataBuffer.Count * 2;
                        break;
                    case Type.Uint32:
                    case Type.Int32:
                        count = _dataBuffer.Count * 4;
                        break;
                    case Type.XY8:
                        count = _dataBuffer.Count * 2;
                        break;
                    case Type.XY16:
                        count = _dataBuffer.Count * 4;
                        break;
                    case Type.XY32:
                        count = _dataBuffer.Count * 8;
                        break;
                    // Strings count their characters plus one byte for the zero terminator that
                    // FetchDataFromBuffer appends, so "ab" and "cde" give 6. An empty buffer stays
                    // at 0.
                    case Type.String:
                        count += _dataBuffer.Sum(pack => ((string)pack.Data).Length);
                        if (count != 0)
                        {
                            count += 1; //padding
                        }
                        break;
                    case Type.Bool:
                        count = _dataBuffer.Count;
                        break;
                    case Type.Float:
                        // Shifting by 2 and by 3 multiplies by 4 and 8, the float and double
                        // widths.
                        count = _dataBuffer.Count << 2;
                        break;
                    case Type.Double:
                        count = _dataBuffer.Count << 3;
                        break;
                }
            }
            return count;
        }

        /// <summary>
        /// Removes packets from the front of _dataBuffer and packs them into bytes. It returns an
        /// empty list when nothing is queued or when fewer than count bytes are available.
        /// </summary>
        public List<byte> FetchDataFromBuffer(int count)
        {
            var ret = new List<byte>();
            // DataCount takes the lock itself, so these checks run before this method takes it.
            if (DataCount() > 0 && DataCount() >= count)
            {
                lock (_dataBuffer)
                {
                    var consumed = 0;
                    // A Numeric sink can receive any numeric value type from its source, so each
                    // value is widened with ReadNumeric and then re-encoded in this stream's own
                    // width.
                    if (_sinkUI.Type == EndpointType.Numeric)
                    {
                        //each value is fetched and converted from numeric format as it is packed
                        double value;

                        //pack value into data buffer
                        switch (_type)
                        {
                            case Type.Event:
                            case Type.Uint8:
                            case Type.Int8:
                                // One byte per packet, so count packets are removed.
                                while (consumed < count)
                                {
                                    value = ReadNumeric(_dataBuffer[0].Data);
                                    ret.Add((byte)value);
                                    _dataBuffer.RemoveAt(0);
                                    consumed++;
                                }
                                break;
                            case Type.Uint16:
                            case Type.Int16:
                                // consumed counts bytes and the loop stops once it reaches count,
                                // so a count that is not a multiple of the width rounds up to
                                // whole samples; count 3 on Int16 emits 4 bytes from two packets.
                                while (consumed < count)
                                {
                                    value = ReadNumeric(_dataBuffer[0].Data);
                                    ret.Add((byte)value);
                                    // The low byte comes first; the int cast lets the shift take
                                    // the next byte of the value's integer pattern.
                                    ret.Add((byte)((int)value >> 8));
                                    _dataBuffer.RemoveAt(0);
                                    consumed += 2;                                    
                                }
                                break;
                            case Type.Uint32:
                            case Type.Int32:
                                while (consumed < count)
                                {
                                    value = ReadNumeric(_dataBuffer[0].Data);
                                    ret.Add((byte)value);
                                    // The low byte comes first, followed by bytes 1 to 3 of the
                                    // value's 32-bit integer pattern.
                                    ret.Add((byte)((int)value >> 8));
                                    ret.Add((byte)((int)value >> 16));
                                    ret.Add((byte)((int)value >> 24));                                    
                                    _dataBuffer.RemoveAt(0);
                                    consumed += 4;                                    
                                }
                                break;
                            case Type.Float:
                                while (consumed < count)
                                {
                                    value = ReadNumeric(_dataBuffer[0].Data);
                                    // GetBytes uses host byte order, which matches how
                                    // Receive_Float reads floats.
                                    var data = BitConverter.GetBytes((float)value);
                                    ret.Add(data[0]);
                                    ret.Add(data[1]);
                                    ret.Add(data[2]);
                                    ret.Add(data[3]);
                                    _dataBuffer.RemoveAt(0);
                                    consumed += 4;
                                }
                                break;
                            case Type.Double:
                                while (consumed < count)
                                {
                                    value = ReadNumeric(_dataBuffer[0].Data);
                                    // The value is written as a full double, so a fraction
                                    // survives here, while the integer cases above go through
                                    // narrowing casts.
                                    var data = BitConverter.GetBytes((double)value);
                                    ret.Add(data[0]);
                                    ret.Add(data[1]);
                                    ret.Add(data[2]);
                                    ret.Add(data[3]);
                                    ret.Add(data[4]);
                                    ret.Add(data[5]);
                                    ret.Add(data[6]);
                                    ret.Add(data[7]);
                                    _dataBuffer.RemoveAt(0);
                                    consumed += 8;
                                }
                                break;
                        }
                    }
                    else
                    {
                        switch (_type)
                        {
                            case Type.XY8:
                                break;
                            case Type.XY16:
                                break;
                            case Type.XY32:
                                break;
                            case Type.String:
                                // String output is limited to count − 1 characters plus a closing
                                // zero byte, and only the head packet is read. For example, a head
                                // of "hello" with count 4 yields 'h','e','l',0 and leaves "lo" as
                                // the head.
                                consumed = 0;
                                while (consumed < count - 1)
                                {
                                    // An empty head string is dropped, and only the terminator is
                                    // returned.
                                    if (((string)_dataBuffer[0].Data).Length == 0)
                                    {
                                        _dataBuffer.RemoveAt(0);
                                        break;
                                    }
                                    // Each char is narrowed to its low byte, the reverse of the
                                    // byte-to-char mapping in Receive_String.
                                    ret.Add((byte)((string)_dataBuffer[0].Data).ToCharArray()[consumed++]);
                                    // The whole string fit, so its packet is removed.
                                    if (consumed == ((string)_dataBuffer[0].Data).Length)
                                    {
                                        _dataBuffer.RemoveAt(0);
                                        break;
                                    }
                                    else if (consumed >= (count - 1))
                                    {
                                        // The string was cut off: the unsent remainder replaces
                                        // the head packet with the same timestamp, so the next
                                        // call resumes from there.
                                        _dataBuffer[0] = new Packet(_dataBuffer[0].TimeStamp, ((string)_dataBuffer[0].Data).Substring(consumed, ((string)_dataBuffer[0].Data).Length - consumed));
                                        break;
                                    }
                                }
                                ret.Add(0); //null terminate
                                break;
                            case Type.Bool:
                                // One byte per packet: 1 for true, and 0 for false or for data
                                // that is not a bool.
                                while (consumed < count)
                                {
                                    byte value = 0;
                                    if (_dataBuffer[0].Data is bool)
                                    {
                                        value = (bool)_dataBuffer[0].Data ? (byte)1 : (byte)0;
                                    }
                                    ret.Add(value);
                                    _dataBuffer.RemoveAt(0);
                                    consumed++;
                                }
                                break;
                        }
                    }
                }
            }
            return ret;
        }
    }
}
