/*
 * Runs a four-channel oscilloscope view on a LightningChart, with triggered acquisition and
 * drawing. CreateChart builds the X axis, one hidden Y axis per channel, the plots, and the zero,
 * trigger and cursor lines, then passes them to the child controls and starts a 25 ms
 * DispatcherTimer. On each tick, UpdatePlots hands the shared ChannelSynchronizer to every plot
 * and moves aligned samples into the TriggerModule. Once triggered, it copies the buffered rows
 * channel by channel into the plots, and RunControl's mode decides whether to stop or re-arm.
 * AdjustSamplingRate only stages a new decimation factor, which is applied when no acquisition is
 * running or at the next acquisition boundary.
 */
namespace DataVisualizerLib.Views.Graph {
    using Arction.Wpf.Charting;
    using Arction.Wpf.Charting.Axes;
    using Arction.Wpf.Charting.SeriesXY;
    using Arction.Wpf.Charting.Views.ViewXY;
    using DataVisualizerLib.Views.Graph.Plots;
    using DataVisualizerLib.Views.Graph.UI;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Threading;

    /// <summary>
    /// Returns the colour with its alpha replaced. The int is cast to byte, so in the default
    /// unchecked context a value outside 0..255 wraps: 300 becomes 44.
    /// </summary>
    public static class ColorExt {
        public static Color ModifyAlpha(this Color c, int alpha) {
            return Color.FromArgb((byte) alpha, c.R, c.G, c.B);
        }
    }

    /// <summary>
    /// Interaction logic for Oscilloscope.xaml
    /// </summary>
    public partial class Oscilloscope {
        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="LightningChartUltimate"/>.
        /// </summary>
        public static DependencyProperty ChartProperty = DependencyProperty.Register("Chart", typeof(LightningChartUltimate), typeof(Oscilloscope), null);

        /// <summary>
        /// CreateChart builds the Y axes, zero lines and trigger lines for exactly four channels by
        /// hand, so this count must match them and the length of _channelColors.
        /// </summary>
        private const int ChannelCount = 4;

        /// <summary>
        /// Indexed by channel number. Traces and alignment lines use these colours at full opacity,
        /// while zero and trigger-level lines use them with alpha 128.
        /// </summary>
        private readonly Color[] _channelColors = {
            Colors.Yellow,
            Colors.Lime,
            Color.FromRgb(21, 137, 255),
            Color.FromRgb(255, 99, 71),
        };

        /// <summary>
        /// Shared by all plots. UpdatePlots drains it into _trigger, it goes to
        /// Channels.ConnectToPlot, and CommitSamplingRateChange sets its resampling factors.
        /// </summary>
        private readonly ChannelSynchronizer _synchronizer = new ChannelSynchronizer(ChannelCount);
        /// <summary>
        /// 1024 * 512 * 2 = 1,048,576. AdjustSamplingRate reads the module's BufferSize to work out
        /// how many samples fit in the visible X range.
        /// </summary>
        private readonly TriggerModule _trigger = new TriggerModule(
            1024 * 512 * 2,
            ChannelCount,
            TriggerModule.TriggerModes.PosEdge);

        private readonly MainControl _main;
        private LineSeriesCursor _c1;
        private LineSeriesCursor _c2;
        /// <summary>
        /// Hardware rate divided by _resamplingFactorM. It is assigned only in
        /// CommitSamplingRateChange and used to time-stamp the first buffer of each acquisition.
        /// </summary>
        private double _effectiveSamplingRate;

        private double _hardwareSamplingFrequency = 100 * 1000;
        private TriggeredScopePlot[] _plots;
        /// <summary>
        /// AdjustSamplingRate always resets this to 1, so only _resamplingFactorM changes the rate.
        /// </summary>
        private int _resamplingFactorL = 1;
        private int _resamplingFactorM = 1;
        /// <summary>
        /// Rows already copied from the trigger into the plots during the current acquisition. Zero
        /// means the next copy starts a new sweep with GetFirstBuffer.
        /// </summary>
        private int _samplesAlreadyRead;

        /// <summary>
        /// Set when a new rate is staged but not yet committed. UpdatePlots commits it before
        /// re-arming, so one acquisition never mixes two rates.
        /// </summary>
        private bool _samplingRateChanged;

        private LineSeriesCursor _triggerLine;
        private AxisX _xAxis;

        /// <summary>
        /// Initializes a new instance of the <see cref="Oscilloscope"/> class.
        /// </summary>
        public Oscilloscope(MainControl mainWnd) {
            // Must run before CreateChart, which uses the named XAML elements such as
            // oscilloscopePanel, CursorControl and RunControl.
            InitializeComponent();
            _main = mainWnd;
            CreateChart();
            _main.AddDemoModeHandler(SetDemoMode);
            // Only warns; construction goes on even when the reported rendering tier is below 2.
            if (RenderCapability.Tier < 2)
                MessageBox.Show(
                    "HW rendering is not enabled!\n You may experinece performace problems or the graph may not work at all.",
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public LightningChartUltimate Chart {
            get { return GetValue(ChartProperty) as LightningChartUltimate; }
            set { SetValue(ChartProperty, value); }
        }

        private DispatcherTimer UpdateTimer { get; set; }

        /// <summary>
        /// Demo mode hides the settings expander, and leaving demo mode shows it again.
        /// </summary>
        private void SetDemoMode(bool enable) {
            SettingsExpander.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Unregisters the demo mode handler and stops the update timer, so neither MainControl
        /// nor a tick calls into this view, then disposes the chart.
        /// </summary>
        public void CleanUp() {
            _main.RemoveDemoModeHandler(SetDemoMode);
            UpdateTimer.Stop();
            UpdateTimer.Tick -= UpdatePlots;
            Chart.Dispose();
        }

        /// <summary>
        /// The cast assumes the view sits in a StackPanel. Any other parent throws
        /// InvalidCastException after CleanUp has already run.
        /// </summary>
        private void Window_OnClose(object sender, EventArgs e) {
            CleanUp();
            ((StackPanel) Parent).Children.Remove(this);
        }

        private void GridSplitter_DragDelta(object sender, DragDeltaEventArgs e) {
            // Grows or shrinks the panel by the drag distance but never below MinHeight. For
            // example, height 300, change -120 and MinHeight 200 give 200. The chart is then sized
            // to match.
            oscilloscopePanel.Height = Math.Max(oscilloscopePanel.Height + e.VerticalChange, oscilloscopePanel.MinHeight);
            Chart.Height = oscilloscopePanel.Height;
        }

        private void UpdatePlots(object sender, EventArgs e) {
            // Each plot gets the shared synchronizer. The synchronizer is drained only when its
            // shortest channel holds at least one sample, which keeps the channels aligned.
            foreach (TriggeredScopePlot scopePlot in _plots) scopePlot.UpdateGraph(_synchronizer);

            if (_synchronizer.MinimumChannelLength() > 0) _trigger.AddSamples(_synchronizer.RemoveSamples());

            // While the trigger waits for its condition, nothing is drawn.
            if (_trigger.RunState == TriggerModule.RunStates.PreTrig) return;

            // Batches all plot changes into one chart refresh.
            Chart.BeginUpdate();
            AddSamplesToPlots();
            Chart.EndUpdate();

            // Stopped means the current acquisition is complete. Single mode ends the run and
            // drops back to Stopped, and Running mode commits any pending rate before re-arming
            // for the next sweep. Both reset the read count so the next copy starts fresh.
            if (_trigger.RunState == TriggerModule.RunStates.Stopped) {
                if (RunControl.RunMode == RunControl.RunModes.Single) {
                    RunControl.RunMode = RunControl.RunModes.Stopped;
                    _trigger.Stop();
                    _samplesAlreadyRead = 0;
                    if (_samplingRateChanged) CommitSamplingRateChange();
                } else if (RunControl.RunMode == RunControl.RunModes.Running) {
                    if (_samplingRateChanged) CommitSamplingRateChange();
                    _trigger.ReArm();
                    _samplesAlreadyRead = 0;
                }
            } else if (HasFilledWindow() && RunControl.RunMode == RunControl.RunModes.Running) {
                if (_samplingRateChanged) {
                    CommitSamplingRateChange();
                    _trigger.ReArm();
                } else {
                    _trigger.ReArmWhilePostBuffering();
                }
                _samplesAlreadyRead = 0;
            }
        }

        /// <summary>
        /// Channel 0 stands for all channels, since every plot gets the same timestamp, rate and
        /// sample count. True as soon as its last X value passes the axis maximum.
        /// </summary>
        private bool HasFilledWindow() {
            double dataStart, dataEnd;
            _plots[0].GetDataSeries().GetXMinMax(out dataStart, out dataEnd);
            return dataEnd > _xAxis.Maximum;
        }

        /// <summary>
        /// Chooses an integer decimation M so that rate / M times the visible X span fits in the
        /// trigger buffer: M = ceil(rate / (BufferSize / span)). For example, with BufferSize
        /// 1,048,576 and the 0..1 range from InitXAxis, 100,000 gives ceil(0.095) = 1 and 2,000,000
        /// gives ceil(1.907) = 2. Math.Max keeps M at least 1 when the ceiling is zero or below.
        /// </summary>
        public void AdjustSamplingRate(double rate) {
            _hardwareSamplingFrequency = rate;

            var viewRanges = _xAxis.Maximum - _xAxis.Minimum;
            var hwSamplesInView = _trigger.BufferSize/viewRanges;
            var inverseResamplingFactor = _hardwareSamplingFrequency/hwSamplesInView;
            var newResamplingFactor = (int) Math.Ceiling(inverseResamplingFactor);
            _resamplingFactorL = 1;
            _resamplingFactorM = Math.Max(1, newResamplingFactor);

            _samplingRateChanged = true;
            // With no acquisition running there is nothing to disturb, so the change applies at
            // once. Otherwise UpdatePlots applies it at the next acquisition boundary.
            if (RunControl.RunMode == RunControl.RunModes.Stopped) CommitSamplingRateChange();
        }

        private void CommitSamplingRateChange() {
            _synchronizer.SetResamplingFactors(_resamplingFactorL, _resamplingFactorM);
            _samplingRateChanged = false;
            // For example, 2,000,000 with M = 2 gives an effective rate of 1,000,000.
            _effectiveSamplingRate = _hardwareSamplingFrequency/_resamplingFactorM;
        }

        /// <summary>
        /// The trigger returns rows of samples, each holding one value per channel, and these are
        /// transposed into one array per channel. The first buffer of an acquisition replaces each
        /// plot's data and time base, and later buffers are appended.
        /// </summary>
        private void AddSamplesToPlots() {
            double[][] data;
            if (_samplesAlreadyRead == 0) {
                data = _trigger.GetFirstBuffer();
                for (var chan = 0; chan < ChannelCount; chan++) {
                    var firstSamples = new double[data.Length];
                    for (var idx = 0; idx < data.Length; idx++) firstSamples[idx] = data[idx][chan];
                    // Starts the sweep at minus the trigger offset, computed for the current
                    // effective rate, so samples taken before the trigger plot at negative X.
                    _plots[chan].SetFirstSampleTimestamp(-_trigger.GetTriggerOffset(_effectiveSamplingRate));
                    _plots[chan].SampleRate = _effectiveSamplingRate;
                    _plots[chan].SetSamples(firstSamples);

                    _triggerLine.Visible = true;
                }
            } else {
                data = _trigger.GetNextBuffer();
                for (var chan = 0; chan < ChannelCount; chan++) {
                    var firstSamples = new double[data.Length];
                    for (var idx = 0; idx < data.Length; idx++) firstSamples[idx] = data[idx][chan];
                    _plots[chan].AddSamples(firstSamples);
                }
            }
            // Lets the cursor readouts follow the new data.
            CursorControl.DataChanged();
            // A non-zero count sends later calls down the append path until UpdatePlots resets it.
            _samplesAlreadyRead += data.Length;
        }

        private void CreateChart() {
            Chart = new LightningChartUltimate();
            oscilloscopePanel.Children.Add(Chart);
            // some reasonable defaults for lightningchart view

            Chart.BeginUpdate();
            Chart.Title.Visible = false;
            Chart.Background = new SolidColorBrush(Color.FromRgb(0, 0, 0));

            ViewXY chartView = InitChartView();

            _xAxis = InitXAxis(chartView);

            // Clearing first leaves only the four axes created here, so axis index matches channel
            // index.
            chartView.YAxes.Clear();
            AxisY channel0Y = CreateAndAddYAxis(chartView);
            AxisY channel1Y = CreateAndAddYAxis(chartView);
            AxisY channel2Y = CreateAndAddYAxis(chartView);
            AxisY channel3Y = CreateAndAddYAxis(chartView);
            AxisY[] allAxisY = {channel0Y, channel1Y, channel2Y, channel3Y};

            chartView.SampleDataSeries.Clear();
            _plots = CreatePlots(allAxisY, _channelColors);

            // Each channel's dotted zero line gets a different pattern scale (3 to 6), so lines
            // lying at the same level still look different.
            ConstantLine chan0ZeroLine = CreateZeroLine(chartView, _xAxis, channel0Y,
                _channelColors[0].ModifyAlpha(128), 3);
            ConstantLine chan1ZeroLine = CreateZeroLine(chartView, _xAxis, channel1Y,
                _channelColors[1].ModifyAlpha(128), 4);
            ConstantLine chan2ZeroLine = CreateZeroLine(chartView, _xAxis, channel2Y,
                _channelColors[2].ModifyAlpha(128), 5);
            ConstantLine chan3ZeroLine = CreateZeroLine(chartView, _xAxis, channel3Y,
                _channelColors[3].ModifyAlpha(128), 6);

            Channels.ConnectToPlot(_plots[0], _plots[1], _plots[2], _plots[3],
                channel0Y, channel1Y, channel2Y, channel3Y,
                chan0ZeroLine, chan1ZeroLine, chan2ZeroLine, chan3ZeroLine,
                _synchronizer);

            ConstantLine chan0TrigLine =
                CreateAndAddTriggerLine(chartView, _xAxis, channel0Y, _channelColors[0].ModifyAlpha(128));
            ConstantLine chan1TrigLine =
                CreateAndAddTriggerLine(chartView, _xAxis, channel1Y, _channelColors[1].ModifyAlpha(128));
            ConstantLine chan2TrigLine =
                CreateAndAddTriggerLine(chartView, _xAxis, channel2Y, _channelColors[2].ModifyAlpha(128));
            ConstantLine chan3TrigLine =
                CreateAndAddTriggerLine(chartView, _xAxis, channel3Y, _channelColors[3].ModifyAlpha(128));

            // Both measurement cursors use channel 0's colour and start hidden.
            _c1 = CreateAndAddCursors(chartView, _xAxis, _channelColors[0]);
            _c2 = CreateAndAddCursors(chartView, _xAxis, _channelColors[0]);

            // Two hidden horizontal lines per channel, for the left and right cursor, given to
            // CursorControl together with the cursors and plots.
            var leftAlignCursors = new ConstantLine[ChannelCount];
            var rightAlignCursors = new ConstantLine[ChannelCount];
            for (var idx = 0; idx < ChannelCount; idx++) {
                leftAlignCursors[idx] = CreateAndAddYLine(chartView, _xAxis, allAxisY[idx], _channelColors[idx]);
                rightAlignCursors[idx] = CreateAndAddYLine(chartView, _xAxis, allAxisY[idx], _channelColors[idx]);
            }
            CursorControl.InitializeCursorControl(_c1, _c2, leftAlignCursors, rightAlignCursors, _plots, _xAxis);

            // This overload takes no Y axis and makes the vertical trigger-position marker, which
            // AddSamplesToPlots shows once a first buffer is drawn.
            _triggerLine = CreateAndAddTriggerLine(chartView, _xAxis);

            HorzCtrl.XAxis = _xAxis;

            TriggerCtrl.Initialize(this, _trigger,
                chan0TrigLine, chan1TrigLine, chan2TrigLine, chan3TrigLine);

            RunControl.Initialize(_trigger);

            HorzCtrl.Initialize(this);

            Chart.Height = oscilloscopePanel.Height;
            Chart.EndUpdate();

            // Set after EndUpdate. This replaces InitChartView's choice of no right-button action
            // with panning.
            Chart.ViewXY.ZoomPanOptions.LeftMouseButtonAction = MouseButtonAction.Zoom;
            Chart.ViewXY.ZoomPanOptions.RightMouseButtonAction = MouseButtonAction.Pan;

            // A DispatcherTimer ticks on the UI thread, so UpdatePlots can touch the chart
            // directly, about 40 times per second.
            UpdateTimer = new DispatcherTimer();
            UpdateTimer.Tick += UpdatePlots;
            UpdateTimer.Interval = new TimeSpan(days: 0, hours: 0, minutes: 0,
                seconds: 0, milliseconds: 25);
            UpdateTimer.Start();

            Chart.MouseWheel += Chart_MouseWheel;
        }

        /// <summary>
        /// Marks wheel events over the graph area as handled so they stop routing to enclosing
        /// elements.
        /// </summary>
        private void Chart_MouseWheel(object sender, System.Windows.Input.MouseEventArgs e) {
            var p = System.Windows.Input.Mouse.GetPosition(Chart);
            if (Chart.ViewXY.IsMouseOverGraphArea((int) p.X, (int) p.Y))
                e.Handled = true;
        }

        /// <summary>
        /// A vertical cursor that does not track data, created hidden.
        /// </summary>
        private LineSeriesCursor CreateAndAddCursors(ViewXY chartView, AxisX axisX, Color color) {
            var lsCursor = new LineSeriesCursor(chartView, axisX) {
                LineStyle = {Width = 1, Color = color},
                Visible = false,
                Style = CursorStyle.VerticalNoTracking,
            };
            chartView.LineSeriesCursors.Add(lsCursor);
            return lsCursor;
        }

        /// <summary>
        /// A horizontal line at 0 on the given channel's axis, hidden and not draggable;
        /// CursorControl places and shows it.
        /// </summary>
        private ConstantLine CreateAndAddYLine(ViewXY chartXy, AxisX axisX, AxisY axisY, Color color) {
            var constantLine = new ConstantLine(chartXy, axisX, axisY) {
                Value = 0,
                LineStyle = {
                    Color = color,
                    Width = 1,
                    Pattern = LinePattern.Solid,
                },
                Title = {Visible = false},
                MouseInteraction = false,
                Visible = false
            };
            chartXy.ConstantLines.Add(constantLine);
            return constantLine;
        }

        /// <summary>
        /// Vertical dash-dot cursor that the mouse cannot move.
        /// </summary>
        private LineSeriesCursor CreateAndAddTriggerLine(ViewXY chartView, AxisX axisX) {
            var lsCursor = new LineSeriesCursor(chartView, axisX) {
                LineStyle = {Width = 1, Pattern = LinePattern.DashDot, Color = Color.FromRgb(154, 205, 50)},
                MouseInteraction = false,
                Style = CursorStyle.VerticalNoTracking,
            };
            chartView.LineSeriesCursors.Add(lsCursor);
            return lsCursor;
        }

        /// <summary>
        /// A draggable dotted line at 0 labelled "0". The lineStyle argument is used as the dot
        /// pattern scale.
        /// </summary>
        private ConstantLine CreateZeroLine(ViewXY chartXy, AxisX axisX, AxisY axisY, Color color, int lineStyle) {
            var constantLine = new ConstantLine(chartXy, axisX, axisY) {
                Value = 0,
                LineStyle = {
                    Color = color,
                    Width = 1,
                    Pattern = LinePattern.Dot,
                    PatternScale = lineStyle
                },
                Title = {
                    Text = "0",
                    Color = color,
                    VerticalAlign = AlignmentVertical.Bottom,
                    HorizontalAlign = AlignmentHorizontal.Left,
                    Font = new WpfFont(new System.Drawing.FontFamily("Arial"),
                        8, System.Drawing.FontStyle.Bold),
                    Visible = true,
                    MouseInteraction = false
                },
                MouseInteraction = true
            };
            chartXy.ConstantLines.Add(constantLine);
            return constantLine;
        }

        /// <summary>
        /// Sets wheel zoom to horizontal and switches off the modifier-key options.
        /// DropOldSeriesData is false, so appended points are kept rather than dropped.
        /// </summary>
        private ViewXY InitChartView() {
            ViewXY chartView = Chart.ViewXY;

            // pan gesture settings
            chartView.ZoomPanOptions.MouseWheelZooming = MouseWheelZooming.Horizontal;
            chartView.ZoomPanOptions.ZoomFactor = 3;
            chartView.ZoomPanOptions.MousePanThreshold = 5;
            chartView.ZoomPanOptions.LeftMouseButtonAction = MouseButtonAction.Zoom;
            chartView.ZoomPanOptions.RightMouseButtonAction = MouseButtonAction.None;
            chartView.ZoomPanOptions.PanDirection = PanDirection.Both;
            chartView.ZoomPanOptions.AltEnabled = false;
            chartView.ZoomPanOptions.CtrlEnabled = false;
            chartView.ZoomPanOptions.ShiftEnabled = false;

            chartView.GraphBackground.Style = RectFillStyle.ColorOnly;
            chartView.GraphBackground.Color = Color.FromRgb(0, 0, 0);
            chartView.GraphBackground.GradientFill = GradientFill.Solid;

            // graph generic settings
            chartView.LegendBoxes[0].Visible = false;
            chartView.DropOldSeriesData = false;
            chartView.Margins = new Thickness(24, 24, 24, 36);
            return chartView;
        }

        /// <summary>
        /// X axis fixed at 0..1 with no scrolling and four major divisions. AdjustSamplingRate and
        /// HasFilledWindow read its range.
        /// </summary>
        private static AxisX InitXAxis(ViewXY chartView) {
            AxisX xAxis = chartView.XAxes[0];
            xAxis.ScrollPosition = 0;
            xAxis.ScrollMode = XAxisScrollMode.None;
            xAxis.SweepingGap = 1;
            xAxis.Title.Visible = false;
            xAxis.LabelsColor = Color.FromRgb(225, 137, 66);
            xAxis.LabelsVisible = true;
            xAxis.MajorGrid.Visible = true;
            xAxis.MajorGrid.Pattern = LinePattern.Dash;
            xAxis.MinorGrid.Visible = false;
            xAxis.MajorDivCount = 4;
            xAxis.MouseInteraction = true;
            xAxis.SetRange(0, 1);
            xAxis.Visible = true;
            return xAxis;
        }

        /// <summary>
        /// Hidden axis from -10 to 260. The default trigger level of 25 lies inside this range.
        /// </summary>
        private AxisY CreateAndAddYAxis(ViewXY chartView) {
            var axisY = new AxisY(Chart.ViewXY)
            {
                Minimum = -10,
                Maximum = 260,
                Visible = false
            };
            chartView.YAxes.Add(axisY);
            return axisY;
        }

        /// <summary>
        /// Makes one plot per axis and passes its channel index. The colour array must be at least
        /// as long as the axis array.
        /// </summary>
        private TriggeredScopePlot[] CreatePlots(AxisY[] axisY, Color[] color) {
            var count = axisY.Length;
            var result = new TriggeredScopePlot[count];

            for (var chanIdx = 0; chanIdx < count; chanIdx++)
                result[chanIdx] = new TriggeredScopePlot(Chart, axisY[chanIdx], 0, 0, chanIdx, color[chanIdx]);

            return result;
        }

        /// <summary>
        /// Per-channel trigger level line at 25, hidden and draggable, labelled "Trigger level",
        /// and handed to TriggerCtrl.
        /// </summary>
        private ConstantLine CreateAndAddTriggerLine(ViewXY chartView, AxisX axisX, AxisY axisY, Color color) {
            var constantLineTrigger = new ConstantLine(chartView, axisX, axisY) {
                Value = 25,
                Visible = false,
                LineStyle = {
                    Color = color,
                    Width = 1,
                    Pattern = LinePattern.DashDot,
                },
                Title = {
                    Text = "Trigger level",
                    Color = color,
                    VerticalAlign = AlignmentVertical.Top,
                    Font = new WpfFont(new System.Drawing.FontFamily("Arial"),
                        8, System.Drawing.FontStyle.Bold),
                    Visible = true,
                    MouseInteraction = false
                },
                MouseInteraction = true
            };
            chartView.ConstantLines.Add(constantLineTrigger);
            return constantLineTrigger;
        }
    }
}
