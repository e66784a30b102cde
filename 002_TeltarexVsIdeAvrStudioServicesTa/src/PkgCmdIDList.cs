/*
 * Holds one command id constant, targetsView, as a uint.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    static class PkgCmdIDList
    {
        public const uint targetsView = 0x0101;
    };
}
