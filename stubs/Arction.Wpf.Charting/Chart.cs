// Stand-in for the chart library (Arction.Wpf.Charting): the chart control, shared styles,
// event arguments and enums. It draws nothing; it keeps what callers set on it.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace Arction.Wpf.Charting
{
    public class LightningChartUltimate : Control, IDisposable
    {
        internal static string DeploymentKey { get; private set; }

        // Kept only; nothing checks it.
        public static void SetDeploymentKey(string key)
        {
            DeploymentKey = key;
        }

        public ActiveView ActiveView { get; set; }
        public string ChartName { get; set; }
        public Fill ChartBackground { get; } = new Fill();
        public ChartOptions Options { get; } = new ChartOptions();
        public Titles.ChartTitle Title { get; } = new Titles.ChartTitle();
        public Views.ViewXY.ViewXY ViewXY { get; } = new Views.ViewXY.ViewXY();
        public Views.View3D.View3D View3D { get; } = new Views.View3D.View3D();
        public Views.ViewPie3D.ViewPie3D ViewPie3D { get; } = new Views.ViewPie3D.ViewPie3D();

        /// <summary>
        /// Empty here, while in the library BeginUpdate suspends redrawing until EndUpdate so that
        /// a batch of changes is drawn once.
        /// </summary>
        public void BeginUpdate() { }
        /// <summary>
        /// Empty here, while in the library it resumes drawing after BeginUpdate and applies the
        /// batched changes.
        /// </summary>
        public void EndUpdate() { }
        /// <summary>
        /// Releases nothing in this stub, while the library's control frees its rendering resources
        /// here.
        /// </summary>
        public void Dispose() { }
    }

    public class ChartOptions
    {
        internal ChartOptions() { }
        public bool MouseInteraction { get; set; } = true;
    }

    public class Fill
    {
        internal Fill() { }
        public Color Color { get; set; }
        public Color GradientColor { get; set; }
        public GradientFill GradientFill { get; set; }
        public RectFillStyle Style { get; set; }
    }

    public class LineStyle
    {
        internal LineStyle() { }
        public LineAntialias AntiAliasing { get; set; }
        public Color Color { get; set; }
        public LinePattern Pattern { get; set; }
        public double PatternScale { get; set; } = 1;
        public double Width { get; set; } = 1;
    }

    public class PointShapeStyle
    {
        internal PointShapeStyle() { }
        public Color Color1 { get; set; }
        public Color Color2 { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Shape Shape { get; set; }
    }

    public class WpfFont
    {
        public WpfFont(System.Drawing.FontFamily family, double size, System.Drawing.FontStyle style)
            : this(family.Name, size)
        {
            Bold = (style & System.Drawing.FontStyle.Bold) != 0;
        }

        public WpfFont(string family, double size)
        {
            Family = family;
            Size = size;
        }

        internal string Family { get; }
        internal double Size { get; }
        public bool Bold { get; set; }
    }

    public class TextShadow
    {
        internal TextShadow() { }
        public TextShadowStyle Style { get; set; }
    }

    public class ValueRangePalette
    {
        /// <summary>
        /// The owner is ignored in this stub, while in the library it ties the palette to the
        /// object that uses it.
        /// </summary>
        public ValueRangePalette(object owner) { }
        public double MinValue { get; set; }
        public List<PaletteStep> Steps { get; } = new List<PaletteStep>();
    }

    public class PaletteStep
    {
        /// <summary>
        /// The owner palette is ignored and the step is not added to its Steps, so callers add it
        /// themselves.
        /// </summary>
        public PaletteStep(ValueRangePalette owner, Color color, double maxValue)
        {
            Color = color;
            MaxValue = maxValue;
        }

        internal Color Color { get; }
        internal double MaxValue { get; }
    }

    public struct LineSeriesValueSolveResult
    {
        public LineSeriesSolveStatus SolveStatus { get; internal set; }
        public double YMin { get; internal set; }
        public double YMax { get; internal set; }
    }

    public class RangeChangedEventArgs : EventArgs
    {
        internal RangeChangedEventArgs(double newMin, double newMax)
        {
            NewMin = newMin;
            NewMax = newMax;
        }

        public double NewMin { get; }
        public double NewMax { get; }
    }

    public class PositionChangedEventArgs : EventArgs
    {
        internal PositionChangedEventArgs() { }
    }

    public class ValueChangedEventArgs : EventArgs
    {
        internal ValueChangedEventArgs() { }
    }

    public enum ActiveView { ViewXY, View3D, ViewPie3D }
    public enum AlignmentHorizontal { Left, Center, Right }
    public enum AlignmentVertical { Top, Center, Bottom }
    public enum AnnotationStyle { RoundCorner, VoltmeterPlain }
    public enum AnnotationXYSizing { Automatic, ScreenCoordinates }
    public enum ArrowStyle { None }
    public enum Axis3DBinding { Primary }
    public enum ContourLineType3D { None }
    public enum CoordinateSystem { AxisValues }
    public enum CursorStyle { Vertical, VerticalNoTracking, PointTracking }
    public enum GradientFill { Solid, Linear, Diagonal }
    public enum LegendBoxLayout { Horizontal, Vertical }
    public enum LegendBoxPosition { RightEnd, BottomCenter }
    public enum LightingScheme { Turquoise }
    public enum LineAntialias { Normal }
    public enum LinePattern { Solid, Dash, Dot, DashDot }
    // OK and Success are one status.
    public enum LineSeriesSolveStatus { OK = 0, Success = 0, NoPointsFound }
    public enum MouseButtonAction { None, Pan, Zoom, ZoomRectangular }
    public enum MouseButtonAction3D { None, Rotate }
    public enum MouseOverHighlight { None }
    public enum MouseWheelZooming { Off, None, Horizontal }
    public enum PanDirection { Both }
    public enum PieStyle3D { Pie }
    public enum PieTitleStyle { ValuesInSeriesPercentage }
    public enum PointsType { PointData }
    public enum PredefinedCamera { Isometric }
    public enum RectFillStyle { None, ColorOnly }
    public enum Shape { Circle }
    public enum SurfaceFillStyle { None, Toned, FromSurfacePoints, PalettedByY }
    public enum SurfaceWireframeType3D { None, Wireframe }
    public enum TextShadowStyle { Off, None, DropShadow, HighContrast }
    public enum XAxisScrollMode { None, Scrolling, Stepping, Sweeping }
    public enum YAxesLayout { StackedWithSegments }
    public enum YAxisAutoPlacement { AutoPlaced }
}
