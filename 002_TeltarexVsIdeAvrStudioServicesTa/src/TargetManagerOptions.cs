using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    /// <summary>
    /// The "Tools / Tool settings" options page of the target manager. The shell keeps one instance
    /// per package and persists its public properties.
    /// </summary>
    [Guid(GuidList.guidTargetManagerOptions)]
    public class TargetManagerOptions : DialogPage
    {
        public TargetManagerOptions()
        {
            CustomToolTimeout = 60;
            MaskInterruptsWhenStepping = true;
        }

        /// <summary>
        /// Turns on the backend's debug log (all log bits) when a backend peer is found.
        /// </summary>
        [Category("Backend")]
        [DisplayName("Enable debug log")]
        [Description("Let the backend write its debug log.")]
        public bool EnableDebugLog { get; set; }

        /// <summary>
        /// Seconds a custom programming tool may run when the project gives no timeout.
        /// </summary>
        [Category("Custom programming tool")]
        [DisplayName("Timeout (s)")]
        [Description("Seconds a custom programming tool may run before it is stopped.")]
        public int CustomToolTimeout { get; set; }

        /// <summary>
        /// Interrupts stay masked while single-stepping, so a step does not enter an ISR.
        /// </summary>
        [Category("Debugging")]
        [DisplayName("Mask interrupts when stepping")]
        [Description("Do not step into interrupt service routines.")]
        public bool MaskInterruptsWhenStepping { get; set; }

        /// <summary>
        /// Hands the debug settings of this page to a target whose process has just been
        /// attached.
        /// </summary>
        public void SendProperties(DebugTarget target)
        {
            target.MaskInterrupts(MaskInterruptsWhenStepping ? 1 : 0);
        }
    }
}
