// Stand-in for the chart library (Arction.Wpf.Charting): titles and labels, which keep their
// settings and draw nothing.
using System.Windows.Media;

namespace Arction.Wpf.Charting.Titles
{
    public class TitleBase
    {
        internal TitleBase() { }
        public string Text { get; set; } = "";
        public Color Color { get; set; }
        public WpfFont Font { get; set; } = new WpfFont("Segoe UI", 10);
        public MouseOverHighlight MouseHighlight { get; set; }
        public bool MouseInteraction { get; set; } = true;
        public TextShadow Shadow { get; } = new TextShadow();
        public bool Visible { get; set; } = true;
    }

    public class ChartTitle : TitleBase
    {
        internal ChartTitle() { }
    }

    public class AxisTitle : TitleBase
    {
        internal AxisTitle() { }
        public bool MoveByMouse { get; set; }
    }

    public class SeriesTitle : TitleBase
    {
        internal SeriesTitle() { }
        public double Angle { get; set; }
        public AlignmentHorizontal HorizontalAlign { get; set; }
        public AlignmentVertical VerticalAlign { get; set; }
    }
}
