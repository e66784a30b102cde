using TcfBackend;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Tests.TCF;
using Xunit;

namespace Tests.Targets
{
    public class ProgrammingSessionTests
    {
        [Fact]
        public void SignatureReadAtTheSessionStartStillVerifiesThePartAfterTheContextIsRefreshed()
        {
            TcfSetup.StartProtocol();
            using (var server = new TcfServer(0))
            {
                server.Start();
                ATServiceProvider.ServiceProvider = new StudioStandIn.StudioServiceProvider(server.Port);
                var channel = new ChannelTCP(TcfSetup.NewPeer(server.Port), "127.0.0.1", server.Port, false);
                Assert.True(channel.Connect(5000));
                var tools = new ToolProxy(channel);
                var devices = new DeviceProxy(channel);
                Connection connection = tools.GetAttachedTools("")[0];
                var tool = new KnownTool(tools, devices, connection, null);
                // Held open as KnownTool.CreateProgrammingTarget holds it.
                tool.ToolSdk.Connect();
                var target = new ProgrammingTarget(tool, connection, null, devices, new ModuleProxy(channel),
                                                   new MemoryProxy(channel), ATServiceProvider.DeviceService);

                // The device check has to come first: it is the session start whose signature read
                // the later match is expected to use.
                Assert.True(target.CheckDevice("ISP", SimulatedTarget.DeviceName).IsOk());
                string found;
                // The message is null, so no tool text can name the part, and the test expects the
                // match and the found name to come from the earlier read.
                Assert.True(target.DoesSignatureMatch(null, out found));
                Assert.Equal(SimulatedTarget.DeviceName, found);
                channel.Close();
            }
        }
    }
}
