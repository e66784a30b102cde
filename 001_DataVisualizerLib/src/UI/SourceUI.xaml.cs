/*
 * A WPF control for a data source that keeps a list of attached sinks, passes packets to them and
 * shows its connection state in a tooltip. Coupler calls AddSink and RemoveSink here, and every
 * change to the list refreshes the tooltip. Dragging the Src border starts a drag-and-drop that
 * carries this control. A custom cursor and reduced opacity show while the drag runs. Highlight
 * runs storyboards from the control's resources and raises a routed flash event.
 */
using System.Linq;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Views;

namespace DataVisualizerLib.UI {
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using DataVisualizerLib.Devices;

    /// <summary>
    /// Interaction logic for SourceUI.xaml
    /// </summary>
    public partial class SourceUI : UserControl, ISource {
        /// <summary>
        /// Loaded from an embedded cursor resource on the first drag-feedback event and reused
        /// after that.
        /// </summary>
        private Cursor _allOpsCursor;
        /// <summary>
        /// Set on mouse-down over Src and cleared on mouse-up or when a drag starts, so one press
        /// starts at most one drag.
        /// </summary>
        private bool _isHit;
        private Point startPoint;
        private readonly List<ISink> Sinks = new List<ISink>();
        private string _sourceName;

        public SourceUI() {
            this.InitializeComponent();
            this.UpdateToolTip();
        }

        public string SourceName {
            get {
                return this._sourceName;
            }
            set {
                this._sourceName = value;
                this.UpdateToolTip();
            }
        }

        public string SourceTag { get; set; }

        public string SourceUnit { get; set; }

        public double SampleRate { get; set; }

        public bool IsConnected {
            get {
                return this.Sinks.Count > 0;
            }
        }

        public EndpointType Type {
            get; set;
        }

        public void AddSink(ISink sink) {
            if (!this.Sinks.Contains(sink)) {
                this.Sinks.Add(sink);
                this.UpdateToolTip();
            }
        }

        public void RemoveSink(ISink sink) {
            if (this.Sinks.Contains(sink)) {
                this.Sinks.Remove(sink);
            }

            this.UpdateToolTip();
        }

        /// <summary>
        /// The ForEach is over a copy, since Decouple removes each sink from the list.
        /// </summary>
        public void DecoupleAllSinks() {
            try {
                new List<ISink>(this.Sinks).ForEach(s => Coupler.Decouple(this, s as SinkUI));
            } catch (InvalidOperationException) {
                
            }
            // An InvalidOperationException from a decouple stops the loop and is ignored. Clear
            // still empties the list, including any sink that is not a SinkUI, because the cast
            // gives null and Decouple returns early.
            this.Sinks.Clear();
            this.UpdateToolTip();
        }

        public void Broadcast(List<Packet> packet) {
            // Every sink gets the same packet list and this source's endpoint Type, in the order
            // the sinks were added.
            this.Sinks.ForEach(s => s.SinkData(packet, Type));
        }

        public List<ISink> GetSinks() {
            // Returns the live list, not a copy, so a caller's changes alter this source's sinks.
            return this.Sinks;
        }

        public enum HighlightType {
            None,

            Flash,

            Highlight
        }

        private void RaiseFlashEvent() {
            this.RaiseEvent(new RoutedEventArgs(SimpleWindow.FlashEvent));
        }

        /// <summary>
        /// Flash and Highlight both raise the flash event before their storyboard starts. None only
        /// stops the highlight storyboard.
        /// </summary>
        public void Highlight(HighlightType type) {
            if (type == HighlightType.Flash) {
                this.RaiseFlashEvent();
                var story = this.FindResource("FlashStoryboard") as Storyboard;
                story.Begin();
            } else if (type == HighlightType.Highlight) {
                this.RaiseFlashEvent();
                var story = this.FindResource("HighlightStoryboard") as Storyboard;
                story.Begin();
            } else if (type == HighlightType.None) {
                var story = this.FindResource("HighlightStoryboard") as Storyboard;
                story.Stop();
            }
        }

        private void Border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (sender.Equals(this.Src)) {
                this._isHit = true;
                this.startPoint = e.GetPosition(null);
            }
        }

        private void Border_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            this._isHit = false;
        }

        private void Border_PreviewMouseMove(object sender, MouseEventArgs e) {
            if (this._isHit == true) {
                Point mousePos = e.GetPosition(null);
                // A move of more than 1 unit from the press point on either axis counts as a drag.
                // For example, a 2-pixel move starts one and a 1-pixel move does not.
                Vector diff = this.startPoint - mousePos;

                if (e.LeftButton == MouseButtonState.Pressed) {
                    if (Math.Abs(diff.X) > 1 || Math.Abs(diff.Y) > 1) {
                        this._isHit = false;

                        var data = new DataObject("dgiviewer.source", this);
                        this.GiveFeedback += this.OnGiveFeedback;
                        // DoDragDrop returns only after the drop ends. The feedback handler is
                        // therefore attached for this drag alone, and the opacity reset afterwards
                        // undoes the 0.1 set during feedback.
                        DragDrop.DoDragDrop(this, data, DragDropEffects.Copy);
                        this.GiveFeedback -= this.OnGiveFeedback;
                        this.Opacity = 1.0;
                    }
                }
            }
        }

        void OnGiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (this._allOpsCursor == null) {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DataVisualizerLib.DragPlug.cur"))
                {
                    this._allOpsCursor = new Cursor(stream);
                }
            }

            Mouse.SetCursor(_allOpsCursor);
            e.UseDefaultCursors = false;
            e.Handled = true;
            this.Opacity = 0.1;
        }

        private void UpdateToolTip() {
            if (this.Sinks.Count > 0) {
                var str = new System.Text.StringBuilder("Connected to ");

                foreach (var sink in this.Sinks) {
                    str.Append(sink.SinkName);
                    str.Append(", ");
                }

                // Each name is followed by ", " and the last one is trimmed, so sinks A and B give
                // "Connected to A, B".
                this.ToolTip = str.ToString().TrimEnd(',', ' ');

            } else {
                // A null SourceName leaves the first line empty above the drag hint.
                this.ToolTip = this.SourceName + "\r\nDrag to a target";
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
        }

        private void Border_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
            foreach (var sink in this.Sinks) {
                // A right-click flashes every attached sink. The cast needs each sink to be a
                // SinkUI.
                var s = (SinkUI)sink;
                s.Highlight(SinkUI.HighlightType.Flash);
            }
        }
    }
}
