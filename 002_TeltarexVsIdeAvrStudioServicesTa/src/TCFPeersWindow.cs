using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("6c2af63b-fea3-466d-9e8e-0af87fb2e2a2")]
    public class TCFPeersWindow : ToolWindowPane
    {
        private TCFPeersWindowControl control;

        /// <summary>
        /// The services exist only after base.OnCreate, so the peer list is wired here rather than
        /// in the constructor.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();

            control.tcfPeerList.SetLogViewer(control.tcfLogViewer);
            control.tcfPeerList.SetTrackSelectionService(this.GetService(typeof(STrackSelection)) as ITrackSelection);
        }

        public TCFPeersWindow() : base(null)
        {
            this.Caption = Resources.ToolWindowTitle;

            // This is the user control hosted by the tool window; it is exposed to the base class 
            // using the Window property.
            this.BitmapResourceID = 301;
            this.BitmapIndex = 5;
            // This is created in the constructor so Window is non-null before OnCreate runs.
            control = new TCFPeersWindowControl();
        }

        /// <summary>
        /// Gets the tool window.
        /// </summary>
        /// <value>A <see cref="System.Windows.Forms.IWin32Window"/> object implemented by the user control.</value>
        public override System.Windows.Forms.IWin32Window Window
        {
            get
            {
                return control;
            }
        }
    }
}
