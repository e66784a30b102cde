/*
 * DoneMethod is a delegate taking an IStatus and an optional object that defaults to null.
 * ITargetCmdListener receives log text, a percentage and a done report, and exposes a settable
 * cancel flag.
 */
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands
{
    public delegate void DoneMethod(IStatus status, object o = null);
    public interface ITargetCmdListener
    {
        bool CancelCommandExecution { get; set; }

        void WriteToLog(string message);
        void SetPercentage(int percentage);
        void ReportAsDone(IStatus status, object o);
    }
}
