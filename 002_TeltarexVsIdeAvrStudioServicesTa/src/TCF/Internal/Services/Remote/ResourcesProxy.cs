/*
 * Asks the remote "ResourceInfo" service for the DWT allocation summary of the current target's
 * device context.
 */
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
    internal class ResourcesProxy : IResources, IService
    {
        IChannel _channel;
        public ResourcesProxy(IChannel channel)
        {
            _channel = channel;
        }

        /// <summary>
        /// Returns null when no target service is registered; otherwise whatever the target service
        /// reports as current.
        /// </summary>
        protected Target GetCurrentTarget()
        {
            ITargetService targetService = Teltarex.Studio.Services.ATServiceProvider.GetService<STargetService, ITargetService>();
            if (targetService == null)
                return null;
            return targetService.GetCurrentTarget();
        }


        /// <summary>
        /// Returns the reply list when the status is OK; otherwise reports the status and returns
        /// an empty list. Without a current target no command is sent and the status passed to
        /// ReportStatus is still null.
        /// </summary>
        public List<object> QueryDWTAllocationSummary()
        {
            IStatus status = null;

            Target currentTarget = GetCurrentTarget();
            if (currentTarget != null)
            {
                string processContext = currentTarget.DeviceContextId;
                var dssPath = ((AbstractChannel)_channel).DoCommand<List<object>>(this, "getDWTAllocationSummary", new object[] { processContext }, out status);
                if (status.IsOk())
                {
                    return dssPath;
                }
            }
            ATServiceProvider.StatusService.ReportStatus(status);

            return new List<object>();
        }
        public string GetName()
        {
            return "ResourceInfo";
        }
    }
}
