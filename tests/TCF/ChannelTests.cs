/*
 * Tests the TCF channel layer over a connected pair of ChannelTCP ends from TcfSetup.OpenPair,
 * plus the local loop channel. Commands go from end 0 to services on end 1, including the test's
 * own Probe and Bye command servers. Replies and events arrive on the dispatch thread, and small
 * callback classes record them and signal a ManualResetEventSlim or BlockingCollection. The test
 * thread waits on that signal for up to 5 seconds before asserting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Local;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator;
using TcfProtocol = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol.Protocol;
using Xunit;

namespace Tests.TCF
{
    public class ChannelTests
    {
        [Fact]
        public void HelloListsServicesAndDiagnosticsEchoesDataHoldingEsc()
        {
            ChannelTCP[] pair = TcfSetup.OpenPair();
            Assert.Equal(IChannelConstants.STATE_OPEN, pair[1].GetState());
            Assert.Contains("Diagnostics", pair[0].GetRemoteServices());
            Assert.Contains("Locator", pair[0].GetRemoteServices());

            var diagnostics = Assert.IsType<DiagnosticsProxy>(pair[0].GetRemoteService(typeof(IDiagnostics)));
            var echoed = new Echoed();
            // TCF framing uses byte 3 as its escape, so the text holds a bare 3 and a 3 followed
            // by 0. The echo must then come back unchanged through escaping and unescaping.
            string text = "esc \u0003 esc-zero \u0003\u0000 end";
            // Echo is started on the protocol dispatch thread through InvokeAndWait, and the reply
            // arrives later in the Echoed callback.
            TcfProtocol.InvokeAndWait(new Run(() => diagnostics.Echo(text, echoed)));
            Assert.True(echoed.Signal.Wait(5000));
            Assert.Null(echoed.Error);
            Assert.Equal(text, echoed.Text);
            pair[0].Close();
        }

        [Fact]
        public void LocalPeerOpensALoopChannelThatServesItsOwnDiagnostics()
        {
            TcfSetup.StartProtocol();
            IChannel loop = LocatorService.GetLocalPeer().OpenChannel(0);
            // Polls up to 100 times at 50 ms intervals, giving about 5 seconds for the loop
            // channel to open.
            for (int i = 0; i < 100 && loop.GetState() != IChannelConstants.STATE_OPEN; i++) Thread.Sleep(50);
            Assert.IsType<ChannelLoop>(loop);
            // TaskCommand sends "echoFP" with 2.5 and blocks in Wait until the reply's argument
            // array arrives.
            object[] reply = new TaskCommand(loop, loop.GetRemoteService("Diagnostics"), "echoFP", 2.5).Wait();
            Assert.Equal(2.5, reply[0]);
            loop.Close();
        }

        [Fact]
        public void UnknownCommandAndErrorObjectReachTheCommandAsErrorReports()
        {
            ChannelTCP[] pair = TcfSetup.OpenPair();
            var diagnostics = (IDiagnostics)pair[0].GetRemoteService(typeof(IDiagnostics));
            var rejected = new Echoed();
            // The peer has no such command, so the callback receives an ErrorReport with the
            // invalid-command code rather than a result.
            TcfProtocol.InvokeAndWait(new Run(() => diagnostics.Not_implemented_command(rejected)));
            Assert.True(rejected.Signal.Wait(5000));
            Assert.Equal(IErrorReportConstants.TCF_ERROR_INV_COMMAND, Assert.IsType<ErrorReport>(rejected.Error).GetErrorCode());

            var locator = (ILocator)pair[0].GetRemoteService(typeof(ILocator));
            var redirected = new Redirected();
            // Redirecting to a peer id that does not exist yields an unknown-peer error whose
            // message mentions the id.
            locator.Redirect("no such peer", redirected);
            Assert.True(redirected.Signal.Wait(5000));
            Assert.Equal(IErrorReportConstants.TCF_ERROR_UNKNOWN_PEER, ((IErrorReport)redirected.Error).GetErrorCode());
            Assert.Contains("Unknown peer ID", redirected.Error.Message);
            pair[0].Close();
        }

        [Fact]
        public void SynchronousCallsTurnErrorFirstRepliesIntoResultOrStatus()
        {
            ChannelTCP[] pair = TcfSetup.OpenPair();
            // Probe is registered under "Probe" on end 1, and the GenericProxy on end 0 sends
            // commands to that service name.
            pair[1].AddCommandServer("Probe", new Probe(pair[1]));
            var probe = new GenericProxy(pair[0], "Probe");

            Teltarex.Studio.Services.IStatus status;
            // DoCommand strips the leading error slot and returns the result typed as a
            // dictionary. ParseResult then maps its keys onto SymbolInfo, and ulong.MaxValue
            // checks that a full 64-bit unsigned address survives JSON.
            var map = pair[0].DoCommand<System.Collections.Generic.Dictionary<string, object>>(probe, "get", new object[] { "id" }, out status);
            Assert.True(status.IsOk());
            SymbolInfo info = AbstractChannel.ParseResult<SymbolInfo>(map);
            Assert.Equal("id", info.Name);
            Assert.Equal(5, info.Size);
            Assert.Equal(ulong.MaxValue, info.Address);

            // A non-null error object makes DoCommand return null with a failed status whose
            // message is the error's Format text.
            Assert.Null(pair[0].DoCommand<string>(probe, "fail", null, out status));
            Assert.False(status.IsOk());
            Assert.Contains("memories are locked", status.Message);

            ErrorReport report;
            // "yes" returns true and a null result from "void" also counts as true. "no" returns
            // false without a report, and only "fail" returns false with the error code.
            Assert.True(AbstractChannel.SendSyncroneouslyReturnBool(pair[0], probe, null, "yes", out report));
            Assert.True(AbstractChannel.SendSyncroneouslyReturnBool(pair[0], probe, null, "void", out report));
            Assert.False(AbstractChannel.SendSyncroneouslyReturnBool(pair[0], probe, null, "no", out report));
            Assert.Null(report);
            Assert.False(AbstractChannel.SendSyncroneouslyReturnBool(pair[0], probe, null, "fail", out report));
            Assert.Equal(131121, report.GetErrorCode());

            // Probe answers true to a command named "deactivate", and that answer is what
            // Deactivate reports here.
            Assert.True(new TCFTraceSession(pair[0], probe, new System.Collections.Generic.Dictionary<string, object>()).Deactivate("ctx", out status));
            Assert.True(status.IsOk());
            pair[0].Close();
        }

        [Fact]
        public void PeerAddedEventReachesTheRemoteLocatorListeners()
        {
            ChannelTCP[] pair = TcfSetup.OpenPair();
            var added = new Added();
            ((ILocator)pair[0].GetRemoteService(typeof(ILocator))).AddListener(added);
            // Creating a peer adds it locally, and the remote locator's event for it reaches the
            // listener registered through end 0.
            RemotePeer peer = TcfSetup.NewPeer(1);
            Assert.True(added.Ids.TryTake(out string id, 5000));
            Assert.Equal(peer.GetID(), id);
            pair[0].Close();
        }

        [Fact]
        public void PeerClosingDeliversItsLastReplyAndEndsPendingCommands()
        {
            ChannelTCP[] pair = TcfSetup.OpenPair();
            pair[1].AddCommandServer("Bye", new Bye(pair[1]));
            var service = new GenericProxy(pair[0], "Bye");
            var terminated = new ManualResetEventSlim();
            ((RemotePeer)pair[0].GetRemotePeer()).terminateCallback = p => terminated.Set();

            // "wait" is never answered, while "bye" is answered right before Bye closes end 1. The
            // answered command gets its reply, the pending one fails, and end 0 ends up closed and
            // refuses new commands.
            var pending = new TaskCommand(pair[0], service, "wait");
            var answered = new TaskCommand(pair[0], service, "bye");
            Assert.Equal("bye", answered.Wait()[0]);
            Assert.ThrowsAny<Exception>(() => pending.Wait());
            Assert.True(terminated.Wait(5000));
            Assert.Equal(IChannelConstants.STATE_CLOSED, pair[0].GetState());
            Assert.Throws<InvalidOperationException>(() => new TaskCommand(pair[0], service, "late"));
        }

        /// <summary>
        /// Records the error and text before Set, so the test thread reads them only after its Wait
        /// returns.
        /// </summary>
        private class Echoed : DoneEcho, DoneNotImplementedCommand
        {
            public readonly ManualResetEventSlim Signal = new ManualResetEventSlim();
            public Exception Error;
            public string Text;

            public void DoneEcho(IToken token, Exception error, string s)
            {
                Error = error;
                Text = s;
                Signal.Set();
            }

            public void DoneNotImplementedCommand(IToken token, Exception error)
            {
                Error = error;
                Signal.Set();
            }
        }

        private class Redirected : DoneRedirect
        {
            public readonly ManualResetEventSlim Signal = new ManualResetEventSlim();
            public Exception Error;

            public void DoneRedirect(IToken token, Exception error)
            {
                Error = error;
                Signal.Set();
            }
        }

        private class Added : LocatorListener
        {
            public readonly System.Collections.Concurrent.BlockingCollection<string> Ids = new System.Collections.Concurrent.BlockingCollection<string>();

            public void PeerAdded(IPeer peer) { Ids.Add(peer.GetID()); }
            public void PeerChanged(IPeer peer) { }
            public void PeerRemoved(string id) { }
            public void PeerHeartBeat(string id) { }
        }

        /// <summary>
        /// Replies error first, as the backend's services do.
        /// </summary>
        private class Probe : ICommandServer
        {
            private readonly IChannel channel;
            public Probe(IChannel channel) { this.channel = channel; }

            /// <summary>
            /// Replies with a two-element sequence, error first and then the result. "get" returns
            /// a map naming the first argument, "void" returns null, and any other name returns a
            /// bool that is true only for "yes" and "deactivate". "fail" sends an error map and a
            /// null result.
            /// </summary>
            public void Command(IToken token, string name, byte[] data)
            {
                object result = name == "get"
                    ? new System.Collections.Generic.Dictionary<string, object> { { "Name", JSON.ParseSequence(data)[0] }, { "Size", 5 }, { "Address", ulong.MaxValue } }
                    : name == "void" ? null : (object)(name == "yes" || name == "deactivate");
                object error = name == "fail"
                    ? new System.Collections.Generic.Dictionary<string, object> { { "Code", 131121 }, { "Format", "memories are locked" } }
                    : null;
                channel.SendResult(token, JSON.ToJSONSequence(new object[] { error, name == "fail" ? null : result }));
            }
        }

        /// <summary>
        /// Leaves "wait" unanswered; answers "bye" and then closes its channel.
        /// </summary>
        private class Bye : ICommandServer
        {
            private readonly IChannel channel;
            public Bye(IChannel channel) { this.channel = channel; }

            /// <summary>
            /// Any command other than "bye" is left unanswered, which keeps "wait" pending until
            /// the channel closes.
            /// </summary>
            public void Command(IToken token, string name, byte[] data)
            {
                if (name != "bye") return;
                channel.SendResult(token, JSON.ToJSONSequence(new object[] { "bye" }));
                channel.Close();
            }
        }
    }
}
