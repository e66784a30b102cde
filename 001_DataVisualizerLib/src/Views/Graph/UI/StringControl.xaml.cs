using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DataVisualizerLib.UI;
using DataVisualizerLib.Endpoints;
using Arction.Wpf.Charting.SeriesXY;

namespace DataVisualizerLib.Views.Graph.UI
{
	/// <summary>
	///  Interaction logic for StringControl.xaml
	/// </summary>
	public partial class StringControl : UserControl
	{
		private readonly AxisControl _axisControl;
		private readonly int _stringId;
		private readonly StringPlot _stringPlot;
		/// <summary>
		/// Initializes a new instance of the StringControl class.
		/// </summary>
		/// <param name="stringId">string ID within this axis: 1..n</param>
		/// <param name="color">Color of string</param>
		public StringControl(int stringId, Color color, Arction.Wpf.Charting.LightningChartUltimate chart, int graphId, int axisId, Arction.Wpf.Charting.Axes.AxisY axisY, AxisControl axCtrl)
		{
			this.InitializeComponent();
			this._stringId = stringId;
			this.TitleLbl.Content = "String " + this._stringId;
			this.StrTxt.Fill = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
			this._axisControl = axCtrl;

			//add series to chart with main axes
			_stringPlot = new StringPlot(chart, axisY, axisId, graphId, _stringId, color);

			// The name encodes graph, axis and string IDs, e.g. graph 2, axis 1, string 3 gives
			// "String Plot 2.1.3"; the label shows it while connected.
			this.SinkUi.SinkName = "String Plot " + graphId.ToString() + "." + axisId.ToString() + "." + _stringId.ToString();
			this.SinkUi.Type = EndpointType.String;
			// Data arriving at this sink is passed to the plot's AddString.
			this.SinkUi.RegisterReader(new ReaderDelegate(_stringPlot.AddString));
			this.SinkUi.RegisterConnectionStateChanged(new ConnectionStateChangedHandler(OnSinkConnectionStateChanged));
		}


		/// <summary>
		/// Returns the SinkUI element of this StringControl.
		/// </summary>
		/// <returns></returns>
		public SinkUI GetSinkUI()
		{
			return SinkUi;
		}

		/// <summary>
		/// Sets the string plot's raw mode as true when the input data is n dimensional array.
		/// </summary>
		/// <param name="mode"></param>
		public void SetRawMode(bool mode)
		{
			this._stringPlot.SetRawMode(mode);
		}

		public void OnSinkConnectionStateChanged(SinkUI sender, bool connected)
		{
			// Reverts to the same "unconnected" text the XAML sets initially.
			SourceName.Content = (connected ? SinkUi.SinkName : "unconnected");
		}

		public void SetColor(Color color)
		{
			// Plot and swatch are updated together so they show the same colour.
			this._stringPlot.SetColor(color);
			this.StrTxt.Fill = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
		}

		public void ClearString()
		{
			this.SinkUi.DisconnectSource();
			this._stringPlot.ClearString();
		}


		/// <summary>
		/// Handles click event on minus button by calling appropriate AxisControl function
		/// to remove string visual.
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">e</param>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			this.ClearString();
			this.SinkUi.DisconnectSource();
			// Runs last, after the series has been cleared and the sink disconnected.
			_axisControl.RemoveCtrl(this);
		}

		/// <summary>
		/// Opens a color picker window to allow changing of string's color on click
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">event data</param>
		private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Seeds the picker with the plot's current RGB and alpha 255; SetColor is the
			// callback, so a chosen colour updates both the plot and the swatch.
			ColorPicker f = new ColorPicker(_stringPlot.GetColor().R, _stringPlot.GetColor().G, _stringPlot.GetColor().B, 255, false, SetColor);
			f.ShowDialog();
		}
	}
}
