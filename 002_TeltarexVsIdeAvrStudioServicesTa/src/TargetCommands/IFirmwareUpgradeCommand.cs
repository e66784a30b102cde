/*
 * Command that runs a firmware upgrade against a Target and returns an IStatus.
 */
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;


namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands
{
    public interface IFirmwareUpgradeCommand
    {
        IStatus ExecuteUpgrade(Target target);
    }
}
