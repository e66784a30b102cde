/*
 * Collects packets and, on a 25 ms dispatcher timer, turns a thinned sample of them into labelled
 * event markers on a LightningChart XY view. AddEvent only appends to a locked buffer, and each
 * timer tick swaps that buffer out and adds markers inside one BeginUpdate/EndUpdate pair. Every
 * marker added is also remembered, so ClearEvents can take exactly this plot's markers back out of
 * the chart's shared list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.EventMarkers;
using DataVisualizerLib.UI;

namespace DataVisualizerLib.Views.Graph.Plots
{
    /// <summary>
    /// Simple X-Y event marker visualizer.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    internal class EventPlot
    {
        /// <summary>
        /// Packets waiting for the next timer tick, guarded by a lock in both AddEvent and
        /// UpdateGraph.
        /// </summary>
        private readonly List<Packet> _buffer = new List<Packet>();

        /// <summary>
        /// Every marker this plot added, so ClearEvents can remove them from the chart's shared
        /// marker list.
        /// </summary>
        private readonly List<ChartEventMarker> _allMarkers = new List<ChartEventMarker>();

        private readonly LightningChartUltimate _chart;
        private readonly AxisY _axisY;

        private Color _color;

        public EventPlot(LightningChartUltimate chart, AxisY axisY, int axisId, int graphId, int plotId, Color color)
        {
            _chart = chart;
            _axisY = axisY;
            _color = color;

            _updateTimer = new DispatcherTimer();
            _updateTimer.Tick += UpdateGraph;
            // 1000 / 40 is 25 ms in integer milliseconds, about 40 updates per second.
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000 / 40);
            _updateTimer.Start();
        }

        public void SetColor(Color color)
        {
            _color = color;
        }

        public void AddEvent(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0) return;
            lock (_buffer)
            {
                _buffer.AddRange(packet);
            }
        }

        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// Counts packets across ticks and is not reset between calls, so the thinning carries over
        /// from one tick to the next.
        /// </summary>
        private int cnt = 0;
        public void UpdateGraph(object sender, EventArgs e)
        {
            List<Packet> _curBuf;
            lock (_buffer)
            {
                // Copying and clearing under the lock lets the chart work run without holding it.
                _curBuf = _buffer.ToList();
                _buffer.Clear();
            }
            if (_curBuf.Count == 0) return;
            _chart.BeginUpdate();
            foreach (var packet in _curBuf)
            {
                // With cnt at 0 the first 100 packets are skipped, the 101st passes (cnt reaches
                // 101) and cnt resets to 0, so one marker is made per 101 packets.
                if (cnt++ < 100) continue;
                cnt = 0;
                var data = packet.Data;
                if (data == null) continue;
                // The tick count is divided by 10,000,000; for 100-nanosecond .NET ticks this
                // gives seconds on the X axis.
                var ev = new ChartEventMarker { XValue = packet.TimeStamp.Ticks / 10000000.0 };
                // Unboxes Data as a uint and shows it as eight zero-padded upper-case hex digits,
                // e.g. 255 becomes 000000FF.
                ev.Label.Text = ((uint)data).ToString("X8");

                _chart.ViewXY.ChartEventMarkers.Add(ev);
                _allMarkers.Add(ev);
            }
            _chart.EndUpdate();
        }

        public Color GetColor()
        {
            return _color;
        }

        public void ClearEvents()
        {
            foreach (var ev in _allMarkers)
            {
                _chart.ViewXY.ChartEventMarkers.Remove(ev);
            }
            _allMarkers.Clear();
        }
    }
}
