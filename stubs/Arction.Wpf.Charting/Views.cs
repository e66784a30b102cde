// Stand-in for the chart library (Arction.Wpf.Charting): the XY, 3D and pie views and the 3D
// surface series. A new XY view holds one X axis, one Y axis and one legend box. Cursors keep
// their position and raise PositionChanged when it changes, also from code; mouse events and
// hit tests never fire.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.EventMarkers;
using Arction.Wpf.Charting.SeriesXY;

namespace Arction.Wpf.Charting.Views.ViewXY
{
    public class ViewXY
    {
        internal ViewXY()
        {
            XAxes.Add(new AxisX());
            YAxes.Add(new AxisY(this));
            LegendBoxes.Add(new LegendBoxXY());
        }

        public List<AxisX> XAxes { get; } = new List<AxisX>();
        public List<AxisY> YAxes { get; } = new List<AxisY>();
        public List<LegendBoxXY> LegendBoxes { get; } = new List<LegendBoxXY>();
        public List<PointLineSeries> PointLineSeries { get; } = new List<PointLineSeries>();
        public List<SampleDataSeries> SampleDataSeries { get; } = new List<SampleDataSeries>();
        public List<ConstantLine> ConstantLines { get; } = new List<ConstantLine>();
        public List<Band> Bands { get; } = new List<Band>();
        public List<LineSeriesCursor> LineSeriesCursors { get; } = new List<LineSeriesCursor>();
        public List<AnnotationXY> Annotations { get; } = new List<AnnotationXY>();
        public List<ChartEventMarker> ChartEventMarkers { get; } = new List<ChartEventMarker>();
        public AxisLayoutOptions AxisLayout { get; } = new AxisLayoutOptions();
        public ZoomPanOptions ZoomPanOptions { get; } = new ZoomPanOptions();
        public Fill GraphBackground { get; } = new Fill();
        public Color GraphBorderColor { get; set; }
        public Thickness Margins { get; set; }
        public bool DropOldSeriesData { get; set; }

        /// <summary>
        /// Always false here, while the library tells whether the screen point falls inside the
        /// drawn graph area.
        /// </summary>
        public bool IsMouseOverGraphArea(int x, int y)
        {
            return false;
        }
    }

    public class LegendBoxXY
    {
        internal LegendBoxXY() { }
        public bool Visible { get; set; } = true;
    }

    public class ZoomPanOptions
    {
        internal ZoomPanOptions() { }
        public AutoYFit AutoYFit { get; } = new AutoYFit();
        public MouseButtonAction LeftMouseButtonAction { get; set; }
        public MouseButtonAction RightMouseButtonAction { get; set; }
        public MouseWheelZooming MouseWheelZooming { get; set; }
        public PanDirection PanDirection { get; set; }
        public int MousePanThreshold { get; set; }
        public double ZoomFactor { get; set; }
        public bool AltEnabled { get; set; }
        public bool CtrlEnabled { get; set; }
        public bool ShiftEnabled { get; set; }
    }

    public class AutoYFit
    {
        internal AutoYFit() { }
        public bool Enabled { get; set; }
    }

    public class AxisLayoutOptions
    {
        internal AxisLayoutOptions() { }
        public List<YAxisSegment> Segments { get; } = new List<YAxisSegment>();
        public YAxesLayout YAxesLayout { get; set; }
        public YAxisAutoPlacement YAxisAutoPlacement { get; set; }
    }

    public class YAxisSegment
    {
        /// <summary>
        /// The owner is ignored and the segment is not added to its Segments, so callers add it
        /// themselves.
        /// </summary>
        public YAxisSegment(AxisLayoutOptions owner) { }
        public double Height { get; set; } = 1;
    }

    public class LineSeriesCursor
    {
        private double _valueAtXAxis;

        /// <summary>
        /// The owner view and X axis are ignored in this stub, while in the library they bind the
        /// cursor to them.
        /// </summary>
        public LineSeriesCursor(ViewXY owner, AxisX axisX) { }

        public event EventHandler<PositionChangedEventArgs> PositionChanged;
        public event MouseEventHandler MovedByMouse;

        public LineStyle LineStyle { get; } = new LineStyle();
        public CursorStyle Style { get; set; }
        public MouseOverHighlight MouseHighlight { get; set; }
        public bool MouseInteraction { get; set; } = true;
        public bool MoveByMouse { get; set; } = true;
        public bool Visible { get; set; } = true;

        // A change of the position, also from code, raises PositionChanged.
        public double ValueAtXAxis
        {
            get { return _valueAtXAxis; }
            set
            {
                if (value == _valueAtXAxis) return;
                _valueAtXAxis = value;
                PositionChanged?.Invoke(this, new PositionChangedEventArgs());
            }
        }
    }
}

namespace Arction.Wpf.Charting.Views.View3D
{
    public class View3D
    {
        internal View3D() { }

        public Camera3D Camera { get; } = new Camera3D();
        public LegendBox3D LegendBox { get; } = new LegendBox3D();
        public ZoomPanOptions3D ZoomPanOptions { get; } = new ZoomPanOptions3D();
        public List<Series3D.SurfaceGridSeries3D> SurfaceGridSeries3D { get; } = new List<Series3D.SurfaceGridSeries3D>();
        public Axis3D XAxisPrimary3D { get; } = new Axis3D();
        public Axis3D YAxisPrimary3D { get; } = new Axis3D();
        public Axis3D ZAxisPrimary3D { get; } = new Axis3D();
        public Wall3D WallOnBack { get; } = new Wall3D();
        public Wall3D WallOnBottom { get; } = new Wall3D();
        public Wall3D WallOnFront { get; } = new Wall3D();
        public Wall3D WallOnLeft { get; } = new Wall3D();
        public Wall3D WallOnRight { get; } = new Wall3D();
        public Wall3D WallOnTop { get; } = new Wall3D();
    }

    public class Axis3D : AxisBase
    {
        internal Axis3D() { }
    }

    public class Wall3D
    {
        internal Wall3D() { }
        public bool Visible { get; set; } = true;
    }

    public class Camera3D
    {
        internal Camera3D() { }
        public double RotationX { get; set; }
        public double RotationY { get; set; }
        public double RotationZ { get; set; }
        internal PredefinedCamera Predefined { get; private set; }

        /// <summary>
        /// Only records the choice here, so RotationX, RotationY and RotationZ stay unchanged,
        /// while the library turns the camera to the preset view.
        /// </summary>
        public void SetPredefinedCamera(PredefinedCamera camera)
        {
            Predefined = camera;
        }
    }

    public class ZoomPanOptions3D
    {
        internal ZoomPanOptions3D() { }
        public MouseButtonAction3D LeftMouseButtonAction { get; set; }
        public MouseButtonAction3D RightMouseButtonAction { get; set; }
        public bool MouseWheelZoomEnabled { get; set; } = true;
        public bool MultiTouchZoomEnabled { get; set; } = true;
    }

    public class LegendBox3D
    {
        internal LegendBox3D() { }
        public LegendBoxLayout Layout { get; set; }
        public LegendBoxPosition Position { get; set; }
        public MouseOverHighlight MouseHighlight { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class Material3D
    {
        internal Material3D() { }
        public Color SpecularColor { get; set; }
    }
}

namespace Arction.Wpf.Charting.Views.ViewPie3D
{
    using Arction.Wpf.Charting.Views.View3D;

    public class ViewPie3D
    {
        internal ViewPie3D() { }

        public List<PieSlice> Values { get; } = new List<PieSlice>();
        public Camera3D Camera { get; } = new Camera3D();
        public LegendBox3D LegendBox3DPie { get; } = new LegendBox3D();
        public Material3D Material { get; } = new Material3D();
        public ZoomPanOptions3D ZoomPanOptions { get; } = new ZoomPanOptions3D();
        public PieStyle3D Style { get; set; }
        public double Rounding { get; set; }
        public PieTitleStyle TitlesStyle { get; set; }
        public string TitlesNumberFormat { get; set; }
        internal LightingScheme LightingScheme { get; private set; }

        /// <summary>
        /// Only records the scheme here, while the library sets up the pie view's lights from it.
        /// </summary>
        public void SetPredefinedLightingScheme(LightingScheme scheme)
        {
            LightingScheme = scheme;
        }
    }

    public class PieSlice
    {
        public PieSlice(string title, Color color, double value, ViewPie3D owner, bool addToOwner)
        {
            Title = title;
            Color = color;
            Value = value;
            if (addToOwner) owner.Values.Add(this);
        }

        internal string Title { get; }
        internal Color Color { get; }
        public double Value { get; set; }
    }
}

namespace Arction.Wpf.Charting.Series3D
{
    using Arction.Wpf.Charting.Views.View3D;

    public struct SurfacePoint
    {
        public double Y;
    }

    public class SurfaceGridSeries3D
    {
        private int _sizeX;
        private int _sizeZ;

        /// <summary>
        /// The owner view and axis bindings are ignored in this stub, while in the library they
        /// attach the surface to that 3D view and its axes.
        /// </summary>
        public SurfaceGridSeries3D(View3D owner, Axis3DBinding xAxisBinding, Axis3DBinding yAxisBinding, Axis3DBinding zAxisBinding) { }

        // Setting SizeX or SizeZ reallocates Data as SizeX by SizeZ points.
        public SurfacePoint[,] Data { get; private set; } = new SurfacePoint[0, 0];
        public int SizeX
        {
            get { return _sizeX; }
            set { _sizeX = value; Data = new SurfacePoint[_sizeX, _sizeZ]; }
        }
        public int SizeZ
        {
            get { return _sizeZ; }
            set { _sizeZ = value; Data = new SurfacePoint[_sizeX, _sizeZ]; }
        }

        public double RangeMinX { get; set; }
        public double RangeMaxX { get; set; }
        public double RangeMinZ { get; set; }
        public double RangeMaxZ { get; set; }
        public Color BaseColor { get; set; }
        public Color ToneColor { get; set; }
        public ContourLineType3D ContourLineType { get; set; }
        public ValueRangePalette ContourPalette { get; set; }
        public SurfaceFillStyle Fill { get; set; }
        public SurfaceWireframeType3D WireframeType { get; set; }
        public LineStyle WireframeLineStyle { get; } = new LineStyle();

        /// <summary>
        /// Empty in this stub, while in the library it marks Data as changed so the surface is
        /// redrawn.
        /// </summary>
        public void InvalidateData() { }
    }
}

namespace Arction.Wpf.Charting.PointsAndFigures
{
    // Declares the namespace, which the project imports without using any of its types.
    internal static class NamespaceAnchor { }
}
