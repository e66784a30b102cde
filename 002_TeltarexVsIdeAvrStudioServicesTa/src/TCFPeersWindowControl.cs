/*
 * Designer-built user control that splits the Target Manager tool window into a peer list and a
 * log viewer; its own event handlers are empty.
 */
using Teltarex.VsIde.AvrStudio.Services.TargetService.UI;
using System;
using System.Windows.Forms;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    public partial class TCFPeersWindowControl : UserControl
    {
        public TCFPeersWindowControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Left empty, so selection changes in the peer list do nothing at this level.
        /// </summary>
        private void tcfPeerList1_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void tableLayoutPanel1_Paint(object sender, PaintEventArgs e)
        {
        }
    }
}
