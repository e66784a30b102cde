/*
 * Shows a filled box in one of two colours, depending on whether the latest incoming value is
 * above zero or true. Packets reach the sink endpoint and are passed to AddData, which reads the
 * last packet, sets an on/off flag and repaints the box. The two colour settings call SetOn and
 * SetOff, which repaint only when their colour matches the current state. Position and size are
 * kept in an ElementConfig, which calls SetLocation back, and UpdateStdConfig copies the live
 * layout into it. Parsing keeps a running count across calls until every saved entry has been
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.Dashboard.Config;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    ///     Interaction logic for SignalControl.xaml
    /// </summary>
    public partial class SignalControl : IDashboardElement
    {
        //=====================================================================================
        //
        // Variables
        //
        //=====================================================================================

        //============
        // Config
        private readonly ElementConfig _conf;
        /// <summary>
        /// Holds the two colour fields; its count also sets how many entries Parsing expects.
        /// </summary>
        private readonly List<IConfField> _configuration;
        private readonly DashboardPanel _dashboard;
        private readonly ConfColor _offColorConf;
        private readonly ConfColor _onColorConf;

        private Color      _colorOff;
        private Color      _colorOn;
        /// <summary>
        /// Entries parsed so far across Parsing calls; reset to zero once the element is complete.
        /// </summary>
        private int        _configCount;
        /// <summary>
        /// State set by the last AddData call; SetOn and SetOff use it to decide whether to
        /// repaint.
        /// </summary>
        private bool       _isOn;

        //=====================================================================================
        //
        // Functions
        //
        //=====================================================================================

        public SignalControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {            
            InitializeComponent();

            _dashboard = dashboard;

            // Data arriving at the sink is delivered to AddData; the endpoint stays hidden until
            // EndpointVisible(true).
            SinkUi.RegisterReader(AddData);
            SinkUi.Visibility = Visibility.Collapsed;

            // Default colours are green for on and red for off, and they seed the two colour
            // fields below.
            _colorOn = Color.FromRgb(0, 255, 0);
            _colorOff = Color.FromRgb(255, 0, 0);

            _configuration = new List<IConfField>();

            _onColorConf = new ConfColor("Color On", _colorOn, true, SetOn);
            _configuration.Add(_onColorConf);
            _offColorConf = new ConfColor("Color Off", _colorOff, true, SetOff);
            _configuration.Add(_offColorConf);
            // Starting layout is z-index 0, left 0, top 0, width 75, height 25, in the order
            // SetLocation takes.
            _conf = new ElementConfig(0, 0, 0, 75, 25, SetLocation, _configuration, dashboardId, elementId,
                                      "DB_TYPE_SIGNAL");
        }

        public uint GetId()
        {
            return _conf.GetId();
        }

        public SourceUI GetSourceUI()
        {
            // This element only consumes data, so it offers no source endpoint.
            return null;
        }

        public SinkUI GetSinkUI()
        {
            return SinkUi;
        }

        public bool ConnectSource(SourceUI source, Dictionary<string, uint> parameters = null)
        {
            SinkUI sink;
            // Couples only when both ends exist, otherwise returns false; the parameters argument
            // is not used.
            if ((sink = GetSinkUI()) != null && source != null)
            {
                Coupler.Couple(source, sink);
                return true;
            }

            return false;
        }

        public void UpdateEditBoxes()
        {
            // The config panel is refreshed only when this element is the selected one, but resize
            // handles are updated every time.
            if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
                _dashboard.ConfigSelect(this);
            _dashboard.UpdateResize(this);
        }

        public void UpdateStdConfig()
        {
            _conf.Zindex = Panel.GetZIndex(this);
            // Canvas positions are truncated to whole pixels, so a left of 12.7 is stored as 12.
            _conf.Left = (uint)Canvas.GetLeft(this);
            _conf.Top = (uint)Canvas.GetTop(this);
            _conf.Width = (uint)canvas.Width;
            _conf.Height = (uint)canvas.Height;
        }

        public UIElement GetConfig()
        {
            return _conf.GetPanel();
        }

        public void EndpointVisible(bool visible)
        {
            SinkUi.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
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

        public void SetWidth(double px)
        {
            // A width of zero or less is ignored, and the canvas and box keep their previous size.
            if (px > 0)
            {
                canvas.Width = px;
                SignalBox.Width = px;
            }
        }

        public void SetHeight(double px)
        {
            if (px > 0)
            {
                canvas.Height = px;
                SignalBox.Height = px;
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

        public string Save()
        {
            return _conf.Save();
        }
        
        public bool Parsing(string data, DashboardPanel dashboard)
        {
            // The count returned by _conf.Parsing is complete at colour fields plus 5; with two
            // colour fields that is 7.
            if ((_configCount = _conf.Parsing(data, _configCount)) == (_configuration.Count + 5))
            {
                _configCount = 0;
                dashboard.AddElementResizeWidth(this);
                IsEnabled = false;
                IsEnabled = true;
                return true;
            }

            return false;
        }

        public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
        {
            Panel.SetZIndex(this, zindex);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            // A zero width or height keeps the current size instead of collapsing the box.
            if (width > 0)
            {
                canvas.Width = width;
                SignalBox.Width = width;
            }
            if (height > 0)
            {
                canvas.Height = height;
                SignalBox.Height = height;
            }
            // Keeps the edit boxes and resize handles in line with the new placement.
            UpdateEditBoxes();
        }

        public void AddData(SinkUI sender, List<Packet> packet)
        {
            // An empty batch leaves the state and colour unchanged.
            if (packet.Count == 0)
                return;
            // Only the newest packet counts. Numbers are on only when strictly above zero, so 0
            // and -3 give off. Any other data type leaves _isOn at its previous value, but the box
            // is still repainted below.
            var packet1 = packet.Last();
            if (packet1.Data is byte)
                _isOn = (byte) packet1.Data > 0;
            else if (packet1.Data is sbyte)
                _isOn = (sbyte) packet1.Data > 0;
            else if (packet1.Data is ushort)
                _isOn = (ushort) packet1.Data > 0;
            else if (packet1.Data is short)
                _isOn = (short) packet1.Data > 0;
            else if (packet1.Data is uint)
                _isOn = (uint) packet1.Data > 0;
            else if (packet1.Data is int)
                _isOn = (int) packet1.Data > 0;
            else if (packet1.Data is double)
                _isOn = (double) packet1.Data > 0;
            else if (packet1.Data is bool)
                _isOn = (bool) packet1.Data;
                
            SignalBox.Fill = _isOn ? new SolidColorBrush(_colorOn) : new SolidColorBrush(_colorOff);
        }

        public void SetZIndex(int zindex)
        {
            Panel.SetZIndex(this, zindex);
        }

        public void SetOn(Color color)
        {
            _colorOn = color;
            // When the box is showing off, the new colour is stored and only shown once the state
            // turns on.
            if(_isOn)
                SignalBox.Fill = new SolidColorBrush(_colorOn);
        }

        public Color GetOn()
        {
            return _colorOn;
        }

        public void SetOff(Color color)
        {
            _colorOff = color;
            if (!_isOn)
                SignalBox.Fill = new SolidColorBrush(_colorOff);
        }

        public Color GetOff()
        {
            return _colorOff;
        }

        public void CleanUp()
        {
        }
    }
}
