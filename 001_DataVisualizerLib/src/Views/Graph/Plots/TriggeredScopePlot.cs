/*
 * Shows one channel as a LightningChart sample series. The constructor creates a SampleDataSeries
 * on the view's first X axis and the given Y axis, styles it, hides its title and adds it to the
 * chart. UpdateGraph hands every queued sample array in _pointBuffer to a ChannelSynchronizer
 * under the channel number, then empties the queue. SetSamples replaces the series data,
 * AddSamples appends to it, and SetFirstSampleTimestamp moves where the trace starts on the X
 * axis.
 */
namespace DataVisualizerLib.Views.Graph.Plots
{
    using Arction.Wpf.Charting;
    using Arction.Wpf.Charting.Axes;
    using Arction.Wpf.Charting.SeriesXY;
    using DataVisualizerLib.Views.Graph.UI;

    using System.Windows.Media;

    public class TriggeredScopePlot : SamplePlot
    {
        /// <summary>
        /// Set from plotId and used as the channel key for ChannelSynchronizer.AddSamples.
        /// </summary>
        private readonly int ChannelNumber;
        public TriggeredScopePlot(LightningChartUltimate chart, AxisY axisY, int axisId, int graphId, int plotId, Color color)
        {
            _chart = chart;
            ChannelNumber = plotId;

            _sampleSeries = new SampleDataSeries(_chart.ViewXY, _chart.ViewXY.XAxes[0], axisY)
            {
                LineStyle =
                            {
                                Color = color,
                                Width = 2,
                                AntiAliasing = LineAntialias.Normal
                            },
                MouseInteraction = false,
                IncludeInAutoFit = true,
                FirstSampleTimeStamp = 0,
            };

            _sampleSeries.Title.Visible = false;
            _chart.ViewXY.SampleDataSeries.Add(_sampleSeries);

            // Set to the PC sample rate default.
            SampleRate = 100000;
        }

        public double SampleRate
        {
            get
            {
                return GetSampleRate();
            }

            set
            {
                SetSampleRate(value);
            }
        }

        public void UpdateGraph(ChannelSynchronizer synchronizer)
        {
            // Forwarding and clearing happen under one lock on _pointBuffer, so Clear removes only
            // arrays that were already forwarded, as long as writers lock the same list.
            lock (_pointBuffer)
            {
                foreach (double[] y in _pointBuffer)
                {
                    synchronizer.AddSamples(y, ChannelNumber);
                }
                _pointBuffer.Clear();
            }
        }

        public void SetSamples(double[] samples)
        {
            _sampleSeries.SamplesDouble = samples;
        }
        public void AddSamples(double[] samples)
        {
            _sampleSeries.AddSamples(samples, false);
        }

        public SampleDataSeries GetDataSeries()
        {
            return _sampleSeries;
        }

        public void SetFirstSampleTimestamp(double triggerIndex)
        {
            // The trigger index becomes the time stamp of the first sample, which shifts the whole
            // trace along the X axis.
            _sampleSeries.FirstSampleTimeStamp = triggerIndex;
        }
    }
}
