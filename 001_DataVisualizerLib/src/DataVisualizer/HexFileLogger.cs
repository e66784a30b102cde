/*
 * Writes incoming packets to a text file as hexadecimal tokens, with one override per data kind.
 * Each override unboxes Packet.Data to the exact type it expects and writes "0x", a fixed-width
 * hex string and a trailing space. Output goes to the base FileLogger's file through the sw
 * property. When TimeIsChecked is true, every packet becomes its own CRLF-terminated line that
 * starts with its time stamp. When it is false, as the constructor leaves it, values from all
 * packets run together on one line, separated by spaces.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Views.Logging;
using Arction.Wpf.Charting.Views;
using Arction.Wpf.Charting.Views.ViewXY;
using Arction.Wpf.Charting.SeriesXY;
using DataVisualizerLib;

namespace DataVisualizer
{
    public class HexFileLogger : FileLogger
    {
        /// <summary>
        /// Shorthand for the base class's file writer; every write in this class goes through it.
        /// </summary>
        private System.IO.StreamWriter sw { get { return this.file; } }

        public HexFileLogger(EndpointType type, string name, string filename) : base(filename)
        {
            // Starts with time stamps off, so packets are written space-separated on a single line
            // until a caller turns TimeIsChecked on.
            TimeIsChecked = false;
            SetType(type);
        }

        public override void LogTimeStamp(TimeSpan time)
        {
            // Writes the TimeSpan in its default text form followed by a space, with no line
            // break, so the next value continues on the same line.
            sw.Write(time + " ");
        }

        public override void Log8(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                // Unboxing requires Data to hold exactly an sbyte, and any other boxed type throws
                // InvalidCastException. Negative values print in two's complement, so -1 gives
                // 0xFF.
                sbyte value = (sbyte)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                sw.Write("0x" + value.ToString("X2") + " ");
                // The line break is written only when time stamps are on, which keeps each time
                // stamp on the same line as its value.
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void Logu8(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                // Same layout as Log8, but unsigned, so 255 prints as 0xFF and the boxed value
                // must be a byte.
                byte value = (byte)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                sw.Write("0x" + value.ToString("X2") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void Log16(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                short value = (short)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                // X4 pads to four digits, so 10 prints as 0x000A and -2 as 0xFFFE.
                sw.Write("0x" + value.ToString("X4") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void Logu16(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                ushort value = (ushort)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                sw.Write("0x" + value.ToString("X4") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void Log32(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                int value = (int)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                // X8 always gives eight digits, so 1 prints as 0x00000001 and -1 as 0xFFFFFFFF.
                sw.Write("0x" + value.ToString("X8") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void Logu32(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                uint value = (uint)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                sw.Write("0x" + value.ToString("X8") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogDouble(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                // Unboxes a double, then truncates it toward zero to a uint before formatting, so
                // 3.7 prints as 0x00000003 and the fraction is dropped.
                uint value = (uint)(double)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                sw.Write("0x" + value.ToString("X8") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogBool(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                bool value = (bool)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                // Booleans are written as a single digit, 0x1 or 0x0, without the padding the
                // numeric types get.
                if (value)
                {
                    sw.Write("0x1 ");
                }
                else
                {
                    sw.Write("0x0 ");
                }
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogString(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                string value = (string)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                // Emits each UTF-8 byte as its own token, so a non-ASCII character spans several
                // tokens. "Hi" produces 0x48 0x69.
                foreach (Byte b in UTF8Encoding.UTF8.GetBytes(value.ToCharArray()))
                {
                    sw.Write("0x" + b.ToString("X2") + " ");
                }
                // The 0x00 terminator follows every string, so an empty string yields only 0x00.
                sw.Write("0x00 ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogStringNumeric(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                // Data must be a Tuple<object, string> holding the number first and the text
                // second.
                Tuple<Object, string> value = (Tuple<Object, string>)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                // The runtime type of the boxed number picks the hex width: two digits for 8-bit,
                // four for 16-bit, and eight for 32-bit and for doubles truncated to uint. Any
                // other type writes no number, only the string bytes and terminator.
                if (value.Item1 is sbyte)
                {
                    sw.Write("0x" + ((sbyte)value.Item1).ToString("X2") + " ");
                }
                else if (value.Item1 is byte)
                {
                    sw.Write("0x" + ((byte)value.Item1).ToString("X2") + " ");
                }
                else if (value.Item1 is short)
                {
                    sw.Write("0x" + ((short)value.Item1).ToString("X4") + " ");
                }
                else if (value.Item1 is ushort)
                {
                    sw.Write("0x" + ((ushort)value.Item1).ToString("X4") + " ");
                }
                else if (value.Item1 is int)
                {
                    sw.Write("0x" + ((int)value.Item1).ToString("X8") + " ");
                }
                else if (value.Item1 is uint)
                {
                    sw.Write("0x" + ((uint)value.Item1).ToString("X8") + " ");
                }
                else if (value.Item1 is double)
                {
                    sw.Write("0x" + ((uint)(double)value.Item1).ToString("X8") + " ");
                }
                foreach (Byte b in UTF8Encoding.UTF8.GetBytes(value.Item2.ToCharArray()))
                {
                    sw.Write("0x" + b.ToString("X2") + " ");
                }
                sw.Write("0x00 ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogXY8(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                // Data must be a Tuple<sbyte, sbyte>; a tuple of any other component type fails
                // the cast.
                Tuple<sbyte, sbyte> value = (Tuple<sbyte, sbyte>)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                sbyte x = value.Item1;
                sbyte y = value.Item2;
                // X is written before Y, and each is padded to the component width.
                sw.Write("0x" + x.ToString("X2") + " ");
                sw.Write("0x" + y.ToString("X2") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogXYu8(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                Tuple<byte, byte> value = (Tuple<byte, byte>)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                // The bytes widen to int, and values 0 to 255 still fit two hex digits, so the
                // output matches byte formatting, for example 200 prints as 0xC8.
                int x = value.Item1;
                int y = value.Item2;
                sw.Write("0x" + x.ToString("X2") + " ");
                sw.Write("0x" + y.ToString("X2") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogXY16(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                Tuple<short, short> value = (Tuple<short, short>)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                short x = value.Item1;
                short y = value.Item2;
                sw.Write("0x" + x.ToString("X4") + " ");
                sw.Write("0x" + y.ToString("X4") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogXYu16(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                Tuple<ushort, ushort> value = (Tuple<ushort, ushort>)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                // The ushort values widen to int and still fit four digits, so 65535 prints as
                // 0xFFFF.
                int x = value.Item1;
                int y = value.Item2;
                sw.Write("0x" + x.ToString("X4") + " ");
                sw.Write("0x" + y.ToString("X4") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogXY32(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                Tuple<int, int> value = (Tuple<int, int>)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                int x = value.Item1;
                int y = value.Item2;
                sw.Write("0x" + x.ToString("X8") + " ");
                sw.Write("0x" + y.ToString("X8") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogXYu32(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                Tuple<uint, uint> value = (Tuple<uint, uint>)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                // In the default unchecked context, casting uint to int keeps the bits, so the X8
                // text is unchanged: 0xFFFFFFFF becomes -1 and still prints FFFFFFFF.
                int x = (int)value.Item1;
                int y = (int)value.Item2;
                sw.Write("0x" + x.ToString("X8") + " ");
                sw.Write("0x" + y.ToString("X8") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }

        public override void LogXYDouble(List<Packet> packet)
        {
            foreach (var p in packet)
            {
                Tuple<double, double> value = (Tuple<double, double>)p.Data;
                if (TimeIsChecked)
                {
                    sw.Write(p.TimeStamp + " ");
                }
                // Each coordinate truncates toward zero to an int, so 2.9 prints as 0x00000002 and
                // -1.5 as 0xFFFFFFFF.
                int x = (int)value.Item1;
                int y = (int)value.Item2;
                sw.Write("0x" + x.ToString("X8") + " ");
                sw.Write("0x" + y.ToString("X8") + " ");
                if (TimeIsChecked)
                {
                    sw.Write("\r\n");
                }
            }
        }
    }
}
