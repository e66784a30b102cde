  /*
   * Hosts a chart in a window and draws live plots grouped under up to eight AxisControl children
   * in AxesPanel. A 50 ms DispatcherTimer drives each frame inside one BeginUpdate/EndUpdate pair:
   * it slides the X window forward, refits each Y axis to the visible data on every sixth tick,
   * and redraws every plot. Sources dropped onto the graph are coupled to new plot or string
   * controls on the first axis. The X range is shared with other windows through TimeMachine:
   * changes here are published with SetWindows, and ranges from elsewhere arrive through
   * SetWindowSize. CleanUp detaches listeners, stops the timer and disposes the chart, so it must
   * run before the graph is dropped.
   */
  using System;
  using System.Collections.Generic;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Shapes;
  using System.Windows.Threading;
  using Arction.Wpf.Charting;
  using DataVisualizerLib.Endpoints;
  using DataVisualizerLib.UI;
  using DataVisualizerLib.Utils;
  using DataVisualizerLib.Views.Graph.Plots;
  using DataVisualizerLib.Views.Graph.UI;
  using MessageBox = System.Windows.MessageBox;

  namespace DataVisualizerLib.Views.Graph
  {
    public partial class Graph
    {
      /// <summary>
      /// Static and shared by every Graph, so each new instance gets the next id (0, 1, 2, …) for
      /// its header. The counter is never decremented.
      /// </summary>
      private static int _graphCount;
      private readonly ColorHandler _colorHandler = new ColorHandler();
      private readonly MainControl _app;
      private readonly LightningChartUltimate _chart;
      private readonly int _graphId;
      /// <summary>
      /// Next axis index. It is capped at 8 by AddAxis and AddAxisBtn_Click, and reset to 0 when
      /// the panel empties.
      /// </summary>
      private int _axisCnt;
      /// <summary>
      /// State for resizing the chart by dragging the host border. _mouseY holds the last applied
      /// pointer Y in GraphContainer coordinates.
      /// </summary>
      private bool _dragging;
      private bool _mouseOver;
      private double _mouseY;
      /// <summary>
      /// Records the last scroll mode set through SetScrollMode.
      /// </summary>
      private XAxisScrollMode _scrollMode = XAxisScrollMode.Stepping;

      /// <summary>
      /// Driven by ScrollBox. It chooses whether ScrollWindow follows the newest plot sample or the
      /// TimeMachine clock.
      /// </summary>
      private bool _scrollByTime;
      private DispatcherTimer _redrawTimer;
      /// <summary>
      /// Toggled by the fit-Y checkbox handlers. When set, RedrawTick periodically calls
      /// AutoScaleWindow.
      /// </summary>
      private bool _isScrolling = true;
      private bool _isAutoScale = true;
      /// <summary>
      /// Counts timer ticks between auto-scale passes.
      /// </summary>
      private int _autoScaleCount;
      /// <summary>
      /// Set only while SetWindowSize writes the X range. If the chart raises RangeChanged during
      /// those writes, ChangedRange ignores them and does not publish the range back through
      /// TimeMachine.
      /// </summary>
      private Boolean _ignoreRangeChange;

      /// <summary>
      /// Builds and styles the chart and adds one initial axis. It then subscribes to demo mode,
      /// theme, wheel and shared-window events, and starts the redraw timer.
      /// </summary>
      public Graph(MainControl app)
      {
        InitializeComponent();
        _app = app;
        _graphId = _graphCount++;
        _window.Header = "Graph " + _graphId;
        _chart = new LightningChartUltimate();
        GraphContainer.Children.Add(_chart);
        // Batches the style changes so the chart renders once at EndUpdate.
        _chart.BeginUpdate();
        _chart.Height = 350;
        _chart.ViewXY.XAxes[0].ScrollMode = XAxisScrollMode.None;
        _chart.Title.Visible = false;
        _chart.ViewXY.XAxes[0].MajorGrid.Visible = false;
        _chart.ViewXY.XAxes[0].MinorGrid.Visible = false;
        // Starts with no series and no Y axes. Y axes come from the AxisControl children instead.
        _chart.ViewXY.PointLineSeries.Clear();
        _chart.ViewXY.YAxes.Clear();
        _chart.ViewXY.LegendBoxes[0].Visible = false;
        _chart.Title.Color = Color.FromRgb(40, 65, 65);
        _chart.ViewXY.XAxes[0].MajorGrid.Color = Color.FromRgb(0, 0, 0);
        _chart.ViewXY.XAxes[0].MinorGrid.Color = Color.FromRgb(0, 0, 0);
        _chart.ViewXY.XAxes[0].Title.Visible = false;
        _chart.ViewXY.XAxes[0].ScaleNibs.Color = Color.FromArgb(255, 255, 255, 255);
        _chart.ViewXY.XAxes[0].AxisColor = Color.FromArgb(0, 255, 255, 255);
        _chart.ChartBackground.GradientFill = GradientFill.Solid;
        _chart.ChartBackground.Color = Color.FromRgb(25, 25, 25);
        _chart.ViewXY.GraphBorderColor = Color.FromArgb(255, 255, 255, 255);
        _chart.ViewXY.GraphBackground.GradientFill = GradientFill.Linear;
        _chart.ViewXY.GraphBackground.Color = Color.FromRgb(0, 40, 40);
        _chart.ViewXY.GraphBackground.GradientColor = Color.FromRgb(0, 0, 0);
        _chart.ViewXY.ZoomPanOptions.LeftMouseButtonAction = MouseButtonAction.Zoom;
        _chart.ViewXY.ZoomPanOptions.RightMouseButtonAction = MouseButtonAction.Pan;
        _chart.ViewXY.ZoomPanOptions.MouseWheelZooming = MouseWheelZooming.None;
        _chart.EndUpdate();
        // The initial stepping interval is a tenth of the current X span. ChangedRange later
        // recomputes it as a fifteenth of each new span.
        _chart.ViewXY.XAxes[0].SteppingInterval = (_chart.ViewXY.XAxes[0].Maximum - _chart.ViewXY.XAxes[0].Minimum)/10;
        _chart.ViewXY.XAxes[0].RangeChanged += ChangedRange;

        // Index 0, bound to the shared X axis. Every axis created later in this class receives the
        // same X axis, colour handler and graph id.
        AxisControl axis = new AxisControl(_axisCnt++, _chart, _chart.ViewXY.XAxes[0], _graphId, _colorHandler, this);
        AxesPanel.Children.Add(axis);

        app.AddDemoModeHandler(SetDemoMode);
        _chart.PreviewMouseWheel += Chart_MouseWheel;

        if (RenderCapability.Tier < 2)
        {
          MessageBox.Show("HW rendering is not enabled!\n You may experience performance problems or the graph may not work at all.","Warning",MessageBoxButton.OK,MessageBoxImage.Warning);
        }

        _redrawTimer = new DispatcherTimer();
        _redrawTimer.Tick += RedrawTick;
        // 50 ms, so roughly 20 redraws per second.
        _redrawTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
        _redrawTimer.Start();

        _app.RegisterThemeListener(SetTheme);
        // Applies the current theme at once, because the listener only fires on later theme
        // changes.
        SetTheme();

        TimeMachine.AddWindowSetter(SetWindowSize);
      }

      /// <summary>
      /// Restyles the X axis and the backgrounds for the light or dark theme, then forwards the
      /// same choice to every AxisControl so their Y axes match.
      /// </summary>
      private void SetTheme()
      {
        if (_app.UseLightTheme())
        {
          _chart.Title.Color = Color.FromRgb(255, 255, 255);
          _chart.ViewXY.XAxes[0].MajorGrid.Color = Color.FromRgb(255, 255, 255);
          _chart.ViewXY.XAxes[0].MinorGrid.Color = Color.FromRgb(255, 255, 255);
          _chart.ViewXY.XAxes[0].Title.Visible = false;
          _chart.ViewXY.XAxes[0].ScaleNibs.Color = Color.FromArgb(255, 0, 0, 0);
          _chart.ViewXY.XAxes[0].AxisColor = Color.FromArgb(0, 0, 0, 0);
          _chart.ViewXY.XAxes[0].MajorDivTickStyle.Color = Color.FromRgb(0, 0, 0);
          _chart.ViewXY.XAxes[0].MinorDivTickStyle.Color = Color.FromRgb(0, 0, 0);
          _chart.ViewXY.XAxes[0].LabelsColor = Color.FromRgb(0, 0, 0);
          _chart.ChartBackground.Color = Color.FromRgb(255, 255, 255);
          _chart.ViewXY.GraphBorderColor = Color.FromArgb(255, 0, 0, 0);
          _chart.ViewXY.GraphBackground.GradientFill = GradientFill.Linear;
          _chart.ViewXY.GraphBackground.Color = Color.FromRgb(220, 220, 220);
          _chart.ViewXY.GraphBackground.GradientColor = Color.FromRgb(255, 255, 255);

          foreach (var child in AxesPanel.Children)
          {
            AxisControl axisControl = child as AxisControl;
            if (axisControl != null)
            {
              axisControl.SetTheme(true);
            }
          }
        }
        else
        {
          _chart.Title.Color = Color.FromRgb(40, 65, 65);
          _chart.ViewXY.XAxes[0].MajorGrid.Color = Color.FromRgb(0, 0, 0);
          _chart.ViewXY.XAxes[0].MinorGrid.Color = Color.FromRgb(0, 0, 0);
          _chart.ViewXY.XAxes[0].Title.Visible = false;
          _chart.ViewXY.XAxes[0].ScaleNibs.Color = Color.FromArgb(255, 255, 255, 255);
          _chart.ViewXY.XAxes[0].AxisColor = Color.FromArgb(0, 255, 255, 255);
          _chart.ViewXY.XAxes[0].MajorDivTickStyle.Color = Color.FromRgb(255, 255, 255);
          _chart.ViewXY.XAxes[0].MinorDivTickStyle.Color = Color.FromRgb(255, 255, 255);
          _chart.ViewXY.XAxes[0].LabelsColor = Color.FromRgb(255, 255, 255);
          _chart.ChartBackground.GradientFill = GradientFill.Solid;
          _chart.ChartBackground.Color = Color.FromRgb(25, 25, 25);
          _chart.ViewXY.GraphBorderColor = Color.FromArgb(255, 255, 255, 255);
          _chart.ViewXY.GraphBackground.GradientFill = GradientFill.Linear;
          _chart.ViewXY.GraphBackground.Color = Color.FromRgb(0, 40, 40);
          _chart.ViewXY.GraphBackground.GradientColor = Color.FromRgb(0, 0, 0);

          foreach (var child in AxesPanel.Children)
          {
            AxisControl axisControl = child as AxisControl;
            if (axisControl != null)
            {
              axisControl.SetTheme(false);
            }
          }
        }
      }

      /// <summary>
      /// Per-frame work. Scrolling, auto-scaling and plot redraws all happen between one
      /// BeginUpdate and EndUpdate, so the chart repaints once per tick.
      /// </summary>
      void RedrawTick(object sender, EventArgs e)
      {
        _chart.BeginUpdate();
        
        // Scrolls only if this graph's scroll box allows it and the global auto-scroll from
        // TimeMachine is on.
        if (_isScrolling && TimeMachine.GetGlobalAutoScroll())
        {
          ScrollWindow();
        }

        if (_isAutoScale)
        {
          // The counter goes 0..5 and fires on the tick that sees 5, then resets to 0. That makes
          // every sixth tick, about 300 ms at the 50 ms interval.
          if (_autoScaleCount++ >= 5)
          {
            AutoScaleWindow();
            _autoScaleCount = 0;
          }
        }

        foreach (var child in AxesPanel.Children)
        {
          AxisControl axis = child as AxisControl;
          if (axis != null)
          {
            foreach (PointPlot plot in axis.GetPlots())
            {
              plot.Redraw();
            }
          }
        }
        _chart.EndUpdate();
      }

      /// <summary>
      /// Refits each axis's Y range independently to the min and max its plots report over the
      /// visible X window. It adds a 10% margin on both sides. Example: values 0..50 give val = 5,
      /// so the axis becomes -5..55.
      /// </summary>
      private void AutoScaleWindow()
      {
        double window_min = _chart.ViewXY.XAxes[0].Minimum;
        double window_max = _chart.ViewXY.XAxes[0].Maximum;

        double minVal = 0, maxVal = 0, val;
        foreach (var child in AxesPanel.Children)
        {
          AxisControl axis = child as AxisControl;
          if (axis != null)
          {
            minVal = 0;
            maxVal = 0;
            // The first plot seeds minVal and maxVal. Without it, the starting zeros would always
            // pull the range to include 0.
            Boolean first = true;
            List<PointPlot> plots = axis.GetPlots();
            foreach (var plot in plots)
            {
              double plotMin, plotMax;
              plot.GetMinMax(window_min, window_max, out plotMin, out plotMax, false);
              
              if (plotMin < minVal || first)
              {
                minVal = plotMin;
              }
              if (plotMax > maxVal || first)
              {
                maxVal = plotMax;
              }
              first = false;
            }
            // A flat or empty range (an axis with no plots leaves 0..0) is widened to a span of 1.
            // For 0..0 this gives an axis of -0.1..1.1.
            if (maxVal - minVal < 10 * double.Epsilon)
            {
              maxVal = minVal + 1;
            }
            val = (maxVal-minVal)/(10.0);
            axis.GetAxis().Minimum = minVal - val;
            axis.GetAxis().Maximum = maxVal + val;
          }
        }
      }

      /// <summary>
      /// Slides the X window so its right edge reaches the newest time, keeping the window length.
      /// It only moves forward: if the window already extends past max, nothing changes.
      /// </summary>
      private void ScrollWindow() 
      {
        double length = _chart.ViewXY.XAxes[0].Maximum - _chart.ViewXY.XAxes[0].Minimum;
        double max = 0;

        if (!_scrollByTime)
        {
          // Scroll-by-plots mode: max is the latest timestamp of any plot. It stays 0 when there
          // are no plots, so the window does not move.
          foreach (var child in AxesPanel.Children)
          {
            AxisControl axis = child as AxisControl;
            if (axis != null)
            {
              foreach (PointPlot plot in axis.GetPlots())
              {
                double temp = plot.GetLatestTimestamp();
                if (temp > max) max = temp;
              }
            }
          }
        }
        else
        {
          // Scroll-by-time mode: the TimeMachine clock's Ticks divided by 1e7, that is, ticks
          // counted at ten million per second expressed in seconds.
          max = (TimeMachine.GetNow().Ticks)/1e7;
        }
        
        if (_chart.ViewXY.XAxes[0].Maximum < max)
        {
          _chart.ViewXY.XAxes[0].Maximum = max;
          _chart.ViewXY.XAxes[0].Minimum = max - length;
        }
      }

      /// <summary>
      /// Wheel over the plot area: LeftCtrl zooms Y, Shift zooms X, RightCtrl pans Y, and no
      /// modifier pans X. The event is marked handled so the wheel does not also scroll the
      /// surrounding view.
      /// </summary>
      private void Chart_MouseWheel(object sender, MouseWheelEventArgs e)
      {
        Point position = Mouse.GetPosition(_chart);
        if (_chart.ViewXY.IsMouseOverGraphArea((int) position.X, (int) position.Y))
        {
          // Delta is clamped to ±200, which limits how much one fast wheel event can zoom or pan.
          int delta = e.Delta;
          if (delta > 200)
            delta = 200;
          else if (delta < -200)
            delta = -200;

          if (Keyboard.IsKeyDown(Key.LeftCtrl))
          {
            // zoom Y axis
            double coord;
            _chart.ViewXY.YAxes[0].CoordToValue((float) position.Y, out coord, true);
            // Each edge moves toward the cursor by delta/600 of its distance, so the value under
            // the cursor stays fixed. Example: Y 0..100, cursor at 40, delta 120 gives min += 8
            // and max -= 12, so 8..88 with 40 still at 40%. A negative delta zooms out.
            double temp = (coord - _chart.ViewXY.YAxes[0].Minimum)/600;
            _chart.ViewXY.YAxes[0].Minimum += delta*temp;
            temp = (_chart.ViewXY.YAxes[0].Maximum - coord)/600;
            _chart.ViewXY.YAxes[0].Maximum -= delta*temp;
          }
          else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
          {
            // zoom X axis
            double coord;
            _chart.ViewXY.XAxes[0].CoordToValue((int) position.X, out coord, false, true);
            double temp = (coord - _chart.ViewXY.XAxes[0].Minimum)/600;
            _chart.ViewXY.XAxes[0].Minimum += delta*temp;
            temp = (_chart.ViewXY.XAxes[0].Maximum - coord)/600;
            _chart.ViewXY.XAxes[0].Maximum -= delta*temp;
          }
          else if (Keyboard.IsKeyDown(Key.RightCtrl))
          {
            // pan Y
            double range = (_chart.ViewXY.YAxes[0].Maximum - _chart.ViewXY.YAxes[0].Minimum)/600;
            _chart.ViewXY.YAxes[0].Minimum += delta*range;
            _chart.ViewXY.YAxes[0].Maximum += delta*range;
          }
          else
          {
            //pan X
            double range = (_chart.ViewXY.XAxes[0].Maximum - _chart.ViewXY.XAxes[0].Minimum)/600;
            _chart.ViewXY.XAxes[0].Minimum -= delta*range;
            _chart.ViewXY.XAxes[0].Maximum -= delta*range;
          }
          e.Handled = true;
        }
      }

      /// <summary>
      /// Mode 0 turns the chart's automatic Y fit off and 1 turns it on. Other values do nothing.
      /// FitYBox is updated so the checkbox matches.
      /// </summary>
      public void SetScaleMode(int mode)
      {
        switch (mode)
        {
          case 0:
            _chart.ViewXY.ZoomPanOptions.AutoYFit.Enabled = false;
            FitYBox.IsChecked = false;
            break;
          case 1:
            _chart.ViewXY.ZoomPanOptions.AutoYFit.Enabled = true;
            FitYBox.IsChecked = true;
            break;
        }
      }

      /// <summary>
      /// Mode 0 selects NoScrolling. Modes 1, 2 and 3 select ScrollByPlots with the chart's
      /// Scrolling, Stepping or Sweeping mode. Other values do nothing.
      /// </summary>
      public void SetScrollMode(int mode)
      {
        switch (mode)
        {
          case 0:
            ScrollBox.SelectedItem = NoScrolling;
            _chart.ViewXY.XAxes[0].ScrollMode = XAxisScrollMode.None;
            break;
          case 1:
            ScrollBox.SelectedItem = ScrollByPlots;
            _chart.ViewXY.XAxes[0].ScrollMode = XAxisScrollMode.Scrolling;
            _scrollMode = XAxisScrollMode.Scrolling;
            break;
          case 2:
            ScrollBox.SelectedItem = ScrollByPlots;
            _chart.ViewXY.XAxes[0].ScrollMode = XAxisScrollMode.Stepping;
            _scrollMode = XAxisScrollMode.Stepping;
            break;
          case 3:
            ScrollBox.SelectedItem = ScrollByPlots;
            _chart.ViewXY.XAxes[0].ScrollMode = XAxisScrollMode.Sweeping;
            _scrollMode = XAxisScrollMode.Sweeping;
            break;
        }
      }

      /// <summary>
      /// Demo mode hides the configuration expander and RecCtrl, and turning it off shows them
      /// again.
      /// </summary>
      private void SetDemoMode(Boolean enable)
      {
        ConfigExpander.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
        RecCtrl.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
      }

      /// <summary>
      /// Applies an X range shared through TimeMachine. It ignores calls that came from this graph,
      /// and raises _ignoreRangeChange around the writes so ChangedRange does not publish them
      /// again.
      /// </summary>
      private void SetWindowSize(Object sender, Double min, Double max)
      {
        if (sender.Equals(this)) return;
        _ignoreRangeChange = true;
        _chart.ViewXY.XAxes[0].Minimum = min;
        _chart.ViewXY.XAxes[0].Maximum = max;
        _ignoreRangeChange = false;
      }

      /// <summary>
      /// On a user or scroll change of the X range, sets the stepping interval to a fifteenth of
      /// the new span and shares the range with other windows. Example: 0..30 gives a step of 2.
      /// </summary>
      private void ChangedRange(Object obj, RangeChangedEventArgs eventArgs)
      {
        if (_ignoreRangeChange) return;
        _chart.ViewXY.XAxes[0].SteppingInterval = (eventArgs.NewMax - eventArgs.NewMin)/15;
        TimeMachine.SetWindows(this, eventArgs.NewMin, eventArgs.NewMax);
      }

      #region EventHandlers

      private void Border_DragEnter(object sender, DragEventArgs e)
      {
        // Sets a Link effect when the data lacks the "dgiviewer.source" format or the sender is
        // the event source. Otherwise the effects are left as given.
        if (!e.Data.GetDataPresent("dgiviewer.source") || sender == e.Source)
        {
          e.Effects = DragDropEffects.Link;
        }
      }

      /// <summary>
      /// A dropped source is attached to the first axis, which is created if the panel is empty.
      /// Numeric and Boolean endpoints become plots and String endpoints become string controls.
      /// Other types are ignored.
      /// </summary>
      private void Border_Drop(object sender, DragEventArgs e)
      {
        Border border = sender as Border;

        if (e.Data.GetDataPresent("dgiviewer.source") && border != null)
        {
          SourceUI source = e.Data.GetData("dgiviewer.source") as SourceUI;
          if (source != null)
          {
            AxisControl axis;
            // An empty panel always has _axisCnt at 0 (ClearAxes and RemoveAxis reset it), so
            // AddAxis can create the axis here.
            if (AxesPanel.Children.Count == 0)
            {
              axis = AddAxis();
            }
            else
            {
              axis = AxesPanel.Children[0] as AxisControl;
              if (axis == null)
                return;
            }
            // add item
            switch (source.Type)
            {
              case EndpointType.Int8:
              case EndpointType.UInt8:
              case EndpointType.Int16:
              case EndpointType.UInt16:
              case EndpointType.Int32:
              case EndpointType.UInt32:
              case EndpointType.Float:
              case EndpointType.Double:
              case EndpointType.Boolean:
                PlotControl plot = axis.AddPlot();
                Coupler.Couple(source, plot.GetSinkUI());
                break;
              case EndpointType.String:
                StringControl str = axis.AddString();
                Coupler.Couple(source, str.GetSinkUI());
                break;
            }
          }
        }
      }

      /// <summary>
      /// Starts a height-resize drag only while the pointer is over the border. Capturing the mouse
      /// keeps move and button-up events arriving after the pointer leaves the sender, which is
      /// cast as a Rectangle.
      /// </summary>
      private void HostBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
        if (_mouseOver)
        {
          _dragging = true;
          Mouse.Capture((Rectangle) sender);
          _mouseY = Mouse.GetPosition(GraphContainer).Y;
        }
      }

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
      /// Grows or shrinks the container by the vertical pointer movement and keeps the chart the
      /// same height. A move that would make the height zero or negative is skipped and _mouseY is
      /// left unchanged, so the drag keeps its anchor.
      /// </summary>
      private void HostBorder_MouseMove(object sender, MouseEventArgs e)
      {
        if (_dragging)
        {
          double delta = Mouse.GetPosition(GraphContainer).Y - _mouseY;
          if (GraphContainer.Height + delta > 0)
          {
            _mouseY = Mouse.GetPosition(GraphContainer).Y;
            GraphContainer.Height += delta;
            _chart.Height = GraphContainer.Height;
          }
        }
      }

      private void HostBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
      {
        if (_dragging)
        {
          _dragging = false;
          Mouse.Capture(null);
        }
      }

      

    #endregion

    public void ConfigOpen(Boolean open)
    {
      ConfigExpander.IsExpanded = open;
    }

    public void SetBackgroundColor(Color color)
    {
      _chart.ViewXY.GraphBackground.Color = color;
    }

    /// <summary>
    /// Lets each axis clear itself, empties the panel and resets the index counter so new axes
    /// start at 0.
    /// </summary>
    public void ClearAxes()
    {
      foreach (AxisControl axis in AxesPanel.Children) 
      {
        axis.ClearAxis();
      }
      AxesPanel.Children.Clear();
      _axisCnt = 0;
    }

    public void RemoveAxis(AxisControl axis) 
    {
      AxesPanel.Children.Remove(axis);
      if (AxesPanel.Children.Count == 0)
      {
        // Lets new axes start again from index 0 once the last axis is gone.
        _axisCnt = 0;
      }
    }

    /// <summary>
    /// Replaces the fixed "Graph n" header set by the constructor, and also shows the text as the
    /// chart title.
    /// </summary>
    public void SetTitle(String title)
    {
      _window.Header = "Time-based Graph - " + title;
      _chart.Title.Visible = true;
      _chart.Title.Text = title;
    }

    public LightningChartUltimate GetGraphObject()
    {
      return _chart;
    }

    /// <summary>
    /// Same limit and indexing as AddAxis, but the result is not returned.
    /// </summary>
    private void AddAxisBtn_Click(object sender, RoutedEventArgs e)
    {
      // Allows at most eight axes. The counter also becomes the axis index and is reset by
      // ClearAxes or when the last axis is removed.
      if (_axisCnt < 8)
      {
        AxesPanel.Children.Add(new AxisControl(_axisCnt++, _chart, _chart.ViewXY.XAxes[0], _graphId, _colorHandler, this));
      }
    }

    /// <summary>
    /// Returns null when eight axes already exist, so callers must check.
    /// </summary>
    public AxisControl AddAxis()
    {
      AxisControl axis = null;
      if (_axisCnt < 8)
      {
        axis = new AxisControl(_axisCnt++, _chart, _chart.ViewXY.XAxes[0], _graphId, _colorHandler, this);
        AxesPanel.Children.Add(axis);
      }
      return axis;
    }

    /// <summary>
    /// Releases resources first, then detaches the control from its StackPanel parent.
    /// </summary>
    private void Window_OnClose(Object sender, System.EventArgs e)
    {
      CleanUp();
      ((StackPanel)Parent).Children.Remove(this);
    }

    /// <summary>
    /// The timer is stopped before the chart is disposed so that no later RedrawTick touches a
    /// disposed chart. The theme, demo mode and window-setter unsubscriptions keep the app and
    /// TimeMachine from calling back into this graph.
    /// </summary>
    public void CleanUp() 
    {
      _app.UnregisterThemeListener(SetTheme);
      TimeMachine.RemoveWindowSetter(SetWindowSize);
      if (_redrawTimer != null)
      {
        _redrawTimer.Stop();
      }

      foreach (AxisControl axis in AxesPanel.Children) 
      {
        axis.ClearAxis();
      }
      _app.RemoveDemoModeHandler(SetDemoMode);
      AxesPanel.Children.Clear();
      GraphContainer.Children.Clear();
      _chart.Dispose();
    }

    /// <summary>
    /// Opens a modal dialog with fixed text. ShowDialog blocks until the user closes it.
    /// </summary>
    private void ConfigClick(object sender, RoutedEventArgs e)
    {
      Window window = new Window();
      window.SizeToContent = SizeToContent.Manual;
      window.MinHeight = 50;
      window.MinWidth = 50;
      BrushConverter bc = new BrushConverter();
      window.Background = (Brush) bc.ConvertFrom("#222222");
      window.Title = "Graph Config";
      window.Content = "Configure away!";
      window.ShowDialog();
    }

    private void fitY_UnChecked(Object sender, RoutedEventArgs e)
    {
      _isAutoScale = false;
    }

    private void fitY_Checked(Object sender, RoutedEventArgs e)
    {
      _isAutoScale = true;
    }

    /// <summary>
    /// Opens help through the app, with a topic key when IsAS7Extension is set and a standalone
    /// identifier otherwise.
    /// </summary>
    private void HelpZoomingButton_OnClick(Object sender, RoutedEventArgs e)
    {
      if (_app.IsAS7Extension)
        _app.LaunchContextAwareHelp("GRAPH.ZOOMINGANDPANNING");
      else
        _app.LaunchContextAwareHelpStandalone("GUID-7F1A6BC2-FA2B-4312-B98F-8CB7D027215B");
    }

    /// <summary>
    /// Maps the selection to flags read by RedrawTick: ScrollByPlots and ScrollByTime both enable
    /// scrolling with different sources, and any other item stops it.
    /// </summary>
    private void ScrollBox_SelectionChanged(Object sender, SelectionChangedEventArgs e)
    {
      Object selected = ScrollBox.SelectedItem;

      if (selected == null) return;

      if (Equals(selected, ScrollByPlots))
      {
        _scrollByTime = false;
        _isScrolling = true;
      }
      else if (Equals(selected, ScrollByTime))
      {
        _scrollByTime = true;
        _isScrolling = true;
      }
      else
      {
        _scrollByTime = false;
        _isScrolling = false;
      }
    }

    /// <summary>
    /// Widens the X range by half its span, a quarter on each side. Example: 0..100 becomes
    /// -25..125.
    /// </summary>
    private void MinusZoomButton_Click(Object sender, RoutedEventArgs e)
    {
      double range = _chart.ViewXY.XAxes[0].Maximum - _chart.ViewXY.XAxes[0].Minimum;
      _chart.ViewXY.XAxes[0].Minimum -= range/4;
      _chart.ViewXY.XAxes[0].Maximum += range/4;
    }

    /// <summary>
    /// Narrows the X range to its middle half. Example: 0..100 becomes 25..75. It is not the exact
    /// inverse of zoom out, because 25..75 zoomed out gives 12.5..87.5.
    /// </summary>
    private void PlusZoomButton_Click(Object sender, RoutedEventArgs e)
    {
      double range = _chart.ViewXY.XAxes[0].Maximum - _chart.ViewXY.XAxes[0].Minimum;
      _chart.ViewXY.XAxes[0].Minimum += range/4;
      _chart.ViewXY.XAxes[0].Maximum -= range/4;
    }

    /// <summary>
    /// Both the main-keyboard and numeric-keypad plus and minus keys reuse the zoom button
    /// handlers.
    /// </summary>
    private void Graph_OnKeyDown(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Key.OemPlus:
        case Key.Add:
          PlusZoomButton_Click(sender, new RoutedEventArgs());
          e.Handled = true;
          break;
        case Key.OemMinus:
        case Key.Subtract:
          MinusZoomButton_Click(sender, new RoutedEventArgs());
          e.Handled = true;
          break;
      }
    }
    
    }

  }
