using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;

using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;

using DataVisualizerLib.UI;

namespace DataVisualizerLib.Views.Graph.Plots
{
    /// <summary>
    /// Handler for a plot of scrolling data over time as points on LightningChart Ultimate.
    /// </summary>
    public class SamplePlot
    {
        #region Fields
        // Timer used to update the graph
        private readonly DispatcherTimer _updateTimer;

        // The chart this plot is on
        protected LightningChartUltimate _chart;

        // The last time the chart was updated
        private DateTime _lastRedraw;

        /// <summary>
        /// The list of point arrays to be added to the sample series in the chart.
        /// When the chart is next updated, these points are added and the list is cleared.
        /// </summary>
        protected readonly List<double[]> _pointBuffer = new List<double[]>();

        // The sample series in the chart
        protected SampleDataSeries _sampleSeries;

        // Boolean to tell whether or not to scale the data
        // before plotting the points
        private bool _scale;

        /// <summary>
        /// Factor by which to scale the data
        /// </summary>
        private int _scaleDenominator = 1;
        private int _scaleNumerator = 1;

        private int _scaleOffset;

        #endregion

        /// <summary>
        /// Default constructor for use in DataView.setup.
        /// </summary>
        public SamplePlot() { }

        /// <summary>
        /// Constructor to initialize the LightningChart Ultimate component features to desired state.
        /// </summary>
        /// <param name="chart">The chart to plot this series in</param>
        /// <param name="axisY">The axis to plot this series on</param>
        /// <param name="axisId">Axis number in Graph for user to identify more easily. Starts at 0.</param>
        /// <param name="graphId">Graph number in DataView for user to identify more easily. Starts at 0.</param>
        /// <param name="plotId">Index of this plot in the graph. Starts at 0.</param>
        /// <param name="color">Color of the plotted line</param>
        public SamplePlot(LightningChartUltimate chart, AxisY axisY, int axisId, int graphId, int plotId, Color color)
        {
            _chart = chart;

            _lastRedraw = DateTime.Now;

            // Set the plot's Sample Series
            _sampleSeries = new SampleDataSeries(_chart.ViewXY, _chart.ViewXY.XAxes[0], axisY)
                {
                    Title =
                        {
                            Visible = false
                        },
                    LineStyle =
                        {
                            Color = color,
                            Width = 2,
                            AntiAliasing = LineAntialias.Normal
                        },
                    MouseInteraction = false,
                    IncludeInAutoFit = true
                };
            _chart.ViewXY.SampleDataSeries.Add(_sampleSeries);

            // Set the scrolling setting, shifting time at x-axis
            _sampleSeries.FirstSampleTimeStamp = 0.0;

            // Start a timer that controls the update frequency
            _updateTimer = new DispatcherTimer();
            // DispatcherTimer raises Tick on the dispatcher thread that created it, so UpdateGraph
            // touches the chart on that thread.
            _updateTimer.Tick += UpdateGraph;
            // 50 ms interval: buffered samples reach the chart in batches at most about 20 times a
            // second.
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            _updateTimer.Start();
        }

        /// <summary>
        /// Set the name of the series.
        /// </summary>
        /// <param name="name">Name to set the series</param>
        public void SetName(string name)
        {
            // BeginUpdate/EndUpdate bracket the change so the chart redraws once for it.
            _chart.BeginUpdate();
            _sampleSeries.Title.Text = name;
            _chart.EndUpdate();
        }

        /// <summary>
        /// Set this plot's visibility.
        /// </summary>
        /// <param name="visible">Bool to set plot visible or not</param>
        public void SetVisibility(bool visible)
        {
            _sampleSeries.Visible = visible;
        }

        /// <summary>
        /// Set the series color.
        /// </summary>
        /// <param name="color">Color to set the series</param>
        public void SetColor(Color color)
        {
            _chart.BeginUpdate();
            _sampleSeries.LineStyle.Color = color;
            _chart.EndUpdate();
        }

        /// <summary>
        /// Return the color of this plot.
        /// </summary>
        public Color GetColor()
        {
            return _sampleSeries.LineStyle.Color;
        }

        /// <summary>
        /// Set the sample rate of the sample series.
        /// </summary>
        /// <param name="rate">Sample rate</param>
        public void SetSampleRate(double rate)
        {
            _sampleSeries.SamplingFrequency = rate;        
        }

        /// <summary>
        /// Get the sample rate of the sample series.
        /// </summary>
        public double GetSampleRate()
        {
            return _sampleSeries.SamplingFrequency;
        }

        /// <summary>
        /// Set the scaling parameters for this plot.
        /// Allows the plot to scale data to become more intelligible
        /// when plotted.
        /// </summary>
        public void SetScaling(int scaleNum, int scaleDen, int scaleOffs)
        {
            _scaleDenominator = scaleDen;
            _scaleNumerator = scaleNum;
            _scaleOffset = scaleOffs;
            // The identity setting (1, 1, 0) turns scaling off so AddPoints skips the arithmetic
            // for each sample.
            if (_scaleDenominator != 1 || _scaleNumerator != 1 || _scaleOffset != 0)
            {
                _scale = true;
            }
            else
            {
                _scale = false;
            }
        }

        /// <summary>
        /// Stop the update timer for this plot.
        /// </summary>
        public void Stop()
        {
            _updateTimer.Stop();
        }

        /// <summary>
        /// Event to enqueue received points to the _pointBuffer,
        /// if the sink has been checked.
        /// </summary>
        public void AddPoints(SinkUI sender, List<Packet> packet)
        {
            // An empty packet list adds nothing, so UpdateGraph sees no empty array for it.
            if (packet.Count <= 0)
                return;

            // One Y value per packet; X positions come from the series sampling frequency, not
            // from the packets.
            double[] points = new double[packet.Count];
            // Add points to the point buffer for plotting as Double (X,Y) pairs
            // Strings which aren't parseable as integers
            // are plotted as their length
            // Scales points as indicated here if enabled
            if (_scale)
            {
                for (int i = 0; i < packet.Count; i++)
                {
                    if (!(packet[i].Data is string))
                    {
                        Double conv = Convert.ToDouble(packet[i].Data);
                        // Offset is added before the ratio is applied, e.g. value 10, offset -2,
                        // ratio 3/4 gives (10 - 2) * 0.75 = 6. Both ratio parts are cast to double
                        // so 3/4 is not truncated to 0 by integer division.
                        points[i] = (conv + _scaleOffset) *
                                        ((double)_scaleNumerator /
                                         (double)_scaleDenominator);
                    }
                    else
                    {
                        try
                        {
                            // Text data is never scaled or offset; it is plotted as its integer
                            // value, or as its length when it does not parse as an Int32, e.g.
                            // "42" gives 42 and "abc" gives 3.
                            points[i] = System.Int32.Parse((string)packet[i].Data);
                        }
                        catch (Exception)
                        {
                            points[i] = ((string)packet[i].Data).Length;
                        }
                    }
                }
            }

            // Add points to the point buffer as Double (X,Y) pairs
            // without attempting any scaling operation
            else
            {
                for (int i = 0; i < packet.Count; i++)
                {
                    if (!(packet[i].Data is string))
                    {
                        points[i] = Convert.ToDouble(packet[i].Data);
                    }

                    else
                    {
                        try
                        {
                            points[i] = System.Int32.Parse((string)packet[i].Data);
                        }
                        catch (Exception)
                        {
                            points[i] = ((string)packet[i].Data).Length;
                        }
                    }
                }
            }

            // Add the points to the point buffer
            lock (_pointBuffer)
            {
                // Locked because UpdateGraph takes and clears this buffer on its own tick.
                _pointBuffer.Add(points);
            }
        }

        /// <summary>
        /// Event to update the graph after a certain time interval
        /// </summary>
        public virtual void UpdateGraph(object sender, EventArgs e)
        {
            List<double[]> tempPointBuffer = new List<double[]>();  // Create a temporay data array

            // Swap the buffer out under the lock so AddPoints can keep filling it while the chart
            // is updated outside the lock.
            lock (_pointBuffer)
            {
                tempPointBuffer.AddRange(_pointBuffer);  // Copy the data to the temporary array
                _pointBuffer.Clear();  // Clear the data
            }
            _chart.BeginUpdate();

            // Add the data points to the chart
            // Wait to update chart until last sample is added
            if (tempPointBuffer.Count != 0)
            {
                // Every array but the last is added with the second argument false and only the
                // last with true, so the chart is told to update once per tick rather than once
                // per buffered packet.
                for (var i = 0; i < tempPointBuffer.Count - 1; i++)
                {
                    _sampleSeries.AddSamples(tempPointBuffer[i], false);
                }
                _sampleSeries.AddSamples(tempPointBuffer.Last(), true);
            }

            // Keep a maximum number of points in the chart
            int deleteSamples = _sampleSeries.PointCount - 20000000;
            if (deleteSamples > 500000)
            {
                // Trims in batches: nothing is deleted until the series holds more than 20,500,000
                // points, then everything over 20,000,000 goes at once. Dividing the excess count
                // by SamplingFrequency turns it into an X span; e.g. 600,000 extra samples at 1000
                // Hz cuts the first 600 X units after FirstSampleTimeStamp.
                _sampleSeries.DeleteSamplesBeforeX(_sampleSeries.FirstSampleTimeStamp + (deleteSamples / _sampleSeries.SamplingFrequency), true);
            }

            // Scroll to the latest data points
            double minX, maxX;
            _sampleSeries.GetXMinMax(out minX, out maxX);
            // Scroll only forward: a position already at or past the newest X is left alone.
            if (_chart.ViewXY.XAxes[0].ScrollPosition < maxX)
            {
                _chart.ViewXY.XAxes[0].ScrollPosition = maxX;
            }
            _chart.EndUpdate();
        }

        /// <summary>
        /// Event to clears the chart from all of its interactive functions
        /// </summary>
        public void ClearLine()
        {
            // Only detaches the series from the chart; the update timer keeps running until Stop
            // is called.
            _chart.ViewXY.SampleDataSeries.Remove(_sampleSeries);
        }
    }
}
