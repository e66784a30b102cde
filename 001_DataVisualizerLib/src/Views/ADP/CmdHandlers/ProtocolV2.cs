/*
 * Decodes message payload bytes into plain objects, and gives enums for message ids, status codes
 * and dashboard element types; each nested class reads its fields in its constructor from a
 * List<byte>. All ids for streams, graphs, axes, dashboards, elements and terminals are single
 * bytes, multi-byte numbers are little-endian, and strings end at a zero byte. Several labels take
 * fixed 20-byte fields, so the fields after them keep constant offsets, while variable-length
 * zero-terminated strings shift everything after them. The classes share no state, and no
 * constructor reads the static HandshakeKey array.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace DataVisualizerLib.Views.ADP.CmdHandlers
{
    public static class ProtocolV2
    {
        /// <summary>
        /// Static and mutable, so every user of the class sees the same array; each entry fits in a
        /// byte although it is stored as an int.
        /// </summary>
        public static int[] HandshakeKey = new int[] { 0x58, 0x99, 0xab, 0xc9, 0x0f, 0xe2, 0xf7, 0xaa };
        /// <summary>
        /// Each response id here is its request id plus 16, for example MsgReqData 4 and MsgResData
        /// 20; configuration ids run from 32 to 48.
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
            MsgIdle = 255
        }

        public enum HandshakeStatus
        {
            Accepted = 0,
            InvalidProtocol = 1,
            UnknownError = 2,
        }

        /// <summary>
        /// Members cover every value from 0 to 12; a cast from a byte above 12 is not checked and
        /// yields an unnamed value.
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
            CheckBox = 11,
            Gauge = 12
        }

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
            /// Reads only the first two payload bytes and ignores any extra bytes; fewer than two
            /// make the indexer throw.
            /// </summary>
            public ReqData(List<byte> buffer)
            {
                StreamId = buffer[0];
                BytesToSend = buffer[1];
            }
        }

        public class ConfAddToElement
        {
            public byte DashboardId;
            public byte ElementId;
            public byte StreamId;

            /// <summary>
            /// Each id is a single byte, so the three ids come from bytes 0 to 2, and further bytes
            /// are ignored.
            /// </summary>
            public ConfAddToElement(List<byte> buffer)
            {
                DashboardId = buffer[0];
                ElementId = buffer[1];
                StreamId = buffer[2];
            }
        }

        public class ConfAddToGraph
        {
            public byte AxisId;
            public Color Color;
            public byte GraphId;
            public byte Mode;
            public int SampleRateDenominator;
            public int SampleRateNumerator;
            public int ScaleDenominator;
            public int ScaleNumerator;
            public int ScaleOffset;
            public byte StreamId;
            public byte Thickness;
            public byte Transparency;

            /// <summary>
            /// Fixed 29-byte layout: GraphId, AxisId and StreamId at 0 to 2, five little-endian
            /// 32-bit values at 3 to 22, Transparency, Mode and Thickness at 23 to 25, and RGB at
            /// 26 to 28.
            /// </summary>
            public ConfAddToGraph(List<byte> buffer)
            {
                GraphId = buffer[0];
                AxisId = buffer[1];
                StreamId = buffer[2];
                // Example: bytes E8 03 00 00 at 3 to 6 give 1000; a top byte of 0x80 or more makes
                // the result negative.
                SampleRateNumerator = buffer[3] + (buffer[4] << 8) + (buffer[5] << 16) + (buffer[6] << 24);
                SampleRateDenominator = buffer[7] + (buffer[8] << 8) + (buffer[9] << 16) + (buffer[10] << 24);
                ScaleNumerator = buffer[11] + (buffer[12] << 8) + (buffer[13] << 16) + (buffer[14] << 24);
                ScaleDenominator = buffer[15] + (buffer[16] << 8) + (buffer[17] << 16) + (buffer[18] << 24);
                ScaleOffset = buffer[19] + (buffer[20] << 8) + (buffer[21] << 16) + (buffer[22] << 24);
                Transparency = buffer[23];
                Mode = buffer[24];
                Thickness = buffer[25];
                Color = Color.FromRgb(buffer[26], buffer[27], buffer[28]);
            }
        }

        public class ConfAxis
        {
            public byte AxisId;
            public Color Color;
            public byte GraphId;
            public string Label;
            public int ScaleDenominator;
            public byte ScaleMode;
            public int ScaleNumerator;
            public int Ymax;
            public int Ymin;

            public ConfAxis(List<byte> buffer)
            {
                // The label is a fixed 20-byte field at 2 to 21, so Ymin is at 22 whatever the
                // label's length, and the payload must hold at least 42 bytes.
                AxisId = buffer[0];
                GraphId = buffer[1];
                Label = "";

                // GetRange copies exactly 20 bytes and throws if fewer remain; reading stops at
                // the first zero, so a 20-character label needs no terminator.
                foreach (byte c in buffer.GetRange(2, 20))
                {
                    if (c == 0x00)
                        break;

                    Label = Label.Insert(Label.Length, string.Format("{0}", (char)c));
                }

                Ymin = buffer[22] + (buffer[23] << 8) + (buffer[24] << 16) + (buffer[25] << 24);
                Ymax = buffer[26] + (buffer[27] << 8) + (buffer[28] << 16) + (buffer[29] << 24);
                ScaleNumerator = buffer[30] + (buffer[31] << 8) + (buffer[32] << 16) + (buffer[33] << 24);
                ScaleDenominator = buffer[34] + (buffer[35] << 8) + (buffer[36] << 16) + (buffer[37] << 24);
                ScaleMode = buffer[38];
                Color = Color.FromRgb(buffer[39], buffer[40], buffer[41]);
            }
        }

        public class ConfCursorToGraph
        {
            public byte AxisId;
            public Color Color;
            public byte GraphId;
            public string Label;
            public int ScaleDenominator;
            public int ScaleNumerator;
            public int ScaleOffset;
            public byte StreamId;
            public byte Style;
            public byte Thickness;
            public int Yinitial;
            public int Ymax;
            public int Ymin;

            public ConfCursorToGraph(List<byte> buffer)
            {
                // Fixed 52-byte layout: ids at 0 to 2, a 20-byte label field at 3 to 22, Thickness
                // at 23, RGB at 24 to 26, six 32-bit values at 27 to 50, and Style at 51.
                StreamId = buffer[0];
                GraphId = buffer[1];
                AxisId = buffer[2];
                Label = "";

                foreach (byte c in buffer.GetRange(3, 20))
                {
                    if (c == 0x00)
                        break;

                    Label = Label.Insert(Label.Length, string.Format("{0}", (char)c));
                }
                Thickness = buffer[23];
                Color = Color.FromRgb(buffer[24], buffer[25], buffer[26]);
                Yinitial = buffer[27] + (buffer[28] << 8) + (buffer[29] << 16) + (buffer[30] << 24);
                Ymin = buffer[31] + (buffer[32] << 8) + (buffer[33] << 16) + (buffer[34] << 24);
                Ymax = buffer[35] + (buffer[36] << 8) + (buffer[37] << 16) + (buffer[38] << 24);
                ScaleNumerator = buffer[39] + (buffer[40] << 8) + (buffer[41] << 16) + (buffer[42] << 24);
                ScaleDenominator = buffer[43] + (buffer[44] << 8) + (buffer[45] << 16) + (buffer[46] << 24);
                ScaleOffset = buffer[47] + (buffer[48] << 8) + (buffer[49] << 16) + (buffer[50] << 24);
                Style = buffer[51];
            }
        }

        public class ConfDashboard
        {
            public byte DashboardId;
            public string DashboardTitle;
            public Color BackgroundColor;
            public UInt16 Height;

            public ConfDashboard(List<byte> buffer)
            {
                // The id is one byte, so the title starts at 1; bytes 02 'H' 'i' 00 RR GG BB 58 02
                // give id 2 and title "Hi", and Height 0x0258 = 600.
                int i = 0;
                DashboardId = buffer[i++];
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
            public byte DashboardId;
            public byte ElementId;
            public byte ElementType;
            public List<byte> GeneralParameters;
            public List<byte> SpecificParameters;

            public ConfElement(List<byte> buffer)
            {
                // Ids at 0 and 1; nine general bytes at 2 to 10 are copied, the type is at 11, and
                // everything from 12 goes to SpecificParameters, which is empty for a 12-byte
                // payload; a shorter payload makes GetRange throw.
                DashboardId = buffer[0];
                ElementId = buffer[1];
                GeneralParameters = buffer.GetRange(2, 9);
                ElementType = buffer[11];
                SpecificParameters = buffer.GetRange(12, buffer.Count - 12);
            }
        }

        public class ConfGraph
        {
            public string AxisLabel;
            public Color BackgroundColor;
            public byte DrawMode;
            public byte GraphId;
            public string GraphLabel;
            public int ScaleDenominator;
            public byte ScaleMode;
            public int ScaleNumerator;
            public int Xmax;
            public int Xmin;

            public ConfGraph(List<byte> buffer)
            {
                // The graph label has variable length while the axis label is a fixed 20-byte
                // field, so only Xmin and Xmax move with the graph label, and everything after
                // Xmax moves with it by the same amount.
                int i = 0;
                GraphId = buffer[i++];
                GraphLabel = "";

                for (; (buffer[i] != 0); i++)
                    GraphLabel = GraphLabel.Insert(GraphLabel.Length, string.Format("{0}", (char)buffer[i]));

                ++i;

                Xmin = buffer[i] + (buffer[i + 1] << 8) + (buffer[i + 2] << 16) + (buffer[i + 3] << 24);
                i = i + 4;
                Xmax = buffer[i] + (buffer[i + 1] << 8) + (buffer[i + 2] << 16) + (buffer[i + 3] << 24);
                i = i + 4;
                AxisLabel = "";

                // The whole 20-byte field is consumed whatever the position of the zero; for
                // example, graph label "G" puts Xmin at 3, Xmax at 7, the axis field at 11 to 30,
                // and ScaleNumerator at 31.
                foreach (byte c in buffer.GetRange(i, 20))
                {
                    if (c == 0x00)
                        break;

                    AxisLabel = AxisLabel.Insert(AxisLabel.Length, string.Format("{0}", (char)c));
                }
                
                i = i + 20;
                ScaleNumerator = buffer[i] + (buffer[i + 1] << 8) + (buffer[i + 2] << 16) + (buffer[i + 3] << 24);
                i = i + 4;
                ScaleDenominator = buffer[i] + (buffer[i + 1] << 8) + (buffer[i + 2] << 16) + (buffer[i + 3] << 24);
                i = i + 4;
                ScaleMode = buffer[i++];
                BackgroundColor = Color.FromRgb(buffer[i], buffer[i + 1], buffer[i + 2]);
                i = i + 3;
                DrawMode = buffer[i++];
            }
        }

        public class ConfStream
        {
            public string Label;
            public byte Mode;
            public Views.ADP.Stream.Type State;
            public byte StreamId;
            public byte Type;

            public ConfStream(List<byte> buffer)
            {
                // The label takes the bytes from offset 4 up to the first zero or the end of the
                // buffer, so it needs no terminator; a 4-byte payload gives an empty label, and a
                // shorter one makes the indexer throw.
                StreamId = buffer[0];
                Type = buffer[1];
                Mode = buffer[2];
                // An enum cast does not check that the byte matches a defined member.
                State = (Views.ADP.Stream.Type)(buffer[3]);

                Label = "";

                foreach (byte c in buffer.GetRange(4, buffer.Count - 4))
                {
                    if (c == 0x00)
                        break;

                    Label = Label.Insert(Label.Length, string.Format("{0}", (char)c));
                }
            }
        }

        public class ConfTerminal
        {
            public Color BgColor;
            public Color FgColor;
            public byte Height;
            public string Label;
            public byte TerminalId;
            public byte Width;

            public ConfTerminal(List<byte> buffer)
            {
                // Layout: one-byte TerminalId, a zero-terminated label, one byte each for Width
                // and Height, then background and foreground RGB; bytes after FgColor are ignored.
                int i = 0;
                TerminalId = buffer[i++];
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
    }
}
