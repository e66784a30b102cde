/*
 * Supplies the timeouts, in milliseconds, for TCF commands: a base protocol timeout read live from
 * the backend options, three longer ones derived from it, and a sentinel that
 * GenericSyncroneusCommand swaps for PROTOCOL_TIMEOUT.
 */
using Teltarex.VsIde.AvrStudio.Services.BackendService;
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
    public class TCFConstants 
    {
        // internal default value if nothing from UI
        private static int FAKESDM_PROTOCOL_TIMEOUT = 100000;

        public const int UNDEFINED_TIMEOUT = -4711;
        
        /// <summary>
        /// Evaluated on each read, so an options change applies at once; with a 20000 ms
        /// communication timeout this gives 120000 ms.
        /// </summary>
        public static int LAUNCH_TIMEOUT { get { return PROTOCOL_TIMEOUT + 100000; } }
        public static int ERASE_TIMEOUT { get { return PROTOCOL_TIMEOUT + 100000; } }
        public static int ATTACHED_TOOLS_TIMEOUT { get { return PROTOCOL_TIMEOUT + 50000;} }

        public static int PROTOCOL_TIMEOUT
        {
            get
            {
                IBackendService mBackendService = ATServiceProvider.GetService<SBackendService, IBackendService>();
                if (mBackendService != null && mBackendService.BackendServiceOptions != null)
                    return mBackendService.BackendServiceOptions.CommunicationTimeout;
                // Used when the backend service or its options are unavailable.
                return FAKESDM_PROTOCOL_TIMEOUT;
            }
        }

    }

}
