/*
 * Three configuration field kinds share the IConfField shape, each pairing a labelled WPF input in
 * a horizontal StackPanel with a value and a setter callback. Values move three ways. DoSet
 * commits what the user typed. UpdateParams decodes the field from a byte list at a given position
 * and returns where the next field starts, so consecutive fields can be read from one list. Save
 * and Parsing write and read a text line of comma-separated byte literals ending in a "// name"
 * comment. ConfInt holds a clamped little-endian integer, ConfString a zero-terminated string, and
 * ConfSelection one of a list of id-tagged choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
// ReSharper disable UnusedMember.Global

namespace DataVisualizerLib.Views.Dashboard.Config
{
    /// <summary>
    /// Integer field clamped to [_min, _max] and stored little-endian in 1, 2 or 4 bytes according
    /// to Size.
    /// </summary>
    internal class ConfInt : IConfField
    {
        /// <summary>
        /// Byte count per value: Byte and SignedByte use 1, Short uses 2 and Word uses 4;
        /// SignedByte reads its byte as a two's-complement value.
        /// </summary>
        public enum Size
        {
            Byte,
            Short,
            Word,
            SignedByte
        }

        private readonly StackPanel _UIpanel;
        private readonly TextBox _box;
        private readonly Label _lbl;
        private readonly int _max;
        private readonly int _min;
        private readonly string _name;
        private readonly SetIntDelegate _setter;
        private readonly Size _size;
        private int _value;

        public ConfInt(string name, int value, int min, int max, Size size, SetIntDelegate setter)
        {
            _name = name;
            _value = value;
            _size = size;
            _min = min;
            _max = max;
            _setter = setter;

            // A reversed range means the full unsigned range of the size: min 0 and max 0xFF,
            // 0xFFFF or int.MaxValue. SignedByte falls into the default branch and becomes Byte
            // with max 0xFF.
            if (_min > _max)
            {
                _min = 0;
                switch (_size)
                {
                    case Size.Byte:
                        _max = 0xFF;
                        break;
                    case Size.Short:
                        _max = 0xFFFF;
                        break;
                    case Size.Word:
                        _max = int.MaxValue;
                        break;
                    default:
                        _size = Size.Byte;
                        _max = 0xFF;
                        break;
                }
            }

            // The initial value is clamped into the final range, e.g. value 300 with Size.Byte and
            // a reversed range becomes 255.
            if (_value > _max)
            {
                _value = _max;
            }
            else if (_value < _min)
            {
                _value = _min;
            }

            _UIpanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _lbl = new Label { Content = _name, Width = 150, Margin = new Thickness(3) };
            _UIpanel.Children.Add(_lbl);

            _box = new TextBox { Width = 50, Text = _value.ToString(), Margin = new Thickness(3) };
            _UIpanel.Children.Add(_box);
        }

        public string Name { get { return _name; } }

        /// <summary>
        /// Setting the value clamps it into range and mirrors the result into the text box, but
        /// does not call the setter.
        /// </summary>
        public int Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (value < _min)
                {
                    _value = _min;
                }
                else if (value > _max)
                {
                    _value = _max;
                }
                else
                {
                    _value = value;
                }
                _box.Text = _value.ToString();
            }
        }

        public StackPanel GetPanel()
        {
            return _UIpanel;
        }

        /// <summary>
        /// Commits the typed text by parsing, clamping, storing, redisplaying and reporting it.
        /// Text that is not an integer or does not fit an int is ignored, leaving the value and box
        /// unchanged. Nothing happens when there is no setter.
        /// </summary>
        public void DoSet()
        {
            if (_setter != null)
            {
                try
                {
                    var newValue = int.Parse(_box.Text);
                    if (newValue < _min)
                    {
                        newValue = _min;
                    }
                    else if (newValue > _max)
                    {
                        newValue = _max;
                    }
                    _value = newValue;
                    _box.Text = newValue.ToString();
                    _setter(newValue);
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }
        }


        /// <summary>
        /// Emits one byte literal per stored byte, low byte first, then the name as a comment, e.g.
        /// Short 300 gives "44,1, // name", and SignedByte -1 is masked to 255.
        /// </summary>
        public string Save()
        {
            var s = "";
            switch (_size)
            {
                case Size.Byte:
                case Size.SignedByte:
                    s += (_value & 0xFF).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", // " + _name + "\r\n";
                    break;
                case Size.Short:
                    s += (_value & 0xFF).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
                    s += ((_value >> 8) & 0xFF).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", // " + _name + "\r\n";
                    break;
                case Size.Word:
                    s += (_value & 0xFF).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
                    s += ((_value >> 8) & 0xFF).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
                    s += ((_value >> 16) & 0xFF).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
                    s += ((_value >> 24) & 0xFF).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", // " + _name + "\r\n";
                    break;
            }
            return s;
        }

        /// <summary>
        /// Reads the field's bytes at pointer and returns the position after them, or 0 when fewer
        /// bytes remain than the size needs. The setter runs with the resulting value even if the
        /// assignment threw.
        /// </summary>
        public int UpdateParams(List<byte> parameters, int pointer)
        {
            try
            {
                switch (_size)
                {
                    case Size.Byte:
                        if (parameters.Count - pointer < 1)
                        {
                            return 0;
                        }
                        Value = parameters[pointer++];
                        break;
                    case Size.SignedByte:
                        if (parameters.Count - pointer < 1)
                        {
                            return 0;
                        }
                        Value = (sbyte)parameters[pointer++];
                        break;

                    case Size.Short:
                        if (parameters.Count - pointer < 2)
                        {
                            return 0;
                        }
                        // Bytes are little-endian, e.g. 0x2C,0x01 give 44 + (1 << 8) = 300, which
                        // Value then clamps.
                        Value = parameters[pointer] + (parameters[pointer + 1] << 8);
                        pointer += 2;
                        break;

                    case Size.Word:
                        if (parameters.Count - pointer < 4)
                        {
                            return 0;
                        }
                        Value = parameters[pointer] + (parameters[pointer + 1] << 8) + (parameters[pointer + 2] << 16) + (parameters[pointer + 3] << 24);
                        pointer += 4;
                        break;
                }
            }
            catch (Exception)
            {
            }

            if (_setter != null)
            {
                _setter(_value);
            }
            return pointer;
        }

        /// <summary>
        /// Reads a Save line back from its leading comma-separated fields, low byte first. Any
        /// parse failure or missing field returns false without calling the setter.
        /// </summary>
        public bool Parsing(string data)
        {
            try
            {
                switch (_size)
                {
                    case Size.Byte:
                        Value = int.Parse(data.Split(',')[0]);
                        break;

                    case Size.SignedByte:
                        // Reverses the 0xFF mask that Save applies, e.g. "255" becomes -1.
                        Value = unchecked((sbyte)int.Parse(data.Split(',')[0]));
                        break;

                    case Size.Short:
                        // Each field is stripped of everything but digits and dots before parsing,
                        // so spaces don't break int.Parse, e.g. "44, 1, // n" gives 300.
                        Value = int.Parse(Regex.Replace(data.Split(',')[0], "[^.0-9]", "")) + (int.Parse(Regex.Replace(data.Split(',')[1], "[^.0-9]", "")) << 8);
                        break;

                    case Size.Word:
                        Value = int.Parse(Regex.Replace(data.Split(',')[0], "[^.0-9]", "")) + (int.Parse(Regex.Replace(data.Split(',')[1], "[^.0-9]", "")) << 8) + (int.Parse(Regex.Replace(data.Split(',')[2], "[^.0-9]", "")) << 16) + (int.Parse(Regex.Replace(data.Split(',')[3], "[^.0-9]", "")) << 24);
                        break;
                }
                if (_setter != null)
                {
                    _setter(Value);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Text field limited to _max characters (at least 1), stored as one byte per character
    /// followed by a zero terminator.
    /// </summary>
    internal class ConfString : IConfField
    {
        private readonly StackPanel _UIpanel;
        private readonly TextBox _box;
        private readonly Label _lbl;
        private readonly int _max;
        private readonly string _name;
        private readonly SetStringDelegate _setter;
        private string _value;

        public ConfString(string name, string value, int max, SetStringDelegate setter)
        {
            _name = name;
            _value = value;
            _setter = setter;
            _max = max;

            if (_max < 1)
            {
                _max = 1;
            }

            _UIpanel = new StackPanel { Orientation = Orientation.Horizontal };

            _lbl = new Label { Content = _name, Width = 150, Margin = new Thickness(3) };
            _UIpanel.Children.Add(_lbl);

            _box = new TextBox { Width = 100, Text = _value, Margin = new Thickness(3) };
            _UIpanel.Children.Add(_box);
        }

        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Longer text is cut to its first _max characters, e.g. "abcdef" with max 4
                // becomes "abcd".
                _value = value.Length > _max ? value.Substring(0, _max) : value;
                _box.Text = _value;
            }
        }

        public StackPanel GetPanel()
        {
            return _UIpanel;
        }

        /// <summary>
        /// Commits the box text, truncated to _max, to the field and the setter; without a setter
        /// the typed text is not stored.
        /// </summary>
        public void DoSet()
        {
            if (_setter != null)
            {
                var newString = _box.Text;
                if (newString.Length > _max)
                {
                    newString = newString.Substring(0, _max);
                }
                _value = newString;
                _box.Text = newString;
                _setter(newString);
            }
        }

        /// <summary>
        /// Each character is written as a quoted literal, e.g. "ab" gives 'a', 'b', '\0', // name.
        /// </summary>
        public string Save()
        {
            var s = "";
            s = _value.Aggregate(s, (current, ch) => current + ("'" + ch + "', "));
            s += "'\\0', // " + _name + "\r\n";
            return s;
        }

        /// <summary>
        /// Collects bytes as characters up to the first zero byte, consumes that byte and returns
        /// the position after it. If the list ends with no terminator, it returns 0 without setting
        /// anything.
        /// </summary>
        public int UpdateParams(List<byte> parameters, int pointer)
        {
            try
            {
                var s = "";
                while (parameters.Count - pointer > 0)
                {
                    if (parameters[pointer] == 0)
                    {
                        pointer++;
                        Value = s;
                        if (_setter != null)
                        {
                            _setter(_value);
                        }
                        return pointer;
                    }
                    // Each byte becomes the character with the same numeric code.
                    s += Convert.ToChar(parameters[pointer]).ToString();
                    pointer++;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Reads a Save line back by dropping the last two comma-separated fields, the terminator
        /// literal and the name comment, and joining the rest with quotes and spaces trimmed.
        /// </summary>
        public bool Parsing(string data)
        {
            try
            {
                var s = "";
                for (var i = 0; i < data.Split(',').Length - 2; i++)
                {
                    var str = data.Split(',')[i].Trim(' ', '\'');
                    // A saved space, ' ', trims to nothing, so an empty field is turned back into
                    // a space.
                    if (str.Length == 0)
                    {
                        str = " ";
                    }
                    s += str;
                }
                Value = s;
                if (_setter != null)
                {
                    _setter(_value);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Choice among (id, label, payload) tuples shown in a ComboBox by label. Save and the binary
    /// form use the id, and the setter receives the payload.
    /// </summary>
    internal class ConfSelection : IConfField
    {
        private readonly ComboBox _box;
        private readonly List<Tuple<uint, string, object>> _elements;
        private readonly Label _lbl;
        private readonly string _name;
        private readonly SetObjectDelegate _setter;
        private readonly StackPanel _uiPanel;
        private Tuple<uint, string, object> _value;

        public ConfSelection(string name, Tuple<uint, string, object> value, List<Tuple<uint, string, object>> elements, SetObjectDelegate setter)
        {
            _name = name;
            _elements = elements;
            _value = value;
            _setter = setter;
            _uiPanel = new StackPanel { Orientation = Orientation.Horizontal };

            _lbl = new Label { Content = _name, Width = 150, Margin = new Thickness(3) };
            _uiPanel.Children.Add(_lbl);

            _box = new ComboBox { Margin = new Thickness(3) };
            foreach (var element in elements)
            {
                var elm = new ComboBoxItem {Content = element.Item2};
                _box.Items.Add(elm);
                // Tuple equality compares all three items, so the initial value must match an
                // element fully to be preselected.
                if (element.Equals(value))
                {
                    _box.SelectedItem = elm;
                }
            }
            _uiPanel.Children.Add(_box);
        }


        public StackPanel GetPanel()
        {
            return _uiPanel;
        }

        public void DoSet()
        {
            if (_box.SelectedItem == null)
            {
                return;
            }
            // The selection is mapped back by its label text, so with duplicate labels the first
            // matching element wins.
            _value = _elements.First(element => element.Item2 == (string)((ComboBoxItem)_box.SelectedItem).Content);
            _setter(_value.Item3);
        }


        public string Save()
        {
            // Writes only the numeric id, e.g. id 3 gives "3, // name".
            return _value.Item1 + ", // " + _name + "\r\n";
        }

        /// <summary>
        /// Consumes one id byte and returns the position after it, or 0 if no byte is left.
        /// </summary>
        public int UpdateParams(List<byte> parameters, int pointer)
        {
            try
            {
                if (parameters.Count - pointer < 1)
                {
                    return 0;
                }
                // When no element has this id, First throws but the byte is still consumed. The
                // setter still receives the previous selection.
                var id = parameters[pointer++];
                _value = _elements.First(el => el.Item1 == id);

                // Reselects the combo item whose label matches the chosen element.
                foreach (ComboBoxItem item in _box.Items)
                {
                    if (_elements.Any(element => element.Equals(_value)))
                    {
                        if ((string)item.Content == _elements.First(element => element.Equals(_value)).Item2)
                        {
                            _box.SelectedItem = item;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            if (_setter != null)
            {
                _setter(_value.Item3);
            }

            return pointer;
        }

        public bool Parsing(string data)
        {
            try
            {
                // The first field is parsed as the id; an unparsable field or unknown id returns
                // false and leaves the previous selection in place.
                _value = _elements.First(el => el.Item1 == uint.Parse(data.Split(',')[0]));
                if (_setter != null)
                {
                    _setter(_value.Item3);
                }

                foreach (ComboBoxItem item in _box.Items)
                {
                    if ((string)item.Content == _elements.First(element => element.Equals(_value)).Item2)
                    {
                        _box.SelectedItem = item;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
