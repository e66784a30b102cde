/*
 * Chooses a sink's background resource from two bound booleans, the connected flag and the
 * socket-active flag, by key lookup in the assigned ResourceDictionary.
 */
namespace DataVisualizerLib.UI {
    using System;
    using System.Windows;
    using System.Windows.Data;

    public class SinkUIBackgroundConverter : IMultiValueConverter {
        public ResourceDictionary ResourceDictionary { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // If either value is not a boolean, for example an unset binding, the converter
            // returns null.
            if ((values[0] is bool) && (values[1] is bool)) {
                var isconnected = (bool)values[0];
                var issocketactive = (bool)values[1];

                // Active takes priority over connected: the values (true, true) give SocketActive.
                if (issocketactive)
                    return this.ResourceDictionary["SocketActive"];

                if (isconnected)
                    return this.ResourceDictionary["PlugAndSocket"];

                return this.ResourceDictionary["Socket"];
            }

            return null;
        }

        /// <summary>
        /// One-way only: nothing converts back.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
            return null;
        }
    }
}
