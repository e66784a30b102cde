/*
 * A dashboard element that lets the user type a number and, on Enter, sends it to connected
 * consumers as a single timestamped packet through its source endpoint. Three integer settings
 * (Minimum, Maximum, Value) live in an ElementConfig and write back through SetMin, SetMax and
 * SetVal; the element's position and size come back through SetLocation. Typed input is filtered
 * per keystroke, then checked against the range on Enter. Out-of-range input marks the box with a
 * red border and tooltip, and a three-second timer clears the mark and restores the last accepted
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views.Dashboard.Config;

namespace DataVisualizerLib.Views.Dashboard
{
    public partial class TextControl : IDashboardElement
    {
        /// <summary>
        /// Holds the saved position, size and the three settings; Save, Parsing and the location
        /// getters all delegate to it.
        /// </summary>
        private ElementConfig _conf;
        private List<IConfField> _configuration;
        private int _configCount;
        private DashboardPanel _dashboard;
        private ConfInt _maxConf;
        private int _configMax = 10;
        private ConfInt _minConf;
        private int _configMin;
        private ConfInt _valueConf;
        private List<Packet> _pack = new List<Packet>();
        /// <summary>
        /// Last accepted text; the error timer puts it back into the box, so it must be updated
        /// only when a value is accepted.
        /// </summary>
        private string _textBoxStr = "0";
        /// <summary>
        /// Fires once three seconds after an error is shown; ResetError stops it, so it never
        /// repeats.
        /// </summary>
        private DispatcherTimer _resetErrorTimer = new DispatcherTimer {Interval = new TimeSpan(0, 0, 0, 3)};

        public TextControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {
            InitializeComponent();
            SourceUi.SourceName = "Text output";
            SourceUi.Type = EndpointType.Double;
            SourceUi.Visibility = Visibility.Collapsed;
            _dashboard = dashboard;
            _configuration = new List<IConfField>();

            // Range is -int.MaxValue to int.MaxValue, so int.MinValue itself cannot be entered.
            _minConf = new ConfInt("Minimum", _configMin, -int.MaxValue, int.MaxValue, ConfInt.Size.Word, SetMin);
            _configuration.Add(_minConf);

            _maxConf = new ConfInt("Maximum", _configMax, -int.MaxValue, int.MaxValue, ConfInt.Size.Word, SetMax);
            _configuration.Add(_maxConf);

            _valueConf = new ConfInt("Value", 0, -int.MaxValue, int.MaxValue, ConfInt.Size.Word, SetVal);
            _configuration.Add(_valueConf);

            // Changes to position or size in the config panel come back through SetLocation.
            _conf = new ElementConfig(0, 0, 0, 100, 25, SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_TEXT");
            _resetErrorTimer.Tick += ResetErrorTimerOnTick;
         }

        public uint GetId()
        {
            return _conf.GetId();
        }

        /// <summary>
        /// Clears the error mark and discards the rejected text, putting the caret at the end of
        /// the restored value.
        /// </summary>
        private void ResetErrorTimerOnTick(object sender, EventArgs eventArgs)
        {
            ResetError();
            TextBox.Text = _textBoxStr;
            TextBox.CaretIndex = TextBox.Text.Length;
        }

        private void ResetError()
        {
            _resetErrorTimer.Stop();
            TextBorder.BorderBrush = Brushes.Transparent;
            // The tooltip may also be a plain string or null, so it is closed only when it is a
            // ToolTip object.
            if (TextBox.ToolTip is ToolTip)
                (TextBox.ToolTip as ToolTip).IsOpen = false;
            TextBox.ToolTip = null;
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
        /// The control has no sink, so GetSinkUI returns null and this always returns false.
        /// </summary>
        public bool ConnectSource(UI.SourceUI source, Dictionary<string, uint> parameters = null)
        {
            UI.SinkUI sink = GetSinkUI();

            if (source != null && sink != null)
            {
                Coupler.Couple(source, sink);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the live layout into the config before saving; the doubles are cast to uint.
        /// </summary>
        public void UpdateStdConfig()
        {
            _conf.Zindex = Panel.GetZIndex(this);
            _conf.Width = (uint)canvas.Width;
            _conf.Height = (uint)canvas.Height;
            _conf.Left = (uint)Canvas.GetLeft(this);
            _conf.Top = (uint)Canvas.GetTop(this);
        }

        /// <summary>
        /// Refreshes the config panel only when this element is the selected one, but always
        /// updates the resize handles.
        /// </summary>
        public void UpdateEditBoxes()
        {
            if ((_dashboard.GetSelected() != null) && _dashboard.GetSelected().Equals(this))
            {
                _dashboard.ConfigSelect(this);
            }
            _dashboard.UpdateResize(this);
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
            if (px > 0.0)
            {
                canvas.Width = px;
                TextBox.Width = px;
            }
        }

        public void SetHeight(double px)
        {
            if (px > 0.0)
            {
                canvas.Height = px;
                TextBox.Height = px;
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

        /// <summary>
        /// Each call feeds one item of saved data to the config and gets back the running count.
        /// Loading is complete once the count equals the number of fields plus five; with the three
        /// fields here that is 8. The count is then reset for the next load.
        /// </summary>
        public bool Parsing(string data, DashboardPanel dashboard)
        {
            _configCount = _conf.Parsing(data, _configCount);

            if (_configCount == _configuration.Count + 5)
            {
                _configCount = 0;
                dashboard.AddElementResizeWidth(this);
                this.IsEnabled = false;
                this.IsEnabled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A width or height of 0 keeps the current size, so a call can move the control without
        /// resizing it.
        /// </summary>
        public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
        {
            Panel.SetZIndex(this, zindex);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            if (width > 0)
            {
                canvas.Width = width;
                TextBox.Width = width;
            }
            if (height > 0)
            {
                canvas.Height = height;
                TextBox.Height = height;
            }
            UpdateEditBoxes();
        }

        public void SetZIndex(int zindex)
        {
            Panel.SetZIndex(this, zindex);
        }

        public void SetMin(int min)
        {
            _configMin = min;
        }
        public double GetMin()
        {
            return 0;
        }
        public void SetMax(int max)
        {
            _configMax = max;
        }
        public double GetMax()
        {
            return 0;
        }

        /// <summary>
        /// Writes the value with invariant formatting and also makes it the text the error timer
        /// restores.
        /// </summary>
        public void SetVal(int val)
        {
            TextBox.Text = _textBoxStr = val.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the text with the current culture.
        /// </summary>
        public double GetVal()
        {
            return Convert.ToDouble(TextBox.Text);
        }

        /// <summary>
        /// Rejects typed text containing anything other than digits, the current culture's decimal
        /// separator or a minus sign, and also rejects a second decimal separator. It does not stop
        /// a minus sign from being placed mid-number, so the parse on Enter can still fail.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var regex = new System.Text.RegularExpressions.Regex("[^0-9" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "-]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text)
                || e.Text == CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator && TextBox.Text.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        }

        private void TextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Any key pressed while an error is shown clears the mark at once, so the user can
            // keep editing without waiting for the timer.
            if(_resetErrorTimer.IsEnabled)
                ResetError();

            if (e.Key != Key.Return) return;

            if (String.IsNullOrWhiteSpace(TextBox.Text))
            {
                TextBox.ToolTip = new ToolTip {Content = "Enter a value"};
                if (TextBox.IsMouseOver)
                    (TextBox.ToolTip as ToolTip).IsOpen = true;
                TextBorder.BorderBrush = Brushes.Red;
                _resetErrorTimer.Start();
            }

            // A conversion failure (for example empty text or a lone minus sign) is swallowed, and
            // nothing is sent.
            try
            {
                double num = Convert.ToDouble(TextBox.Text);
                // Example with the defaults Minimum 0 and Maximum 10: entering 12 shows "less than
                // or equal to 10", and entering 3.7 is accepted.
                if (num >= _configMin && num <= _configMax)
                {
                    TextBorder.BorderBrush = Brushes.Transparent;
                    TextBox.ToolTip = "";
                    // The setting keeps only the truncated integer, while the packet carries the
                    // full double: for 3.7, Value becomes 3 but 3.7 is broadcast.
                    _valueConf.Value = (int)num;
                    // The same list is reused, so each broadcast holds exactly one packet.
                    _pack.Clear();
                    _pack.Add(new Packet(TimeMachine.GetNow(), num));
                    SourceUi.Broadcast(_pack);
                    _textBoxStr = TextBox.Text;
                }
                else
                {
                    if (num < _configMin)
                        TextBox.ToolTip = new ToolTip { Content = "Enter Value greater than or equal to " + _configMin };
                    else
                        TextBox.ToolTip = new ToolTip { Content = "Enter Value less than or equal to " + _configMax };

                    if (TextBox.IsMouseOver)
                        (TextBox.ToolTip as ToolTip).IsOpen = true;
                    TextBorder.BorderBrush = Brushes.Red;
                    _resetErrorTimer.Start();
                }
            }
            catch (Exception)
            {
                // ignored
            }  
        }

        /// <summary>
        /// Keeps an error tooltip open only while the pointer is over the box.
        /// </summary>
        private void TextBox_OnIsMouseDirectlyOverChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (TextBox.ToolTip is ToolTip)
                (TextBox.ToolTip as ToolTip).IsOpen = TextBox.IsMouseOver;
        }

        public void CleanUp()
        {
            
        }
    }
}
