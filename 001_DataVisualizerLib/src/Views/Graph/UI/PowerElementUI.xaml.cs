/*
 * Builds a panel for one power element: a group box with window-average and instant current
 * readouts, plus current and voltage point plots on a shared LightningChart, each tied to its own
 * Y axis. A 500 ms timer refreshes both readouts from the current plot. Range changes on the
 * current axis store the new bounds and restart a 250 ms timer. Each time that timer ticks, it
 * rebuilds the tick labels in mA, μA or nA, but only once a bound has moved by more than a tenth
 * of the span. Close stops the refresh timer and disposes both plots.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.Graph.Plots;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.PointsAndFigures;
using Microsoft.Win32;

namespace DataVisualizerLib.Views.Graph.UI
{
	/// <summary>
	/// Interaction logic for PowerElementUI.xaml
	/// </summary>
	public partial class PowerElementUI : UserControl
	{
		/// <summary>
		/// These hold the user's choices so that PowerElementUI_IsVisibleChanged can restore them
		/// after the control has been hidden.
		/// </summary>
		private bool _currentVisibility = true;
		private bool _voltageVisibility = true;

		private PowerDisplayControl _currentDisplay;
		private PowerDisplayControl _instantCurrentDisplay;
		private PowerDisplayControl _voltageDisplay;

		private LightningChartUltimate _chart;
		private PointPlot _currentPlot;
		private PointPlot _voltagePlot;

		private readonly DispatcherTimer _axisScaleTimer;
		private readonly DispatcherTimer _updateTimer;

		private AxisY _axisYC;
		private AxisY _axisYV;

		/// <summary>
		/// These hold the latest axis bounds from AddCustomTicks, which UpdateAxisScaleTick reads.
		/// </summary>
		private double _ymin;
		private double _ymax;
		/// <summary>
		/// These are the bounds at which ticks were last built. Starting at MinValue makes the
		/// first check see a large shift and build the ticks.
		/// </summary>
		private double _yminWhenScaleUpdated = Double.MinValue;
		private double _ymaxWhenScaleUpdated = Double.MinValue;

		public PowerElementUI(LightningChartUltimate chart, AxisY axisYC, AxisY axisYV, System.Windows.Media.Color color, string header)
		{
			this.InitializeComponent();
			this.IsVisibleChanged += PowerElementUI_IsVisibleChanged;

			_chart = chart;
			_axisYC = axisYC;
			_axisYV = axisYV;

			_currentDisplay = new PowerDisplayControl(PowerDisplayControl.PowerDisplayType.Current);
			_instantCurrentDisplay = new PowerDisplayControl(PowerDisplayControl.PowerDisplayType.Current);

			StackPanel st = new StackPanel() { Orientation = Orientation.Horizontal };
			GroupBox groupBox = new GroupBox();
			groupBox.Header = header;
			groupBox.Margin = new Thickness(3);

			StackPanel panel = new StackPanel() { Orientation = Orientation.Vertical, Margin = new Thickness(3) };
			TextBlock averageLabel = new TextBlock() {Text = "Window Average"};
			panel.Children.Add(averageLabel);
			panel.Children.Add(_currentDisplay);

			StackPanel istack = new StackPanel() { Orientation = Orientation.Vertical, Margin = new Thickness(3) };
			TextBlock instantLabel = new TextBlock() { Text = "Instant" };
			istack.Children.Add(instantLabel);
			istack.Children.Add(_instantCurrentDisplay);

			st.Children.Add(panel);
			st.Children.Add(istack);
			
			groupBox.Content = st;
			st.VerticalAlignment = VerticalAlignment.Bottom;
			PowerStack.Children.Add(groupBox);

			_currentPlot = new PointPlot(_chart, _axisYC, 0, 0, 0, color);
			_voltagePlot = new PointPlot(_chart, _axisYV, 0, 0, 0, color);

			_axisYC.RangeChanged += ChangedYRange;
			_axisYC.AutoFormatLabels = false;
			_axisYC.CustomTicksEnabled = true;
			// _axisScaleTimer is still null here, so AddCustomTicks builds the first ticks at once
			// instead of through the timer.
			AddCustomTicks(_axisYC.Minimum, _axisYC.Maximum);

			_updateTimer = new DispatcherTimer();
			_updateTimer.Tick += UpdateCurrentDisplay;
			_updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 500); //2 times a sec
			_updateTimer.Start();

			_axisScaleTimer = new DispatcherTimer();
			_axisScaleTimer.Tick += UpdateAxisScaleTick;
			// This timer is not started here. AddCustomTicks starts it on each range change.
			_axisScaleTimer.Interval = new TimeSpan(0, 0, 0, 0, 250); //4 times a sec
		}

		/// <summary>
		/// Set the title color for the display.
		/// </summary>
		/// <param name="color"></param>
		public void SetUITitleColor(Color color)
		{
			// This relies on the constructor having added the group box as the first child of
			// PowerStack.
			GroupBox box = PowerStack.Children[0] as GroupBox;
			if (box == null)
				return;

			box.Foreground = new SolidColorBrush(color);
		}

		/// <summary>
		/// Set the segment text color for each numeric display.
		/// This is the main text color.
		/// </summary>
		/// <param name="color"></param>
		public void SetUISegmentColor(Color color)
		{
			_instantCurrentDisplay.SetColor(color);
			_currentDisplay.SetColor(color);
		}

		public void SetPlotColor(Color color)
		{
			_currentPlot.SetColor(color);
			_voltagePlot.SetColor(color);
		}

		public void ShowDecimated(bool show)
		{
			_currentPlot.ShowDecimated(show);
		}

		public void ShowAveraged(bool show)
		{
			_currentPlot.ShowAveraged(show);
		}

		public double GetLatestTimestamp()
		{
			double current = _currentPlot.GetLatestTimestamp();
			double voltage = _voltagePlot.GetLatestTimestamp();
			return voltage > current ? voltage : current;
		}

		public void Redraw()
		{
			_currentPlot.Redraw();
			_voltagePlot.Redraw();
		}

		public void ShowCurrentPlot(bool show)
		{
			_currentVisibility = show;
			_currentPlot.SetVisibility(_currentVisibility);
		}

		public void ShowVoltagePlot(bool show)
		{
			_voltageVisibility = show;
			_voltagePlot.SetVisibility(_voltageVisibility);
		}

		private void PowerElementUI_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Hiding the control hides both plots. Showing it again restores the stored flags
			// instead of forcing the plots visible.
			if (!this.IsVisible)
			{
				_currentPlot.SetVisibility(false);
				_voltagePlot.SetVisibility(false);
			}
			else
			{
				_currentPlot.SetVisibility(_currentVisibility);
				_voltagePlot.SetVisibility(_voltageVisibility);
			}
		}

		public void AutoFit()
		{
			_currentPlot.AutoFit(true);
			_voltagePlot.AutoFit(true);
		}

		public void Close()
		{
			// The refresh timer is stopped first because its tick reads _currentPlot, which is
			// disposed next.
			_updateTimer.Stop();
			_currentPlot.Dispose();
			_voltagePlot.Dispose();
		}

		private void UpdateAxisScaleTick(object sender, EventArgs e)
		{
			try { 
				double delta = _ymax - _ymin;
				// Example: for a range of 0 to 0.01 the threshold is 0.001, so smaller bound moves
				// leave the ticks unchanged.
				if (Math.Abs(_ymax - _ymaxWhenScaleUpdated) > delta / 10 || Math.Abs(_ymin - _yminWhenScaleUpdated) > delta / 10)
				{
					_ymaxWhenScaleUpdated = _ymax;
					_yminWhenScaleUpdated = _ymin;

					if (_axisScaleTimer != null)
					{
						// The timer is stopped only after a rebuild. While the shift stays under
						// the threshold, it keeps ticking every 250 ms.
						_axisScaleTimer.Stop();
					}

					// This is the number of decimals in the tick spacing. A span of 0.01 gives a
					// spacing of 0.001, so digits is 3.
					int digits = (int)Math.Round(-Math.Log10(delta / 10));
					// The count is capped at 14 decimals, and the span is narrowed to 1e-14 to
					// match.
					if (digits > 14) // Stop slipping below 16 significant digits in the minimum.
					{
						//Refit min and max
						digits = 14;
						_ymax = _ymin + Math.Pow(10, -14);
					}

					// A spacing of about 0.32 or more gives digits of 0 or less, and the existing
					// ticks are then left as they are.
					if (digits > 0)
					{
						_axisYC.CustomTicks.Clear();
						// The spacing is rounded to one more decimal than the starting tick.
						double delta2 = Math.Round((_ymax - _ymin) / 10, digits + 1);
						double curr = Math.Round(_ymin, digits); //double, above has double + 1 decimals
						// This is true when |curr| lies strictly between 0 and two spacings. For
						// example, curr 0.001 with spacing 0.001 snaps to 0.
						if (Math.Abs(Math.Abs(curr) - delta2) < delta2) //Cleans up the zero if within the zero spacing boundary
						{
							curr = 0;
						}

						// Labels are scaled by 1e3 and rounded to digits-2 decimals, e.g. digits 3
						// gives one decimal, as in "2mA".
						if (digits <= 3) //milliamp (>0.001)
						{
							while (curr < _ymax)
							{
								_axisYC.CustomTicks.Add(
									new CustomAxisTick(_axisYC, curr, Math.Round(curr * 1e3, digits >= 2 ? digits - 2 : 0) + "mA")); //y*e-3 so round to higher precision (minus the units difference) than tick spacing
								curr += delta2;
							}
						}
						else if (digits <= 6) //microamp (>1e-6)
						{
							while (curr < _ymax)
							{
								_axisYC.CustomTicks.Add(
									new CustomAxisTick(_axisYC, curr, Math.Round(curr * 1e6, digits >= 5 ? digits - 5 : 0) + "μA")); //y*e-6 so round to higher precision (minus the units difference) than tick spacing
								curr += delta2;
							}
						}
						else //nanoamp
						{
							while (curr < _ymax)
							{
								_axisYC.CustomTicks.Add(
									new CustomAxisTick(_axisYC, curr, Math.Round(curr * 1e9, digits >= 8 ? digits - 8 : 0) + "nA"));
								curr += delta2;
							}
						}
						// The chart redraws the rebuilt tick list only after this call.
						_axisYC.InvalidateCustomTicks();
					}
				}
			}
			catch (AccessViolationException f)
			{
				// The error is reported to the user and then rethrown, so the exception still
				// propagates.
				MessageBox.Show(String.Format("Unrecoverable error when updating axis scales:\n\n{0}\n\n{1}", f.Message, f.StackTrace),
					"Data Visualizer Error", MessageBoxButton.OK, MessageBoxImage.Error);
				throw;
			}
		}

		//Picks number of ticks for display based on the current chart 
		private void AddCustomTicks(double min, double max)
		{
			_ymin = min;
			_ymax = max;
			// Restarting the timer on each call delays the rebuild until 250 ms after the latest
			// range change.
			if (_axisScaleTimer != null)
			{
				_axisScaleTimer.Stop();
				_axisScaleTimer.Start();
			}
			else
			{
				UpdateAxisScaleTick(this, null);
			}
		}

		public bool HasCurrentData()
		{
			return _currentPlot.GetPointCount() > 0;
		}

		public bool HasVoltageData()
		{
			return _voltagePlot.GetPointCount() > 0;
		}

		private void ChangedYRange(object obj, RangeChangedEventArgs eventArgs)
		{
			AddCustomTicks(eventArgs.NewMin, eventArgs.NewMax);
		}

		private void autoButton_Click(object sender, RoutedEventArgs e)
		{
			// Only the current plot is refitted here. AutoFit refits both.
			_currentPlot.AutoFit(true);
		}

		public void GetMinMaxCurrent(double min, double max, out double minValue, out double maxValue, bool fromAverage)
		{
			_currentPlot.GetMinMax(min, max, out minValue, out maxValue, fromAverage);
		}

		public void GetMinMaxVoltage(double min, double max, out double minValue, out double maxValue)
		{
			_voltagePlot.GetMinMax(min, max, out minValue, out maxValue, false);
		}

		public double GetAverageCurrent(double min, double max)
		{
			return _currentPlot.GetAverage(min, max);
		}

		public double GetAverageVoltage(double min, double max)
		{
			return _voltagePlot.GetAverage(min, max);
		}

		public void UpdateCurrentDisplay(object sender, EventArgs e)
		{
			// Both readouts come from the current plot.
			_currentDisplay.SetValue(_currentPlot.GetAverage());
			_instantCurrentDisplay.SetValue(_currentPlot.GetInstant());
		}

		public void AddCurrentData(SinkUI sender, List<Packet> packet)
		{
			// Empty packet lists are dropped before they reach the plot.
			if (packet.Count == 0)
				return;

			_currentPlot.AddPoints(sender, packet);
		}

		public void AddVoltageData(SinkUI sender, List<Packet> packet)
		{
			if (packet.Count == 0)
				return;

			_voltagePlot.AddPoints(sender, packet);
		}

		public double GetCurrentAtX(double timestamp)
		{
			return _currentPlot.GetValueAtX(timestamp);
		}

		public double GetVoltageAtX(double timestamp)
		{
			return _voltagePlot.GetValueAtX(timestamp);
		}
	}
}
