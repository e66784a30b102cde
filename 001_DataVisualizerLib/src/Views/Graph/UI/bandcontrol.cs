/*
 * A WPF control for one band series on a Y axis. It builds a BandPlot and registers that plot's
 * AddPoints as the reader of its numeric sink, so data from any connected source goes straight to
 * the band. The user can set lower and upper limits, change colour, toggle visibility or delete
 * the band; deleting clears the plot, disconnects the sink and removes this control through
 * AxisControl.RemoveCtrl. The limits live in the Min and Max dependency properties and reach the
 * plot only when the Set button is clicked.
 */
namespace DataVisualizerLib.Views.Graph.UI
{
    using Arction.Wpf.Charting;
    using Arction.Wpf.Charting.Axes;
    using DataVisualizerLib.Endpoints;
    using DataVisualizerLib.Views.Graph.Plots;
    using DataVisualizerLib.UI;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Shapes;

    public class BandControl : UserControl, IComponentConnector
    {
        /// <summary>
        /// Both default to 0.0; the constructor replaces them with 1 and 255. Changing them does
        /// nothing to the plot until SetButton_Click.
        /// </summary>
        public static readonly DependencyProperty MinProperty = DependencyProperty.Register("Min", typeof(double),
            typeof(BandControl), new PropertyMetadata(0.0));
        public static readonly DependencyProperty MaxProperty = DependencyProperty.Register("Max", typeof(double),
            typeof(BandControl), new PropertyMetadata(0.0));

        private readonly AxisControl _axisControl;
        private readonly int _bandId;

        private readonly BandPlot _bandPlot;
        private readonly LightningChartUltimate _chart;
        internal BandControl BandCtrl;
        internal Label TitleLbl;
        internal CheckBox VisibilityBox;
        internal Path BandPath;
        internal SinkUI SinkUi;
        internal TextBox MinTextBox;
        internal TextBox MaxTextBox;
        internal Label SourceName;
        private bool _contentLoaded;

        public BandControl(int bandId, Color color, LightningChartUltimate chart, int graphId, int axisId, AxisY axisY,
                           AxisControl axCtrl)
        {
            this.InitializeComponent();
            // WPF formats and parses bound values using an element's Language, which defaults to
            // en-US. Setting it from CurrentCulture makes numbers in this control follow the
            // user's culture.
            this.Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
            _bandId = bandId;
            _chart = chart;
            // Alpha is forced to 128 whatever the caller passed, so an opaque red becomes A=128
            // with the same R, G and B. The plot and the swatch below both use this value.
            color = Color.FromArgb(128, color.R, color.G, color.B);
            _axisControl = axCtrl;
            this.TitleLbl.Content = "Band " + _bandId;
            this.BandPath.Stroke = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));

            this.Min = 1;
            this.Max = 255;

            this.SinkUi.RegisterConnectionStateChanged(this.OnSinkConnectionStateChanged);

            // The axis is resolved by its index in YAxes, which is why AxisControl's axis id must
            // match that index.
            _bandPlot = new BandPlot(_chart, _chart.ViewXY.YAxes[axisId], axisId, graphId, _bandId, color);

            Label label = new Label();
            label.Content = "Band Plot " + graphId + "." + axisId + "." + _bandId;
            label.Foreground = new SolidColorBrush(Color.FromArgb(_bandPlot.GetColor().A, _bandPlot.GetColor().R,
                _bandPlot.GetColor().G, _bandPlot.GetColor().B));

            // For graph 2, axis 1, band 3 this gives "Band Plot 2.1.3". The same text is shown in
            // SourceName once a source connects.
            this.SinkUi.SinkName = "Band Plot " + graphId + "." + axisId + "." + _bandId;
            this.SinkUi.Type = EndpointType.Numeric;
            // Numeric data read by the sink is passed straight to the band plot.
            this.SinkUi.RegisterReader(_bandPlot.AddPoints);
        }

        public double Min
        {
            get { return (double)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }

        public double Max
        {
            get { return (double)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }

        public SinkUI GetSinkUI()
        {
            return SinkUi;
        }

        /// <summary>
        /// Shows the sink's own name when connected and "unconnected" otherwise.
        /// </summary>
        public void OnSinkConnectionStateChanged(SinkUI sender, bool connected)
        {
            SourceName.Content = (connected) ? SinkUi.SinkName : "unconnected";
        }

        /// <summary>
        /// Used as the ColorPicker callback. Unlike the constructor, it keeps whatever alpha the
        /// picker returns.
        /// </summary>
        public void SetColor(Color color)
        {
            _bandPlot.SetColor(color);
            this.BandPath.Stroke = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        public void SetTitle(string title)
        {
            _bandPlot.SetTitle(title);
        }

        /// <summary>
        /// Called by AxisControl.ClearAxis and by the delete button. Data flow stops first, then
        /// the series is cleared.
        /// </summary>
        public void ClearBand()
        {
            SinkUi.DisconnectSource();
            _bandPlot.ClearBand();
        }

        /// <summary>
        /// After clearing, the control removes itself from its parent axis panel. AxisControl's
        /// element counter is not changed.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            ClearBand();
            SinkUi.DisconnectSource();
            _axisControl.RemoveCtrl(this);
        }

        /// <summary>
        /// The picker opens with the band's current colour, alpha included, and applies the result
        /// through SetColor.
        /// </summary>
        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ColorPicker pic = new ColorPicker(_bandPlot.GetColor().R, 
                                                _bandPlot.GetColor().G, 
                                                _bandPlot.GetColor().B, 
                                                _bandPlot.GetColor().A, true, this.SetColor);
            pic.ShowDialog();
        }

        /// <summary>
        /// Inverted limits are still applied. The message tells the user that such a band covers
        /// values outside the gap: Min 200 and Max 50 means below 50 or above 200.
        /// </summary>
        private void SetButton_Click(object sender, RoutedEventArgs e)
        {
            if(this.Max < this.Min)
            {
                MessageBox.Show("When setting Max < Min, then band will be active when the input value is less than the Max value OR greater than the Min value.", "Data Visualizer");
            }
            _bandPlot.SetLimits(Min, Max);
        }

        private void VisibilityBox_Checked(object sender, RoutedEventArgs e)
        {
            // These handlers are attached while InitializeComponent runs, before _bandPlot is
            // built. A Checked event raised during loading would otherwise dereference null.
            if (_bandPlot == null) return;
            _bandPlot.SetVisibility(true);
        }

        private void VisibilityBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_bandPlot == null) return;
            _bandPlot.SetVisibility(false);
        }

        /// <summary>
        /// Loads the XAML once; _contentLoaded guards against a second load.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Uri resourceLocator = new Uri("/DataVisualizerLib;component/views/graph/ui/bandcontrol.xaml",
                                          UriKind.Relative);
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
            // Ids follow the XAML element order. Cases 3, 4, 9 and 10 also attach the event
            // handlers defined above.
            switch (connectionId)
            {
                case 1:
                    this.BandCtrl = (BandControl)target;
                    return;

                case 2:
                    this.TitleLbl = (Label)target;
                    return;

                case 3:
                    this.VisibilityBox = (CheckBox)target;
                    this.VisibilityBox.Checked += new RoutedEventHandler(this.VisibilityBox_Checked);
                    this.VisibilityBox.Unchecked += new RoutedEventHandler(this.VisibilityBox_Unchecked);
                    return;

                case 4:
                    ((Canvas)target).MouseUp += new MouseButtonEventHandler(this.Canvas_MouseUp);
                    return;

                case 5:
                    this.BandPath = (Path)target;
                    return;

                case 6:
                    this.SinkUi = (SinkUI)target;
                    return;

                case 7:
                    this.MinTextBox = (TextBox)target;
                    return;

                case 8:
                    this.MaxTextBox = (TextBox)target;
                    return;

                case 9:
                    ((Button)target).Click += new RoutedEventHandler(this.SetButton_Click);
                    return;

                case 10:
                    ((Button)target).Click += new RoutedEventHandler(this.DeleteButton_Click);
                    return;

                case 11:
                    this.SourceName = (Label)target;
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
