/*
 * A tab control that shows TCF message traffic and log output, with one tab per remote peer ID
 * plus a "Debug" tab. It acts as the protocol's logger and as a channel-open listener. When a
 * channel opens, it posts creation of that peer's tab to the UI thread and attaches a
 * ChannelTraceListener that formats every sent or received message into one text line. Text is
 * routed by ID through DoAppendText. While an ID has no text box yet, its text is buffered in
 * _cache, and CreateTabPage flushes that buffer when it registers the box, under the same lock.
 * OnCreateControl must run first: it creates the Debug tab, installs the logger and queues the
 * Initializer, and Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Text;
using System.Windows.Forms;


using Teltarex.VsIde.AvrStudio.Services.TargetService.UI;
using Teltarex.VsIde.AvrStudio.Services.TargetService.UI.Helpers;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Locator;


namespace Teltarex.VsIde.AvrStudio.Services.TargetService.UI
{
    /**
     * TCF message/packet console.
     */
    public class TCFLogViewer : TabControl, ILogger, ChannelOpenListener {

        /// <summary>
        /// Lets DoAppendText re-post itself to the thread that owns the target box.
        /// </summary>
        private delegate void AppendTextInvoker(String id, String message);
        /// <summary>
        /// Lets OnChannelOpen queue CreateTabPage on the control's thread with BeginInvoke.
        /// </summary>
        private delegate void CreateTabPageInvoker(String id);

        /// <summary>
        /// Tab ID used by Log and Debug; its tab is created in OnCreateControl before the viewer is
        /// installed as logger.
        /// </summary>
        private const String DefaultId = "Debug";

        /// <summary>
        /// An ID is present here only after CreateTabPage has built its tab, so presence decides
        /// between appending to the box and caching.
        /// </summary>
        private readonly Dictionary<String, RichTextBox> _boxes = new Dictionary<String, RichTextBox>();
        /// <summary>
        /// Holds pending text per ID until its tab exists; each entry is removed once flushed. This
        /// dictionary is also the lock object for _boxes.
        /// </summary>
        private readonly Dictionary<String, StringBuilder> _cache = new Dictionary<String, StringBuilder>();
        /// <summary>
        /// Only touched in CreateTabPage, on the UI thread; it makes a repeated ID a no-op.
        /// </summary>
        private readonly Dictionary<String, TabPage> _pages = new Dictionary<String, TabPage>();

        private IContainer components = null;

        /// <summary>
        /// Bound to one channel; every line it produces goes to the tab named by that channel's
        /// remote peer ID.
        /// </summary>
        class ChannelTraceListener : AbstractChannel.TraceListener {

            private IChannel channel;
            private TCFLogViewer viewer;

            internal ChannelTraceListener(TCFLogViewer viewer, IChannel channel) {
                this.viewer = viewer;
                this.channel = channel;
            }

            /// <summary>
            /// Incoming lines start with "(-- "; a null token is simply omitted. For example, type
            /// 'R', token "7", null service, name and data give "(-- R 7 &lt;no service&gt; &lt;no
            /// name&gt; &lt;no data&gt;".
            /// </summary>
            public void OnMessageReceived(char type, String token, String service, String name, byte[] data) {
                try {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("(-- ");
                    sb.Append(type);
                    if (token != null) {
                        sb.Append(' ');
                        sb.Append(token);
                    }
                    if (service != null) {
                        sb.Append(' ');
                        sb.Append(service);
                    }
                    else {
                        sb.Append(" <no service>");
                    }
                    if (name != null) {
                        sb.Append(' ');
                        sb.Append(name);
                    }
                    else {
                        sb.Append(" <no name>");
                    }
                    if (data != null) {
                        // Data is split at zero bytes and each segment is decoded as UTF-8, with a
                        // leading space. For example, bytes 'a',0,'b','c',0 append " a bc", and
                        // the trailing zero adds no empty segment.
                        for (int i = 0; i < data.Length;) {
                            int l = i;
                            while (l < data.Length && data[l] != 0) l++;
                            sb.Append(' ');
                            sb.Append(new String(Encoding.UTF8.GetChars(data, i, l - i)));
                            // Skipping the separator guarantees the index advances even for an
                            // empty segment, so the loop always ends.
                            if (l < data.Length && data[l] == 0) l++;
                            i = l;
                        }
                    }
                    else {
                        sb.Append(" <no data>");
                    }
                    sb.Append("\r\n");
                    // The peer ID must match the tab ID created in OnChannelOpen, or the text
                    // stays cached.
                    String id = channel.GetRemotePeer().GetID();
                    viewer.DoAppendText(id, sb.ToString());
                }
                catch (Exception x) {
                    // A failure here only reaches protocol debug output, and the message line is
                    // dropped.
                    TCF.Protocol.Protocol.Debug(x.StackTrace);
                }
            }

            public void OnMessageSent(char type, String token, String service, String name, byte[] data) {
                try {
                    StringBuilder sb = new StringBuilder();
                    // Outgoing lines start with "--) ", and unlike received ones, a null token
                    // shows "<no token>".
                    sb.Append("--) ");
                    sb.Append(type);
                    if (token != null) {
                        sb.Append(' ');
                        sb.Append(token);
                    }
                    else {
                        sb.Append(" <no token>");
                    }
                    if (service != null) {
                        sb.Append(' ');
                        sb.Append(service);
                    }
                    else {
                        sb.Append(" <no service>");
                    }
                    if (name != null) {
                        sb.Append(' ');
                        sb.Append(name);
                    }
                    else {
                        sb.Append(" <no name>");
                    }
                    if (data != null) {
                        for (int i = 0; i < data.Length;) {
                            int l = i;
                            while (l < data.Length && data[l] != 0) l++;
                            sb.Append(' ');
                            sb.Append(new String(Encoding.UTF8.GetChars(data, i, l - i)));
                            if (l < data.Length && data[l] == 0) l++;
                            i = l;
                        }
                    }
                    else {
                        sb.Append(" <no data>");
                    }
                    sb.Append("\r\n");
                    String id = channel.GetRemotePeer().GetID();
                    viewer.DoAppendText(id, sb.ToString());
                }
                catch (Exception x) {
                    TCF.Protocol.Protocol.Debug(x.StackTrace);
                }
            }

            /// <summary>
            /// The error text and stack come before the "Channel closed" line; the tab itself
            /// stays.
            /// </summary>
            public void OnChannelClosed(Exception error) {
                String id = channel.GetRemotePeer().GetID();
                if (error != null) {
                    viewer.DoAppendText(id, error.Message);
                    viewer.DoAppendText(id, error.StackTrace);
                    viewer.DoAppendText(id, "\r\n");
                }
                viewer.DoAppendText(id, "Channel closed\r\n");
            }
        }

        public TCFLogViewer(IContainer container) {
            // Adding itself to the container ties the viewer's disposal to that container.
            container.Add(this);
        }

        public void OnChannelOpen(IChannel channel) {
            // Tab creation is queued, so trace output can arrive first; DoAppendText caches it
            // until the tab exists.
            BeginInvoke(new CreateTabPageInvoker(CreateTabPage), channel.GetRemotePeer().GetID());
            ChannelTraceListener listener = new ChannelTraceListener(this, channel);
            ((AbstractChannel)channel).AddTraceListener(listener);
        }

        /// <summary>
        /// Writes an "[ERROR]" block with message, exception text and stack when x is set,
        /// otherwise a single "[INFO ]" line, all to the Debug tab.
        /// </summary>
        public void Log(String message, Exception x) {
            if (x != null) {
                DoAppendText(DefaultId, "[ERROR] ");
                DoAppendText(DefaultId, message);
                DoAppendText(DefaultId, "\r\n");
                DoAppendText(DefaultId, x.Message);
                DoAppendText(DefaultId, "\r\n");
                DoAppendText(DefaultId, x.StackTrace);
                DoAppendText(DefaultId, "\r\n");
            }
            else {
                DoAppendText(DefaultId, "[INFO ] ");
                DoAppendText(DefaultId, message);
                DoAppendText(DefaultId, "\r\n");
            }
        }

        public void Debug(String message) {
            DoAppendText(DefaultId, "[DEBUG] ");
            DoAppendText(DefaultId, message);
            DoAppendText(DefaultId, "\r\n");
        }

        /// <summary>
        /// A null message is ignored. Text for an ID without a box is cached. Calls made off the
        /// box's thread are re-posted and handled again there, text for a disposed box is dropped,
        /// and any exception is swallowed.
        /// </summary>
        public void DoAppendText(String id, String message) {
            if (message == null) return;
            try {
                // _boxes and _cache are also touched from non-UI threads, so they are guarded by
                // a lock on _cache.
                RichTextBox box;
                // The lock ensures text either lands in the cache before CreateTabPage flushes it
                // or finds the box afterwards, so none is stranded between the two.
                lock (_cache) {
                    if (!_boxes.ContainsKey(id)) {
                        if (!_cache.ContainsKey(id)) {
                            _cache.Add(id, new StringBuilder());
                        }
                        _cache[id].Append(message);
                        return;
                    }
                    box = _boxes[id];
                }
                if (box == null) return;
                if (box.InvokeRequired) {
                    // The re-posted call repeats the lookup on the UI thread and then appends.
                    box.BeginInvoke(new AppendTextInvoker(DoAppendText), id, message);
                    return;
                }
                if (box.IsDisposed) {
                    return;
                }
                box.AppendText(message);
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Runs on the UI thread only, from OnCreateControl or via BeginInvoke.
        /// </summary>
        private void CreateTabPage(String id) {
            if (_pages.ContainsKey(id)) return;
            try {
                TabPage page = new TabPage(id);
                RichTextBox box = new RichTextBox();

                page.SuspendLayout();
                box.SuspendLayout();
                this.SuspendLayout();

                this.Controls.Add(page);

                page.Controls.Add(box);
                page.Name = id;
                page.UseVisualStyleBackColor = true;

                box.Dock = DockStyle.Fill;
                box.Name = id + ".Box";
                box.Text = "";
                _pages.Add(id, page);
                // Registering the box and flushing the cache in one lock means no text can be
                // cached for this ID after the flush.
                lock (_cache) {
                    _boxes.Add(id, box);
                    this.ResumeLayout(false);
                    page.ResumeLayout(false);
                    box.ResumeLayout(false);

                    if (_cache.ContainsKey(id)) {
                        box.AppendText(_cache[id].ToString());
                        _cache.Remove(id);
                    }
                }
            }
            catch (Exception x) {
                TCF.Protocol.Protocol.Debug(x.StackTrace);
            }
        }

        /// <summary>
        /// Queued through InvokeLater: it first replays OnChannelOpen for channels already open,
        /// then subscribes to new ones.
        /// </summary>
        private class Initializer : IRunnable {

            private TCFLogViewer viewer;

            internal Initializer(TCFLogViewer viewer) {
                this.viewer = viewer;
            }

            public void Run() {
                IChannel[] channels = TCF.Protocol.Protocol.GetOpenChannels();
                foreach (IChannel channel in channels) {
                    viewer.OnChannelOpen(channel);
                }
                TCF.Protocol.Protocol.AddChannelOpenListener(viewer);
            }
        }

        protected override void OnCreateControl() {
            base.OnCreateControl();
            // Order matters: the Debug tab exists before SetLogger, so logger output goes straight
            // to a box instead of the cache.
            CreateTabPage(DefaultId);
            TCF.Protocol.Protocol.SetLogger(this);
            TCF.Protocol.Protocol.InvokeLater(new Initializer(this));
        }

        /**
        * Clean up any resources being used.
        *
        * @param disposing Is the resource being disposed
        */
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            if (disposing) {
                // The channel-open listener is removed whenever the viewer is disposed.
                Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol.Protocol.RemoveChannelOpenListener(this);
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /**
        * Required method for Designer support - do not modify
        * the contents of this method with the code editor.
        */
        private void InitializeComponent() {
            this.SuspendLayout();
            // 
            // TcfLogViewer
            // 
            this.Font = new System.Drawing.Font("Lucida Console", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ResumeLayout(false);
        }
        #endregion
    }
}
