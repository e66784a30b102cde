/*
 * Code-behind for a dashboard control that holds its elements either on a plain canvas or in a tab
 * control. Both are ContainerControl instances, and the containerControl field points at whichever
 * one is active; most calls are forwarded to it. The control loads dashboard layouts from a
 * brace-delimited text format and saves them in the same format. Each file starts with a header
 * block (title, background colour, height), followed by element blocks, each tagged with a type
 * and then fed line by line to the matching element control. Toolbox items start a drag-and-drop
 * of an element type, and border rectangles resize the container with the mouse. Log sinks are
 * built from streamer variables, coupled to their sources, and written through a FileLogger chosen
 * by file extension. Initialize registers a demo-mode handler with the host, and CleanUp removes
 * it again.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using DataVisualizerLib.Views.Converters;
using DataVisualizerLib.Views.Converters.Data_Streamer;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizer;
using DataVisualizerLib.Views.Logging;


#endregion

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    ///     Interaction logic for DashboardPanel.xaml
    /// </summary>
    public partial class DashboardPanel : UserControl, IDisposable
    {
        #region Public delegates

        /// <summary>
        /// Signature of the listeners that canvas_SizeChanged calls with the canvas width and
        /// height.
        /// </summary>
        public delegate void CanvasSizeChangedCallback(double width, double height);
        #endregion

        #region Public attribute

        /// <summary>
        /// The active container. InitContainerControl sets it to canvas, and LoadConfigFile
        /// switches it to tabcontrol when it reads a DB_TYPE_TAB block. It must be set before any
        /// of the forwarding methods below are called.
        /// </summary>
        public ContainerControl containerControl;

        #endregion

        #region Private Attribute

        /// <summary>
        /// Host control that delivers demo-mode changes to SetDemoMode. Dispose clears it.
        /// </summary>
        private MainControl _app;

        /// <summary>
        /// True from a mouse-down on a hovered border rectangle until the matching mouse-up. The
        /// bottom and right border handlers share it.
        /// </summary>
        private bool _dragging;

        private readonly List<DependencyObject> _hitResultsList = new List<DependencyObject>();

        /// <summary>
        /// Set when the left button is pressed over a toolbox item, and cleared on release or as
        /// soon as a drag starts, so one press starts at most one drag.
        /// </summary>
        private Boolean _isHit;

        /// <summary>
        /// Set by the border MouseEnter handlers and cleared by MouseLeave. A mouse-down starts a
        /// resize only while this is true.
        /// </summary>
        private bool _mouseOver;
        /// <summary>
        /// Last pointer coordinates relative to containerControl. Each resize step measures its
        /// change from these values and then moves them forward.
        /// </summary>
        private double _mouseY;
        private double _mouseX;

        /// <summary>
        /// Resize handles, each paired with one element. UpdateResize moves the handles whose
        /// element matches the one it is given.
        /// </summary>
        private readonly List<ResizeControl> _resizeList = new List<ResizeControl>();
        /// <summary>
        /// Index of the next line in the dashboard header block for Parsing(string): 1 is the
        /// title, 2 the colour, 3 the height. It wraps to 0 after the fourth line, and
        /// LoadConfigFile also resets it whenever it reads an element type line.
        /// </summary>
        private int configCount;
        /// <summary>
        /// Incremented for each element or tab read from a file. CreateElement uses its current
        /// value as the id of a new element and then increments it.
        /// </summary>
        private uint elementCnt;
        /// <summary>
        /// Element that receives the configuration lines of the block LoadConfigFile is currently
        /// reading.
        /// </summary>
        private UIElement parsing_element;
        /// <summary>
        /// Non-null while logging is running. StartLogBtn_Click creates and closes it, and
        /// LogDashboardData drops packets while it is null.
        /// </summary>
        private FileLogger _dashboardLogger;
        /// <summary>
        /// Number of sinks coupled by the last ConnectLogSink(true), and therefore the number of
        /// LogDashboardData calls that make up one output row.
        /// </summary>
        private int _logSinkCount;
        /// <summary>
        /// Number of sinks that have written into the current log row. It returns to 0 when the row
        /// is ended with a newline.
        /// </summary>
        private int _loggerCountManager;
        /// <summary>
        /// Variables passed to CreateLogSink. ConnectLogSink finds each sink's source here by name.
        /// </summary>
        private List<DataStreamerVariable> _variables;

        /// <summary>
        /// Title exactly as set, possibly empty, while the window header shows a fallback text for
        /// an empty title. GetTitle and SaveBtn_Click use this value.
        /// </summary>
        private string _title = "";
        /// <summary>
        /// Text after the second colon of an element block's first data line. Its first comma field
        /// selects the canvas; for example, "a:b:2,x" gives "2,x" and SetCanvas(2).
        /// </summary>
        private string _tabItemId = "";
        /// <summary>
        /// Listeners called in registration order on every canvas size change.
        /// </summary>
        private List<CanvasSizeChangedCallback> _canvasSizeChangedCallbacks = new List<CanvasSizeChangedCallback>();

        #endregion

        #region Public Properties

        /// <summary>
        /// Window-relative position where the left button went down on a toolbox item. A drag
        /// starts once the pointer moves more than 1 unit from it on either axis.
        /// </summary>
        public Point _startPoint { get; private set; }
        /// <summary>
        /// Background colour from the last parsed dashboard header.
        /// </summary>
        public Color canvasColor { get; private set; }

        /// <summary>
        /// Empty when the panel was built with the one-argument constructor.
        /// </summary>
        public string DeviceId { get; private set; }

        #endregion


        #region Public Constructors

        /// <summary>
        /// DeviceId is still null while Initialize runs here and is only set to empty afterwards;
        /// the other constructor sets it before Initialize.
        /// </summary>
        public DashboardPanel(MainControl app)
        {
            _app = app;
            Initialize();
            DeviceId = "";
        }

        public DashboardPanel(MainControl app, string deviceId)
        {
            _app = app;
            DeviceId = deviceId;
            Initialize();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// InitializeComponent must run first, so that the named parts (canvas, tabcontrol,
        /// buttons) exist before InitContainerControl uses them. SetDemoMode stays registered with
        /// the host until CleanUp removes it.
        /// </summary>
        private void Initialize()
        {
            InitializeComponent();
            InitContainerControl();
            _app.AddDemoModeHandler(SetDemoMode);
        }

        /// <summary>
        /// Both containers get a reference back to this panel, the canvas becomes the active
        /// container, and only then is its config selector initialised.
        /// </summary>
        public void InitContainerControl()
        {
            canvas.dashboardInitialize(this);
            tabcontrol.dashboardInitialize(this);
            containerControl = canvas;
            containerControl.initConfigSelector();
        }
        /// <summary>
        /// List.Add accepts duplicates, so a callback registered twice is called twice. UnRegister
        /// removes only the first matching entry.
        /// </summary>
        public void RegisterSizeChangedCallback(CanvasSizeChangedCallback callback)
        {
            _canvasSizeChangedCallbacks.Add(callback);
        }

        public void UnRegisterSizeChangedCallback(CanvasSizeChangedCallback callback)
        {
            _canvasSizeChangedCallbacks.Remove(callback);
        }

        /// <summary>
        /// Demo mode hides the edit panel and the record controls. Turning it off shows them again.
        /// </summary>
        private void SetDemoMode(bool enable)
        {
            EditPanel.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
            RecCtrl.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion

        #region Resize handler

        /// <summary>
        /// Capturing the mouse on the rectangle keeps move and up events coming after the pointer
        /// leaves the thin border. The start Y is recorded relative to the container so later moves
        /// can be measured from it.
        /// </summary>
        private void HostBorderBottom_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mouseOver == true)
            {
                _dragging = true;
                Mouse.Capture((Rectangle) sender);
                _mouseY = Mouse.GetPosition(containerControl).Y;
            }
        }

        /// <summary>
        /// Mouse.OverrideCursor applies to the whole application until MouseLeave resets it to
        /// null.
        /// </summary>
        private void HostBorderBottom_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.SizeNS;
            _mouseOver = true;
        }

        private void HostBorderBottom_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
            _mouseOver = false;
        }

        /// <summary>
        /// Height changes in steps: each move adds the pointer's change since the last step to
        /// ActualHeight. For example, with ActualHeight 300 and a reference Y of 300, moving to 320
        /// gives newY 20, a height of 320 and a new reference of 320. A move that would make the
        /// height 0 or less is ignored and leaves the reference unchanged.
        /// </summary>
        private void HostBorderBottom_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                double newY = Mouse.GetPosition(containerControl).Y - _mouseY;
                if ((containerControl.ActualHeight + newY) > 0)
                {
                    _mouseY = Mouse.GetPosition(containerControl).Y;
                    containerControl.Height = containerControl.ActualHeight + newY;
                }
            }
        }

        /// <summary>
        /// Ending the drag releases the capture taken on mouse-down, so other elements receive
        /// mouse input again.
        /// </summary>
        private void HostBorderBottom_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                _dragging = false;
                Mouse.Capture(null);
            }
        }

        /// <summary>
        /// Same as the bottom border, but records X for width resizing.
        /// </summary>
        private void HostBorderRight_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mouseOver == true)
            {
                _dragging = true;
                Mouse.Capture((Rectangle) sender);
                _mouseX = Mouse.GetPosition(containerControl).X;
            }
        }

        private void HostBorderRight_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.SizeWE;
            _mouseOver = true;
        }

        private void HostBorderRight_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
            _mouseOver = false;
        }

        /// <summary>
        /// Same stepwise scheme as the bottom border, applied to width. Steps that would make the
        /// width 0 or less are ignored.
        /// </summary>
        private void HostBorderRight_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                double newX = Mouse.GetPosition(containerControl).X - _mouseX;
                if ((containerControl.ActualWidth + newX) > 0)
                {
                    _mouseX = Mouse.GetPosition(containerControl).X;
                    containerControl.Width = containerControl.ActualWidth + newX;
                }
            }
        }

        private void HostBorderRight_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                _dragging = false;
                Mouse.Capture(null);
            }
        }

        #endregion

        #region Method

        /// <summary>
        ///     Call back when application resizes the container height
        /// </summary>
        /// <param name="height"></param>
        public void SetHeight(double height)
        {
            // Goes to whichever container is active at the time, either the canvas or the tab
            // control.
            containerControl.SetHeight(height);
        }

        public void SetWidth(double width)
        {
            containerControl.SetWidth(width);
        }

        /// <summary>
        /// A null title throws here. An empty title shows "Dashboard I/O" in the header, but _title
        /// stays empty, so GetTitle returns, and SaveBtn_Click writes, an empty title.
        /// </summary>
        public void SetTitle(string title)
        {
            if(title.Length>0)
                Window.Header = title;
            else
                Window.Header = "Dashboard I/O";
            _title = title;
        }

        public string GetTitle()
        {
            return _title;
        }

        /// <summary>
        /// Removes the demo-mode handler added in Initialize, so a closed panel no longer receives
        /// demo-mode changes, and closes a running log file.
        /// </summary>
        public void CleanUp()
        {
            _app.RemoveDemoModeHandler(SetDemoMode);
            // Only the container active at this moment is cleaned up.
            containerControl.CleanUpCanvas();
            // Closing the logger here ends an open log file when the panel is closed while logging
            // is still running.
            if (_dashboardLogger != null)
            {
                _dashboardLogger.Close();
                _dashboardLogger = null;
            }
        }

        #endregion

        #region Handler

        /// <summary>
        /// CleanUp runs before the panel is detached. The cast assumes the parent is a StackPanel
        /// and throws for any other parent.
        /// </summary>
        private void Window_OnClose(object sender, EventArgs e)
        {
            CleanUp(); // remove event handler
            ((StackPanel) Parent).Children.Remove(this);
        }

        /// <summary>
        /// The start point is taken relative to the window (GetPosition(null)) so that
        /// Border_PreviewMouseMove can compare it with later positions taken the same way.
        /// </summary>
        private void Border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender != null)
            {
                _isHit = true;
                _startPoint = e.GetPosition(null);
            }
        }

        private void Border_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isHit = false;
        }

        /// <summary>
        /// The sender's Name selects both a "dashboard.*" data format and the element Type stored
        /// under it. A sender whose name matches none of the cases starts no drag, but the press is
        /// still consumed.
        /// </summary>
        private void Border_PreviewMouseMove(object sender, MouseEventArgs e)
        {
                if (_isHit)
                {
                    Point currentPoint = e.GetPosition(null);
                    Vector diff = _startPoint - currentPoint;
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                    // Requiring a move of more than 1 unit on either axis keeps a plain click from
                    // starting a drag.
                    if (Math.Abs(diff.X) > 1 ||
                        Math.Abs(diff.Y) > 1)
                    {
                        // Cleared before DoDragDrop, which blocks until the drop finishes, so no
                        // further move events during this press can start a second drag.
                        _isHit = false;
                        DataObject dataObject = null;
                        if (((StackPanel) sender).Name == "ButtonElement")
                        {
                            dataObject = new DataObject("dashboard.button", typeof (ButtonControl));
                        }
                        else if (((StackPanel) sender).Name == "SliderElement")
                        {
                            dataObject = new DataObject("dashboard.slider", typeof (SliderControl));
                        }
                        else if (((StackPanel)sender).Name == "LabelElement")
                        {
                            dataObject = new DataObject("dashboard.label", typeof(LabelControl));
                        }
                        else if (((StackPanel)sender).Name == "TableElement")
                        {
                            dataObject = new DataObject("dashboard.table", typeof(TableControl));
                        }
                        else if (((StackPanel) sender).Name == "SignalElement")
                        {
                            dataObject = new DataObject("dashboard.signal", typeof(SignalControl));
                        }
                        else if (((StackPanel)sender).Name == "ProgressElement")
                        {
                            dataObject = new DataObject("dashboard.progress", typeof(ProgressControl));
                        }
                        else if (((StackPanel)sender).Name == "SegmentElement")
                        {
                            dataObject = new DataObject("dashboard.segment", typeof(SegDisplayControl));
                        }
                        else if (((StackPanel) sender).Name == "GraphElement")
                        {
                            dataObject = new DataObject("dashboard.graph", typeof (GraphControl));
                        }
                        else if (((StackPanel) sender).Name == "TextElement")
                        {
                            dataObject = new DataObject("dashboard.text", typeof (TextControl));
                        }
                        else if (((StackPanel)sender).Name == "RadioElement")
                        {
                            dataObject = new DataObject("dashboard.radiogroup", typeof(RadioButtonGroupControl));
                        }
                        else if (((StackPanel) sender).Name == "PieElement")
                        {
                            dataObject = new DataObject("dashboard.pie", typeof (PieControl));
                        }
                        else if (((StackPanel)sender).Name == "SurfaceElement")
                        {
                            dataObject = new DataObject("dashboard.surface", typeof(SurfaceControl));
                        }
                        else if (((StackPanel)sender).Name == "RectangleElement")
                        {
                            dataObject = new DataObject("dashboard.rectangle", typeof(RectangleControl));
                        }
                        else if (((StackPanel) sender).Name == "CheckboxElement")
                        {
                            dataObject = new DataObject("dashboard.checkbox", typeof (CheckBoxControl));
                        }
                        if (dataObject != null)
                        {
                            // The drag is offered as a copy operation only, with the panel itself
                            // as the drag source.
                            DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy);
                        }
                    }   
                }
                }
        }

        #endregion

        /// <summary>
        /// Forwards the endpoint-visibility toggle to the active container.
        /// </summary>
        private void EndpointsVisible_Unchecked(object sender, RoutedEventArgs e)
        {
            containerControl.OnEndpointsVisible_Unchecked();
        }

        private void EndpointsVisible_Checked(object sender, RoutedEventArgs e)
        {
            containerControl.OnEndpointsVisible_Checked();
        }

        /// <summary>
        /// The selection lives in the active container.
        /// </summary>
        public FrameworkElement GetSelected()
        {
            return containerControl.getSelected();
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the toolbar layout stable. Unchecking GridLines fires
        /// GridLines_OnUnchecked if it was checked, and ConfigSelect(null) clears the selection
        /// before the container leaves edit mode.
        /// </summary>
        private void EditMode_Unchecked(object sender, RoutedEventArgs e)
        {
            LoadBtn.Visibility = Visibility.Hidden;
            SaveBtn.Visibility = Visibility.Hidden;
            BackgroundBox.Visibility = Visibility.Hidden;
            DashboardToolBox.Visibility = Visibility.Hidden;
            GridLines.Visibility = Visibility.Hidden;
            GridLines.IsChecked = false;
            ConfigSelect(null);
            ElementConfig.Visibility = Visibility.Hidden;
            containerControl.OnEditMode_Unchecked();
        }

        /// <summary>
        /// GridLines becomes visible but is not re-checked, so the grid stays off until the user
        /// turns it on. The panel passes itself to the container.
        /// </summary>
        private void EditMode_Checked(object sender, RoutedEventArgs e)
        {
            LoadBtn.Visibility = Visibility.Visible;
            SaveBtn.Visibility = Visibility.Visible;
            BackgroundBox.Visibility = Visibility.Visible;
            DashboardToolBox.Visibility = Visibility.Visible;
            GridLines.Visibility = Visibility.Visible;
            ElementConfig.Visibility = Visibility.Visible;
            containerControl.OnEditMode_Checked(this);
        }

        /// <summary>
        /// Places each matching handle 7 units in from the element's bottom-right corner. For
        /// example, an element at left 100 with width 50 gets its handle at left 143.
        /// </summary>
        public void UpdateResize(UIElement element)
        {
            foreach (ResizeControl resize in _resizeList)
            {
                if (resize.GetElement().Equals(element))
                {
                    Canvas.SetLeft(resize,
                        Canvas.GetLeft(resize.GetElement()) + ((IDashboardElement) resize.GetElement()).GetWidth() - 7);
                    Canvas.SetTop(resize,
                        Canvas.GetTop(resize.GetElement()) + ((IDashboardElement) resize.GetElement()).GetHeight() - 7);
                }
            }
        }

        /// <summary>
        /// The element is added to the active container first, and then that container adjusts its
        /// width.
        /// </summary>
        public void AddElementResizeWidth(IDashboardElement element)
        {
            containerControl.AddElementToCanvas(element);
            containerControl.ResizeWidth(element);
        }

        public void RemoveElement(UIElement element)
        {
            containerControl.RemoveElementFromCanvas(element);
        }

        /// <summary>
        /// Looks up the id in the active container only.
        /// </summary>
        public IDashboardElement GetElementFromId(uint id)
        {
            return containerControl.GetElement(id);
        }

        #region IO

        /// <summary>
        /// Cancelling the dialog leaves the current dashboard untouched.
        /// </summary>
        private void LoadBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.FileName = "";
            openFileDialog.Filter = "All files|*.*";

            bool? result = openFileDialog.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
// Open document
                string filename = openFileDialog.FileName;
                LoadConfigFile(filename);
            }
        }

        /// <summary>
        /// The active container is cleared and shown, and edit mode is switched off, before the
        /// existence check. A missing file therefore still leaves the dashboard empty, apart from
        /// the message.
        /// </summary>
        public void LoadConfigFile(string filename)
        {
            containerControl.ClearCanvas();
            OnCreateCanvas(containerControl);
            EditMode.IsChecked = false;
            if (!File.Exists(filename))
            {
                MessageBox.Show("File does not exist:\r\n" + filename, "Dashboard");
                return;
            }
            // The overload closes the reader when it reaches the end of the stream.
            LoadConfigFile(new StreamReader(filename));
        }

        /// <summary>
        /// Two-phase line state machine. In the header phase it waits for a '{' and then feeds
        /// lines to Parsing(string) until the fourth line returns true. The line right after '{'
        /// counts as configCount 0 and is ignored, followed by the title, colour and height. After
        /// that, each element block is a '{' line, an edit-id line, an id line, a type line, and
        /// then configuration lines for that element.
        /// </summary>
        public void LoadConfigFile(StreamReader file)
        {
            int state = 0;
            int type_tab = 0;
            string line;
            bool backgroundParsed = false;
            int parsed_id = 0;
            string parsed_editId = "";
            while (!file.EndOfStream)
            {
                line = file.ReadLine();
                if (line != null)
                {
                    if (backgroundParsed)
                    {
                        switch (state)
                        {
                            case 0:
                                // initialize for new element
                                if (line.Contains('{'))
                                {
                                    state = 1;
                                    // The first line after '{' supplies the edit id, which is its
                                    // first comma field. For example, "7, ..." gives "7".
                                    line = file.ReadLine();
                                    try
                                    {
                                        parsed_editId = line.Split(',')[0];
                                    }
                                    catch (Exception)
                                    {
                                        parsed_id = -1;
                                    }
                                    // Only a line containing at least two colons selects a canvas;
                                    // a line with one colon throws at index 2.
                                    if (line.Contains(':') && containerControl != null)
                                    {
                                        _tabItemId = line.Split(':')[2];
                                        containerControl.SetCanvas(Convert.ToInt32(_tabItemId.Split(',')[0]));
                                    }
                                    // The next line supplies the numeric id. When it does not
                                    // parse, -1 is kept, which the (uint) casts below turn into
                                    // 4294967295 in an unchecked context.
                                    line = file.ReadLine();
                                    try
                                    {
                                        parsed_id = Convert.ToInt32(line.Split(',')[0]);
                                    }
                                    catch (Exception)
                                    {
                                        parsed_id = -1;
                                    }
                                }
                                break;
                            case 1:
                                // parse type
                                string type =
                                    line.Split(',')[0];
                                // Each known tag creates its control with the parsed id and edit
                                // id. Every tag, including the tab tag, counts toward elementCnt
                                // and resets configCount.
                                switch (type)
                                {
                                    case "DB_TYPE_TAB":
                                        elementCnt++;
                                        type_tab = 1;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_LABEL":
                                        parsing_element = new LabelControl(this, (uint) parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_TABLE":
                                        parsing_element = new TableControl(this, (uint) parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_BUTTON":
                                        parsing_element = new ButtonControl(this, (uint) parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_SLIDER":
                                        parsing_element = new SliderControl(this, (uint) parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_SIGNAL":
                                        parsing_element = new SignalControl(this, (uint) parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_PROGRESS":
                                        parsing_element = new ProgressControl(this, (uint) parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_SEGMENT":
                                        parsing_element = new SegDisplayControl(this, (uint) parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_GRAPH":
                                        parsing_element = new GraphControl(this, (uint) parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_TEXT":
                                        parsing_element = new TextControl(this, (uint) parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_RADIOGROUP":
                                        parsing_element = new RadioButtonGroupControl(this, (uint) parsed_id,
                                            parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_PIE":
                                        parsing_element = new PieControl(this, (uint) parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_RECTANGLE":
                                        parsing_element = new RectangleControl(this, (uint)parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_CHECKBOX":
                                        parsing_element = new CheckBoxControl(this, (uint)parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    case "DB_TYPE_SURFACE":
                                        parsing_element = new SurfaceControl(this, (uint)parsed_id, parsed_editId);
                                        elementCnt++;
                                        type_tab = 0;
                                        configCount = 0;
                                        break;
                                    // An unknown tag returns to state 0. The continue moves on to
                                    // the next line of the while loop, so the rest of that block
                                    // is skipped until another '{' line appears.
                                    default:
                                        state = 0;
                                        continue;
                                }
                                state = 2;
                               
                                break;
                            case 2:
                                switch (type_tab)
                                {
                                    case 0:
                                        // The element reports when its block is complete by
                                        // returning true from Parsing, which sends the machine
                                        // back to waiting for the next '{'.
                                        if (((IDashboardElement) parsing_element).Parsing(line, this))
                                            state = 0;
                                        break;
                                    case 1:
                                        // A tab block switches the active container to the tab
                                        // control for the rest of the load. It shows the tab
                                        // control, gives it one line, and reads the following line
                                        // as the container height.
                                        containerControl = tabcontrol;
                                        OnCreateTabs(containerControl);
                                        tabcontrol.Parsing(line, this);

                                        containerControl.SetHeight(Convert.ToInt32(file.ReadLine()));
                                        state = 0;
                                        break;
                                }

                                break;
                        }
                    }
                    else // parse the dashboard header first
                    {
                        switch (state)
                        {
                            case 0:
                                if (line.Contains('{'))
                                    state = 1;
                                break;
                            case 1:
                                // type_tab is still 0 throughout the header phase, so every header
                                // line reaches Parsing(string).
                                if (type_tab == 0 && Parsing(line))
                                {
                                    state = 0;
                                    backgroundParsed = true;
                                }
                                break;
                        }
                    }
                }
            }
            file.Close();
        }

        /// <summary>
        /// Hides the canvas and shows the given container.
        /// </summary>
        public void OnCreateTabs(ContainerControl containerControl)
        {
            canvas.Visibility = Visibility.Collapsed;
            containerControl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the tab control and shows the given container.
        /// </summary>
        public void OnCreateCanvas(ContainerControl containerControl)
        {
            tabcontrol.Visibility = Visibility.Collapsed;
            containerControl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Maps a numeric code to a new control with the next id from elementCnt and the edit id
        /// "0". Known codes are 0 to 11, 13 and 14. Any other code returns null and adds nothing to
        /// the container.
        /// </summary>
        public IDashboardElement CreateElement(byte type)
        {
            string title = "0";
            IDashboardElement ele = null;
            switch (type)
            {
                case 0:
                    ele = new LabelControl(this, elementCnt++, title);
                    break;
                case 14:
                    ele = new TableControl(this, elementCnt++, title);
                    break;
                case 1:
                    ele = new ButtonControl(this, elementCnt++, title);
                    break;
                case 2:
                    ele = new SliderControl(this, elementCnt++, title);
                    break;
                case 3:
                    ele = new ProgressControl(this, elementCnt++, title);
                    break;
                case 4:
                    ele = new SignalControl(this, elementCnt++, title);
                    break;
                case 5:
                    ele = new SegDisplayControl(this, elementCnt++, title);
                    break;
                case 6:
                    ele = new GraphControl(this, elementCnt++, title);
                    break;
                case 7:
                    ele = new TextControl(this, elementCnt++, title);
                    break;
                case 8:
                    ele = new RadioButtonGroupControl(this, elementCnt++, title);
                    break;
                case 9:
                    ele = new PieControl(this, elementCnt++, title);
                    break;
                case 10:
                    ele = new RectangleControl(this, elementCnt++, title);
                    break;
                case 11:
                    ele = new CheckBoxControl(this, elementCnt++, title);
                    break;
                case 13:
                    ele = new SurfaceControl(this, elementCnt++, title);
                    break;
            }
            if (ele != null)
                AddElementResizeWidth(ele);
            return ele;
        }

        /// <summary>
        /// Handles one dashboard header line per call, choosing the field by configCount. It
        /// returns true on the fourth call, when the counter wraps to 0. Only FormatException is
        /// caught, so a line with too few fields or a value above 255 throws to the caller.
        /// </summary>
        public bool Parsing(string data)
        {
            try
            {
                switch (configCount)
                {
                    //now only context use string type, so title has to ignore the empty part, test case comes from the parsing of context
                    case 1: //title parse
                        // Joins every comma field except the last two, trimming spaces and single
                        // quotes. For example, "'H', 'i', '\0'," splits into four fields and
                        // yields "Hi", while a quoted space ' ' trims to empty and is restored as
                        // " ".
                        string title = "";
                        for (int i = 0; i < data.Split(',').Length - 2; i++)
                        {
                            string temp = data.Split(',')[i].Trim(new[] {' ', '\''});
                            if (temp.Length == 0)
                                temp = " ";
                            title += temp;
                        }
                        SetTitle(title);
                        break;
                    case 2: //canvas color
                        // Strips everything but digits and dots from the first four fields and
                        // reads them as alpha, red, green and blue bytes. For example, "255, 0,
                        // 128, 0," gives an opaque colour.
                        canvasColor =
                            Color.FromArgb(
                                Byte.Parse(
                                    Regex.Replace(data.Split(',')[0], "[^.0-9]",
                                        "")),
                                Byte.Parse(
                                    Regex.Replace(data.Split(',')[1], "[^.0-9]",
                                        "")),
                                Byte.Parse(
                                    Regex.Replace(data.Split(',')[2], "[^.0-9]",
                                        "")),
                                Byte.Parse(
                                    Regex.Replace(data.Split(',')[3], "[^.0-9]",
                                        "")));
                        SetBackground(canvasColor);
                        break;
                    case 3: //Height parse
                        // Two fields form a little-endian 16-bit height: low byte plus high byte
                        // shifted left by 8. For example, "32, 3," gives 32 + 768 = 800.
                        containerControl.SetHeight(
                            (int.Parse(Regex.Replace(data.Split(',')[0], "[^.0-9]", ""))) +
                            ((int.Parse(Regex.Replace(data.Split(',')[1], "[^.0-9]", ""))) << 8));
                        break;
                    case 0:
                        break;
                }
            }
            catch (FormatException)
            {
                // Resets the counter and parses the first field as a byte. If that parse succeeds,
                // the panel is collapsed; after the increment below, the next line is read as the
                // title.
                configCount = 0;
                Byte.Parse(data.Split(',')[0]);
                Visibility = Visibility.Collapsed;
            }
            configCount++;
            if (configCount == 4)
            {
                configCount = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the sink list, adding only variables that have a source and a type FileLogger
        /// supports. Each sink takes the variable's name, which ConnectLogSink later uses to find
        /// its source, and reports packets to LogDashboardData. The sinks are not coupled to their
        /// sources until logging starts.
        /// </summary>
        public void CreateLogSink(List<DataStreamerVariable> variables)
        {
            LogSink.Children.Clear();
            foreach (DataStreamerVariable var in variables)
            {
                if (var.SourceUi != null && FileLogger.IsSupportedType(var.Type))
                {
                    SinkUI sink = new SinkUI();
                    sink.Name = var.Name;
                    sink.Type = var.DisplayType;
                    sink.RegisterReader(LogDashboardData);
                    LogSink.Children.Add(sink);
                }
            }
            _variables = variables;
            LogDataPanel.Visibility = Visibility.Visible; // show Start button for logging
        }

        /// <summary>
        /// Builds one log row from the coupled sinks. The first sink to report in a row writes the
        /// timestamp of its first packet, every sink writes its packets with its own type, and the
        /// row ends once _logSinkCount sinks have written. For example, with three sinks the row
        /// holds a timestamp, three entries and a newline. An empty packet list does not count
        /// toward the row.
        /// </summary>
        public void LogDashboardData(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count==0 || (_dashboardLogger == null))
            {
                return;
            }
            if (_loggerCountManager == 0)
            {
                _dashboardLogger.LogTimeStamp(packet[0].TimeStamp);
            }
            _dashboardLogger.SetType(sender.Type);
            _dashboardLogger.log(packet);
            _loggerCountManager++;
            if (_loggerCountManager == _logSinkCount)
            {
                _dashboardLogger.LogNewLine();
                _loggerCountManager = 0;
            }
        }

        /// <summary>
        /// Couples each sink to the source of the variable with the same name, or decouples it when
        /// connect is false. If several variables share a name, the last match wins. The result is
        /// a comma-terminated list of coupled sink names, such as "a,b,", which is passed to the
        /// logger. _logSinkCount ends at 0 after a disconnect.
        /// </summary>
        private string ConnectLogSink(bool connect = true)
        {
            _logSinkCount = 0;
            string name = "";
            foreach (var o in LogSink.Children)
            {
                SinkUI sink = o as SinkUI;
                SourceUI source = null;
                // _variables is only read for sinks that exist, and CreateLogSink sets it whenever
                // it adds sinks.
                foreach (DataStreamerVariable var in _variables)
                {
                    if (sink.Name.Equals(var.Name))
                    {
                        source = var.SourceUi;
                    }
                }

                // Sinks without a matching source are neither coupled nor counted, so they do not
                // hold up the row logic in LogDashboardData.
                if (source != null)
                {
                    if (connect)
                    {
                        Coupler.Couple(source, sink);
                        name += sink.Name + ",";
                        _logSinkCount++;
                    }
                    else
                    {
                        Coupler.Decouple(source, sink);
                    }
                }
            }
            return name;
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            string st = "";
            //title
            st += "{\r\n";
            // Writes the layout in the format LoadConfigFile reads back: '{', an id line, then the
            // title, which load parses from these lines.
            st += "0,\r\n"; // dashboard title
            string title = GetTitle();
            // At most 22 characters are written, each quoted and followed by ", ", and then a
            // quoted '\0' entry that the title parser drops as one of the last two fields.
            for (int index = 0; index < 22 && index < title.Length; index++)
                st += "'" + title[index] + "', ";
            // The attributes that follow supply the rest of the header, which load reads after the
            // title.
            st += "'\\0',\r\n";
            //canvas attributes
            st = containerControl.writeAttributesToFile(st);

            st += "};\r\n\r\n";
            //canvas content
            st = containerControl.writeCanvasContent(st);
            //save
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = "dashboard";
            saveFileDialog.Filter = "All files|*.*";
            saveFileDialog.DefaultExt = ".txt";
            bool? result = saveFileDialog.ShowDialog();

            if (result == true)
            {
                // The text is built in full before the dialog opens, so cancelling only discards
                // it.
                StreamWriter file = new StreamWriter(saveFileDialog.FileName);
                file.Write(st);
                file.Close();
            }
        }

        /// <summary>
        /// The button toggles logging: the first part stops a running logger and decouples the
        /// sinks, and the rest starts a new one.
        /// </summary>
        private void StartLogBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_dashboardLogger != null)
            {
                _dashboardLogger.Close();
                _dashboardLogger = null;
                LogData.Content = "Start";
                ConnectLogSink(false);
                return;
            }

            // else create and start logger if it doesn't already exist
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = "dashboard";
            saveFileDialog.Filter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt|Binary (*.bin)|*.bin|Hex (*.hex)|*.hex";
            saveFileDialog.DefaultExt = ".csv";
            bool? result = saveFileDialog.ShowDialog();

            if (result != true)
                return;

            // Sinks are coupled before the logger exists, so their names are known for the
            // constructor. Packets that arrive in between are dropped by LogDashboardData because
            // the logger is still null.
            string name = ConnectLogSink(true);
            string ext = System.IO.Path.GetExtension(saveFileDialog.FileName);

            // The extension is compared in lower case, so ".CSV" selects the CSV logger.
            switch (ext.ToLower())
            {
                case ".csv":
                    _dashboardLogger = new CsvFileLogger(EndpointType.All, name, saveFileDialog.FileName, false, true);
                    break;
                case ".txt":
                    _dashboardLogger = new AsciiFileLogger(EndpointType.All, name, saveFileDialog.FileName);
                    break;
                case ".bin":
                    _dashboardLogger = new BinFileLogger(EndpointType.All, name, saveFileDialog.FileName);
                    break;
                case ".hex":
                    _dashboardLogger = new HexFileLogger(EndpointType.All, name, saveFileDialog.FileName);
                    break;
                default:
                    // Any extension other than the four in the filter decouples the sinks again
                    // and leaves logging stopped.
                    ConnectLogSink(false);
                    MessageBox.Show("Unsupported log file type: " + ext, "Dashboard");
                    return;
            }
            LogData.Content = "Stop"; // change to stop button, in case user decides he doesn't want to save the data
        }

        /// <summary>
        /// Updates the preview box and the canvas brush directly, even when the tab control is the
        /// active container.
        /// </summary>
        public void SetBackground(Color color)
        {
            BackgroundBox.Fill = new SolidColorBrush(color);
            canvas.CanvasBackground.Brush = new SolidColorBrush(color);
        }

        /// <summary>
        /// Called by the colour picker. It updates the preview box and hands the colour to
        /// whichever container is active.
        /// </summary>
        public void SetBackgroundCallback(Color color)
        {
            BackgroundBox.Fill = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            containerControl.SetBackgroundCallback(color);
        }

        /// <summary>
        /// The picker starts from the colour currently shown in the preview box, and reports its
        /// choice through SetBackgroundCallback.
        /// </summary>
        private void BackgroundBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Color color = ((SolidColorBrush) BackgroundBox.Fill).Color;
            ColorPicker colorPicker = new ColorPicker(color.R, color.G, color.B, color.A, true, SetBackgroundCallback);
            colorPicker.ShowDialog();
        }

        #endregion

        /// <summary>
        /// Dimensions of the active container, as it reports them.
        /// </summary>
        public double GetCanvasWidth()
        {
            return containerControl.getCanvasWidth();
        }

        public double GetCanvasHeight()
        {
            return containerControl.getCanvasHeight();
        }

        private void stackpanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            containerControl.stackpanel_SizeChanged(sender, e);
        }

        /// <summary>
        /// Iterates by index in registration order. Each listener gets the rendered ActualWidth
        /// together with the Height property as set, not ActualHeight.
        /// </summary>
        private void canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            for (int i = 0; i < _canvasSizeChangedCallbacks.Count; i++)
            {
                    _canvasSizeChangedCallbacks[i](canvas.ActualWidth, canvas.Height);
            }
        }

        #region Dispose
        /// <summary>
        /// Runs the disposing path and suppresses finalization for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes only the active container and drops the host reference.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                containerControl.Dispose();
                _app = null;
            }
        }

        #endregion

        #region Styling handler

        private void ListBoxItemMouseDoubleClick_OnHandler(object sender, MouseButtonEventArgs e)
        {

        }


        /// <summary>
        /// Grid-line toggles apply to the active container.
        /// </summary>
        private void GridLines_OnUnchecked(object sender, RoutedEventArgs e)
        {
            containerControl.GridLines_OnUnChecked();
        }

        private void GridLines_OnChecked(object sender, RoutedEventArgs e)
        {
            containerControl.GridLines_OnChecked();
        }

        /// <summary>
        /// Highlights a toolbox item while the pointer is over it, and MouseLeave clears the
        /// highlight again.
        /// </summary>
        private void ToolBoxList_MouseEnter_OnHandler(object sender, MouseEventArgs e)
        {
            ListBoxItem item = sender as ListBoxItem;
            if (item != null) item.Background = Brushes.SkyBlue;
        }

        private void ToolBoxList_MouseLeave_OnHandler(object sender, MouseEventArgs e)
        {
            ListBoxItem item = sender as ListBoxItem;

            if (item != null) item.Background = Brushes.Transparent;
        }

        #endregion
        public void ResizeWidth(IDashboardElement element)
        {
            containerControl.ResizeWidth(element);
        }

        /// <summary>
        /// EditMode_Unchecked passes null here to clear the selection in the active container.
        /// </summary>
        public void ConfigSelect(FrameworkElement element)
        {
            containerControl.ConfigSelect(element);
            
        }
    }
}
