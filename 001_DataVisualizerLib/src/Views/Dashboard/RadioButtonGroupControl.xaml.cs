/*
 * Shows a configurable group of radio buttons on a dashboard and broadcasts the index of the
 * checked button as a UInt16 packet through its source endpoint. The constructor builds four
 * configuration fields (font size, button count, orientation, text), whose setters rebuild or
 * restyle the buttons in RBStackPanel, and wraps them with location data in an ElementConfig.
 * Layout moves in two directions: SetLocation applies stored values to the control, while
 * UpdateStdConfig reads the current canvas position and size back into the config. Parsing feeds
 * saved data to the config step by step until every field plus five more entries has been read.
 */
namespace DataVisualizerLib.Views.Dashboard {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Collections.Generic;

    using DataVisualizerLib.Views;
    using DataVisualizerLib.UI;
    using DataVisualizerLib.Endpoints;
    using DataVisualizerLib.Utils;
    using DataVisualizerLib.Views.Dashboard.Config;

    /// <summary>
    /// Interaction logic for RadioButtonGroupControl.xaml
    /// </summary>
    public partial class RadioButtonGroupControl : UserControl, IDashboardElement {

        public RadioButtonGroupControl(DashboardPanel dashboard, uint elementId, string dashboardId) {
            InitializeComponent();

            // The source endpoint stays hidden until EndpointVisible(true) shows it.
            SourceUi.SourceName = "Radio select";
            SourceUi.Type = EndpointType.UInt16;
            SourceUi.Visibility = Visibility.Collapsed;

            _dashboard = dashboard;

            // Add on click event
            foreach(Object item in this.RBStackPanel.Children) {
                // Handlers are attached here only to buttons declared in the XAML; buttons created
                // later by SetNumberOfItems attach their own.
                if (item is RadioButton) {
                    (item as RadioButton).Checked += new RoutedEventHandler(this.radiobutton_Checked);
                }
            }

            // Create configuration elements
            _configuration = new List<IConfField>();

            // Font Size
            _fontSizeConf = new ConfInt("Font Size", 12, 0, 100, ConfInt.Size.Byte, SetFontSize);
            _configuration.Add(_fontSizeConf);

            // Number of Radio Buttons
            _numItemsConf = new ConfInt("Number of Radio Buttons", 2, 1, 10, ConfInt.Size.Byte, SetNumberOfItems);
            _configuration.Add(_numItemsConf);

            // Orientation
            _orientationConf = new ConfInt("Orientation", 0, 0, 1, ConfInt.Size.Byte, SetOrientation);
            _configuration.Add(_orientationConf);

            // Text
            _textConf = new ConfString("Text", "Option 1/Option 2", 20, SetText);
            _configuration.Add(_textConf);

            // Init.
            _conf = new ElementConfig(0, 0, 0, 100, 25, SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_RADIOGROUP");
        }

        private readonly ElementConfig _conf;
        private readonly List<IConfField> _configuration;
        private readonly DashboardPanel _dashboard;
        /// <summary>
        /// One reused packet list; it is cleared before each broadcast so it carries only the
        /// latest selection.
        /// </summary>
        private readonly List<Packet> _pack = new List<Packet>();

        public uint GetId() {
            return _conf.GetId();
        }

        public SourceUI GetSourceUI() {
            return this.SourceUi;
        }

        public SinkUI GetSinkUI() {
            // There is no sink, so the control only sends data and ConnectSource returns false for
            // every source.
            return null;
        }

        public bool ConnectSource(SourceUI source, Dictionary<String, uint> parameters = null) {
            var sink = this.GetSinkUI();
            // Check if successfully connected
            if (source != null && sink != null) {
                Coupler.Couple(source, sink);
                return true;
            }
            return false;
        }

        public void UpdateStdConfig() {
            _conf.Zindex = Panel.GetZIndex(this);
            _conf.Width = (uint) RBCanvas.Width;
            _conf.Height = (uint) RBCanvas.Height;
            _conf.Left = (uint) Canvas.GetLeft(this);
            _conf.Top = (uint) Canvas.GetTop(this);
        }

        public void UpdateEditBoxes() {
            // The config panel is refreshed only when this element is the selected one, but the
            // resize handles are updated in every case.
            if(_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this)) {
                _dashboard.ConfigSelect(this);
            }
            _dashboard.UpdateResize(this);
        }

        public UIElement GetConfig() {
            return _conf.GetPanel();
        }

        public void EndpointVisible(bool visible) {
            SourceUi.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public uint GetConfigTop() { return _conf.Top; }
        public uint GetConfigLeft() { return _conf.Left; }
        public uint GetConfigWidth() { return _conf.Width; }
        public uint GetConfigHeight() { return _conf.Height; }
        /// <summary>
        /// Non-positive sizes are ignored, and the canvas and stack panel are always given the same
        /// size.
        /// </summary>
        public void SetWidth(double px) { if (px > 0) { this.RBCanvas.Width = px; this.RBStackPanel.Width = px; } }
        public void SetHeight(double px) { if (px > 0) { this.RBCanvas.Height = px; this.RBStackPanel.Height = px; } }
        public double GetWidth() { return this.RBCanvas.Width; }
        public double GetHeight() { return this.RBCanvas.Height; }

        public void UpdateParams(List<byte> generalParameters, List<byte> specificParameters) {
            _conf.UpdateParams(generalParameters, specificParameters);
        }

        public string Save() {
            return _conf.Save();
        }

        /// <summary>
        /// Counts the entries read so far across successive Parsing calls.
        /// </summary>
        private int _configCount;
        public bool Parsing(string data, DashboardPanel dashboard) {
            _configCount = _conf.Parsing(data, _configCount);
            // With four config fields, loading finishes once the count reaches 9; the count then
            // returns to 0 so the next load starts fresh.
            if (_configCount == _configuration.Count + 5) {
                _configCount = 0;
                dashboard.AddElementResizeWidth(this);
                this.IsEnabled = false;
                this.IsEnabled = true;
                return true;
            }
            return false;
        }

        public void SetLocation(int zindex, uint left, uint top, uint width, uint height) {
            Panel.SetZIndex(this, zindex);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            // A width or height of 0 keeps the current size instead of collapsing the control.
            if (width > 0) {
                this.RBCanvas.Width = width;
                this.RBStackPanel.Width = width;
            }
            if (height > 0) {
                this.RBCanvas.Height = height;
                this.RBStackPanel.Height = height;
            }
            // Keeps the config panel and resize handles in step with the new position.
            this.UpdateEditBoxes();
        }

        public void SetZIndex(int zindex) {
            Panel.SetZIndex(this, zindex);
        }

        int _numItems;
        /// <summary>
        /// Stays 0 until SetFontSize gets a positive size, so buttons created before then get font
        /// size 0.
        /// </summary>
        int _fontSize;

        public void SetFontSize(int fontSize) {
            // WPF only accepts a font size above zero, so a size of 0 keeps the current size.
            if (fontSize <= 0) {
                return;
            }
            this._fontSize = fontSize;
            foreach (Object item in this.RBStackPanel.Children) {
                if (item is RadioButton) {
                    (item as RadioButton).FontSize = fontSize;
                }
            }
        }

        public void SetNumberOfItems(int numItems) {

            this._numItems = numItems;

            // Clearing drops every old button along with its label and its checked state.
            this.RBStackPanel.Children.Clear();

            for (int i = 0; i < numItems; i++) {
                RadioButton b = new RadioButton();
                // The name carries the button index: radiobutton_Checked reads it back from the
                // third character onward.
                b.Name = "Rb" + i;
                // A shared group name makes checking one button uncheck the rest.
                b.GroupName = "DefaultGroup";
                b.HorizontalAlignment = HorizontalAlignment.Left;
                b.VerticalAlignment = VerticalAlignment.Center;
                b.Margin = new Thickness(5, 0, 5, 0);
                b.FontSize = this._fontSize;
                // New buttons get default labels such as "Option 0", so the text from SetText must
                // be applied again after this method runs.
                b.Content = "Option " + i;
                b.Checked += new RoutedEventHandler(this.radiobutton_Checked);
                this.RBStackPanel.Children.Add(b);
            }

            var first = this.RBStackPanel.Children[0] as RadioButton;
            if (first != null) {
                // Checking the first button fires radiobutton_Checked, so rebuilding the group
                // broadcasts selection 0.
                first.IsChecked = true;
            }
        }

        private void radiobutton_Checked(object sender, RoutedEventArgs e) {

            if (sender is RadioButton) {
                var radioButton = (sender as RadioButton);
                // For example, a button named "Rb3" gives Substring(2) = "3", so selection 3 is
                // sent.
                ushort selection = Convert.ToUInt16(radioButton.Name.Substring(2));
                _pack.Clear();
                _pack.Add(new Packet(TimeMachine.GetNow(), selection));
                this.SourceUi.Broadcast(_pack);
            }       
        }

        public void SetOrientation(int orientation) {

            Thickness newMargin;

            // Any value other than 0 gives a vertical layout, and the margin moves to the axis
            // along which the buttons are stacked.
            switch (orientation) {
                case 0:
                    this.RBStackPanel.Orientation = Orientation.Horizontal;
                    newMargin = new Thickness(5, 0, 5, 0);
                    break;
                case 1:
                default:
                    this.RBStackPanel.Orientation = Orientation.Vertical;
                    newMargin = new Thickness(0, 5, 0, 5);
                    break;
            }
            foreach(Object item in this.RBStackPanel.Children) {
                if (item is RadioButton) {
                    (item as RadioButton).Margin = newMargin;
                }
            }
        }

        private List<string> itemContents = new List<string>();
        public void SetText(string val) {

            // Keeps the config field in step with the text applied here.
            this._textConf.Value = val;

            // For example, "Option 1/ Option 2" splits into "Option 1" and " Option 2", and the
            // trim below removes the space.
            itemContents = new List<string>(val.Split('/'));

            for (int i = 0; i < itemContents.Count; i++) {
                itemContents[i] = itemContents[i].Trim();
            }

            // Labels are assigned in order and the loop stops when either the texts or the buttons
            // run out, so extra buttons keep their old labels and extra texts are unused.
            int count = 0;
            foreach(Object item in this.RBStackPanel.Children) {
                if(item is RadioButton) {
                    (item as RadioButton).Content = itemContents[count];
                    count++;
                    if(count >= this.itemContents.Count) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The control holds nothing that needs releasing.
        /// </summary>
        public void CleanUp() {
        }

        readonly ConfInt _fontSizeConf;
        readonly ConfInt _numItemsConf;
        readonly ConfInt _orientationConf;
        readonly ConfInt _valueConf;
        readonly ConfString _textConf;
    }
}
