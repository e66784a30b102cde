/*
 * Draws one data channel on a LightningChart XY view as two point-line series: a decimated trace
 * and an averaged trace that share one PlotData store. Incoming packets are queued in a locked
 * buffer by AddPoints, and a 100 ms dispatcher timer drains that buffer into PlotData. Redraw then
 * pulls the prepared arrays out of PlotData and pushes them into the series. X-axis range changes
 * are forwarded to PlotData and also kept as the current window for averages and trimming.
 * Styling, hit-testing and statistics calls all go to the two series or to PlotData.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using DataVisualizerLib.UI;
using DataVisualizerLib.Utils;

namespace DataVisualizerLib.Views.Graph.Plots
{
	public class PointPlot : IDisposable
	{
		public delegate void PointClickDelegate(double timestamp, double value);

		public delegate void PointHoverDelegate(double timestamp, double value);

		/// <summary>
		/// Passed to PlotData as the cap on samples it prepares for the visible range.
		/// </summary>
		private const int MaxSamplesOnScreen = 5000;
		private const uint IndexThreshold = 2000;
		private readonly int _axisId;

		/// <summary>
		/// Exponentially smoothed latest value, updated per sample in EmptyBufferToFile and
		/// returned by GetInstant.
		/// </summary>
		private double _filteredInstant;
		private const double InstantFactor = 0.01;
		private readonly AxisY _axisY;

		private readonly DispatcherTimer _bufferTimer;
		private readonly LightningChartUltimate _chart;
		private readonly int _graphId;
		private readonly int _plotId;
		/// <summary>
		/// Base is the darker variant with alpha forced to 25, bright the fully opaque lighter one;
		/// UpdateColor decides which one the decimated trace uses.
		/// </summary>
		private Color _baseColor;
		private Color _brightColor;
		private bool _includedInScroll = true;
		private PointLineSeries _decimatedPointLine;
		private PointLineSeries _averagePointLine;
		private bool _sampleBased;
		private bool _scale;
		private int _scaleOffset;
		/// <summary>
		/// Shared between the caller of AddPoints and the timer tick; every access is under lock on
		/// this list.
		/// </summary>
		private List<Packet> _buffer = new List<Packet>();
		private PlotData _timePlotData;

		private int _scaleDenominator = 1;
		private int _scaleNumerator = 1;
		/// <summary>
		/// Seconds between synthesized timestamps in sample-based mode; 1 / rate, so a rate of 0
		/// gives infinity.
		/// </summary>
		private double _sampleTick;
		/// <summary>
		/// Timestamp of the last synthesized sample; advanced by one tick per packet.
		/// </summary>
		private TimeSpan _samplingTime;
		private bool _showAveraged;
		private bool _showDecimated = true;
		private bool _visible = true;
		private PointHoverDelegate _pointHover;
		private PointClickDelegate _pointClick;
		/// <summary>
		/// Current visible x window, 0 to 10 until the first RangeChanged event arrives.
		/// </summary>
		private double _maxWindow = 10;
		private double _minWindow;

		public PointPlot(LightningChartUltimate chart, AxisY axisY, int axisId, int graphId, int plotId, Color color)
		{
			_chart = chart;
			_axisY = axisY;
			_graphId = graphId;
			_axisId = axisId;
			_plotId = plotId;

			// PlotData starts with the first x axis's current range, so it matches the view before
			// any range event fires.
			_timePlotData = new PlotData((float) _chart.ViewXY.XAxes[0].Minimum, (float) _chart.ViewXY.XAxes[0].Maximum,
				10000000, 100,
				MaxSamplesOnScreen);

			// Colors whose channel sum exceeds 384 count as bright: for (200,200,200) the base
			// becomes (148,148,148), and for (100,50,50) the bright one becomes (135,67,67), with
			// each channel clamped at 255.
			if (color.R + color.G + color.B > 384)
			{
				_brightColor = color;
				_baseColor = new Color
				{
					R = (byte) (color.R / 1.35),
					G = (byte) (color.G / 1.35),
					B = (byte) (color.B / 1.35),
					A = 255
				};
			}
			else
			{
				_baseColor = color;
				_brightColor = new Color
				{
					R = color.R * 1.35 > 255 ? (byte) 255 : (byte) (color.R * 1.35),
					G = color.G * 1.35 > 255 ? (byte) 255 : (byte) (color.G * 1.35),
					B = color.B * 1.35 > 255 ? (byte) 255 : (byte) (color.B * 1.35),
					A = 255
				};
			}

			// The base variant is nearly transparent, so it can sit behind the averaged trace
			// without hiding it.
			_baseColor.A = 25;

			// Data breaking is enabled so that NaN values, which EmptyBufferToFile stores for null
			// data, show as gaps instead of being joined.
			_decimatedPointLine = new PointLineSeries(_chart.ViewXY, _chart.ViewXY.XAxes[0], axisY)
			{
				Title =
				{
					Text = "Graph Plot " + graphId + "." + axisId + "." + plotId,
					HorizontalAlign = AlignmentHorizontal.Center,
					Visible = false,
					Color = color
				},
				LineStyle =
				{
					Color = _baseColor,
					Width = 2f,
					AntiAliasing = LineAntialias.Normal
				},
				PointStyle =
				{
					Color1 = _baseColor,
					Color2 = _baseColor,
					Width = 3f,
					Height = 3f,
					Shape = Shape.Circle
				},
				PointsType = PointsType.PointData,
				PointsVisible = false,
				MouseInteraction = false,
				DataBreaking =
				{
					Enabled = true
				}
			};
			_chart.ViewXY.PointLineSeries.Add(_decimatedPointLine);


			// Averaged series starts hidden; ShowAveraged turns it on.
			_averagePointLine = new PointLineSeries(_chart.ViewXY, _chart.ViewXY.XAxes[0], axisY)
			{
				Title =
				{
					Text = "Graph Plot " + graphId + "." + axisId + "." + plotId,
					HorizontalAlign = AlignmentHorizontal.Center,
					Visible = false,
					Color = _brightColor
				},
				LineStyle =
				{
					Color = _brightColor,
					Width = 2f,
					AntiAliasing = LineAntialias.Normal
				},
				PointStyle =
				{
					Color1 = _brightColor,
					Color2 = _brightColor,
					Width = 3f,
					Height = 3f,
					Shape = Shape.Circle
				},
				PointsType = PointsType.PointData,
				PointsVisible = false,
				MouseInteraction = false,
				Visible = false,
				DataBreaking =
				{
					Enabled = true
				}
			};
			_chart.ViewXY.PointLineSeries.Add(_averagePointLine);

			_bufferTimer = new DispatcherTimer();
			// Runs on the dispatcher thread, so PlotData is filled on the UI thread whatever
			// thread calls AddPoints.
			_bufferTimer.Tick += EmptyBufferToFile;
			_bufferTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
			_bufferTimer.Start();

			if (_chart.ViewXY.XAxes[0] != null)
			{
				_chart.ViewXY.XAxes[0].RangeChanged += ChangedRange;
			}

			// Starts in timestamp mode; with _sampleBased still false this only sets _sampleTick.
			SetSampleRate(0);
			UpdateColor();
		}

		/// <summary>
		/// When the averaged trace is shown, the decimated one drops to the faint base color so the
		/// bright average stands out; otherwise the decimated trace is drawn bright.
		/// </summary>
		private void UpdateColor()
		{
			Color color = _showAveraged ? _baseColor : _brightColor;

			_decimatedPointLine.LineStyle.Color = color;
			_decimatedPointLine.PointStyle.Color1 = color;
			_decimatedPointLine.PointStyle.Color2 = color;
			_decimatedPointLine.Title.Color = color;

			_averagePointLine.LineStyle.Color = _brightColor;
			_averagePointLine.PointStyle.Color1 = _brightColor;
			_averagePointLine.PointStyle.Color2 = _brightColor;
			_averagePointLine.Title.Color = _brightColor;
		}

		public void ShowDecimated(bool show)
		{
			_showDecimated = show;
			// While the plot is hidden only the flag changes; SetVisibility applies it later.
			if (_visible)
			{
				_decimatedPointLine.LineVisible = show;
				_decimatedPointLine.Visible = show;
			}

			// Invalidating makes PlotData prepare the arrays again, so the next Redraw includes or
			// drops this trace.
			_timePlotData.Invalidate();
		}


		public void ShowAveraged(bool show)
		{
			_showAveraged = show;
			if (_visible)
			{
				_averagePointLine.LineVisible = show;
				_averagePointLine.Visible = show;
			}

			UpdateColor();
			_timePlotData.Invalidate();
		}


		public long GetPointCount()
		{
			return (_timePlotData.GetCount());
		}

		public double GetValueAtX(double timestamp)
		{
			// Returns NaN rather than solving on an empty series.
			if (_decimatedPointLine.PointCount == 0)
			{
				return double.NaN;
			}

			LineSeriesValueSolveResult result = _decimatedPointLine.SolveYValueAtXValue(timestamp);

			if (result.SolveStatus != LineSeriesSolveStatus.Success)
			{
				return double.NaN;
			}

			// The solver can return a vertical span at one x; the midpoint of YMin and YMax is
			// returned.
			return (result.YMax + result.YMin) / 2;
		}

		public void RegisterPointHoverCallback(PointHoverDelegate pointHover)
		{
			_pointHover += pointHover;
			// Each registration also hooks the chart's MouseMove, and that handler reports the
			// nearest decimated point to every registered delegate.
			_chart.MouseMove += MouseOver;
		}

		public void RegisterPointClickCallback(PointClickDelegate pointClick)
		{
			_pointClick += pointClick;
			_chart.MouseDoubleClick += MouseClick;
		}

		private void MouseClick(object sender, MouseEventArgs e)
		{
			// Hit-tests only the decimated series in chart pixel coordinates, then snaps to its
			// nearest data point.
			if (_decimatedPointLine.IsMouseOver((int) e.GetPosition(_chart).X, (int) e.GetPosition(_chart).Y, false))
			{
				double xval, yval;
				int index;
				_decimatedPointLine.SolveNearestDataPointByCoord((int) e.GetPosition(_chart).X,
					(int) e.GetPosition(_chart).Y,
					out xval,
					out yval, out index);
				_pointClick(xval, yval);
			}
		}

		private void MouseOver(object sender, MouseEventArgs e)
		{
			if (_decimatedPointLine.IsMouseOver((int) e.GetPosition(_chart).X, (int) e.GetPosition(_chart).Y, false))
			{
				double xval, yval;
				int index;
				_decimatedPointLine.SolveNearestDataPointByCoord((int) e.GetPosition(_chart).X,
					(int) e.GetPosition(_chart).Y,
					out xval,
					out yval, out index);
				_pointHover(xval, yval);
			}
		}

		public void AutoFit(bool alwaysShowZero)
		{
			double maxVal, minVal;
			_decimatedPointLine.GetMinMaxFromXRange(out minVal, out maxVal, _chart.ViewXY.XAxes[0].Minimum,
				_chart.ViewXY.XAxes[0].Maximum, false);
			// Ten percent of the span is padded on each side. If the data crosses zero or zero is
			// not required, min -4 and max 6 give -5 to 7. All non-negative data, 2 to 10, gives
			// -1 to 11 so zero stays visible. All negative data, -10 to -2, gives -11 to 1.
			if ((maxVal > 0 && minVal < 0) || !alwaysShowZero)
			{
				_axisY.SetRange(minVal - (maxVal - minVal) / 10,
					maxVal + (maxVal - minVal) / 10);
			}
			else if (minVal >= 0)
			{
				_axisY.SetRange(-(maxVal / 10),
					maxVal + maxVal / 10);
			}
			else
			{
				_axisY.SetRange(minVal + minVal / 10,
					-(minVal / 10));
			}
		}

		private void ChangedRange(object obj, RangeChangedEventArgs eventArgs)
		{
			// Window bounds are kept for GetAverage() and for trimming old points in Redraw.
			_timePlotData.SetXRange(eventArgs.NewMin, eventArgs.NewMax);
			_minWindow = eventArgs.NewMin;
			_maxWindow = eventArgs.NewMax;
		}

		public void Redraw()
		{
			double[] timestamp;
			double[] values;
			double[] averageTimestamp;
			double[] averageValues;
			// When GetData returns true, the series contents are replaced with the returned
			// arrays; otherwise those arrays are appended to what is already in the series.
			if (_timePlotData.GetData(out timestamp, out values, _showDecimated,
				out averageTimestamp, out averageValues, _showAveraged))
			{
				// BeginUpdate and EndUpdate group the series changes into a single chart refresh.
				_chart.BeginUpdate();
				if (_showDecimated)
				{
					_decimatedPointLine.SetValues(timestamp, values);
					_decimatedPointLine.InvalidateData();
				}
				if (_showAveraged)
				{
					_averagePointLine.SetValues(averageTimestamp, averageValues);
					_averagePointLine.InvalidateData();
				}
				_chart.EndUpdate();
			}
			else
			{
				_chart.BeginUpdate();
				if (_showDecimated)
				{
					_decimatedPointLine.AddPoints(timestamp, values, false);
					// Appending grows the series; once it passes 10000 points, everything left of
					// the visible window is dropped.
					if (_decimatedPointLine.Points.Length > 10000)
					{
						_decimatedPointLine.DeletePointsBeforeX(_minWindow);
					}
				}

				if (_showAveraged)
				{
					_averagePointLine.AddPoints(averageTimestamp, averageValues, false);
					if (_averagePointLine.Points.Length > 10000)
					{
						_averagePointLine.DeletePointsBeforeX(_minWindow);
					}
				}
				_chart.EndUpdate();
			}
		}

		public double GetLatestTimestamp()
		{
			return (_timePlotData.GetLatestTimestamp());
		}

		public void SetThickness(int thickness)
		{
			_decimatedPointLine.LineStyle.Width = thickness;
			_averagePointLine.LineStyle.Width = thickness;
		}

		public void SetPointSize(int size)
		{
			_decimatedPointLine.PointStyle.Width = size;
			_decimatedPointLine.PointStyle.Height = size;

			_averagePointLine.PointStyle.Width = size;
			_averagePointLine.PointStyle.Height = size;
		}

		public double GetInstant()
		{
			return (_filteredInstant);
		}

		public double GetAverage()
		{
			return _timePlotData.GetAverage(_minWindow, _maxWindow);
		}

		public void GetMinMax(double min, double max, out double minValue, out double maxValue, bool fromAverage)
		{
			_timePlotData.GetMinMax(min, max, out minValue, out maxValue, fromAverage);
		}

		public double GetAverage(double min, double max)
		{
			return _timePlotData.GetAverage(min, max);
		}

		public void SetPlotVisibility(bool visible)
		{
			// Uses a non-short-circuit AND on bools; a trace stays hidden unless it is both
			// requested and enabled.
			_decimatedPointLine.LineVisible = visible & _showDecimated;
			_averagePointLine.LineVisible = visible & _showAveraged;
		}

		public void SetPointVisibility(bool visible)
		{
			_decimatedPointLine.PointsVisible = visible & _showDecimated;
			_averagePointLine.PointsVisible = visible & _showAveraged;
		}

		public void SetName(string name)
		{
			_chart.BeginUpdate();
			// Only the decimated series title changes; the averaged one keeps the name set in the
			// constructor.
			_decimatedPointLine.Title.Text = name;
			_chart.EndUpdate();
		}

		public void SetVisibility(bool visible)
		{
			_visible = visible;
			_decimatedPointLine.Visible = visible & _showDecimated;
			_averagePointLine.Visible = visible & _showAveraged;
		}

		public bool GetVisibility()
		{
			return (_visible);
		}

		public void SetColor(Color color)
		{
			// Same bright and base derivation as the constructor.
			if (color.R + color.G + color.B > 384)
			{
				_brightColor = color;
				_baseColor = new Color
				{
					R = (byte) (color.R / 1.35),
					G = (byte) (color.G / 1.35),
					B = (byte) (color.B / 1.35),
					A = 255
				};
			}
			else
			{
				_baseColor = color;
				_brightColor = new Color
				{
					R = color.R * 1.35 > 255 ? (byte) 255 : (byte) (color.R * 1.35),
					G = color.G * 1.35 > 255 ? (byte) 255 : (byte) (color.G * 1.35),
					B = color.B * 1.35 > 255 ? (byte) 255 : (byte) (color.B * 1.35),
					A = 255
				};
			}
			_baseColor.A = 25;

			_chart.BeginUpdate();
			// These colors are overwritten by UpdateColor right after, so the decimated trace ends
			// up in either the base or the bright variant.
			_decimatedPointLine.LineStyle.Color = color;
			_decimatedPointLine.PointStyle.Color1 = color;
			_decimatedPointLine.PointStyle.Color2 = color;
			_chart.EndUpdate();
			UpdateColor();
		}

		public Color GetColor()
		{
			// Reflects the color chosen by UpdateColor, not necessarily the one passed to
			// SetColor.
			return (_decimatedPointLine.LineStyle.Color);
		}

		public void SetScaling(int scaleNum, int scaleDen, int scaleOffs)
		{
			_scaleDenominator = scaleDen;
			_scaleNumerator = scaleNum;
			_scaleOffset = scaleOffs;
			// The flag is true unless the scaling is the identity (1/1, offset 0).
			if (_scaleDenominator != 1 || _scaleNumerator != 1 || _scaleOffset != 0)
			{
				_scale = true;
			}
			else
			{
				_scale = false;
			}
		}

		public void SetTimeMode(int ratenumerator, int ratedenominator)
		{
			// A numerator of 0 selects timestamp mode. A nonzero numerator with a zero denominator
			// changes nothing.
			if (ratenumerator == 0)
			{
				SetSampleRate(0);
			}
			else
			{
				if (ratedenominator != 0)
				{
					SetSampleRate(ratenumerator / (double) ratedenominator);
				}
			}
		}

		public void SetSampleRate(double rate)
		{
			_sampleTick = 1 / rate;

			// Rates below 0.001 in magnitude switch back to packet timestamps and clear the
			// decimated series, since its synthesized x values no longer match.
			if (Math.Abs(rate) < 0.001)
			{
				if (_sampleBased)
				{
					_chart.BeginUpdate();
					_decimatedPointLine.Clear();
					_chart.EndUpdate();
					_sampleBased = false;
				}
			}
			else
			{
				// Already in sample mode, only the tick changes and the synthesized timeline
				// continues from _samplingTime without restarting at now.
				if (_sampleBased)
				{
					return;
				}

				_samplingTime = TimeMachine.GetNow();
				_sampleBased = true;
			}
		}

		public double GetSampleRate()
		{
			// In timestamp mode _sampleTick is infinity, so this returns 0.
			return 1 / _sampleTick;
		}

		public void Stop()
		{
			_bufferTimer.Stop();
		}

		public void AddPoints(SinkUI sender, List<Packet> packet)
		{
			if (packet.Count <= 0)
			{
				return;
			}

			lock (_buffer)
			{
				// In sample mode each packet's own timestamp is replaced: at rate 100 the tick is
				// 0.01 s, so three packets get _samplingTime + 0.01, + 0.02 and + 0.03.
				if (_sampleBased)
				{
					var newPackets = new List<Packet>();
					foreach (Packet currentPacket in packet)
					{
						TimeSpan newTime = _samplingTime + TimeSpan.FromSeconds(_sampleTick);
						_samplingTime = newTime;
						newPackets.Add(new Packet(newTime, currentPacket.Data));
					}
					_buffer.AddRange(newPackets);
				}
				else
				{
					_buffer.AddRange(packet);
				}
			}
		}

		/// <summary>
		/// Copies the whole buffer into parallel arrays of seconds and doubles, empties the buffer,
		/// then hands the arrays to PlotData. All of this happens inside the buffer lock, so
		/// AddPoints waits until it is done.
		/// </summary>
		public void EmptyBufferToFile(object sender, EventArgs e)
		{
			lock (_buffer)
			{
				var times = new double[_buffer.Count];
				var datas = new double[_buffer.Count];

				for (int i = 0; i < _buffer.Count; i++)
				{
					times[i] = _buffer[i].TimeStamp.TotalSeconds;
					try
					{
						if (_buffer[i].Data == null)
						{
							// Null data becomes NaN, which the series draws as a gap.
							datas[i] = Double.NaN;
						}
						else
						{
							try
							{
								datas[i] = Convert.ToDouble(_buffer[i].Data);
								// One-percent smoothing: starting from 0, a steady input of 5
								// gives 0.05 after one sample and moves toward 5 over a few
								// hundred samples.
								_filteredInstant = (InstantFactor*datas[i]) + (0.99*_filteredInstant);
							}
							catch (InvalidCastException)
							{
							}
							catch (FormatException)
							{
							}
						}
					}
					catch (InvalidCastException)
					{
						datas[i] = Double.NaN;
					}
				}
				_buffer.Clear();
				lock (_timePlotData)
				{
					// A tick that found an empty buffer adds nothing to PlotData.
					if (times.Length > 0)
					{
						_timePlotData.AddValues(times, datas);
					}
				}
				times = null;
				datas = null;
			}
		}

		public void IncludeInScrolling(bool include)
		{
			_includedInScroll = include;
		}

		public void ClearLine()
		{
			// Stops the timer and detaches both series but, unlike Dispose, leaves the range
			// handler and PlotData in place.
			Stop();
			_chart.ViewXY.PointLineSeries.Remove(_decimatedPointLine);
			_chart.ViewXY.PointLineSeries.Remove(_averagePointLine);
		}

		#region Destructor

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose(bool disposing)
		{
			// Chart objects and the buffer are touched only on explicit disposal; the finalizer
			// path only disposes PlotData.
			if (disposing)
			{
				Stop();
				if (_chart.ViewXY.XAxes[0] != null)
				{
					_chart.ViewXY.XAxes[0].RangeChanged -= ChangedRange;
				}

				_chart.ViewXY.PointLineSeries.Remove(_decimatedPointLine);
				_chart.ViewXY.PointLineSeries.Remove(_averagePointLine);
				_buffer.Clear();
				_buffer = null;
			}

			_timePlotData.Dispose();
			_timePlotData = null;
		}

		~PointPlot()
		{
			Dispose(false);
		}

		#endregion
	}
}
