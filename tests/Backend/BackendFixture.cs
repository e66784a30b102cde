using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StudioStandIn;
using TcfBackend;
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Tool;
using Teltarex.VsIde.AvrStudio.Services.TargetService;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Tests.TCF;
using TargetServiceClass = Teltarex.VsIde.AvrStudio.Services.TargetService.TargetService;
using Xunit;

namespace Tests.Backend
{
    /// <summary>
    /// The backend stand-in runs in-process on a free port and the IDE stand-in is handed to
    /// ATServiceProvider; the peer is made as TargetService makes it (CreateTCFPeers) and wrapped
    /// in an ASOPeer as TargetTracker does.
    /// </summary>
    public sealed class BackendFixture : IDisposable
    {
        public readonly TcfServer Server = new TcfServer(0);
        public readonly StudioServiceProvider Studio;
        public readonly ASOPeer Peer;

        public BackendFixture()
        {
            Server.Start();
            Studio = new StudioServiceProvider(Server.Port);
            ATServiceProvider.ServiceProvider = Studio;
            TcfSetup.StartProtocol();
            TargetServiceClass.CreateTCFPeers();
            Peer = new ASOPeer(null, (RemotePeer)Studio.Backends.Backends.Single().Peer);
        }

        /// <summary>
        /// The attached tool as TargetTracker.SetNewTargetList turns it into a KnownTool (its tool
        /// info found through ToolInfoServiceQueries, which is internal).
        /// </summary>
        public KnownTool NewKnownTool()
        {
            Connection connection = Peer.GetToolService().GetAttachedTools("").Single();
            MethodInfo query = typeof(KnownTool).Assembly
                .GetType("Teltarex.VsIde.AvrStudio.Services.TargetService.ToolInfoServiceQueries")
                .GetMethod("GetToolInfoFromConnection");
            IToolInfo info = (IToolInfo)query.Invoke(null, new object[] { ATServiceProvider.ToolService, connection });
            return new KnownTool(Peer, connection, info) { IsOnUsbList = true };
        }

        public void Dispose()
        {
            Peer.CloseChannels();
            Server.Dispose();
        }
    }

    [CollectionDefinition("Backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture>
    {
    }
}
