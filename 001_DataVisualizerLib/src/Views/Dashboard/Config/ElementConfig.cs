/*
 * Holds the placement of one dashboard element (Z-index, left, top, width and height) together
 * with its list of extra setting fields, and builds one vertical panel that edits all of them,
 * ending in a Set button. Values reach it three ways: the Set button reads the text boxes,
 * UpdateParams decodes a fixed nine-byte block plus a byte list shared by the fields, and Parsing
 * is fed saved text one entry at a time with a running index. In each case the five placement
 * values go to the setter delegate first, and the fields follow in list order. Save produces a
 * braced text block whose placement and field entries follow that same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DataVisualizerLib.Views.Dashboard.Config
{
    internal class ElementConfig
    {
        /// <summary>
        /// The number of placement entries Parsing handles before the fields: counts 0 to 4 are
        /// Z-index, left, top, width and height, so count 5 maps to _config[0].
        /// </summary>
        public const int CommonConfigParams = 5;
        private readonly StackPanel _UIpanel;
        private readonly List<IConfField> _config;
        private readonly string _dashboardId;
        private readonly uint _elementId;
        private readonly TextBox _heightBox;
        private readonly TextBox _leftBox;
        private readonly SetStdDelegate _setter;
        private readonly TextBox _topBox;
        /// <summary>
        /// Written into Save through its string form and not read anywhere else.
        /// </summary>
        private readonly object _type;
        private readonly TextBox _widthBox;
        private readonly TextBox _zindexBox;
        private uint _height;
        private uint _left;
        private uint _top;
        private uint _width;
        private int _zindex;

        public ElementConfig(int zindex, uint left, uint top, uint width, uint height, SetStdDelegate setter, List<IConfField> config, string dashboardId, uint elementId, object elementType)
        {
            _setter = setter;
            _config = config;
            _dashboardId = dashboardId;
            _elementId = elementId;
            _type = elementType;
            _zindex = zindex;
            _left = left;
            _top = top;
            _width = width;
            _height = height;
            // Rows are added in the order Z-index, left, top, width, height, then each field's
            // panel, then the Set button.
            _UIpanel = new StackPanel {Orientation = Orientation.Vertical};

            StackPanel zIndexPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Label zindexLbl = new Label
            {
                Content = "Z-Index",
                Width = 150
            };
            zindexLbl.Margin = new System.Windows.Thickness(3);
            _zindexBox = new TextBox
                           {
                               Width = 50,
                               Text = _zindex.ToString()
                           };
            _zindexBox.Margin = new System.Windows.Thickness(3);
            zIndexPanel.Children.Add(zindexLbl);
            zIndexPanel.Children.Add(_zindexBox);
            _UIpanel.Children.Add(zIndexPanel);

            StackPanel leftPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Label leftLbl = new Label
                                {
                                    Content = "Left",
                                    Width = 150
                                };
            leftLbl.Margin = new System.Windows.Thickness(3);
            _leftBox = new TextBox
                           {
                               Width = 50,
                               Text = _left.ToString()
                           };
            _leftBox.Margin = new System.Windows.Thickness(3);
            leftPanel.Children.Add(leftLbl);
            leftPanel.Children.Add(_leftBox);
            _UIpanel.Children.Add(leftPanel);

            StackPanel topPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Label topLbl = new Label
                               {
                                   Content = "Top",
                                   Width = 150
                               };
            topLbl.Margin = new System.Windows.Thickness(3);
            _topBox = new TextBox
                          {
                              Width = 50,
                              Text = _top.ToString()
                          };
            _topBox.Margin = new System.Windows.Thickness(3);
            topPanel.Children.Add(topLbl);
            topPanel.Children.Add(_topBox);
            _UIpanel.Children.Add(topPanel);

            StackPanel widthPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Label widthLbl = new Label
                                 {
                                     Content = "Width",
                                     Width = 150
                                 };
            widthLbl.Margin = new System.Windows.Thickness(3);
            _widthBox = new TextBox
                            {
                                Width = 50,
                                Text = _width.ToString()
                            };
            _widthBox.Margin = new System.Windows.Thickness(3);
            widthPanel.Children.Add(widthLbl);
            widthPanel.Children.Add(_widthBox);
            _UIpanel.Children.Add(widthPanel);

            StackPanel heightPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Label heightLbl = new Label
                                  {
                                      Content = "Height",
                                      Width = 150
                                  };
            heightLbl.Margin = new System.Windows.Thickness(3);
            _heightBox = new TextBox
                             {
                                 Width = 50,
                                 Text = _height.ToString()
                             };
            _heightBox.Margin = new System.Windows.Thickness(3);
            heightPanel.Children.Add(heightLbl);
            heightPanel.Children.Add(_heightBox);
            _UIpanel.Children.Add(heightPanel);

            // Each field's own panel is added as is; WPF throws if that panel already has another
            // parent.
            foreach(IConfField conf in config)
            {
                _UIpanel.Children.Add(conf.GetPanel());
            }

            Button btnOk = new Button
                               {
                                   Content = "Set",
                                   Width = 50
                               };
            btnOk.Click += Button_Click;
            _UIpanel.Children.Add(btnOk);
        }

        public uint GetId()
        {
            return _elementId;
        }

        /// <summary>
        /// Setting any placement property also rewrites its text box, but does not call the setter
        /// delegate or apply the Set button's limits.
        /// </summary>
        public int Zindex
        {
            get
            {
                return _zindex;
            }
            set
            {
                _zindex = value;
                _zindexBox.Text = _zindex.ToString();
            }
        }

        public uint Left
        {
            get
            {
                return _left;
            }
            set
            {
                _left = value;
                _leftBox.Text = _left.ToString();
            }
        }

        public uint Top
        {
            get
            {
                return _top;
            }
            set
            {
                _top = value;
                _topBox.Text = _top.ToString();
            }
        }

        public uint Width
        {
            get
            {
                return _width;
            }
            set
            {
                _width = value;
                _widthBox.Text = _width.ToString();
            }
        }
        public uint Height
        {
            get
            {
                return _height;
            }
            set
            {
                _height = value;
                _heightBox.Text = _height.ToString();
            }
        }

        public StackPanel GetPanel()
        {
            return _UIpanel;
        }

        public string Save()
        {
            string str = "";
            str += "{\r\n";
            // _dashboardId is written exactly as given.
            str += _dashboardId + ", // Dashboard ID TabGroupID TabElementID\r\n";
            str += _elementId.ToString(CultureInfo.InvariantCulture) + ", // Element ID\r\n";
            if (_type is string)
            {
                str += _type + ", // Element Type\r\n";
            }
            else
            {
                str += _type + ", // Element Type\r\n";
            }
            // Z-index is written as one decimal number, unlike the two-byte coordinates that
            // follow.
            str += _zindex.ToString(CultureInfo.InvariantCulture) + ", // Z-Index (GUI stack order)\r\n";
            // Each coordinate is written as its low byte and then its next byte, so only the low
            // 16 bits survive; e.g. 300 gives "44, 1".
            str += (_left & 0xFF).ToString(CultureInfo.InvariantCulture) + ", " + ((_left >> 8) & 0xFF).ToString(CultureInfo.InvariantCulture) + ", // X-coordinate\r\n";
            str += (_top & 0xFF).ToString(CultureInfo.InvariantCulture) + ", " + ((_top >> 8) & 0xFF).ToString(CultureInfo.InvariantCulture) + ", // Y-coordinate\r\n";
            str += (_width & 0xFF).ToString(CultureInfo.InvariantCulture) + ", " + ((_width >> 8) & 0xFF).ToString(CultureInfo.InvariantCulture) + ", // Width\r\n";
            str += (_height & 0xFF).ToString(CultureInfo.InvariantCulture) + ", " + ((_height >> 8) & 0xFF).ToString(CultureInfo.InvariantCulture) + ", // Height\r\n";

            // Field lines follow in list order, which is the order that Parsing and UpdateParams
            // map them by.
            str = _config.Aggregate(str, (current, conf) => current + conf.Save());
            str += "};\r\n\r\n";

            return str;
        }

        /// <summary>
        /// Applies the one saved entry selected by count and returns count + 1, so the next entry
        /// can be passed with the returned value, or returns 0 when a number fails to parse.
        /// </summary>
        public int Parsing(string data, int count)
        {
            try
            {
                switch (count)
                {
                    case 0:
                        // Z-index is parsed without stripping; int.Parse allows surrounding
                        // whitespace, but any other text in the token makes it fail.
                        Zindex = int.Parse(data.Split(',')[0]);
                        break;
                    case 1:
                        // Example: "44, 1, // X-coordinate" strips to 44 and 1, giving 44 + (1 <<
                        // 8) = 300.
                        Left = uint.Parse(Regex.Replace(data.Split(',')[0], @"[^.0-9]", "")) +
                               ((uint.Parse(Regex.Replace(data.Split(',')[1], @"[^.0-9]", ""))) << 8);
                        break;
                    case 2:
                        Top = uint.Parse(Regex.Replace(data.Split(',')[0], @"[^.0-9]", "")) +
                              ((uint.Parse(Regex.Replace(data.Split(',')[1], @"[^.0-9]", ""))) << 8);
                        break;
                    case 3:
                        Width = uint.Parse(Regex.Replace(data.Split(',')[0], @"[^.0-9]", "")) +
                                ((uint.Parse(Regex.Replace(data.Split(',')[1], @"[^.0-9]", ""))) << 8);
                        break;
                    case 4:
                        Height = uint.Parse(Regex.Replace(data.Split(',')[0], @"[^.0-9]", "")) +
                                 ((uint.Parse(Regex.Replace(data.Split(',')[1], @"[^.0-9]", ""))) << 8);
                        // The setter waits for height, the last placement entry, and then receives
                        // all five values read so far.
                        if (_setter != null)
                        {
                            _setter(Zindex, Left, Top, Width, Height);
                        }

                        break;
                    default:
                        {
                            // Counts past the last field are ignored, and a field's false result
                            // does not change the returned count.
                            if (count - CommonConfigParams < _config.Count)
                            {
                                _config[count - CommonConfigParams].Parsing(data);
                            }
                        }
                        break;
                }
            }
            catch (FormatException)
            {
                // Only FormatException is caught here; an OverflowException or a missing token
                // from Split leaves the method as an exception.
                return 0;
            }
            count++;
            return count;
        }

        /// <summary>
        /// generalParameters must hold exactly nine bytes: Z-index, then left, top, width and
        /// height, each with its low byte first; any other length leaves everything unchanged.
        /// </summary>
        public void UpdateParams(List<byte> generalParameters, List<byte> specificParameters)
        {
            try
            {
                if (generalParameters.Count != 9)
                {
                    return;
                }
                // Assigns through the properties, so the text boxes are refreshed as well.
                Zindex = (generalParameters[0]);
                // Example: bytes 44 and 1 give 44 + 256 = 300.
                Left = (uint)(generalParameters[1] + (generalParameters[2] << 8));
                Top = (uint)(generalParameters[3] + (generalParameters[4] << 8));
                Width = (uint)(generalParameters[5] + (generalParameters[6] << 8));
                Height = (uint)(generalParameters[7] + (generalParameters[8] << 8));

                if (_setter != null)
                {
                    _setter(_zindex, _left, _top, _width, _height);
                }

                // The fields share specificParameters through this pointer: each one reads from
                // where the previous one stopped and returns where it ended.
                int count = 0;

                foreach (IConfField conf in _config)
                {
                    count = conf.UpdateParams(specificParameters, count);
                    // A field returns 0 when too few bytes remain, so the later fields keep their
                    // values.
                    if (count == 0)
                    {
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every ConfInt whose Name equals name is updated and applied, so duplicate names all
        /// change, and no match does nothing.
        /// </summary>
        public void UpdateSpecificConfInt(string name, int value)
        {
            foreach (ConfInt conf in _config.OfType<ConfInt>())
            {
                if (conf.Name == name)
                {
                    conf.Value = value;
                    conf.DoSet();
                }
            }
        }

        /// <summary>
        /// Each box is parsed in turn; text that fails to parse or is above its limit (255 for
        /// Z-index, 4095 for left and top, 2047 for width and height) is replaced by the previous
        /// value, and the box is rewritten with the accepted value.
        /// </summary>
        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int zindexVal;
            try
            {
                zindexVal = int.Parse(_zindexBox.Text);
                // Example: "300" exceeds 255, so the old Z-index stays and is written back to the
                // box.
                if (zindexVal > 255)
                {
                    zindexVal = _zindex;
                }
            }
            catch (Exception)
            {
                zindexVal = _zindex;
            }
            _zindex = zindexVal;
            _zindexBox.Text = _zindex.ToString();

            uint leftVal;
            try
            {
                // uint.Parse throws on a negative number, so such text falls back like any other
                // bad input.
                leftVal = uint.Parse(_leftBox.Text);
                if (leftVal > 4095)
                {
                    leftVal = _left;
                }
            }
            catch (Exception)
            {
                leftVal = _left;
            }
            _left = leftVal;
            _leftBox.Text = _left.ToString();

            uint topVal;
            try
            {
                topVal = uint.Parse(_topBox.Text);
                if (topVal > 4095)
                {
                    topVal = _top;
                }
            }
            catch (Exception)
            {
                topVal = _top;
            }
            _top = topVal;
            _topBox.Text = _top.ToString();

            uint widthVal;
            try
            {
                widthVal = uint.Parse(_widthBox.Text);
                if (widthVal > 2047)
                {
                    widthVal = _width;
                }
            }
            catch (Exception)
            {
                widthVal = _width;
            }
            _width = widthVal;
            _widthBox.Text = _width.ToString();

            uint heightVal;
            try
            {
                heightVal = uint.Parse(_heightBox.Text);
                if (heightVal > 2047)
                {
                    heightVal = _height;
                }
            }
            catch (Exception)
            {
                heightVal = _height;
            }
            _height = heightVal;
            _heightBox.Text = _height.ToString();
            // Placement is applied before the fields' DoSet calls, which then run in list order.
            if(_setter != null)
            {
                _setter(zindexVal, leftVal, topVal, widthVal, heightVal);
            }
            foreach (IConfField conf in _config)
            {
                conf.DoSet();
            }
        }
    }
}
