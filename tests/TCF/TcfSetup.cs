using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Local;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using TcfProtocol = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol.Protocol;

namespace Tests.TCF
{
    /// <summary>
    /// Starts the program's own event queue once (as TargetService does) and opens a pair of
    /// ChannelTCPs joined over 127.0.0.1.
    /// </summary>
    internal static class TcfSetup
    {
        private static readonly object gate = new object();

        public static void StartProtocol()
        {
            lock (gate)
            {
                if (TcfProtocol.GetEventQueue() != null) return;
                Type type = typeof(TcfProtocol).Assembly.GetType("Teltarex.VsIde.AvrStudio.Services.TargetService.EventQueue");
                object queue = Activator.CreateInstance(type, true);
                TcfProtocol.SetEventQueue((IEventQueue)queue);
                type.GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(queue, null);
            }
        }

        public static RemotePeer NewPeer(int port)
        {
            return new RemotePeer(new Dictionary<string, string>
            {
                { "ID", "Test" + Guid.NewGuid() }, { "Name", "Test" }, { "TransportName", "TCP" },
                { "Host", "127.0.0.1" }, { "Port", port.ToString() }
            });
        }

        /// <summary>
        /// Returns the client channel (opened, Hello received) and the server side of it.
        /// </summary>
        public static ChannelTCP[] OpenPair()
        {
            StartProtocol();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                ChannelTCP client = new ChannelTCP(NewPeer(port), "127.0.0.1", port, false);
                Task<bool> connect = Task.Run(() => client.Connect(5000));
                ChannelTCP server = new ChannelTCP(LocatorService.GetLocalPeer(), NewPeer(port), listener.AcceptSocket());
                if (!connect.Result) throw new Exception("channel did not open");
                for (int i = 0; i < 100 && server.GetState() != IChannelConstants.STATE_OPEN; i++) System.Threading.Thread.Sleep(50);
                return new[] { client, server };
            }
            finally
            {
                listener.Stop();
            }
        }
    }

    /// <summary>
    /// A command whose reply values (or error) complete a task.
    /// </summary>
    internal class TaskCommand : Command
    {
        public readonly TaskCompletionSource<object[]> Reply = new TaskCompletionSource<object[]>();

        public TaskCommand(IChannel channel, IService service, string command, params object[] args)
        {
            Send(channel, service, command, args);
        }

        public override void Done(Exception error, object[] args)
        {
            if (error != null) Reply.SetException(error);
            else Reply.SetResult(args);
        }

        public object[] Wait()
        {
            if (!Reply.Task.Wait(5000)) throw new TimeoutException();
            return Reply.Task.Result;
        }
    }
}
