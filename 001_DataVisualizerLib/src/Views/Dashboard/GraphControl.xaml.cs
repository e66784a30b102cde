/*
 * Hosts a live X/Y chart on the dashboard that plots data pushed into one or more sink endpoints,
 * with one PointPlot per sink and a clickable legend entry for each. The constructor builds the
 * chart, the first plot and its sink, and a list of configuration fields whose setters
 * ElementConfig calls back when settings are loaded or edited. A 50 ms DispatcherTimer drives all
 * redrawing: each tick may scroll the X window to the newest data, periodically auto-fits Y, and
 * redraws every plot inside one chart update. The X window is shared with other graphs through
 * TimeMachine, and the plot list, sink panel, legend panel and title list are kept in step by
 * index. Dispose stops the timer and unregisters from TimeMachine before it releases sinks, plots
 * and the chart.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views;
using Arction.Wpf.Charting.Views.ViewXY;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views.Dashboard.Config;
using DataVisualizerLib.Views.Graph.Plots;
using DataVisualizerLib.Views.Graph.UI;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Mouse = System.Windows.Input.Mouse;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    /// Interaction logic for GraphControl.xaml
    /// </summary>
    public partial class GraphControl : UserControl, IDashboardElement, IDisposable
    {
        /// <summary>
        /// Owning dashboard; used for selection, resize callbacks and canvas size, and set to null
        /// in CleanUp.
        /// </summary>
        private DashboardPanel _dashboard;

        /// <summary>
        /// Configuration fields handed to ElementConfig; Parsing also uses their count to decide
        /// when a load is complete.
        /// </summary>
        private List<IConfField> _configuration;
        private ElementConfig _conf;
        /// <summary>
        /// Running count of parsed entries, carried across calls to Parsing and reset to 0 once all
        /// entries have arrived.
        /// </summary>
        private int _configCount;


        /// <summary>
        /// Supplies the colour for each new plot and its legend entry.
        /// </summary>
        private ColorHandler _colorHandler;

        /// <summary>
        /// Color of the dashboard element
        /// </summary>
        private Color _bgColor;

        /// <summary>
        /// Color of the title
        /// </summary>
        private Color _titleColor;

        /// <summary>
        /// Color of the graph background
        /// </summary>
        private Color _graphBgColor;

        /// <summary>
        /// Number of plots for this graph.
        /// </summary>
        private int _numOfPlots;

        /// <summary>
        /// Configured axis limits; the Y pair is restored when Y auto-fit is switched off, so
        /// auto-scaling never overwrites them.
        /// </summary>
        private float _xmin;
        private float _ymin;
        private float _xmax = 10f;
        private float _ymax = 10f;
        /// <summary>
        /// Feature switches set through the two ConfBits fields; only _mouseInteraction starts out
        /// true.
        /// </summary>
        private bool _fitToRight;
        private bool _scrollByTime;
        private bool _mouseInteraction = true;
        private bool _showPlot;
        private bool _showPoints;
        /// <summary>
        /// Legend text per plot, index-parallel with _plots and the legend panel; new plots start
        /// as "Unconnected".
        /// </summary>
        private List<string> _yAxisTitles = new List<string>();

        /// <summary>
        /// Follows the AutoScroll checkbox; when false the timer leaves the X window where the user
        /// put it.
        /// </summary>
        private bool _isScrolling = true;

        /// <summary>
        /// List of plots
        /// </summary>
        private List<PointPlot> _plots;

        /// <summary>
        /// Runs RedrawTick every 50 ms, about 20 times a second; stopped in CleanUp.
        /// </summary>
        DispatcherTimer _redrawTimer;

        /// <summary>
        /// Set while applying an X window received from TimeMachine, so ChangedRange does not
        /// broadcast it back.
        /// </summary>
        private bool _ignoreRangeChange;
        private bool _isAutoScale;
        /// <summary>
        /// Counts timer ticks between Y auto-fits.
        /// </summary>
        private int _autoScaleCount;

        public GraphControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {
            // Chart changes between BeginUpdate and EndUpdate are applied as one update instead of
            // one per property.
            InitializeComponent();
            _dashboard = dashboard;
            _colorHandler = new ColorHandler();
            _plots = new List<PointPlot>();
            Graph.BeginUpdate();
            //Title
            _titleColor = Color.FromRgb(255, 255, 255);
            Graph.Title.Text = "Graph";
            Graph.Title.Color = _titleColor;
            Graph.Title.Shadow.Style = TextShadowStyle.None;
            Graph.Title.MouseHighlight = MouseOverHighlight.None;
            Graph.Title.MouseInteraction = false;
            //Background
            _bgColor = Color.FromRgb(0, 0, 0);
            Graph.ChartBackground.Color = _bgColor;
            Graph.ChartBackground.GradientFill = GradientFill.Solid;
            //Legend
            Graph.ViewXY.LegendBoxes[0].Visible = false;
            //GraphBackground
            _graphBgColor = Color.FromRgb(20, 20, 20);
            Graph.ViewXY.GraphBackground.GradientFill = GradientFill.Solid;
            Graph.ViewXY.GraphBackground.Color = _graphBgColor;
            //XAxis
            Graph.ViewXY.XAxes[0].AxisColor = Color.FromRgb(255, 255, 255);
            Graph.ViewXY.XAxes[0].Title.Visible = false;
            Graph.ViewXY.XAxes[0].ScaleNibs.Color = Color.FromRgb(200, 200, 200);
            // Replaces any existing Y axes with a single axis in a single layout segment; every
            // plot is drawn against YAxes[0].
            Graph.ViewXY.YAxes.Clear();
            AxisY yAxis1 = new AxisY(Graph.ViewXY) { Title = { Visible = false } };
            Graph.ViewXY.YAxes.Add(yAxis1);
            Graph.ViewXY.AxisLayout.Segments.Clear();
            Graph.ViewXY.AxisLayout.Segments.Add(new YAxisSegment(Graph.ViewXY.AxisLayout) { Height = 1 });
            var color = _colorHandler.GetColor();
            // The first plot and the sink SinkUi1 form index 0 in every parallel list;
            // SetNumberOfPlots never removes them.
            _plots.Add(new PointPlot(Graph, Graph.ViewXY.YAxes[0], 0, 0, 0, color));
            _numOfPlots = 1;
            Graph.ViewXY.ZoomPanOptions.AutoYFit.Enabled = false;
            _yAxisTitles.Add("Unconnected");

            AddNewLegendElement(color, "Unconnected", _plots.Last());

            // Each setter is called directly after its field is added so the chart already shows
            // the default before any config is loaded.
            _configuration = new List<IConfField>();
            var bgColor = new ConfColor("Background color", _bgColor, false, SetBgColor);
            var titleColor = new ConfColor("Title color", _titleColor, false, SetTitleColor);
            var graphBgColor = new ConfColor("Graph background color", _graphBgColor, false, SetGraphBgColor);
            _configuration.Add(titleColor);
            SetTitleColor(_titleColor);
            _configuration.Add(bgColor);
            SetBgColor(_bgColor);
            _configuration.Add(graphBgColor);
            SetGraphBgColor(_graphBgColor);
            var title = new ConfString("Title", Graph.Title.Text, 20, SetTitle);
            _configuration.Add(title);
            // The plot count is limited to 1 through 256.
            var numOfPlots = new ConfInt("Number of plots", 1, 1, 256, ConfInt.Size.Byte, SetNumberOfPlots);
            _configuration.Add(numOfPlots);
            var xmin = new ConfFloat("X Minimum", _xmin, 0, float.MaxValue, SetXMin);
            _configuration.Add(xmin);
            Graph.ViewXY.XAxes[0].Minimum = _xmin;
            var xmax = new ConfFloat("X Maximum", _xmax, 0, float.MaxValue, SetXMax);
            _configuration.Add(xmax);
            Graph.ViewXY.XAxes[0].Maximum = _xmax;
            var ymin = new ConfFloat("Y Minimum", _ymin, float.MinValue, float.MaxValue, SetYMin);
            _configuration.Add(ymin);
            Graph.ViewXY.YAxes[0].Minimum = _ymin;
            var ymax = new ConfFloat("Y Maximum", _ymax, float.MinValue, float.MaxValue, SetYMax);
            _configuration.Add(ymax);
            Graph.ViewXY.YAxes[0].Maximum = _ymax;
            Graph.ViewXY.ZoomPanOptions.LeftMouseButtonAction = MouseButtonAction.Pan;
            Graph.ViewXY.ZoomPanOptions.RightMouseButtonAction = MouseButtonAction.ZoomRectangular;

            // Each tuple maps a bit position to a label and the setter ElementConfig calls with
            // that bit's value.
            var bits = new ConfBits(new List<Tuple<int, string, SetBitDelegate>>()
            {
                new Tuple<int, string, SetBitDelegate>(0, "Mouse Interaction", SetMouseInteraction),
                new Tuple<int, string, SetBitDelegate>(1, "Fit to Right", SetFitToRight),
                new Tuple<int,string, SetBitDelegate>(2, "Autoscale", SetAutoscale),
                new Tuple<int, string, SetBitDelegate>(3, "Scroll by time", SetScrollByTime)
            }, 1);
            _configuration.Add(bits);
            var bits2 = new ConfBits(new List<Tuple<int, string, SetBitDelegate>>()
            {
                new Tuple<int, string, SetBitDelegate>(0, "Show plot", ShowPlot),
                new Tuple<int, string, SetBitDelegate>(1, "Show points", ShowPoints)
            }, 1);
            _configuration.Add(bits2);
            _conf = new ElementConfig(0, 0, 0, 320, 240, SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_GRAPH");
            Graph.ViewXY.ZoomPanOptions.LeftMouseButtonAction = MouseButtonAction.Pan;
            Graph.ViewXY.ZoomPanOptions.RightMouseButtonAction = MouseButtonAction.ZoomRectangular;
            Graph.ViewXY.ZoomPanOptions.MouseWheelZooming = MouseWheelZooming.Off;
            Graph.EndUpdate();
            // PreviewMouseWheel runs before the chart's own wheel handling, so Graph_MouseWheel
            // decides what the wheel does.
            Graph.PreviewMouseWheel += Graph_MouseWheel;
            // Data read by the first sink goes straight into the first plot; the plot only stores
            // it until the next timer tick redraws it.
            SinkUi1.RegisterReader(_plots[0].AddPoints);
            SinkUi1.RegisterConnectionStateChanged(OnSinkConnectionStateChanged);
            SinkUi1.Visibility = Visibility.Collapsed;
            _dashboard.RegisterSizeChangedCallback(SizeChangedCallback);
            _redrawTimer = new DispatcherTimer();
            _redrawTimer.Tick += RedrawTick;
            _redrawTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            _redrawTimer.Start();
            // Manual X changes are broadcast to other graphs, and TimeMachine calls SetWindowSize
            // when another graph broadcasts.
            Graph.ViewXY.XAxes[0].RangeChanged += ChangedRange;
            TimeMachine.AddWindowSetter(SetWindowSize);
        }

        /// <summary>
        /// Applies an X window broadcast by another graph; the sender check skips this graph's own
        /// broadcast.
        /// </summary>
        private void SetWindowSize(object sender, double min, double max)
        {
            if (!sender.Equals(this))
            {
                // Without this flag, setting Minimum and Maximum would raise RangeChanged and
                // rebroadcast the same window to every graph.
                _ignoreRangeChange = true;
                Graph.ViewXY.XAxes[0].Minimum = min;
                Graph.ViewXY.XAxes[0].Maximum = max;
                _ignoreRangeChange = false;
            }
        }

        /// <summary>
        /// Publishes a changed X range to the other graphs, but only while global auto-scroll is
        /// off, since every graph then scrolls on its own.
        /// </summary>
        private void ChangedRange(object obj, RangeChangedEventArgs eventArgs)
        {
            if (_ignoreRangeChange)
            {
                return;
            }
            if (!TimeMachine.GetGlobalAutoScroll())
            {
                TimeMachine.SetWindows(this, eventArgs.NewMin, eventArgs.NewMax);
            }
        }

        public uint GetId()
        {
            return _conf.GetId();
        }

        /// <summary>
        /// Timer callback that scrolls, auto-fits and redraws within one chart update.
        /// </summary>
        private void RedrawTick(object sender, EventArgs e)
        {
            Graph.BeginUpdate();
            // Scrolls only when both this graph's AutoScroll box and the global auto-scroll are
            // on.
            if (_isScrolling && TimeMachine.GetGlobalAutoScroll())
            {
                ScrollWindow();
            }
            if (_isAutoScale)
            {
                // The post-increment makes the fit run on every sixth tick: the counter reads 0 to
                // 5, fits at 5 and resets, so about every 300 ms at 50 ms ticks.
                if (_autoScaleCount++ >= 5)
                {
                    AutoScaleWindow();
                    _autoScaleCount = 0;
                }
            }
            foreach (var plot in _plots)
            {
                plot.Redraw();
            }
            Graph.EndUpdate();
        }

        /// <summary>
        /// Fits the Y axis to the visible plots' data inside the current X window and adds a
        /// margin.
        /// </summary>
        private void AutoScaleWindow()
        {
            //get x-window
            double xmin = Graph.ViewXY.XAxes[0].Minimum;
            double xmax = Graph.ViewXY.XAxes[0].Maximum;
            double ymin = 0;
            double ymax = 0;
            double yoff = 0;

            // The first visible plot sets both limits outright; comparing against the starting 0
            // would otherwise wrongly keep 0 as a limit for data that is all positive or all
            // negative.
            bool first = true;

            foreach (var plot in _plots)
            {
                if (plot.GetVisibility())
                {
                    //Find min and max y values, inside the X-window
                    double tmpMin, tmpMax;
                    plot.GetMinMax(xmin, xmax, out tmpMin, out tmpMax, false);

                    if (tmpMin < ymin || first) ymin = tmpMin;
                    if (tmpMax > ymax || first) ymax = tmpMax;

                    first = false;
                }
            }

            // Adds a tenth of the span on each side: data 0 to 50 gives a margin of 5 and an axis
            // of -5 to 55. If no plot is visible both limits stay 0.
            yoff = (ymax - ymin) / 10; //A offset to make a margin on the max and min values
            Graph.ViewXY.YAxes[0].Minimum = ymin - yoff;
            Graph.ViewXY.YAxes[0].Maximum = ymax + yoff;
        }

        /// <summary>
        /// Moves the X window forward to "now" while keeping its width; the window is never moved
        /// backward.
        /// </summary>
        private void ScrollWindow()
        {
            var range = Graph.ViewXY.XAxes[0].Maximum - Graph.ViewXY.XAxes[0].Minimum;
            double now = 0;
            // Without scroll-by-time, "now" is the newest timestamp across all plots, so the view
            // follows the data rather than the clock.
            if (!_scrollByTime)
            {
                foreach (var plot in _plots)
                {
                    double tmp = plot.GetLatestTimestamp();
                    if (tmp > now)
                    {
                        now = tmp;
                    }
                }
            }
            else
            {
                // 10E6 is 10,000,000 and a tick is 100 ns, so this converts the TimeMachine time
                // to seconds.
                now = TimeMachine.GetNow().Ticks / 10E6 /*seconds*/;
            }



            // Example: a width of 10, Maximum 100 and now 103 give a new window of 93 to 103.
            if (Graph.ViewXY.XAxes[0].Maximum < now)
            {
                Graph.ViewXY.XAxes[0].Maximum = now;
                Graph.ViewXY.XAxes[0].Minimum = now - range;
            }
        }

        /// <summary>
        /// Custom wheel handling with four modes chosen by modifier keys; each moves the limits by
        /// delta times span/600.
        /// </summary>
        private void Graph_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Marked handled even when mouse interaction is off, so the wheel never reaches the
            // chart's default handling.
            e.Handled = true;
            if (!_mouseInteraction)
            {
                return;
            }
            Point point = Mouse.GetPosition(Graph);
            if(Graph.ViewXY.IsMouseOverGraphArea((int)point.X, (int)point.Y))
            {
                // Clamping to ±200 caps one event's effect; one standard notch of 120 moves a
                // limit by a fifth of its distance.
                var delta = e.Delta;
                if (delta > 200) delta = 200;
                if (delta < -200) delta = -200;
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    // Left Ctrl zooms Y around the cursor value: with 0 to 10, cursor at 5 and
                    // delta 120, both limits move 1 toward the cursor, giving 1 to 9.
                    double pix;
                    Graph.ViewXY.YAxes[0].CoordToValue((float)point.Y, out pix, true);
                    double temp = (pix - Graph.ViewXY.YAxes[0].Minimum)/600;
                    Graph.ViewXY.YAxes[0].Minimum += delta*temp;
                    temp = (Graph.ViewXY.YAxes[0].Maximum - pix) / 600;
                    Graph.ViewXY.YAxes[0].Maximum -= delta * temp;
                }
                else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    //shift to move the image left/right
                    double pix;
                    // Same cursor-anchored zoom on X; a negative delta widens the window instead.
                    Graph.ViewXY.XAxes[0].CoordToValue((int)point.X, out pix, false, true);
                    double temp = (pix - Graph.ViewXY.XAxes[0].Minimum) / 600;
                    Graph.ViewXY.XAxes[0].Minimum += delta * temp;
                    temp = (Graph.ViewXY.XAxes[0].Maximum - pix) / 600;
                    Graph.ViewXY.XAxes[0].Maximum -= delta * temp;
                }
                else if (Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    //Move image up/down
                    double temp = (Graph.ViewXY.YAxes[0].Maximum - Graph.ViewXY.YAxes[0].Minimum)/600;
                    Graph.ViewXY.YAxes[0].Minimum += delta*temp;
                    Graph.ViewXY.YAxes[0].Maximum += delta*temp;
                }
                else
                {
                    // No modifier pans X by span/600 per delta unit: a span of 10 and delta 120
                    // shifts the window 2 units toward smaller values.
                    double temp = (Graph.ViewXY.XAxes[0].Maximum - Graph.ViewXY.XAxes[0].Minimum)/600;
                    Graph.ViewXY.XAxes[0].Minimum -= delta*temp;
                    Graph.ViewXY.XAxes[0].Maximum -= delta*temp;
                }
            }
        }

        /// <summary>
        /// Updates the legend text of the plot whose sink changed state, relying on the sink's
        /// panel index matching its title index.
        /// </summary>
        public void OnSinkConnectionStateChanged(SinkUI sender, bool connected)
        {
            for (var i = 0; i < SinkUiPanel.Children.Count; i++)
            {
                if (sender.Equals(SinkUiPanel.Children[i]))
                {
                    if (connected)
                    {
                        _yAxisTitles[i] = ((SinkUI) SinkUiPanel.Children[i]).GetSource().SourceName;
                    }
                    else
                    {
                        _yAxisTitles[i] = "Unconnected";
                    }
                }
            }
            UpdateLegend();
        }

        /// <summary>
        /// The graph only receives data, so it offers no source endpoint.
        /// </summary>
        public SourceUI GetSourceUI()
        {
            return null;
        }

        /// <summary>
        /// Returns the first sink without a source, so each new connection fills the next free
        /// plot; when all are taken it falls back to the first sink.
        /// </summary>
        public SinkUI GetSinkUI()
        {
            foreach (var child in SinkUiPanel.Children)
            {
                var item = child as SinkUI;
                if (item != null)
                {
                    if (!item.IsConnected)
                    {
                        return item;
                    }
                }
            }
            return SinkUi1;
        }

        /// <summary>
        /// Couples the source to a free sink; a "visible" parameter of 0 also hides the plot, which
        /// finds its legend entry by the source name written on connect.
        /// </summary>
        public bool ConnectSource(SourceUI source, Dictionary<string, uint> parameters = null)
        {
            var sinkUi = GetSinkUI();
            if(source != null && sinkUi != null)
            {
                Endpoints.Coupler.Couple(source, sinkUi);
                if(parameters != null)
                {
                    if (parameters.ContainsKey("visible") && parameters["visible"] == 0)
                    {
                        foreach (var item in LegendPanel.Children)
                        {
                            var item2 = item as TextBlock;
                            if(item2 != null)
                            {
                                if (item2.Text == source.SourceName)
                                {
                                    PlotSetVisibility(item2, false);
                                }
                            }
                        }
                    }
                }
                // Returns true once coupling was attempted, and false only for a null source or
                // sink.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows or hides a plot through its legend entry; hidden plots get a gray label and the
        /// stored original brush is put back when shown.
        /// </summary>
        private void PlotSetVisibility(TextBlock legend, bool visible)
        {
            var plot = legend.Resources["Plot"] as PointPlot;
            if (plot == null)
            {
                return;
            }
            plot.SetVisibility(visible);
            var origFg = legend.Resources["Color"] as Brush;
            if(origFg == null)
            {
                return;
            }
            legend.Foreground = visible ? origFg : Brushes.Gray;
        }

        /// <summary>
        /// Refreshes the config panel only when this element is the dashboard's selection, but
        /// always updates its resize state.
        /// </summary>
        public void UpdateEditBoxes()
        {
            if(_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
            {
                _dashboard.ConfigSelect(this);
            }
            _dashboard.UpdateResize(this);
        }

        /// <summary>
        /// Copies the current layer, position and size into the config so Save writes the real
        /// layout.
        /// </summary>
        public void UpdateStdConfig()
        {
            _conf.Zindex = System.Windows.Controls.Panel.GetZIndex(this);
            _conf.Left = (uint) Canvas.GetLeft(this);
            _conf.Top = (uint) Canvas.GetTop(this);
            _conf.Width = (uint) canvas.Width;
            _conf.Height = (uint) canvas.Height;
        }

        public UIElement GetConfig()
        {
            var gridConf = _conf.GetPanel();
            
            return gridConf;
        }

        public void EndpointVisible(bool visible)
        {
            foreach (var child in SinkUiPanel.Children)
            {
                var item = child as SinkUI;
                if (item != null)
                {
                    item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public uint GetConfigTop()
        {
            return _conf.Top;
        }

        public uint GetConfigLeft()
        {
            return _conf.Left;
        }

        public uint GetConfigWidth()
        {
            return _conf.Width;
        }

        public uint GetConfigHeight()
        {
            return _conf.Height;
        }

        /// <summary>
        /// Non-positive widths are ignored; the chart, its canvas and the legend width always
        /// change together.
        /// </summary>
        public void SetWidth(double px)
        {
            if (px > 0)
            {
                canvas.Width = px;
                Graph.Width = px;
                LegendPanel.Width = px - 50 - 10 - 5; //50 from legendlabel, 10 from margins, 5 as padding
            }
        }

        public void SetHeight(double px)
        {
            if (px > 0)
            {
                canvas.Height = px;
                Graph.Height = px;
            }
        }

        public double GetWidth()
        {
            return canvas.Width;
        }

        public double GetHeight()
        {
            return canvas.Height;
        }

        public void UpdateParams(List<byte> generalParameters, List<byte> specificParameters)
        {
            _conf.UpdateParams(generalParameters, specificParameters);
        }

        public string Save()
        {
            return _conf.Save();
        }

        /// <summary>
        /// Feeds one saved entry to the config; loading finishes when the running count reaches the
        /// field count plus five, then the count resets and the element is added to the dashboard
        /// for resizing.
        /// </summary>
        public bool Parsing(string data, DashboardPanel dashboard)
        {
            _configCount = _conf.Parsing(data, _configCount);
            if (_configCount == _configuration.Count + 5)
            {
                _configCount = 0;
                dashboard.AddElementResizeWidth(this);
                IsEnabled = false;
                IsEnabled = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called by ElementConfig with saved layout values; a width or height of 0 keeps the
        /// current size.
        /// </summary>
        public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
        {
            System.Windows.Controls.Panel.SetZIndex(this, zindex);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            if (width > 0)
            {
                canvas.Width = width;
                Graph.Width = width;
                LegendPanel.Width = width - 50 - 10 - 5; //50 from legendlabel, 10 from margins, 5 as padding
            }
            if (height > 0)
            {
                canvas.Height = height;
                Graph.Height = height;
            }
            UpdateEditBoxes();
        }

        public void SetZIndex(int zindex)
        {
            System.Windows.Controls.Panel.SetZIndex(this, zindex);
        }

        /// <summary>
        /// The same background colour also fills the legend and checkbox panels so the element
        /// reads as one surface.
        /// </summary>
        public void SetBgColor(Color color)
        {
            _bgColor = color;
            Graph.ChartBackground.Color = _bgColor;
            ParentLegendPanel.Background = new SolidColorBrush(_bgColor);
            CheckPanel.Background = new SolidColorBrush(_bgColor);
        }

        public Color GetBgColor()
        {
            return _bgColor;
        }

        /// <summary>
        /// The title colour is reused for ticks, labels, border, legend label and checkbox text, so
        /// a single setting keeps all foreground text consistent.
        /// </summary>
        public void SetTitleColor(Color color)
        {
            _titleColor = color;
            Graph.Title.Color = _titleColor;
            LegendLabel.Foreground = new SolidColorBrush(_titleColor);
            Graph.ViewXY.YAxes[0].MajorDivTickStyle.Color = _titleColor;
            Graph.ViewXY.YAxes[0].MinorDivTickStyle.Color = _titleColor;
            Graph.ViewXY.YAxes[0].LabelsColor = _titleColor;
            Graph.ViewXY.XAxes[0].MajorDivTickStyle.Color = _titleColor;
            Graph.ViewXY.XAxes[0].MinorDivTickStyle.Color = _titleColor;
            Graph.ViewXY.XAxes[0].LabelsColor = _titleColor;
            Graph.ViewXY.GraphBorderColor = _titleColor;
            AutoScrollBox.Foreground = new SolidColorBrush(_titleColor);
            AutoFitBox.Foreground = new SolidColorBrush(_titleColor);
        }

        public Color GetTitleColor()
        {
            return _titleColor;
        }

        /// <summary>
        /// Sets the plot-area colour and derives an axis colour 75 steps lighter or darker, clamped
        /// to 0 to 255, for contrast.
        /// </summary>
        public void SetGraphBgColor(Color color)
        {
            _graphBgColor = color;
            Graph.ViewXY.GraphBackground.Color = _graphBgColor;
            //Get color one step away for more contrast
            int r = _graphBgColor.R;
            int g = _graphBgColor.G;
            int b = _graphBgColor.B;
            // Dark backgrounds are lightened and light ones darkened: (20,20,20) sums to 60 and
            // gives (95,95,95), while (200,200,200) sums to 600 and gives (125,125,125).
            if (r + g + b < 384) //Sum of 256 * 3/2
            {
                r += 75;
                g += 75;
                b += 75;
                if (r > 255) r = 255;
                if (g > 255) g = 255;
                if (b > 255) b = 255;
            }
            else
            {
                r -= 75;
                g -= 75;
                b -= 75;
                if(r < 0) r = 0;
                if(g < 0) g = 0;
                if(b < 0) b = 0;
            }
            Graph.ViewXY.YAxes[0].ScaleNibs.Color = Color.FromRgb((byte)r, (byte)g, (byte)b);
            Graph.ViewXY.YAxes[0].AxisColor = Color.FromRgb((byte)r, (byte)g, (byte)b);
            Graph.ViewXY.XAxes[0].ScaleNibs.Color = Color.FromRgb((byte)r, (byte)g, (byte)b);
            Graph.ViewXY.XAxes[0].AxisColor = Color.FromRgb((byte)r, (byte)g, (byte)b);
        }

        public Color GetGraphBgColor()
        {
            return _graphBgColor;
        }

        public void SetXAxisTitle(string text)
        {
            Graph.ViewXY.XAxes[0].Title.Text = text;
        }

        /// <summary>
        /// Sets legend names from one text: a single name goes to the first plot, and
        /// slash-separated names go one per plot, padded with generated "Plot" names or cut to the
        /// plot count.
        /// </summary>
        public void SetYAxisTitle(string text)
        {
            _yAxisTitles.Clear();
            if (!text.Contains('/')) //if one plot
            {
                _yAxisTitles.Add(text);
                for (int i = 1; i < _numOfPlots; i++)
                {
                    _yAxisTitles.Add("Plot " + (i + 1));
                }
            }
            else
            {
                var splitArray = text.Split('/');
                if (splitArray.Count() < _numOfPlots)
                {
                    int diff = _numOfPlots - splitArray.Count();
                    _yAxisTitles.AddRange(splitArray);
                    for (int j = 0; j < diff; j++)
                        _yAxisTitles.Add("Plot " + (j + _yAxisTitles.Count));
                }
                else
                {
                    _yAxisTitles.AddRange(splitArray.Take(_numOfPlots));
                }
            }
            UpdateLegend();
        }

        /// <summary>
        /// Rewrites each legend entry in order from _yAxisTitles; where the child at that index is
        /// not a TextBlock, a new entry bound to the plot at the same index is added.
        /// </summary>
        private void UpdateLegend()
        {
            int i = 0;
            foreach (var title in _yAxisTitles)
            {
                var textBlock = LegendPanel.Children[i] as TextBlock;
                if(textBlock != null )
                {
                    textBlock.Text = title;
                    textBlock.ToolTip = title;
                    textBlock.Effect = new DropShadowEffect()
                    {
                        ShadowDepth = 1.5,
                        Direction = -45,
                        Color = Colors.Black,
                        Opacity = 1,
                        BlurRadius = 0
                    };
                }
                else
                {
                    var color = _colorHandler.GetColor();
                    textBlock = AddNewLegendElement(color, title, _plots[i]);
                }
                i++;
            }
        }

        /// <summary>
        /// Clicking a legend entry toggles its plot's visibility, using the plot stored in the
        /// entry's resources.
        /// </summary>
        private void ElementOnMouseDown(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            var item = sender as TextBlock;
            if (item == null)
            {
                return;
            }
            var plot = item.Resources["Plot"] as PointPlot;
            if (plot == null)
            {
                return;
            }
            var isVisible = !plot.GetVisibility();
            PlotSetVisibility(item, isVisible);
        }

        /// <summary>
        /// Creates a legend entry and stores its plot and original brush in its resources for the
        /// click handler and PlotSetVisibility.
        /// </summary>
        private TextBlock AddNewLegendElement(Color fgColor, string title, PointPlot plot)
        {
            TextBlock element = new TextBlock
            {
                Foreground = new SolidColorBrush(fgColor),
                Text = title,
                Margin = new Thickness(3),
                FontWeight = FontWeights.ExtraBlack,
                ToolTip = title,
                Effect = new DropShadowEffect()
                    {
                        ShadowDepth = 1.5,
                        Direction = -45,
                        Color = Colors.Black,
                        Opacity = 1,
                        BlurRadius = 0
                    }
            };
            element.Margin = new Thickness(5);
            LegendPanel.Children.Add(element);
            element.Resources.Add("Plot", plot);
            element.Resources.Add("Color", element.Foreground);
            element.MouseDown += ElementOnMouseDown;
            return element;
        }

        public void SetTitle(String text)
        {
            Graph.Title.Text = text;
        }

        public string GetTitle()
        {
            return Graph.Title.Text;
        }

        /// <summary>
        /// Grows or shrinks the plots to the requested count, changing plots, sinks, titles and
        /// legend entries together so their indices stay aligned; 0 is ignored.
        /// </summary>
        public void SetNumberOfPlots(int value)
        {
            if (value == 0) return;
            if (_numOfPlots != value)
            {
                int diff = _numOfPlots > value ? _numOfPlots - value : value - _numOfPlots;
                if (_numOfPlots > value)
                {
                    //remove plots
                    int tmp = diff;
                    // Removes from the end and stops before index 0; going from 3 plots to 1
                    // removes indices 2 and then 1, disconnecting each sink first.
                    for (int j = _plots.Count - 1; j > 0; j--)
                    {
                        if (tmp <= 0)
                        {
                            break;
                        }
                        _plots[j].Dispose();
                        _plots.RemoveAt(j);
                        ((SinkUI) SinkUiPanel.Children[j]).DisconnectSource();
                        SinkUiPanel.Children.RemoveAt(j);
                        _yAxisTitles.RemoveAt(j);
                        LegendPanel.Children.RemoveAt(j);
                        tmp--;
                    }
                }
                else
                {
                    // Each new plot gets a sink and a legend entry at the same index; going from 1
                    // to 3 adds sinks named "SinkUI2" and "SinkUI3".
                    for (int i = diff; i > 0; i--)
                    {
                        var color = _colorHandler.GetColor();
                        _plots.Add(new PointPlot(Graph, Graph.ViewXY.YAxes[0], 0, 0, _plots.Count, color));

                        SinkUiPanel.Children.Add(new SinkUI()
                        {
                            Name = "SinkUI" + _plots.Count,
                            SinkName = "Plot" + _plots.Count,
                        });
                        // Looks up the new sink by the last plot index, which assumes the sink
                        // panel and plot list have the same length.
                        var lastSinkUi = SinkUiPanel.Children[_plots.Count - 1] as SinkUI;
                        if (lastSinkUi != null)
                        {
                            lastSinkUi.RegisterReader(_plots[_plots.Count - 1].AddPoints);
                            lastSinkUi.Visibility = Visibility.Collapsed;
                            lastSinkUi.RegisterConnectionStateChanged(OnSinkConnectionStateChanged);
                        }
                        AddNewLegendElement(color, "Unconnected", _plots.Last());
                        _yAxisTitles.Add("Unconnected");
                    }
                }
            }
            _numOfPlots = value;
        }

        public void SetXMin(float value)
        {
            Graph.ViewXY.XAxes[0].Minimum = value;
            _xmin = value;
        }

        public void SetXMax(float value)
        {
            Graph.ViewXY.XAxes[0].Maximum = value;
            _xmax = value;
        }

        public void SetYMin(float value)
        {
            Graph.ViewXY.YAxes[0].Minimum = value;
            _ymin = value;
        }

        public void SetYMax(float value)
        {
            Graph.ViewXY.YAxes[0].Maximum = value;
            _ymax = value;
        }

        /// <summary>
        /// Keeps the checkbox in step with the configured value; the flag is what RedrawTick
        /// checks.
        /// </summary>
        public void SetAutoscale(bool autoscale)
        {
            AutoFitBox.IsChecked = autoscale;
            _isAutoScale = autoscale;
        }

        /// <summary>
        /// Turning this off disables both button actions; the wheel handler checks the same flag.
        /// </summary>
        public void SetMouseInteraction(bool mouseInteraction)
        {
            _mouseInteraction = mouseInteraction;
            if (mouseInteraction)
            {
                Graph.ViewXY.ZoomPanOptions.LeftMouseButtonAction = MouseButtonAction.Pan;
                Graph.ViewXY.ZoomPanOptions.RightMouseButtonAction = MouseButtonAction.ZoomRectangular;
            }
            else
            {
                Graph.ViewXY.ZoomPanOptions.LeftMouseButtonAction = MouseButtonAction.None;
                Graph.ViewXY.ZoomPanOptions.RightMouseButtonAction = MouseButtonAction.None;
            }
        }

        /// <summary>
        /// Applies the new setting at once using the dashboard's current canvas size, without
        /// waiting for a resize.
        /// </summary>
        public void SetFitToRight(bool fitToRight)
        {
            _fitToRight = fitToRight;
            SizeChangedCallback(_dashboard.GetCanvasWidth(), _dashboard.GetCanvasHeight());
        }

        public void SetScrollByTime(bool scrollByTime)
        {
            _scrollByTime = scrollByTime;
        }

        public void ShowPlot(bool showPlot)
        {
            _showPlot = showPlot;
            foreach (var plot in _plots)
            {
                plot.SetPlotVisibility(showPlot);
            }
        }

        public void ShowPoints(bool showPoints)
        {
            _showPoints = showPoints;
            foreach (var plot in _plots)
            {
                plot.SetPointVisibility(showPoints);
            }
        }

        /// <summary>
        /// Stretches the element from its left edge to 3 px short of the canvas's right edge, at
        /// least 200 px: a canvas 1000 wide with the element at 300 gives 697.
        /// </summary>
        public void SizeChangedCallback(double width, double height)
        {
            if (_fitToRight)
            {
                double tmp = width - Canvas.GetLeft(this) - 3;
                if (tmp < 200) tmp = 200;
                canvas.Width = tmp;
                Graph.Width = tmp;
                LegendPanel.Width = tmp - 50 - 10 - 5; //50 from legendlabel, 10 from margins, 5 as padding
            }
        }

        private void AutoScroll_OnChecked(object sender, RoutedEventArgs e)
        {
            _isScrolling = true;
        }

        private void AutoScroll_OnUnchecked(object sender, RoutedEventArgs e)
        {
            _isScrolling = false;
        }

        private void AutoFitY_OnChecked(object sender, RoutedEventArgs e)
        {
            _isAutoScale = true;
        }
        /// <summary>
        /// Restores the configured Y range, since auto-fit overwrote the axis limits directly.
        /// </summary>
        private void AutoFitY_OnUnchecked(object sender, RoutedEventArgs e)
        {
            _isAutoScale = false;
            Graph.ViewXY.YAxes[0].Minimum = _ymin;
            Graph.ViewXY.YAxes[0].Maximum = _ymax;
        }

        /// <summary>
        /// Standard dispose pattern; only an explicit Dispose reaches CleanUp, and the finalizer
        /// path does nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanUp();
            }
        }

        ~GraphControl()
        {
            Dispose(false);
        }

        /// <summary>
        /// Stops the timer and TimeMachine callbacks first so nothing redraws or resizes a chart
        /// that is being released, then disconnects every sink and disposes the plots before the
        /// chart.
        /// </summary>
        public void CleanUp()
        {
            if (_redrawTimer != null)
            {
                _redrawTimer.Stop();
            }
            TimeMachine.RemoveWindowSetter(SetWindowSize);
            foreach (var child in SinkUiPanel.Children)
            {
                ((SinkUI)child).DisconnectSource();
            }
            SinkUiPanel.Children.Clear();
            foreach (var plot in _plots)
            {
                plot.Dispose();
            }
            Graph.Dispose();
            _dashboard = null;
        }
    }
}
