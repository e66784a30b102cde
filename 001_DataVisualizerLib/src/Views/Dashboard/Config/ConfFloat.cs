/*
 * Edits one floating-point setting through a labelled text box and keeps it inside a minimum and a
 * maximum. Text typed by the user is taken on DoSet, while UpdateParams and Parsing load the value
 * from the four raw bytes of the float. Each of these paths clamps the result and passes it to the
 * setter delegate if one is given. Save writes those four bytes as decimal numbers, which is the
 * form Parsing expects.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Globalization;

namespace DataVisualizerLib.Views.Dashboard.Config
{ 
    internal class ConfFloat : IConfField
    {
        private readonly StackPanel _uIpanel;
        private readonly TextBox _box;
        private readonly Label _lbl;
        private readonly string _name;
        private readonly SetFloatDelegate _setter;
        private readonly float _max;
        private readonly float _min;
        private float _value;


        public ConfFloat(string name, float value, float min, float max, SetFloatDelegate setter)
        {
            _name = name;
            _value = value;
            _min = min;
            _max = max;
            _setter = setter;
            // A reversed range is replaced by 0 to float.MaxValue instead of being rejected, so
            // negative values are then clamped to 0.
            if(_min > _max)
            {
                _min = 0;
                _max = float.MaxValue;
            }
            // The starting value is clamped here without calling the setter.
            if (_value > _max)
            {
                _value = _max;
            }
            else if (_value < _min)
            {
                _value = _min;
            }
            _uIpanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center};
            _lbl = new Label
                       {
                           Content = _name,
                           Width = 150,
                           Margin = new System.Windows.Thickness(3)
                       };
            _uIpanel.Children.Add(_lbl);
            _box = new TextBox
                       {
                           Width = 50,
                           Text = _value.ToString(CultureInfo.InvariantCulture),
                           Margin = new System.Windows.Thickness(3)
                       };
            _uIpanel.Children.Add(_box);
        }

        /// <summary>
        /// Setting clamps to the range and rewrites the text box, but does not call the setter
        /// delegate.
        /// </summary>
        public float Value
        {
            get
            {
                return _value;
            }
            set
            {
                if(value < _min)
                {
                    _value = _min;
                }
                else if(value > _max)
                {
                    _value = _max;
                }
                else
                {
                    _value = value;
                }
                _box.Text = _value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public StackPanel GetPanel()
        {
            return _uIpanel;
        }

        public void DoSet()
        {
            if (_setter != null)
            {
                try
                {
                    // Text is parsed with the invariant culture, as the constructor and Value
                    // write it, and otherwise with the current culture; on a FormatException
                    // nothing changes and the setter is not called.
                    float tmp;
                    if (!float.TryParse(_box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out tmp))
                    {
                        tmp = float.Parse(_box.Text, NumberStyles.Float, CultureInfo.CurrentCulture);
                    }
                    // Example: with a range of 0 to 10, the text "12.5" becomes 10, the box shows
                    // "10" and the delegate receives 10.
                    if(tmp < _min)
                    {
                        tmp = _min;
                    }
                    else if (tmp > _max)
                    {
                        tmp = _max;
                    }
                    _value = tmp;
                    _box.Text = tmp.ToString(CultureInfo.InvariantCulture);
                    _setter(tmp);
                }
                catch (FormatException)
                {
                }
            }
        }

        public string Save()
        {
            string save = "";
            // BitConverter uses the machine's byte order; on a little-endian machine 1.0f gives 0,
            // 0, 128, 63, written as "0,0,128,63, // " followed by the name.
            byte[] data = BitConverter.GetBytes(_value);
            save += data[0].ToString(CultureInfo.CurrentCulture) + ",";
            save += (data[1] & 0xFF).ToString(CultureInfo.CurrentCulture) + ",";
            save += (data[2] & 0xFF).ToString(CultureInfo.CurrentCulture) + ",";
            save += (data[3] & 0xFF).ToString(CultureInfo.CurrentCulture) + ", // " + _name + "\r\n";
            return save;
        }

        /// <summary>
        /// Takes the four bytes at pointer in the order Save writes them and returns the pointer
        /// past them, or 0 without calling the setter when fewer than four remain.
        /// </summary>
        public int UpdateParams(List<byte> parameters, int pointer)
        {
            try
            {
                if(parameters.Count - pointer < 4)
                {
                    return 0;
                }
                byte[] data = new byte[4];
                for(int i = 0; i < 4; i++)
                {
                    data[i] = parameters[pointer + i];
                }
                // Assigned through Value so that the loaded number is clamped and shown in the
                // box.
                Value = BitConverter.ToSingle(data, 0);
                pointer += 4;
            }
            catch (Exception)
            {
            }
            // The setter also runs after a swallowed exception, with the value as it stands.
            if (_setter != null)
            {
                _setter(_value);
            }
            return pointer;
        }

        public bool Parsing(string data)
        {
            try
            {
                byte[] values = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    // Each token keeps only digits and periods, so "128" and " 63" parse alike,
                    // and the name comment after the fourth comma is never read.
                    values[i] = byte.Parse(Regex.Replace(data.Split(',')[i], @"[^.0-9]", ""));
                }
                Value = BitConverter.ToSingle(values, 0);
                if (_setter != null)
                {
                    // The setter receives the clamped value; an exception from it makes Parsing
                    // return false even though Value has already changed.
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
}
