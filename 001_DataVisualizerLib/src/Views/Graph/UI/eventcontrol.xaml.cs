/*
 * Shows one event series on a chart axis. The constructor builds an EventPlot for the given chart
 * and Y axis. It registers the plot's AddEvent as the reader of the embedded string sink, so each
 * packet list the sink receives goes straight to the plot. SetColor keeps the swatch fill and the
 * plot color in step, and the color picker calls it back. The remove button clears the plot,
 * disconnects the sink and asks the owning AxisControl to drop this control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Views.Graph.Plots;
using DataVisualizerLib.UI;

namespace DataVisualizerLib.Views.Graph.UI
{
    /// <summary>
    /// Interaction logic for EventControl.xaml
    /// </summary>
    public partial class EventControl : UserControl
    {
        private readonly int _stringId;
        private EventPlot _eventPlot;
        private readonly AxisControl _axisControl;

        public EventControl(int stringId, Color color, LightningChartUltimate chart, int graphId, int axisId, AxisY axisY, AxisControl axCtrl)
        {
            InitializeComponent();

            _stringId = stringId;
            TitleLbl.Content = "Event " + _stringId;

            EvtTxt.Fill = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            this._axisControl = axCtrl;
            _eventPlot = new EventPlot(chart, axisY, axisId, graphId, _stringId, color);

            var clr = new Label { Content = "Event Plot " + graphId + "." + axisId + "." + _stringId };
            clr.Foreground = new SolidColorBrush(Color.FromArgb(_eventPlot.GetColor().A, _eventPlot.GetColor().R, _eventPlot.GetColor().G, _eventPlot.GetColor().B));

            // The sink name is built from the graph, axis and event ids; for example, graph 1,
            // axis 2 and id 3 give "Event Plot 1.2.3".
            SinkUi.SinkName = "Event Plot " + graphId + "." + axisId + "." + _stringId;
            SinkUi.Type = EndpointType.String;
            SinkUi.RegisterReader(_eventPlot.AddEvent);
            SinkUi.RegisterConnectionStateChanged(OnSinkConnectionStateChanged);
        }

        public SinkUI GetSinkUI()
        {
            return SinkUi;
        }
        public void OnSinkConnectionStateChanged(SinkUI sender, bool connected)
        {
            // While connected, the label shows the sink's own name; otherwise it shows
            // "unconnected".
            SourceName.Content = connected ? SinkUi.SinkName : "unconnected";
        }

        public void SetColor(Color color)
        {
            _eventPlot.SetColor(color);
            EvtTxt.Fill = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        public void ClearString()
        {
            _eventPlot.ClearEvents();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ClearString();

            SinkUi.DisconnectSource();
            _axisControl.RemoveCtrl(this);
        }

        private void Canvas_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens the picker modally with the plot's current RGB and alpha 255, and the chosen
            // color comes back through SetColor.
            var CP = new ColorPicker(_eventPlot.GetColor().R, _eventPlot.GetColor().G, _eventPlot.GetColor().B, 255, false, SetColor);
            CP.ShowDialog();
        }

    }
}
