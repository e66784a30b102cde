// Stand-in for the chart library (Arction.Wpf.Charting): axes. An axis keeps its range and
// raises RangeChanged whenever the range changes, also when set from code.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using Arction.Wpf.Charting.Titles;

namespace Arction.Wpf.Charting.Axes
{
    public class AxisBase
    {
        private double _minimum;
        private double _maximum = 10;

        internal AxisBase() { }

        public event EventHandler<RangeChangedEventArgs> RangeChanged;

        public double Minimum
        {
            get { return _minimum; }
            set { SetRange(value, _maximum); }
        }

        public double Maximum
        {
            get { return _maximum; }
            set { SetRange(_minimum, value); }
        }

        public void SetRange(double minimum, double maximum)
        {
            if (minimum == _minimum && maximum == _maximum) return;
            _minimum = minimum;
            _maximum = maximum;
            RangeChanged?.Invoke(this, new RangeChangedEventArgs(minimum, maximum));
        }

        // Without a rendered plot area no screen coordinate maps to a value.
        public bool CoordToValue(float coord, out double value, bool useDIP = false, bool applyScaleBreaks = false)
        {
            value = _minimum;
            return false;
        }

        public Color AxisColor { get; set; }
        public Color LabelsColor { get; set; }
        public bool LabelsVisible { get; set; } = true;
        public int MajorDivCount { get; set; }
        public bool MouseInteraction { get; set; } = true;
        public bool Visible { get; set; } = true;
        public AxisTitle Title { get; } = new AxisTitle();
        public GridOptions MajorGrid { get; } = new GridOptions();
        public GridOptions MinorGrid { get; } = new GridOptions();
        public AxisTickStyle MajorDivTickStyle { get; } = new AxisTickStyle();
        public AxisTickStyle MinorDivTickStyle { get; } = new AxisTickStyle();
        public AxisScaleNibs ScaleNibs { get; } = new AxisScaleNibs();
    }

    public class AxisX : AxisBase
    {
        internal AxisX() { }
        public XAxisScrollMode ScrollMode { get; set; }
        public double ScrollPosition { get; set; }
        public double SteppingInterval { get; set; }
        public double SweepingGap { get; set; }
    }

    public class AxisY : AxisBase
    {
        /// <summary>
        /// The owner view is ignored here, while in the library it ties the axis to that view.
        /// </summary>
        public AxisY(Views.ViewXY.ViewXY owner) { }

        public event MouseEventHandler MouseClick;

        public bool AllowAutoYFit { get; set; }
        public bool AutoFormatLabels { get; set; } = true;
        public List<CustomAxisTick> CustomTicks { get; } = new List<CustomAxisTick>();
        public bool CustomTicksEnabled { get; set; }
        public int SegmentIndex { get; set; }

        /// <summary>
        /// Empty in this stub, so CustomTicks only stores the ticks, while in the library this call
        /// refreshes the drawn ticks after CustomTicks changes.
        /// </summary>
        public void InvalidateCustomTicks() { }
    }

    public class CustomAxisTick
    {
        public CustomAxisTick(AxisBase owner, double axisValue, string labelText)
        {
            AxisValue = axisValue;
            LabelText = labelText;
        }

        internal double AxisValue { get; }
        internal string LabelText { get; }
    }

    public class GridOptions
    {
        internal GridOptions() { }
        public Color Color { get; set; }
        public LinePattern Pattern { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class AxisTickStyle
    {
        internal AxisTickStyle() { }
        public Color Color { get; set; }
    }

    public class AxisScaleNibs
    {
        internal AxisScaleNibs() { }
        public Color Color { get; set; }
    }
}
