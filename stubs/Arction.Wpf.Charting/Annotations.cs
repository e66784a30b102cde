// Stand-in for the chart library (Arction.Wpf.Charting): annotations and event markers, which
// keep their settings and draw nothing.
using System.Windows.Input;
using System.Windows.Media;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Titles;

namespace Arction.Wpf.Charting.Annotations
{
    public class AnnotationXY
    {
        /// <summary>
        /// The owner view and axes are ignored in this stub, while in the library they bind the
        /// annotation to that view and its axis values.
        /// </summary>
        public AnnotationXY(Views.ViewXY.ViewXY owner, AxisX axisX, AxisY axisY) { }

        /// <summary>
        /// Never raised in this stub, whereas the library raises it when the user double-clicks the
        /// annotation on the chart.
        /// </summary>
        public event MouseEventHandler MouseDoubleClick;

        public string Text { get; set; } = "";
        public AnnotationStyle Style { get; set; }
        public AnnotationTextStyle TextStyle { get; } = new AnnotationTextStyle();
        public AnnotationXYSizing Sizing { get; set; }
        public SizeDoubleXY SizeScreenCoords { get; } = new SizeDoubleXY();
        public CoordinateSystem LocationCoordinateSystem { get; set; }
        public PointDoubleXY LocationAxisValues { get; } = new PointDoubleXY();
        public PointDoubleXY TargetAxisValues { get; } = new PointDoubleXY();
        public Fill Fill { get; } = new Fill();
        public LineStyle ArrowLineStyle { get; } = new LineStyle();
        public LineStyle BorderLineStyle { get; } = new LineStyle();
        public ArrowStyle ArrowStyleBegin { get; set; }
        public ArrowStyle ArrowStyleEnd { get; set; }
        public bool BorderVisible { get; set; } = true;
        public bool ClipInsideGraph { get; set; }
        public double RotateAngle { get; set; }
        public MouseOverHighlight MouseHighlight { get; set; }
        public bool MouseInteraction { get; set; } = true;
        public bool AnchorAdjustByMouse { get; set; }
        public bool MoveByMouse { get; set; }
        public bool ResizeByMouse { get; set; }
        public bool RotateByMouse { get; set; }
        public bool TargetMoveByMouse { get; set; }
    }

    public class AnnotationTextStyle
    {
        internal AnnotationTextStyle() { }
        public Color Color { get; set; }
        public AlignmentHorizontal HorizAlign { get; set; }
        public AlignmentVertical VerticalAlign { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class PointDoubleXY
    {
        internal PointDoubleXY() { }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class SizeDoubleXY
    {
        internal SizeDoubleXY() { }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Arction.Wpf.Charting.EventMarkers
{
    public class ChartEventMarker
    {
        public TitleBase Label { get; } = new TitleBase();
        public double XValue { get; set; }
    }
}
