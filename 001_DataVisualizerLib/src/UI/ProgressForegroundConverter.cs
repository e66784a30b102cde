using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DataVisualizerLib.UI
{
    /// <summary>
    ///   Class can convert a value to Brush to Graphical Controls Visibility property ProgressBar.Foreground.
    /// </summary>
    public class ProgressForegroundConverter : IValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is expected to be a boxed double in percent, 0 to 100; any other type
            // fails this cast.
            double val = (double)value;
            Brush brush = Brushes.Red;
            // Below 50 the brush fades from red towards yellow, e.g. 25 gives (255, 127, 0).
            if (val < 50)
            {
                brush = new SolidColorBrush(Color.FromRgb(255, (byte)(val / 50 * 255), 0));
            } else
            {
                // From 50 up it moves from yellow to green, e.g. 75 gives (127, 255, 0) and 100
                // gives pure green.
                brush = new SolidColorBrush(Color.FromRgb((byte)(((100 - val) / 50) * 255), 255, 0));
            }
            return brush;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        }
}
