/*
 * A WPF control that owns one Y axis on a shared LightningChart XY view and holds the element
 * controls drawn against it (plots, bands, strings, horizontal cursors, events) in a vertical
 * panel. The constructor loads the XAML, creates the axis with a fixed -5..260 range and dark
 * colours, adds it to the chart and hooks the three template sinks. When a source is connected to
 * one of those sinks, a matching element control is created, the source is rewired to that
 * control's own sink, and the template sink is disconnected again. Each new element takes the
 * running _elementCnt as its id and a colour from the shared ColorHandler. ClearAxis tears all
 * elements down and takes the axis off the chart; the delete button also asks the owning Graph to
 * drop this control.
 */
namespace DataVisualizerLib.Views.Graph.UI
{
    using Arction.Wpf.Charting;
    using Arction.Wpf.Charting.Axes;
    using Arction.Wpf.Charting.Titles;
    using DataVisualizerLib.Endpoints;
    using DataVisualizerLib.Views.Graph.Plots;
    using DataVisualizerLib.UI;
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media;

    public class AxisControl : UserControl, IComponentConnector
    {
        /// <summary>
        /// Shown in the axis title and expander header and passed to every element. BandControl
        /// looks up its axis as chart.ViewXY.YAxes[axisId] rather than using the AxisY it is given,
        /// so this id must equal this axis's index in that collection.
        /// </summary>
        private readonly int _axisId;
        private readonly AxisX _axisX;
        private readonly AxisY _axisY;
        private readonly LightningChartUltimate _chart;
        private readonly ColorHandler _colorHandler;
        private readonly Graph _graph;
        private readonly int _graphId;
        /// <summary>
        /// Id for the next element. It grows by one on every add and is never decremented or reset,
        /// so ids are not reused: after adding elements 0 and 1 and deleting 0, the next element
        /// still gets 2.
        /// </summary>
        private int _elementCnt;
        /// <summary>
        /// Set by IComponentConnector.Connect while the XAML loads.
        /// </summary>
        internal Expander Exp;
        internal StackPanel Axis0Panel;
        internal SinkUI NewPlotSink;
        internal SinkUI NewBandSink;
        internal SinkUI NewStringSink;
        private bool _contentLoaded;

        public AxisControl(int axisId, LightningChartUltimate chart, AxisX axisX, int graphId, ColorHandler colorHandler, Graph graph)
        {
            // Must run first: Exp and the three sinks are assigned during loading, and the lines
            // below dereference them.
            this.InitializeComponent();
            _axisId = axisId;
            _chart = chart;
            _graphId = graphId;
            _colorHandler = colorHandler;
            _axisX = axisX;
            _graph = graph;
            // Initial range only. SetRange replaces it, and AllowAutoYFit is enabled below.
            _axisY = new AxisY(this._chart.ViewXY)
            {
                Minimum = -5,
                Maximum = 260
            };
            // These match the dark branch of SetTheme, but tick colours, label colour and title
            // shadow keep the chart defaults until SetTheme is called.
            this._axisY.MajorGrid.Color = Color.FromRgb(0, 0, 0);
            this._axisY.MinorGrid.Color = Color.FromRgb(0, 0, 0);
            this._axisY.AxisColor = Color.FromRgb(150, 150, 150);
            this._axisY.ScaleNibs.Color = Color.FromRgb(0xff, 0xff, 0xff);
            this._axisY.Title.MouseHighlight = MouseOverHighlight.None;
            this._axisY.Title.MouseInteraction = false;
            this._axisY.Title.MoveByMouse = false;
            this._axisY.Title.Text = "Axis " + _axisId;
            this._axisY.Title.Color = Color.FromRgb(0xff, 0xff, 0xff);
            this._axisY.AllowAutoYFit = true;
            this._axisY.MajorGrid.Visible = false;
            this._axisY.MinorGrid.Visible = false;

            // The axis joins YAxes before any element is created, so index lookups by axis id
            // succeed.
            _chart.ViewXY.YAxes.Add(_axisY);

            this.Exp.Header = "Axis " + _axisId;

            // Each handler turns a connection on its template sink into a new element of that
            // kind.
            this.NewPlotSink.RegisterConnectionStateChanged(new ConnectionStateChangedHandler(this.OnNewPlotSinkConnectionStateChanged));
            this.NewBandSink.RegisterConnectionStateChanged(new ConnectionStateChangedHandler(this.OnNewBandSinkConnectionStateChanged));
            this.NewStringSink.RegisterConnectionStateChanged(new ConnectionStateChangedHandler(this.OnNewStringSinkConnectionStateChanged));
        }

        /// <summary>
        /// light = true gives black axis, ticks, labels and title with white grids and no title
        /// shadow; false restores the dark set with a grey axis line, white text and a
        /// high-contrast shadow. The grids are hidden by the constructor, so their colours show
        /// only if made visible.
        /// </summary>
        public void SetTheme(bool light)
        {
            if (light == true)
            {
                this._axisY.MajorGrid.Color = Color.FromRgb(255, 255, 255);
                this._axisY.MinorGrid.Color = Color.FromRgb(255, 255, 255);
                this._axisY.AxisColor = Color.FromRgb(0, 0, 0);
                this._axisY.ScaleNibs.Color = Color.FromRgb(0, 0, 0);
                this._axisY.Title.Color = Color.FromRgb(0, 0, 0);
                this._axisY.Title.Shadow.Style = TextShadowStyle.Off;
                this._axisY.MajorDivTickStyle.Color = Color.FromRgb(0, 0, 0);
                this._axisY.MinorDivTickStyle.Color = Color.FromRgb(0, 0, 0);
                this._axisY.LabelsColor = Color.FromRgb(0, 0, 0);
            }
            else
            {
                this._axisY.MajorGrid.Color = Color.FromRgb(0, 0, 0);
                this._axisY.MinorGrid.Color = Color.FromRgb(0, 0, 0);
                this._axisY.AxisColor = Color.FromRgb(150, 150, 150);
                this._axisY.ScaleNibs.Color = Color.FromRgb(0xff, 0xff, 0xff);
                this._axisY.Title.Color = Color.FromRgb(0xff, 0xff, 0xff);
                this._axisY.Title.Shadow.Style = TextShadowStyle.HighContrast;
                this._axisY.MajorDivTickStyle.Color = Color.FromRgb(0xff, 0xff, 0xff);
                this._axisY.MinorDivTickStyle.Color = Color.FromRgb(0xff, 0xff, 0xff);
                this._axisY.LabelsColor = Color.FromRgb(0xff, 0xff, 0xff);
            }
        }

        /// <summary>
        /// Ignores both arguments and tests NewPlotSink.IsConnected instead. Any state change
        /// raised by the DisconnectSource below therefore finds it false and creates nothing.
        /// </summary>
        public void OnNewPlotSinkConnectionStateChanged(SinkUI sender, bool connected)
        {
            if (this.NewPlotSink.IsConnected)
            {
                PlotControl ctrl = new PlotControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId,
                    _axisId, _axisY, this);
                Axis0Panel.Children.Add(ctrl);
                _elementCnt++;

                // The source gains the new control's sink and that sink connects back to it. Only
                // then is the template disconnected, so the source keeps feeding the new plot.
                NewPlotSink.GetSource().AddSink(ctrl.GetSinkUI());
                ctrl.GetSinkUI().Connect(NewPlotSink.GetSource());

                NewPlotSink.DisconnectSource();
            }
        }

        /// <summary>
        /// Same sequence as the plot handler, producing a BandControl.
        /// </summary>
        public void OnNewBandSinkConnectionStateChanged(SinkUI sender, bool connected)
        {
            if (this.NewBandSink.IsConnected)
            {
                BandControl ctrl = new BandControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId, _axisId,
                    _axisY, this);
                Axis0Panel.Children.Add(ctrl);
                _elementCnt++;

                NewBandSink.GetSource().AddSink(ctrl.GetSinkUI());
                ctrl.GetSinkUI().Connect(NewBandSink.GetSource());

                NewBandSink.DisconnectSource();
            }
        }

        /// <summary>
        /// Same sequence as the plot handler, producing a StringControl.
        /// </summary>
        public void OnNewStringSinkConnectionStateChanged(SinkUI sender, bool connected)
        {
            if (this.NewStringSink.IsConnected)
            {
                StringControl ctrl = new StringControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId,
                    _axisId, _axisY, this);
                Axis0Panel.Children.Add(ctrl);
                _elementCnt++;

                NewStringSink.GetSource().AddSink(ctrl.GetSinkUI());
                ctrl.GetSinkUI().Connect(NewStringSink.GetSource());

                NewStringSink.DisconnectSource();
            }
        }

        public AxisY GetAxis()
        {
            return _axisY;
        }

        /// <summary>
        /// Writes both limits as given; the order of min and max is not checked.
        /// </summary>
        public void SetRange(double min, double max)
        {
            _axisY.Minimum = min;
            _axisY.Maximum = max;
        }

        public void SetTitle(string title)
        {
            _axisY.Title.Text = title;
        }

        /// <summary>
        /// Changes only the title and axis-line colours. A later SetTheme call overwrites both.
        /// </summary>
        public void SetColor(Color color)
        {
            _axisY.Title.Color = color;
            _axisY.AxisColor = color;
        }

        /// <summary>
        /// Collects only PlotControl children, in panel order. Bands, strings, cursors and events
        /// are skipped.
        /// </summary>
        public List<PointPlot> GetPlots()
        {
            List<PointPlot> plots = new List<PointPlot>();
            foreach (object elem in Axis0Panel.Children)
            {
                PlotControl ctrl = elem as PlotControl;
                if (ctrl != null)
                {
                    plots.Add(ctrl.GetPlot());
                }
            }

            return plots;
        }

        /// <summary>
        /// Code-side way to add a plot; returns the control so the caller can configure it further.
        /// </summary>
        public PlotControl AddPlot()
        {
            PlotControl ctrl = new PlotControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId, _axisId, _axisY,
                this);
            Axis0Panel.Children.Add(ctrl);
            _elementCnt++;

            return ctrl;
        }

        private void AddPlotBtn_Click(object sender, RoutedEventArgs e)
        {
            Axis0Panel.Children.Add(new PlotControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId, _axisId,
                _axisY, this));
            _elementCnt++;
        }

        public StringControl AddString()
        {
            StringControl ctrl = new StringControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId, _axisId,
                _axisY, this);
            Axis0Panel.Children.Add(ctrl);
            _elementCnt++;

            return ctrl;
        }

        private void AddStringBtn_Click(object sender, RoutedEventArgs e)
        {
            Axis0Panel.Children.Add(new StringControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId, _axisId,
                _axisY, this));
            _elementCnt++;
        }

        /// <summary>
        /// The only element type that also receives the X axis.
        /// </summary>
        public HCursorControl AddHorizCursor()
        {
            HCursorControl ctrl = new HCursorControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId, _axisId,
                _axisY, _axisX, this);
            Axis0Panel.Children.Add(ctrl);
            _elementCnt++;

            return ctrl;
        }

        private void AddHorizCursorBtn_Click(object sender, RoutedEventArgs e)
        {
            Axis0Panel.Children.Add(new HCursorControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId,
                _axisId, _axisY, _axisX, this));
            _elementCnt++;
        }

        public BandControl AddBand()
        {
            BandControl ctrl = new BandControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId, _axisId, _axisY,
                this);
            Axis0Panel.Children.Add(ctrl);
            _elementCnt++;

            return ctrl;
        }

        private void AddBandBtn_Click(object sender, RoutedEventArgs e)
        {
            Axis0Panel.Children.Add(new BandControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId, _axisId, _axisY, this));
            _elementCnt++;
        }

        public EventControl AddEvent()
        {
            EventControl ctrl = new EventControl(_elementCnt, _colorHandler.GetColor(), _chart, _graphId, _axisId,
                _axisY, this);
            Axis0Panel.Children.Add(ctrl);
            _elementCnt++;

            return ctrl;
        }

        /// <summary>
        /// Each element first releases its own chart resources, then the panel is emptied and the Y
        /// axis is removed from the chart's YAxes.
        /// </summary>
        public void ClearAxis()
        {
            foreach (object obj in Axis0Panel.Children)
            {
                if (obj is PlotControl)
                    (obj as PlotControl).ClearPlot();

                if (obj is BandControl)
                    (obj as BandControl).ClearBand();

                if (obj is StringControl)
                    (obj as StringControl).ClearString();

                if (obj is HCursorControl)
                    (obj as HCursorControl).ClearPlot();

                if (obj is EventControl)
                    (obj as EventControl).ClearString();
            }

            // Done after the loop, so the collection does not change while it is being enumerated.
            Axis0Panel.Children.Clear();
            _chart.ViewXY.YAxes.Remove(_axisY);
        }

        /// <summary>
        /// Only detaches the control from the panel. The caller must clear its series first, as
        /// BandControl.DeleteButton_Click does.
        /// </summary>
        public void RemoveCtrl(UIElement ctrl)
        {
            Axis0Panel.Children.Remove(ctrl);
        }

        /// <summary>
        /// Wired to the XAML button with connection id 7; clears this axis, then has the Graph
        /// remove this control.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ClearAxis();
            _graph.RemoveAxis(this);
        }

        /// <summary>
        /// Loads the XAML once; _contentLoaded guards against a second load.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            Uri resourceLocator = new Uri("/DataVisualizerLib;component/views/graph/ui/axiscontrol.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate _CreateDelegate(Type delegateType, string handler)
        {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Connection ids follow the order of named or event-bearing elements in the XAML. Ids
            // 6 and 7 are buttons whose Click events are hooked here.
            switch (connectionId)
            {
                case 1:
                    this.Exp = (Expander)target;
                    return;

                case 2:
                    this.Axis0Panel = (StackPanel)target;
                    return;

                case 3:
                    this.NewPlotSink = (SinkUI)target;
                    return;

                case 4:
                    this.NewBandSink = (SinkUI)target;
                    return;

                case 5:
                    this.NewStringSink = (SinkUI)target;
                    return;

                case 6:
                    ((Button)target).Click += new RoutedEventHandler(this.AddHorizCursorBtn_Click);
                    return;

                case 7:
                    ((Button)target).Click += new RoutedEventHandler(this.Button_Click);
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
