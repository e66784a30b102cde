/*
 * Runs one data plot on a shared chart and its cursor readout. The constructor builds a PointPlot
 * on the given Y axis and feeds it every sample the sink reads. SetupCursors adds two vertical
 * cursors and two dotted horizontal lines that mark the plot's value under each cursor. When a
 * cursor moves, seven measurement boxes are refreshed and both positions are published through
 * TimeMachine so other controls' cursors follow, with a flag that stops a received position from
 * being sent out again. ClearPlot unregisters from TimeMachine and removes the cursors and lines
 * from the chart; the remaining handlers pass color, visibility, time mode and sample rate choices
 * to the plot.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views.Graph.Plots;

namespace DataVisualizerLib.Views.Graph.UI
{
    /// <summary>
    ///     Interaction logic for PlotControl.xaml
    /// </summary>
    public partial class PlotControl
    {
        /// <summary>
        /// Axis control that holds this control; Button_Click asks it to drop this control after
        /// clearing the plot.
        /// </summary>
        private readonly AxisControl _axisControl;
        private readonly LightningChartUltimate _chart;
        private readonly PointPlot _plot;
        private readonly int _plotId;
        /// <summary>
        /// Two vertical cursors on the chart's first X axis; _cy1 and _cy2 mark the plot's value
        /// under _cx1 and _cx2.
        /// </summary>
        private LineSeriesCursor _cx1;
        private LineSeriesCursor _cx2;
        private ConstantLine _cy1;
        private ConstantLine _cy2;

        /// <summary>
        /// Last sample rate that parsed; Set_Click writes it back into the text box when new input
        /// fails to parse.
        /// </summary>
        private double _sampleRate = 1000;
        /// <summary>
        /// True only while SetCursorPositions moves the cursors, so the position handlers refresh
        /// the boxes without publishing back to TimeMachine.
        /// </summary>
        private bool _ignoreCursorChange;
        private readonly Color _color;
        private readonly AxisY _axisY;
        private MeasurementDisplay X1Box;
        private MeasurementDisplay X2Box;
        private MeasurementDisplay Y1Box;
        private MeasurementDisplay Y2Box;
        private MeasurementDisplay dXBox;
        private MeasurementDisplay invdXBox;
        private MeasurementDisplay dYBox;
        /// <summary>
        /// All seven boxes, so SetBoxStates can enable or grey them in one loop.
        /// </summary>
        private List<MeasurementDisplay> displays = new List<MeasurementDisplay>();

        /// <summary>
        /// The ids build the sink name, e.g. graphId 2, axisId 1, plotId 3 give "Graph Plot 2.1.3".
        /// </summary>
        public PlotControl(int plotId, Color color, LightningChartUltimate chart, int graphId, int axisId,
            AxisY axisY, AxisControl axCtrl)
        {
            InitializeComponent();

            _plotId = plotId;
            TitleLbl.Content = "Plot " + _plotId;
            PlotPath.Stroke = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            _color = color;
            _axisY = axisY;

            // On connect or disconnect, OnSinkConnectionStateChanged renames the source label and
            // the plot.
            SinkUi.RegisterConnectionStateChanged(OnSinkConnectionStateChanged);

            _axisControl = axCtrl;
            _chart = chart;
            _plot = new PointPlot(chart, axisY, axisId, graphId, _plotId, color);
            SinkUi.SinkName = "Graph Plot " + graphId + "." + axisId + "." + _plotId;
            SinkUi.Type = EndpointType.Integer;
            // Data read by the sink goes straight into the plot's AddPoints.
            SinkUi.RegisterReader(_plot.AddPoints);
            var label = new System.Windows.Controls.Label
            {
                Content = "Graph Plot " + graphId + "." + axisId + "." + _plotId,
                Foreground =
                    new SolidColorBrush(Color.FromArgb(_plot.GetColor().A, _plot.GetColor().R,
                        _plot.GetColor().G, _plot.GetColor().B))
            };

            // SetupCursors needs _chart, _axisY, _color and _plot, so it must run after they are
            // assigned.
            SetupCursors();
        }

        private void SetupCursors()
        {
            // create cursors
            _cx1 = CreateAndAddCursors(_chart.ViewXY, _chart.ViewXY.XAxes[0], _color);
            // Start positions only; the cursors stay hidden until ShowCursor is checked, which
            // moves them into the visible X range.
            _cx1.ValueAtXAxis = 0;
            _cx2 = CreateAndAddCursors(_chart.ViewXY, _chart.ViewXY.XAxes[0], _color);
            _cx2.ValueAtXAxis = 1;

            // The lines use this plot's Y axis, so the value UpdateBoxes gives them is in the
            // plot's own units.
            _cy1 = CreateAndAddYLine(_chart.ViewXY, _chart.ViewXY.XAxes[0], _axisY, _color);
            _cy2 = CreateAndAddYLine(_chart.ViewXY, _chart.ViewXY.XAxes[0], _axisY, _color);

            // The handlers are attached after the start positions are set, so those two
            // assignments do not run UpdateBoxes.
            _cx1.PositionChanged += Cx1OnPositionChanged;
            _cx2.PositionChanged += Cx2OnPositionChanged;

            // create measurement boxes

            var b = new System.Windows.Controls.Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
                Margin = new Thickness(3),
                Width = 80
            };
            // Top row holds X1, X2, Y1 and Y2; the bottom row holds dX, 1/dX and dY. X values are
            // shown in seconds.
            X1Box = new MeasurementDisplay("X1", "s", MeasurementDisplay.MeasurementMode.None);
            X1Box.SetColor(Color.FromRgb(0, 0, 0));
            X1Box.SetSize(10);
            X1Box.Visibility = Visibility.Visible;
            displays.Add(X1Box);
            b.Child = X1Box;
            CursorPanelTop.Children.Add(b);

            var b1 = new System.Windows.Controls.Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
                Margin = new Thickness(3),
                Width = 80
            };
            X2Box = new MeasurementDisplay("X2", "s", MeasurementDisplay.MeasurementMode.None);
            X2Box.SetColor(Color.FromRgb(0, 0, 0));
            X2Box.SetSize(10);
            X2Box.Visibility = Visibility.Visible;
            displays.Add(X2Box);
            b1.Child = X2Box;
            CursorPanelTop.Children.Add(b1);

            var b2 = new System.Windows.Controls.Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
                Margin = new Thickness(3),
                Width = 80
            };
            // Y boxes carry no unit.
            Y1Box = new MeasurementDisplay("Y1", "", MeasurementDisplay.MeasurementMode.None);
            Y1Box.SetColor(Color.FromRgb(0, 0, 0));
            Y1Box.SetSize(10);
            Y1Box.Visibility = Visibility.Visible;
            displays.Add(Y1Box);
            b2.Child = Y1Box;
            CursorPanelTop.Children.Add(b2);

            var b3 = new System.Windows.Controls.Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
                Margin = new Thickness(3),
                Width = 80
            };
            Y2Box = new MeasurementDisplay("Y2", "", MeasurementDisplay.MeasurementMode.None);
            Y2Box.SetColor(Color.FromRgb(0, 0, 0));
            Y2Box.SetSize(10);
            Y2Box.Visibility = Visibility.Visible;
            displays.Add(Y2Box);
            b3.Child = Y2Box;
            CursorPanelTop.Children.Add(b3);

            var b4 = new System.Windows.Controls.Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
                Margin = new Thickness(3),
                Width = 80
            };
            dXBox = new MeasurementDisplay("dX", "s", MeasurementDisplay.MeasurementMode.None);
            dXBox.SetColor(Color.FromRgb(0, 0, 0));
            dXBox.SetSize(10);
            dXBox.Visibility = Visibility.Visible;
            displays.Add(dXBox);
            b4.Child = dXBox;
            CursorPanelBottom.Children.Add(b4);

            var b5 = new System.Windows.Controls.Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
                Margin = new Thickness(3),
                Width = 80
            };
            // Reciprocal of the cursor gap, shown in Hz.
            invdXBox = new MeasurementDisplay("1/dX", "Hz", MeasurementDisplay.MeasurementMode.None);
            invdXBox.SetColor(Color.FromRgb(0, 0, 0));
            invdXBox.SetSize(10);
            invdXBox.Visibility = Visibility.Visible;
            displays.Add(invdXBox);
            b5.Child = invdXBox;
            CursorPanelBottom.Children.Add(b5);

            var b6 = new System.Windows.Controls.Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
                Margin = new Thickness(3),
                Width = 80
            };
            dYBox = new MeasurementDisplay("dY", "", MeasurementDisplay.MeasurementMode.None);
            dYBox.SetColor(Color.FromRgb(0, 0, 0));
            dYBox.SetSize(10);
            dYBox.Visibility = Visibility.Visible;
            displays.Add(dYBox);
            b6.Child = dYBox;
            CursorPanelBottom.Children.Add(b6);

            // The cursors start hidden, so the boxes start zeroed and greyed.
            SetBoxStates(false);

            // Lets cursor positions published by other controls reach SetCursorPositions;
            // ClearPlot removes this registration.
            TimeMachine.AddCursorSetter(SetCursorPositions);
        }

        private void SetCursorPositions(object sender, double c1, double c2)
        {
            // Positions this control published itself are skipped. The flag is set around both
            // assignments so the resulting PositionChanged events update the boxes but do not
            // publish again, which would bounce positions between controls.
            if (!sender.Equals(this))
            {
                _ignoreCursorChange = true;
                _cx1.ValueAtXAxis = c1;
                _cx2.ValueAtXAxis = c2;
                _ignoreCursorChange = false;
            }
        }

        /// <summary>
        /// Refreshes the boxes, then publishes both positions unless the move came from
        /// TimeMachine.
        /// </summary>
        private void Cx1OnPositionChanged(object obj, PositionChangedEventArgs eventArgs)
        {
            UpdateBoxes();
            if(!_ignoreCursorChange)
                TimeMachine.SetCursors(this, _cx1.ValueAtXAxis, _cx2.ValueAtXAxis);
        }

        private void Cx2OnPositionChanged(object obj, PositionChangedEventArgs eventArgs)
        {
            UpdateBoxes();
            if(!_ignoreCursorChange)
                TimeMachine.SetCursors(this, _cx1.ValueAtXAxis, _cx2.ValueAtXAxis);
        }

        /// <summary>
        /// Returns early while the cursors are hidden; only _cx1 is checked because the show and
        /// hide handlers toggle both together.
        /// </summary>
        private void UpdateBoxes()
        {
            if (!_cx1.Visible)
                return;
            X1Box.SetValue(_cx1.ValueAtXAxis);
            X2Box.SetValue(_cx2.ValueAtXAxis);
            // A NaN value from the plot hides the matching horizontal line and is shown as NaN in
            // Y1 or Y2.
            var y1 = _plot.GetValueAtX(_cx1.ValueAtXAxis);
            if (!double.IsNaN(y1))
            {
                _cy1.Value = y1;
                _cy1.Visible = true;
            }
            else
            {
                _cy1.Visible = false;
            }
            var y2 = _plot.GetValueAtX(_cx2.ValueAtXAxis);
            if (!double.IsNaN(y2))
            {
                _cy2.Value = y2;
                _cy2.Visible = true;
            }
            else
            {
                _cy2.Visible = false;
            }
            Y1Box.SetValue(y1);
            Y2Box.SetValue(y2);
            dXBox.SetValue(Math.Abs(_cx2.ValueAtXAxis - _cx1.ValueAtXAxis));
            // Example: cursors at 0.4 and 0.6 give dX 0.2 and 1/dX 5 Hz. Equal cursors make the
            // double division give infinity.
            invdXBox.SetValue(1.0/Math.Abs(_cx2.ValueAtXAxis - _cx1.ValueAtXAxis));
            dXBox.SetValue(Math.Abs(_cx2.ValueAtXAxis - _cx1.ValueAtXAxis));
            
            // dY is only computed when both cursor values exist; otherwise it shows NaN.
            if (double.IsNaN(y1) || double.IsNaN(y2))
            {
                dYBox.SetValue(double.NaN);
            }
            else
            {
                dYBox.SetValue(Math.Abs(y2 - y1));
            }
        }

        /// <summary>
        /// Lightens the plot color by adding 60 to each channel, capped at 255, e.g. (200, 100, 30)
        /// becomes (255, 160, 90). FromRgb makes the result opaque.
        /// </summary>
        private LineSeriesCursor CreateAndAddCursors(ViewXY chartView, AxisX axisX, Color color)
        {
            var r = color.R + 60;
            var g = color.G + 60;
            var b = color.B + 60;
            if (r > 255)
                r = 255;
            if (g > 255)
                g = 255;
            if (b > 255)
                b = 255;
            var newColor = Color.FromRgb((byte) r, (byte) g, (byte) b);

            // Point-tracking cursor, 3 wide, hidden until ShowCursor is checked; it is added to
            // the chart's collection so ClearPlot can remove it.
            var lsc = new LineSeriesCursor(chartView, axisX)
            {
                LineStyle =
                {
                    Width = 3f,
                    Color = newColor
                },
                Visible = false,
                Style = CursorStyle.PointTracking
            };
            chartView.LineSeriesCursors.Add(lsc);
            return lsc;
        }

        /// <summary>
        /// Uses the same lightening as the cursors. The line is dotted, untitled and hidden, and
        /// ignores the mouse, so only UpdateBoxes moves it.
        /// </summary>
        private ConstantLine CreateAndAddYLine(ViewXY chartXy, AxisX axisX, AxisY axisY, Color color)
        {
            var r = color.R + 60;
            var g = color.G + 60;
            var b = color.B + 60;
            if (r > 255)
                r = 255;
            if (g > 255)
                g = 255;
            if (b > 255)
                b = 255;
            var newColor = Color.FromRgb((byte) r, (byte) g, (byte) b);

            var constantLine = new ConstantLine(chartXy, axisX, axisY)
            {
                Value = 0,
                LineStyle =
                {
                    Color = newColor,
                    Width = 2,
                    Pattern = LinePattern.Dot
                }
            };
            constantLine.Title.Visible = false;
            constantLine.MouseInteraction = false;
            constantLine.Visible = false;

            chartXy.ConstantLines.Add(constantLine);
            return constantLine;
        }

        public SinkUI GetSinkUI()
        {
            return SinkUi;
        }

        /// <summary>
        /// Shows the sink's name while connected and "unconnected" otherwise, in both the label and
        /// the plot.
        /// </summary>
        public void OnSinkConnectionStateChanged(SinkUI sender, bool connected)
        {
            var name = connected ? SinkUi.SinkName : "unconnected";
            SourceName.Content = name;
            _plot.SetName(name);
        }

        public void SetPlotVisibility(bool visible)
        {
            _plot.SetPlotVisibility(visible);
        }

        public void SetPointVisibility(bool visible)
        {
            _plot.SetPointVisibility(visible);
        }

        /// <summary>
        /// Passes the rate ratio through to the plot unchanged.
        /// </summary>
        public void SetTimeMode(int ratenumerator, int ratedenominator)
        {
            _plot.SetTimeMode(ratenumerator, ratedenominator);
        }

        /// <summary>
        /// Recolors the plot and the legend path; the cursors and lines keep the lightened color
        /// they were created with.
        /// </summary>
        public void SetColor(Color color)
        {
            _plot.SetColor(color);
            PlotPath.Stroke = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        public PointPlot GetPlot()
        {
            return _plot;
        }

        /// <summary>
        /// Unregisters from TimeMachine first so no later broadcast moves cursors that have been
        /// removed. It then disconnects the sink, clears the plot line and takes the cursors and
        /// lines off the chart.
        /// </summary>
        public void ClearPlot()
        {
            TimeMachine.RemoveCursorSetter(SetCursorPositions);
            SinkUi.DisconnectSource();
            _plot.ClearLine();
            _chart.ViewXY.LineSeriesCursors.Remove(_cx1);
            _chart.ViewXY.LineSeriesCursors.Remove(_cx2);
            _chart.ViewXY.ConstantLines.Remove(_cy1);
            _chart.ViewXY.ConstantLines.Remove(_cy2);
            
        }

        /// <summary>
        /// Removes everything this control added to the chart, then asks the owning axis control to
        /// drop it.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ClearPlot();
            SinkUi.DisconnectSource();
            _axisControl.RemoveCtrl(this);
        }

        /// <summary>
        /// Opens a modal color picker seeded with the plot's current RGB and alpha 255; the picker
        /// reports its choice through SetColor.
        /// </summary>
        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var picker = new ColorPicker(_plot.GetColor().R, _plot.GetColor().G, _plot.GetColor().B, 255, false,
                SetColor);
            picker.ShowDialog();
        }

        /// <summary>
        /// _plot is assigned only after InitializeComponent, so a handler raised while the XAML
        /// loads would see null.
        /// </summary>
        private void VisibilityBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_plot == null)
                return;
            _plot.SetVisibility(true);
        }

        private void VisibilityBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_plot == null)
                return;
            _plot.SetVisibility(false);
        }

        private void Set_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // double.Parse uses the current culture. The border turns green afterwards whether
                // or not parsing succeeded.
                _sampleRate = double.Parse(SampleRate.Text);
                _plot.SetSampleRate(_sampleRate);
            }
            catch (FormatException)
            {
                // Restores the last good rate. Writing the text raises TextChanged, which turns
                // the border red before the green below is applied.
                SampleRate.Text = _sampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            SampleRate.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 177, 0));
        }

        /// <summary>
        /// Any edit marks the rate red until Set is clicked.
        /// </summary>
        private void SampleRate_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            SampleRate.BorderBrush = new SolidColorBrush(Color.FromRgb(177, 0, 0));
        }

        /// <summary>
        /// The boxes are enabled before the cursors move so the refreshes show real values. The
        /// cursors are then placed 10% of the X span either side of the centre, e.g. axis 0 to 10
        /// gives pos 5, dist 1 and cursors at 4 and 6. Those moves also publish the positions to
        /// TimeMachine.
        /// </summary>
        private void ShowCursor_OnChecked(object sender, RoutedEventArgs e)
        {
            SetBoxStates(true);
            _cx1.Visible = true;
            _cx2.Visible = true;
            _cy1.Visible = true;
            _cy2.Visible = true;
            var min = _chart.ViewXY.XAxes[0].Minimum;
            var max = _chart.ViewXY.XAxes[0].Maximum;
            var pos = (max + min) / 2;
            var dist = (max - min) / 10;
            _cx1.ValueAtXAxis = pos-dist;
            _cx2.ValueAtXAxis = pos+dist;
            
            UpdateBoxes();
        }

        /// <summary>
        /// Hides the cursors and lines, then zeroes and greys the boxes; UpdateBoxes stops
        /// refreshing them while _cx1 is hidden.
        /// </summary>
        private void ShowCursor_OnUnchecked(object sender, RoutedEventArgs e)
        {
            _cx1.Visible = false;
            _cx2.Visible = false;
            _cy1.Visible = false;
            _cy2.Visible = false;
            SetBoxStates(false);
        }

        /// <summary>
        /// Enabled boxes are black at size 10. Disabled boxes are reset to 0 and shown grey at size
        /// 6.
        /// </summary>
        private void SetBoxStates(bool enabled)
        {
            foreach (var md in displays)
            {
                if (enabled)
                {
                    md.SetColor(Color.FromRgb(0,0,0));
                    md.SetSize(10);
                }
                else
                {
                    md.SetValue(0);
                    md.SetColor(Color.FromRgb(140,140,140));
                    md.SetSize(6);
                }
            }
        }

        /// <summary>
        /// "Plot" shows the line without points; any other item shows points without the line.
        /// _plot is checked because this can fire while the XAML loads, before the constructor
        /// assigns it.
        /// </summary>
        private void VisibilitySelection_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = VisibilitySelection.SelectedItem;
            if (selected != null)
            {
                if ((string) ((System.Windows.Controls.ComboBoxItem) selected).Content == "Plot")
                {
                    _plot?.SetPlotVisibility(true);
                    _plot?.SetPointVisibility(false);
                }
                else
                {
                    _plot?.SetPlotVisibility(false);
                    _plot?.SetPointVisibility(true);
                }
            }
        }
    }
}
