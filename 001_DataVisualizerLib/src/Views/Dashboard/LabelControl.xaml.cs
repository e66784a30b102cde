/*
 * A dashboard label element that shows either fixed text or the text of the latest packet received
 * through its data sink. The constructor builds a list of configuration fields: font size, bold
 * and italic bits, the two alignments, the two colours and the text. Each field is bound to a
 * setter on this control, and the list goes to an ElementConfig along with SetLocation for
 * position and size. Save and Parsing round-trip that configuration through ElementConfig, and
 * Parsing keeps a running count across calls until a whole element has been read. The colour
 * setters and Parsing toggle IsEnabled, which is paired with UserControl_IsEnabledChanged, where
 * both brushes are rebuilt from the stored colours whenever the control becomes enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Views.Dashboard.Config;
using System.Windows.Media;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    /// Interaction logic for LabelControl.xaml
    /// </summary>
    public partial class LabelControl : UserControl, IDashboardElement
    {
        private readonly ConfBits _attrConf;
        /// <summary>
        /// Each tuple is a bit position, a display name and the setter for that bit: bit 0 is bold
        /// and bit 1 is italic. ConfBits starts from 0, so both start off.
        /// </summary>
        private readonly List<Tuple<int, string, SetBitDelegate>> _attrList;
        private readonly ConfColor _bgColorConf;
        private readonly ElementConfig _conf;
        private readonly List<IConfField> _configuration;
        private readonly DashboardPanel _dashboard;
        private readonly ConfColor _fgColorConf;
        private readonly ConfInt _fontConf;
        private readonly ConfSelection _horConf;
        private readonly ConfSelection _verConf;
        private readonly ConfString _textConf;
        /// <summary>
        /// Number of configuration entries consumed so far over successive Parsing calls; it goes
        /// back to 0 once a complete element has been read.
        /// </summary>
        private int _configCount;


        /// <summary>
        /// The background starts with alpha 0, so it is fully transparent and whatever lies behind
        /// the label shows through; the foreground is opaque black.
        /// </summary>
        private Color _background = Color.FromArgb(0, 255, 255, 255);
        private Color _foreground = Color.FromRgb(0, 0, 0);


        public LabelControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {
            InitializeComponent();

            _dashboard = dashboard;

            // The brushes are built from the colour fields, so GetBackground and GetForeground
            // match what is drawn before any configuration is applied.
            Lbl.Foreground = new SolidColorBrush(_foreground);
            Lbl.Background = new SolidColorBrush(_background);

            // AddData becomes the sink's reader, so incoming packets overwrite the label content.
            SinkUi.RegisterReader(AddData);

            // The sink endpoint stays hidden until EndpointVisible(true) is called.
            SinkUi.Visibility = Visibility.Collapsed;

            
            

            _configuration = new List<IConfField>();

            // Font size defaults to 12, is limited to the range 1 to 255 and is held as a
            // byte-sized value.
            _fontConf = new ConfInt("Font Size", 12, 1, 255, ConfInt.Size.Byte,
                    new SetIntDelegate(SetFontSize));
            _configuration.Add(_fontConf);

            _attrList = new List<Tuple<int, string, SetBitDelegate>>();
            _attrList.Add(new Tuple<int, string, SetBitDelegate>(0, "Bold", SetBold));
            _attrList.Add(new Tuple<int, string, SetBitDelegate>(1, "Italic", SetItalic));

            _attrConf = new ConfBits(_attrList, 0);
            _configuration.Add(_attrConf);

            // Each option is an index, a caption and the value that the selection setter receives;
            // SetHorizontalAlignment gets the third item.
            var leftText = new Tuple<uint, string, object>(0, "Left", HorizontalAlignment.Left);
            var centerText = new Tuple<uint, string, object>(1, "Center", HorizontalAlignment.Center);
            var rightText = new Tuple<uint, string, object>(2, "Right", HorizontalAlignment.Right);

            var listboxHor = new List<Tuple<uint, string, object>>();
            listboxHor.Add(leftText);
            listboxHor.Add(centerText);
            listboxHor.Add(rightText);

            _horConf = new ConfSelection("Horizontal Alignment",
                    leftText, listboxHor, SetHorizontalAlignment);
            _configuration.Add(_horConf);

            var topText = new Tuple<uint, string, object>(0, "Top", VerticalAlignment.Top);
            var centerTextVer = new Tuple<uint, string, object>(1, "Center", VerticalAlignment.Center);
            var bottomText = new Tuple<uint, string, object>(2, "Bottom", VerticalAlignment.Bottom);

            var listboxVer = new List<Tuple<uint, string, object>>();
            listboxVer.Add(topText);
            listboxVer.Add(centerTextVer);
            listboxVer.Add(bottomText);

            _verConf = new ConfSelection("Vertical Alignment",
                    topText, listboxVer, SetVerticalAlignment);
            _configuration.Add(_verConf);

            _bgColorConf = new ConfColor("Background Color", _background, true, 
                new SetColorDelegate(SetBackground));
            _configuration.Add(_bgColorConf);

            _fgColorConf = new ConfColor("Foreground Color", _foreground, true,
                new SetColorDelegate(SetForeground));
            _configuration.Add(_fgColorConf);

            // The text field starts from the label's current content, with 100 as its limit.
            _textConf = new ConfString("Text", (string)Lbl.Content, 100, 
                new SetStringDelegate(SetText));
            _configuration.Add(_textConf);
            
            // The element starts at z-index 0 and position (0, 0), and is 75 wide and 25 high.
            // ElementConfig calls SetLocation to apply the layout values it holds.
            _conf = new ElementConfig(0, 0, 0, 75, 25, 
                SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_LABEL");
            
        }

        public uint GetId()
        {
            return _conf.GetId();
        }

        public SourceUI GetSourceUI()
        {
            // A label only consumes data, so it offers no source endpoint.
            return null;
        }

        public SinkUI GetSinkUI()
        {
            return SinkUi;
        }

        public bool ConnectSource(SourceUI source, Dictionary<string, uint> parameters = null)
        {
            // Couples only when both endpoints exist; the parameters argument is not used.
            SinkUI sink = GetSinkUI();
            if (source != null && sink != null)
            {
                Coupler.Couple(source, sink);
                return true;
            }
            return false;
        }


        public void UpdateEditBoxes()
        {
            // The config panel is refreshed only when this element is the selected one, while the
            // resize update always runs.
            if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
            {
                _dashboard.ConfigSelect(this);
            }
            _dashboard.UpdateResize(this);
        }

        public void UpdateStdConfig()
        {
            // Copies the current layout back into the config. The uint casts drop fractions, so a
            // left of 12.7 is stored as 12.
            _conf.Zindex = Panel.GetZIndex(this);
            _conf.Left = (uint) Canvas.GetLeft(this);
            _conf.Top = (uint) (Canvas.GetTop(this));
            _conf.Width = (uint) canvas.Width;
            _conf.Height = (uint) canvas.Height;
        }

        public UIElement GetConfig()
        {
            return _conf.GetPanel();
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

        public void EndpointVisible(bool visible)
        {
            SinkUi.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetWidth(double px)
        {
            // Non-positive sizes are ignored, and the canvas and the label are kept the same size.
            if (px > 0)
            {
                canvas.Width = px;
                Lbl.Width = px;
            }
        }

        public void SetHeight(double px)
        {
            if (px > 0)
            {
                canvas.Height = px;
                Lbl.Height = px;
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
            // A complete element is the configuration fields plus five more entries. With the
            // seven fields added in the constructor, completion comes when the count reaches 12.
            if (_configCount == _configuration.Count + 5)
            {
                _configCount = 0;
                dashboard.AddElementResizeWidth(this);
                // make sure that the elements are displayed.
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
            // Because the parameters are uint, only zero can fail these checks, and a zero width
            // or height leaves the current size unchanged.
            if (width > 0)
            {
                canvas.Width = width;
                Lbl.Width = width;
            }
            if (height > 0)
            {
                canvas.Height = height;
                Lbl.Height = height;
            }
            // Keeps the config panel and the resize handles in step with the new layout.
            UpdateEditBoxes();
        }

        public void AddData(SinkUI sender, List<Packet> packet)
        {
            // An empty batch leaves the previous value on screen.
            if (packet.Count == 0)
            {
                return;
            }

            // Only the last packet of a batch is shown; with three packets, the third one's text
            // replaces the content.
            Packet last = packet.Last();

            Lbl.Content = last.DataToString();
        }
        public void SetHorizontalAlignment(object alignment)
        {
            // A value that is not a HorizontalAlignment falls back to Left; the vertical setter
            // below falls back to Top in the same way.
            Lbl.HorizontalContentAlignment = alignment is HorizontalAlignment ? (HorizontalAlignment)alignment : HorizontalAlignment.Left;
        }
        public void SetVerticalAlignment(object alignment)
        {
            Lbl.VerticalContentAlignment = alignment is VerticalAlignment ? (VerticalAlignment)alignment : VerticalAlignment.Top;
        }

        public void SetText(string text)
        {
            Lbl.Content = text;
        }

        public string GetText()
        {
            // After AddData has run, this returns the text of the last packet shown rather than
            // the configured text.
            return Lbl.Content.ToString();
        }

        public void SetBold(bool bold)
        {
            Lbl.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
        }

        public void SetItalic(bool italic)
        {
            Lbl.FontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
        }

        public bool GetBold()
        {
            // Only an exact Bold weight counts, so a weight such as SemiBold reports false.
            if (Lbl.FontWeight == FontWeights.Bold)
            {
                return true;
            }
            return false;
        }

        public bool GetItalic()
        {
            if (Lbl.FontStyle == FontStyles.Italic)
            {
                return true;
            }
            return false;
        }

        public void SetFontSize(int size)
        {
            try
            {
                // An ArgumentException from an unusable size is swallowed, and the previous size
                // stays in effect.
                Lbl.FontSize = size;
            }
            catch (ArgumentException)
            {
                //ignore
            }
        }

        public double GetFontSize()
        {
            return Lbl.FontSize;
        }

        public void SetBackground(Color color)
        {
            _background = color;
            Lbl.Background = new SolidColorBrush(_background);
            // When disabled, the control toggles on and then off, so the enable handler reapplies
            // the brushes and the control ends disabled again. When enabled, it toggles off and
            // then on. Either way the IsEnabled state the caller had is kept.
            if (!IsEnabled)
            {
                IsEnabled = true;
                IsEnabled = false;
                return;
            }
            IsEnabled = false;
            IsEnabled = true;
        }

        public Color GetBackground()
        {
            return _background;
        }

        public void SetForeground(Color color)
        {
            _foreground = color;
            // Same pattern as SetBackground: store the colour, build a new brush, then toggle
            // IsEnabled so the handler redraws while the enabled state is kept.
            Lbl.Foreground = new SolidColorBrush(_foreground);
            if (!IsEnabled)
            {
                IsEnabled = true;
                IsEnabled = false;
                return;
            }
            IsEnabled = false;
            IsEnabled = true;
        }

        public Color GetForeground()
        {
            return _foreground;
        }

        public void SetZIndex(int zindex)
        {
            Panel.SetZIndex(this, zindex);
        }

        private void UserControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Brushes are rebuilt only on becoming enabled; disabling changes nothing here.
            if (IsEnabled)
            {
                Lbl.Foreground = new SolidColorBrush(_foreground);
                Lbl.Background = new SolidColorBrush(_background);
            }
        }

        /// <summary>
        /// The label holds nothing that needs releasing.
        /// </summary>
        public void CleanUp() { }
    }
}
