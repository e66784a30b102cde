#region Using Directives

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views.Dashboard.Config;

#endregion

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    /// Interaction logic for ButtonControl.xaml.
    /// </summary>
    public partial class ButtonControl : UserControl, IDashboardElement
    {
        #region Fields

        private readonly ElementConfig _conf;

        private readonly List<IConfField> _configuration;
        private readonly DashboardPanel _dashboard;
        private readonly ConfInt _fontSizeConf;

        private readonly List<Packet> _pack = new List<Packet>();
        private readonly ConfString _textConf;

        private int _configCount;
        private bool _isToggleBtn;
        private bool _isToggled;
        private string _btnOffText;
        private string _btnOnText;

        #endregion

        /// <summary>
        /// Constructor for the button control.
        /// Initializes the source.
        /// </summary>
        /// <param name="dashboard"> The main dashboard panel. </param>
        /// <param name="elementId"> Unique identifier for the dashboard element within the panel. </param>
        /// <param name="dashboardId"> Unique identifier for the dashboard panel. </param>
        public ButtonControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {
            InitializeComponent();

            _dashboard = dashboard;
            SourceUi.SourceName = "Button output";
            SourceUi.Type = EndpointType.UInt8;
            // The source endpoint stays hidden until EndpointVisible shows it.
            SourceUi.Visibility = Visibility.Hidden;
            Btn.Content = "Button";
            Btn.FontSize = 12;
            _configuration = new List<IConfField>();

            // Font size is limited to the byte range 0 to 255.
            _fontSizeConf = new ConfInt("Font Size", 12, 0, 255, ConfInt.Size.Byte, SetFontSize);
            _configuration.Add(_fontSizeConf);

            // The text is limited to 20 characters. A slash in it separates the off and on labels
            // when toggle mode is on.
            _textConf = new ConfString("Text", "Button", 20, SetText);
            _configuration.Add(_textConf);

            // Bit 0 of this bit field selects toggle mode through SetToggle; it starts cleared, so
            // the button starts as a push button.
            var b = new ConfBits(new List<Tuple<int, string, SetBitDelegate>>
            {
                new Tuple<int, string, SetBitDelegate>(0, "Toggle Button", SetToggle)
            }, 0);
            _configuration.Add(b);

            // The starting position, size and z-order come from here; the 75 by 25 size matches
            // the canvas and button declared in the XAML. "DB_TYPE_BUTTON" is the type tag passed
            // with this element's configuration.
            _conf = new ElementConfig(0, 0, 0, 75, 25, SetLocation, _configuration, dashboardId, elementId,
                "DB_TYPE_BUTTON");
            _isToggled = false;
        }

        /// <summary>
        /// Gets the unique identifier.
        /// </summary>
        /// <returns> The unique identifier. </returns>
        public uint GetId()
        {
            return _conf.GetId();
        }

        /// <summary>
        /// Gets the SourceUI.
        /// </summary>
        /// <returns> The SourceUI of the element. </returns>
        public SourceUI GetSourceUI()
        {
            return SourceUi;
        }

        /// <summary>
        /// Gets the SinkUI.
        /// </summary>
        /// <returns> The SinkUI of the element. </returns>
        public SinkUI GetSinkUI()
        {
            // A button only produces data, so it has no sink to receive input.
            return null;
        }

        /// <summary>
        /// Connects the SinkUI to a SourceUI. It is meant to connect from Pin Control back to input boards.
        /// </summary>
        /// <param name="source"> The source we want to connect the input to. </param>
        /// <param name="parameters"> Possible parameters that can be used when connecting. </param>
        /// <returns> True if the endpoints are successfully coupled. Otherwise returns false. </returns>
        public bool ConnectSource(SourceUI source, Dictionary<string, uint> parameters = null)
        {
            SinkUI sink = GetSinkUI();
            // Because GetSinkUI always returns null here, this check always fails and the method
            // never couples.
            if (source == null || sink == null)
            {
                return false;
            }

            Coupler.Couple(source, sink);
            return true;
        }

        /// <summary>
        /// Updates the config struct with global element data.
        /// </summary>
        public void UpdateStdConfig()
        {
            _conf.Zindex = Panel.GetZIndex(this);
            // The casts to uint cut off fractional positions and sizes. A negative position cannot
            // be represented as uint, so elements are expected to stay at non-negative
            // coordinates.
            _conf.Left = (uint) Canvas.GetLeft(this);
            _conf.Top = (uint) Canvas.GetTop(this);
            _conf.Width = (uint) canvas.Width;
            _conf.Height = (uint) canvas.Height;
        }

        /// <summary>
        /// Updates the Edit boxes for this element.
        /// </summary>
        public void UpdateEditBoxes()
        {
            // The configuration panel is only refreshed when this element is the selected one; the
            // resize handles are updated in every case.
            if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
            {
                _dashboard.ConfigSelect(this);
            }

            _dashboard.UpdateResize(this);
        }

        /// <summary>
        /// Gets the configuration UIElement.
        /// </summary>
        /// <returns> The configuration UI element. </returns>
        public UIElement GetConfig()
        {
            return _conf.GetPanel();
        }

        /// <summary>
        /// Makes the SourceEndpoint visible or invisible.
        /// </summary>
        /// <param name="visible"> True for visible, false for invisible. </param>
        public void EndpointVisible(bool visible)
        {
            SourceUi.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns the config top data.
        /// </summary>
        /// <returns> The top value. </returns>
        public uint GetConfigTop()
        {
            return _conf.Top;
        }

        /// <summary>
        /// Returns the config left data.
        /// </summary>
        /// <returns> The left value. </returns>
        public uint GetConfigLeft()
        {
            return _conf.Left;
        }

        /// <summary>
        /// Returns the config width data.
        /// </summary>
        /// <returns> The width value. </returns>
        public uint GetConfigWidth()
        {
            return _conf.Width;
        }

        /// <summary>
        /// Returns the config height data.
        /// </summary>
        /// <returns> The height value. </returns>
        public uint GetConfigHeight()
        {
            return _conf.Height;
        }

        /// <summary>
        /// Sets the width of the element.
        /// </summary>
        /// <param name="px"> The value to set the width to. </param>
        public void SetWidth(double px)
        {
            // A zero or negative size is ignored, so the element never collapses to nothing.
            // Fractions are cut off, for example 80.7 becomes 80.
            if (px <= 0)
            {
                return;
            }

            _conf.Width = (uint) px;
            canvas.Width = _conf.Width;
            Btn.Width = _conf.Width;
        }

        /// <summary>
        /// Sets the height of the element.
        /// </summary>
        /// <param name="px"> The value to set the height to. </param>
        public void SetHeight(double px)
        {
            if (px <= 0)
            {
                return;
            }

            _conf.Height = (uint) px;
            canvas.Height = _conf.Height;
            Btn.Height = _conf.Height;
        }

        /// <summary>
        /// Returns the config width data.
        /// </summary>
        /// <returns> The width value. </returns>
        public double GetWidth()
        {
            return canvas.Width;
        }

        /// <summary>
        /// Returns the config height data.
        /// </summary>
        /// <returns> The height value. </returns>
        public double GetHeight()
        {
            return canvas.Height;
        }

        /// <summary>
        /// Updates general and specific parameters.
        /// </summary>
        /// <param name="generalParameters"> possible parameters to set that apply to all endpoints. </param>
        /// <param name="specificParameters"> possible parameters to set that only apply to a specific endpoint. </param>
        public void UpdateParams(List<byte> generalParameters, List<byte> specificParameters)
        {
            _conf.UpdateParams(generalParameters, specificParameters);
        }

        /// <summary>
        /// Saves the element data into a string.
        /// </summary>
        /// <returns> A string representation of the element data. </returns>
        public string Save()
        {
            return _conf.Save();
        }

        /// <summary>
        /// Parses the ELEMENT_BEGIN ... ELEMENT_END section and initializes all the values.
        /// </summary>
        /// <param name="data"> The ELEMENT_BEGIN .. ELEMENT_END section to be parsed. </param>
        /// <param name="dashboard"> The main dashboard panel. </param>
        /// <returns> True when parsing is successfully completed. </returns>
        public bool Parsing(string data, DashboardPanel dashboard)
        {
            _configCount = _conf.Parsing(data, _configCount);
            // The count returned by ElementConfig.Parsing must equal one per entry in
            // _configuration plus 5 before the element counts as loaded; any other total rejects
            // the section and leaves _configCount as returned, so the next call continues from
            // that count.
            if (_configCount != _configuration.Count + 5)
            {
                return false;
            }

            // Resetting the counter lets a later Parsing call start a fresh section from zero.
            _configCount = 0;
            dashboard.AddElementResizeWidth(this);

            // Update and refresh the data when loading.
            IsEnabled = false;
            IsEnabled = true;

            return true;
        }

        /// <summary>
        /// Sets the dimensions of the element.
        /// </summary>
        /// <param name="zindex"> The zindex (used for overlapping elements). </param>
        /// <param name="left"> The left dimension (distance from the left of the page). </param>
        /// <param name="top"> The top dimension (distance from the top of the page). </param>
        /// <param name="width"> The width of the element. </param>
        /// <param name="height"> The height of the element. </param>
        public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
        {
            Panel.SetZIndex(this, zindex);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);

            // A stored width or height of 0 keeps the current size instead of applying it.
            if (width > 0)
            {
                canvas.Width = width;
                Btn.Width = width;
            }

            if (height > 0)
            {
                canvas.Height = height;
                Btn.Height = height;
            }

            UpdateEditBoxes();
        }

        /// <summary>
        /// Sets the textblock text of the element.
        /// </summary>
        /// <param name="text"> The text to set the text title to. </param>
        public void SetText(string text)
        {
            // The stored value and the shown content are kept in step. In toggle mode, however,
            // this shows the raw text including any slash until SetToggle runs again.
            _textConf.Value = text;
            Btn.Content = text;
        }

        /// <summary>
        /// Returns the text data.
        /// </summary>
        /// <returns> The text value. </returns>
        public string GetText()
        {
            // This assumes the content is still a string, which holds for everything this class
            // assigns to it.
            return (string) Btn.Content;
        }

        /// <summary>
        /// Sets the fontsize of the element.
        /// </summary>
        /// <param name="size"> The size to set the text to. </param>
        public void SetFontSize(int size)
        {
            // WPF only accepts a font size above zero, so a size of 0 keeps the current size.
            if (size <= 0)
            {
                return;
            }

            Btn.FontSize = size;
            _fontSizeConf.Value = size;
        }

        /// <summary>
        /// Returns the text size data.
        /// </summary>
        /// <returns> The text value. </returns>
        public double GetFontSize()
        {
            return Btn.FontSize;
        }

        /// <summary>
        /// Sets the Z Index of a dashboard element.
        /// </summary>
        /// <param name="zindex"> The zindex (used for overlapping elements). </param>
        public void SetZIndex(int zindex)
        {
            _conf.Zindex = zindex;
            Panel.SetZIndex(this, _conf.Zindex);
        }

        /// <summary>
        /// Event handler for the left mouse button being clicked.
        /// Broadcasts 'Pushing' button packet.
        /// </summary>
        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            // The packet list is reused across clicks, so it is emptied first to broadcast exactly
            // one packet per click.
            _pack.Clear();

            if (_isToggleBtn)
            {
                // The label is chosen from the state before it flips, so it names the state being
                // entered: an untoggled button switches to the on text and then sends 1.
                Btn.Content = _isToggled ? _btnOffText : _btnOnText;
                _isToggled = !_isToggled;
                // A toggle button sends 1 when it becomes toggled and 0 when it returns to
                // untoggled.
                _pack.Add(new Packet(TimeMachine.GetNow(), _isToggled ? (byte) 1 : (byte) 0));
            }
            else
            {
                // A push button always sends 0; it carries no state between clicks.
                _pack.Add(new Packet(TimeMachine.GetNow(), (byte) 0));
            }

            SourceUi.Broadcast(_pack);
        }

        /// <summary>
        /// Sets the ToggleButton value. Whether it is a toggle button or a push button.
        /// </summary>
        /// <param name="isToggle"> Whether it is a toggle button or a push button.</param>
        public void SetToggle(bool isToggle)
        {
            _isToggleBtn = isToggle;
            if (_isToggleBtn)
            {
                // A text such as "Stop / Run" is split at the first slash into an off label "Stop"
                // and an on label "Run", each trimmed. Text after a second slash is ignored, and
                // "Run/" gives an empty on label.
                if (_textConf.Value.Contains("/"))
                {
                    _btnOffText = _textConf.Value.Split('/')[0].Trim();
                    _btnOnText = _textConf.Value.Split('/')[1].Trim();
                }
                else
                {
                    // Without a slash in the text, the toggle labels fall back to "Off" and "On".
                    _btnOffText = "Off";
                    _btnOnText = "On";
                }

                // The current toggled state is kept when the mode or text changes, so the label
                // shown matches the state the next click will leave.
                Btn.Content = _isToggled ? _btnOnText : _btnOffText;
            }
            else
            {
                // Switching back to push mode restores the full configured text, slash included.
                Btn.Content = _textConf.Value;
            }

            UpdateEditBoxes();
        }

        /// <summary>
        /// Disposes of memory when deleting the model.
        /// </summary>
        public void CleanUp()
        {
        }
    }
}
