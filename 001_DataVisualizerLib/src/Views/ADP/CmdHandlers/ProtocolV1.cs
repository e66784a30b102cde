/*
 * Decodes message payload bytes into plain objects, and gives enums for message ids, handshake and
 * acknowledgement status codes and dashboard element types. Each nested class does all its work in
 * a constructor that takes the payload as a List<byte> and reads fields in a fixed order, at
 * constant offsets or through a running index. Multi-byte numbers are little-endian, and text
 * fields end at a zero byte, so every field after a string moves with that string's length. The
 * classes share no state, and no constructor reads the static HandshakeKey array.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace DataVisualizerLib.Views.ADP.CmdHandlers
{
    public static class ProtocolV1
    {
        /// <summary>
        /// Static and mutable, so every user of the class sees the same array; each entry fits in a
        /// byte although it is stored as an int.
        /// </summary>
        public static int[] HandshakeKey = new int[] { 0x58, 0x99, 0xab, 0xc9, 0x0f, 0xe2, 0xf7, 0xaa };
        /// <summary>
        /// Each response id here is its request id plus 16, for example MsgReqStatus 2 and
        /// MsgResStatus 18; configuration ids run from 32 to 48 and stream data ids start at 64.
        /// </summary>
        public enum MsgId
        {
            MsgReqHandshake = 0,
            MsgResHandshake = 16,
            MsgReqStatus = 2,
            MsgResStatus = 18,
            MsgReqDataReady = 3,
            MsgResDataReady = 19,
            MsgReqData = 4,
            MsgResData = 20,
            MsgConfStream = 32,
            MsgConfToggleStream = 33,
            MsgConfGraph = 34,
            MsgConfAddToGraph = 35,
            MsgConfCursorToGraph = 36,
            MsgConfGPIOToGraph = 37,
            MsgConfTerminal = 38,
            MsgConfAddToTerminal = 39,
            MsgConfInfo = 40,
            MsgConfAxis = 41,
            MsgConfDashboard = 42,
            MsgConfElement = 43,
            MsgConfAddToElement = 44,
            MsgConfAck = 48,
            MsgDataStream = 64,
            MsgDataStreamSingle = 65,
            MsgIdle = 255
        }

        public enum HandshakeStatus
        {
            Accepted = 0,
            InvalidProtocol = 1,
            UnknownError = 2,
        }

        /// <summary>
        /// No member has the value 12, and casting a byte to this enum does not check membership,
        /// so such a value passes through unnamed rather than failing.
        /// </summary>
        public enum DashboardElementType
        {
            Label = 0,
            Button = 1,
            Slider = 2,
            Progress = 3,
            Signal = 4,
            Segment = 5,
            Graph = 6,
            Text = 7,
            RadioGroup = 8,
            Pie = 9,
            Rectangle = 10,
            Checkbox = 11,
            Surface = 13,
            Grid = 14
        }

        /// <summary>
        /// MsgNotOk is 0, so an AckStatus field left at its default reads as MsgNotOk.
        /// </summary>
        public enum AckStatus
        {
            MsgOk = 1,
            MsgNotOk = 0
        }

        public class ReqData
        {
            public byte StreamId;
            public byte BytesToSend;

            /// <summary>
            /// Reads only the first two payload bytes and ignores any extra bytes; a payload
            /// shorter than two bytes makes the List indexer throw ArgumentOutOfRangeException.
            /// </summary>
            public ReqData(List<byte> buffer)
            {
                StreamId = buffer[0];
                BytesToSend = buffer[1];
            }
        }

        public class ConfAddToElement
        {
            public UInt16 DashboardId;
            public UInt16 ElementId;
            public UInt16 StreamId;

            /// <summary>
            /// Three 16-bit little-endian ids from six bytes; for example, bytes 0x05 0x01 at the
            /// start give DashboardId 0x0105 = 261.
            /// </summary>
            public ConfAddToElement(List<byte> buffer)
            {
                DashboardId = (UInt16)(buffer[0] + (buffer[1] << 8));
                ElementId = (UInt16)(buffer[2] + (buffer[3] << 8));
                StreamId = (UInt16)(buffer[4] + (buffer[5] << 8));
            }
        }

        public class ConfAddToGraph
        {
            public UInt16 AxisId;
            public Color Color;
            public UInt16 GraphId;
            public byte Mode;
            public int SampleRateDenominator;
            public int SampleRateNumerator;
            public int ScaleDenominator;
            public int ScaleNumerator;
            public int ScaleOffset;
            public UInt16 StreamId;
            public byte Thickness;
            public byte Transparency;

            /// <summary>
            /// Fixed 32-byte layout: the three 16-bit ids at 0, 2 and 4, five 32-bit values from 6
            /// to 25, Transparency, Mode and Thickness at 26 to 28, and RGB at 29 to 31.
            /// </summary>
            public ConfAddToGraph(List<byte> buffer)
            {
                GraphId = (UInt16)(buffer[0] + (buffer[1] << 8));
                AxisId = (UInt16)(buffer[2] + (buffer[3] << 8));
                StreamId = (UInt16)(buffer[4] + (buffer[5] << 8));
                // The four bytes are shifted and summed, and the top byte's shift wraps in int, so
                // bytes 10 27 00 00 give 10000 and FF FF FF FF give -1.
                SampleRateNumerator = buffer[6] + (buffer[7] << 8) + (buffer[8] << 16) + (buffer[9] << 24);
                SampleRateDenominator = buffer[10] + (buffer[11] << 8) + (buffer[12] << 16) + (buffer[13] << 24);
                ScaleNumerator = buffer[14] + (buffer[15] << 8) + (buffer[16] << 16) + (buffer[17] << 24);
                ScaleDenominator = buffer[18] + (buffer[19] << 8) + (buffer[20] << 16) + (buffer[21] << 24);
                ScaleOffset = buffer[22] + (buffer[23] << 8) + (buffer[24] << 16) + (buffer[25] << 24);
                Transparency = buffer[26];
                Mode = buffer[27];
                Thickness = buffer[28];
                Color = Color.FromRgb(buffer[29], buffer[30], buffer[31]);
            }
        }

        public class ConfAxis
        {
            public UInt16 AxisId;
            public Color Color;
            public UInt16 GraphId;
            public string Label;
            public int ScaleDenominator;
            public byte ScaleMode;
            public int ScaleNumerator;
            public int Ymax;
            public int Ymin;

            public ConfAxis(List<byte> buffer)
            {
                // A running index is used because the label has no fixed length; C# evaluates
                // operands left to right, so in buffer[i++] + (buffer[i++] << 8) the first byte
                // read is the low byte.
                int i = 0;
                AxisId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                GraphId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                Label = "";

                // Appends each byte as a char with the same code value until a zero byte; if the
                // buffer has no zero byte from here on, the indexer throws. An empty label is a
                // single zero byte.
                for (; (buffer[i] != 0); i++)
                    Label = Label.Insert(Label.Length, string.Format("{0}", (char)buffer[i]));

                // Skips the terminator so that Ymin starts right after it; for example, label "Y"
                // fills bytes 4 and 5, and Ymin is read from 6 to 9.
                ++i;

                Ymin = buffer[i++] + (buffer[i++] << 8) + (buffer[i++] << 16) + (buffer[i++] << 24);
                Ymax = buffer[i++] + (buffer[i++] << 8) + (buffer[i++] << 16) + (buffer[i++] << 24);
                ScaleNumerator = buffer[i++] + (buffer[i++] << 8) + (buffer[i++] << 16) + (buffer[i++] << 24);
                ScaleDenominator = buffer[i++] + (buffer[i++] << 8) + (buffer[i++] << 16) + (buffer[i++] << 24);
                ScaleMode = buffer[i++];
                // Arguments are evaluated left to right, so three consecutive bytes become red,
                // green and blue in that order.
                Color = Color.FromRgb(buffer[i++], buffer[i++], buffer[i++]);
            }
        }

        public class ConfCursorToGraph
        {
            public UInt16 AxisId;
            public Color Color;
            public UInt16 GraphId;
            public string Label;
            public int ScaleDenominator;
            public int ScaleNumerator;
            public int ScaleOffset;
            public UInt16 StreamId;
            public byte Style;
            public byte Thickness;
            public int Yinitial;
            public int Ymax;
            public int Ymin;

            public ConfCursorToGraph(List<byte> buffer)
            {
                // Layout: StreamId, GraphId and AxisId as 16-bit values, a zero-terminated label,
                // Thickness, RGB, six 32-bit values and Style; with an empty label the payload is
                // 6 + 1 + 1 + 3 + 24 + 1 = 36 bytes.
                int i = 0;
                StreamId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                GraphId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                AxisId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                Label = "";

                for (; (buffer[i] != 0); i++)
                    Label = Label.Insert(Label.Length, string.Format("{0}", (char)buffer[i]));

                ++i;

                Thickness = buffer[i++];
                Color = Color.FromRgb(buffer[i++], buffer[i++], buffer[i++]);
                Yinitial = buffer[i++] + (buffer[i++] << 8) + (buffer[i++] << 16) + (buffer[i++] << 24);
                Ymin = buffer[i++] + (buffer[i++] << 8) + (buffer[i++] << 16) + (buffer[i++] << 24);
                Ymax = buffer[i++] + (buffer[i++] << 8) + (buffer[i++] << 16) + (buffer[i++] << 24);
                ScaleNumerator = buffer[i++] + (buffer[i++] << 8) + (buffer[i++] << 16) + (buffer[i++] << 24);
                ScaleDenominator = buffer[i++] + (buffer[i++] << 8) + (buffer[i++] << 16) + (buffer[i++] << 24);
                ScaleOffset = buffer[i++] + (buffer[i++] << 8) + (buffer[i++] << 16) + (buffer[i++] << 24);
                Style = buffer[i++];
            }
        }

        public class ConfDashboard
        {
            public UInt16 DashboardId;
            public string DashboardTitle;
            public Color BackgroundColor;
            public UInt16 Height;

            public ConfDashboard(List<byte> buffer)
            {
                // Example: bytes 01 00 'A' 00 RR GG BB 20 03 give id 1 and title "A", put the
                // colour at 4 to 6, and give Height 0x0320 = 800.
                int i = 0;
                DashboardId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                DashboardTitle = "";

                for (; (buffer[i] != 0); i++)
                    DashboardTitle = DashboardTitle.Insert(DashboardTitle.Length, string.Format("{0}", (char)buffer[i]));

                ++i;
                BackgroundColor = Color.FromRgb(buffer[i], buffer[i + 1], buffer[i + 2]);
                i += 3;
                Height = (UInt16)(buffer[i] + (buffer[i + 1] << 8));
            }
        }

        public class ConfElement
        {
            public UInt16 DashboardId;
            public UInt16 ElementId;
            public byte ElementType;
            public List<byte> GeneralParameters;
            public List<byte> SpecificParameters;

            public ConfElement(List<byte> buffer)
            {
                // The ids sit at 0 to 3; GetRange copies bytes 4 to 12 into a new list, byte 13 is
                // the type, and the rest is copied into SpecificParameters, which is empty when
                // the payload is exactly 14 bytes; a shorter payload makes GetRange throw.
                DashboardId = (UInt16)(buffer[0] + (buffer[1] << 8));
                ElementId = (UInt16)(buffer[2] + (buffer[3] << 8));
                GeneralParameters = buffer.GetRange(4, 9);
                ElementType = buffer[13];
                SpecificParameters = buffer.GetRange(14, buffer.Count - 14);
            }
        }

        public class ConfGraph
        {
            public string AxisLabel;
            public Color BackgroundColor;
            public byte DrawMode;
            public UInt16 GraphId;
            public string GraphLabel;
            public int ScaleDenominator;
            public byte ScaleMode;
            public int ScaleNumerator;
            public int Xmax;
            public int Xmin;
            
            public ConfGraph (List<byte> buffer)
            {
                // Two zero-terminated strings are read, so Xmin and Xmax move with the graph
                // label's length, and the scale fields move with the graph label and the axis
                // label together.
                int i = 0;
                GraphId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                GraphLabel = "";

                for (; (buffer[i] != 0); i++)
                    GraphLabel = GraphLabel.Insert(GraphLabel.Length, string.Format("{0}", (char)buffer[i]));

                ++i;

                // Reading at i through i + 3 and then adding 4 consumes the same bytes as four i++
                // reads.
                Xmin = buffer[i] + (buffer[i + 1] << 8) + (buffer[i + 2] << 16) + (buffer[i + 3] << 24);
                i = i + 4;
                Xmax = buffer[i] + (buffer[i + 1] << 8) + (buffer[i + 2] << 16) + (buffer[i + 3] << 24);
                i = i + 4;
                AxisLabel = "";

                for (; (buffer[i] != 0); i++)
                    AxisLabel = AxisLabel.Insert(AxisLabel.Length, string.Format("{0}", (char)buffer[i]));

                ++i;
                ScaleNumerator = buffer[i] + (buffer[i + 1] << 8) + (buffer[i + 2] << 16) + (buffer[i + 3] << 24);
                i = i + 4;
                ScaleDenominator = buffer[i] + (buffer[i + 1] << 8) + (buffer[i + 2] << 16) + (buffer[i + 3] << 24);
                i = i + 4;
                ScaleMode = buffer[i++];
                BackgroundColor = Color.FromRgb(buffer[i], buffer[i + 1], buffer[i + 2]);
                i = i + 3;
                // DrawMode is the last field read, and any bytes after it are ignored.
                DrawMode = buffer[i++];
            }
        }

        public class ConfStream
        {
            public string Label;
            public byte Mode;
            public Views.ADP.Stream.Type State;
            public byte[] Parameters;
            public UInt16 StreamId;
            public byte Type;

            public ConfStream(List<byte> buffer)
            {
                try
                {
                    // Layout: 16-bit StreamId, Type, Mode and State bytes, a zero-terminated
                    // label, then all remaining bytes as Parameters.
                    int i = 0;
                    StreamId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                    Type = buffer[i++];
                    Mode = buffer[i++];
                    // An enum cast does not check that the byte matches a defined member.
                    State = (Views.ADP.Stream.Type)(buffer[i++]);

                    Label = "";

                    for (; (buffer[i] != 0); i++)
                        Label = Label.Insert(Label.Length, string.Format("{0}", (char)buffer[i]));

                    ++i;

                    // Parameters is allocated only when bytes follow the terminator; otherwise it
                    // stays null, so anything reading it must allow for null.
                    if (buffer.Count > i)
                    {
                        // Example: with a 12-byte payload and the label terminator at index 7, i
                        // is 8 and len is 4.
                        int len = buffer.Count - i;
                        Parameters = new byte[len];
                        for (int k = 0; k < len; k++)
                        {
                            Parameters[k] = buffer[i++];
                        }
                    }
                }
                catch (System.IndexOutOfRangeException)
                {
                }
            }
        }

        public class ConfTerminal
        {
            public Color BgColor;
            public Color FgColor;
            public byte Height;
            public string Label;
            public UInt16 TerminalId;
            public byte Width;

            public ConfTerminal(List<byte> buffer)
            {
                // Layout: 16-bit TerminalId, a zero-terminated label, one byte each for Width and
                // Height, then background and foreground RGB.
                int i = 0;
                TerminalId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                Label = "";

                for (; (buffer[i] != 0); i++)
                    Label = Label.Insert(Label.Length, string.Format("{0}", (char)buffer[i]));

                ++i;

                Width = buffer[i++];
                Height = buffer[i++];
                BgColor = Color.FromRgb(buffer[i], buffer[i + 1], buffer[i + 2]);
                i = i + 3;
                FgColor = Color.FromRgb(buffer[i], buffer[i + 1], buffer[i + 2]);
                i = i + 3;
            }
        }

        public class ConfAddToTerminal
        {
            public UInt16 TerminalId;
            public UInt16 StreamId;
            public byte Mode;
            public Color TextColor;
            public string Tag;
            public Color TagColor;

            public ConfAddToTerminal(List<byte> buffer)
            {
                // TerminalId, StreamId, Mode and TextColor come before the tag, so they sit at
                // fixed offsets 0 to 7; only TagColor moves with the tag's length.
                int i = 0;
                TerminalId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                StreamId = (UInt16)(buffer[i++] + (buffer[i++] << 8));
                Mode = buffer[i++];
                TextColor = Color.FromRgb(buffer[i++], buffer[i++], buffer[i++]);

                Tag = "";

                for (; (buffer[i] != 0); i++)
                {
                    Tag = Tag.Insert(Tag.Length, string.Format("{0}", (char)buffer[i]));
                }

                ++i;

                // TagColor starts right after the tag's terminator; an empty tag puts the zero at
                // 8 and TagColor at 9 to 11.
                TagColor = Color.FromRgb(buffer[i++], buffer[i++], buffer[i++]);
            }
        }
    }
}
