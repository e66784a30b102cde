/*
 * Turns incoming packets into text annotations placed along a LightningChart X axis at each
 * packet's timestamp. AddString can be called from any thread. It stores ready strings in a shared
 * buffer under a lock. Numeric byte packets are built up into strings until a zero byte arrives. A
 * DispatcherTimer calls UpdateGraph every 25 ms on the UI thread. UpdateGraph drains the buffer
 * and adds one annotation per string, styled according to the current raw-mode flag and colour. A
 * double-click toggles an annotation between collapsed and expanded.
 */
namespace DataVisualizerLib.Views.Graph
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Arction.Wpf.Charting;
    using Arction.Wpf.Charting.Annotations;
    using Arction.Wpf.Charting.Axes;
    using Endpoints;
    using DataVisualizerLib.UI;

    /// <summary>
    /// Owns the annotations it creates, so that ClearString can later take them off the chart.
    /// </summary>
    internal class StringPlot
    {
        #region Class Initialization
        #region Declare Variables

        /// <summary>Height of a collapsed annotation in screen coordinates</summary>
        private const float AnnotationHeight = 20f;

        /// <summary>Width of a collapsed annotation in screen coordinates</summary>
        private const float AnnotationWidth = 20f;

        /// <summary>List used to store the string buffer converted from raw buffer</summary>
        private readonly List<Packet> _buffer = new List<Packet>();

        /// <summary>Stores all annotations used within the string plot</summary>
        private readonly List<AnnotationXY> _allAnnotations;

        /// <summary>Reference to the Y axis along which the string plot will be drawn</summary>
        private readonly AxisY _axisY;

        /// <summary>Reference to the chart that will contain the strings</summary>
        private readonly LightningChartUltimate _chart;

        /// <summary>UI Timer object for updating the graph at a frequent rate</summary>
        private readonly DispatcherTimer _updateTimer;

        /// <summary>Stores the most current annotation</summary>
        private AnnotationXY _currentAnnotation;

        /// <summary>List used to store characters until they become a complete string</summary>
        private List<byte> _charBuffer = new List<byte>();

        /// <summary>Tracks what characters to display depending on if the string plot is asking for Hex or Value mode</summary>
        private bool _mode;
        /// <summary>
        /// Used for the fill and arrow in value mode and for the text in raw mode; the value is
        /// copied into each new annotation, so changing it affects only annotations created
        /// afterwards.
        /// </summary>
        private Color _color;
        #endregion

        /// <summary>
        ///     Initializes a new instance of the <see cref="StringPlot" /> class.
        /// </summary>
        /// <param name="chart">The chart.</param>
        /// <param name="axisY">The axis Y.</param>
        /// <param name="axisId">The axis ID.</param>
        /// <param name="graphId">The graph ID.</param>
        /// <param name="plotId">The plot ID.</param>
        public StringPlot(LightningChartUltimate chart, AxisY axisY, int axisId, int graphId, int plotId, Color color)
        {
            _allAnnotations = new List<AnnotationXY>();
            _chart = chart;
            _axisY = axisY;
            _color = color;

            // The timer is created on the constructing thread's dispatcher and started at once, so
            // UpdateGraph runs there every 25 ms for the life of this object.
            _updateTimer = new DispatcherTimer();
            _updateTimer.Tick += UpdateGraph;
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 25);
            _updateTimer.Start();
        }
        #endregion

        #region Class Functions

        public void SetRawMode(bool mode)
        {
            // True selects rotated, transparent raw text and false selects the filled value tag;
            // it is read only when an annotation is created, so existing annotations keep their
            // style.
            _mode = mode;
        }

        public void SetColor(Color color)
        {
            _color = color;
        }

        /// <summary>
        ///     Adds the string to this plot.
        /// </summary>
        /// <param name="packet">The packets containing byte arrays used to decode chars.</param>
        public void AddString(SinkUI sender, List<Packet> packet)
        {
            // An empty batch changes nothing, and returning early skips taking the lock.
            if (packet.Count == 0)
            {
                return;
            }
            // This lock guards both the string buffer and the partial byte buffer, because
            // UpdateGraph drains _buffer from the UI thread at the same time.
            lock (_buffer)
            {
                // Packets from a string-typed source already carry text, so they are queued as
                // they are, without byte assembly.
                if (sender.GetSource().Type == EndpointType.String)
                {
                    _buffer.AddRange(packet);
                    return;
                }
                foreach (Packet p in packet)
                {
                    // Each packet is one character byte; Convert.ToByte throws if Data is outside
                    // 0..255 or not convertible.
                    var t = Convert.ToByte(p.Data);
                    _charBuffer.Add(t);
                    // Bytes keep piling up across calls until a zero byte arrives; the zero itself
                    // is already in the list, so the decoded string ends with a null character.
                    if (t != 0) continue;
                    StringBuilder buffer = new StringBuilder();
                    // Decodes with the system default code page, and the finished string takes the
                    // timestamp of the terminating packet; for example, bytes 72, 105, 0 give "Hi"
                    // plus a null at that packet's time.
                    buffer.Append(Encoding.Default.GetString(_charBuffer.ToArray()));
                    _buffer.Add(new Packet(p.TimeStamp, buffer.ToString()));
                    _charBuffer.Clear();
                }
            }
        }

        #region Event

        /// <summary>
        ///     Called when the annotation is clicked twice.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseEventArgs" /> instance containing the event data.</param>
        private void AnnotationClick(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var annotation = (AnnotationXY)sender;
            // A double-click flips the text between shown and hidden, so two double-clicks bring
            // an annotation back to its original state.
            annotation.TextStyle.Visible = !annotation.TextStyle.Visible;

            if (annotation.TextStyle.Visible == false)
            {
                // A hidden annotation shrinks to a fixed 20x20 pixel box, which stays small
                // whatever the zoom level.
                annotation.SizeScreenCoords.Height = AnnotationHeight;
                annotation.SizeScreenCoords.Width = AnnotationWidth;
                annotation.Sizing = AnnotationXYSizing.ScreenCoordinates;
            }
            else
            {
                annotation.Sizing = AnnotationXYSizing.Automatic;
            }
        }

        /// <summary>
        ///     Updates the graph.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        public void UpdateGraph(object sender, EventArgs e)
        {
            List<Packet> buffer;
            lock (_buffer)
            {
                // Copies and clears the buffer under the lock, so chart work happens outside it
                // and AddString is never blocked while annotations are built.
                buffer = _buffer.ToList();
                _buffer.Clear();
            }
            //leave if buffer is empty
            if (buffer.Count == 0)
            {
                return;
            }
            foreach (Packet p in buffer)
            {
                // Packets whose Data is not a string are skipped silently.
                string buffer1 = p.Data as string;
                if (buffer1 != null)
                {
                    // In value mode the tag sits 10% below the top of the Y range: with Min 0 and
                    // Max 10 it is at 9. When Max is negative the other branch is used instead:
                    // with Min -10 and Max -2 it is at -9.2. Raw mode uses the factor 0.5, and
                    // both of its branches give the midpoint of the range. The target always
                    // points at Y 0 at the packet time.
                    if (!_mode)
                    {
                        //create a string plot that shows value
                        _currentAnnotation = new AnnotationXY(_chart.ViewXY, _chart.ViewXY.XAxes[0], _axisY)
                        {
                            Text = buffer1,
                            LocationCoordinateSystem = CoordinateSystem.AxisValues,
                            TargetAxisValues =
                            {
                                X = p.TimeStamp.TotalSeconds,
                                Y = 0
                            },
                            LocationAxisValues =
                            {
                                X = p.TimeStamp.TotalSeconds,
                                Y = _axisY.Maximum >= 0 ? _axisY.Maximum - (_axisY.Maximum - _axisY.Minimum) * 0.1 : _axisY.Minimum - (_axisY.Minimum - _axisY.Maximum) * 0.1
                            },
                            AnchorAdjustByMouse = false,
                            TargetMoveByMouse = false,
                            ResizeByMouse = false,
                            MoveByMouse = true,
                            Fill =
                            {
                                Color = _color,
                                GradientFill = GradientFill.Solid
                            },
                            ArrowLineStyle =
                            {
                                Width = 2,
                                Color = _color
                            },
                            BorderLineStyle =
                            {
                                Width = 0
                            },
                            MouseHighlight = MouseOverHighlight.None,
                            MouseInteraction = true,
                            ClipInsideGraph = true
                        };
                        _currentAnnotation.ArrowStyleBegin = ArrowStyle.None;
                        _currentAnnotation.ArrowStyleEnd = ArrowStyle.None;
                        _currentAnnotation.MouseDoubleClick += AnnotationClick;

                        // Strings longer than 10 characters start collapsed to the small box, so
                        // long texts do not cover the plot until they are double-clicked.
                        if (_currentAnnotation.Text.Length > 10)
                        {
                            _currentAnnotation.SizeScreenCoords.Height = AnnotationHeight;
                            _currentAnnotation.SizeScreenCoords.Width = AnnotationWidth;
                            _currentAnnotation.Sizing = AnnotationXYSizing.ScreenCoordinates;
                            _currentAnnotation.TextStyle.Visible = false;
                        }
                        else
                        {
                            _currentAnnotation.Sizing = AnnotationXYSizing.Automatic;
                            _currentAnnotation.TextStyle.Visible = true;
                        }
                    }
                    else
                    {
                        //create a string plot that shows the raw text rotated
                        _currentAnnotation = new AnnotationXY(_chart.ViewXY, _chart.ViewXY.XAxes[0], _axisY)
                        {
                            Text = buffer1,
                            LocationCoordinateSystem = CoordinateSystem.AxisValues,
                            TargetAxisValues =
                            {
                                X = p.TimeStamp.TotalSeconds,
                                Y = 0
                            },
                            LocationAxisValues =
                            {
                                X = p.TimeStamp.TotalSeconds,
                                Y = _axisY.Maximum >= 0 ? _axisY.Maximum - (_axisY.Maximum - _axisY.Minimum) * 0.5 : _axisY.Minimum - (_axisY.Minimum - _axisY.Maximum) * 0.5
                            },
                            AnchorAdjustByMouse = false,
                            TargetMoveByMouse = false,
                            ResizeByMouse = false,
                            MoveByMouse = true,
                            BorderLineStyle =
                            {
                                Width = 0
                            },
                            MouseHighlight = MouseOverHighlight.None,
                            MouseInteraction = true,
                            ClipInsideGraph = true,
                            ArrowStyleBegin = ArrowStyle.None,
                            ArrowStyleEnd = ArrowStyle.None,
                            ArrowLineStyle =
                            {
                                Color = Color.FromArgb(0, 0, 0 ,0)
                            },
                            BorderVisible = false,
                            Fill =
                            {
                                Style = RectFillStyle.None,
                                Color = Color.FromArgb(0,0,0,0)
                            },
                            RotateAngle = 90,
                            TextStyle =
                            {
                                Color = _color
                            }
                        };
                        // Raw annotations also get the toggle handler, but they always start
                        // expanded, whatever their length.
                        _currentAnnotation.MouseDoubleClick += AnnotationClick;
                        _currentAnnotation.Sizing = AnnotationXYSizing.Automatic;
                        _currentAnnotation.TextStyle.Visible = true;
                    }
                    // Wrapping the add in BeginUpdate/EndUpdate makes the chart take each
                    // insertion as a single update instead of redrawing in between.
                    _chart.BeginUpdate();
                    _chart.ViewXY.Annotations.Add(_currentAnnotation);
                    _chart.EndUpdate();
                    // Recorded so that ClearString can find every annotation this plot put on the
                    // chart.
                    _allAnnotations.Add(_currentAnnotation);
                }
            }
        }

        public Color GetColor()
        {
            return _color;
        }

        public void ClearString()
        {
            // Takes each annotation this plot recorded off the chart's view; annotations added by
            // other plots are untouched.
            foreach (var annotation in _allAnnotations)
            {
                _chart.ViewXY.Annotations.Remove(annotation);
            }
        }

        #endregion
        #endregion
    }
}
