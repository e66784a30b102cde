/*
 * Plots live power data on one LightningChart: channel A and B current and voltage, a range trace,
 * four GPIO traces and, when the host is the extension, program-counter samples. Sink readers
 * (AddPowerData, AddRangeData, AddGpioNData, AddPCData) hand incoming packet batches to
 * PowerElementUI or PointPlot objects. A 50 ms DispatcherTimer redraws every plot inside one
 * BeginUpdate/EndUpdate batch, scrolls the X axis to the newest sample and autoscales the Y axes
 * on every sixth tick. Two vertical cursors feed UpdateCursorValues, which turns the span between
 * them into min/max/average, charge, energy and battery-life readouts. The X window and the cursor
 * positions are exchanged with other views through TimeMachine, and _ignoreRangeChange and
 * _ignoreCursorChange stop values received that way from being sent straight back. The constructor
 * must build the chart, axes, power elements, plots and cursors before SetTheme runs, and CleanUp
 * undoes every registration and disposes what was built.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Views.ViewXY;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.Graph.Plots;

using DataVisualizerLib.Utils;
using DataVisualizerLib.Views.Graph.UI;

// ReSharper disable RedundantAssignment

namespace DataVisualizerLib.Views.Graph
{
    public partial class Power : UserControl
    {
        /// <summary>
        /// The single chart that hosts every axis, series and cursor of this view. AddChart creates
        /// it first and CleanUp disposes it, so every other member assumes it exists.
        /// </summary>
        private LightningChartUltimate    _chart;

        /// <summary>
        /// Channel A current axis, placed in segment 0 together with channel B current. It is the
        /// initial zoom target and is forced visible whenever the other three power axes are all
        /// hidden.
        /// </summary>
        private AxisY _chACAxisY;
        /// <summary>
        /// Channel A voltage axis in segment 1. It starts hidden and is shown only through its show
        /// box, or on a voltage connection while that box is checked.
        /// </summary>
        private AxisY _chAVAxisY;
        private AxisY _chBCAxisY;
        private AxisY _chBVAxisY;
        /// <summary>
        /// Shared axis for all four GPIO traces. GPIOChangedRange pins it to -0.25..5 so the
        /// offsets of 0, 1.25, 2.5 and 3.75 added in the AddGpioNData readers keep the traces in
        /// separate bands.
        /// </summary>
        private AxisY _gpioAxisY;
        /// <summary>
        /// Axis for the range trace, with a fixed span. It is created hidden.
        /// </summary>
        private AxisY _rangeAxisY;
        /// <summary>
        /// Program-counter axis, created only by SetupPCSampling in extension mode, so it stays
        /// null otherwise.
        /// </summary>
        private AxisY _pcAxisY;

        /// <summary>
        /// The slot index matches the GPIO number: AddGpioNData writes to slot N. RedrawTick,
        /// ScrollWindow and CleanUp skip null slots.
        /// </summary>
        private readonly PointPlot[] _gpioPlots = new PointPlot[4];
        private PointPlot _rangePlot;
        /// <summary>
        /// Null unless the host is the extension. RedrawTick, AutoScaleWindow, ScrollWindow,
        /// ShowBox_Unchecked and CleanUp check it before use.
        /// </summary>
        private PointPlot _pcPlot;

        /// <summary>
        /// Host control, used for theme registration, the extension-mode flag and launching help.
        /// </summary>
        private readonly MainControl _app;

        /// <summary>
        /// Vertical marker that PCHover moves to the timestamp of the hovered program-counter
        /// point. The user cannot drag it.
        /// </summary>
        private LineSeriesCursor _PCcursor;
        /// <summary>
        /// These three parallel arrays are allocated with the same length, and only in extension
        /// mode. Otherwise they stay null.
        /// </summary>
        private long[] _PCSampleCounts;
        private double[] _PCSampleCurrentSums;
        private PCSampleListItem[] _PCSampleListItems;

        /// <summary>
        /// Fires RedrawTick every 50 ms on the UI thread. CleanUp stops it before disposing the
        /// chart.
        /// </summary>
        private DispatcherTimer _redrawTimer;

        /// <summary>
        /// The two measurement cursors. Either one may sit left of the other, because
        /// UpdateCursorValues sorts their positions before measuring.
        /// </summary>
        private LineSeriesCursor _cx1;
        private LineSeriesCursor _cx2;

        /// <summary>
        /// Holds every MeasurementDisplay readout. SetupCursors builds it, and it is visible only
        /// while cursors are enabled.
        /// </summary>
        private GroupBox  CursorsBox;
        /// <summary>
        /// Counts redraw ticks since the last autoscale. RedrawTick rescales once the pre-increment
        /// value reaches 5, which happens every sixth tick.
        /// </summary>
        private int _autoScaleCount = 0;
        /// <summary>
        /// The Y axis that Ctrl+wheel zooms and right-Ctrl+wheel pans. Its title is drawn bold so
        /// the user can see which axis is selected.
        /// </summary>
        private AxisY ZoomAxisY;
        /// <summary>
        /// When true, channel A current autoscaling stretches its range to include zero. The other
        /// axes in AutoScaleWindow always include zero, whatever this flag says.
        /// </summary>
        private bool _showZero = true;
        /// <summary>
        /// Held true while SetWindowSize applies a range received from TimeMachine, so that
        /// ChangedRange does not broadcast it back.
        /// </summary>
        private bool _ignoreRangeChange = false;
        /// <summary>
        /// Held true while SetCursorPositions applies positions received from TimeMachine, so the
        /// cursor handlers refresh the readouts without broadcasting again.
        /// </summary>
        private bool _ignoreCursorChange = false;

        /// <summary>
        /// Readouts filled by UpdateCursorValues. CursorBox_Changed switches each one's visibility
        /// from a matching checkbox, and SetTheme recolors them all.
        /// </summary>
        private MeasurementDisplay Cursor1Position;
        private MeasurementDisplay Cursor2Position;
        private MeasurementDisplay CursorDelta;
        private MeasurementDisplay CursorInvDelta;
        private MeasurementDisplay Cursor1AC;
        private MeasurementDisplay Cursor1AV;
        private MeasurementDisplay Cursor1BC;
        private MeasurementDisplay Cursor1BV;
        private MeasurementDisplay Cursor2AC;
        private MeasurementDisplay Cursor2AV;
        private MeasurementDisplay Cursor2BC;
        private MeasurementDisplay Cursor2BV;
        private MeasurementDisplay CursorACMin;
        private MeasurementDisplay CursorACMax;
        private MeasurementDisplay CursorAVMin;
        private MeasurementDisplay CursorAVMax;
        private MeasurementDisplay CursorACavg;
        private MeasurementDisplay CursorAVavg;
        private MeasurementDisplay CursorAPavg;
        private MeasurementDisplay CursorACtot;
        private MeasurementDisplay CursorAEnergy;
        private MeasurementDisplay CursorALifetime;
        private MeasurementDisplay CursorBCMin;
        private MeasurementDisplay CursorBCMax;
        private MeasurementDisplay CursorBVMin;
        private MeasurementDisplay CursorBVMax;
        private MeasurementDisplay CursorBCavg;
        private MeasurementDisplay CursorBVavg;
        private MeasurementDisplay CursorBPavg;
        private MeasurementDisplay CursorBCtot;
        private MeasurementDisplay CursorBEnergy;
        private MeasurementDisplay CursorBLifetime;

        /// <summary>
        /// Brush for text and borders. SetTheme switches it between black and white when the theme
        /// changes.
        /// </summary>
        public static readonly DependencyProperty TextAndBorderBrushProperty =
            DependencyProperty.Register("TextAndBorderBrush", typeof(Brush), typeof(Power));

        public Brush TextAndBorderBrush
        {
            get { return (Brush)GetValue(TextAndBorderBrushProperty); }
            set { SetValue(TextAndBorderBrushProperty, value); }
        }

        private bool _initialized = false;
        /// <summary>
        /// Follow-newest-data flag, set by the scroll checkbox. RedrawTick scrolls only when this
        /// flag and TimeMachine's global auto-scroll are both on.
        /// </summary>
        private bool _isScrolling = true;
        /// <summary>
        /// Autoscale flag, set by the scale checkboxes. While it is false, the Y ranges stay
        /// wherever the user left them.
        /// </summary>
        private bool _isAutoScale = true;
        /// <summary>
        /// One PowerElementUI per channel. Each owns the current and voltage series drawn against
        /// that channel's pair of axes.
        /// </summary>
        private PowerElementUI _powerElementA, _powerElementB;

        /// <summary>
        /// Battery capacity used for the estimated-battery-life readout. UpdateCursorValues divides
        /// it by 1000 and multiplies by 3600 to get seconds, so it is read as milliampere-hours.
        /// Pressing Enter in the matching text box replaces it.
        /// </summary>
        private double ACharge = 2000d;
        private double BCharge = 2000d;

        public Power(MainControl app)
        {
            // Builds the XAML-declared parts (sinks, panels, check boxes and combo boxes) that
            // every later step refers to.
            InitializeComponent();
            _app = app;
            _window.Header = "Power Analysis";

            // The chart must exist before any axis, plot or power element, because each of them is
            // attached to it.
            AddChart();

            // The axes come next, because each power element is constructed with its channel's
            // current and voltage axes.
            AddAxisA();
            AddAxisB();

            // B is added to the panel before A. Both stay collapsed until
            // SinkConnectionStateChanged sees one of their sinks connect.
            _powerElementB = new PowerElementUI(_chart, _chBCAxisY, _chBVAxisY, Color.FromRgb(144, 30, 30), "Ch B");
            ChannelControlPanel.Children.Add(_powerElementB);
            _powerElementB.Visibility = Visibility.Collapsed;

            _powerElementA = new PowerElementUI(_chart, _chACAxisY, _chAVAxisY, Color.FromRgb(0, 144, 144), "Ch A");
            ChannelControlPanel.Children.Add(_powerElementA);
            _powerElementA.Visibility = Visibility.Collapsed;

            // The initial series modes match the display-mode combo indices. A shows decimated and
            // averaged (index 2) and B shows averaged only (index 1).
            _powerElementA.ShowDecimated(true);
            _powerElementA.ShowAveraged(true);
            _powerElementB.ShowDecimated(false);
            _powerElementB.ShowAveraged(true);

            // Library auto-fit and built-in scrolling are switched off because AutoScaleWindow and
            // ScrollWindow do both by hand on timer ticks. This overrides the Scrolling mode that
            // AddChart set.
            _chart.ViewXY.ZoomPanOptions.AutoYFit.Enabled = false;
            _chart.ViewXY.XAxes[0].ScrollMode = XAxisScrollMode.None;

            // Sinks are wired only after the power elements exist, because their readers and
            // connection handler use those elements.
            InitializeSinks();

            SetupGPIOGraph();
            // The range axis must exist before SetupRangePlot, which attaches the range plot to
            // it.
            AddAxisRange();
            SetupRangePlot();

            CodePanel.Visibility = Visibility.Collapsed;
            // Program-counter sampling, its arrays and its plot exist only when hosted as the
            // extension. Otherwise the PC sink panel is hidden and _pcPlot stays null.
            if (app.IsAS7Extension)
            {
                // All three arrays share one length, so an index valid in one is valid in the
                // others.
                _PCSampleCounts = new long[262144];
                _PCSampleCurrentSums = new double[262144];
                _PCSampleListItems = new PCSampleListItem[262144];
                SetupPCSampling();
                _pcPlot.SetPointSize(5);
            }
            else
            {
                PCSinkPanel.Visibility = Visibility.Collapsed;
            }

            // Hooks the preview wheel event so the custom handling in Chart_MouseWheel runs first.
            // The library's own wheel zoom is already off.
            _chart.PreviewMouseWheel += Chart_MouseWheel;
            // The cursors and readouts must exist before SetTheme, which recolors them.
            SetupCursors();

            // Voltage axes and plots start hidden, leaving only the channel A current axis on
            // screen.
            _chAVAxisY.Visible = false;
            _powerElementA.ShowVoltagePlot(false);
            _chBVAxisY.Visible = false;
            _powerElementB.ShowVoltagePlot(false);

            // The range trace stays hidden until its sink connects or its show box is checked.
            _rangePlot.SetVisibility(false);

            // Set up timer for updating the plot
            _redrawTimer = new DispatcherTimer();
            _redrawTimer.Tick += RedrawTick;
            // A 50 ms interval gives about 20 redraws a second, so autoscaling runs every 300 ms.
            _redrawTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            _redrawTimer.Start();

            // Gives Ctrl+wheel a target from the start and bolds that axis's title.
            SelectYAxisForZoom(_chACAxisY);

            // Registered for later theme switches, then run once now to apply the current theme.
            _app.RegisterThemeListener(SetTheme);
            SetTheme();

            // Lets other views push their X window to this chart through SetWindowSize. CleanUp
            // removes it again.
            TimeMachine.AddWindowSetter(SetWindowSize);
        }

        /// <summary>
        /// Applies the light or dark palette to every element this class colors by hand. It touches
        /// _cx1, _cx2 and the readouts, and in extension mode _pcPlot and _PCcursor, so
        /// SetupCursors and SetupPCSampling must have run first.
        /// </summary>
        private void SetTheme()
        {
            if (_app.UseLightTheme())
            {
                PowerGrid.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                _chart.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                _chart.Title.Color = Color.FromRgb(0, 0, 0);
                _chart.ChartBackground.Color = Color.FromRgb(255, 255, 255);

                // Only the four power axes are recolored. The GPIO, range and PC axes keep the
                // colors they were created with.
                AxisTheme(_chACAxisY, false);
                AxisTheme(_chAVAxisY, false);
                AxisTheme(_chBCAxisY, false);
                AxisTheme(_chBVAxisY, false);

                // The PC plot and its cursor exist only in extension mode, hence the guard.
                if (_app.IsAS7Extension)
                {
                    _pcPlot.SetColor(Color.FromRgb(10, 70, 10));
                    _PCcursor.LineStyle.Color = Color.FromRgb(10, 70, 10);
                }

                _chart.ViewXY.XAxes[0].MajorDivTickStyle.Color = Color.FromRgb(0, 0, 0);
                _chart.ViewXY.XAxes[0].MinorDivTickStyle.Color = Color.FromRgb(0, 0, 0);
                _chart.ViewXY.XAxes[0].ScaleNibs.Color = Color.FromRgb(0, 0, 0);
                _chart.ViewXY.XAxes[0].LabelsColor = Color.FromRgb(0, 0, 0);

                // In the light theme the graph area fades from light grey to white.
                _chart.ViewXY.GraphBackground.Color = Color.FromRgb(225, 225, 225);
                _chart.ViewXY.GraphBackground.GradientColor = Color.FromRgb(255, 255, 255);
                _chart.ViewXY.GraphBorderColor = Color.FromRgb(0, 0, 0);

                // Light-theme channel colors: blue-green for A and red for B, for both the plot
                // and its segment marker.
                _powerElementA.SetPlotColor(Color.FromRgb(0, 70, 120));
                _powerElementB.SetPlotColor(Color.FromRgb(170, 20, 0));

                _powerElementA.SetUITitleColor(Color.FromRgb(0, 0, 0));
                _powerElementB.SetUITitleColor(Color.FromRgb(0, 0, 0));

                _powerElementA.SetUISegmentColor(Color.FromRgb(0, 70, 120));
                _powerElementB.SetUISegmentColor(Color.FromRgb(170, 20, 0));

                // Dark text on the light background for anything drawn with TextAndBorderBrush.
                TextAndBorderBrush = new SolidColorBrush(Color.FromRgb(0, 0, 0));

                // Both measurement cursors get the same darker green so they stand out on the
                // light graph.
                _cx1.LineStyle.Color = Color.FromRgb(0, 100, 0);
                _cx2.LineStyle.Color = Color.FromRgb(0, 100, 0);

                Cursor1Position.SetColor(Color.FromRgb(0, 0, 0));
                Cursor2Position.SetColor(Color.FromRgb(0, 0, 0));
                CursorDelta.SetColor(Color.FromRgb(0, 0, 0));
                CursorInvDelta.SetColor(Color.FromRgb(0, 0, 0));
                Cursor1AC.SetColor(Color.FromRgb(0, 0, 0));
                Cursor1AV.SetColor(Color.FromRgb(0, 0, 0));
                Cursor1BC.SetColor(Color.FromRgb(0, 0, 0));
                Cursor1BV.SetColor(Color.FromRgb(0, 0, 0));
                Cursor2AC.SetColor(Color.FromRgb(0, 0, 0));
                Cursor2AV.SetColor(Color.FromRgb(0, 0, 0));
                Cursor2BC.SetColor(Color.FromRgb(0, 0, 0));
                Cursor2BV.SetColor(Color.FromRgb(0, 0, 0));
                CursorACMin.SetColor(Color.FromRgb(0, 0, 0));
                CursorACMax.SetColor(Color.FromRgb(0, 0, 0));
                CursorAVMin.SetColor(Color.FromRgb(0, 0, 0));
                CursorAVMax.SetColor(Color.FromRgb(0, 0, 0));
                CursorACavg.SetColor(Color.FromRgb(0, 0, 0));
                CursorAVavg.SetColor(Color.FromRgb(0, 0, 0));
                CursorAPavg.SetColor(Color.FromRgb(0, 0, 0));
                CursorACtot.SetColor(Color.FromRgb(0, 0, 0));
                CursorAEnergy.SetColor(Color.FromRgb(0, 0, 0));
                CursorALifetime.SetColor(Color.FromRgb(0, 0, 0));
                CursorBCMin.SetColor(Color.FromRgb(0, 0, 0));
                CursorBCMax.SetColor(Color.FromRgb(0, 0, 0));
                CursorBVMin.SetColor(Color.FromRgb(0, 0, 0));
                CursorBVMax.SetColor(Color.FromRgb(0, 0, 0));
                CursorBCavg.SetColor(Color.FromRgb(0, 0, 0));
                CursorBVavg.SetColor(Color.FromRgb(0, 0, 0));
                CursorBPavg.SetColor(Color.FromRgb(0, 0, 0));
                CursorBCtot.SetColor(Color.FromRgb(0, 0, 0));
                CursorBEnergy.SetColor(Color.FromRgb(0, 0, 0));
                CursorBLifetime.SetColor(Color.FromRgb(0, 0, 0));
                // The group box foreground is set separately because its header is not a
                // MeasurementDisplay.
                CursorsBox.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));

                ScrollHelpText.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                // The dark branch mirrors the light one, using the same colors that AddChart and
                // the axis setup start from.
                PowerGrid.Background = new SolidColorBrush(Color.FromRgb(25, 25, 25));
                _chart.Background = new SolidColorBrush(Color.FromRgb(25, 25, 25));
                _chart.Title.Color = Color.FromRgb(40, 65, 65);
                _chart.ChartBackground.Color = Color.FromRgb(25, 25, 25);

                AxisTheme(_chACAxisY, true);
                AxisTheme(_chAVAxisY, true);
                AxisTheme(_chBCAxisY, true);
                AxisTheme(_chBVAxisY, true);

                if (_app.IsAS7Extension)
                {
                    _pcPlot.SetColor(Color.FromRgb(255, 255, 0));
                    _PCcursor.LineStyle.Color = Color.FromRgb(255, 255, 0);
                }

                _chart.ViewXY.XAxes[0].MajorDivTickStyle.Color = Color.FromRgb(255, 255, 255);
                _chart.ViewXY.XAxes[0].MinorDivTickStyle.Color = Color.FromRgb(255, 255, 255);
                _chart.ViewXY.XAxes[0].ScaleNibs.Color = Color.FromRgb(255, 255, 255);
                _chart.ViewXY.XAxes[0].LabelsColor = Color.FromRgb(255, 255, 255);

                // The same dark gradient that AddChart applies at construction.
                _chart.ViewXY.GraphBackground.Color = Color.FromRgb(0, 40, 40);
                _chart.ViewXY.GraphBackground.GradientColor = Color.FromRgb(0, 0, 0);
                _chart.ViewXY.GraphBorderColor = Color.FromRgb(255, 255, 255);

                // These are the colors the power elements were constructed with, so switching back
                // to dark restores the starting look.
                _powerElementA.SetPlotColor(Color.FromRgb(0, 144, 144));
                _powerElementB.SetPlotColor(Color.FromRgb(144, 30, 30));

                _powerElementA.SetUITitleColor(Color.FromRgb(255, 255, 255));
                _powerElementB.SetUITitleColor(Color.FromRgb(255, 255, 255));

                _powerElementA.SetUISegmentColor(Color.FromRgb(0, 144, 144));
                _powerElementB.SetUISegmentColor(Color.FromRgb(144, 30, 30));

                TextAndBorderBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));

                _cx1.LineStyle.Color = Color.FromRgb(155, 155, 50);
                _cx2.LineStyle.Color = Color.FromRgb(155, 155, 50);

                Cursor1Position.SetColor(Color.FromRgb(255, 255, 255));
                Cursor2Position.SetColor(Color.FromRgb(255, 255, 255));
                CursorDelta.SetColor(Color.FromRgb(255, 255, 255));
                CursorInvDelta.SetColor(Color.FromRgb(255, 255, 255));
                Cursor1AC.SetColor(Color.FromRgb(255, 255, 255));
                Cursor1AV.SetColor(Color.FromRgb(255, 255, 255));
                Cursor1BC.SetColor(Color.FromRgb(255, 255, 255));
                Cursor1BV.SetColor(Color.FromRgb(255, 255, 255));
                Cursor2AC.SetColor(Color.FromRgb(255, 255, 255));
                Cursor2AV.SetColor(Color.FromRgb(255, 255, 255));
                Cursor2BC.SetColor(Color.FromRgb(255, 255, 255));
                Cursor2BV.SetColor(Color.FromRgb(255, 255, 255));
                CursorACMin.SetColor(Color.FromRgb(255, 255, 255));
                CursorACMax.SetColor(Color.FromRgb(255, 255, 255));
                CursorAVMin.SetColor(Color.FromRgb(255, 255, 255));
                CursorAVMax.SetColor(Color.FromRgb(255, 255, 255));
                CursorACavg.SetColor(Color.FromRgb(255, 255, 255));
                CursorAVavg.SetColor(Color.FromRgb(255, 255, 255));
                CursorAPavg.SetColor(Color.FromRgb(255, 255, 255));
                CursorACtot.SetColor(Color.FromRgb(255, 255, 255));
                CursorAEnergy.SetColor(Color.FromRgb(255, 255, 255));
                CursorALifetime.SetColor(Color.FromRgb(255, 255, 255));
                CursorBCMin.SetColor(Color.FromRgb(255, 255, 255));
                CursorBCMax.SetColor(Color.FromRgb(255, 255, 255));
                CursorBVMin.SetColor(Color.FromRgb(255, 255, 255));
                CursorBVMax.SetColor(Color.FromRgb(255, 255, 255));
                CursorBCavg.SetColor(Color.FromRgb(255, 255, 255));
                CursorBVavg.SetColor(Color.FromRgb(255, 255, 255));
                CursorBPavg.SetColor(Color.FromRgb(255, 255, 255));
                CursorBCtot.SetColor(Color.FromRgb(255, 255, 255));
                CursorBEnergy.SetColor(Color.FromRgb(255, 255, 255));
                CursorBLifetime.SetColor(Color.FromRgb(255, 255, 255));
                CursorsBox.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));

                ScrollHelpText.Foreground = System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Sets the title, tick, nib and label colors of one Y axis for the dark or light theme.
        /// The title drop shadow is turned on only for the dark background.
        /// </summary>
        private void AxisTheme(AxisY axis, bool dark)
        {
            if (dark)
            {
                axis.Title.Color = Color.FromRgb(255, 255, 255);
                axis.Title.Shadow.Style = TextShadowStyle.DropShadow;
                axis.MajorDivTickStyle.Color = Color.FromRgb(255, 255, 255);
                axis.MinorDivTickStyle.Color = Color.FromRgb(255, 255, 255);
                axis.ScaleNibs.Color = Color.FromRgb(255, 255, 255);
                axis.LabelsColor = Color.FromRgb(255, 255, 255);
            }
            else
            {
                axis.Title.Color = Color.FromRgb(0, 0, 0);
                axis.Title.Shadow.Style = TextShadowStyle.Off;
                axis.MajorDivTickStyle.Color = Color.FromRgb(0, 0, 0);
                axis.MinorDivTickStyle.Color = Color.FromRgb(0, 0, 0);
                axis.ScaleNibs.Color = Color.FromRgb(0, 0, 0);
                axis.LabelsColor = Color.FromRgb(0, 0, 0);
            }
        }

        /// <summary>
        /// Runs on the UI thread every 50 ms. BeginUpdate and EndUpdate bracket all axis and series
        /// changes, so the chart renders once per tick rather than once per change.
        /// </summary>
        private void RedrawTick(object sender, EventArgs e)
        {
            _chart.BeginUpdate();

            // Scrolling needs both the local checkbox and the global auto-scroll setting to be on.
            if (_isScrolling && TimeMachine.GetGlobalAutoScroll())
            {
                ScrollWindow();
            }

            if (_isAutoScale)
            {
                // The post-increment compares the old value. Ticks that see 0 through 4 skip, the
                // sixth sees 5 and rescales, and the count then restarts at 0. While autoscale is
                // off the count does not advance.
                if (_autoScaleCount++ >= 5)
                {
                    AutoScaleWindow();
                    _autoScaleCount = 0;
                }
            }

            // Each plot is null-checked; _pcPlot in particular is null outside extension mode.
            if (_powerElementA != null)
                _powerElementA.Redraw();
            if (_powerElementB != null)
                _powerElementB.Redraw();
            if (_rangePlot != null)
                _rangePlot.Redraw();
            foreach (var gPP in _gpioPlots)
            {
                if (gPP != null)
                {
                    gPP.Redraw();
                }
            }
            if (_pcPlot != null)
                _pcPlot.Redraw();

            // Pairs with BeginUpdate at the top; every path through the method reaches it.
            _chart.EndUpdate();
        }

        /// <summary>
        /// Fits each Y axis to the data inside the visible X window, padding both ends by a tenth
        /// of the span. The current and voltage axes have a minimum padding, so a flat trace still
        /// gets a visible band.
        /// </summary>
        private void AutoScaleWindow()
        {
            // The current X window bounds the data each fit looks at, so zooming in X also
            // rescales Y on the next pass.
            double xMin = _chart.ViewXY.XAxes[0].Minimum;
            double xMax = _chart.ViewXY.XAxes[0].Maximum;
            double min;
            double max;
            double fuzz;

            if (_powerElementA != null)
            {
                // The last argument is true only when channel A's display mode is index 1
                // (averaged only).
                _powerElementA.GetMinMaxCurrent(xMin, xMax, out min, out max, DisplayModeA.SelectedIndex == 1);
                // Only this axis follows the show-zero checkbox. Example: data of 0.01..0.03 A
                // with _showZero set gives min 0, max 0.03, fuzz 0.003 and an axis of
                // -0.003..0.033.
                if (_showZero)
                {
                    if (min > 0d)
                        min = 0d;
                    if (max < 0d)
                        max = 0d;
                }
                // 10f is promoted to double here, so this is an ordinary tenth of the span.
                fuzz = (max - min) / 10f;
                // Padding has a floor of 20 µA, so a constant 0 A trace yields -0.00002..0.00002
                // rather than a zero-height axis.
                if (fuzz < 0.00002)
                    fuzz = 0.00002;
                _chACAxisY.Minimum = min - fuzz;
                _chACAxisY.Maximum = max + fuzz;
            }
            if (_powerElementA != null)
            {
                _powerElementA.GetMinMaxVoltage(xMin, xMax, out min, out max);
                // Voltage axes always include zero, whatever the show-zero checkbox says.
                if (min > 0d)
                    min = 0d;
                if (max < 0d)
                    max = 0d;
                fuzz = (max - min) / 10f;
                // Padding is at least 1. Data of 0..3.3 gives a tenth of 0.33, which is raised to
                // 1, producing an axis of -1..4.3.
                if (fuzz < 1)
                    fuzz = 1;
                _chAVAxisY.Minimum = min - fuzz;
                _chAVAxisY.Maximum = max + fuzz;
            }

            if (_powerElementB != null)
            {
                // Channel B current always includes zero and uses a larger 0.02 floor on its
                // padding.
                _powerElementB.GetMinMaxCurrent(xMin, xMax, out min, out max, DisplayModeB.SelectedIndex == 1);
                if (min > 0d)
                    min = 0d;
                if (max < 0d)
                    max = 0d;
                fuzz = (max - min) / 10f;
                if (fuzz < 0.02)
                    fuzz = 0.02;
                _chBCAxisY.Minimum = min - fuzz;
                _chBCAxisY.Maximum = max + fuzz;
            }
            if (_powerElementB != null)
            {
                // Channel B voltage uses the same rules as channel A voltage: zero included and
                // padding of at least 1.
                _powerElementB.GetMinMaxVoltage(xMin, xMax, out min, out max);
                if (min > 0d)
                    min = 0d;
                if (max < 0d)
                    max = 0d;
                fuzz = (max - min) / 10f;
                if (fuzz < 1)
                    fuzz = 1;
                _chBVAxisY.Minimum = min - fuzz;
                _chBVAxisY.Maximum = max + fuzz;
            }

            if (_pcPlot != null)
            {
                // The PC axis also always includes zero and is padded by a tenth of its span.
                _pcPlot.GetMinMax(xMin, xMax, out min, out max, false);
                if (min > 0d)
                    min = 0d;
                if (max < 0d)
                    max = 0d;
                fuzz = (max - min) / 10f;
                _pcAxisY.Minimum = min - fuzz;
                _pcAxisY.Maximum = max + fuzz;
            }
        }

        /// <summary>
        /// Keeps the visible width and moves the X window so its right edge sits on the newest
        /// timestamp from any plot. Example: a window of 90..100 with the newest sample at 105
        /// becomes 95..105. If the newest sample is at or before 100, nothing moves, so the window
        /// never scrolls backward.
        /// </summary>
        private void ScrollWindow()
        {
            // The width is captured first so the shifted window keeps exactly the same span.
            double range = _chart.ViewXY.XAxes[0].Maximum - _chart.ViewXY.XAxes[0].Minimum;
            // The search starts from 0, so with no data at all the window moves only if its right
            // edge is below 0.
            double max = 0d;
            double temp;
            if (_powerElementA != null)
            {
                temp = _powerElementA.GetLatestTimestamp();
                if (temp > max)
                    max = temp;
            }
            if (_powerElementB != null)
            {
                temp = _powerElementB.GetLatestTimestamp();
                if (temp > max)
                    max = temp;
            }
            if (_rangePlot != null)
            {
                temp = _rangePlot.GetLatestTimestamp();
                if (temp > max)
                    max = temp;
            }
            foreach (var gPP in _gpioPlots)
            {
                if (gPP != null)
                {
                    temp = gPP.GetLatestTimestamp();
                    if (temp > max)
                        max = temp;
                }
            }
            if (_pcPlot != null)
            {
                temp = _pcPlot.GetLatestTimestamp();
                if (temp > max)
                    max = temp;
            }

            // Moving the axis fires ChangedRange, so automatic scrolling is also broadcast to
            // other views through TimeMachine.
            if (_chart.ViewXY.XAxes[0].Maximum < max)
            {
                _chart.ViewXY.XAxes[0].Maximum = max;
                _chart.ViewXY.XAxes[0].Minimum = max - range;
            }
        }

        /// <summary>
        /// Creates the hidden shared GPIO axis and four point plots on it, one per GPIO line. Each
        /// plot is excluded from the plots' own scrolling and drawn three thick.
        /// </summary>
        private void SetupGPIOGraph()
        {
            _gpioAxisY = new AxisY(_chart.ViewXY)
            {
                Minimum = -0.25,
                Maximum = 5,
                MajorGrid = { Color = Color.FromRgb(0, 0, 0) },
                MinorGrid = { Color = Color.FromRgb(0, 0, 0) },
                AxisColor = Color.FromRgb(150, 150, 150),
                ScaleNibs = { Color = Color.FromRgb(255, 255, 255) },
                Title =
                {
                    MouseHighlight = MouseOverHighlight.None,
                    MouseInteraction = false,
                    MoveByMouse = false,
                    Text = "GPIO", 
                    Color = Color.FromRgb(255,255,255)
                },
                Visible = false,
                AllowAutoYFit = false
            };
            // Any zoom or pan of this axis is undone by GPIOChangedRange.
            _gpioAxisY.RangeChanged += GPIOChangedRange;
            _gpioAxisY.MajorGrid.Visible = false;
            _gpioAxisY.MinorGrid.Visible = false;
            _chart.ViewXY.YAxes.Add(_gpioAxisY);

            // Slots 0..3 match the GPIO numbers. The vertical separation between lines comes from
            // the offsets that the AddGpioNData readers add to each value.
            _gpioPlots[0] = new PointPlot(_chart, _gpioAxisY, 0, 0, 3, Color.FromRgb(200, 200, 0));
            _gpioPlots[1] = new PointPlot(_chart, _gpioAxisY, 0, 0, 1, Color.FromRgb(0, 144, 0));
            _gpioPlots[2] = new PointPlot(_chart, _gpioAxisY, 0, 0, 2, Color.FromRgb(50, 50, 230));
            _gpioPlots[3] = new PointPlot(_chart, _gpioAxisY, 0, 0, 0, Color.FromRgb(144, 0, 0));
            // The loop relies on all four slots having just been filled.
            foreach (var point in _gpioPlots)
            {
                point.IncludeInScrolling(false);
                point.SetThickness(3);
            }
        }

        /// <summary>
        /// Builds the program-counter axis and a points-only plot that answers hover with PCHover
        /// and click with PCClick. It also adds a hidden vertical cursor that marks the hovered
        /// sample.
        /// </summary>
        private void SetupPCSampling()
        {
            _pcAxisY = new AxisY(_chart.ViewXY)
            {
                Minimum = 0,
                Maximum = 1000,
                MajorGrid = { Color = Color.FromRgb(0, 0, 0) },
                MinorGrid = { Color = Color.FromRgb(0, 0, 0) },
                AxisColor = Color.FromRgb(150, 150, 150),
                ScaleNibs = { Color = Color.FromRgb(255, 255, 255) },
                Title = { MouseHighlight = MouseOverHighlight.None, MouseInteraction = false, MoveByMouse = false, Text = "Program Counter", Color = Color.FromRgb(255, 255, 255) },
                Visible = false,
                AllowAutoYFit = true
            };
            _pcAxisY.MajorGrid.Visible = false;
            _pcAxisY.MinorGrid.Visible = false;
            _chart.ViewXY.YAxes.Add(_pcAxisY);

            _pcPlot = new PointPlot(_chart, _pcAxisY, 0, 0, 3, Color.FromRgb(255, 255, 0));
            // Only markers are drawn, so separate samples are not joined by lines.
            _pcPlot.SetPlotVisibility(false);
            _pcPlot.SetPointVisibility(true);
            _pcPlot.IncludeInScrolling(false);
            _pcPlot.RegisterPointHoverCallback(PCHover);
            _pcPlot.RegisterPointClickCallback(PCClick);

            // The cursor is tied to the shared X axis so it lines up with the hovered sample's
            // timestamp. It cannot be dragged.
            _PCcursor = new LineSeriesCursor(_chart.ViewXY, _chart.ViewXY.XAxes[0])
            {
                LineStyle = {Color = Color.FromRgb(255, 255, 0), Width = 1},
                Visible = false,
                Style = CursorStyle.Vertical,
                MouseHighlight = MouseOverHighlight.None,
                MoveByMouse = false
            };
            // The resolve details stay hidden until the first hover fills them in.
            PCResolveGrid.Visibility = Visibility.Hidden;
            _chart.ViewXY.LineSeriesCursors.Add(_PCcursor);
        }

        /// <summary>
        /// Creates the chart inside one BeginUpdate/EndUpdate batch and strips the library defaults
        /// (series, Y axes, legend and title) so only this view's axes exist. It then sets up two
        /// stacked Y segments before placing the chart in GraphContainer.
        /// </summary>
        private void AddChart()
        {
            _chart = new LightningChartUltimate();
            _chart.BeginUpdate();

            _chart.ViewXY.XAxes[0].ScrollMode = XAxisScrollMode.Scrolling;
            _chart.ViewXY.XAxes[0].SteppingInterval = 1d;
            _chart.Title.Visible = false;

            _chart.ViewXY.XAxes[0].MajorGrid.Visible = false;
            _chart.ViewXY.XAxes[0].MinorGrid.Visible = false;
            // Clearing the default series and Y axes leaves an empty view, so the axis methods can
            // add exactly the axes this class keeps fields for.
            _chart.ViewXY.PointLineSeries.Clear();
            _chart.ViewXY.YAxes.Clear();
            _chart.ViewXY.LegendBoxes[0].Visible = false;

            _chart.Title.Color = Color.FromRgb(40, 65, 65);
            _chart.ViewXY.XAxes[0].MajorGrid.Color = Color.FromRgb(0, 0, 0);
            _chart.ViewXY.XAxes[0].MinorGrid.Color = Color.FromRgb(0, 0, 0);

            _chart.ViewXY.XAxes[0].Title.Visible = false;

            _chart.ViewXY.XAxes[0].ScaleNibs.Color = Color.FromArgb(255, 255, 255, 255);
            // A zero alpha makes the X axis line itself invisible while its nibs and labels stay
            // drawn.
            _chart.ViewXY.XAxes[0].AxisColor = Color.FromArgb(0, 255, 255, 255);
            _chart.ChartBackground.GradientFill = GradientFill.Solid;
            _chart.ChartBackground.Color = Color.FromRgb(25, 25, 25);

            _chart.ViewXY.GraphBorderColor = Color.FromArgb(255, 255, 255, 255);
            _chart.ViewXY.GraphBackground.GradientFill = GradientFill.Diagonal;
            _chart.ViewXY.GraphBackground.Color = Color.FromRgb(0, 40, 40);
            _chart.ViewXY.GraphBackground.GradientColor = Color.FromRgb(0, 0, 0);

            _chart.ViewXY.AxisLayout.YAxisAutoPlacement = YAxisAutoPlacement.AutoPlaced;
            // StackedWithSegments places each Y axis in the segment given by its SegmentIndex, so
            // current and voltage axes get separate vertical bands.
            _chart.ViewXY.AxisLayout.YAxesLayout = YAxesLayout.StackedWithSegments;
            _chart.ViewXY.AxisLayout.Segments.Clear();
            // Segment 0 (current axes) gets height 2 and segment 1 (voltage axes) height 1, giving
            // two thirds and one third of the plot when both are in use.
            _chart.ViewXY.AxisLayout.Segments.Add(new YAxisSegment(_chart.ViewXY.AxisLayout) { Height = 2 });
            _chart.ViewXY.AxisLayout.Segments.Add(new YAxisSegment(_chart.ViewXY.AxisLayout) { Height = 1 });

            // The tick step is a tenth of the visible range, and ChangedRange keeps it that way
            // after every range change; for example, a 0..5 s window steps by 0.5 s.
            _chart.ViewXY.XAxes[0].SteppingInterval = (_chart.ViewXY.XAxes[0].Maximum - _chart.ViewXY.XAxes[0].Minimum) / 10d;
            _chart.ViewXY.XAxes[0].RangeChanged += ChangedRange;

            // A left drag zooms and a right drag pans. The wheel is left to Chart_MouseWheel.
            _chart.ViewXY.ZoomPanOptions.LeftMouseButtonAction = MouseButtonAction.Zoom;
            _chart.ViewXY.ZoomPanOptions.RightMouseButtonAction = MouseButtonAction.Pan;
            _chart.ViewXY.ZoomPanOptions.MouseWheelZooming = MouseWheelZooming.Off;

            _chart.EndUpdate();
            // The chart is put into the visual tree only after configuration is complete.
            GraphContainer.Children.Add(_chart);
        }

        /// <summary>
        /// Sizes the two stacked segments to the visible axes. With both kinds shown the ratio is
        /// 2:1; with only current axes, segment 1 gets zero height; with only voltage axes, segment
        /// 0 does. If none of the four is visible the heights stay as they were.
        /// </summary>
        private void UpdateAxisSegments()
        {
            // Returns early until all four power axes exist.
            if (_chACAxisY == null || _chAVAxisY == null || _chBCAxisY == null || _chBVAxisY == null)
                return;

            if ((_chACAxisY.Visible || _chBCAxisY.Visible) && (_chAVAxisY.Visible || _chBVAxisY.Visible))
            {
                _chart.ViewXY.AxisLayout.Segments[0].Height = 2;
                _chart.ViewXY.AxisLayout.Segments[1].Height = 1;
            }
            else if (_chACAxisY.Visible || _chBCAxisY.Visible)
            {
                _chart.ViewXY.AxisLayout.Segments[0].Height = 2;
                _chart.ViewXY.AxisLayout.Segments[1].Height = 0;
            }
            else if (_chAVAxisY.Visible || _chBVAxisY.Visible)
            {
                _chart.ViewXY.AxisLayout.Segments[0].Height = 0;
                _chart.ViewXY.AxisLayout.Segments[1].Height = 1;
            }
        }

        /// <summary>
        /// Shared connection handler for every sink. On connect it reveals the matching axis and
        /// power element; voltage and range axes appear only if their show box is checked. In every
        /// case it finishes by resizing the segments. A disconnect hides nothing, and the sender's
        /// IsConnected decides what happens.
        /// </summary>
        private void SinkConnectionStateChanged(SinkUI sender, bool connected)
        {
            if (sender.Equals(CurrentSinkA))
            {
                if (sender.IsConnected)
                {
                    // Current axes are shown on connect regardless of their show boxes.
                    _chACAxisY.Visible = true;
                    _powerElementA.Visibility = Visibility.Visible;
                }
            }
            else if (sender.Equals(VoltageSinkA))
            {
                if (sender.IsConnected)
                {
                    // IsChecked is a nullable bool, so comparing it with true treats an
                    // indeterminate box as unchecked.
                    if (VoltageAShow != null && VoltageAShow.IsChecked == true)
                        _chAVAxisY.Visible = true;
                    _powerElementA.Visibility = Visibility.Visible;
                }
            }
            else if (sender.Equals(RangeSinkA))
            {
                if (sender.IsConnected)
                {
                    if (RangeAShow != null && RangeAShow.IsChecked == true)
                        _rangeAxisY.Visible = true;
                    // The range plot is shown on connect even when the axis stays hidden because
                    // the box is unchecked.
                    _rangePlot.SetVisibility(true);
                }
            }
            else if (sender.Equals(CurrentSinkB))
            {
                if (sender.IsConnected)
                {
                    _chBCAxisY.Visible = true;
                    _powerElementB.Visibility = Visibility.Visible;
                }
            }
            else if (sender.Equals(VoltageSinkB))
            {
                if (sender.IsConnected)
                {
                    if (VoltageBShow != null && VoltageBShow.IsChecked == true)
                        _chBVAxisY.Visible = true;
                    _powerElementB.Visibility = Visibility.Visible;
                }
            }
            else if (sender.Equals(GpioSink0) || sender.Equals(GpioSink1) || sender.Equals(GpioSink2) || sender.Equals(GpioSink3))
            {
                //do nothing,
            }
            else if (sender.Equals(PcSink))
            {
                if (sender.IsConnected)
                {
                    // The code panel appears as soon as a PC source connects.
                    CodePanel.Visibility = Visibility.Visible;
                }
            }
            // Runs for every sender, so even GPIO connections bring the segment heights up to
            // date.
            UpdateAxisSegments();
        }

        /// <summary>
        /// Names and types each sink, then registers its reader and the shared connection handler.
        /// The four power sinks all use AddPowerData, which tells them apart by sender. Power sinks
        /// carry Double, range and PC carry UInt32, and GPIO carries Boolean.
        /// </summary>
        private void InitializeSinks()
        {
            CurrentSinkA.SinkName = "Channel A Current input";
            CurrentSinkA.Type = EndpointType.Double;
            CurrentSinkA.RegisterReader(AddPowerData);
            CurrentSinkA.RegisterConnectionStateChanged(SinkConnectionStateChanged);

            VoltageSinkA.SinkName = "Channel A Voltage input";
            VoltageSinkA.Type = EndpointType.Double;
            VoltageSinkA.RegisterReader(AddPowerData);
            VoltageSinkA.RegisterConnectionStateChanged(SinkConnectionStateChanged);

            RangeSinkA.SinkName = "Channel A Range input";
            RangeSinkA.Type = EndpointType.UInt32;
            RangeSinkA.RegisterReader(AddRangeData);
            RangeSinkA.RegisterConnectionStateChanged(SinkConnectionStateChanged);

            CurrentSinkB.SinkName = "Channel B Current input";
            CurrentSinkB.Type = EndpointType.Double;
            CurrentSinkB.RegisterReader(AddPowerData);
            CurrentSinkB.RegisterConnectionStateChanged(SinkConnectionStateChanged);

            VoltageSinkB.SinkName = "Channel B Voltage input";
            VoltageSinkB.Type = EndpointType.Double;
            VoltageSinkB.RegisterReader(AddPowerData);
            VoltageSinkB.RegisterConnectionStateChanged(SinkConnectionStateChanged);

            GpioSink0.SinkName = "Power GPIO 0 input";
            GpioSink0.Type = EndpointType.Boolean;
            GpioSink0.RegisterReader(AddGpio0Data);
            GpioSink0.RegisterConnectionStateChanged(SinkConnectionStateChanged);

            GpioSink1.SinkName = "Power GPIO 1 input";
            GpioSink1.Type = EndpointType.Boolean;
            GpioSink1.RegisterReader(AddGpio1Data);
            GpioSink1.RegisterConnectionStateChanged(SinkConnectionStateChanged);

            GpioSink2.SinkName = "Power GPIO 2 input";
            GpioSink2.Type = EndpointType.Boolean;
            GpioSink2.RegisterReader(AddGpio2Data);
            GpioSink2.RegisterConnectionStateChanged(SinkConnectionStateChanged);

            GpioSink3.SinkName = "Power GPIO 3 input";
            GpioSink3.Type = EndpointType.Boolean;
            GpioSink3.RegisterReader(AddGpio3Data);
            GpioSink3.RegisterConnectionStateChanged(SinkConnectionStateChanged);

            PcSink.SinkName = "Power PC input";
            PcSink.Type = EndpointType.UInt32;
            PcSink.RegisterReader(AddPCData);
            PcSink.RegisterConnectionStateChanged(SinkConnectionStateChanged);

        }

        /// <summary>
        /// Attaches the range point plot to _rangeAxisY, so AddAxisRange must run first. The plot
        /// is excluded from the plots' own scrolling.
        /// </summary>
        private void SetupRangePlot()
        {
            _rangePlot = new PointPlot(_chart, _rangeAxisY, 0, 0, 4, Color.FromRgb(255, 0, 0));
            _rangePlot.IncludeInScrolling(false);
        }

        /// <summary>
        /// Creates the hidden range axis with a fixed span and excludes it from automatic Y
        /// fitting.
        /// </summary>
        private void AddAxisRange()
        {
            _rangeAxisY = new AxisY(_chart.ViewXY)
            {
                Minimum = -0.5,
                Maximum = 3.5,
                MajorGrid = { Color = Color.FromRgb(0, 0, 0) },
                MinorGrid = { Color = Color.FromRgb(0, 0, 0) },
                AxisColor = Color.FromRgb(150, 150, 150),
                ScaleNibs = { Color = Color.FromRgb(255, 255, 255) },
                Title = { MouseHighlight = MouseOverHighlight.None, MouseInteraction = false, MoveByMouse = false, Text = "Range", Color = Color.FromRgb(255, 255, 255) },
                Visible = false,
                AllowAutoYFit = false
            };
            _rangeAxisY.MajorGrid.Visible = false;
            _rangeAxisY.MinorGrid.Visible = false;
            _chart.ViewXY.YAxes.Add(_rangeAxisY);
        }


        /// <summary>
        /// Clicking any of the four power axes makes it the Ctrl+wheel zoom target. Senders that
        /// are not an AxisY are ignored.
        /// </summary>
        private void AxisYClicked(object sender, MouseEventArgs e)
        {
            var axis = sender as AxisY;
            if (axis != null)
                SelectYAxisForZoom(axis);
        }

        /// <summary>
        /// Moves the bold title from the previous zoom axis to the new one, so only the selected
        /// axis is bold. ZoomAxisY is null only on the first call, from the constructor.
        /// </summary>
        private void SelectYAxisForZoom(AxisY axis)
        {
            if (ZoomAxisY != null)
                ZoomAxisY.Title.Font.Bold = false;
            axis.Title.Font.Bold = true;
            ZoomAxisY = axis;
        }

        /// <summary>
        /// Creates channel A's current axis in segment 0 (visible) and voltage axis in segment 1
        /// (hidden). Both start at -5..260 until autoscale replaces the range, and both can be
        /// clicked to become the wheel-zoom target.
        /// </summary>
        private void AddAxisA()
        {
            _chACAxisY = new AxisY(_chart.ViewXY)
            {
                Minimum = -5,
                Maximum = 260,
                MajorGrid = { Color = Color.FromRgb(0, 0, 0) },
                MinorGrid = { Color = Color.FromRgb(0, 0, 0) },
                AxisColor = Color.FromRgb(150, 150, 150),
                ScaleNibs = { Color = Color.FromRgb(255, 255, 255) },
                Title =
                {
                    MouseHighlight = MouseOverHighlight.None,
                    MouseInteraction = false,
                    MoveByMouse = false,
                    Text = "Ch A Current",
                    Color = Color.FromRgb(255,255,255)
                },
                AllowAutoYFit = false
            };
            _chACAxisY.MouseClick += AxisYClicked;
            _chACAxisY.SegmentIndex = 0;
            _chACAxisY.MajorGrid.Visible = false;
            _chACAxisY.MinorGrid.Visible = false;
            _chACAxisY.Visible = true;
            _chart.ViewXY.YAxes.Add(_chACAxisY);

            _chAVAxisY = new AxisY(_chart.ViewXY)
            {
                Minimum = -5,
                Maximum = 260,
                MajorGrid = { Color = Color.FromRgb(0, 0, 0) },
                MinorGrid = { Color = Color.FromRgb(0, 0, 0) },
                AxisColor = Color.FromRgb(150, 150, 150),
                ScaleNibs = { Color = Color.FromRgb(255, 255, 255) },
                Title =
                {
                    MouseHighlight = MouseOverHighlight.None,
                    MouseInteraction = false,
                    MoveByMouse = false,
                    Text = "Ch A Voltage",
                    Color = Color.FromRgb(255,255,255)
                },
                AllowAutoYFit = false
            };
            _chAVAxisY.MouseClick += AxisYClicked;
            _chAVAxisY.SegmentIndex = 1;
            _chAVAxisY.MajorGrid.Visible = false;
            _chAVAxisY.MinorGrid.Visible = false;
            _chAVAxisY.Visible = false;
            _chart.ViewXY.YAxes.Add(_chAVAxisY);
        }
        
        /// <summary>
        /// Works like AddAxisA for channel B, except both axes start hidden. They appear once a
        /// channel B sink connects or a show box is checked.
        /// </summary>
        private void AddAxisB()
        {
            _chBCAxisY = new AxisY(_chart.ViewXY)
            {
                Minimum = -5,
                Maximum = 260,
                MajorGrid = { Color = Color.FromRgb(0, 0, 0) },
                MinorGrid = { Color = Color.FromRgb(0, 0, 0) },
                AxisColor = Color.FromRgb(150, 150, 150),
                ScaleNibs = { Color = Color.FromRgb(255, 255, 255) },
                Title =
                {
                    MouseHighlight = MouseOverHighlight.None,
                    MouseInteraction = false,
                    MoveByMouse = false,
                    Text = "Ch B Current",
                    Color = Color.FromRgb(255,255,255)
                },
                AllowAutoYFit = false
            };
            _chBCAxisY.MouseClick += AxisYClicked;
            _chBCAxisY.MajorGrid.Visible = false;
            _chBCAxisY.MinorGrid.Visible = false;
            _chBCAxisY.Visible = false;
            _chart.ViewXY.YAxes.Add(_chBCAxisY);
            _chBCAxisY.SegmentIndex = 0;

            _chBVAxisY = new AxisY(_chart.ViewXY)
            {
                Minimum = -5,
                Maximum = 260,
                MajorGrid = { Color = Color.FromRgb(0, 0, 0) },
                MinorGrid = { Color = Color.FromRgb(0, 0, 0) },
                AxisColor = Color.FromRgb(150, 150, 150),
                ScaleNibs = { Color = Color.FromRgb(255, 255, 255) },
                Title =
                {
                    MouseHighlight = MouseOverHighlight.None,
                    MouseInteraction = false,
                    MoveByMouse = false,
                    Text = "Ch B Voltage",
                    Color = Color.FromRgb(255,255,255)
                },
                AllowAutoYFit = false
            };
            _chBVAxisY.MouseClick += AxisYClicked;
            _chBVAxisY.MajorGrid.Visible = false;
            _chBVAxisY.MinorGrid.Visible = false;
            _chBVAxisY.Visible = false;
            _chart.ViewXY.YAxes.Add(_chBVAxisY);
            _chBVAxisY.SegmentIndex = 1;
        }

        /// <summary>
        /// Asks the PC plot to fit itself; it relies on _pcPlot, which exists only in extension
        /// mode.
        /// </summary>
        private void PCAutoFit(object sender, EventArgs e)
        {
            _pcPlot.AutoFit(true);
        }

        /// <summary>
        /// The point's value is the program counter. It is cast to uint and passed to StudioHelper
        /// to jump to that code location.
        /// </summary>
        private void PCClick(double timestamp, double value)
        {
            StudioHelper.StudioJumpToCodeLocation((uint)value);
        }

        /// <summary>
        /// Shows resolve details for the hovered PC sample and moves the PC cursor to its
        /// timestamp. A return of 0 from StudioResolveCodeLocation is treated as success and fills
        /// in file, line and function. Any other result shows only the address and the current.
        /// </summary>
        private void PCHover(double timestamp, double value)
        {
            PCResolveGrid.Visibility = Visibility.Visible;
            _PCcursor.ValueAtXAxis = timestamp;
            _PCcursor.Visible = true;
            string file, function;
            int line, address;
            if (StudioHelper.StudioResolveCodeLocation((uint)value, out file, out function, out line, out address) == 0)
            {
                FileDetails.Content = file + ", Line " + line;
                // X8 gives eight upper-case hex digits; 4660, for example, becomes 0x00001234.
                PCAddressLabel.Content = "(@ 0x" + ((uint)value).ToString("X8") + ")";
                FunctionDetails.Content = function;
                // Channel A current at the sample's time is shown with a unit chosen by size:
                // 0.0025 A gives 2.50mA and 0.0000045 A gives 4.50μA. Anything at or below 1 µA,
                // including zero or negative values, is shown in nA.
                var v = _powerElementA.GetCurrentAtX(timestamp);
                if (v > 0.001)
                    PCCurrentLabel.Content = (v * 1000d).ToString("N2") + "mA";
                else if (v > 0.000001)
                    PCCurrentLabel.Content = (v * 1000000d).ToString("N2") + "μA";
                else
                    PCCurrentLabel.Content = (v * 1000000000d).ToString("N2") + "nA";
            }
            else
            {
                // An unresolved address still shows the hex address and the current at that time.
                FileDetails.Content = "Could not resolve";
                PCAddressLabel.Content = "(@ 0x" + ((uint)value).ToString("X8") + ")";
                FunctionDetails.Content = "";
                var v = _powerElementA.GetCurrentAtX(timestamp);
                if (v > 0.001)
                    PCCurrentLabel.Content = (v * 1000d).ToString("N2") + "mA";
                else if (v > 0.000001)
                    PCCurrentLabel.Content = (v * 1000000d).ToString("N2") + "μA";
                else
                    PCCurrentLabel.Content = (v * 1000000000d).ToString("N2") + "nA";
            }
        }

        /// <summary>
        /// Handles the wheel only over the graph area; elsewhere the event is left unhandled for
        /// other controls. Each step moves a bound by delta/600 of a chosen distance, so a typical
        /// 120 step moves it by 20% of that distance.
        /// </summary>
        private void Chart_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Point crsPos = Mouse.GetPosition(_chart);
            if (_chart.ViewXY.IsMouseOverGraphArea((int)crsPos.X, (int)crsPos.Y))
            {
                // The delta is clamped to ±200, so a fast wheel moves at most a third of the
                // distance in one event.
                int delta = e.Delta;
                if (delta > 200)
                    delta = 200;
                else if (delta < -200)
                    delta = -200;
                // Left Ctrl zooms the selected Y axis around the pointer: each end moves toward
                // the pointer value by delta/600 of its distance from it. Example: an axis of
                // 0..100 with the pointer at 50 and delta 120 becomes 10..90; a negative delta
                // widens the axis instead.
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    if (ZoomAxisY != null)
                    {
                        double yVal;
                        ZoomAxisY.CoordToValue((float)crsPos.Y, out yVal);

                        var fuzz = (yVal - ZoomAxisY.Minimum) / 600;
                        ZoomAxisY.Minimum = ZoomAxisY.Minimum + delta * fuzz;

                        fuzz = (ZoomAxisY.Maximum - yVal) / 600;
                        ZoomAxisY.Maximum = ZoomAxisY.Maximum - delta * fuzz;
                    }
                }
                else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    double xVal;
                    _chart.ViewXY.XAxes[0].CoordToValue((int)crsPos.X, out xVal);

                    var fuzz = (xVal - _chart.ViewXY.XAxes[0].Minimum) / 600;
                    _chart.ViewXY.XAxes[0].Minimum = _chart.ViewXY.XAxes[0].Minimum + delta * fuzz;

                    fuzz = (_chart.ViewXY.XAxes[0].Maximum - xVal) / 600;
                    _chart.ViewXY.XAxes[0].Maximum = _chart.ViewXY.XAxes[0].Maximum - delta * fuzz;
                }
                else if (Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (ZoomAxisY != null)
                    {
                        var fuzz = (ZoomAxisY.Maximum - ZoomAxisY.Minimum) / 600;
                        ZoomAxisY.Minimum = ZoomAxisY.Minimum + delta * fuzz;
                        ZoomAxisY.Maximum = ZoomAxisY.Maximum + delta * fuzz;
                    }
                }
                else
                {
                    var fuzz = (_chart.ViewXY.XAxes[0].Maximum - _chart.ViewXY.XAxes[0].Minimum) / 600;
                    _chart.ViewXY.XAxes[0].Minimum = _chart.ViewXY.XAxes[0].Minimum - delta * fuzz;
                    _chart.ViewXY.XAxes[0].Maximum = _chart.ViewXY.XAxes[0].Maximum - delta * fuzz;
                }
                // Marked handled so the wheel does not also reach the chart's own handling or
                // scroll an enclosing container.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Forces the GPIO axis back to -0.25..5 after any range change, so the four stacked traces
        /// stay in their bands.
        /// </summary>
        private void GPIOChangedRange(object obj, RangeChangedEventArgs eventArgs)
        {
            _gpioAxisY.SetRange(-0.25, 5);
        }

        /// <summary>
        /// Returns the five channel sinks in a new list: current, voltage and range for A, and
        /// current and voltage for B. The GPIO and PC sinks have their own getters.
        /// </summary>
        public List<SinkUI> GetPowerSinkUIs()
        {
            return new List<SinkUI>() { CurrentSinkA, VoltageSinkA, RangeSinkA, CurrentSinkB, VoltageSinkB };
        }

        /// <summary>
        /// Maps GPIO index 0..3 to its sink; any other index returns null.
        /// </summary>
        public SinkUI GetGpioSinkUI(int gpioIndex)
        {
            switch (gpioIndex)
            {
                case 0:
                    return GpioSink0;
                case 1:
                    return GpioSink1;
                case 2:
                    return GpioSink2;
                case 3:
                    return GpioSink3;
            }

            return null;
        }

        public SinkUI GetPCSinkUI()
        {
            return PcSink;
        }

        /// <summary>
        /// Reader for the range sink. Empty batches are dropped before they reach the plot.
        /// </summary>
        public void AddRangeData(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
                return;
            _rangePlot.AddPoints(sender, packet);
        }

        /// <summary>
        /// Reader for the PC sink. It forwards non-empty batches to _pcPlot.
        /// </summary>
        public void AddPCData(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
                return;
            _pcPlot.AddPoints(sender, packet);
        }

        /// <summary>
        /// TimeMachine callback that applies an X window chosen by another view. Broadcasts from
        /// this view itself are skipped. _ignoreRangeChange is held true around the writes so
        /// ChangedRange does not send the window straight back.
        /// </summary>
        private void SetWindowSize(Object sender, double min, double max)
        {
            if (!sender.Equals(this))
            {
                _ignoreRangeChange = true;
                _chart.ViewXY.XAxes[0].Minimum = min;
                _chart.ViewXY.XAxes[0].Maximum = max;
                _ignoreRangeChange = false;
            }
        }

        /// <summary>
        /// Runs on every X range change, including those made by ScrollWindow, the wheel and the
        /// zoom buttons. It keeps the tick step at a tenth of the range (0..2 s gives 0.2 s).
        /// Unless the change came from SetWindowSize, it broadcasts the new window to other views.
        /// </summary>
        private void ChangedRange(object obj, RangeChangedEventArgs eventArgs)
        {
            _chart.ViewXY.XAxes[0].SteppingInterval = (eventArgs.NewMax - eventArgs.NewMin) / 10d;
            if (!_ignoreRangeChange)
                TimeMachine.SetWindows(this, eventArgs.NewMin, eventArgs.NewMax);
        }

        /// <summary>
        /// Keeps only packets whose data is a bool and converts them to 0 or 1 for GPIO 0, which
        /// sits at the bottom of the GPIO axis with no offset. All other packets are dropped.
        /// </summary>
        public void AddGpio0Data(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
                return;
            var packetList = new List<Packet>();
            foreach (var p in packet)
            {
                if (p.Data is bool)
                {
                    // A packet whose conversion throws is dropped, and the rest of the batch
                    // carries on.
                    try
                    {
                        packetList.Add(new Packet(p.TimeStamp, Convert.ToDouble(p.Data)));
                    }
                    catch (InvalidCastException)
                    {
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            // The list can be empty if no packet held a bool; it is passed on anyway.
            _gpioPlots[0].AddPoints(sender, packetList);
        }

        /// <summary>
        /// Same as AddGpio0Data but adds 1.25, so GPIO 1 toggles between 1.25 and 2.25.
        /// </summary>
        public void AddGpio1Data(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
                return;
            var packetList = new List<Packet>();
            foreach (var p in packet)
            {
                if (p.Data is bool)
                {
                    try
                    {
                        packetList.Add(new Packet(p.TimeStamp, Convert.ToDouble(p.Data) + 1.25));
                    }
                    catch (InvalidCastException)
                    {
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            _gpioPlots[1].AddPoints(sender, packetList);
        }
        /// <summary>
        /// Offset 2.5, so GPIO 2 toggles between 2.5 and 3.5.
        /// </summary>
        public void AddGpio2Data(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
                return;
            var packetList = new List<Packet>();
            foreach (var p in packet)
            {
                if (p.Data is bool)
                {
                    try
                    {
                        packetList.Add(new Packet(p.TimeStamp, Convert.ToDouble(p.Data) + 2.5));
                    }
                    catch (InvalidCastException)
                    {
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            _gpioPlots[2].AddPoints(sender, packetList);
        }
        /// <summary>
        /// Offset 3.75, so GPIO 3 toggles between 3.75 and 4.75, just under the axis top of 5.
        /// </summary>
        public void AddGpio3Data(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
                return;
            var packetList = new List<Packet>();
            foreach (var p in packet)
            {
                if (p.Data is bool)
                {
                    try
                    {
                        packetList.Add(new Packet(p.TimeStamp, Convert.ToDouble(p.Data) + 3.75));
                    }
                    catch (InvalidCastException)
                    {
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            _gpioPlots[3].AddPoints(sender, packetList);
        }

        /// <summary>
        /// Shared reader for the four power sinks. It routes each non-empty batch by sender to
        /// channel A or B, as current or voltage data. A sender that matches none of them is
        /// treated as channel A voltage.
        /// </summary>
        public void AddPowerData(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
                return;
            if (sender.Equals(CurrentSinkA))
            {
                _powerElementA.AddCurrentData(sender, packet);
            }
            else if (sender.Equals(VoltageSinkA))
            {
                _powerElementA.AddVoltageData(sender, packet);
            }
            else if (sender.Equals(CurrentSinkB))
            {
                _powerElementB.AddCurrentData(sender, packet);
            }
            else if (sender.Equals(VoltageSinkB))
            {
                _powerElementB.AddVoltageData(sender, packet);
            }
            else
            {
                _powerElementA.AddVoltageData(sender, packet);
            }
        }

        /// <summary>
        /// Handles both check and uncheck. Only a box that is definitely checked turns scrolling
        /// on; unchecked, indeterminate or a sender that is not a CheckBox turns it off.
        /// </summary>
        private void scrollBox_Checked(object sender, RoutedEventArgs e)
        {
            var scrollBox = sender as CheckBox;
            if (scrollBox != null)
            {
                if (scrollBox.IsChecked != null && (bool)scrollBox.IsChecked)
                {
                    _isScrolling = true;
                    return;
                }
            }
            _isScrolling = false;
        }

        /// <summary>
        /// Stops autoscaling. The tick counter keeps its value, so rescaling resumes within six
        /// ticks after the box is checked again.
        /// </summary>
        private void Scale_UnChecked(object sender, RoutedEventArgs e)
        {
            _isAutoScale = false;
        }

        private void Scale_Checked(object sender, RoutedEventArgs e)
        {
            _isAutoScale = true;
        }

        /// <summary>
        /// Releases everything through CleanUp, then removes this control from its parent, which
        /// must be a StackPanel for the cast to succeed.
        /// </summary>
        private void Window_OnClose(object sender, EventArgs e)
        {
            CleanUp();
            ((StackPanel)Parent).Children.Remove(this);
        }

        /// <summary>
        /// Undoes construction: unregisters the theme and TimeMachine callbacks, disconnects every
        /// sink, removes and closes both power elements, stops the timer and disposes the plots and
        /// the chart.
        /// </summary>
        public void CleanUp()
        {
            _app.UnregisterThemeListener(SetTheme);
            TimeMachine.RemoveCursorSetter(SetCursorPositions);
            TimeMachine.RemoveWindowSetter(SetWindowSize);
            // Disconnecting every sink, GPIO and PC included, stops new batches from reaching
            // readers whose plots are about to be disposed.
            CurrentSinkA.DisconnectSource();
            VoltageSinkA.DisconnectSource();
            RangeSinkA.DisconnectSource();
            CurrentSinkB.DisconnectSource();
            VoltageSinkB.DisconnectSource();
            GpioSink0.DisconnectSource();
            GpioSink1.DisconnectSource();
            GpioSink2.DisconnectSource();
            GpioSink3.DisconnectSource();
            PcSink.DisconnectSource();

            if (_powerElementA != null)
            {
                ChannelControlPanel.Children.Remove(_powerElementA);
                _powerElementA.Close();
            }
            if (_powerElementB != null)
            {
                ChannelControlPanel.Children.Remove(_powerElementB);
                _powerElementB.Close();
            }

            // The timer is stopped before anything is disposed, so no RedrawTick can run against
            // disposed plots or the chart.
            if (_redrawTimer != null)
                _redrawTimer.Stop();
            foreach (var gPP in _gpioPlots)
            {
                if (gPP != null)
                {
                    gPP.Dispose();
                }
            }
            if (_rangePlot != null)
                _rangePlot.Dispose();
            if (_pcPlot != null)
                _pcPlot.Dispose();
            // The chart goes last because the plots and cursors were attached to it.
            _chart.Dispose();
        }

        /// <summary>
        /// State for resizing the graph by dragging the host border: whether the pointer is over
        /// the border, whether a drag is running, and the last pointer Y relative to PowerGrid.
        /// </summary>
        private bool _mouseOver = false;
        private bool _dragging = false;
        private double _mouseY;

        /// <summary>
        /// Starts a resize drag only while the pointer is over the border. Capturing the mouse
        /// keeps move and button-up events arriving when the pointer leaves the thin border. The
        /// sender must be a Rectangle for the cast.
        /// </summary>
        private void HostBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mouseOver)
            {
                _dragging = true;
                Mouse.Capture((System.Windows.Shapes.Rectangle)sender);
                _mouseY = Mouse.GetPosition(PowerGrid).Y;
            }
        }

        /// <summary>
        /// Overrides the cursor for the whole application with the vertical resize arrow while over
        /// the border; leaving clears the override.
        /// </summary>
        private void HostBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.SizeNS;
            _mouseOver = true;
        }

        private void HostBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
            _mouseOver = false;
        }

        /// <summary>
        /// Grows or shrinks PowerGrid by how far the pointer has moved vertically since the last
        /// applied step. A step that would make the height zero or less is skipped and _mouseY is
        /// left unchanged, so the drag keeps measuring from the last valid point. Example: height
        /// 300 with the pointer moving from 100 to 130 gives height 330.
        /// </summary>
        private void HostBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                double y = Mouse.GetPosition(PowerGrid).Y - _mouseY;
                if (PowerGrid.Height + y > 0)
                {
                    _mouseY = Mouse.GetPosition(PowerGrid).Y;
                    PowerGrid.Height += y;
                }
            }
        }

        /// <summary>
        /// Ends the drag and releases the mouse capture taken on button-down.
        /// </summary>
        private void HostBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                _dragging = false;
                Mouse.Capture(null);
            }
        }

        /// <summary>
        /// Picks a new zoom axis after the current one was hidden. It prefers A current, then B
        /// current, A voltage and B voltage. If none is visible, the old selection stays.
        /// </summary>
        private void SelectAnyOtherAxisForZooming()
        {
            if (_chACAxisY.Visible)
            {
                SelectYAxisForZoom(_chACAxisY);
            }
            else if (_chBCAxisY.Visible)
            {
                SelectYAxisForZoom(_chBCAxisY);
            }
            else if (_chAVAxisY.Visible)
            {
                SelectYAxisForZoom(_chAVAxisY);
            }
            else if (_chBVAxisY.Visible)
            {
                SelectYAxisForZoom(_chBVAxisY);
            }
        }

        /// <summary>
        /// Handles every show checkbox. A power axis and its plot are shown only if the sink is
        /// connected or data is already stored; the range and PC plots only if their sink is
        /// connected. Afterwards it keeps at least one axis visible, resizes the segments and moves
        /// the zoom target off a hidden axis.
        /// </summary>
        private void ShowBox_Checked(object sender, RoutedEventArgs e)
        {
            if (sender.Equals(CurrentAShow))
            {
                // Returns early while the power elements do not yet exist.
                if (_powerElementA == null) return;
                if (CurrentSinkA.IsConnected || _powerElementA.HasCurrentData())
                {
                    _chACAxisY.Visible = true;
                    _powerElementA.ShowCurrentPlot(true);
                }
            }
            else if (sender.Equals(VoltageAShow))
            {
                if (_powerElementA == null) return;
                if (VoltageSinkA.IsConnected || _powerElementA.HasVoltageData())
                {
                    _chAVAxisY.Visible = true;
                    _powerElementA.ShowVoltagePlot(true);
                }
            }
            else if (sender.Equals(RangeAShow))
            {
                // Only the range plot is shown here; the range axis itself is shown by
                // SinkConnectionStateChanged.
                if (RangeSinkA.IsConnected)
                {
                    _rangePlot.SetVisibility(true);
                }
            }
            else if (sender.Equals(CurrentBShow))
            {
                if (_powerElementB == null) return;
                if (CurrentSinkB.IsConnected || _powerElementB.HasCurrentData())
                {
                    _chBCAxisY.Visible = true;
                    _powerElementB.ShowCurrentPlot(true);
                }
            }
            else if (sender.Equals(VoltageBShow))
            {
                if (_powerElementB == null) return;
                if (VoltageSinkB.IsConnected || _powerElementB.HasVoltageData())
                {
                    _chBVAxisY.Visible = true;
                    _powerElementB.ShowVoltagePlot(true);
                }
            }
            else if (sender.Equals(PCShow))
            {
                if (PcSink.IsConnected)
                {
                    _pcPlot.SetVisibility(true);
                }
            }
            // Guards the steps below against running before the axes exist.
            if (_chAVAxisY == null)
                return;
            // At least one power axis must stay visible: if the other three are hidden, A current
            // is shown even without data.
            if (!_chAVAxisY.Visible && !_chBCAxisY.Visible && !_chBVAxisY.Visible)
                _chACAxisY.Visible = true;
            UpdateAxisSegments();
            // Keeps Ctrl+wheel aimed at a visible axis.
            if (!ZoomAxisY.Visible)
            {
                SelectAnyOtherAxisForZooming();
            }
        }

        /// <summary>
        /// Mirrors ShowBox_Checked: hides the axis and plot for the box, though the range plot is
        /// hidden only while its sink is connected. It then applies the same rules for keeping an
        /// axis visible, resizing segments and moving the zoom target. Unchecking A current while
        /// the other three are hidden therefore brings its axis straight back, with the plot still
        /// hidden.
        /// </summary>
        private void ShowBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender.Equals(CurrentAShow))
            {
                if (_powerElementA == null)
                    return;
                _chACAxisY.Visible = false;
                _powerElementA.ShowCurrentPlot(false);
            }
            else if (sender.Equals(VoltageAShow))
            {
                if (_powerElementA == null)
                    return;
                _chAVAxisY.Visible = false;
                _powerElementA.ShowVoltagePlot(false);
            }
            else if (sender.Equals(RangeAShow))
            {
                if (RangeSinkA.IsConnected)
                {
                    _rangePlot.SetVisibility(false);
                }
            }
            else if (sender.Equals(CurrentBShow))
            {
                if (_powerElementB == null)
                    return;
                _chBCAxisY.Visible = false;
                _powerElementB.ShowCurrentPlot(false);
            }
            else if (sender.Equals(VoltageBShow))
            {
                if (_powerElementB == null)
                    return;
                _chBVAxisY.Visible = false;
                _powerElementB.ShowVoltagePlot(false);
            }
            else if (sender.Equals(PCShow))
            {
                // _pcPlot is null outside extension mode, hence the check.
                if (_pcPlot != null)
                {
                    _pcPlot.SetVisibility(false);
                }
            }
            if (_chAVAxisY == null)
                return;
            if (!_chAVAxisY.Visible && !_chBCAxisY.Visible && !_chBVAxisY.Visible)
                _chACAxisY.Visible = true;
            UpdateAxisSegments();
            if (!ZoomAxisY.Visible)
            {
                SelectAnyOtherAxisForZooming();
            }
        }

        /// <summary>
        /// Combo index 0 shows decimated only, 1 averaged only and 2 both; any other index changes
        /// nothing. AutoScaleWindow reads the same index when fitting channel A current.
        /// </summary>
        private void DisplayModeA_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null)
                return;
            if (_powerElementA == null)
                return;
            switch (comboBox.SelectedIndex)
            {
                case 0:
                    _powerElementA.ShowDecimated(true);
                    _powerElementA.ShowAveraged(false);
                    break;
                case 1:
                    _powerElementA.ShowDecimated(false);
                    _powerElementA.ShowAveraged(true);
                    break;
                case 2:
                    _powerElementA.ShowDecimated(true);
                    _powerElementA.ShowAveraged(true);
                    break;
            }
        }

        /// <summary>
        /// The same index-to-mode mapping for channel B, which DisplayModeB also feeds into
        /// AutoScaleWindow.
        /// </summary>
        private void DisplayModeB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null)
                return;
            if (_powerElementB == null)
                return;
            switch (comboBox.SelectedIndex)
            {
                case 0:
                    _powerElementB.ShowDecimated(true);
                    _powerElementB.ShowAveraged(false);
                    break;
                case 1:
                    _powerElementB.ShowDecimated(false);
                    _powerElementB.ShowAveraged(true);
                    break;
                case 2:
                    _powerElementB.ShowDecimated(true);
                    _powerElementB.ShowAveraged(true);
                    break;
            }
        }

        /// <summary>
        /// Creates the two hidden cursors at X 0 and 1 and hooks their move events. It then builds
        /// the Cursors group box, with one MeasurementDisplay per readout laid out in a horizontal
        /// panel. Cursor Delta, 1/Delta, #1 ChA Current and Voltage, ChA Avg Current and ChA
        /// battery life start visible; the rest start collapsed and are switched by
        /// CursorBox_Changed.
        /// </summary>
        private void SetupCursors()
        {
            // Both cursors use the same base color; CreateAndAddCursors brightens it for the line.
            _cx1 = CreateAndAddCursors(_chart.ViewXY, _chart.ViewXY.XAxes[0], Color.FromRgb(155, 155, 50));
            _cx1.ValueAtXAxis = 0;
            
            _cx2 = CreateAndAddCursors(_chart.ViewXY, _chart.ViewXY.XAxes[0], Color.FromRgb(155, 155, 50));
            _cx2.ValueAtXAxis = 1;

            // The handlers are hooked after the initial positions are set, so those first
            // assignments do not try to compute readouts that do not exist yet.
            _cx1.PositionChanged += Cx1OnPositionChanged;
            _cx2.PositionChanged += Cx2OnPositionChanged;
            
            CursorsBox = new GroupBox();
            CursorsBox.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            CursorsBox.Header = "Cursors";
            CursorsBox.Visibility = Visibility.Collapsed;
            CursorsBox.Margin = new Thickness(3);
            var panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            Cursor1Position = new MeasurementDisplay("#1 Position", "s", MeasurementDisplay.MeasurementMode.Time);
            Cursor1Position.Visibility = Visibility.Collapsed;
            panel.Children.Add(Cursor1Position);
            Cursor2Position = new MeasurementDisplay("#2 Position", "s", MeasurementDisplay.MeasurementMode.Time);
            Cursor2Position.Visibility = Visibility.Collapsed;
            panel.Children.Add(Cursor2Position);
            
            CursorDelta = new MeasurementDisplay("Cursor Delta", "s", MeasurementDisplay.MeasurementMode.Time);
            panel.Children.Add(CursorDelta);
            CursorInvDelta = new MeasurementDisplay("Cursor 1/Delta", "Hz");
            panel.Children.Add(CursorInvDelta);

            Cursor1AC = new MeasurementDisplay("#1 ChA Current", "A");
            panel.Children.Add(Cursor1AC);
            Cursor1AV = new MeasurementDisplay("#1 ChA Voltage", "V");
            panel.Children.Add(Cursor1AV);
            Cursor1BC = new MeasurementDisplay("#1 ChB Current", "A");
            Cursor1BC.Visibility = Visibility.Collapsed;
            panel.Children.Add(Cursor1BC);
            Cursor1BV = new MeasurementDisplay("#1 ChB Voltage", "V");
            Cursor1BV.Visibility = Visibility.Collapsed;
            panel.Children.Add(Cursor1BV);

            Cursor2AC = new MeasurementDisplay("#2 ChA Current", "A");
            Cursor2AC.Visibility = Visibility.Collapsed;
            panel.Children.Add(Cursor2AC);
            Cursor2AV = new MeasurementDisplay("#2 ChA Voltage", "V");
            Cursor2AV.Visibility = Visibility.Collapsed;
            panel.Children.Add(Cursor2AV);
            Cursor2BC = new MeasurementDisplay("#2 ChB Current", "A");
            Cursor2BC.Visibility = Visibility.Collapsed;
            panel.Children.Add(Cursor2BC);
            Cursor2BV = new MeasurementDisplay("#2 ChB Voltage", "V");
            Cursor2BV.Visibility = Visibility.Collapsed;
            panel.Children.Add(Cursor2BV);

            CursorACMin = new MeasurementDisplay("ChA Min Current", "A");
            CursorACMin.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorACMin);
            CursorACMax = new MeasurementDisplay("ChA Max Current", "A");
            CursorACMax.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorACMax);
            CursorAVMin = new MeasurementDisplay("ChA Min Voltage", "V");
            CursorAVMin.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorAVMin);
            CursorAVMax = new MeasurementDisplay("ChA Max Voltage", "V");
            CursorAVMax.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorAVMax);
            CursorACavg = new MeasurementDisplay("ChA Avg Current", "A");
            panel.Children.Add(CursorACavg);
            CursorAVavg = new MeasurementDisplay("ChA Avg Voltage", "V");
            CursorAVavg.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorAVavg);
            CursorAPavg = new MeasurementDisplay("ChA Avg Power", "W");
            CursorAPavg.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorAPavg);
            CursorACtot = new MeasurementDisplay("ChA Total Charge", "Ah");
            CursorACtot.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorACtot);
            CursorAEnergy = new MeasurementDisplay("ChA Total Energy", "J");
            CursorAEnergy.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorAEnergy);
            CursorALifetime = new MeasurementDisplay("ChA Estimated Battery Life", "s", MeasurementDisplay.MeasurementMode.Time);
            panel.Children.Add(CursorALifetime);
            
            CursorBCMin = new MeasurementDisplay("ChB Min Current", "A");
            CursorBCMin.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorBCMin);
            CursorBCMax = new MeasurementDisplay("ChB Max Current", "A");
            CursorBCMax.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorBCMax);
            CursorBVMin = new MeasurementDisplay("ChB Min Voltage", "V");
            CursorBVMin.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorBVMin);
            CursorBVMax = new MeasurementDisplay("ChB Max Voltage", "V");
            CursorBVMax.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorBVMax);
            CursorBCavg = new MeasurementDisplay("ChB Avg Current", "A");
            CursorBCavg.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorBCavg);
            CursorBVavg = new MeasurementDisplay("ChB Avg Voltage", "V");
            CursorBVavg.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorBVavg);
            CursorBPavg = new MeasurementDisplay("ChB Avg Power", "W");
            CursorBPavg.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorBPavg);
            CursorBCtot = new MeasurementDisplay("ChB Total Charge", "Ah");
            CursorBCtot.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorBCtot);
            CursorBEnergy = new MeasurementDisplay("ChB Total Energy", "J");
            CursorBEnergy.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorBEnergy);
            CursorBLifetime = new MeasurementDisplay("ChB Estimated Battery Life", "s", MeasurementDisplay.MeasurementMode.Time);
            CursorBLifetime.Visibility = Visibility.Collapsed;
            panel.Children.Add(CursorBLifetime);
            CursorsBox.Content = panel;
            // The group box goes into the same panel as the channel controls, after both power
            // elements.
            ChannelControlPanel.Children.Add(CursorsBox);

            // Lets other views move these cursors through SetCursorPositions; CleanUp removes it.
            TimeMachine.AddCursorSetter(SetCursorPositions);
        }

        /// <summary>
        /// TimeMachine callback that applies cursor positions from another view and ignores this
        /// view's own broadcasts. _ignoreCursorChange keeps the position handlers from
        /// re-broadcasting, while still letting them refresh the readouts.
        /// </summary>
        private void SetCursorPositions(Object sender, double c1, double c2)
        {
            if (!sender.Equals(this))
            {
                _ignoreCursorChange = true;
                _cx1.ValueAtXAxis = c1;
                _cx2.ValueAtXAxis = c2;
                _ignoreCursorChange = false;
            }
        }

        /// <summary>
        /// Shows both cursors, centres them in the current window, then reveals the readouts.
        /// </summary>
        private void CursorsEnabledBox_Checked(object sender, RoutedEventArgs e)
        {
            _cx1.Visible = true;
            _cx2.Visible = true;
            CenterCursorsButton_Click(sender, e);
            CursorsBox.Visibility = Visibility.Visible;
        }

        private void CursorsEnabledBox_Unchecked(object sender, RoutedEventArgs e)
        {
            _cx1.Visible = false;
            _cx2.Visible = false;
            CursorsBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Places the cursors a tenth of the window on either side of its centre: a window of 0..10
        /// gives 4 and 6. Each move fires its PositionChanged handler, which refreshes the
        /// readouts.
        /// </summary>
        private void CenterCursorsButton_Click(object sender, RoutedEventArgs e)
        {
            double min = _chart.ViewXY.XAxes[0].Minimum;
            double max = _chart.ViewXY.XAxes[0].Maximum;
            double c = (max + min) / 2d;
            double diff = (max - min) / 10d;
            _cx1.ValueAtXAxis = c - diff;
            _cx2.ValueAtXAxis = c + diff;
        }

        /// <summary>
        /// Refreshes the readouts on every move. It also shares both positions with other views
        /// unless the move came from SetCursorPositions.
        /// </summary>
        private void Cx1OnPositionChanged(object obj, PositionChangedEventArgs eventArgs)
        {
            UpdateCursorValues();
            if (!_ignoreCursorChange)
            {
                TimeMachine.SetCursors(this, _cx1.ValueAtXAxis, _cx2.ValueAtXAxis);
            }
        }

        /// <summary>
        /// Same as Cx1OnPositionChanged; both handlers always broadcast the full pair of positions.
        /// </summary>
        private void Cx2OnPositionChanged(object obj, PositionChangedEventArgs eventArgs)
        {
            UpdateCursorValues();
            if (!_ignoreCursorChange)
            {
                TimeMachine.SetCursors(this, _cx1.ValueAtXAxis, _cx2.ValueAtXAxis);
            }
        }

        /// <summary>
        /// Recomputes every readout from the two cursor positions, visible or not. Values at each
        /// cursor come from both power elements. Min, max and averages cover the sorted span, while
        /// charge and energy use that span cut off at the newest sample of either channel.
        /// </summary>
        private void UpdateCursorValues()
        {
            double c1 = _cx1.ValueAtXAxis;
            double c2 = _cx2.ValueAtXAxis;
            
            double start;
            double end;
            // Orders the positions so start ≤ end, whichever cursor is further right.
            if (c2 > c1)
            {
                start = c1;
                end = c2;
            }
            else
            {
                start = c2;
                end = c1;
            }

            double xDelta = end - start;
            
            double temp;
            double max = 0d;
            var aT = _powerElementA.GetLatestTimestamp();
            var bT = _powerElementB.GetLatestTimestamp();

            // Here max holds the newest timestamp of either channel; the same variable is reused
            // further down for the maximum current.
            max = aT > bT ? aT : bT;

            // Clamping to the newest sample keeps time with no data out of charge and energy.
            // Example: cursors at 8 and 12 s with data up to 10 s give xDelta 4 but xDeltaActual
            // 2; with both cursors past 10 s the actual span is 0.
            end = end > max ? max : end;
            start = start > max ? max : start;

            double xDeltaActual = end - start;
            
            Cursor1Position.SetValue(c1);
            Cursor2Position.SetValue(c2);
            CursorDelta.SetValue(xDelta);
            // The frequency of the cursor spacing: 0.5 s gives 2 Hz.
            CursorInvDelta.SetValue(1 / xDelta);
            Cursor1AC.SetValue(_powerElementA.GetCurrentAtX(c1));
            Cursor1AV.SetValue(_powerElementA.GetVoltageAtX(c1));
            Cursor1BC.SetValue(_powerElementB.GetCurrentAtX(c1));
            Cursor1BV.SetValue(_powerElementB.GetVoltageAtX(c1));
            Cursor2AC.SetValue(_powerElementA.GetCurrentAtX(c2));
            Cursor2AV.SetValue(_powerElementA.GetVoltageAtX(c2));
            Cursor2BC.SetValue(_powerElementB.GetCurrentAtX(c2));
            Cursor2BV.SetValue(_powerElementB.GetVoltageAtX(c2));
            
            double min;
            // Overwrites max with channel A's maximum current over the span. The last argument is
            // false here, whatever the display mode.
            _powerElementA.GetMinMaxCurrent(start, end, out min, out max, false);
            double vMin;
            double vMax;
            _powerElementA.GetMinMaxVoltage(start, end, out vMin, out vMax);
            CursorACMin.SetValue(min);
            CursorACMax.SetValue(max);
            CursorAVMin.SetValue(vMin);
            CursorAVMax.SetValue(vMax);

            temp = _powerElementA.GetAverageCurrent(start, end);
            double volt = _powerElementA.GetAverageVoltage(start, end);
            // An average of exactly zero is replaced by 3.3 V. That substitute is what the
            // voltage, power and energy readouts then show.
            if (Double.Equals(volt, 0d))
                volt = 3.3;
            CursorACavg.SetValue(temp);
            CursorAVavg.SetValue(volt);
            CursorAPavg.SetValue(temp * volt);
            // Charge in ampere-hours is average amperes times seconds divided by 3600. Example:
            // 0.01 A over 7200 s gives 0.02 Ah.
            CursorACtot.SetValue(temp * xDeltaActual / 3600d);
            // Energy in joules is average current times voltage times seconds: 0.01 A at 3.3 V
            // over 10 s gives 0.33 J.
            CursorAEnergy.SetValue(temp * volt * xDeltaActual);
            // Battery life in seconds, reading ACharge as mAh: 2000 / 0.01 A * 3600 / 1000 =
            // 720000 s.
            CursorALifetime.SetValue(ACharge / temp * 3600d / 1000d);

            // Channel B repeats the same calculations with its own data and BCharge.
            _powerElementB.GetMinMaxCurrent(start, end, out min, out max, false);
            _powerElementB.GetMinMaxVoltage(start, end, out vMin, out vMax);
            CursorBCMin.SetValue(min);
            CursorBCMax.SetValue(max);
            CursorBVMin.SetValue(vMin);
            CursorBVMax.SetValue(vMax);

            temp = _powerElementB.GetAverageCurrent(start, end);
            volt = _powerElementB.GetAverageVoltage(start, end);
            if (Double.Equals(volt, 0d))
                volt = 3.3;
            CursorBCavg.SetValue(temp);
            CursorBVavg.SetValue(volt);
            CursorBPavg.SetValue(temp * volt);
            CursorBCtot.SetValue(temp * xDeltaActual / 3600d);
            CursorBEnergy.SetValue(temp * volt * xDeltaActual);
            CursorBLifetime.SetValue(BCharge / temp * 3600d / 1000d);
        }

        /// <summary>
        /// Creates a hidden 3-pixel vertical cursor and adds it to the view. Its color is the given
        /// color brightened by 60 per channel and capped at 255, so 155,155,50 becomes 215,215,110.
        /// </summary>
        private LineSeriesCursor CreateAndAddCursors(ViewXY chartView, AxisX axisX, System.Windows.Media.Color color)
        {
            // Ints are used so the sum can exceed 255 before clamping, rather than wrapping around
            // as a byte would.
            int r = color.R + 60;
            int g = color.G + 60;
            int b = color.B + 60;

            if (r > 255)
                r = 255;
            if (g > 255)
                g = 255;
            if (b > 255)
                b = 255;
            var highlightColor = System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b);
            var cr = new LineSeriesCursor(chartView, axisX)
            {
                LineStyle = {Color = highlightColor, Width = 3},
                Visible = false,
                Style = CursorStyle.Vertical
            };
            chartView.LineSeriesCursors.Add(cr);
            return cr;
        }

        /// <summary>
        /// One handler for every readout checkbox: the checkbox that raised the event makes its
        /// readout visible when checked and collapsed otherwise. The null checks cover events
        /// raised before SetupCursors has created the readouts.
        /// </summary>
        private void CursorBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender.Equals(Cursor1PositionBox))
            {
                if (Cursor1Position == null)
                    return;
                Cursor1Position.Visibility = Cursor1PositionBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(Cursor2PositionBox))
            {
                if (Cursor2Position == null)
                    return;
                Cursor2Position.Visibility = Cursor2PositionBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorDeltaBox))
            {
                if (CursorDelta == null)
                    return;
                CursorDelta.Visibility = CursorDeltaBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorInvDeltaBox))
            {
                if (CursorInvDelta == null)
                    return;
                CursorInvDelta.Visibility = CursorInvDeltaBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(Cursor1ACurrentBox))
            {
                if (Cursor1AC == null)
                    return;
                Cursor1AC.Visibility = Cursor1ACurrentBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(Cursor2ACurrentBox))
            {
                if (Cursor2AC == null)
                    return;
                Cursor2AC.Visibility = Cursor2ACurrentBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(Cursor1AVoltageBox))
            {
                if (Cursor1AV == null)
                    return;
                Cursor1AV.Visibility = Cursor1AVoltageBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(Cursor2AVoltageBox))
            {
                if (Cursor2AV == null)
                    return;
                Cursor2AV.Visibility = Cursor2AVoltageBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorACMinBox))
            {
                if (CursorACMin == null)
                    return;
                CursorACMin.Visibility = CursorACMinBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorACMaxBox))
            {
                if (CursorACMax == null)
                    return;
                CursorACMax.Visibility = CursorACMaxBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorAVMinBox))
            {
                if (CursorAVMin == null)
                    return;
                CursorAVMin.Visibility = CursorAVMinBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorAVMaxBox))
            {
                if (CursorAVMax == null)
                    return;
                CursorAVMax.Visibility = CursorAVMaxBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorAAvgCurrentBox))
            {
                if (CursorACavg == null)
                    return;
                CursorACavg.Visibility = CursorAAvgCurrentBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorAAvgVoltageBox))
            {
                if (CursorAVavg == null)
                    return;
                CursorAVavg.Visibility = CursorAAvgVoltageBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorAAvgPowerBox))
            {
                if (CursorAPavg == null)
                    return;
                CursorAPavg.Visibility = CursorAAvgPowerBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorATotCurrentBox))
            {
                if (CursorACtot == null)
                    return;
                CursorACtot.Visibility = CursorATotCurrentBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorAEnergyBox))
            {
                if (CursorAEnergy == null)
                    return;
                CursorAEnergy.Visibility = CursorAEnergyBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorALifetimeBox))
            {
                if (CursorALifetime == null)
                    return;
                CursorALifetime.Visibility = CursorALifetimeBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }




            else if (sender.Equals(Cursor1BCurrentBox))
            {
                if (Cursor1BC == null)
                    return;
                Cursor1BC.Visibility = Cursor1BCurrentBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(Cursor2BCurrentBox))
            {
                if (Cursor2BC == null)
                    return;
                Cursor2BC.Visibility = Cursor2BCurrentBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(Cursor1BVoltageBox))
            {
                if (Cursor1BV == null)
                    return;
                Cursor1BV.Visibility = Cursor1BVoltageBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(Cursor2BVoltageBox))
            {
                if (Cursor2BV == null)
                    return;
                Cursor2BV.Visibility = Cursor2BVoltageBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorBCMinBox))
            {
                if (CursorBCMin == null)
                    return;
                CursorBCMin.Visibility = CursorBCMinBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorBCMaxBox))
            {
                if (CursorBCMax == null)
                    return;
                CursorBCMax.Visibility = CursorBCMaxBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorBVMinBox))
            {
                if (CursorBVMin == null)
                    return;
                CursorBVMin.Visibility = CursorBVMinBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorBVMaxBox))
            {
                if (CursorBVMax == null)
                    return;
                CursorBVMax.Visibility = CursorBVMaxBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorBAvgCurrentBox))
            {
                if (CursorBCavg == null)
                    return;
                CursorBCavg.Visibility = CursorBAvgCurrentBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorBAvgVoltageBox))
            {
                if (CursorBVavg == null)
                    return;
                CursorBVavg.Visibility = CursorBAvgVoltageBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorBAvgPowerBox))
            {
                if (CursorBPavg == null)
                    return;
                CursorBPavg.Visibility = CursorBAvgPowerBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorBTotCurrentBox))
            {
                if (CursorBCtot == null)
                    return;
                CursorBCtot.Visibility = CursorBTotCurrentBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorBEnergyBox))
            {
                if (CursorBEnergy == null)
                    return;
                CursorBEnergy.Visibility = CursorBEnergyBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (sender.Equals(CursorBLifetimeBox))
            {
                if (CursorBLifetime == null)
                    return;
                CursorBLifetime.Visibility = CursorBLifetimeBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Like scrollBox_Checked, it handles both states. It affects only channel A current
        /// autoscaling, starting from the next autoscale pass.
        /// </summary>
        private void ZeroCheck_Checked(object sender, RoutedEventArgs e)
        {
            var comp = sender as CheckBox;
            if (comp != null)
            {
                if (comp.IsChecked != null && (bool) comp.IsChecked)
                {
                    _showZero = true;
                    return;
                }
            }
            _showZero = false;
        }
        /// <summary>
        /// A red border marks text that has been typed but not applied. Enter turns it green once
        /// the value parses.
        /// </summary>
        private void CursorALifeTimeChargeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            CursorALifeTimeChargeBox.BorderBrush = new SolidColorBrush(Color.FromRgb(177, 0, 0));
        }

        private void CursorBLifeTimeChargeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            CursorBLifeTimeChargeBox.BorderBrush = new SolidColorBrush(Color.FromRgb(177, 0, 0));
        }

        /// <summary>
        /// On Enter, parses the box as the channel A capacity, marks it green and recomputes the
        /// readouts. If parsing throws, the old ACharge stays and the border stays red.
        /// </summary>
        private void CursorALifeTimeChargeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            try
            {
                ACharge = Convert.ToDouble(CursorALifeTimeChargeBox.Text);
                CursorALifeTimeChargeBox.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 177, 0));
                UpdateCursorValues();
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Same as the channel A handler, for BCharge.
        /// </summary>
        private void CursorBLifeTimeChargeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            try
            {
                BCharge = Convert.ToDouble(CursorBLifeTimeChargeBox.Text);
                CursorBLifeTimeChargeBox.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 177, 0));
                UpdateCursorValues();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Opens the zooming and panning help through the host. Extension mode uses a topic key and
        /// standalone mode a separate identifier.
        /// </summary>
        private void HelpZoomingButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_app.IsAS7Extension)
            {
                _app.LaunchContextAwareHelp("POWER.ZOOMINGANDPANNING");
            }
            else
            {
                _app.LaunchContextAwareHelpStandalone("GUID-ED7F805F-748D-490A-A0FE-295883364B15");
            }
        }

        /// <summary>
        /// Keypad and main-row minus and plus call the zoom buttons. The key is marked handled so
        /// nothing else processes it.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Subtract:
                case Key.OemMinus:
                    MinusZoomButton_Click(sender, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Add:
                case Key.OemPlus:
                    PlusZoomButton_Click(sender, new RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
        }


        /// <summary>
        /// Widens the X window by a quarter of its span on each side, 1.5 times in all: 0..8
        /// becomes -2..10.
        /// </summary>
        private void MinusZoomButton_Click(object sender, RoutedEventArgs e)
        {
            double range = _chart.ViewXY.XAxes[0].Maximum - _chart.ViewXY.XAxes[0].Minimum;
            _chart.ViewXY.XAxes[0].Minimum = _chart.ViewXY.XAxes[0].Minimum - range / 4d;
            _chart.ViewXY.XAxes[0].Maximum = _chart.ViewXY.XAxes[0].Maximum + range / 4d;
        }

        /// <summary>
        /// Narrows the X window by a quarter on each side, halving it around the centre: 0..8
        /// becomes 2..6.
        /// </summary>
        private void PlusZoomButton_Click(object sender, RoutedEventArgs e)
        {
            double range = _chart.ViewXY.XAxes[0].Maximum - _chart.ViewXY.XAxes[0].Minimum;
            _chart.ViewXY.XAxes[0].Minimum = _chart.ViewXY.XAxes[0].Minimum + range / 4d;
            _chart.ViewXY.XAxes[0].Maximum = _chart.ViewXY.XAxes[0].Maximum - range / 4d;
        }
    }
}
