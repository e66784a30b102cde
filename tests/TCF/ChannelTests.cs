using System;
using System.Threading;
using System.Threading.Tasks;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator;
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

            string text = "esc \u0003 esc-zero \u0003\u0000 end";
            object[] reply = new TaskCommand(pair[0], pair[0].GetRemoteService("Diagnostics"), "echo", text).Wait();
            Assert.Equal(text, reply[0]);
            pair[0].Close();
        }

        [Fact]
        public void UnknownCommandAndErrorObjectReachTheCommandAsErrorReports()
        {
            ChannelTCP[] pair = TcfSetup.OpenPair();
            var rejected = new TaskCommand(pair[0], pair[0].GetRemoteService("Diagnostics"), "not implemented command");
            var error = Assert.IsType<ErrorReport>(Assert.Throws<AggregateException>(() => rejected.Wait()).InnerException);
            Assert.Equal(IErrorReportConstants.TCF_ERROR_INV_COMMAND, error.GetErrorCode());

            var locator = (ILocator)pair[0].GetRemoteService(typeof(ILocator));
            var redirected = new Redirected();
            locator.Redirect("no such peer", redirected);
            Assert.True(redirected.Signal.Wait(5000));
            Assert.Equal(IErrorReportConstants.TCF_ERROR_UNKNOWN_PEER, ((IErrorReport)redirected.Error).GetErrorCode());
            Assert.Contains("Unknown peer ID", redirected.Error.Message);
            pair[0].Close();
        }

        [Fact]
        public void PeerAddedEventReachesTheRemoteLocatorListeners()
        {
            ChannelTCP[] pair = TcfSetup.OpenPair();
            var added = new Added();
            ((ILocator)pair[0].GetRemoteService(typeof(ILocator))).AddListener(added);
            RemotePeer peer = TcfSetup.NewPeer(1);
            Assert.True(added.Ids.TryTake(out string id, 5000));
            Assert.Equal(peer.GetID(), id);
            pair[0].Close();
        }

        [Fact]
        public void CloseEndsPendingCommandsAndTheOtherSide()
        {
            ChannelTCP[] pair = TcfSetup.OpenPair();
            pair[1].AddCommandServer("Silent", new Silent());
            var pending = new TaskCommand(pair[0], new GenericProxy(pair[0], "Silent"), "wait");
            var terminated = new ManualResetEventSlim();
            ((RemotePeer)pair[0].GetRemotePeer()).terminateCallback = p => terminated.Set();

            pair[0].Close();
            Assert.ThrowsAny<Exception>(() => pending.Wait());
            Assert.True(terminated.Wait(5000));
            for (int i = 0; i < 100 && pair[1].GetState() != IChannelConstants.STATE_CLOSED; i++) Thread.Sleep(50);
            Assert.Equal(IChannelConstants.STATE_CLOSED, pair[1].GetState());
            Assert.Throws<InvalidOperationException>(() => new TaskCommand(pair[0], new GenericProxy(pair[0], "Silent"), "late"));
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

        private class Silent : ICommandServer
        {
            public void Command(IToken token, string name, byte[] data) { }
        }
    }
}
