/*
 * Draws shaded bands on a LightningChart XY view to mark the spans of time where incoming packet
 * values fall inside a min/max window. AddPoints queues packets under a lock. A 25 ms
 * DispatcherTimer, started in the constructor, drains that queue on its dispatcher thread in
 * UpdateGraph. A band opens when a value enters the range and closes at the timestamp of the first
 * value that leaves it. _plottingBand and _currentBand carry an open band across ticks, and each
 * tick stretches it to the current time. ClearBand removes the recorded bands and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using DataVisualizerLib.Utils;
using Color = System.Windows.Media.Color;

namespace DataVisualizerLib.Views.Graph.Plots
{
    internal class BandPlot
    {
        /// <summary>
        /// Every band this plot creates, kept so SetVisibility and ClearBand can reach them.
        /// </summary>
        private readonly List<Band> _allBands;
        private readonly AxisY _axisY;
        private readonly int _axisId;
        private readonly int _graphId;
        private readonly int _plotId;
        private readonly LightningChartUltimate _chart;
        private readonly System.Windows.Threading.DispatcherTimer _updateTimer;

        private Color _color;
        private string _title = "";
        private bool _visible = true;
        private Band _currentBand;

        private double _max;
        private double _min;
        private readonly List<Packet> _buffer = new List<Packet>();
        /// <summary>
        /// True while _currentBand is open, meaning the last processed value was in range.
        /// </summary>
        private bool _plottingBand;

        public BandPlot(LightningChartUltimate chart, AxisY axisY, int axisId, int graphId, int plotId, Color color)
        {
            _chart = chart;
            _axisY = axisY;
            _axisId = axisId;
            _graphId = graphId;
            _plotId = plotId;
            this._allBands = new List<Band>();
            _color = color;
            // The default window accepts values from 1 to 255 inclusive.
            _min = 1;
            _max = 255;
            _updateTimer = new System.Windows.Threading.DispatcherTimer();
            _updateTimer.Tick += UpdateGraph;
            // 25 ms gives about forty redraws per second.
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 25);
            _updateTimer.Start();
        }

        /// <summary>
        /// Only bands created after this call use the new color, because Fill.Color is set once
        /// when a band is created.
        /// </summary>
        public void SetColor(Color color)
        {
            _color = color;
        }

        public void SetTitle(string title)
        {
            _title = title;
        }

        /// <summary>
        /// New limits apply from the next tick onward; a band that is already open stays open until
        /// a value falls outside them.
        /// </summary>
        public void SetLimits(double min, double max)
        {
            _min = min;
            _max = max;
        }

        /// <summary>
        /// Empty lists return early without taking the lock.
        /// </summary>
        public void AddPoints(DataVisualizerLib.UI.SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
                return;
            lock (_buffer)
            {
                _buffer.AddRange(packet);
            }
        }

        public void UpdateGraph(object sender, EventArgs e)
        {
            List<Packet> workingBuffer;
            lock (_buffer)
            {
                // The lock is held only to copy and clear the queue, so the conversion and chart
                // work below do not block AddPoints.
                workingBuffer = _buffer.ToList();
                _buffer.Clear();
            }

            foreach (Packet readInfo in workingBuffer)
            {
                // Each value becomes a number. True maps to _min, false to _min - 1, and strings
                // to their length (for example, "abc" gives 3). Unknown types map to _min - 1.
                double num;
                if (readInfo.Data is int)
                    num = (int)readInfo.Data;
                else if (readInfo.Data is uint)
                    num = (uint)readInfo.Data;
                else if (readInfo.Data is byte)
                    num = (byte)readInfo.Data;
                else if (readInfo.Data is sbyte)
                    num = (sbyte)readInfo.Data;
                else if (readInfo.Data is short)
                    num = (short)readInfo.Data;
                else if (readInfo.Data is ushort)
                    num = (ushort)readInfo.Data;
                else if (readInfo.Data is double)
                    num = (double)readInfo.Data;
                else if (readInfo.Data is float)
                    num = (float)readInfo.Data;
                else if (readInfo.Data is bool)
                    num = (bool)readInfo.Data ? _min : _min - 1;
                else if (readInfo.Data is string)
                    num = ((string)readInfo.Data).Length;
                else
                    num = _min - 1;

                // When _max > _min, the window is inclusive. Otherwise it wraps: with min 200 and
                // max 50, both 220 and 30 are in range but 100 is not. If min equals max, every
                // value is in range.
                bool inRange;
                if (_max > _min)
                    inRange = (num >= _min) && (num <= _max);
                else
                    inRange = (num >= _min) || (num <= _max);

                if (_plottingBand)
                {
                    if (!inRange)
                    {
                        _plottingBand = false;
                        _chart.BeginUpdate();
                        // The band ends at the timestamp of the first out-of-range packet.
                        _currentBand.ValueEnd = readInfo.TimeStamp.TotalSeconds;
                        _chart.EndUpdate();
                    }
                }
                else
                {
                    if (inRange)
                    {
                        _plottingBand = true;
                        _chart.BeginUpdate();
                        // The band spans the chart's first X axis and this plot's Y axis.
                        _currentBand = new Band(_chart.ViewXY, _chart.ViewXY.XAxes[0], _axisY)
                        {
                            Title =
                                {
                                    Text = _title,
                                    Visible = true,
                                    Angle = 270,
                                    Font = new WpfFont("Times New Roman", 20),
                                    Color = Color.FromRgb(0, 0, 0),
                                    HorizontalAlign = AlignmentHorizontal.Right,
                                    VerticalAlign = AlignmentVertical.Bottom
                                },
                            Visible = _visible,
                            ValueBegin = readInfo.TimeStamp.TotalSeconds
                        };

                        // A tiny width keeps the band non-empty until a later packet or tick
                        // extends it.
                        _currentBand.ValueEnd = _currentBand.ValueBegin + .000001;
                        _currentBand.MoveByMouse = false;
                        _currentBand.Fill.Color = _color;
                        _currentBand.Fill.GradientFill = GradientFill.Solid;
                        _currentBand.Fill.GradientColor = Color.FromRgb(50, 50, 50);
                        _currentBand.Behind = true;
                        _currentBand.MouseResize = false;
                        _currentBand.MouseHighlight = MouseOverHighlight.None;
                        _currentBand.MouseInteraction = false;
                        _chart.ViewXY.Bands.Add(_currentBand);
                        _allBands.Add(_currentBand);
                        _chart.EndUpdate();
                    }
                }
            }
            if (_plottingBand)
            {
                _chart.BeginUpdate();
                // Ticks are divided by ten million to give seconds, so an open band reaches the
                // present even when no packet closes it.
                _currentBand.ValueEnd = TimeMachine.GetNow().Ticks / 10000000.0;
                _chart.EndUpdate();
            }
        }

        public Color GetColor()
        {
            return _color;
        }

        public void ClearBand()
        {
            foreach (Band band in _allBands)
            {
                _chart.ViewXY.Bands.Remove(band);
            }
            // Stopping the timer keeps UpdateGraph from adding new bands after the clear.
            _updateTimer.Stop();
        }

        public void SetVisibility(bool visible)
        {
            // Storing the flag lets bands created later share this visibility.
            _visible = visible;
            foreach (Band band in _allBands)
            {
                band.Visible = visible;
            }
        }
    }
}
