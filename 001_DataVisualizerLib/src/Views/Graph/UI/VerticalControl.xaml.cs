using System;
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Views.Graph.Plots;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;

namespace DataVisualizerLib.Views.Graph.UI
{
	public partial class VerticalControl
	{
		#region Constructors

		/// <summary>
		/// Default class constructor
		/// </summary>
		public VerticalControl()
		{
			InitializeComponent();
		}

		#endregion

		#region Publics Members

		/// <summary>Dependency property</summary>
		public static DependencyProperty ChartProperty =
			DependencyProperty.Register("Chart", typeof(LightningChartUltimate), typeof(VerticalControl), null);

		/// <summary>Dependency property</summary>
		public static DependencyProperty RunModeProperty =
			DependencyProperty.Register("RunMode", typeof(RunControl.RunModes), typeof(VerticalControl), null);

		/// <summary>Chart the channels are drawn on</summary>
		public LightningChartUltimate Chart
		{
			get { return (LightningChartUltimate)GetValue(ChartProperty); }
			set { SetValue(ChartProperty, value); }
		}

		/// <summary>Current run mode</summary>
		public RunControl.RunModes RunMode
		{
			get { return (RunControl.RunModes)GetValue(RunModeProperty); }
			set { SetValue(RunModeProperty, value); }
		}

		/// <summary>Connects the four channel controls to their plots, axes and zero lines</summary>
		public void ConnectToPlot(TriggeredScopePlot p1, TriggeredScopePlot p2, TriggeredScopePlot p3, TriggeredScopePlot p4,
			AxisY y1, AxisY y2, AxisY y3, AxisY y4,
			ConstantLine z1, ConstantLine z2, ConstantLine z3, ConstantLine z4,
			ChannelSynchronizer synchronizer)
		{
			// Indices 0 to 3 must match GetChannelAmplitude and the trigger source tags. All four
			// channels share one synchronizer.
			channel1.ConnectToPlot(p1, y1, z1, 0, synchronizer);
			channel2.ConnectToPlot(p2, y2, z2, 1, synchronizer);
			channel3.ConnectToPlot(p3, y3, z3, 2, synchronizer);
			channel4.ConnectToPlot(p4, y4, z4, 3, synchronizer);
		}

		/// <summary>Returns the range of the given channel, or 0 for an unknown channel</summary>
		public double GetChannelAmplitude(int i)
		{
			// Uses the same 0 to 3 order as ConnectToPlot. Any other index gives 0, which makes a
			// trigger level step of zero.
			switch (i)
			{
				case 0:
					return channel1.Range;
				case 1:
					return channel2.Range;
				case 2:
					return channel3.Range;
				case 3:
					return channel4.Range;
				default:
					return 0d;
			}
		}

		#endregion
	}
}
