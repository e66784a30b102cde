/*
 * Tool window pane whose content and caption are copied at construction from static fields of
 * TargetManagerPackage. The values those fields hold at that moment are the ones used. The content
 * can be replaced later through the Content property.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    [Guid("AC1E65CC-D608-4877-9C0E-BFC4CDCD53FE")]
    public class XdkWindow : ToolWindowPane
    {
        private object control;

        public XdkWindow() : base(null)
        {
            BitmapResourceID = 301;
            BitmapIndex = 5;
            control = Teltarex.VsIde.AvrStudio.Services.TargetService.TargetManagerPackage.xdkWindowContent;
            Caption = Teltarex.VsIde.AvrStudio.Services.TargetService.TargetManagerPackage.xdkWindowCaption;
        }

        public override object Content
        {
            get
            {
                return control;
            }
            set
            {
                control = value;
            }
        }

    }

}
