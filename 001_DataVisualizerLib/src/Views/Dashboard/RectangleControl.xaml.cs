/*
 * Draws a rectangle on the dashboard canvas and acts only as a data source: a mouse press on the
 * shape broadcasts one packet through SourceUi, and GetSinkUI returns null. Fill and border
 * colours come from two ConfColor fields. Position, z-order and size are held in an ElementConfig
 * that calls back into SetLocation, and UpdateStdConfig copies the live layout back into it.
 * Colour changes build new brushes and toggle IsEnabled so that UserControl_IsEnabledChanged
 * applies them again. Loading calls Parsing repeatedly until every expected value has been read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views.Dashboard.Config;
using Color=System.Windows.Media.Color;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    /// Interaction logic for RectangleControl.xaml
    /// </summary>
    public partial class RectangleControl : IDashboardElement
    {
        private readonly ElementConfig _conf;
        private readonly List<IConfField> _configuration;
        /// <summary>
        /// Opaque black by default, and passed to the fill ConfColor as its starting value.
        /// </summary>
        private Color _fillColor = Color.FromArgb(255, 0, 0, 0);
        private readonly ConfColor _fillColorConf;
        /// <summary>
        /// Alpha is 0, so the border starts fully transparent even though the RGB part is white.
        /// </summary>
        private Color _borderColor = Color.FromArgb(0, 255, 255, 255);
        private readonly ConfColor _borderColorConf;
        private readonly DashboardPanel _dashboard;
        /// <summary>
        /// Running count of values that _conf.Parsing has consumed across successive Parsing calls;
        /// it is reset to 0 once a whole element has been read.
        /// </summary>
        private int _configCount;

        public RectangleControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {
            InitializeComponent();

            _dashboard = dashboard;

            Rectangle.Fill = new SolidColorBrush(_fillColor);
            Rectangle.Stroke = new SolidColorBrush(_borderColor);

            // SourceUI
            SourceUi.SourceName = "Rectangle output";
            SourceUi.Type = EndpointType.UInt8;
            // The output endpoint starts hidden; EndpointVisible later switches it between Visible
            // and Collapsed.
            SourceUi.Visibility = Visibility.Hidden;

            // Config
            _configuration = new List<IConfField>();

            // The colour fields are built before ElementConfig because _conf takes the finished
            // _configuration list; each field is given the matching setter.
            _fillColorConf    = new ConfColor("Background Color", _fillColor, true, SetFill);
            _configuration.Add(_fillColorConf);

            _borderColorConf  = new ConfColor("Foreground Color", _borderColor, true, SetBorder);
            _configuration.Add(_borderColorConf);

            // The five numbers line up with SetLocation's zindex, left, top, width and height
            // parameters, giving a 75 by 25 element at the origin.
            _conf = new ElementConfig(0, 0, 0, 75, 25, SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_RECTANGLE");
        }

        #region General functions

        public uint GetId()
        {
            return _conf.GetId();
        }

        public UI.SourceUI GetSourceUI()
        {
            return SourceUi;
        }

        public UI.SinkUI GetSinkUI()
        {
            return null;
        }

        /// <summary>
        /// This control has no sink, so GetSinkUI yields null and the method returns false without
        /// calling Coupler.Couple, whatever source it is given.
        /// </summary>
        public bool ConnectSource(UI.SourceUI source, Dictionary<string, uint> parameters = null)
        {
            UI.SinkUI sink = GetSinkUI();
            if (source == null || sink == null) return false;

            // Couple endpoints
            Coupler.Couple(source, sink);
            return true;
        }

        public void UpdateEditBoxes()
        {
            // The configuration panel is refreshed only when this element is the dashboard's
            // current selection; the resize handles are updated in every case.
            if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
            {
                _dashboard.ConfigSelect(this);
            }
            _dashboard.UpdateResize(this);
        }

        public void UpdateStdConfig()
        {
            // Copies the live z-index, canvas position and size back into _conf, so GetConfigTop
            // and the other getters report the current layout; the casts truncate position and
            // size to unsigned integers.
            _conf.Zindex = Panel.GetZIndex(this);
            _conf.Left   = (uint)Canvas.GetLeft(this);
            _conf.Top    = (uint)Canvas.GetTop(this);
            _conf.Width  = (uint)canvas.Width;
            _conf.Height = (uint)canvas.Height;
        }

        public UIElement GetConfig()
        {
            return _conf.GetPanel();
        }

        public void EndpointVisible(bool visible)
        {
            SourceUi.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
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
            // Non-positive widths are ignored; the outer canvas and the rectangle are kept the
            // same size.
            if (px > 0)
            {
                canvas.Width   = px;
                Rectangle.Width = px;
            }
        }

        public void SetHeight(double px)
        {
            if (px > 0)
            {
                canvas.Height   = px;
                Rectangle.Height = px;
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
            _configCount = _conf.Parsing(data, _configCount);

            // Parsing is complete once the count reaches the config fields plus five, which is 7
            // here with two colour fields. Until then the method returns false, so the caller
            // keeps feeding data.
            if (_configCount == _configuration.Count + 5)
            {
                _configCount = 0;
                dashboard.AddElementResizeWidth(this);
                // Toggling IsEnabled raises IsEnabledChanged, and its handler applies brushes
                // built from the colours just loaded.
                IsEnabled = false;
                IsEnabled = true;

                return true;
            }
            return false;
        }

        #endregion

        #region Getter/Setter

        /// <summary>
        /// Set general parameter of this element
        /// </summary>
        /// <param name="zindex"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
        {
            Panel.SetZIndex(this, zindex);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            // A zero width or height from the config leaves the current size unchanged, while
            // z-index and position are always applied.
            if (width > 0)
            {
                canvas.Width   = width;
                Rectangle.Width = width;
            }
            if (height > 0)
            {
                canvas.Height   = height;
                Rectangle.Height = height;
            }
            UpdateEditBoxes();
        }

        /// <summary>
        /// Set color of border
        /// </summary>
        /// <param name="color">border's color</param>
        public void SetBorder(Color color)
        {
            _borderColor = color;
            Rectangle.Stroke = new SolidColorBrush(_borderColor);
            // The toggle fires IsEnabledChanged while the control is enabled, so the brushes are
            // applied again. A disabled control is enabled briefly and then returned to its
            // disabled state.
            if (IsEnabled)
            {
                IsEnabled = false;
                IsEnabled = true;
            }
            else
            {
                IsEnabled = true;
                IsEnabled = false;
            }
        }

        /// <summary>
        /// Get border color
        /// </summary>
        /// <returns>border's color</returns>
        public Color GetBorder()
        {
            return _borderColor;
        }

        /// <summary>
        /// Set fill color
        /// </summary>
        /// <param name="color">fill's color</param>
        public void SetFill(Color color)
        {
            _fillColor = color;
            Rectangle.Fill = new SolidColorBrush(_fillColor);
            if (IsEnabled)
            {
                IsEnabled = false;
                IsEnabled = true;
            }
            else
            {
                IsEnabled = true;
                IsEnabled = false;
            }
        }

        /// <summary>
        /// Get fill color
        /// </summary>
        /// <returns>fill color</returns>
        public Color GetFill()
        {
            return _fillColor;
        }

        #endregion

        /// <summary>
        /// Set z index
        /// </summary>
        /// <param name="zindex">z index</param>
        public void SetZIndex(int zindex)
        {
            Panel.SetZIndex(this, zindex);
        }

        /// <summary>
        /// Brushes are applied again only on the change to enabled; nothing happens on the change
        /// to disabled.
        /// </summary>
        private void UserControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsEnabled)
            {
                Rectangle.Fill   = new SolidColorBrush(_fillColor);
                Rectangle.Stroke = new SolidColorBrush(_borderColor);
            }
        }

        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each press sends a single packet stamped with TimeMachine's current time and the
            // value 0; which mouse button was pressed is not checked.
            List<Packet> packets = new List<Packet>();
            packets.Add(new Packet(TimeMachine.GetNow(), 0));
            SourceUi.Broadcast(packets);

        }

        #region IDasboardElement functions

        /// <summary>
        /// Left empty: unlike SegDisplayControl, this control holds no timer that needs stopping.
        /// </summary>
        public void CleanUp()
        {
            
        }

        #endregion

    }
}
