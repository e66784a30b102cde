/*
 * A tree view of TCF peers known to the locator, with one root node per peer whose Name is the
 * peer ID and whose Tag is the IPeer. As a LocatorListener it adds and removes nodes on locator
 * notifications, marshalling each through Invoke to the UI thread. OnCreateControl loads the peers
 * already known, then registers for changes. A click on a peer node records it in _selectedItem. A
 * right-click opens the context menu, whose handlers run diagnostics, tool tests or service
 * detection on that peer. A left-click sends the peer to the Properties window via the
 * ITrackSelection set by SetTrackSelectionService. The log viewer given to SetLogViewer receives
 * test output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;

using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Debug.Tests;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator;

using Teltarex.VsIde.AvrStudio.Services.TargetService.UI.Helpers;
using System.Threading;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.UI
{
    /*
     * Tree-view control that displays the target peers that are discovered via
     * the TCF protocol.
     */
    public class TCFPeerList : TreeView, LocatorListener
    {
        /// <summary>
        /// Signature used to run AddPeer on the UI thread with Invoke.
        /// </summary>
        private delegate void AddPeerDelegate(String id, String name, IPeer peer);

        private TCFLogViewer _logViewer;

        /// <summary>
        /// These three fields are set by RunToolTestsHandler for the selected peer.
        /// </summary>
        internal TestListener _listener;
        internal IChannel[] _channels;
        internal IPeer _peer;

        private SelectionContainer _selContainer;

        /// <summary>
        /// An AutoResetEvent releases one waiter per Set, then resets itself; UnlockWaitHandle sets
        /// these.
        /// </summary>
        internal EventWaitHandle _channelStartedWaitHandle = new AutoResetEvent(false);
        internal EventWaitHandle _jobStartedWaitHandle = new AutoResetEvent(false);

        /// <summary>
        /// Channels per peer; RunToolTestsHandler polls this for a usable first channel.
        /// </summary>
        private readonly Dictionary<IPeer, IChannel[]> _peers = new Dictionary<IPeer, IChannel[]>();
        /// <summary>
        /// One detector per peer, created on the first detection request and reused on later ones.
        /// </summary>
        private readonly Dictionary<IPeer, ServiceDetector> serviceDetectors =
                new Dictionary<IPeer, ServiceDetector>();

        /// <summary>
        /// Set on every click, to null on empty space. The menu is only shown when it holds a peer,
        /// so the menu handlers cast its Tag to IPeer.
        /// </summary>
        private TreeNode _selectedItem;

        private ITrackSelection _trackSelection;

        public TCFPeerList()
        {
            InitializeComponent();
        }

        ~TCFPeerList()
        {
            // Each detector's channel is reset when the list is finalized.
            foreach (KeyValuePair<IPeer, ServiceDetector> item in serviceDetectors)
                item.Value.ResetChannel();
        }

        public void SetLogViewer(TCFLogViewer viewer)
        {
            _logViewer = viewer;
        }

        /**
         * Click event handler.
         *
         * @param args Mouse event arguments.
         */
        public void ClickHandler(object sender, MouseEventArgs args)
        {

            // GetNodeAt returns null when the click hits no node, which the check below handles.
            _selectedItem = GetNodeAt(args.X, args.Y);
            if (_selectedItem != null && _selectedItem.Tag != null && _selectedItem.Tag is IPeer)
            {

                if (args.Button == MouseButtons.Right)
                {
                    contextMenuStrip.Show(this, args.Location);
                }

                if (args.Button == MouseButtons.Left)
                {
                    // select peer details in properties window
                    IPeer selectedPeer = (IPeer)_selectedItem.Tag;
                    ArrayList peerList = new ArrayList();
                    peerList.Add((AbstractPeer)selectedPeer);
                    // A one-element list makes the Properties window show just this peer.
                    SelectList(peerList);
                }
            }
        }

        /**
         * Run diagnostics handler
         *
         * @param args Event arguments.
         */
        public void RunDiagnosticsHandler(object sender, EventArgs args)
        {
            TCF.Protocol.Protocol.Debug(_selectedItem.Tag.ToString());
            IPeer peer = (IPeer)_selectedItem.Tag;
            // The suite is built with a listener that reports to the log viewer; the suite object
            // is not kept here.
            TestListener test = new TestListener(_logViewer, peer);
            new TCFTestSuite(peer, test);
        }

        /**
         * Run tool tests handler
         *
         * @param args Event arguments.
         */
        public void RunToolTestsHandler(object sender, EventArgs args)
        {
            TCF.Protocol.Protocol.Debug("Running Tests on: " + _selectedItem.Tag.ToString());
            _peer = (IPeer)_selectedItem.Tag;
            _listener = new TestListener(_logViewer, _peer);
            // Budget in milliseconds: 10000 polled every 200 ms gives about 50 checks. The loop
            // ends once _peers holds a non-null array with a non-null first channel for this peer.
            int workingOn = 10000;

            // wait for channel to exist before we run diagnostics
            while (!_peers.TryGetValue(_peer, out _channels) || _channels == null || _channels[0] == null)
            {
                Thread.Sleep(200);
                workingOn -= 200;
                if (workingOn < 0)
                {
                    TCF.Protocol.Protocol.Debug("Failed To Open Channel(" + "timeout" + ")");
                    return;
                }
            }
        }

        /// <summary>
        /// Takes an object so it fits callbacks with an object argument; the caller must pass an
        /// EventWaitHandle.
        /// </summary>
        private void UnlockWaitHandle(Object handle)
        {
            EventWaitHandle oldHandle = (EventWaitHandle)handle;
            oldHandle.Set();
        }

        /**
         * DetectServices handler
         *
         * @param args Event arguments.
         */
        public void DetectServicesHandler(object sender, EventArgs args)
        {
            TCF.Protocol.Protocol.Debug(_selectedItem.Tag.ToString());
            IPeer peer = (IPeer)_selectedItem.Tag;

            // Invoke asynchronious service detector to prevent stranges effects if we block in TCF command responses
            if (!serviceDetectors.ContainsKey(peer))
                serviceDetectors.Add(peer, new ServiceDetector(peer, this, _selectedItem));
            
            // Detection runs later on the protocol's dispatch instead of blocking inside the click
            // handler.
            TCF.Protocol.Protocol.InvokeLater(serviceDetectors[peer]);
        }

        /**
         * Create the Form control.
         */
        protected override void OnCreateControl()
        {
            base.OnCreateControl();

            // The handlers are attached here, so menu items do nothing before the control is
            // created.
            MouseClick += ClickHandler;
            runTestsMenuItem.Click += RunDiagnosticsHandler;
            runToolServiceTestsMenuItem.Click += RunToolTestsHandler;
            detectServicesMenuItem.Click += DetectServicesHandler;

            IDictionary<String, IPeer> peers = TCF.Protocol.Protocol.GetLocator().GetPeers();
            foreach (KeyValuePair<String, IPeer> entry in peers)
            {
                // Find matches node Name, which AddPeer sets to the peer ID, so known IDs are
                // skipped.
                if (Nodes.Find(entry.Key, true).Length == 0)
                {
                    IPeer peer = entry.Value;
                    // Invoke is synchronous, so the node exists before the next peer is examined.
                    Invoke(new AddPeerDelegate(AddPeer), peer.GetID(), peer.GetName(), peer);
                }
            }
            TCF.Protocol.Protocol.GetLocator().AddListener(this);
        }

        public void PeerAdded(IPeer peer)
        {
            Invoke(new AddPeerDelegate(AddPeer), peer.GetID(), peer.GetName(), peer);
        }

        private void AddPeer(String id, String name, IPeer peer)
        {
            if (name == null) {
                name = id;
            }
            // The label is "name:id"; for example, a peer with ID "P1" and no name shows "P1:P1".
            // The Name set below is the key that Find and RemoveByKey use.
            TreeNode node = new TreeNode(name+":"+id, 0, 0);
            node.Name = id;
            node.Tag = peer;
            Nodes.Add(node);
        }

        /// <summary>
        /// Peer changes leave the existing node as it is.
        /// </summary>
        public void PeerChanged(IPeer peer)
        {
        }

        public void PeerRemoved(String id)
        {
            Invoke(new Action<String>(RemovePeer), id);
        }

        private void RemovePeer(String id)
        {
            // Removes the first node whose Name matches the ID; an unknown ID changes nothing.
            Nodes.RemoveByKey(id);
        }

        public void PeerHeartBeat(String id)
        {
            // Ignore
        }

        private void contextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        #region Track Selection Service and Property grid related methods

        public void SetTrackSelectionService(ITrackSelection trackSelection)
        {
            _trackSelection = trackSelection;
        }

        /// <summary>
        /// Provide object and their properties to be edited by Property Browser
        /// </summary>
        /// <param name="list">A collection of objects</param>
        public void SelectList(System.Collections.ArrayList list)
        {
            // Without a track selection service, the selection is not forwarded.
            if (_trackSelection != null)
            {
                // A new container on each call carries just this list as both selectable and
                // selected objects.
                _selContainer = new SelectionContainer(true, true);
                _selContainer.SelectableObjects = list;
                _selContainer.SelectedObjects = list;
                _trackSelection.OnSelectChange((ISelectionContainer)_selContainer);
            }
        }

        #endregion

        /**
        * Clean up any resources being used.
        *
        * @param disposing Is the resource being disposed
        */
        protected override void Dispose(bool disposing)
        {
            // The locator exists only once the protocol has started.
            if (disposing && TCF.Protocol.Protocol.GetLocator() != null)
            {
                TCF.Protocol.Protocol.GetLocator().RemoveListener(this);
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Performs the same peer loading as OnCreateControl, but as an IRunnable that marshals
        /// each AddPeer through the list's Invoke.
        /// </summary>
        private class ListInitializer : IRunnable
        {
            TCFPeerList list;

            internal ListInitializer(TCFPeerList list)
            {
                this.list = list;
            }

            public void Run()
            {
                // Existing peers are added before the listener is registered, and duplicates are
                // filtered by node Name.
                IDictionary<String, IPeer> peers = TCF.Protocol.Protocol.GetLocator().GetPeers();
                foreach (KeyValuePair<String, IPeer> entry in peers)
                {
                    if (list.Nodes.Find(entry.Key, true).Length == 0)
                    {
                        IPeer peer = entry.Value;
                        list.Invoke(new AddPeerDelegate(list.AddPeer), peer.GetID(), peer.GetName(), peer);
                    }
                }
                TCF.Protocol.Protocol.GetLocator().AddListener(list);
            }
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem runTestsMenuItem;
        private System.Windows.Forms.ImageList largeImageList;
        private System.Windows.Forms.ToolStrip toolStrip;
        private System.Windows.Forms.ToolStripButton toolStripButton1;
        private System.Windows.Forms.ToolStripMenuItem detectServicesMenuItem;
        private System.Windows.Forms.ToolStripMenuItem runToolServiceTestsMenuItem;

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TCFPeerList));
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.runTestsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.detectServicesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.runToolServiceTestsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.largeImageList = new System.Windows.Forms.ImageList(this.components);
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this.contextMenuStrip.SuspendLayout();
            this.toolStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.runTestsMenuItem,
            this.detectServicesMenuItem,
            this.runToolServiceTestsMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.contextMenuStrip.Size = new System.Drawing.Size(165, 70);
            this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // runTestsMenuItem
            // 
            this.runTestsMenuItem.Name = "runTestsMenuItem";
            this.runTestsMenuItem.ShortcutKeyDisplayString = "";
            this.runTestsMenuItem.Size = new System.Drawing.Size(159, 22);
            this.runTestsMenuItem.Text = "Run Tests";
            // 
            // detectServicesMenuItem
            // 
            this.detectServicesMenuItem.Name = "detectServicesMenuItem";
            this.detectServicesMenuItem.Size = new System.Drawing.Size(159, 22);
            this.detectServicesMenuItem.Text = "Detect services";
            // 
            // runToolServiceTestsMenuItem
            // 
            this.runToolServiceTestsMenuItem.Name = "runToolServiceTestsMenuItem";
            this.runToolServiceTestsMenuItem.Size = new System.Drawing.Size(164, 22);
            this.runToolServiceTestsMenuItem.Text = "ToolService Test";
            // 
            // largeImageList
            // 
            this.largeImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("largeImageList.ImageStream")));
            this.largeImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.largeImageList.Images.SetKeyName(0, "TCFPeerIcons.ico");
            // 
            // toolStrip
            // 
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton1});
            this.toolStrip.Location = new System.Drawing.Point(0, 0);
            this.toolStrip.Name = "toolStrip";
            this.toolStrip.Size = new System.Drawing.Size(100, 25);
            this.toolStrip.TabIndex = 0;
            this.toolStrip.Text = "toolStrip1";
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
            this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton1.Text = "Refresh";
            // 
            // TCFPeerList
            // 
            this.CausesValidation = false;
            this.ImageIndex = 0;
            this.ImageList = this.largeImageList;
            this.LineColor = System.Drawing.Color.Black;
            this.SelectedImageIndex = 0;
            this.contextMenuStrip.ResumeLayout(false);
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
