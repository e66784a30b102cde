/*
 * Shows an unsigned number as a row of SegmentControl digits, with 1 to 20 digits and a base
 * configured between 2 and 16. Data arrives through SinkUi: AddData keeps only the last packet's
 * value in _value. A 200 ms DispatcherTimer calls UpdateSegments, which redraws the digits only
 * when _value differs from _oldValue. SetBase and SetSegments set _oldValue to ~_value so that the
 * next tick redraws. Layout and the three config fields are held in an ElementConfig, which is
 * filled through repeated Parsing calls, and CleanUp stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views.Dashboard.Config;
using Color=System.Windows.Media.Color;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    /// Interaction logic for SegDisplayControl.xaml
    /// </summary>
    public partial class SegDisplayControl : IDashboardElement
    {
        /// <summary>
        /// Digits are stored left to right: index 0 is the most significant digit and sits at left
        /// 0.
        /// </summary>
        private readonly List<SegmentControl> _segments = new List<SegmentControl>();
        private readonly ConfInt _baseConf;
        private int _base = 10;
        private readonly ConfInt _cntConf;
        private readonly ConfColor _colorConf;
        private Color _color = Color.FromRgb(253, 0, 0);

        private readonly ElementConfig _conf;
        private readonly List<IConfField> _configuration;
        private readonly DashboardPanel _dashboard;
        private readonly DispatcherTimer _updateTimer;
        private int _configCount;

        /// <summary>
        /// Starts different from _value, which is 0, so the first timer tick draws all zeros.
        /// </summary>
        private uint _oldValue = 1;
        /// <summary>
        /// Written by AddData and read by UpdateSegments; holds the last received value after
        /// conversion to uint.
        /// </summary>
        private uint _value;

        public SegDisplayControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {
            InitializeComponent();

            _dashboard = dashboard;

            // Builds the initial two digits before any config field exists; SetSegments only needs
            // _segments, _color and canvas.
            SetSegments(2);

            SinkUi.RegisterReader(AddData);
            SinkUi.Visibility = Visibility.Hidden;

            _updateTimer = new DispatcherTimer();
            _updateTimer.Tick += UpdateSegments;
            // Redraws are limited to at most five per second, however often packets arrive.
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            _updateTimer.Start();

            // Config
            _configuration = new List<IConfField>();

            // The bounds 1 to 20 match the check inside SetSegments.
            _cntConf = new ConfInt("Segment Count", 2, 1, 20, ConfInt.Size.Byte, SetSegments);
            _configuration.Add(_cntConf);

            _baseConf  = new ConfInt("Numeric Base", 10, 2, 16, ConfInt.Size.Byte, SetBase);
            _configuration.Add(_baseConf);

            _colorConf = new ConfColor("Segment Color", _color, true, SetColor);
            _configuration.Add(_colorConf);

            // Default geometry of 75 by 25 at the origin, with SetLocation as the callback for the
            // general values.
            _conf = new ElementConfig(0, 0, 0, 75, 25, SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_SEGMENT");
        }
        #region General functions

        public uint GetId()
        {
            return _conf.GetId();
        }

        public UI.SourceUI GetSourceUI()
        {
            return null;
        }

        public UI.SinkUI GetSinkUI()
        {
            return SinkUi;
        }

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
            if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
            {
                _dashboard.ConfigSelect(this);
            }
            _dashboard.UpdateResize(this);
        }

        public void UpdateStdConfig()
        {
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
            // Only the outer canvas width changes; the size and spacing of the segments follow the
            // height instead.
            if(px > 0) canvas.Width = px;
        }

        public void SetHeight(double px)
        {
            if (px > 0)
            {
                canvas.Height = px;
                // Heights are set first. Then each left offset is rebuilt from the previous
                // segment's new width, leaving a gap of 0.2 widths; for example, widths of 20
                // place the digits at 0, 24 and 48.
                foreach (SegmentControl segCtrl in _segments)
                {
                    segCtrl.SetHeight(px);
                }
                for (int i = 1; i < _segments.Count; i++)
                {
                    Canvas.SetLeft(_segments[i], Canvas.GetLeft(_segments[i - 1]) + _segments[i - 1].GetWidth() * 1.2);
                }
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
            // Complete when the count reaches the three config fields plus five, which is 8. The
            // IsEnabled toggle afterwards raises IsEnabledChanged for the element just loaded.
            if (_configCount == _configuration.Count + 5)
            {
                _configCount = 0;
                dashboard.AddElementResizeWidth(this);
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
            if (width > 0)
            {
                canvas.Width = width;
            }
            // A zero height keeps the current height; otherwise every segment is resized and
            // repositioned as in SetHeight.
            if (height > 0)
            {
                canvas.Height = height;
                foreach (SegmentControl segCtrl in _segments)
                {
                    segCtrl.SetHeight(height);
                }
                for (int i = 1; i < _segments.Count; i++)
                {
                    Canvas.SetLeft(_segments[i], Canvas.GetLeft(_segments[i - 1]) + _segments[i - 1].GetWidth() * 1.2);
                }
            }
            UpdateEditBoxes();
        }

        /// <summary>
        /// Update segments content
        /// </summary>
        /// Sets number and clears display
        /// This method is called by a Timer
        /// <param name="sender">sender of the event</param>
        /// <param name="e">eventargs</param>
        public void UpdateSegments(object sender, EventArgs e)
        {
            // Comparing with _oldValue skips the redraw when nothing has changed since the last
            // tick.
            if (_value != _oldValue)
            {
                uint remaining = _value;
                // Digits are filled from the rightmost segment leftwards. For example, 255 in base
                // 16 on two segments gives 15 at index 1 and then 15 at index 0. Digits that do
                // not fit are dropped: 300 in base 10 on two segments shows 0 and 0.
                for (int i = _segments.Count - 1; i >= 0; i--)
                {
                    _segments[i].SetNumber((byte)(remaining % (uint)_base));
                    remaining /= (uint)_base;
                }
                _oldValue = _value;
            }
        }

        /// <summary>
        /// Set numeric base
        /// </summary>
        /// <param name="basenum">base in number format from min to max of basenum, eg: 2 to 16 for hexa</param>
        public void SetBase(int basenum)
        {
            _base = basenum;
            // ~_value always differs from _value, so the next tick redraws in the new base even if
            // no new data has arrived.
            _oldValue = ~_value;
        }

        /// <summary>
        /// Set color of segments
        /// </summary>
        /// <param name="color">segment's color</param>
        public void SetColor(Color color)
        {
            _color = color;
            // Existing segments are recoloured here; segments added later take _color in
            // SetSegments.
            foreach (SegmentControl segCtrl in _segments)
            {
                segCtrl.SetColor(color);
            }
        }

        /// <summary>
        /// Get color of segments
        /// </summary>
        /// <returns>segment's color</returns>
        public Color GetColor()
        {
            return _color;
        }

        /// <summary>
        /// Get segment count
        /// </summary>
        /// <returns>segment count</returns>
        public int GetSegments()
        {
            return _segments.Count;
        }

        /// <summary>
        /// Set segment count
        /// </summary>
        /// <param name="count">segment count</param>
        public void SetSegments(int count)
        {
            // Out-of-range counts are ignored, which keeps _segments non-empty for the size
            // calculation at the end.
            if (count < 1 || count > 20) return;
            int diff = count - _segments.Count;
            if (diff < 0)
            {
                //Remove in list
                foreach (SegmentControl segCtrl in _segments.GetRange(_segments.Count + diff, -diff))
                {
                    canvas.Children.Remove(segCtrl);
                }
                _segments.RemoveRange(_segments.Count + diff, -diff);
            }
            else if (diff > 0)
            {
                //Add in list
                for (int i = 0; i < diff; i++)
                {
                    SegmentControl segment = new SegmentControl();
                    segment.SetColor(_color);
                    if (_segments.Count == 0)
                    {
                        Canvas.SetLeft(segment, 0);
                    }
                    else
                    {
                        // Each new digit is placed 1.2 widths to the right of the current last
                        // one.
                        Canvas.SetLeft(segment,
                                           Canvas.GetLeft(_segments.Last()) + _segments.Last().GetWidth() * 1.2);
                    }
                    Canvas.SetTop(segment, 0);
                    segment.Margin = new Thickness(5, 0, 5, 0);
                    canvas.Children.Add(segment);
                    _segments.Add(segment);
                    // New segments take the current canvas height so that they match the existing
                    // ones.
                    segment.SetHeight(canvas.Height);
                }
            }
            // The canvas is resized to fit the row: its height comes from the first digit and its
            // width reaches the right edge of the last.
            canvas.Height = _segments[0].GetHeight();
            canvas.Width  = Canvas.GetLeft(_segments.Last()) + _segments.Last().GetWidth();
            // Forces a redraw so that the new set of digits shows the current value.
            _oldValue = ~_value;
        }

        /// <summary>
        /// Handler for dataflow (callback), that will update data memory(decimal)
        /// This method is called by the user over Sink endpoint
        /// </summary>
        /// <param name="sender">sender endpoint</param>
        /// <param name="packet">packet data container</param>
        public void AddData(UI.SinkUI sender, List<Packet> packet)
        {
            // An empty batch leaves _value unchanged; otherwise only the last packet in the batch
            // is used.
            if (packet.Count == 0) return;

            Packet last = packet.Last();

            if (last.Data is byte)
            {
                _value = (byte) last.Data;
            }
            else if (last.Data is sbyte)
            {
                // Signed values are reinterpreted, not clamped: sbyte -1 becomes 255, short -1
                // becomes 65535 and int -1 becomes 4294967295.
                _value = (byte) (sbyte) last.Data;
            }
            else if (last.Data is ushort)
            {
                _value = (ushort) last.Data;
            }
            else if (last.Data is short)
            {
                _value = (UInt16) (short) last.Data;
            }
            else if (last.Data is uint)
            {
                _value = (uint) last.Data;
            }
            else if (last.Data is int)
            {
                _value = (uint) (int) last.Data;
            }
            else if (last.Data is double)
            {
                double value = (double) last.Data;
                if (value < 0)
                {
                    // Negative doubles are truncated toward zero and then wrapped like an int:
                    // -3.7 gives 3, then -3, which is stored as 4294967293. Positive values are
                    // truncated, so 3.9 becomes 3.
                    _value = unchecked((uint)-(int)(uint)Math.Abs(value));
                }
                else
                {
                    _value = (uint) value;
                }
            }
            else if (last.Data is bool)
            {
                // A bool shows as 1 or 0; a packet of any other type leaves _value as it was.
                _value = (bool) last.Data ? (uint) 1 : 0;
            }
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

        #region IDasboardElement functions

        public void CleanUp()
        {
            // Stopping the timer and removing the handler means a discarded element no longer
            // receives ticks.
            _updateTimer.Stop();
            _updateTimer.Tick -= UpdateSegments;
        }

        #endregion

	}
}
