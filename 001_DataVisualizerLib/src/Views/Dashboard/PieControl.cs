/*
 * Displays a 3D pie chart on a dashboard, with one slice for each sink input. Each sink's
 * AddPoints callback stores the latest packet value and the source name in _values and _labels at
 * that sink's index. A 25 ms DispatcherTimer then copies those values into the slices and the
 * legend rows. _colors, _slices, _sinks, SinkUiPanel children, LegendPanel children, _values and
 * _labels are parallel lists, and SetNumberOfPlots grows or shrinks all of them together at the
 * end. The config fields report changes back through setter callbacks, Parsing counts loaded
 * entries until the configuration is complete, and CleanUp stops the timer before disposing the
 * chart.
 */
namespace DataVisualizerLib.Views.Dashboard
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Arction.Wpf.Charting;
    using Arction.Wpf.Charting.Annotations;
    using Config;
    using Graph.UI;
    using UI;
    using Endpoints;
    using System.Linq;
    using System.Windows.Shapes;
    using Arction.Wpf.Charting.Views.ViewPie3D;


    /// <summary>
    /// Interaction logic for PieControl.xaml
    /// </summary>
    public partial class PieControl : IDashboardElement
    {
        /// <summary>
        /// Owning dashboard, used for the selection check, config panel refresh and resize
        /// notifications.
        /// </summary>
        private readonly DashboardPanel                  _dashboard;
        /// <summary>
        /// Drives UpdateValue; it is started in the constructor and stopped only in CleanUp.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _updateTimer;
        private readonly List<IConfField>                _configuration;
        private readonly ElementConfig                   _conf;
        /// <summary>
        /// Running count of configuration entries parsed across successive Parsing calls; it is
        /// reset to 0 once the element is fully loaded.
        /// </summary>
        private          int                             _configCount;

        private          ColorHandler                  _colorHandler;

        //Properties
        private          Color                         _bgColor = Colors.White;
        private readonly ConfColor                     _bgColorConf;
        private          Color                         _titleColor = Colors.Black;
        private readonly ConfColor                     _titleColorConf;
        private readonly ConfColor                     _plot1ColorConf;
        private readonly ConfColor                     _graphBgColorConf;
        private readonly ConfString                    _titleConf;
        private readonly ConfString                    _xAxisTitleConf;
        /// <summary>
        /// Filled by SetYAxisTitle with one title per plot and read by UpdateLegend.
        /// </summary>
        private          List<String>                  yAxisTitles = new List<string>();
        /// <summary>
        /// Starts at 2 to match the two default slices, sinks and legend rows built in the
        /// constructor.
        /// </summary>
        private          int                           _numOfPlots = 2;
        private readonly ConfInt                       _numOfPlotsConf;
        private readonly List<PieSlice>                _slices = new List<PieSlice>();
        private readonly List<Color>                   _colors = new List<Color>();

        // Data sources
        private          List<SinkUI>                  _sinks = new List<SinkUI>();
        /// <summary>
        /// Latest value for each sink; index i lines up with _sinks[i], _slices[i], _colors[i],
        /// _labels[i] and legend row i.
        /// </summary>
        private          List<double>                  _values = new List<double>();
        private          List<string>                  _labels = new List<string>();

        public PieControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {
            // Creates the XAML parts (Pie, canvas, SinkUiPanel, LegendPanel) that the rest of the
            // constructor uses.
            InitializeComponent();
            _dashboard    = dashboard;

            _colorHandler = new ColorHandler();

            //default values
            _values.Add(1);
            _values.Add(1);
            
            // The first timer tick overwrites the legend text with these labels and values.
            _labels.Add("Slice 1");
            _labels.Add("Slices 2");


            // BeginUpdate and EndUpdate batch the property changes so the chart refreshes once.
            Pie.BeginUpdate();
            Pie.ActiveView = ActiveView.ViewPie3D;
            Pie.ChartName  = "Pie";

            Pie.Title.Text  = "Pie";
            Pie.Title.Color = _titleColor;

            Pie.ChartBackground.GradientFill  = Arction.Wpf.Charting.GradientFill.Solid;
            Pie.ChartBackground.Color         = _bgColor;
            Pie.ChartBackground.GradientColor = Colors.Black;

            Pie.ViewPie3D.Style    = PieStyle3D.Pie;
            Pie.ViewPie3D.Rounding = 40;

            Pie.ViewPie3D.LegendBox3DPie.Layout   = LegendBoxLayout.Vertical;
            Pie.ViewPie3D.LegendBox3DPie.Position = LegendBoxPosition.RightEnd;

            Pie.Title.MouseHighlight                  = MouseOverHighlight.None;
            Pie.ViewPie3D.LegendBox3DPie.MouseHighlight = MouseOverHighlight.None;

            // Mouse interaction is off here, and zoom and pan are disabled further down, so the
            // chart stays static.
            Pie.Options.MouseInteraction = false;

            _colors.Add(_colorHandler.GetColor());
            // Each slice is built on Pie.ViewPie3D; shrinking the plot count removes slices from
            // Pie.ViewPie3D.Values.
            _slices.Add(new PieSlice("", _colors[0],_values[0],Pie.ViewPie3D,true));

            _colors.Add(_colorHandler.GetColor());

            _slices.Add(new PieSlice("", _colors[1], _values[1],Pie.ViewPie3D,true));

            Pie.ViewPie3D.SetPredefinedLightingScheme(Arction.Wpf.Charting.LightingScheme.Turquoise);

            Pie.ViewPie3D.Camera.SetPredefinedCamera(Arction.Wpf.Charting.PredefinedCamera.Isometric);

            // These settings replace the rounding and legend layout set earlier in the same batch,
            // and the chart's own legend is hidden in favour of LegendPanel.
            Pie.ViewPie3D.Rounding = 15;
            Pie.ViewPie3D.LegendBox3DPie.Layout = LegendBoxLayout.Horizontal;
            Pie.ViewPie3D.LegendBox3DPie.Position = LegendBoxPosition.BottomCenter;
            Pie.ViewPie3D.LegendBox3DPie.Visible = false;

            // Slice titles show percentages with no decimals; for example, values 1 and 3 are
            // labelled 25 and 75.
            Pie.ViewPie3D.TitlesStyle = PieTitleStyle.ValuesInSeriesPercentage;
            Pie.ViewPie3D.TitlesNumberFormat = "0";

            Pie.ViewPie3D.Material.SpecularColor = Colors.Black;

            Pie.ViewPie3D.ZoomPanOptions.MouseWheelZoomEnabled      = false;
            Pie.ViewPie3D.ZoomPanOptions.MultiTouchZoomEnabled      = false;
            Pie.ViewPie3D.ZoomPanOptions.LeftMouseButtonAction      = MouseButtonAction3D.None;
            Pie.ViewPie3D.ZoomPanOptions.RightMouseButtonAction     = MouseButtonAction3D.None;

            Pie.EndUpdate();

            _configuration = new List<IConfField>();

            // The callbacks apply edits made in the config panel; for example, a new background
            // color is passed to SetBgColor.
            _bgColorConf = new ConfColor("Background color",_bgColor,false, SetBgColor);
            _titleColorConf = new ConfColor("Title color", _titleColor, false, SetTitleColor);

            _configuration.Add(_titleColorConf);
            _configuration.Add(_bgColorConf);

            _titleConf = new ConfString("Title", Pie.Title.Text,20, SetTitle);
            // The title field is limited to 20 characters and starts from the chart's current
            // title.
            _configuration.Add(_titleConf);

            // The plot count is limited to 1..10, stored as a byte, and applied through
            // SetNumberOfPlots.
            _numOfPlotsConf = new ConfInt("Number of plots", _numOfPlots, 1, 10, ConfInt.Size.Byte, SetNumberOfPlots);
            _configuration.Add(_numOfPlotsConf);

            // Default placement is z-index 0 at (0,0) with size 320x240; SetLocation is called
            // back when the location is applied.
            _conf = new ElementConfig(0, 0, 0, 320, 240, SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_PIE");

            // Sinks start collapsed and appear only when EndpointVisible(true) is called.
            SinkUiPanel.Children.Add(new SinkUI() { Name = "SinkUI" + 1, SinkName = "Value" + 1,Visibility = Visibility.Collapsed});
            SinkUiPanel.Children.Add(new SinkUI() {Name = "SinkUI" + 2, SinkName = "Value" + 2,Visibility = Visibility.Collapsed});

            // _sinks holds the same objects as the panel children in the same order, so an index
            // in one matches the other.
            _sinks.Add((SinkUI) SinkUiPanel.Children[0]);
            _sinks.Add((SinkUI) SinkUiPanel.Children[1]);

                ((SinkUI)SinkUiPanel.Children[0]).RegisterReader(AddPoints);
                ((SinkUI)SinkUiPanel.Children[1]).RegisterReader(AddPoints);

            // These rows read "Slice 1 - 5" and "Slice 2 - 3" until the first timer tick replaces
            // them.
            AddNewLegendElement(1, _colors[0], "Slice 1",5);
            AddNewLegendElement(2, _colors[1], "Slice 2",3);

                // 25 ms gives about 40 chart and legend refreshes per second.
                _updateTimer = new System.Windows.Threading.DispatcherTimer();
                _updateTimer.Tick += UpdateValue;
                _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 25);
                _updateTimer.Start();
        }

        /// <summary>
        /// Standard function to get the element's identification number.
        /// </summary>
        /// <returns>The element's identification number</returns>
        public uint GetId()
        {
            return _conf.GetId();
        }

        /// <summary>
        /// On each tick, every legend row is set to "label - value" with two decimals and the value
        /// is pushed into its slice; for example, source "Temp" with 3.14159 shows "Temp - 3.14".
        /// LegendPanel and _slices need at least _values.Count entries.
        /// </summary>
        public void UpdateValue(object sender, EventArgs e)
        {
            for (int i = 0; i < _values.Count; i++)
            {
                SetLegendText(i, _labels[i] + " - " + _values[i].ToString("N2"));
                _slices[i].Value = _values[i];
            }
        }

        /// <summary>
        /// Finds the sender's position in _sinks and stores its source name and the last packet's
        /// Data as a double; earlier packets in the list are ignored. An empty packet list makes
        /// Last throw. The chart is updated only on the next timer tick.
        /// </summary>
        public void AddPoints(SinkUI sender, List<Packet> packet)
        {
            for (int i = 0; i < _sinks.Count; i++)
            {
                if (_sinks[i].Equals(sender))
                {
                    _labels[i] = sender.GetSource().SourceName;
                    _values[i] = Convert.ToDouble(packet.Last().Data);
                }
            }
        }

        /// <summary>
        /// Provides the source of the pie element.
        /// </summary>
        /// <returns>Always null, the pie element doesn't have any sources</returns>
        public SourceUI GetSourceUI()
        {
            return null;
        }

        /// <summary>
        /// Provides a sink of the pie element.
        /// </summary>
        /// <returns>The first unconnected sink, otherwise the first sink of the element</returns>
        public SinkUI GetSinkUI()
        {
            // Returns the first unconnected sink in panel order; if every sink is connected it
            // falls back to sink 0, and it returns null only when there are no sinks.
            foreach (var item in SinkUiPanel.Children)
            {
                if (item is SinkUI check)
                {
                    if (!check.IsConnected)
                    {
                        return check;
                    }
                }
            }

            if (_sinks.Count > 0)
            {
                return _sinks[0];
            }

            return null;
        }

        /// <summary>
        /// Connects a source with a sink
        /// </summary>
        /// <param name="source">The source that is connected to the sink</param>
        /// <param name="parameters">The parameters for the sink to detect</param>
        /// <returns>A boolean if the connection was possible</returns>
        public bool ConnectSource(SourceUI source, Dictionary<string, uint> parameters = null)
        {
            // Returns false only when the source is null or no sink exists; otherwise the sink
            // chosen by GetSinkUI is coupled.
            var sink = GetSinkUI();

            if (source != null && sink != null)
            {
                Coupler.Couple(source, sink);
                return true;
            }

            return false;
        }

        public void UpdateEditBoxes()
        {
            // The config panel is refreshed only when this element is the selected one, but the
            // dashboard is always told to update the resize.
            if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
            {
                _dashboard.ConfigSelect(this);
            }

            _dashboard.UpdateResize(this);
        }

        public void UpdateStdConfig()
        {
            // Copies the current placement and canvas size into the config so that Save writes the
            // on-screen state.
            _conf.Zindex = Panel.GetZIndex(this);
            _conf.Left = (uint) Canvas.GetLeft(this);
            _conf.Top = (uint) Canvas.GetTop(this);
            _conf.Width = (uint)canvas.Width;
            _conf.Height = (uint)canvas.Height;
        }

        public UIElement GetConfig()
        {
            return _conf.GetPanel();
        }

        public void EndpointVisible(bool visible)
        {
            // Shows or collapses every sink endpoint in the panel.
            foreach (var item in SinkUiPanel.Children)
            {
                if (item is SinkUI check)
                {
                    check.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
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
        /// Standard function to set the width of the element.
        /// </summary>
        /// <param name="px">New width</param>
        public void SetWidth(double px)
        {
            // Non-positive widths are ignored; the canvas and chart are kept the same width.
            if (px > 0)
            {
                canvas.Width = px;
                Pie.Width = px;
            }
        }

        /// <summary>
        /// Standard function to set the height of the element.
        /// </summary>
        /// <param name="px">New height</param>
        public void SetHeight(double px)
        {
            // Non-positive heights are ignored; the canvas and chart are kept the same height.
            if (px > 0)
            {
                canvas.Height = px;
                Pie.Height = px;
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

        /// <summary>
        /// Function to save the elements specific configurations.
        /// </summary>
        /// <returns>a string to be saved with the following structure: [element configurations];[XML]</returns>
        public string Save()
        {
            return _conf.Save();
        }

        public bool Parsing(string data, DashboardPanel dashboard)
        {
            // _conf.Parsing receives the running count and returns the updated count. Loading is
            // complete when the count reaches the element's config fields plus the 5 standard
            // ones, which is 4 + 5 = 9 here.
            _configCount = _conf.Parsing(data, _configCount);
            if (_configCount == _configuration.Count + 5) // 5 = standard configurations for all elements
            {
                // The counter is reset so the next load starts from zero; true is returned only on
                // the call that completes loading.
                _configCount = 0;
                dashboard.AddElementResizeWidth(this);
                IsEnabled = false;
                IsEnabled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Standard function to set the location of the element in the dashboard.
        /// </summary>
        /// <param name="zindex">Z-index of the element</param>
        /// <param name="left">Location of the element from the left side of the dashboard</param>
        /// <param name="top">Location of the element from the top side of the dashboard</param>
        public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
        {
            Panel.SetZIndex(this, zindex);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            // A width or height of 0 keeps the current size.
            if (width > 0)
            {
                canvas.Width = width;
                Pie.Width = width;
            }

            if (height > 0)
            {
                canvas.Height = height;
                Pie.Height = height;
            }

            // Runs after placement so the config panel and the resize handling see the new values.
            UpdateEditBoxes();
        }

        public void SetZIndex(int zindex)
        {
            Panel.SetZIndex(this, zindex);
        }

        public void SetBgColor(Color color)
        {
            _bgColor                       = color;
            Pie.ChartBackground.Color      = _bgColor;
        }

        public Color GetBgColor()
        {
            return _bgColor;
        }

        public void SetTitleColor(Color color)
        {
            _titleColor = color;
            Pie.Title.Color = _titleColor;
        }

        public Color GetTitleColor()
        {
            return _titleColor;
        }

        public void SetXAxisTitle(string text)
        {
            Pie.ViewXY.XAxes[0].Title.Text = text;
        }

        /// <summary>
        /// Builds one title per plot. Text without "/" becomes the first title, followed by "Plot
        /// 2", "Plot 3" and so on. Text with "/" is split, extra parts beyond _numOfPlots are
        /// dropped, and missing ones are padded.
        /// </summary>
        public void SetYAxisTitle(string text)
        {
            yAxisTitles.Clear();
            if (!text.Contains("/"))
            {
                yAxisTitles.Add(text);

                for (int i = 1; i < _numOfPlots; i++)
                {
                    yAxisTitles.Add("Plot " + (i + 1));
                }
            }
            else
            {
                String[] titles = text.Split('/');
                if (titles.Count() < _numOfPlots)
                {
                    int rest = _numOfPlots - titles.Count();
                    yAxisTitles.AddRange(titles);
                    for (int i = 0; i < rest; i++)
                    {
                        // The number is i plus the current list length; for example, "A/B" with 3
                        // plots gives A, B, "Plot 2".
                        yAxisTitles.Add("Plot " + (i + yAxisTitles.Count));
                    }
                }
                else
                {
                    yAxisTitles.AddRange(titles.Take(_numOfPlots));
                }
            }
            UpdateLegend();
        }

        private void SetLegendText(int p, string title)
        {
            // Legend row p is a StackPanel holding a color swatch and a TextBlock; only the
            // TextBlock's text is replaced.
            foreach (var item in ((StackPanel) LegendPanel.Children[p]).Children)
            {
                if (item is TextBlock check)
                {
                    check.Text = title;
                }
            }
        }

        /// <summary>
        /// Walks the titles using counter as the LegendPanel index. A direct TextBlock child gets
        /// the title; otherwise a new row with a fresh color is appended to the end of LegendPanel.
        /// </summary>
        private void UpdateLegend()
        {
            int counter = 0;
            foreach (string title in yAxisTitles)
            {
                if (LegendPanel.Children[counter] is TextBlock legend)
                {
                    legend.Text = title;
                }
                else
                {
                    var newColor = _colorHandler.GetColor();
                    AddNewLegendElement(counter+1, newColor, title,counter);
                }

                counter++;
            }
        }

        /// <summary>
        /// Builds a legend row from a 10x10 swatch in the slice color with a black border, followed
        /// by text "title - value" named "Slice" + p; for example, (1, color, "Slice 1", 5) gives
        /// "Slice 1 - 5".
        /// </summary>
        private void AddNewLegendElement(int p, Color fgColor, string title,int value)
        {
            Rectangle rect = new Rectangle();
            rect.Width = 10;
            rect.Height = 10;
            rect.Fill = new SolidColorBrush(fgColor);
            rect.Stroke = new SolidColorBrush(Colors.Black);

            TextBlock text = new TextBlock();
            text.Name = "Slice" + p;
            text.Foreground = new SolidColorBrush(Colors.Black);
            text.Text = title + " - " + value;
            text.Margin = new Thickness(10);

            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal; 
            panel.Children.Add(rect);
            panel.Children.Add(text);
            LegendPanel.Children.Add(panel);
        }

        public void SetTitle(string text)
        {
            Pie.Title.Text = text;
        }

        public string GetTitle()
        {
            return Pie.Title.Text;
        }

        public void SetNumberOfPlots(int value)
        {
            // A value of 0 is ignored and leaves the plot count unchanged.
            if (value == 0)
            {
                return;
            }

            if (_numOfPlots != value)
            {
                // Absolute difference between the old and new counts; for example, going from 5 to
                // 2 gives 3.
                int numOfPlots = _numOfPlots > value ? _numOfPlots - value : value - _numOfPlots;

                if (_numOfPlots > value)
                {
                    int add = numOfPlots;
                    int i = _slices.Count - 1;
                    // Removes items from the end of every parallel list, counting i down from the
                    // last slice so all lists stay aligned. Each slice is zeroed and removed from
                    // the chart before it is dropped.
                    while (add > 0)
                    {
                        _colors.RemoveAt(i);
                        _slices[i].Value = 0;
                        Pie.ViewPie3D.Values.Remove(_slices[i]);
                        _slices.RemoveAt(i);
                        SinkUiPanel.Children.RemoveAt(i);
                        _sinks.RemoveAt(i);
                        LegendPanel.Children.RemoveAt(i);
                        _values.RemoveAt(i);
                        _labels.RemoveAt(i);
                        add--;
                        i--;
                    }
                }
                else
                {
                    for (int i = numOfPlots; i > 0; i--)
                    {
                        // This result is discarded, so each new slice uses the second color taken
                        // in the same iteration.
                        _colorHandler.GetColor();
                        // New plots start at value 0, so the next timer tick sets their slice
                        // (created with value 1) to 0 until data arrives.
                        _values.Add(0);
                        _labels.Add("Slice");

                        Pie.BeginUpdate();
                        _colors.Add(_colorHandler.GetColor());
                        _slices.Add(new PieSlice("", _colors.Last<Color>(), 1, Pie.ViewPie3D, true));
                        Pie.EndUpdate();

                        // New sinks are named "Pie" + n, unlike the constructor's "Value" + n
                        // sinks.
                        SinkUiPanel.Children.Add(new SinkUI() {Name = "SinkUI" + _slices.Count, SinkName = "Pie" + _slices.Count});
                        _sinks.Add((SinkUI) SinkUiPanel.Children[SinkUiPanel.Children.Count - 1]);
                        // While the lists are aligned, this is the sink just added; it is hooked
                        // to AddPoints and collapsed.
                        var check = SinkUiPanel.Children[_slices.Count - 1] as SinkUI;
                        if (check != null)
                        {
                            check.RegisterReader(AddPoints);
                            check.Visibility = Visibility.Collapsed;
                        }
                        // The trailing number counts down; for example, growing from 2 to 4 adds
                        // "Pie 3 - 2" and then "Pie 4 - 1", both replaced on the next tick.
                        AddNewLegendElement(_slices.Count, _colors.Last<Color>(), "Pie " + _slices.Count,i);
                    }
                }
            }

            // Stored even when unchanged, after the lists have been resized.
            _numOfPlots = value;
        }

        public void CleanUp()
        {
            // The timer is stopped first so UpdateValue no longer touches the chart once it is
            // disposed. Every panel child is then cast to SinkUI and disconnected before the panel
            // is cleared.
            _updateTimer.Stop();
            foreach (var item in SinkUiPanel.Children)
            {
                ((SinkUI)item).DisconnectSource();
            }
            SinkUiPanel.Children.Clear();
            Pie.Dispose();
        }
    }
}
