using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using StudioStandIn;
using TcfBackend;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Local;
using Tests.TCF;
using TargetServiceClass = Teltarex.VsIde.AvrStudio.Services.TargetService.TargetService;
using TcfProtocol = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol.Protocol;
using Xunit;

namespace Tests.TargetService
{
    /// <summary>
    /// The TCF peers window's control in a form (Windows Forms under Xvfb), joined as
    /// TCFPeersWindow.OnCreate joins it, with a backend stand-in of its own whose peer is made by
    /// CreateTCFPeers and whose channel is open, as TargetTracker leaves it. The diagnostics suite
    /// closes that channel when it ends.
    /// </summary>
    public class TcfPeersWindowTests
    {
        [Fact]
        public void ListsTheBackendPeerDetectsItsServicesAndRunsDiagnostics()
        {
            IServiceProvider ide = ATServiceProvider.ServiceProvider;
            using (var server = new TcfServer(0))
            using (var form = new Form())
            {
                server.Start();
                var studio = new StudioServiceProvider(server.Port);
                ATServiceProvider.ServiceProvider = studio;
                TcfSetup.StartProtocol();
                TargetServiceClass.CreateTCFPeers();
                var peer = (RemotePeer)studio.Backends.Backends.Single().Peer;
                var asoPeer = new ASOPeer(null, peer);
                var control = new TCFPeersWindowControl { Dock = DockStyle.Fill };
                control.tcfPeerList.SetLogViewer(control.tcfLogViewer);
                control.tcfPeerList.SetTrackSelectionService(null);
                try
                {
                    form.Controls.Add(control);
                    form.Show();

                    TreeNode node = null;
                    PumpUntil(() => (node = control.tcfPeerList.Nodes.Find(peer.GetID(), false).FirstOrDefault()) != null, 10);
                    Assert.Same(peer, node.Tag);

                    Rectangle bounds = node.Bounds;
                    control.tcfPeerList.ClickHandler(control.tcfPeerList, new MouseEventArgs(MouseButtons.Left, 1, bounds.X + 1, bounds.Y + 1, 0));
                    control.tcfPeerList.DetectServicesHandler(control.tcfPeerList, EventArgs.Empty);
                    PumpUntil(() => node.Nodes.Count == server.Services.Length, 10);
                    Assert.Equal(server.Services.OrderBy(s => s), node.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(s => s));

                    // The peer's tab stays behind, so its box has no handle and the viewer writes it
                    // from the dispatch thread: it is read there until the suite's closing line.
                    control.tcfPeerList.RunDiagnosticsHandler(control.tcfPeerList, EventArgs.Empty);
                    Control box = control.tcfLogViewer.TabPages[peer.GetID()].Controls[0];
                    string log = "";
                    PumpUntil(() =>
                    {
                        TcfProtocol.InvokeLater(new Run(() => log = box.Text));
                        return log.Contains("****");
                    }, 120);
                    Assert.Contains("**** TESTS COMPLETED SUCESSFULLY ****", log);
                    Assert.Equal(1024, Regex.Matches(log, @"--\) C \S+ Diagnostics echo ").Count);
                    Assert.Equal(2048, Regex.Matches(log, @"--\) C \S+ Diagnostics echoFP ").Count);

                    control.Dispose();
                    Assert.DoesNotContain(LocatorService.GetListeners().ToArray(), l => l == control.tcfPeerList);
                }
                finally
                {
                    TcfProtocol.RemoveChannelOpenListener(control.tcfLogViewer);
                    TcfProtocol.SetLogger(null);
                    asoPeer.CloseChannels();
                    ATServiceProvider.ServiceProvider = ide;
                }
            }
        }

        /// <summary>
        /// Runs the form's messages (the control's Invoke calls from the dispatch thread need them)
        /// until the condition holds or the time is up.
        /// </summary>
        private static void PumpUntil(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }
    }
}
