/*
 * Shows the newest grid packet from a connected source as a 3D surface, redrawn up to 20 times a
 * second. The sink's reader callback, AddData, only appends incoming packets to a locked buffer. A
 * 50 ms DispatcherTimer, UpdateGrid, takes the last buffered packet and clears the rest. It
 * converts that packet's 2D array to doubles according to the source's endpoint type, then resizes
 * and refills the surface. The mouse handlers on the host border let the user drag the chart
 * taller or shorter, and Window_OnClose stops the timer and detaches the control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Series3D;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Linq;

namespace DataVisualizerLib.Views.Graph
{
    /// <summary>
    /// SurfaceGrid draws the most recent grid packet as a 3D surface.
    /// </summary>
    public partial class SurfaceGrid
    {
        /// <summary>
        /// Built once in the constructor and added to Host; every later redraw reuses this chart.
        /// </summary>
        private readonly LightningChartUltimate _chart;
        /// <summary>
        /// True between a left press on the resize border and its release; it gates
        /// HostBorder_MouseMove.
        /// </summary>
        private bool _dragging;
        private bool _mouseOver;
        /// <summary>
        /// Last mouse Y relative to Host that a resize was applied from, so each move adds only the
        /// new delta.
        /// </summary>
        private double _mouseY;
        /// <summary>
        /// The single surface series; UpdateGrid resizes it and overwrites its heights on each tick
        /// that has data.
        /// </summary>
        private SurfaceGridSeries3D _surface;
        //Buffer
        private readonly List<Packet> _gridBuffer;
        private readonly DispatcherTimer _updateTimer;

        public SurfaceGrid(MainControl app)
        {
            InitializeComponent();

            // Create a 3D surface grid chart in code
            _chart = new LightningChartUltimate();
            _chart.ChartName = "Simple 3d surface grid chart";
            
            // BeginUpdate/EndUpdate batch all of the setup below into a single chart refresh.
            _chart.BeginUpdate();
            
            // Set the graph height
            _chart.Height = 350;
            _chart.ActiveView = ActiveView.View3D;
            _chart.View3D.Camera.RotationX = 38;
            // Add one surface grid to the chart, bound to the primary axes
            _surface = new SurfaceGridSeries3D(_chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);
            _chart.View3D.SurfaceGridSeries3D.Add(_surface);
            

            // Change mouse button usage to Pan,Zoom to Pan,Rotate
            _chart.View3D.ZoomPanOptions.RightMouseButtonAction = MouseButtonAction3D.Rotate;

            // Disable the wall outlines
            _chart.View3D.WallOnBottom.Visible = false;
            _chart.View3D.WallOnTop.Visible = false;
            _chart.View3D.WallOnBack.Visible = false;
            _chart.View3D.WallOnFront.Visible = false;
            _chart.View3D.WallOnLeft.Visible = false;
            _chart.View3D.WallOnRight.Visible = false;
            //Set background color
            _chart.Background = System.Windows.Media.Brushes.White;
            _chart.ChartBackground.GradientFill = GradientFill.Solid;
            _chart.ChartBackground.Color = Color.FromRgb(255, 255, 255);

            // Invisible axis and titles
            _chart.View3D.XAxisPrimary3D.Visible = false;
            _chart.View3D.YAxisPrimary3D.Visible = false;
            _chart.View3D.ZAxisPrimary3D.Visible = false;
            _chart.View3D.XAxisPrimary3D.Title.Visible = false;
            _chart.View3D.YAxisPrimary3D.Title.Visible = false;
            _chart.View3D.ZAxisPrimary3D.Title.Visible = false;

            // Hide the chart title
            _chart.Title.Visible = false;

            // Hide legend box
            _chart.View3D.LegendBox.Visible = false; 

            _chart.EndUpdate();
            
            //attach the graph to the host
            Host.Children.Add(_chart);

            // Warns once, at construction, when the tier check is below 2; the control is still
            // built and runs either way.
            if (RenderCapability.Tier < 2)
            {
                MessageBox.Show("HW rendering is not enabled!\n You may experinece performace problems or the graph may not work at all.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Register a receiver to the sink ui
            SinkUi.SinkName = "Grid input";
            SinkUi.Type = EndpointType.Grid;
            // AddData is registered before the buffer and timer are created, so it relies on no
            // packets being delivered until the constructor has finished.
            SinkUi.RegisterReader(AddData);
            _gridBuffer = new List<Packet>();
            _updateTimer = new DispatcherTimer();
            _updateTimer.Tick += UpdateGrid;
            // 50 ms between ticks gives at most 20 surface redraws per second; packets arriving in
            // between, except the last one, are never drawn.
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            _updateTimer.Start();
        }

        /// <summary>
        /// Only buffers packets, with no chart work, so the caller is not held up by rendering.
        /// Empty lists are dropped so they never reach the buffer.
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
        /// Runs on the dispatcher thread for each timer tick. It returns early when nothing arrived
        /// since the last tick, which leaves the previous surface on screen.
        /// </summary>
        public void UpdateGrid(object sender, EventArgs e) {
            lock (_gridBuffer)
            {
                if (_gridBuffer.Count == 0)
                {
                    return;
                }
            }
            

            // These stay 0, and the array stays 0×0, when the packet's data is not the array type
            // expected for the source type or the type has no case below. The surface then gets a
            // zero size.
            int maxX = 0;
            int maxY = 0;
            double minVal = double.MaxValue;
            // maxVal starts at 10, not at the data's maximum, so the Y axis top never drops below
            // 10 plus the margin. For values 2..4, the top is 10 + 0.1×|10−2| = 10.8.
            double maxVal = 10;
            double[,] arrayDouble = new double[0, 0];
            
            // Only grab the most recent packet and discard the rest
            lock (_gridBuffer)
            {
                // Safe without a count check: only this method clears the buffer, and it already
                // saw a non-empty buffer, so other threads can only have added packets since.
                var grid = _gridBuffer.Last();
                // The cast is chosen from the connected source's declared type, not from the
                // packet, so a packet whose Data is another array type falls through as 0×0.
                switch (SinkUi.GetSource().Type)
                {
                    case EndpointType.Grid8:
                        var arr8 = grid.Data as sbyte[,];
                        if (arr8 != null)
                        {
                            maxX = arr8.GetLength(0);
                            maxY = arr8.GetLength(1);
                            arrayDouble = new double[maxX, maxY];
                            for (int x = 0; x < maxX; x++)
                            {
                                for (int y = 0; y < maxY; y++)
                                {
                                    // Each case widens its element type to double element by
                                    // element. Dimension 0 becomes the surface X and dimension 1
                                    // becomes Z.
                                    arrayDouble[x, y] = arr8[x, y];
                                }
                            }
                        }
                        break;
                    case EndpointType.Gridu8:
                        var arru8 = grid.Data as byte[,];
                        if (arru8 != null)
                        {
                            maxX = arru8.GetLength(0);
                            maxY = arru8.GetLength(1);
                            arrayDouble = new double[maxX, maxY];
                            for (int x = 0; x < maxX; x++)
                            {
                                for (int y = 0; y < maxY; y++)
                                {
                                    arrayDouble[x, y] = arru8[x, y];
                                }
                            }
                        }
                        break;
                    case EndpointType.Grid16:
                        var arr16 = grid.Data as short[,];
                        if (arr16 != null)
                        {
                            maxX = arr16.GetLength(0);
                            maxY = arr16.GetLength(1);
                            arrayDouble = new double[maxX, maxY];
                            for (int x = 0; x < maxX; x++)
                            {
                                for (int y = 0; y < maxY; y++)
                                {
                                    arrayDouble[x, y] = arr16[x, y];
                                }
                            }
                        }
                        break;
                    case EndpointType.Gridu16:
                        var arru16 = grid.Data as ushort[,];
                        if (arru16 != null)
                        {
                            maxX = arru16.GetLength(0);
                            maxY = arru16.GetLength(1);
                            arrayDouble = new double[maxX, maxY];
                            for (int x = 0; x < maxX; x++)
                            {
                                for (int y = 0; y < maxY; y++)
                                {
                                    arrayDouble[x, y] = arru16[x, y];
                                }
                            }
                        }
                        break;
                    case EndpointType.Grid32:
                        var arr32 = grid.Data as int[,];
                        if (arr32 != null)
                        {
                            maxX = arr32.GetLength(0);
                            maxY = arr32.GetLength(1);
                            arrayDouble = new double[maxX, maxY];
                            for (int x = 0; x < maxX; x++)
                            {
                                for (int y = 0; y < maxY; y++)
                                {
                                    arrayDouble[x, y] = arr32[x, y];
                                }
                            }
                        }
                        break;
                    case EndpointType.Gridu32:
                        var arru32 = grid.Data as uint[,];
                        if (arru32 != null)
                        {
                            maxX = arru32.GetLength(0);
                            maxY = arru32.GetLength(1);
                            arrayDouble = new double[maxX, maxY];
                            for (int x = 0; x < maxX; x++)
                            {
                                for (int y = 0; y < maxY; y++)
                                {
                                    arrayDouble[x, y] = arru32[x, y];
                                }
                            }
                        }
                        break;
                    case EndpointType.GridFloat:
                        var arrf = grid.Data as float[,];
                        if (arrf != null)
                        {
                            maxX = arrf.GetLength(0);
                            maxY = arrf.GetLength(1);
                            arrayDouble = new double[maxX, maxY];
                            for (int x = 0; x < maxX; x++)
                            {
                                for (int y = 0; y < maxY; y++)
                                {
                                    arrayDouble[x, y] = arrf[x, y];
                                }
                            }
                        }
                        break;
                    case EndpointType.GridDouble:
                        var arrd = grid.Data as double[,];
                        if (arrd != null)
                        {
                            maxX = arrd.GetLength(0);
                            maxY = arrd.GetLength(1);
                            arrayDouble = new double[maxX, maxY];
                            for (int x = 0; x < maxX; x++)
                            {
                                for (int y = 0; y < maxY; y++)
                                {
                                    arrayDouble[x, y] = arrd[x, y];
                                }
                            }
                        }
                        break; 
                }
                // Clearing inside the same lock discards every older packet and this one, so the
                // next tick only sees packets that arrived after this point.
                _gridBuffer.Clear();
            }

            // Scans the converted grid for its minimum and maximum to size the Y axis. For values
            // 0..50, minVal = 0 and maxVal = 50.
            for (int x = 0; x < arrayDouble.GetLength(0); x++)
            {
                for (int y = 0; y < arrayDouble.GetLength(1); y++)
                {
                    minVal = (arrayDouble[x,y] < minVal) ? arrayDouble[x, y] : minVal;
                    maxVal = (arrayDouble[x,y] > maxVal) ? arrayDouble[x, y] : maxVal;
                }
            }

            _chart.BeginUpdate();

            // Just for this simple example - generate static value range for X and Z axes
            _surface.RangeMinX = 0;
            _surface.RangeMaxX = maxX;
            _surface.RangeMinZ = 0;
            _surface.RangeMaxZ = maxY;

            _chart.View3D.XAxisPrimary3D.SetRange(0.0, maxX);
            _chart.View3D.ZAxisPrimary3D.SetRange(0.0, maxY);
            // Adds 10% of the value span above the top. For values 0..50 the Y range is 0 to 50 +
            // 0.1×50 = 55; values below 0 fall under the axis start.
            _chart.View3D.YAxisPrimary3D.SetRange(0.0, maxVal + 0.1*Math.Abs(maxVal-minVal));
            
            //changed surface style
            _surface.ContourLineType = ContourLineType3D.None;
            _surface.Fill = SurfaceFillStyle.FromSurfacePoints;
            _surface.ToneColor = Color.FromRgb(50, 100, 100);

          

            // The sizes are set before Data is written so the grid has maxX × maxY nodes for the
            // loop below to index.
            _surface.SizeX = maxX;
            _surface.SizeZ = maxY;


            for (int x = 0; x < maxX; x++)
            {
                for (int y = 0; y < maxY; y++)
                {
                    // Only the height (Y) of each node is written. X and Z positions come from the
                    // Range settings above, which spread the nodes from 0 to maxX and from 0 to
                    // maxY.
                    _surface.Data[x, y].Y = arrayDouble[x, y];
                }
            }

            // InvalidateData tells the series its Data array changed so it is redrawn when
            // EndUpdate commits the batch.
            _surface.InvalidateData();
            _chart.EndUpdate();
        }

        /// <summary>
        /// Stops and unsubscribes the timer, then disconnects the sink so AddData gets no more
        /// packets. It then removes this control from its parent, which must be a StackPanel or the
        /// cast throws.
        /// </summary>
        private void Window_OnClose(object sender, EventArgs e)
        {
            _updateTimer.Stop();
            _updateTimer.Tick -= UpdateGrid;
            SinkUi.DisconnectSource();
           

            ((StackPanel)Parent).Children.Remove(this);
        }

        private void Border_DragEnter(object sender, DragEventArgs e)
        {


        }

        private void Border_Drop(object sender, DragEventArgs e)
        {

          
            
        }

        /// <summary>
        /// A resize drag starts only when the pointer is over the border. Capturing the mouse keeps
        /// move and release events coming here even if the pointer leaves the rectangle.
        /// </summary>
        private void HostBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mouseOver)
            {
                _dragging = true;
                Mouse.Capture((Rectangle)sender);
                _mouseY = Mouse.GetPosition(Host).Y;
            }
        }

        private void HostBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // The vertical-resize cursor is set app-wide through OverrideCursor; MouseLeave resets
            // it to null.
            Mouse.OverrideCursor = Cursors.SizeNS;
            _mouseOver = true;
        }

        private void HostBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
            _mouseOver = false;
        }

        /// <summary>
        /// Grows or shrinks Host by the vertical mouse movement since the last applied step, and
        /// keeps the chart the same height. From 350 with the mouse moving from Y = 100 to Y = 130,
        /// Host becomes 380.
        /// </summary>
        private void HostBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                double yNew = Mouse.GetPosition(Host).Y;
                double yDiff = yNew - _mouseY;
                // A step that would make the height zero or negative is skipped, and _mouseY is
                // not advanced, so the drag resumes from the old point.
                if (Host.Height + yDiff > 0)
                {
                    _mouseY = Mouse.GetPosition(Host).Y;
                    Host.Height += yDiff;
                    _chart.Height = Host.Height;
                }
            }
        }

        /// <summary>
        /// Ends the drag and releases the capture taken in HostBorder_MouseLeftButtonDown.
        /// </summary>
        private void HostBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                _dragging = false;
                Mouse.Capture(null);
            }
        }

    }
}
