/*
 * Publishes a backend as a TCF peer whose host and port come from that backend, and ties the two
 * lifetimes together: discarding the peer shuts down a running backend, and a backend shutdown
 * discards the peer.
 */
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.BackendService;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core
{
    public class BackendPeer : RemotePeer
    {
        private readonly IBackend backend;
        /// <summary>
        /// Shared by all instances and incremented once per construction, giving the IDs LocalHIL0,
        /// LocalHIL1 and so on.
        /// </summary>
        private static int count;

        public BackendPeer(IBackend backend)
            : base(new Dictionary<string, string>
                {
                    {"Port", backend.ConnectedPort.ToString()},
                    {"Host", backend.ConnectedHost},
                    {"ID", "LocalHIL" + count++},
                    {"Name", "Local HIL"},
                    {"OSName", "Windows"},
                    {"TransportName", "TCP"}
                })
        {
            this.backend = backend;
            this.backend.ShutDownHandler += OnBackendShutDown;
        }

        public override void DiscardPeer()
        {
            base.DiscardPeer();
            if (backend == null)
            {
                return;
            }
            // The handler is removed before ShutDown, so a shutdown event raised from that call
            // cannot reach DiscardPeer again; a backend that is not running is only unsubscribed.
            if (backend.IsRunning)
            {
                backend.ShutDownHandler -= OnBackendShutDown;
                backend.ShutDown();
            }
            else
            {
                backend.ShutDownHandler -= OnBackendShutDown;
            }
        }

        private void OnBackendShutDown(IBackend shutDownBackend)
        {
            DiscardPeer();
        }
    }
}
