/*
 * Puts a horizontal constant line, with mouse interaction enabled, on a LightningChart XY view and
 * reports its position through a callback, optionally mapped through a linear scale. The
 * constructor places the line at the middle of the Y axis and hooks Update_ValueChanged, which
 * turns each change into a Packet stamped with TimeMachine.GetNow. SetScaling stores numerator,
 * denominator and offset, and the Value setter applies the inverse of that mapping, so a value
 * given in scaled units lands at the matching line position.
 */
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using DataVisualizerLib.Utils;

namespace DataVisualizerLib.Views.Graph.Plots
{
    public class HorizontalCursor
    {
        private readonly int _axisId;
        private readonly AxisX _axisX;
        private readonly AxisY _axisY;
        private readonly UpdateDelegate _callback;
        private readonly LightningChartUltimate _chart;
        private readonly ConstantLine _constantLine;
        private readonly int _cursorId;
        private readonly int _graphId;
        /// <summary>
        /// True unless the scaling is exactly 1/1 with offset 0; it only selects the branch in
        /// Update_ValueChanged.
        /// </summary>
        private bool _scale = false;
        private int _scaleOffset = 0;
        private int _scaleDenominator = 1;
        private int _scaleNumerator = 1;
        public string Label
        {
            get
            {
                return _constantLine.Title.Text;
            }
            set
            {
                _chart.BeginUpdate();

                _constantLine.Title.Text = value;

                _chart.EndUpdate();
            }
        }

        public double Value
        {
            get
            {
                // Returns the raw line position on the axis, not the scaled value that the setter
                // accepts.
                return _constantLine.Value;
            }
            set
            {
                _chart.BeginUpdate();
                // Inverse of the mapping in Update_ValueChanged: value = line * num / den +
                // offset, so line = (value - offset) / (num / den). With num 2, den 1, offset 10,
                // a value of 30 puts the line at 10. The cast to double avoids integer division of
                // num / den.
                _constantLine.Value = (value - _scaleOffset) / (((double)_scaleNumerator) / _scaleDenominator);
                _chart.EndUpdate();
            }
        }

        public delegate void UpdateDelegate(Packet packet);

        public HorizontalCursor(LightningChartUltimate chart, AxisX axisX, AxisY axisY, int axisId, int graphId, int cursorId, Color color, UpdateDelegate callback)
        {
            _chart = chart;
            _axisY = axisY;
            _axisId = axisId;
            _graphId = graphId;
            _cursorId = cursorId;
            _axisX = axisX;
            _callback = callback;

            // The title names the cursor by graph, axis and cursor id, e.g. graph 1, axis 2,
            // cursor 3 gives "Cursor 1.2.3"; the title ignores the mouse while the line itself
            // accepts it.
            _constantLine = new ConstantLine(_chart.ViewXY, axisX, _axisY)
            {
                Title = {Text = "Cursor " + graphId + "." + axisId + "." + cursorId, MouseInteraction = false},
                LineStyle = {Color = color}
            };
            
            
            _constantLine.Title.Visible = true;
            // The title copies the line colour here, and SetColor repeats this so the two stay
            // matched.
            _constantLine.Title.Color = _constantLine.LineStyle.Color;
            _constantLine.Title.VerticalAlign = AlignmentVertical.Center;
            _constantLine.Title.HorizontalAlign = AlignmentHorizontal.Center;
            _constantLine.LineStyle.Width = 3f;
            _constantLine.MouseInteraction = true;
            // Every change of the line's value goes through Update_ValueChanged to the callback.
            Add_ValueChangedEventHandler(Update_ValueChanged);

            // Start at the middle of the current Y range, e.g. a range of -10 to 30 gives 10.
            double min = _axisY.Minimum;
            double max = _axisY.Maximum;
            double mid = (max + min) / 2;
            _constantLine.Value = mid;

            // Adding the line inside BeginUpdate/EndUpdate batches the change into one chart
            // update.
            _chart.BeginUpdate();
            _chart.ViewXY.ConstantLines.Add(_constantLine);
            _chart.EndUpdate();

        }

        
        /// <summary>
        /// Handlers added here run in addition to Update_ValueChanged, which the constructor
        /// attaches first.
        /// </summary>
        public void Add_ValueChangedEventHandler(ConstantLine.ValueChangedEventHandler handler)
        {
            _constantLine.ValueChanged += handler;
        }

        private void Update_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            double time;
            if (_scale == false) time = _constantLine.Value;
            else
            {
                // Scaled value = line * num / den + offset; the line value is a double, so no
                // integer division happens. With num 2, den 1 and offset 10, a line at 10 reports
                // 30.
                time = (_constantLine.Value) * _scaleNumerator / _scaleDenominator + _scaleOffset;
            }
            // The callback gets a new Packet holding the current TimeMachine time and the mapped
            // value, which is the raw line position only when scaling is off.
            _callback(new Packet(TimeMachine.GetNow(), time));
            
        }

        public void SetScaling(int scaleNum, int scaleDen, int scaleOffs)
        {
            _scaleDenominator = scaleDen;
            _scaleNumerator = scaleNum;
            _scaleOffset = scaleOffs;
            // Exactly 1/1 with offset 0 is the identity, so the raw line value is reported
            // directly.
            if (_scaleDenominator == 1 && _scaleNumerator == 1 && _scaleOffset == 0) _scale = false;
            else _scale = true;
        }


        public void SetColor(Color color)
        {
            _chart.BeginUpdate();

            _constantLine.LineStyle.Color = color;
            // Keep the title in the line's colour.
            _constantLine.Title.Color = _constantLine.LineStyle.Color;

            _chart.EndUpdate();
        }

        public Color GetColor()
        {
            return _constantLine.LineStyle.Color;
        }

        public void ClearCursor()
        {
            // Removes the line from the chart's constant-line list; the ValueChanged handlers are
            // left attached to it.
            _chart.ViewXY.ConstantLines.Remove(_constantLine);
        }
    }
}
