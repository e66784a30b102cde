/*
 * Checks the text, binary, ASCII and hex file loggers by logging a few packets to a temporary
 * file, closing the logger and comparing the file's contents. Each packet pairs a time offset with
 * a value whose CLR type matches the logger's EndpointType, such as a byte for UInt8, a double
 * tuple for XYDouble, or a number and label tuple for StringNumeric.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataVisualizerLib;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Views.Logging;
using Xunit;

namespace Tests.DataVisualizer
{
    public class FileLoggerTests
    {
        /// <summary>
        /// Close runs before the path is returned, so whatever the logger still buffers reaches the
        /// file before the test reads it.
        /// </summary>
        private static string LogAndClose(Func<string, FileLogger> create, params Packet[] packets)
        {
            string path = Path.GetTempFileName();
            FileLogger logger = create(path);
            logger.log(packets.ToList());
            logger.Close();
            return path;
        }

        private static Packet At(double seconds, object data)
        {
            return new Packet(TimeSpan.FromSeconds(seconds), data);
        }

        [Fact]
        public void CsvWritesAHeaderAndARowOfRelativeSecondsAndValuePerSample()
        {
            // With TimeIsChecked, each row starts with the packet's offset in seconds, followed by
            // the value under a "Time,<name>" header.
            string path = LogAndClose(p => new CsvFileLogger(EndpointType.Double, "Volts", p) { TimeIsChecked = true },
                At(0, 1.25), At(1.5, -2.5));
            Assert.Equal(new[] { "Time,Volts", "0,1.25", "1.5,-2.5" }, File.ReadAllLines(path));
        }

        [Fact]
        public void CsvWritesAnXyRowWithPointDecimalsUnderADecimalCommaCulture()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // German culture formats decimals with a comma, so point decimals in the file show the
            // logger formats independently of the thread culture. The culture is restored in
            // finally because the thread is reused by other tests.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                string path = LogAndClose(p => new CsvFileLogger(EndpointType.XYDouble, "P", p) { TimeIsChecked = true },
                    At(0.5, Tuple.Create(1.5, -2.25)));
                Assert.Equal(new[] { "Time,P-X,P-Y", "0.5,1.5,-2.25" }, File.ReadAllLines(path));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CsvAbsoluteTimesAreUnixSecondsOrTimeOfDay()
        {
            // Without TimeIsChecked, the first column holds an absolute time. The second logger
            // passes two extra true arguments, and its first column parses as a TimeSpan.
            string unix = LogAndClose(p => new CsvFileLogger(EndpointType.UInt8, "B", p), At(0, (byte)1), At(1.5, (byte)2));
            string readable = LogAndClose(p => new CsvFileLogger(EndpointType.UInt8, "B", p, true, true), At(0, (byte)1), At(1.5, (byte)2));

            // Absolute stamps depend on the clock, so only the difference between the two rows is
            // checked, and it should match the packets' 1.5 second gap.
            string[] rows = File.ReadAllLines(unix).Skip(1).Select(l => l.Split(',')[0]).ToArray();
            Assert.Equal(1.5, double.Parse(rows[1], System.Globalization.CultureInfo.InvariantCulture)
                - double.Parse(rows[0], System.Globalization.CultureInfo.InvariantCulture), 3);
            rows = File.ReadAllLines(readable).Skip(1).Select(l => l.Split(',')[0]).ToArray();
            Assert.Equal(TimeSpan.FromSeconds(1.5), TimeSpan.Parse(rows[1]) - TimeSpan.Parse(rows[0]));
        }

        [Fact]
        public void BinWritesBigEndianAndRawWritesBytesThatAreOnDiskAfterClose()
        {
            // Int32 values are written big-endian in two's complement: 0x12345678 gives 12 34 56
            // 78, and -2 gives FF FF FF FE.
            string bin = LogAndClose(p => new BinFileLogger(EndpointType.Int32, "S", p), At(0, 0x12345678), At(0, -2));
            string raw = LogAndClose(p => new BinFileLogger(EndpointType.UInt8, "S", p), At(0, (byte)0x00), At(0, (byte)0xA5));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78, 0xFF, 0xFF, 0xFF, 0xFE }, File.ReadAllBytes(bin));
            Assert.Equal(new byte[] { 0x00, 0xA5 }, File.ReadAllBytes(raw));
        }

        [Fact]
        public void BinWritesAStringOutsideTheBasicPlaneAsUtf8EndedByZero()
        {
            // U+1F600 is a surrogate pair in a .NET string but is written as the 4-byte UTF-8
            // sequence F0 9F 98 80. The 'a' (0x61) comes before it and a 0x00 byte ends the
            // string.
            string path = LogAndClose(p => new BinFileLogger(EndpointType.String, "S", p), At(0, "a\U0001F600"));
            Assert.Equal(new byte[] { 0x61, 0xF0, 0x9F, 0x98, 0x80, 0x00 }, File.ReadAllBytes(path));
        }

        [Fact]
        public void AsciiWritesEachByteAsACharacter()
        {
            string path = LogAndClose(p => new AsciiFileLogger(EndpointType.UInt8, "S", p), At(0, (byte)'H'), At(0, (byte)'i'));
            // A UInt16 is written as two characters, high byte first: 0x4869 gives 'H' (0x48),
            // then 'i' (0x69).
            string wide = LogAndClose(p => new AsciiFileLogger(EndpointType.UInt16, "S", p), At(0, (ushort)0x4869));
            Assert.Equal("Hi", File.ReadAllText(path));
            Assert.Equal("Hi", File.ReadAllText(wide));
            // A signed byte of -1 is taken as the byte 0xFF and comes back as U+00FF, not as a
            // minus sign.
            string signed = LogAndClose(p => new AsciiFileLogger(EndpointType.Int8, "S", p), At(0, (sbyte)-1));
            Assert.Equal("\u00FF", File.ReadAllText(signed));
        }

        [Fact]
        public void AsciiWritesTheNumberBeforeItsLabel()
        {
            // For StringNumeric the packet is a (number, label) tuple, written as "number, label"
            // and ended by CRLF.
            string path = LogAndClose(p => new AsciiFileLogger(EndpointType.StringNumeric, "S", p), At(0, Tuple.Create((object)1.5, "V")));
            Assert.Equal("1.5, V\r\n", File.ReadAllText(path));
        }

        [Fact]
        public void HexWritesTokensAndTimeStampedLinesWhenTimeIsChecked()
        {
            // The hex logger is named with global:: because the test namespace also contains a
            // DataVisualizer segment.
            string bare = LogAndClose(p => new global::DataVisualizer.HexFileLogger(EndpointType.UInt16, "S", p), At(0, (ushort)0x1A2B), At(1, (ushort)7));
            string timed = LogAndClose(p => new global::DataVisualizer.HexFileLogger(EndpointType.UInt8, "S", p) { TimeIsChecked = true }, At(1.5, (byte)0xFE));
            // Untimed tokens are zero-padded to the value's width, each followed by a space, with
            // no line breaks. A timed line starts with the offset in TimeSpan format and ends with
            // CRLF.
            Assert.Equal("0x1A2B 0x0007 ", File.ReadAllText(bare));
            Assert.Equal("00:00:01.5000000 0xFE \r\n", File.ReadAllText(timed));
        }

        [Fact]
        public void AnUnsupportedTypeBindsNoLogCallUntilASupportedOneIsSet()
        {
            string path = Path.GetTempFileName();
            // The logger starts as All and is switched to Float, which is not supported. With no
            // writer bound, log throws NullReferenceException; switching to UInt8 binds one, and
            // the same file then takes output.
            var logger = new AsciiFileLogger(EndpointType.All, "S", path);
            logger.SetType(EndpointType.Float);
            Assert.False(FileLogger.IsSupportedType(EndpointType.Float));
            Assert.Throws<NullReferenceException>(() => logger.log(new List<Packet> { At(0, (byte)'x') }));

            logger.SetType(EndpointType.UInt8);
            logger.log(new List<Packet> { At(0, (byte)'x') });
            logger.Close();
            Assert.Equal("x", File.ReadAllText(path));
        }
    }
}
