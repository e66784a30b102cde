/*
 * Ties one scope input channel to its own Y axis, zero line and plot. Packets from SinkUi pass
 * through SampleValve to the plot's AddPoints once ConnectToPlot has run, and only while the run
 * mode is not Stopped. Each time UpdateYAxis runs, the axis shows a window Range units tall that
 * starts at -Offset, and every handler that changes Range or Offset calls it. Dragging the zero
 * line folds its position into Offset, and two check boxes decide whether the plot and the zero
 * line are drawn.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using DataVisualizerLib.UI;

namespace DataVisualizerLib.Views.Graph.UI
{
	/// <summary>
	/// Interaction logic for ChannelControl.xaml
	/// </summary>
	public partial class ChannelControl
	{
		/// <summary>
		/// Registered without metadata, so ChannelName starts as null. The other properties below
		/// likewise start at their type's default value, until the constructor sets Range and
		/// Offset.
		/// </summary>
		public static DependencyProperty ChannelNameProperty = DependencyProperty.Register("ChannelName", typeof(string), typeof(ChannelControl));

		public string ChannelName
		{
			get { return (string)GetValue(ChannelNameProperty); }
			set { SetValue(ChannelNameProperty, value); }
		}

		public static DependencyProperty ChannelColorProperty = DependencyProperty.Register("ChannelColor", typeof(Color), typeof(ChannelControl));

		public Color ChannelColor
		{
			get { return (Color)GetValue(ChannelColorProperty); }
			set { SetValue(ChannelColorProperty, value); }
		}

		public static DependencyProperty IsChannelEnabledProperty = DependencyProperty.Register("IsChannelEnabled", typeof(bool), typeof(ChannelControl));

		public bool IsChannelEnabled
		{
			get { return (bool)GetValue(IsChannelEnabledProperty); }
			set { SetValue(IsChannelEnabledProperty, value); }
		}

		/// <summary>
		/// Height of the visible Y window in axis units. The step buttons keep it between 1e-6 and
		/// 1e8, but a typed value is not clamped.
		/// </summary>
		public static DependencyProperty RangeProperty = DependencyProperty.Register("Range", typeof(double), typeof(ChannelControl));

		public double Range
		{
			get { return (double)GetValue(RangeProperty); }
			set { SetValue(RangeProperty, value); }
		}

		public static DependencyProperty IsOffsetVisibleProperty = DependencyProperty.Register("IsOffsetVisible", typeof(bool), typeof(ChannelControl));

		public bool IsOffsetVisible
		{
			get { return (bool)GetValue(IsOffsetVisibleProperty); }
			set { SetValue(IsOffsetVisibleProperty, value); }
		}

		/// <summary>
		/// The axis minimum is -Offset, so raising Offset lowers the minimum and moves the trace
		/// upward on screen.
		/// </summary>
		public static DependencyProperty OffsetProperty = DependencyProperty.Register("Offset", typeof(double), typeof(ChannelControl));

		public double Offset
		{
			get { return (double)GetValue(OffsetProperty); }
			set { SetValue(OffsetProperty, value); }
		}

		/// <summary>
		/// SampleValve reads this on every packet, and only Stopped blocks data.
		/// </summary>
		public static DependencyProperty RunModeProperty = DependencyProperty.Register("RunMode", typeof(RunControl.RunModes), typeof(ChannelControl));

		public RunControl.RunModes RunMode
		{
			get { return (RunControl.RunModes)GetValue(RunModeProperty); }
			set { SetValue(RunModeProperty, value); }
		}

		public Arction.Wpf.Charting.LightningChartUltimate Chart { get; set; }

		/// <summary>
		/// Slot this channel reports to the ChannelSynchronizer when its sink connects.
		/// </summary>
		private int ChannelIndex;
		private Arction.Wpf.Charting.Axes.AxisY Axis { get; set; }
		private Arction.Wpf.Charting.SeriesXY.ConstantLine ZeroLine { get; set; }
		private Plots.TriggeredScopePlot Plot { get; set; }
		/// <summary>
		/// Null until ConnectToPlot runs; while it is null, SampleValve drops every packet.
		/// </summary>
		private DataVisualizerLib.Endpoints.ReaderDelegate SinkReader;
		private ChannelSynchronizer Synchronizer;

		/// <summary>
		/// The SinkUi control routes every incoming packet through SampleValve, so the run mode can
		/// gate it, and a source connecting to it enables the channel. The defaults give an axis
		/// span of -10 to 290 once a plot is connected.
		/// </summary>
		public ChannelControl()
		{
			InitializeComponent();
			SinkUi.RegisterReader(SampleValve);
			SinkUi.RegisterConnectionStateChanged((sink, connected) => { if (connected) SinkUi_OnConnect(sink, null); });
			Range = 300.0;
			Offset = 10.0;
		}

		/// <summary>
		/// UpdateYAxis does nothing here unless ConnectToPlot has already supplied the axis.
		/// </summary>
		private void ChannelControl_Loaded(object sender, RoutedEventArgs e)
		{
			UpdateYAxis();
			RangeCheckBoxUnchecked(this, null); // Enter invisible state
		}

		/// <summary>
		/// Supplies the plot reader, axis, zero line and synchronizer that the other handlers use,
		/// so it must run before data is shown or the sink connects. It does not apply Range and
		/// Offset to the axis; that happens on Loaded or at the next range or offset change. Each
		/// call adds another zero-line mouse-up handler.
		/// </summary>
		public void ConnectToPlot(Plots.TriggeredScopePlot plot, AxisY axysY, ConstantLine zeroLine, int channelIndex,
		                          ChannelSynchronizer synchronizer)
		{
			ChannelIndex = channelIndex;
			Plot = plot;
			SinkReader = plot.AddPoints;
            ZeroLine = zeroLine;
            Axis = axysY;
            ZeroLine.MouseUp += ZeroLineMouseUp;
            Synchronizer = synchronizer;

		}
       
        /// <summary>
        /// Packets are discarded, not buffered, when no plot is connected or the run mode is
        /// Stopped.
        /// </summary>
        private void SampleValve(SinkUI sender, List<Packet> packet)
		{
			if (SinkReader == null)
			{
				return;
			}

			if (RunMode != RunControl.RunModes.Stopped)
			{
				SinkReader(sender, packet);
			}
		}

        /// <summary>
        /// Reads the dragged position before resetting it. With Offset 10 and Range 300 the axis
        /// runs from -10 to 290; a drop at 20 makes Offset 30 and the axis -30 to 270. The line,
        /// reset to 0, keeps its screen height but now reads zero.
        /// </summary>
        void ZeroLineMouseUp(object sender, System.Windows.Input.MouseEventArgs e)
		{
			Offset += ZeroLine.Value;
			UpdateYAxis();
			ZeroLine.Value = 0;
		}

		/// <summary>
		/// Example: Offset 50 and Range 100 give an axis from -50 to 50.
		/// </summary>
		private void UpdateYAxis()
		{
			if(Axis == null){
				return;
			}
			var range = Range;
			Axis.SetRange(-Offset, -Offset + range);
		}

        /// <summary>
        /// ZeroLine is not null-checked here because ConnectToPlot sets it together with Plot. The
        /// zero line reappears only if its own check box is also ticked.
        /// </summary>
        private void RangeCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            if (Plot != null)
            {
                Plot.SetVisibility(true);
                if (OffsetVisibleCheckBox.IsChecked == true)
                {
                    ZeroLine.Visible = true;
                }
            }
        }

        /// <summary>
        /// Hides the zero line together with the plot, whatever the offset check box says.
        /// </summary>
        private void RangeCheckBoxUnchecked(object sender, RoutedEventArgs e)
        {
            if (Plot != null)
            {
                Plot.SetVisibility(false);
            }

            if (ZeroLine != null)
            {
                ZeroLine.Visible = false;
            }
        }

        private void OffsetVisibleCheckboxChecked(object sender, RoutedEventArgs e)
        {
            if (ZeroLine != null)
            {
                ZeroLine.Visible = true;
            }
        }

        private void OffsetVisibleCheckboxUnchecked(object sender, RoutedEventArgs e)
        {
            if (ZeroLine != null)
            {
                ZeroLine.Visible = false;
            }
        }

        private void AmplitudeUpDownTextBox_StepUp(object sender, EventArgs e)
        {
            // Snaps up through ValueSnapper and caps the result at 1e8; the step-down handler puts
            // a floor of 1e-6 under it.
            Range = Math.Min(ValueSnapper.SnapUpToNearestLogaritmicStep(Range), 1e8);
            UpdateYAxis();
        }

        private void AmplitudeUpDownTextBox_OnStepDown(object sender, EventArgs e)
        {
            Range = Math.Max(ValueSnapper.SnapDownToNearestLogaritmicStep(Range), 1e-6);
            UpdateYAxis();
        }

        private void AmplitudeUpDownTextBox_ValueSet(object sender, EventArgs e)
        {
            var numberTextBox = sender as UpDownTextBox;
            if( numberTextBox != null)
            {
                try
                {
                    Range = Convert.ToDouble(numberTextBox.Value);
                    UpdateYAxis();
                }
                catch (Exception)
                {
                    
                }
            }
        }

        private void OffsetUpDownTextBox_StepUp(object sender, EventArgs e)
        {
            // Moves the window by a fifth of its height: with Range 300, each step changes Offset
            // by 60.
            Offset += Range/5.0;
            UpdateYAxis();
        }

        private void OffsetUpDownTextBox_StepDown(object sender, EventArgs e)
        {
            Offset -= Range/5.0;
            UpdateYAxis();
        }

        private void OffsetUpDownTextBox_ValueSet(object sender, EventArgs e)
        {
            var numberTextBox = sender as UpDownTextBox;
            if (numberTextBox != null)
            {
                try
                {
                    Offset = Convert.ToDouble(numberTextBox.Value);
                    UpdateYAxis();
                }
                catch (Exception)
                {
                   
                }
            }
        }

        /// <summary>
        /// Expects ConnectToPlot to have run, since Synchronizer is set only there. A disconnect
        /// never reaches this handler, so IsChannelEnabled and the synchronizer flag are not
        /// cleared by it.
        /// </summary>
        void SinkUi_OnConnect( object sender, RoutedEventArgs e )
        {
            IsChannelEnabled = true;
            Synchronizer.SetActive(ChannelIndex, true);
        }
	}
}
