/*
 * Turns device notifications into visible warnings. An external reset being applied or released,
 * or the target power going on or off, each produce a warning status with a matching title. The
 * Output window is then shown when a DTE is available. Context changes are ignored.
 */
using Teltarex.Studio.Services;
using Teltarex.Studio.Utilities.Shell;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    internal class DeviceListener : IDeviceListener
    {
        public void ContextChanged()
        {
            
        }

        public void ExternalReset(string contextId, bool wasApplied)
        {
            string statusMessage;
            if (wasApplied)
            {
                statusMessage = Resources.ExternalResetApplied;
            }
            else
            {
                statusMessage = Resources.ExternalResetReleased;
            }
            // The status uses code 20000, the same code StatusUtil uses for its statuses.
            Status deviceStatus = new Status(20000, StatusSeverity.Warning, statusMessage) { InteractiveMessageTitle = Resources.ExternalResetTitle };
            ATServiceProvider.StatusService.ReportStatus(deviceStatus);
            
            // Without a DTE, the status is still reported but the Output window is not brought
            // forward.
            var dte2 = ShellServices.DTE();
            if (dte2 != null)
                (dte2).ExecuteCommand("View.Output", string.Empty);
        }

        public void PowerStateChanged(string contextId, bool wasPoweredOn)
        {
            string statusMessage;
            if (wasPoweredOn)
            {
                statusMessage = Resources.TargetPowerOn;
            }
            else
            {
                statusMessage = Resources.TargetPowerOff;
            }
            Status deviceStatus = new Status(20000, StatusSeverity.Warning, statusMessage) { InteractiveMessageTitle = Resources.TargetPowerStateTitle };
            ATServiceProvider.StatusService.ReportStatus(deviceStatus);

            var dte2 = ShellServices.DTE();
            if (dte2 != null)
                (dte2).ExecuteCommand("View.Output", string.Empty);
        }
    }
}
