// Stand-in for the chart library (Arction.Wpf.Charting): XY series, constant lines and bands.
// Series keep their data; nothing is drawn and no mouse event is raised.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Titles;

namespace Arction.Wpf.Charting.SeriesXY
{
    public class SeriesBaseXY
    {
        internal SeriesBaseXY() { }
        public SeriesTitle Title { get; } = new SeriesTitle();
        public bool Visible { get; set; } = true;
        public bool MouseInteraction { get; set; } = true;
    }

    public abstract class LineSeriesBase : SeriesBaseXY
    {
        internal LineSeriesBase() { }

        public LineStyle LineStyle { get; } = new LineStyle();
        public bool IncludeInAutoFit { get; set; }
        public abstract int PointCount { get; }

        // Index of the point whose x is nearest to xValue; the series is not empty.
        internal abstract int NearestIndex(double xValue);
        internal abstract double YAt(int index);

        // The y of the point nearest to xValue, as a span of one value.
        public LineSeriesValueSolveResult SolveYValueAtXValue(double xValue)
        {
            var result = new LineSeriesValueSolveResult { SolveStatus = LineSeriesSolveStatus.NoPointsFound };
            if (PointCount == 0) return result;
            double y = YAt(NearestIndex(xValue));
            result.SolveStatus = LineSeriesSolveStatus.Success;
            result.YMin = y;
            result.YMax = y;
            return result;
        }
    }

    public struct SeriesPoint
    {
        internal double X;
        internal double Y;
    }

    public class PointLineSeries : LineSeriesBase
    {
        private readonly List<SeriesPoint> _points = new List<SeriesPoint>();

        public PointLineSeries(Views.ViewXY.ViewXY owner, AxisX axisX, AxisY axisY) { }

        public DataBreakingOptions DataBreaking { get; } = new DataBreakingOptions();
        public PointShapeStyle PointStyle { get; } = new PointShapeStyle();
        public PointsType PointsType { get; set; }
        public bool LineVisible { get; set; } = true;
        public bool PointsVisible { get; set; }
        public SeriesPoint[] Points { get { return _points.ToArray(); } }
        public override int PointCount { get { return _points.Count; } }

        public void SetValues(double[] xValues, double[] yValues)
        {
            _points.Clear();
            AddPoints(xValues, yValues, false);
        }

        /// <summary>
        /// invalidateChart is ignored because this stub never redraws, while in the library true
        /// makes the chart redraw with the new points.
        /// </summary>
        public void AddPoints(double[] xValues, double[] yValues, bool invalidateChart)
        {
            for (int i = 0; i < xValues.Length; i++)
                _points.Add(new SeriesPoint { X = xValues[i], Y = yValues[i] });
        }

        public void Clear()
        {
            _points.Clear();
        }

        public void DeletePointsBeforeX(double xValue)
        {
            _points.RemoveAll(p => p.X < xValue);
        }

        // Y extremes of the points with x in [xMin, xMax] (of all points if includeAllPoints);
        // false when there are none.
        public bool GetMinMaxFromXRange(out double yMin, out double yMax, double xMin, double xMax, bool includeAllPoints)
        {
            yMin = double.MaxValue;
            yMax = double.MinValue;
            bool found = false;
            foreach (var p in _points)
            {
                if (!includeAllPoints && (p.X < xMin || p.X > xMax)) continue;
                yMin = Math.Min(yMin, p.Y);
                yMax = Math.Max(yMax, p.Y);
                found = true;
            }
            if (!found) yMin = yMax = 0;
            return found;
        }

        /// <summary>
        /// Empty in this stub, while in the library it marks the series data as changed so the
        /// chart redraws it.
        /// </summary>
        public void InvalidateData() { }

        /// <summary>
        /// Always false here, while the library tests the screen point against the drawn series.
        /// </summary>
        public bool IsMouseOver(int x, int y, bool useDIP)
        {
            return false;
        }

        /// <summary>
        /// Always fails with index -1 here, while the library returns the data point nearest to the
        /// screen coordinates.
        /// </summary>
        public bool SolveNearestDataPointByCoord(int x, int y, out double xValue, out double yValue, out int index)
        {
            xValue = yValue = 0;
            index = -1;
            return false;
        }

        internal override int NearestIndex(double xValue)
        {
            int best = 0;
            for (int i = 1; i < _points.Count; i++)
                if (Math.Abs(_points[i].X - xValue) < Math.Abs(_points[best].X - xValue)) best = i;
            return best;
        }

        internal override double YAt(int index)
        {
            return _points[index].Y;
        }
    }

    public class DataBreakingOptions
    {
        internal DataBreakingOptions() { }
        public bool Enabled { get; set; }
    }

    // Sample i lies at x = FirstSampleTimeStamp + i / SamplingFrequency.
    public class SampleDataSeries : LineSeriesBase
    {
        private readonly List<double> _samples = new List<double>();

        public SampleDataSeries(Views.ViewXY.ViewXY owner, AxisX axisX, AxisY axisY) { }

        public double FirstSampleTimeStamp { get; set; }
        public double SamplingFrequency { get; set; } = 1;
        public override int PointCount { get { return _samples.Count; } }

        public double[] SamplesDouble
        {
            get { return _samples.ToArray(); }
            set
            {
                _samples.Clear();
                _samples.AddRange(value);
            }
        }

        /// <summary>
        /// invalidateChart is ignored here, while in the library true makes the chart redraw after
        /// the samples are added.
        /// </summary>
        public void AddSamples(double[] samples, bool invalidateChart)
        {
            _samples.AddRange(samples);
        }

        // Drops the samples before xValue and moves FirstSampleTimeStamp to the first one kept.
        public void DeleteSamplesBeforeX(double xValue, bool invalidateChart)
        {
            int count = (int)Math.Ceiling((xValue - FirstSampleTimeStamp) * SamplingFrequency);
            count = Math.Max(0, Math.Min(count, _samples.Count));
            _samples.RemoveRange(0, count);
            FirstSampleTimeStamp += count / SamplingFrequency;
        }

        public bool GetXMinMax(out double xMin, out double xMax)
        {
            xMin = FirstSampleTimeStamp;
            xMax = FirstSampleTimeStamp + Math.Max(0, _samples.Count - 1) / SamplingFrequency;
            return _samples.Count > 0;
        }

        internal override int NearestIndex(double xValue)
        {
            double i = Math.Round((xValue - FirstSampleTimeStamp) * SamplingFrequency);
            return (int)Math.Max(0, Math.Min(i, _samples.Count - 1));
        }

        internal override double YAt(int index)
        {
            return _samples[index];
        }
    }

    public class ConstantLine : SeriesBaseXY
    {
        private double _value;

        public delegate void ValueChangedEventHandler(object sender, ValueChangedEventArgs e);

        public ConstantLine(Views.ViewXY.ViewXY owner, AxisX axisX, AxisY axisY) { }

        public event ValueChangedEventHandler ValueChanged;
        /// <summary>
        /// Never raised in this stub, while the library raises it when a mouse button is released
        /// over the line.
        /// </summary>
        public event MouseEventHandler MouseUp;

        public LineStyle LineStyle { get; } = new LineStyle();

        // A change of the value, also from code, raises ValueChanged.
        public double Value
        {
            get { return _value; }
            set
            {
                if (value == _value) return;
                _value = value;
                ValueChanged?.Invoke(this, new ValueChangedEventArgs());
            }
        }
    }

    public class Band : SeriesBaseXY
    {
        public Band(Views.ViewXY.ViewXY owner, AxisX axisX, AxisY axisY) { }

        public Fill Fill { get; } = new Fill();
        public bool Behind { get; set; }
        public MouseOverHighlight MouseHighlight { get; set; }
        public bool MouseResize { get; set; }
        public bool MoveByMouse { get; set; }
        public double ValueBegin { get; set; }
        public double ValueEnd { get; set; }
    }
}
