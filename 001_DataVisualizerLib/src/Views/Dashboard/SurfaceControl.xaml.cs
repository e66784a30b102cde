/*
 * Shows a live 3D surface of two-dimensional numeric grids on a dashboard element, using an
 * Arction SurfaceGridSeries3D. The constructor builds the chart and a list of configuration
 * fields. Each field is bound to a setter that stores a private field and pushes it to the chart,
 * and every default is then applied through those setters. AddData appends packets from SinkUi1 to
 * _gridBuffer, and a 50 ms DispatcherTimer drains that buffer in UpdateGrid, which converts the
 * newest grid to doubles, moves the Y axis range by the scaling mode and redraws. Layout, save and
 * restore go through the ElementConfig in _conf, and CleanUp stops the timer before it disposes
 * the chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.Dashboard.Config;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Series3D;
using Arction.Wpf.Charting.Views.View3D;
using System.Windows.Media;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    /// Interaction logic for SurfaceControl.xaml
    /// </summary>
    public partial class SurfaceControl : IDashboardElement
    {
        /// <summary>
        /// Both default background colors have alpha 0, so until they are configured the chart
        /// background is fully transparent and the dashboard shows through.
        /// </summary>
        private Color _bgColor1 = Color.FromArgb(0, 0, 0, 0);
        private Color _bgColor2 = Color.FromArgb(0, 0, 0, 0);
        private Color _axisColor = Color.FromRgb(50, 50, 50);
        private Color _tickColor = Color.FromRgb(50, 50, 50);
        private Color _fillColor = System.Windows.Media.Brushes.DarkSlateGray.Color;
        private Color _meshColor = System.Windows.Media.Brushes.DarkCyan.Color;
        private bool _showXAxis = true;
        private bool _showYAxis = true;
        private bool _showZAxis = true;
        private bool _showFill = true;
        private bool _showMesh = true;
        /// <summary>
        /// Camera angles in degrees; the matching ConfInt fields bound them to -90..90.
        /// </summary>
        private int _rotationX = 35;
        private int _rotationY = -70;
        private int _rotationZ = 0;
        /// <summary>
        /// When true and fill is shown, UpdateColoring colors the surface by height with a palette
        /// instead of a single toned color.
        /// </summary>
        private bool _usePalette = false;
        /// <summary>
        /// Chooses how UpdateGrid moves _axisMin and _axisMax on each drawn frame; the default
        /// StickyRoof only ever raises the maximum.
        /// </summary>
        private ScalingMode _scalingMode = ScalingMode.StickyRoof;
        /// <summary>
        /// Bounds of the Y axis, which carries the grid values while X and Z carry the grid
        /// indices. They are floats, so UpdateGrid narrows each frame's double extremes when it
        /// adopts them.
        /// </summary>
        private float _axisMin = 0;
        private float _axisMax = 255;

        private DashboardPanel _dashboard;
        /// <summary>
        /// Ordered list of config fields handed to ElementConfig; its count is also the basis of
        /// the completion check in Parsing.
        /// </summary>
        private readonly List<IConfField> _configuration;
        private readonly ElementConfig _conf;
        /// <summary>
        /// Progress counter returned by _conf.Parsing and fed back on the next call, so one restore
        /// spans several Parsing calls; it is reset to 0 once the restore is complete.
        /// </summary>
        private int _configCount;

        private readonly SurfaceGridSeries3D _surface;
        /// <summary>
        /// Packets queued by AddData and consumed by UpdateGrid; every access happens under a lock
        /// on the list itself.
        /// </summary>
        private readonly List<Packet> _gridBuffer;

        /// <summary>
        /// DispatcherTimer ticks on the dispatcher thread, so UpdateGrid can touch the chart
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _updateTimer;
        
        public SurfaceControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {
            InitializeComponent();

            _dashboard = dashboard;

            //enable batch update to improve performance.
            Graph.BeginUpdate();

            // Initial chart height; SetLocation and SetHeight later resize the chart together with
            // the canvas.
            Graph.Height = 240;
            Graph.ActiveView = ActiveView.View3D;

            //init surface series.
            Graph.View3D.Camera.RotationX = 38;
            // All three axes bind to the primary axes, so the XAxisPrimary3D, YAxisPrimary3D and
            // ZAxisPrimary3D settings below govern this series. The RotationX of 38 set just above
            // is overwritten by SetRotationX(_rotationX) later in the constructor, so the camera
            // starts at 35, -70, 0.
            _surface = new SurfaceGridSeries3D(Graph.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);
            Graph.View3D.SurfaceGridSeries3D.Add(_surface);

            // Dragging with the right mouse button rotates the camera; this path does not update
            // _rotationX, _rotationY or _rotationZ.
            Graph.View3D.ZoomPanOptions.RightMouseButtonAction = MouseButtonAction3D.Rotate;

            // All six walls are hidden so only the surface and its axes are drawn.
            Graph.View3D.WallOnBottom.Visible = false;
            Graph.View3D.WallOnTop.Visible = false;
            Graph.View3D.WallOnBack.Visible = false;
            Graph.View3D.WallOnFront.Visible = false;
            Graph.View3D.WallOnLeft.Visible = false;
            Graph.View3D.WallOnRight.Visible = false;

            Graph.View3D.XAxisPrimary3D.Title.Visible = false;
            Graph.View3D.YAxisPrimary3D.Title.Visible = false;
            Graph.View3D.ZAxisPrimary3D.Title.Visible = false;

            Graph.Title.Visible = false;
            Graph.View3D.LegendBox.Visible = false;

            // Together with the alpha-0 background colors, this lets the dashboard behind the
            // element show through by default.
            Graph.Background = System.Windows.Media.Brushes.Transparent;

            // No contour lines are drawn; the surface is colored only through UpdateColoring.
            _surface.ContourLineType = ContourLineType3D.None;

            // Initial Y range of 0..255; SetMin and SetMax below reapply the same values through
            // UpdateAxis.
            Graph.View3D.YAxisPrimary3D.Minimum = _axisMin;
            Graph.View3D.YAxisPrimary3D.Maximum = _axisMax;

            //resume update and render chart.
            Graph.EndUpdate();

            // Configuration setup
            _configuration = new List<IConfField>();

            // Each setting follows the same pattern: a Conf field gets the current value and its
            // setter as callback and is added to _configuration, then the setter runs once so the
            // chart matches the default. The boolean argument is true only for the two background
            // colors.
            var confFillColor = new ConfColor("Fill color", _fillColor, false, SetFillColor);
            _configuration.Add(confFillColor);
            SetFillColor(_fillColor);

            var confMeshColor = new ConfColor("Mesh color", _meshColor, false, SetMeshColor);
            _configuration.Add(confMeshColor);
            SetMeshColor(_meshColor);

            var confBg1 = new ConfColor("Background color", _bgColor1, true, SetBgColor1);
            _configuration.Add(confBg1);
            SetBgColor1(_bgColor1);

            var confBg2 = new ConfColor("Background gradient color", _bgColor2, true, SetBgColor2);
            _configuration.Add(confBg2);
            SetBgColor2(_bgColor2);

            var confAxisColor = new ConfColor("Axis color", _axisColor, false, SetAxisColor);
            _configuration.Add(confAxisColor);
            SetAxisColor(_axisColor);

            var confTickColor = new ConfColor("Tick label color", _tickColor, false, SetTickColor);
            _configuration.Add(confTickColor);
            SetTickColor(_tickColor);

            // Rotation fields are bounded to -90..90 and use ConfInt.Size.SignedByte, a range that
            // a signed byte can hold.
            var confRotX = new ConfInt("X Rotation", _rotationX, -90, 90, ConfInt.Size.SignedByte, SetRotationX);
            _configuration.Add(confRotX);
            SetRotationX(_rotationX);

            var confRotY = new ConfInt("Y Rotation", _rotationY, -90, 90, ConfInt.Size.SignedByte, SetRotationY);
            _configuration.Add(confRotY);
            SetRotationY(_rotationY);

            var confRotZ = new ConfInt("Z Rotation", _rotationZ, -90, 90, ConfInt.Size.SignedByte, SetRotationZ);
            _configuration.Add(confRotZ);
            SetRotationZ(_rotationZ);

            // Packs the six toggles into one byte, where bit n matches the tuple's index. With the
            // defaults (axes, fill and mesh on, palette off) bits 0 to 4 are set, giving
            // 0b00011111 = 31.
            var confShow = new ConfBits(new List<Tuple<int, string, SetBitDelegate>>()
            {
                new Tuple<int, string, SetBitDelegate>(0, "Show X axis", ShowXAxis),
                new Tuple<int, string, SetBitDelegate>(1, "Show Y axis", ShowYAxis),
                new Tuple<int, string, SetBitDelegate>(2, "Show Z axis", ShowZAxis),
                new Tuple<int, string, SetBitDelegate>(3, "Show fill", ShowFill),
                new Tuple<int, string, SetBitDelegate>(4, "Show mesh", ShowMesh),
                new Tuple<int, string, SetBitDelegate>(5, "Use palette coloring", UsePalette)
            },(byte)((_showXAxis ? 1 << 0 : 0)
                     | (_showYAxis ? 1 << 1 : 0) 
                     | (_showZAxis ? 1 << 2 : 0)
                     | (_showFill ? 1 << 3 : 0)
                     | (_showMesh ? 1 << 4 : 0)
                     | (_usePalette ? 1 << 5 : 0)));
            _configuration.Add(confShow);
            
            // ConfBits only receives the initial byte, so each toggle setter runs here to apply
            // the defaults. ShowFill and UsePalette both end in UpdateColoring, which reads both
            // flags.
            ShowXAxis(_showXAxis);
            ShowYAxis(_showYAxis);
            ShowZAxis(_showZAxis);
            ShowFill(_showFill);
            ShowMesh(_showMesh);
            UsePalette(_usePalette);

            // Each option pairs a uint key, a label and the ScalingMode value that SetScalingMode
            // receives as object. The keys 0 to 6 follow the enum's numeric order.
            var scalingModeStatic = new Tuple<uint, string, object>(0, "Static", ScalingMode.Static);
            var scalingModeRoofFloor = new Tuple<uint, string, object>(1, "Scale roof and floor", ScalingMode.AutoRoofFloor);
            var scalingModeRoof = new Tuple<uint, string, object>(2, "Scale roof", ScalingMode.AutoRoof);
            var scalingModeFloor = new Tuple<uint, string, object>(3, "Scale floor", ScalingMode.AutoFloor);
            var scalingModeStickyRoofFloor = new Tuple<uint, string, object>(4, "Sticky scale roof and floor", ScalingMode.StickyRoofFloor);
            var scalingModeStickyRoof = new Tuple<uint, string, object>(5, "Sticky scale roof", ScalingMode.StickyRoof);
            var scalingModeStickyFloor = new Tuple<uint, string, object>(6, "Sticky scale floor", ScalingMode.StickyFloor);
            List<Tuple<uint, string, object>> scalingModes = new List<Tuple<uint, string, object>>();
            scalingModes.Add(scalingModeStatic);
            scalingModes.Add(scalingModeRoofFloor);
            scalingModes.Add(scalingModeRoof);
            scalingModes.Add(scalingModeFloor);
            scalingModes.Add(scalingModeStickyRoofFloor);
            scalingModes.Add(scalingModeStickyRoof);
            scalingModes.Add(scalingModeStickyFloor);

            // The default selection is StickyRoof, which matches _scalingMode; SetScalingMode is
            // not called here because the field already holds that value.
            var confScalingMode = new ConfSelection("Scaling mode", scalingModeStickyRoof, scalingModes, SetScalingMode);
            _configuration.Add(confScalingMode);
            
            // The bounds passed cover the full float range; SetMin and SetMax then rescale the Y
            // axis through UpdateAxis.
            var confMin = new ConfFloat("Axis Minimum", _axisMin, float.MinValue, float.MaxValue, SetMin);
            _configuration.Add(confMin);
            SetMin(_axisMin);

            var confMax = new ConfFloat("Axis Maximum", _axisMax, float.MinValue, float.MaxValue, SetMax);
            _configuration.Add(confMax);
            SetMax(_axisMax);

            // _conf is built only after every field is in _configuration, because it receives that
            // list; SetLocation is passed as its callback for position and size.
            _conf = new ElementConfig(0, 0, 0, 320, 270, SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_SURFACE");

            // AddData receives incoming packets, while the connection callback does nothing.
            SinkUi1.RegisterReader(AddData);
            SinkUi1.RegisterConnectionStateChanged(OnSinkConnectionStateChanged);

            // We don't need this UI to receive or send a command.
            SinkUi1.Visibility = Visibility.Hidden;

            // Bufferize incoming data.
            _gridBuffer = new List<Packet>();

            // Draw data at given fps.
            _updateTimer = new DispatcherTimer();
            _updateTimer.Tick += new EventHandler(UpdateGrid);
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            // A 50 ms interval allows at most 20 redraws per second, however fast packets arrive.
            _updateTimer.Start();
        }

        public uint GetId()
        {
            return _conf.GetId();
        }

        /// <summary>
        /// Only queues the data, and drawing waits for the next timer tick. Empty lists return
        /// before taking the lock.
        /// </summary>
        public void AddData(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
            {
                return;
            }

            lock (_gridBuffer)
            {
                _gridBuffer.AddRange(packet);
            }
        }

        /// <summary>
        /// Each tick draws only the newest buffered packet and discards the rest. When packets
        /// arrive more often than every 50 ms, the grids in between are never shown.
        /// </summary>
        public void UpdateGrid(object sender, System.EventArgs e)
        {
            lock (_gridBuffer)
            {
                // Returning early under the lock avoids rebuilding the chart when nothing new has
                // arrived. AddData can still add packets between this check and the next lock, and
                // the second block then sees them.
                if (_gridBuffer.Count == 0)
                {
                    return;
                }
            }

            int xRange = 0;
            int yRange = 0;
            // Stays 0 by 0, with xRange and yRange at 0, when the source type is not one of the
            // listed grid types or packet.Data does not have the array type for that endpoint
            // type.
            double[,] newGridData = new double[0, 0];

            lock (_gridBuffer)
            {
                var packet = _gridBuffer.Last();
                if (SinkUi1.GetSource() != null)
                {
                    // The endpoint type decides which 2D array type is expected. Each case copies
                    // element by element into doubles, mapping the first index to X and the second
                    // to Z. For example, a 3 by 4 byte grid gives xRange 3, yRange 4 and a 3 by 4
                    // double array.
                    switch (SinkUi1.GetSource().Type)
                    {
                        case EndpointType.Grid8:
                            if (packet.Data is sbyte[,] grid8)
                            {
                                xRange = grid8.GetLength(0);
                                yRange = grid8.GetLength(1);
                                newGridData = new double[xRange, yRange];
                                for (int i = 0; i < xRange; ++i)
                                {
                                    for (int j = 0; j < yRange; ++j)
                                    {
                                        newGridData[i, j] = grid8[i, j];
                                    }
                                }
                            }
                            break;
                        case EndpointType.Gridu8:
                            if (packet.Data is byte[,] gridu8)
                            {
                                xRange = gridu8.GetLength(0);
                                yRange = gridu8.GetLength(1);
                                newGridData = new double[xRange, yRange];
                                for (int i = 0; i < xRange; ++i)
                                {
                                    for (int j = 0; j < yRange; ++j)
                                    {
                                        newGridData[i, j] = gridu8[i, j];
                                    }
                                }
                            }
                            break;
                        case EndpointType.Grid16:
                            if (packet.Data is short[,] grid16)
                            {
                                xRange = grid16.GetLength(0);
                                yRange = grid16.GetLength(1);
                                newGridData = new double[xRange, yRange];
                                for (int i = 0; i < xRange; ++i)
                                {
                                    for (int j = 0; j < yRange; ++j)
                                    {
                                        newGridData[i, j] = grid16[i, j];
                                    }
                                }
                            }
                            break;
                        case EndpointType.Gridu16:
                            if (packet.Data is ushort[,] gridu16)
                            {
                                xRange = gridu16.GetLength(0);
                                yRange = gridu16.GetLength(1);
                                newGridData = new double[xRange, yRange];
                                for (int i = 0; i < xRange; ++i)
                                {
                                    for (int j = 0; j < yRange; ++j)
                                    {
                                        newGridData[i, j] = gridu16[i, j];
                                    }
                                }
                            }
                            break;
                        case EndpointType.Grid32:
                            if (packet.Data is int[,] grid32)
                            {
                                xRange = grid32.GetLength(0);
                                yRange = grid32.GetLength(1);
                                newGridData = new double[xRange, yRange];
                                for (int i = 0; i < xRange; ++i)
                                {
                                    for (int j = 0; j < yRange; ++j)
                                    {
                                        newGridData[i, j] = grid32[i, j];
                                    }
                                }
                            }
                            break;
                        case EndpointType.Gridu32:
                            if (packet.Data is uint[,] gridu32)
                            {
                                xRange = gridu32.GetLength(0);
                                yRange = gridu32.GetLength(1);
                                newGridData = new double[xRange, yRange];
                                for (int i = 0; i < xRange; ++i)
                                {
                                    for (int j = 0; j < yRange; ++j)
                                    {
                                        newGridData[i, j] = gridu32[i, j];
                                    }
                                }
                            }
                            break;
                        case EndpointType.GridFloat:
                            if (packet.Data is float[,] gridFloat)
                            {
                                xRange = gridFloat.GetLength(0);
                                yRange = gridFloat.GetLength(1);
                                newGridData = new double[xRange, yRange];
                                for (int i = 0; i < xRange; ++i)
                                {
                                    for (int j = 0; j < yRange; ++j)
                                    {
                                        newGridData[i, j] = gridFloat[i, j];
                                    }
                                }
                            }
                            break;
                        case EndpointType.GridDouble:
                            if (packet.Data is double[,] gridDouble)
                            {
                                xRange = gridDouble.GetLength(0);
                                yRange = gridDouble.GetLength(1);
                                newGridData = new double[xRange, yRange];
                                for (int i = 0; i < xRange; ++i)
                                {
                                    for (int j = 0; j < yRange; ++j)
                                    {
                                        newGridData[i, j] = gridDouble[i, j];
                                    }
                                }
                            }
                            break;
                    }

                    // The buffer is emptied when a source is set; without one, queued packets
                    // are dropped and nothing is drawn.
                    _gridBuffer.Clear();
                }
                else
                {
                    // Without a source the packets cannot be interpreted, so the queue is emptied
                    // and the chart keeps its last frame.
                    _gridBuffer.Clear();
                    return;
                }
            }

            // With an empty grid (Data not matching the endpoint type) these loops
            // don't run, so gridMin stays double.MaxValue and gridMax stays double.MinValue, the
            // most negative double.
            double gridMin = double.MaxValue;
            double gridMax = double.MinValue;

            // One pass finds the extremes that the scaling modes below use.
            for (int i = 0; i < newGridData.GetLength(0); i++)
            {
                for (int j = 0; j < newGridData.GetLength(1); j++)
                {
                    gridMin = (newGridData[i, j] < gridMin) ? newGridData[i, j] : gridMin;
                    gridMax = (newGridData[i, j] > gridMax) ? newGridData[i, j] : gridMax;
                }
            }

            Graph.BeginUpdate();

            // Auto modes take this frame's extremes, while sticky modes only widen the range. With
            // StickyRoof and _axisMax 255, a frame peaking at 300 raises it to 300, and a later
            // frame peaking at 200 leaves 300; AutoRoof would set 200. Static changes nothing, and
            // in the other modes a bound set through SetMin or SetMax can be replaced here.
            switch (_scalingMode)
            {
                case ScalingMode.AutoFloor:
                    _axisMin = (float)gridMin;
                    break;
                case ScalingMode.StickyFloor:
                    _axisMin = (gridMin < _axisMin) ? (float)gridMin : _axisMin;
                    break;
                case ScalingMode.AutoRoof:
                    _axisMax = (float)gridMax;
                    break;
                case ScalingMode.StickyRoof:
                    _axisMax = (gridMax > _axisMax) ? (float)gridMax : _axisMax;
                    break;
                case ScalingMode.AutoRoofFloor:
                    _axisMin = (float)gridMin;
                    _axisMax = (float)gridMax;
                    break;
                case ScalingMode.StickyRoofFloor:
                    _axisMin = (gridMin < _axisMin) ? (float)gridMin : _axisMin;
                    _axisMax = (gridMax > _axisMax) ? (float)gridMax : _axisMax;
                    break;
            }

            // The series spans the grid indices on X and Z; the Y range is handled by UpdateAxis.
            _surface.RangeMinX = 0;
            _surface.RangeMaxX = xRange;
            _surface.RangeMinZ = 0;
            _surface.RangeMaxZ = yRange;

            Graph.View3D.XAxisPrimary3D.SetRange(0, xRange);
            Graph.View3D.ZAxisPrimary3D.SetRange(0, yRange);

            // UpdateColoring reads the Y axis bounds now on the chart, so the palette here is
            // built from the range in place before UpdateAxis on the next line applies the new
            // bounds.
            UpdateColoring();
            UpdateAxis();

            // The sizes are set before the copy loop, which indexes Data up to xRange-1 and
            // yRange-1.
            _surface.SizeX = xRange;
            _surface.SizeZ = yRange;

            for (int i = 0; i < xRange; ++i)
            {
                for (int j = 0; j < yRange; ++j)
                {
                    _surface.Data[i, j].Y = newGridData[i, j];
                }
            }

            // Marks the rewritten Data as changed so the chart redraws it within the current
            // update batch.
            _surface.InvalidateData();
            Graph.EndUpdate();
        }

        /// <summary>
        /// Connection changes need no handling in this element.
        /// </summary>
        public void OnSinkConnectionStateChanged(SinkUI sender, bool connected)
        {
            return;
        }

        /// <summary>
        /// This element only consumes data, so it has no source endpoint.
        /// </summary>
        public SourceUI GetSourceUI()
        {
            return null;
        }

        /// <summary>
        /// Prefers the first SinkUI in SinkUiPanel without a connection. When all of them are
        /// connected, it falls back to SinkUi1, so the result can already be connected.
        /// </summary>
        public SinkUI GetSinkUI()
        {
            foreach (Object o in SinkUiPanel.Children)
            {
                SinkUI s = o as SinkUI;
                if (s != null && !s.IsConnected)
                {
                    return s;
                }
            }
            return SinkUi1;
        }
        
        /// <summary>
        /// Returns false only when source or the chosen sink is null; otherwise it couples the two
        /// through Coupler and returns true.
        /// </summary>
        public bool ConnectSource(SourceUI source, Dictionary<string, uint> parameters = null)
        {
            var sink = GetSinkUI();
            if (source != null && sink != null)
            {
                Coupler.Couple(source, sink);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes the config panel only when this element is the dashboard's current selection,
        /// and always calls _dashboard.UpdateResize for it.
        /// </summary>
        public void UpdateEditBoxes()
        {
            if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
            {
                _dashboard.ConfigSelect(this);
            }

            _dashboard.UpdateResize(this);
        }

        /// <summary>
        /// Copies the live z-index, position and canvas size into _conf so that a later Save stores
        /// the current layout.
        /// </summary>
        public void UpdateStdConfig()
        {
            _conf.Zindex = Panel.GetZIndex(this);
            _conf.Left = (uint)Canvas.GetLeft(this);
            _conf.Top = (uint)Canvas.GetTop(this);
            _conf.Width = (uint)canvas.Width;
            _conf.Height = (uint)canvas.Height;
        }

        public UIElement GetConfig()
        {
            return _conf.GetPanel();
        }

        // Specific control config implementation ------------------------------------------------

        public void SetFillColor(Color color)
        {
            // Sets both ToneColor and BaseColor. In palette mode the new color reaches the lowest
            // palette step only when UpdateColoring runs next, which UpdateGrid does on every
            // drawn frame.
            _fillColor = color;
            Graph.BeginUpdate();
            _surface.ToneColor = _fillColor;
            _surface.BaseColor = _fillColor;
            Graph.EndUpdate();
        }

        public void SetMeshColor(Color color)
        {
            _meshColor = color;
            Graph.BeginUpdate();
            _surface.WireframeLineStyle.Color = _meshColor;
            Graph.EndUpdate();
        }

        /// <summary>
        /// The two background colors go to ChartBackground as its color and gradient color, each
        /// through its own setter.
        /// </summary>
        public void SetBgColor1(Color color)
        {
            _bgColor1 = color;
            Graph.BeginUpdate();
            Graph.ChartBackground.Color = _bgColor1;
            Graph.EndUpdate();
        }

        public void SetBgColor2(Color color)
        {
            _bgColor2 = color;
            Graph.BeginUpdate();
            Graph.ChartBackground.GradientColor = _bgColor2;
            Graph.EndUpdate();
        }

        public void SetAxisColor(Color color)
        {
            _axisColor = color;
            Graph.BeginUpdate();
            Graph.View3D.XAxisPrimary3D.AxisColor = _axisColor;
            Graph.View3D.YAxisPrimary3D.AxisColor = _axisColor;
            Graph.View3D.ZAxisPrimary3D.AxisColor = _axisColor;
            Graph.EndUpdate();
        }

        public void SetTickColor(Color color)
        {
            _tickColor = color;
            Graph.BeginUpdate();
            Graph.View3D.XAxisPrimary3D.LabelsColor = _tickColor;
            Graph.View3D.YAxisPrimary3D.LabelsColor = _tickColor;
            Graph.View3D.ZAxisPrimary3D.LabelsColor = _tickColor;
            Graph.EndUpdate();
        }

        /// <summary>
        /// Axis visibility takes effect at once; unlike ShowFill, it does not go through
        /// UpdateColoring.
        /// </summary>
        public void ShowXAxis(bool show)
        {
            _showXAxis = show;
            Graph.BeginUpdate();
            Graph.View3D.XAxisPrimary3D.Visible = _showXAxis;
            Graph.EndUpdate();
        }

        public void ShowYAxis(bool show)
        {
            _showYAxis = show;
            Graph.BeginUpdate();
            Graph.View3D.YAxisPrimary3D.Visible = _showYAxis;
            Graph.EndUpdate();
        }

        public void ShowZAxis(bool show)
        {
            _showZAxis = show;
            Graph.BeginUpdate();
            Graph.View3D.ZAxisPrimary3D.Visible = _showZAxis;
            Graph.EndUpdate();
        }

        public void ShowFill(bool show)
        {
            _showFill = show;
            UpdateColoring();
        }

        public void ShowMesh(bool show)
        {
            _showMesh = show;
            Graph.BeginUpdate();
            // Switches the wireframe on or off only; its color comes from SetMeshColor.
            _surface.WireframeType = (_showMesh == true) ? SurfaceWireframeType3D.Wireframe : SurfaceWireframeType3D.None;
            Graph.EndUpdate();
        }

        public void UsePalette(bool use)
        {
            _usePalette = use;
            UpdateColoring();
        }

        /// <summary>
        /// Chooses the fill from _showFill and _usePalette: no fill, a single toned color, or a
        /// palette by Y. The palette is rebuilt on each call with four steps at 10%, 40%, 60% and
        /// 100% of the Y axis span. With the axis at 0..255 the span is 255, giving steps at 25.5
        /// (fill color), 102 (yellow), 153 (green) and 255 (white).
        /// </summary>
        private void UpdateColoring()
        {
            Graph.BeginUpdate();
            if (_showFill)
            {
                if (!_usePalette)
                {
                    _surface.Fill = SurfaceFillStyle.Toned;
                }
                else
                {
                    _surface.Fill = SurfaceFillStyle.PalettedByY;
                    ValueRangePalette palette = new ValueRangePalette(_surface);

                    // Clears the steps so that only the four added below define the colors.
                    palette.Steps.Clear();

                    palette.MinValue = Graph.View3D.YAxisPrimary3D.Minimum;
                    var span = Graph.View3D.YAxisPrimary3D.Maximum - Graph.View3D.YAxisPrimary3D.Minimum;

                    // After a switch back to toned fill, BaseColor stays white until SetFillColor
                    // sets it again.
                    _surface.BaseColor = System.Windows.Media.Brushes.White.Color;
                    
                    palette.Steps.Add(new PaletteStep(palette, _fillColor, Graph.View3D.YAxisPrimary3D.Minimum + span * 0.1));
                    palette.Steps.Add(new PaletteStep(palette, System.Windows.Media.Brushes.Yellow.Color, Graph.View3D.YAxisPrimary3D.Minimum + span * 0.4));
                    palette.Steps.Add(new PaletteStep(palette, System.Windows.Media.Brushes.Green.Color, Graph.View3D.YAxisPrimary3D.Minimum + span * 0.6));
                    palette.Steps.Add(new PaletteStep(palette, System.Windows.Media.Brushes.White.Color, Graph.View3D.YAxisPrimary3D.Minimum + span * 1.0));

                    _surface.ContourPalette = palette;
                }
            }
            else
            {
                _surface.Fill = SurfaceFillStyle.None;
            }
            Graph.EndUpdate();
        }

        /// <summary>
        /// Camera setters take effect at once; they run from the constructor and as callbacks of
        /// the rotation config fields.
        /// </summary>
        public void SetRotationX(int rotation)
        {
            _rotationX = rotation;
            Graph.BeginUpdate();
            Graph.View3D.Camera.RotationX = _rotationX;
            Graph.EndUpdate();
        }

        public void SetRotationY(int rotation)
        {
            _rotationY = rotation;
            Graph.BeginUpdate();
            Graph.View3D.Camera.RotationY = _rotationY;
            Graph.EndUpdate();
        }

        public void SetRotationZ(int rotation)
        {
            _rotationZ = rotation;
            Graph.BeginUpdate();
            Graph.View3D.Camera.RotationZ = _rotationZ;
            Graph.EndUpdate();
        }

        /// <summary>
        /// The numeric values 0 to 6 line up with the uint keys of the scaling-mode selection built
        /// in the constructor.
        /// </summary>
        private enum ScalingMode
        {
            Static = 0,
            AutoRoofFloor,
            AutoRoof,
            AutoFloor,
            StickyRoofFloor,
            StickyRoof,
            StickyFloor
        }

        public void SetScalingMode(object mode)
        {
            // The selection delivers the mode as object, and anything that is not a boxed
            // ScalingMode, null included, falls back to StickyRoof. UpdateAxis only reapplies the
            // current bounds; the new mode first moves them on the next drawn frame.
            _scalingMode = (mode as ScalingMode?) ?? ScalingMode.StickyRoof;
            UpdateAxis();
        }

        /// <summary>
        /// Takes effect at once, but in the floor-scaling modes UpdateGrid may replace this value
        /// on the next frame.
        /// </summary>
        public void SetMin(float value)
        {
            _axisMin = value;
            UpdateAxis();
        }

        public void SetMax(float value)
        {
            _axisMax = value;
            UpdateAxis();
        }

        /// <summary>
        /// Only the Y axis range comes from _axisMin and _axisMax; the X and Z ranges follow the
        /// grid size in UpdateGrid.
        /// </summary>
        private void UpdateAxis()
        {
            Graph.BeginUpdate();
            Graph.View3D.YAxisPrimary3D.SetRange(_axisMin, _axisMax);
            Graph.EndUpdate();
        }

        /// <summary>
        /// Shows or collapses every SinkUI in the panel. Collapsed also frees the layout space,
        /// unlike the Hidden state the constructor sets on SinkUi1.
        /// </summary>
        public void EndpointVisible(bool visible)
        {
            foreach (Object o in SinkUiPanel.Children)
            {
                SinkUI sink = o as SinkUI;
                if (sink != null)
                {
                    sink.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public uint GetConfigTop()
        {
            return _conf.Top;
        }

        public uint GetConfigLeft()
        {
            return _conf.Left;
        }

        public uint GetConfigWidth()
        {
            return _conf.Width;
        }

        public uint GetConfigHeight()
        {
            return _conf.Height;
        }

        /// <summary>
        /// Non-positive sizes are ignored. The canvas and chart are resized together, so GetWidth,
        /// GetHeight and UpdateStdConfig, which read the canvas, match the chart.
        /// </summary>
        public void SetWidth(double px)
        {
            if (px > 0)
            {
                canvas.Width = px;
                Graph.Width = px;
            }
        }

        public void SetHeight(double px)
        {
            if (px > 0)
            {
                canvas.Height = px;
                Graph.Height = px;
            }
        }

        public double GetWidth()
        {
            return canvas.Width;
        }

        public double GetHeight()
        {
            return canvas.Height;
        }

        public void UpdateParams(List<byte> generalParameters, List<byte> specificParameters)
        {
            _conf.UpdateParams(generalParameters, specificParameters);
        }

        // Save/Restore ---------------------------------------------------------------

        public string Save()
        {
            return _conf.Save();
        }

        /// <summary>
        /// Each call passes the data and the running count to _conf.Parsing. The restore is
        /// complete once the count equals the number of config fields plus five, which is 18 with
        /// the 13 fields built in the constructor. Only then is the counter reset, the element
        /// added to the dashboard and true returned.
        /// </summary>
        public bool Parsing(string data, DashboardPanel dashboard)
        {
            _configCount = _conf.Parsing(data, _configCount);
            if (_configCount == (_configuration.Count + 5))
            {
                _configCount = 0;
                dashboard.AddElementResizeWidth(this);
                //The above statement, when restoring a second display in the layout file, the
                //white space does not show non-transparent background. The following statement helps resolve this.
                //Trigger the dashboard to refresh background. See Bug#307
                this.IsEnabled = false;
                this.IsEnabled = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Callback that ElementConfig receives for applying a stored layout. Position and z-index
        /// are always applied, but a zero width or height keeps the current size; UpdateEditBoxes
        /// then refreshes the dashboard's view of the element.
        /// </summary>
        public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
        {
            Panel.SetZIndex(this, zindex);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            if (width > 0)
            {
                canvas.Width = width;
                Graph.Width = width;
            }
            if (height > 0)
            {
                canvas.Height = height;
                Graph.Height = height;
            }
            UpdateEditBoxes();
        }

        public void SetZIndex(int zindex)
        {
            Panel.SetZIndex(this, zindex);
        }

        public void SetTitle(string text)
        {
            // Only the text changes; Graph.Title.Visible, set to false in the constructor, is left
            // as it is.
            Graph.Title.Text = text;
        }

        public string GetTitle()
        {
            return Graph.Title.Text;
        }

        /// <summary>
        /// Standard dispose pattern: the finalizer passes false, which skips CleanUp, so the timer
        /// and chart are released only through Dispose or a direct CleanUp call.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanUp();
            }
        }

        ~SurfaceControl()
        {
            Dispose(false);
        }

        public void CleanUp()
        {
            // The timer stops first so that no tick runs UpdateGrid against the chart disposed
            // below.
            _updateTimer.Stop();
            foreach (SinkUI sink in SinkUiPanel.Children)
            {
                // Every sink gets DisconnectSource before the children are removed from the panel.
                sink.DisconnectSource();
            }
            SinkUiPanel.Children.Clear();
            Graph.Dispose();
            // Releases the dashboard reference held since construction.
            _dashboard = null;
        }
    }
}
