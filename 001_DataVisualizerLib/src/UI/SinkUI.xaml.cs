using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Views;

namespace DataVisualizerLib.UI {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Receiving end shown as a socket: a source dropped on it is coupled to it, and each packet
    /// list it gets is handed to every registered reader.
    /// </summary>
    public partial class SinkUI : UserControl, ISink {
        private readonly List<ReaderDelegate> _readers = new List<ReaderDelegate>();
        private ConnectionStateChangedHandler _connectionStateChanged;
        private ISource _source;
        private bool _isSocketActive;
        private string _sinkName;

        public SinkUI() {
            this.InitializeComponent();
            ((SinkUIBackgroundConverter)this.Resources["BackgroundConverter"]).ResourceDictionary = this.Resources;
            this.UpdateState();
        }

        public string SinkName {
            get {
                return this._sinkName;
            }
            set {
                this._sinkName = value;
                this.UpdateState();
            }
        }

        public string SinkTag { get; set; }

        public EndpointType Type { get; set; }

        public bool IsConnected {
            get {
                return this._source != null;
            }
        }

        /// <summary>
        /// Only records the source (null for none) and tells the handlers; the source's own sink
        /// list is left to the caller (see Coupler).
        /// </summary>
        public void Connect(ISource source) {
            this._source = source;
            this.UpdateState();
            this._connectionStateChanged?.Invoke(this, source != null);
        }

        public ISource GetSource() {
            return this._source;
        }

        /// <summary>
        /// Leaves the current source, which drops this sink from its list, and tells the handlers.
        /// </summary>
        public void DisconnectSource() {
            var source = this._source;
            if (source != null) {
                source.RemoveSink(this);
            }

            this.Connect(null);
        }

        public void RegisterConnectionStateChanged(ConnectionStateChangedHandler func) {
            this._connectionStateChanged += func;
        }

        public void RegisterReader(ReaderDelegate reader) {
            this._readers.Add(reader);
        }

        public void SinkData(List<Packet> packet, EndpointType type) {
            foreach (var reader in this._readers) {
                reader(this, packet);
            }
        }

        public enum HighlightType {
            None,

            Flash,

            Highlight
        }

        /// <summary>
        /// As SourceUI.Highlight: Flash pulses once, Highlight until called again with None.
        /// </summary>
        public void Highlight(HighlightType type) {
            var highlight = (Storyboard)this.FindResource("HighlightStoryboard");
            if (type == HighlightType.None) {
                highlight.Stop();
                return;
            }

            this.RaiseEvent(new RoutedEventArgs(SimpleWindow.FlashEvent));
            (type == HighlightType.Flash ? (Storyboard)this.FindResource("FlashStoryboard") : highlight).Begin();
        }

        private void UpdateState() {
            var converter = (SinkUIBackgroundConverter)this.Resources["BackgroundConverter"];
            this.Snk.Background = converter.Convert(new object[] { this.IsConnected, this._isSocketActive }, typeof(Brush), null, null) as Brush;
            var source = this._source as SourceUI;
            this.ToolTip = source != null ? this.SinkName + "\r\nConnected to " + source.SourceName : this.SinkName + "\r\nDrop a source here";
        }

        private void Snk_BorderDragEnter(object sender, EventArgs e) {
            this._isSocketActive = true;
            this.UpdateState();
        }

        private void Snk_BorderDragLeave(object sender, EventArgs e) {
            this._isSocketActive = false;
            this.UpdateState();
        }

        private void Snk_BorderDrop(object sender, DragEventArgs e) {
            this._isSocketActive = false;
            Coupler.Couple(e.Data.GetData("dgiviewer.source") as SourceUI, this);
            this.UpdateState();
        }
    }
}
