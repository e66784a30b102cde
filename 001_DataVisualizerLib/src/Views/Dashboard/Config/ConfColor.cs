/*
 * Edits one color for a dashboard element through a label and a filled rectangle that opens a
 * color picker on left-click. The color can also arrive as three or four bytes from a parameter
 * list or as a saved text line. Save writes it back in the same R, G, B or A, R, G, B order that
 * Parsing reads. Picking a color only updates the swatch and _color, and the setter delegate
 * receives it on DoSet, while UpdateParams and Parsing pass each new color straight to the setter.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using DataVisualizerLib.UI;
using Color = System.Windows.Media.Color;

namespace DataVisualizerLib.Views.Dashboard.Config
{
    internal class ConfColor : IConfField
    {
        private readonly StackPanel _UIpanel;
        private readonly Label _lbl;
        private readonly string _name;
        private readonly Rectangle _rectangle;
        private readonly SetColorDelegate _setter;
        /// <summary>
        /// When true, the color is read and written as four components with alpha first; otherwise
        /// it uses three, and alpha is not stored.
        /// </summary>
        private readonly bool _useAlpha;
        private Color _color;

        /// <summary>
        /// Builds the label and a black-outlined swatch; the setter is not called until a later
        /// DoSet, UpdateParams or Parsing.
        /// </summary>
        public ConfColor(string name, Color color, bool useAlpha, SetColorDelegate setter)
        {
            _name = name;
            _color = color;
            _setter = setter;
            _useAlpha = useAlpha;
            _UIpanel = new StackPanel {Orientation = Orientation.Horizontal};
            _lbl = new Label
                       {
                           Content = _name,
                           Width = 150,
                           Margin = new Thickness(3)
                       };
            _UIpanel.Children.Add(_lbl);
            _rectangle = new Rectangle
                            {
                                Width = 75,
                                Height = 26,
                                Margin = new Thickness(3, 3, 0, 0),
                                Fill = new SolidColorBrush(_color),
                                Stroke = new SolidColorBrush(Color.FromRgb(0,0,0)),
                                VerticalAlignment = VerticalAlignment.Top
                            };
            // The handler reads the color back from this rectangle's brush, so Fill must stay a
            // SolidColorBrush for the picker to open.
            _rectangle.MouseLeftButtonUp += ColorBox_MouseLeftButtonUp;
            _rectangle.Margin = new Thickness(3);
            _UIpanel.Children.Add(_rectangle);
        }

        public StackPanel GetPanel()
        {
            return _UIpanel;
        }


        public void DoSet()
        {
            if (_setter != null)
            {
                _setter(_color);
            }
        }

        public string Save()
        {
            if (_useAlpha)
            {
                // Example: opaque red with alpha gives "255, 255, 0, 0, // " followed by the name;
                // the name comment sits after the last comma, beyond the tokens Parsing reads.
                return _color.A + ", " + _color.R + ", " + _color.G + ", " + _color.B + ", // " + _name + "\r\n";
            }
            return _color.R + ", " + _color.G + ", " + _color.B + ", // " + _name + "\r\n";
        }

        /// <summary>
        /// Reads the next four bytes as A, R, G, B, or three as R, G, B, and returns the pointer
        /// past them, or 0 without calling the setter when fewer remain; e.g. pointer 2 in a 6-byte
        /// list with alpha reads bytes 2 to 5 and returns 6.
        /// </summary>
        public int UpdateParams(List<byte> parameters, int pointer)
        {
            try
            {
                if (_useAlpha)
                {
                    if(parameters.Count - pointer < 4)
                    {
                        return 0;
                    }
                    _color = Color.FromArgb(parameters[pointer], parameters[pointer + 1], parameters[pointer + 2], parameters[pointer + 3]);
                    _rectangle.Fill = new SolidColorBrush(_color);
                    
                    pointer += 4;
                    if (_setter != null)
                    {
                        _setter(_color);
                    }
                    return pointer;
                }
                if (parameters.Count - pointer < 3)
                {
                    return 0;
                }
                // Color.FromRgb sets alpha to 255, so a three-byte color comes out opaque.
                _color = Color.FromRgb(parameters[pointer], parameters[pointer + 1], parameters[pointer + 2]);
                _rectangle.Fill = new SolidColorBrush(_color);
                pointer += 3;
            }
            catch (Exception)
            {
            }

            // Only the three-byte path and a swallowed exception reach here; the alpha path has
            // already called the setter and returned.
            if (_setter != null)
            {
                _setter(_color);
            }
            return pointer;
        }

        public bool Parsing(string data)
        {
            try
            {
                if (_useAlpha)
                {
                    // Each of the first four comma tokens is stripped of everything but digits and
                    // periods before byte.Parse, so spaces and the trailing name comment do not
                    // matter; a value over 255 or an empty token throws, and Parsing returns
                    // false.
                    _color = Color.FromArgb(byte.Parse(Regex.Replace(data.Split(',')[0], @"[^.0-9]", "")), byte.Parse(Regex.Replace(data.Split(',')[1], @"[^.0-9]", "")), byte.Parse(Regex.Replace(data.Split(',')[2], @"[^.0-9]", "")),
                                         byte.Parse(Regex.Replace(data.Split(',')[3], @"[^.0-9]", "")));
                }
                else
                {
                    _color = Color.FromRgb(byte.Parse(Regex.Replace(data.Split(',')[0], @"[^.0-9]", "")), byte.Parse(Regex.Replace(data.Split(',')[1], @"[^.0-9]", "")),
                                           byte.Parse(Regex.Replace(data.Split(',')[2], @"[^.0-9]", "")));
                }
                _rectangle.Fill = new SolidColorBrush(_color);
                if (_setter != null)
                {
                    _setter(_color);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void ColorBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SolidColorBrush br = _rectangle.Fill as SolidColorBrush;
            if (br != null)
            {
                Color col = br.Color;
                // The picker gets the current components and SetColorCallback as its callback.
                ColorPicker picker = new ColorPicker(col.R, col.G, col.B, col.A, _useAlpha, SetColorCallback);
                picker.ShowDialog();
            }
        }

        /// <summary>
        /// Updates only _color and the swatch; the setter is not called here, so a picked color
        /// reaches the element on the next DoSet.
        /// </summary>
        public void SetColorCallback(Color color)
        {
            _color = Color.FromArgb(color.A, color.R, color.G, color.B);
            _rectangle.Fill = new SolidColorBrush(_color);
        }
    }
}
