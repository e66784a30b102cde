using System.Windows.Forms;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    partial class TCFPeersWindowControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        
        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.tcfPeerList = new Teltarex.VsIde.AvrStudio.Services.TargetService.UI.TCFPeerList();
            this.tcfLogViewer = new Teltarex.VsIde.AvrStudio.Services.TargetService.UI.TCFLogViewer(this.components);
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.Location = new System.Drawing.Point(0, 0);
            this.splitContainer.Name = "splitContainer";
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.Controls.Add(this.tcfPeerList);
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add(this.tcfLogViewer);
            this.splitContainer.Size = new System.Drawing.Size(519, 291);
            this.splitContainer.SplitterDistance = 173;
            this.splitContainer.TabIndex = 0;
            // 
            // tcfPeerList
            // 
            this.tcfPeerList.CausesValidation = false;
            this.tcfPeerList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tcfPeerList.FullRowSelect = true;
            this.tcfPeerList.ImageIndex = 0;
            this.tcfPeerList.Location = new System.Drawing.Point(0, 0);
            this.tcfPeerList.Name = "tcfPeerList";
            this.tcfPeerList.SelectedImageIndex = 0;
            this.tcfPeerList.Size = new System.Drawing.Size(173, 291);
            this.tcfPeerList.TabIndex = 0;
            // 
            // tcfLogViewer
            // 
            this.tcfLogViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tcfLogViewer.Location = new System.Drawing.Point(3, 3);
            this.tcfLogViewer.Name = "tcfLogViewer";
            this.tcfLogViewer.SelectedIndex = 0;
            this.tcfLogViewer.Size = new System.Drawing.Size(336, 256);
            this.tcfLogViewer.TabIndex = 0;
            // 
            // TCFPeersWindowControl
            // 
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.splitContainer);
            this.Name = "TCFPeersWindowControl";
            this.Size = new System.Drawing.Size(519, 291);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private SplitContainer splitContainer;
        public UI.TCFPeerList tcfPeerList;
        public UI.TCFLogViewer tcfLogViewer;
    }
}
