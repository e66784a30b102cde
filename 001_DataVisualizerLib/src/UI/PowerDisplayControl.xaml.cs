/*
 * Shows a value on a signed segment display with four digits and one decimal. SetValue scales the
 * value into milli, micro or nano (multiplying by 1000, 1000000 or 1000000000) and lights the
 * matching unit label. PowerDisplayType only changes the label texts. The constructor builds the
 * display and a column of three unit labels. SetValue picks the scale through SelectRange and
 * forwards the scaled number. SetColor recolours the digits and rebuilds the on and off label
 * brushes, which take effect at the next scale selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DataVisualizerLib.UI
{
    /// <summary>
    /// Interaction logic for PowerDisplay.xaml
    /// </summary>
    public partial class PowerDisplayControl
    {
        #region Types

        /// <summary>
        /// Power Display Type
        /// </summary>
        public enum PowerDisplayType
        {
            /// <summary>
            /// Power Display is set up for Current
            /// </summary>
            Current,

            /// <summary>
            /// Power Display is set up for Voltage
            /// </summary>
            Voltage,

            /// <summary>
            /// Power Display is set up for Power
            /// </summary>
            Power,

            /// <summary>
            /// Power Display is set up for Energy
            /// </summary>
            Energy
        }

        #endregion

        #region Members

        /// <summary>
        /// Built with 4 integer digits, 1 decimal, radix 10 and a sign, so it holds values up to
        /// 9999.9 in the selected unit.
        /// </summary>
        private readonly SegmentDisplayControl _segmentDisplay;
        /// <summary>
        /// Dim brush for unselected unit labels. It uses the same hues as _brushOn, with alpha 30
        /// out of 255.
        /// </summary>
        private LinearGradientBrush _brushOff = new LinearGradientBrush(Color.FromArgb(30, 0, 240, 240), Color.FromArgb(30, 0, 144, 144), 0);
        private LinearGradientBrush _brushOn = new LinearGradientBrush(Color.FromRgb(0, 240, 240), Color.FromRgb(0, 144, 144), 0);
        /// <summary>
        /// Unit labels in scale order: index 0 is milli, 1 is micro and 2 is nano. SelectRange and
        /// SetValue rely on this order.
        /// </summary>
        private readonly List<TextBlock> _rangeUnit = new List<TextBlock>();

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PowerDisplayControl" /> class.
        /// </summary>
        /// <param name="type">The type.</param>
        public PowerDisplayControl(PowerDisplayType type)
        {
            InitializeComponent();

            _segmentDisplay = new SegmentDisplayControl(4, 1, 10, true);
            _segmentDisplay.SetHeight(30);
            _segmentDisplay.SetColor(Color.FromRgb(0, 240, 240));
            PowerDisplay.Children.Add(_segmentDisplay);

            StackPanel rangeSelector = new StackPanel();
            TextBlock maUnit = new TextBlock { FontSize = 8, FontWeight = FontWeights.UltraBold, HorizontalAlignment = HorizontalAlignment.Center, Text = "mA", Foreground = _brushOn };
            _rangeUnit.Add(maUnit);
            rangeSelector.Children.Add(maUnit);

            TextBlock uaUnit = new TextBlock { FontSize = 8, FontWeight = FontWeights.UltraBold, HorizontalAlignment = HorizontalAlignment.Center, Text = "μA", Foreground = _brushOff };
            rangeSelector.Children.Add(uaUnit);
            _rangeUnit.Add(uaUnit);

            TextBlock naUnit = new TextBlock { FontSize = 8, FontWeight = FontWeights.UltraBold, HorizontalAlignment = HorizontalAlignment.Center, Text = "nA", Foreground = _brushOff };
            rangeSelector.Children.Add(naUnit);
            _rangeUnit.Add(naUnit);

            // Only the label texts depend on the type; the scaling in SetValue is the same for all
            // four types.
            switch (type)
            {
                case PowerDisplayType.Current:
                    _rangeUnit[0].Text = "mA";
                    _rangeUnit[1].Text = "μA";
                    _rangeUnit[2].Text = "nA";
                    break;

                case PowerDisplayType.Voltage:
                    _rangeUnit[0].Text = "mV";
                    _rangeUnit[1].Text = "μV";
                    _rangeUnit[2].Text = "nV";
                    break;
                
                case PowerDisplayType.Power:
                    _rangeUnit[0].Text = "mW";
                    _rangeUnit[1].Text = "μW";
                    _rangeUnit[2].Text = "nW";
                    break;
                
                case PowerDisplayType.Energy:
                    _rangeUnit[0].Text = "mJ";
                    _rangeUnit[1].Text = "μJ";
                    _rangeUnit[2].Text = "nJ";
                    break;
            }

            PowerDisplay.Children.Add(rangeSelector);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Sets the color.
        /// </summary>
        /// <param name="color">The color.</param>
        public void SetColor(Color color)
        {
            _segmentDisplay.SetColor(color);

            // Each brush runs horizontally (angle 0) from the colour to a darker shade with every
            // channel divided by 1.5 and truncated, so (0, 240, 240) ends at (0, 160, 160).
            // Existing labels keep their old brushes until the next SelectRange, which happens on
            // the next SetValue.
            _brushOff = new LinearGradientBrush(Color.FromArgb(30, color.R, color.G, color.B), Color.FromArgb(30, (byte)(color.R / 1.5), (byte)(color.G / 1.5), (byte)(color.B / 1.5)), 0);
            _brushOn = new LinearGradientBrush(Color.FromRgb(color.R, color.G, color.B), Color.FromRgb((byte)(color.R / 1.5), (byte)(color.G / 1.5), (byte)(color.B / 1.5)), 0);
        }

        private void SelectRange(int range)
        {
            // Lights only the label whose index equals range. A range of -1 matches no index and
            // dims all three labels.
            for (int i = 0; i < 3; i++)
                _rangeUnit[i].Foreground = i == range ? _brushOn : _brushOff;
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        public void SetValue(double value)
        {
            if (double.IsNaN(value))
            {
                // NaN dims every unit label and passes double.MaxValue to the segment display in
                // place of a number.
                SelectRange(-1);
                _segmentDisplay.SetValue(double.MaxValue);
            }
            else if (Math.Abs(value) > 0.01)
            {
                // Magnitudes above 0.01 are shown in milli units, so 0.25 becomes 250.0. The tests
                // use the absolute value, so negative inputs pick the same scale and keep their
                // sign.
                SelectRange(0);
                _segmentDisplay.SetValue(value*1000);
            }
            else if (Math.Abs(value) > 0.00001)
            {
                // Magnitudes between 0.00001 and 0.01 use micro units, so 0.002 becomes 2000.0.
                SelectRange(1);
                _segmentDisplay.SetValue(value*1000000);
            }
            else
            {
                // Anything smaller, including 0, uses nano units, so 0.000003 becomes 3000.0.
                SelectRange(2);
                _segmentDisplay.SetValue(value*1000000000);
            }
        }

        #endregion
    }
}
