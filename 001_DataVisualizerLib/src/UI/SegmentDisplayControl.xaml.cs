/*
 * Renders a number in a chosen radix on a row of SegmentControl digits, with an optional sign
 * digit and a decimal point. The constructor lays out the sign, the integer digits, the point and
 * the fractional digits, then starts a 200 ms DispatcherTimer. SetValue only stores the number. On
 * each timer tick, UpdateSegments redraws if the stored value has moved by more than 0.000001
 * since the last drawing. SetColor and SetHeight restyle the existing digits, and SetColor also
 * forces the next tick to redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DataVisualizerLib.Views.Dashboard;

namespace DataVisualizerLib.UI
{
    /// <summary>
    /// Interaction logic for SegmentDisplayControl.xaml
    /// </summary>
    public partial class SegmentDisplayControl
    {
        #region Members

        /// <summary>
        /// Ticks on the dispatcher thread, so UpdateSegments can update the segment controls
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// Holds the integer digits followed by the fractional digits, so index i matches character
        /// i of the padded string in UpdateSegments. The sign segment is kept separately.
        /// </summary>
        private readonly List<SegmentControl> _segments = new List<SegmentControl>();
        private readonly Ellipse _comma;
        private readonly int _radix;
        private int _precision;
        private bool _signed;
        private readonly SegmentControl _signSegment;
        /// <summary>
        /// _value holds the latest number from SetValue and _oldValue the last one drawn. _oldValue
        /// starts at 1, so the initial 0 still differs and is drawn on the first tick.
        /// </summary>
        private double _value;
        private double _oldValue = 1;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SegmentDisplayControl" /> class.
        /// </summary>
        /// <param name="digits">The digits.</param>
        /// <param name="precision">The precision.</param>
        /// <param name="radix">The radix.</param>
        /// <param name="signed">if set to <c>true</c> [signed].</param>
        public SegmentDisplayControl(int digits, int precision, int radix, bool signed)
        {
            InitializeComponent();

            _radix = radix;
            _precision = precision;
            _signed = signed;

            // Add sign segment
            if (_signed)
            {
                // Created only when signed. SetColor relies on _signSegment being set whenever
                // _signed is true.
                SegmentControl s = new SegmentControl {Margin = new Thickness(1)};
                s.SetHeight(25);
                _signSegment = s;
                Display.Children.Add(s);
            }

            // Add digits
            for (int i = 0; i < digits; i++)
            {
                SegmentControl newSegment = new SegmentControl { Margin = new Thickness(1) };
                _segments.Add(newSegment);
                newSegment.SetHeight(25);
                Display.Children.Add(newSegment);
            }

            // Add comma separator
            if (precision > 0)
            {
                // The point exists only when there are decimal places. It sits in Display between
                // the integer and fractional digits and is not part of _segments.
                _comma = new Ellipse();
                _comma.Fill = new RadialGradientBrush(Color.FromRgb(0, 240, 240), Color.FromRgb(0, 144, 144));
                _comma.Width = 3;
                _comma.Height = 3;
                _comma.VerticalAlignment = VerticalAlignment.Bottom;
                Display.Children.Add(_comma);
            }

            // Add decimal places
            for (int i = 0; i < precision; i++)
            {
                SegmentControl newSegment = new SegmentControl { Margin = new Thickness(1) };
                _segments.Add(newSegment);
                newSegment.SetHeight(25);
                Display.Children.Add(newSegment);
            }


            _updateTimer = new DispatcherTimer();
            _updateTimer.Tick += UpdateSegments;
            // With a 200 ms interval, the digits change at most five times per second, however
            // often SetValue is called.
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            _updateTimer.Start();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Updates the segments.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        public void UpdateSegments(object sender, EventArgs e)
        {
            // Uses a tolerance rather than equality, so tiny floating-point differences do not
            // cause a redraw.
            if (Math.Abs(_value - _oldValue) > 0.000001)
            {
                // For negative values, the magnitude replaces _value before formatting and the
                // sign segment shows the minus. _oldValue then stores the magnitude.
                if (_value < 0)
                {
                    _value = Math.Abs(_value);
                    if (_signSegment != null) _signSegment.SetNumber(16);
                }
                else
                {
                    if (_signSegment != null) _signSegment.Clear();
                }

                _oldValue = _value;

                // Scales the value to a whole number of digits. With precision 1 and radix 10,
                // 12.34 rounds to 12.3, becomes 123, formats as "123" and pads to "00123" for five
                // segments. Convert.ToString accepts only radix 2, 8, 10 or 16.
                string value = Convert.ToString((long) (Math.Round(_value, _precision)*Math.Pow(_radix, _precision)), _radix).PadLeft(_segments.Count, '0');

                // If the string does not fit, just display '8's
                if (value.Length > _segments.Count)
                {
                    foreach (SegmentControl s in _segments)
                    {
                        s.SetNumber(255);
                    }
                }
                else
                {
                    var skip = false;
                    for (int i = 0; i < _segments.Count; i++)
                    {
                        // Parses each character back to its digit value in the same radix.
                        var index = Convert.ToByte(value[i].ToString(CultureInfo.InvariantCulture), _radix);

                        // Leading zeros stay blank until the first nonzero digit, after which skip
                        // keeps every later digit lit. So "00123" lights the last three segments
                        // and reads 12.3, while an all-zero string leaves every digit blank.
                        if (skip || index != 0)
                        {
                            _segments[i].SetNumber(index);

                            if (_value < 0)
                            {
                                if (i > 0)
                                {
                                    if (!skip)
                                    {
                                        _segments[i - 1].SetNumber(16);
                                        if (_signSegment != null) _signSegment.Clear();
                                    }
                                }
                            }
                            skip = true;
                        }
                        else
                        {
                            _segments[i].Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        public void SetValue(double value)
        {
            _value = value;
        }

        /// <summary>
        /// Sets the height.
        /// </summary>
        /// <param name="height">The height.</param>
        public void SetHeight(int height)
        {
            // Heights below 1 are ignored. Only the digits in _segments are resized; the sign
            // segment and the point keep their size.
            if (height < 1)
            {
                return;
            }

            foreach (SegmentControl s in _segments)
            {
                s.SetHeight(height);
            }
        }

        public void SetColor(Color color)
        {
            if (_signed)
            {
                _signSegment.SetColor(color);
            }

            foreach (SegmentControl s in _segments)
            {
                s.SetColor(color);
            }

            if (_comma != null)
            {
                // The point gets a radial gradient from the colour to a shade with each channel
                // divided by 1.5.
                _comma.Fill = new RadialGradientBrush(color, Color.FromRgb((byte)(color.R / 1.5), (byte)(color.G / 1.5), (byte)(color.B / 1.5)));
            }

            // Forces the next tick to redraw in the new colour, because MinValue differs from any
            // value normally stored.
            _oldValue = double.MinValue;
        }

        #endregion
    }
}
