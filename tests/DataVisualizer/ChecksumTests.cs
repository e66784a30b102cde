/*
 * Checks the LRC8 frame check by feeding it data bytes and a checksum byte through reflection and
 * reading its comparison.
 */
using System;
using System.Collections.Generic;
using DataVisualizerLib;
using Xunit;

namespace Tests.DataVisualizer
{
    public class ChecksumTests
    {
        // LRC8 is internal and StreamDetector, its user, builds a WPF sink: reach the frame check by name.
        private static bool FrameChecks(byte[] data, byte checksum)
        {
            Type type = typeof(Packet).Assembly.GetType("DataVisualizerLib.Views.Converters.Data_Streamer.Checksums.LRC8", true);
            object lrc = Activator.CreateInstance(type);
            type.GetMethod("AddDataBytes").Invoke(lrc, new object[] { new List<byte>(data) });
            type.GetMethod("AddChecksumByte").Invoke(lrc, new object[] { checksum });
            return (bool)type.GetMethod("CompareChecksum").Invoke(lrc, null);
        }

        [Fact]
        public void Lrc8AcceptsTheXorOfTheFrameAndRejectsAnyOther()
        {
            // 0x5F ^ 0x12 = 0x4D, and 0x4D ^ 0x34 = 0x79, the byte that makes the frame pass.
            Assert.True(FrameChecks(new byte[] { 0x5F, 0x12, 0x34 }, 0x5F ^ 0x12 ^ 0x34));
            // 0x4D leaves out the last data byte, so the check must fail.
            Assert.False(FrameChecks(new byte[] { 0x5F, 0x12, 0x34 }, 0x5F ^ 0x12));
        }
    }
}
