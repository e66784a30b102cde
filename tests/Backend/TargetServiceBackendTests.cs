using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TcfBackend;
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Device;
using Teltarex.VsIde.AvrStudio.Services.TargetService;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory;
using Tests.TCF;
using TcfProtocol = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol.Protocol;
using Xunit;

namespace Tests.Backend
{
    /// <summary>
    /// The target service through its own classes (ASOPeer, ToolProxy, KnownTool,
    /// ProgrammingTarget, DeviceProxy, MemoryProxy) against the backend stand-in.
    /// </summary>
    [Collection("Backend")]
    public class TargetServiceBackendTests
    {
        private const string Device = SimulatedTarget.DeviceName;
        private const string Isp = "ISP";
        private readonly BackendFixture fixture;

        public TargetServiceBackendTests(BackendFixture fixture)
        {
            this.fixture = fixture;
            // Other tests hand ATServiceProvider IDE stand-ins of their own backends.
            ATServiceProvider.ServiceProvider = fixture.Studio;
        }

        [Fact]
        public void PeerCheckAcceptsTheBackendAndRefusesOneLackingAService()
        {
            Assert.True(fixture.Peer.HasASOServices());

            using (var lacking = new TcfServer(0))
            {
                // "Processes" is removed from the list before Start, so this second server
                // advertises every service the backend does except that one.
                lacking.Services = lacking.Services.Where(s => s != "Processes").ToArray();
                lacking.Start();
                // The server is built with port 0 and its actual port is read back after Start, so
                // the peer connects to wherever the server ended up listening.
                var peer = new ASOPeer(null, TcfSetup.NewPeer(lacking.Port));
                Assert.False(peer.HasASOServices());
                // A refused peer is also reported to the user: the check posts a status whose
                // message contains "lacking services".
                Assert.Contains(fixture.Studio.Status.Statuses.ToArray(), s => s.Message.Contains("lacking services"));
                peer.CloseChannels();
                // The service list stays cached after the channels are closed.
                Assert.False(peer.HasASOServices());
            }
        }

        [Fact]
        public void AttachedToolBecomesAKnownToolWithTheBackendsSerialNumber()
        {
            // The tool's serial number, type and display name come from the backend's simulated
            // tool, and the name is the tool name followed by the serial in parentheses.
            KnownTool tool = fixture.NewKnownTool();

            Assert.Equal(SimulatedTarget.SerialNumber, tool.ToolSerialNumber);
            Assert.Equal(SimulatedTarget.ToolType, tool.ToolInfo.Type);
            Assert.Equal(SimulatedTarget.ToolName + " (" + SimulatedTarget.SerialNumber + ")", tool.Name);
        }

        [Fact]
        public void ToolConnectsAndDisconnects()
        {
            KnownTool tool = fixture.NewKnownTool();

            // Connect fills ToolContext from the backend, and Disconnect clears it back to null.
            Assert.True(tool.ToolSdk.Connect());
            Assert.True(tool.IsConnected);
            Assert.Equal(SimulatedTarget.ToolName, tool.ToolContext.GetName());

            Assert.True(tool.ToolSdk.Disconnect());
            Assert.False(tool.IsConnected);
            Assert.Null(tool.ToolContext);
        }

        [Fact]
        public void ToolContextStaysUnsetWhenTheBackendRejectsItsId()
        {
            KnownTool tool = fixture.NewKnownTool();
            // The backend does not know this id, so the refresh leaves ToolContext null and does
            // not throw.
            tool.ToolContextId = "tool.unknown";

            tool.RefreshToolContext();
            Assert.Null(tool.ToolContext);
        }

        [Fact]
        public void ProgramsAHexFileVerifiesAndReadsItBack()
        {
            KnownTool tool = fixture.NewKnownTool();
            ProgrammingTarget target = tool.CreateProgrammingTarget();
            // The binary path takes a new temporary name with its extension changed, so the
            // temporary file created by that GetTempFileName call is not the one deleted in
            // finally.
            string hex = Path.GetTempFileName(), bin = Path.ChangeExtension(Path.GetTempFileName(), ".bin");
            try
            {
                // The pattern byte is (i * 7 + 1) truncated to a byte: i = 0 gives 1, and i = 37
                // gives 260, which wraps to 4. The 300 bytes make 18 full 16-byte records and one
                // 12-byte record, so the writer also handles a short last line.
                byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 1)).ToArray();
                File.WriteAllText(hex, IntelHex(0x100, data));
                IStatus status;

                // The erase comes first, so every byte the hex file does not cover reads back as
                // 0xFF.
                Assert.True(target.Erase(Isp, Device).IsOk());
                Assert.True(target.Program("flash", Isp, Device, hex, true, true, null, out status), status.Message);
                Assert.True(target.Verify("flash", Isp, Device, hex, null, out status), status.Message);
                Assert.True(target.Read("flash", Isp, Device, bin, null, out status), status.Message);

                byte[] image = File.ReadAllBytes(bin);
                // Read dumps the whole 32 KiB flash, not just the programmed range. The data
                // therefore sits at offset 0x100, and the erased bytes below it are all 0xFF.
                Assert.Equal(32 * 1024, image.Length);
                Assert.Equal(data, image.Skip(0x100).Take(data.Length).ToArray());
                Assert.All(image.Take(0x100), b => Assert.Equal(0xFF, b));

                // Flipping flash byte 0x105 on the server corrupts data[5] on the device. Verify
                // must then fail and report that exact address.
                fixture.Server.Target.Find("prog").Data[0x105] ^= 0xFF;
                Assert.False(target.Verify("flash", Isp, Device, hex, null, out status));
                Assert.Contains("address=0x0105", status.Message);

                // A failing command fails its command set, though the session ends well.
                var set = new TargetCommandSet(new ITargetCommand[] { new WriteMemory(Isp, Device, "flash", hex + ".none", true, true) }, null);
                Assert.False(target.SetupProgrammingSessionAndExecuteCommandSet(set).IsOk());
            }
            finally
            {
                tool.DeleteProgrammingTarget(target);
                File.Delete(hex);
                File.Delete(bin);
            }
        }

        [Fact]
        public void FusesAndLockBitsAreWrittenReadAndVerified()
        {
            KnownTool tool = fixture.NewKnownTool();
            ProgrammingTarget target = tool.CreateProgrammingTarget();
            try
            {
                IDevice device = ATServiceProvider.DeviceService.GetDeviceFromName(Device);
                // Values are looked up by register name, so each fuse and lock-bit register of the
                // device needs an entry here, or the ForEach below throws KeyNotFoundException.
                var values = new Dictionary<string, uint> { { "LOW", 0xE2 }, { "HIGH", 0xD1 }, { "EXTENDED", 0x05 }, { "LOCKBIT", 0x0F } };
                List<TargetRegister> written = Registers(device);
                written.ForEach(r => r.Value = values[r.Name]);
                IStatus status;

                Assert.True(target.WriteRegisters(Isp, Device, written, null, out status), status.Message);
                // The server's "fuses" memory holds LOW, HIGH and EXTENDED as bytes 0, 1 and 2,
                // and lock bits are byte 0 of "lockbits".
                Assert.Equal(new byte[] { 0xE2, 0xD1, 0x05 }, fixture.Server.Target.Find("fuses").Data);
                Assert.Equal(0x0F, fixture.Server.Target.Find("lockbits").Data[0]);

                // A fresh list starts without the written values, so the values checked afterwards
                // come only from the device.
                List<TargetRegister> read = Registers(device);
                Assert.True(target.ReadRegisters(Isp, Device, ref read, null, out status), status.Message);
                Assert.All(read, r => Assert.Equal(values[r.Name], r.Value));
                Assert.True(target.VerifyRegisters(Isp, Device, written, null, out status), status.Message);

                // The HIGH fuse is changed on the device behind the target's back, so verifying
                // the earlier list must now fail.
                fixture.Server.Target.Find("fuses").Data[1] = 0x99;
                Assert.False(target.VerifyRegisters(Isp, Device, written, null, out status));

                // Lock bits 0x0F leave the security bit unset.
                Assert.False(target.VerifySecurityBit(Isp, Device, null).IsOk());
            }
            finally
            {
                tool.DeleteProgrammingTarget(target);
            }
        }

        [Fact]
        public void MemoryIsWrittenAndReadThroughTheMemoryProxy()
        {
            KnownTool tool = fixture.NewKnownTool();
            Assert.True(tool.ToolSdk.Connect());
            try
            {
                IStatus status;
                // The device object needs a connected tool, and its memory is reachable only after
                // a programming session has started on it.
                IDeviceContext device = tool.CreateDeviceObject(out status, Device, Isp);
                Assert.True(device.StartSession(SessionType.ProgrammingSession, device.GetId(), out status), status.Message);
                IMemory memory = tool.GetMemoryService();
                // Single throws unless exactly one child memory context of the device is named
                // "eeprom".
                string eeprom = memory.GetChildren(device.GetId()).Single(id => memory.GetContext(id).GetName() == "eeprom");
                byte[] data = { 0xDE, 0xAD, 0xBE, 0xEF };
                MemoryError[] errors;

                // SetMemory returns the errors it met, so an empty array means all four bytes were
                // written at offset 0x10; the server's eeprom is then checked directly.
                Assert.Empty(memory.SetMemory(eeprom, 0x10, 1, data.Length, 0, data, out status));
                Assert.Equal(data, memory.GetMemory(eeprom, 0x10, 1, data.Length, 0, out errors, out status));
                Assert.Equal(data, fixture.Server.Target.Find("eeprom").Data.Skip(0x10).Take(4).ToArray());

                // Eight bytes starting at 1020 run past the end of the eeprom. The read then
                // returns null with a failed status instead of partial data.
                Assert.Null(memory.GetMemory(eeprom, 1020, 1, 8, 0, out errors, out status));
                Assert.False(status.IsOk());
                Assert.Contains("outside eeprom", status.UserMessage);

                // DebugTarget reads through the cache: a failed read fails again when repeated.
                var cached = new CachingMemoryService(memory);
                // The first call fills the cache with the failed outcome. The second call checks
                // that the failure is not turned into a successful cached read.
                cached.GetMemory(eeprom, 1020, 1, 8, 0, out errors, out status);
                Assert.Null(cached.GetMemory(eeprom, 1020, 1, 8, 0, out errors, out status));
                Assert.False(status.IsOk());
                Assert.True(device.EndSession());
            }
            finally
            {
                tool.ToolSdk.Disconnect();
            }
        }

        [Fact]
        public void LaunchAndComputeFailWhenTheBackendIsGone()
        {
            // OpenPair returns two connected channel ends. Closing end 0 leaves the proxies below
            // with no backend behind them, and they must report that through status rather than
            // throw.
            var channel = TcfSetup.OpenPair()[0];
            channel.Close();
            IStatus status;
            Assert.Null(new ProcessesProxy(channel).launch("a.elf", Device, new Dictionary<string, object>(), out status));
            Assert.False(status.IsOk());

            ExpressionInfo expression; ValueInfo value; SymbolInfo symbol;
            Assert.False(new ExpressionsProxy(channel).Compute("stack", "C", "x", out expression, out value, out symbol, out status));
            Assert.False(status.IsOk());
        }

        [Fact]
        public void FirmwareCheckAndSelfTestFollowTheToolsFirmware()
        {
            KnownTool tool = fixture.NewKnownTool();
            IStatus status;
            string message;

            // The simulated tool starts on its bundled firmware, so the check and the self test
            // both pass.
            Assert.True(tool.CheckFirmware(out status));
            Assert.True(tool.RunToolSelfTest(out message, out status));
            Assert.Equal("Self test passed OK.", message);

            // An older firmware version on the simulated tool makes both calls fail, and the self
            // test message explains the firmware is out of date.
            fixture.Server.Target.FirmwareVersion = "1.10";
            try
            {
                Assert.False(tool.CheckFirmware(out status));
                Assert.False(tool.RunToolSelfTest(out message, out status));
                Assert.Contains("out of date", message);
            }
            finally
            {
                // The bundled version is put back in finally, because the server is shared and
                // later tests expect the firmware check to pass.
                fixture.Server.Target.FirmwareVersion = fixture.Server.Target.BundledFirmwareVersion;
            }
        }

        [Fact]
        public void PowerStateEventsReachTheDeviceListener()
        {
            KnownTool tool = fixture.NewKnownTool();
            Assert.True(tool.ToolSdk.Connect());
            var listener = new RecordingListener();
            IDeviceContext device = null;
            try
            {
                IStatus status;
                device = tool.CreateDeviceObject(out status, Device, Isp);
                device.AddListener(listener);

                // Setting TargetVoltage to 0 on the tool context makes the backend announce the
                // target as unpowered. The listener then records "<device id> False"; 3.3 powers
                // it back on with "True".
                Assert.True(tool.ToolContext.SetProperties(new Dictionary<string, object> { { "TargetVoltage", 0 } }, out status));
                Assert.Equal(device.GetId() + " False", listener.Next());
                Assert.True(tool.ToolContext.SetProperties(new Dictionary<string, object> { { "TargetVoltage", 3.3 } }, out status));
                Assert.Equal(device.GetId() + " True", listener.Next());
            }
            finally
            {
                // The listener is removed only if the device object was created before a failure.
                if (device != null)
                    device.RemoveListener(listener);
                tool.ToolSdk.Disconnect();
            }
        }

        [Fact]
        public void DebugWireOptionsKeepTheStoredClockDivider()
        {
            // These are the default instance properties, and no tool is involved in this test.
            var info = new ToolInstanceInfo(ToolInstanceInfo.CreateDefaultProperties());
            info.SetInterface("debugWIRE");
            info.SetClock(4, false);

            // With debugWIRE selected, the clock set through SetClock(4, false) appears as
            // DebugWireClockDiv 4 in the "InterfaceProperties" map of the options in target
            // format.
            var iface = (Dictionary<string, object>)info.GetOptionsInTargetFormat(false)["InterfaceProperties"];
            Assert.Equal(4, iface["DebugWireClockDiv"]);
        }

        [Fact]
        public void StreamEventReachesTheProxyOnceWhateverListenersItHas()
        {
            // The proxy uses the fixture peer's channel, and a second listener is added so the
            // event has more than one listener to reach.
            var stream = new StreamProxy(fixture.Peer.GetChannel(true));
            var other = new OtherStreamListener();
            stream.AddListener(other);
            int count = 0;
            var seen = new ManualResetEventSlim();
            // The handler counts calls with Interlocked and signals the test thread, since it runs
            // on the dispatch thread.
            stream.OnStreamEvent += (s, e) => { Interlocked.Increment(ref count); seen.Set(); };

            fixture.Server.SendEvent("Stream", "data", "edbg", "id", 5L);
            Assert.True(seen.Wait(5000));
            // Every listener hears the event in the same dispatch, which is over once this returns.
            TcfProtocol.InvokeAndWait(new Run(() => { }));
            Assert.Equal(1, count);
            // Both listeners are removed, the proxy's own registration included, because the
            // channel belongs to the shared fixture.
            stream.RemoveListener(other);
            stream.RemoveListener(stream);
        }

        /// <summary>
        /// Builds new TargetRegister objects on each call from the device's fuse groups plus its
        /// "Lockbits" group. Each register is paired with the name of its group's address space, so
        /// the written and read lists never share objects.
        /// </summary>
        private static List<TargetRegister> Registers(IDevice device)
        {
            return device.GetFuses().Concat(device.GetRegister("Lockbits"))
                .SelectMany(g => g.Registers.Select(r => new TargetRegister(r, g.AddressSpace.Name))).ToList();
        }

        /// <summary>
        /// Writes Intel HEX text: one type 0 record per 16-byte chunk, then the end-of-file record.
        /// A record holds the length, the address high and low bytes, the type, the data and a
        /// checksum equal to the two's complement of their byte sum. For example, one byte 0x01 at
        /// address 0 sums to 2, which gives checksum 0xFE and ":0100000001FE". Only 16 address bits
        /// are written and no extended-address records are produced, so addresses must stay below
        /// 0x10000.
        /// </summary>
        private static string IntelHex(int address, byte[] data)
        {
            var text = new StringBuilder();
            for (int i = 0; i < data.Length; i += 16)
            {
                byte[] line = data.Skip(i).Take(16).ToArray();
                int a = address + i;
                var record = new List<byte> { (byte)line.Length, (byte)(a >> 8), (byte)a, 0 };
                record.AddRange(line);
                // Casting the negated sum to a byte after masking gives the checksum that makes
                // all record bytes sum to zero modulo 256.
                record.Add((byte)(-record.Sum(b => b) & 0xFF));
                text.Append(':').Append(string.Concat(record.Select(b => b.ToString("X2")))).Append('\n');
            }
            return text.Append(":00000001FF\n").ToString();
        }

        /// <summary>
        /// Handles nothing, and serves only as the extra listener on the stream proxy.
        /// </summary>
        private class OtherStreamListener : IStreamListener
        {
            public void OnCreated(object sender, EventArgs e) { }
            public void OnDisposed(object sender, EventArgs e) { }
        }

        /// <summary>
        /// Queues power-state events raised on the event thread and hands them to the test thread
        /// one at a time, in the order they arrived.
        /// </summary>
        private class RecordingListener : IDeviceListener
        {
            private readonly Queue<string> events = new Queue<string>();

            public void ContextChanged()
            {
            }

            public void ExternalReset(string contextId, bool wasApplied)
            {
            }

            public void PowerStateChanged(string contextId, bool wasPoweredOn)
            {
                lock (events)
                {
                    events.Enqueue(contextId + " " + wasPoweredOn);
                    // PulseAll wakes a Next call that is waiting on the empty queue.
                    Monitor.PulseAll(events);
                }
            }

            public string Next()
            {
                lock (events)
                {
                    // Next waits once for up to 5 seconds, so a missing event makes the assertion
                    // fail instead of hanging the test.
                    if (events.Count == 0)
                        Monitor.Wait(events, 5000);
                    // The result is null if the queue is still empty after the wait.
                    return events.Count == 0 ? null : events.Dequeue();
                }
            }
        }
    }
}
