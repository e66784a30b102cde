/*
 * Provides a dashboard checkbox that reports its state through a Boolean source endpoint. Each
 * check or uncheck wraps the current time and the new value into one packet and broadcasts it.
 * Layout and the two editable settings, font size and text, live in an ElementConfig built in the
 * constructor. The constructor hands it SetLocation, SetFontSize and SetText as callbacks. The
 * dashboard saves state through Save and UpdateParams, and restores it by calling Parsing
 * repeatedly until every setting has been read. The element exposes no sink, so nothing can feed
 * data into it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.Dashboard.Config;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    /// Interaction logic for CheckBoxControl.xaml
    /// </summary>
    public partial class CheckBoxControl : UserControl, IDashboardElement
    {
        /// <summary>
        /// Holds z-order, position, size and the configurable fields, and backs the GetConfig*
        /// getters, GetConfig, Save and Parsing.
        /// </summary>
        private readonly ElementConfig _conf;

        /// <summary>
        /// Fields shown in the configuration popup; its Count also decides how many Parsing calls
        /// complete a load.
        /// </summary>
        private readonly List<IConfField> _configuration;

        private readonly DashboardPanel _dashboard;

        private readonly ConfInt _fontSizeConf;

        private int _numItems;

        private readonly ConfInt _numItemsConf;

        private readonly ConfInt _orientationConf;
        /// <summary>
        /// Reused buffer: it is cleared before each broadcast, so every Broadcast call carries
        /// exactly one packet.
        /// </summary>
        private readonly List<Packet> _pack = new List<Packet>();
        private readonly ConfInt _valueConf;
        private readonly ConfString _textConf;
        /// <summary>
        /// Last requested font size, stored even when it is 0 and therefore not applied to the
        /// checkbox.
        /// </summary>
        private int _fontSize;

        /// <summary>
        /// Running count returned by ElementConfig.Parsing and fed back into it on the next call;
        /// reset to 0 once a load finishes.
        /// </summary>
        private int _configCount;
        private List<String> itemContents = new List<string>();

        /// <summary>
        ///     The constructor does all the set up that needs to be done for the actual dashboard element
        /// </summary>
        /// <param name="dashboard">This instance of the dashboard</param>
        /// <param name="elementId">Identifier of the element</param>
        /// <param name="dashboardId">Identifier of the dashboard the element belongs to</param>
        public CheckBoxControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {
            InitializeComponent();

            SourceUi.SourceName = "Checkbox output";
            SourceUi.Type = EndpointType.Boolean;
            // The output endpoint stays hidden until the dashboard calls EndpointVisible(true).
            SourceUi.Visibility = Visibility.Collapsed;

            _dashboard = dashboard;

            _configuration = new List<IConfField>();

            //This config interface is used to create the content inside the popup
            _fontSizeConf = new ConfInt("Font Size", 12, 0, 100, ConfInt.Size.Byte, SetFontSize);
            _configuration.Add(_fontSizeConf);

            _textConf = new ConfString("Text", "Option", 20, SetText);
            _configuration.Add(_textConf);

            //This is the panel just like all the other dbControls have
            _conf = new ElementConfig(0, 0, 0,
                100, 25,
                SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_CHECKBOX");
        }

        public uint GetId()
        {
            return _conf.GetId();
        }

        public SourceUI GetSourceUI()
        {
            return SourceUi;
        }

        public SinkUI GetSinkUI()
        {
            return null;
        }

        public bool ConnectSource(SourceUI source, Dictionary<String, uint> parameters = null)
        {
            var destination = GetSinkUI();
            // Coupling needs both ends, and GetSinkUI returns null for this element, so this
            // returns false whichever source is passed.
            if (source != null && destination != null)
            {
                Coupler.Couple(source, destination);
                return true;
            }
            return false;
        }

        public void UpdateStdConfig()
        {
            // Copies the live layout back into _conf so Save writes current values; the double
            // positions and sizes are truncated to uint.
            _conf.Zindex = Panel.GetZIndex(this);
            _conf.Width = (uint) CheckCanvas.Width;
            _conf.Height = (uint) CheckCanvas.Height;
            _conf.Left = (uint) Canvas.GetLeft(this);
            _conf.Top = (uint) Canvas.GetTop(this);
        }

        public void UpdateEditBoxes()
        {
            // Refreshes the config panel only when this element is the selected one, while
            // UpdateResize runs in every case.
            if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
                _dashboard.ConfigSelect(this);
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
            // Zero or negative sizes are ignored and the previous width stays in place; SetHeight
            // below behaves the same way.
            if (px > 0)
                CheckCanvas.Width = px;
        }

        public void SetHeight(double px)
        {
            if (px > 0)
                CheckCanvas.Height = px;
        }

        public double GetWidth()
        {
            return CheckCanvas.Width;
        }

        public double GetHeight()
        {
            return CheckCanvas.Height;
        }

        /// <summary>
        ///     Used to save tdp params
        /// </summary>
        /// <param name="generalParameters">tdp standard params</param>
        /// <param name="specificParameters">tdp specific params</param>
        public void UpdateParams(List<byte> generalParameters, List<byte> specificParameters)
        {
            _conf.UpdateParams(generalParameters, specificParameters);
        }

        public string Save()
        {
            return _conf.Save();
        }

        public bool Parsing(String data, DashboardPanel dashboard)
        {
            _configCount = _conf.Parsing(data, _configCount);
            // With the two fields here, the load completes when the count reaches 2 + 5 = 7;
            // earlier calls return false and keep the count for the next call.
            if (_configCount == _configuration.Count + 5) //This is used to load the standard parts of the dashboard
            {
                _configCount = 0;
                // The element is sized on the dashboard only after the full set of values has been
                // read.
                dashboard.AddElementResizeWidth(this);

                //This is needed in order to get round an error which prevents the content layout from updating when added
                IsEnabled = false;
                IsEnabled = true;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Callback given to ElementConfig; a width or height of 0 keeps the current size, and
        /// UpdateEditBoxes then syncs the dashboard's editors.
        /// </summary>
        public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
        {
            Panel.SetZIndex(this, zindex);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            if (width > 0)
                CheckCanvas.Width = width;
            if (height > 0)
                CheckCanvas.Height = height;
            UpdateEditBoxes();
        }

        public void SetZIndex(int zindex)
        {
            Panel.SetZIndex(this, zindex);
        }

        public void SetFontSize(int fontSize)
        {
            _fontSize = fontSize;
            // The config allows 0, but WPF needs a positive font size, so a value of 0 leaves the
            // previous size showing.
            if (fontSize > 0)
                CheckBox.FontSize = fontSize;
        }

        public void SetText(string val)
        {
            // Keeps the config field in step with the displayed text when this is called directly
            // rather than from the popup.
            _textConf.Value = val;
            CheckBox.Content = val;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            _pack.Clear();
            // The packet's timestamp is taken from TimeMachine.GetNow() at the moment of the
            // change; Unchecked below sends the same packet shape with false.
            _pack.Add(new Packet(TimeMachine.GetNow(), true));
            SourceUi.Broadcast(_pack);
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            _pack.Clear();
            _pack.Add(new Packet(TimeMachine.GetNow(), false));
            SourceUi.Broadcast(_pack);
        }

        public void CleanUp()
        {
        }
    }
}
