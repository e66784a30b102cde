/*
 * A colour dialog that gives the red, green, blue and optional alpha channels each a slider and a
 * text box, and keeps each pair in step. Moving a slider writes its byte value into the matching
 * box. Typing a number moves the slider and then writes the slider's value back as text. Both
 * paths repaint the preview rectangle from the sliders, which are the only source read for the
 * colour. OK hands that colour to the SetColor callback and closes, while Cancel closes without
 * calling it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DataVisualizerLib.UI
{
    public partial class ColorPicker
    {
        /// <summary>
        /// Callback that receives the chosen colour; only Ok_Click invokes it.
        /// </summary>
        private readonly SetColor _setter;
        /// <summary>
        /// When false, the alpha controls are hidden and unwired, and every colour is built opaque
        /// with FromRgb, ignoring SliderA.
        /// </summary>
        private readonly bool _useAlpha;

        public ColorPicker(byte defR, byte defG, byte defB, byte defA, bool useAlpha, SetColor setter)
        {
            InitializeComponent();

            _useAlpha = useAlpha;
            _setter = setter;

            // The defaults are written before any handler is attached below, so these assignments
            // neither fire the sync handlers nor rebuild the preview; the preview is set once
            // explicitly instead.
            TextR.Text = defR.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TextG.Text = defG.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TextB.Text = defB.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TextA.Text = defA.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SliderR.Value = defR;
            SliderG.Value = defG;
            SliderB.Value = defB;
            SliderA.Value = defA;

            if (useAlpha)
            {
                PreviewRectangle.Fill = new SolidColorBrush(Color.FromArgb(defA, defR, defG, defB));
                // The alpha handlers are attached only here, so a hidden alpha channel never
                // triggers syncing.
                SliderA.ValueChanged += Slider_ValueChanged;
                TextA.TextChanged += Text_TextChanged;
            }
            else
            {
                PreviewRectangle.Fill = new SolidColorBrush(Color.FromRgb(defR, defG, defB));
                SliderA.Visibility = Visibility.Collapsed;
                TextA.Visibility = Visibility.Collapsed;
                AlphaLbl.Visibility = Visibility.Collapsed;
            }

            SliderR.ValueChanged += Slider_ValueChanged;
            SliderG.ValueChanged += Slider_ValueChanged;
            SliderB.ValueChanged += Slider_ValueChanged;
            TextR.TextChanged += Text_TextChanged;
            TextG.TextChanged += Text_TextChanged;
            TextB.TextChanged += Text_TextChanged;
        }

        /// <summary>
        /// Shared by all slider ValueChanged events: the sender picks which text box to update,
        /// then the whole preview is rebuilt from all four sliders.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sender.Equals(SliderR))
            {
                // The byte cast truncates the double slider value, e.g. 127.8 shows as "127".
                TextR.Text = ((byte)SliderR.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (sender.Equals(SliderG))
            {
                TextG.Text = ((byte)SliderG.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (sender.Equals(SliderB))
            {
                TextB.Text = ((byte)SliderB.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (sender.Equals(SliderA))
            {
                TextA.Text = ((byte)SliderA.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            PreviewRectangle.Fill = _useAlpha ? new SolidColorBrush(Color.FromArgb((byte)SliderA.Value, (byte)SliderR.Value, (byte)SliderG.Value, (byte)SliderB.Value))
                : new SolidColorBrush(Color.FromRgb((byte)SliderR.Value, (byte)SliderG.Value, (byte)SliderB.Value));
        }

        /// <summary>
        /// Shared by all channel text boxes: the sender picks which slider receives the typed
        /// number.
        /// </summary>
        private void Text_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender.Equals(TextR))
            {
                try
                {
                    // Empty or non-numeric text throws and returns early, leaving the slider and
                    // preview as they were while the box keeps the typed text.
                    SliderR.Value = Convert.ToUInt16(TextR.Text);
                }
                catch (Exception)
                {
                    return;
                }
                // Writing the box back from the slider normalises the text, e.g. "007" becomes
                // "7".
                TextR.Text = ((byte)SliderR.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (sender.Equals(TextG))
            {
                try
                {
                    SliderG.Value = Convert.ToUInt16(TextG.Text);
                }
                catch (Exception)
                {
                    return;
                }
                TextG.Text = ((byte)SliderG.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (sender.Equals(TextB))
            {
                try
                {
                    SliderB.Value = Convert.ToUInt16(TextB.Text);
                }
                catch (Exception)
                {
                    return;
                }
                TextB.Text = ((byte)SliderB.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (sender.Equals(TextA))
            {
                try
                {
                    SliderA.Value = Convert.ToUInt16(TextA.Text);
                }
                catch (Exception)
                {
                    return;
                }
                TextA.Text = ((byte)SliderA.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            PreviewRectangle.Fill = _useAlpha ? new SolidColorBrush(Color.FromArgb((byte)SliderA.Value, (byte)SliderR.Value, (byte)SliderG.Value, (byte)SliderB.Value))
                : new SolidColorBrush(Color.FromRgb((byte)SliderR.Value, (byte)SliderG.Value, (byte)SliderB.Value));
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The colour comes from the sliders, not the text boxes, so an entry that failed to
            // parse has no effect here.
            _setter(_useAlpha ? Color.FromArgb((byte)SliderA.Value, (byte)SliderR.Value, (byte)SliderG.Value, (byte)SliderB.Value)
                : Color.FromRgb((byte)SliderR.Value, (byte)SliderG.Value, (byte)SliderB.Value));
            Close();
        }

        /// <summary>
        /// Closes without invoking the callback, so no colour is reported.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public delegate void SetColor(Color color);
    }
}
