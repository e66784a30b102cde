using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DataVisualizerLib
{
	[ValueConversion(typeof(double), typeof(string))]
	public class DoubleToSciStrConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is double))
				return null;

			if (parameter != null)
				if (!(parameter is object[]))
					return null;

			double doubleValue = (double)value;
			string unit = string.Empty;          // Default unit
			string formatString = "G";     // Default format string
			string separator = " ";          // Default separator between value and unit name
			object[] parameters = parameter as object[];
			if (parameters != null && parameters.Length == 2)
			{
				if (parameters[0] is string)
					unit = parameters[0] as string;

				if (parameters[1] is string)
					formatString = parameters[1] as string;
			}

			if (unit.Length == 0)
				separator = string.Empty;

			// Use no greater SI prefix if original value is zero
			if (Math.Abs(doubleValue) == 0)
				return string.Format("0{0}{1}", separator, unit);

			// Mega
			if (Math.Abs(doubleValue) >= 1000000.0)
				return string.Format("{0:" + formatString + "}{1}M{2}", doubleValue / 1e6, separator, unit);

			// Kilo
			if (Math.Abs(doubleValue) >= 1000.0)
				return string.Format("{0:" + formatString + "}{1}k{2}", doubleValue / 1e3, separator, unit);

			// Nominal, ie. single unit
			if (Math.Abs(doubleValue) >= 1.0)
				return string.Format("{0:" + formatString + "}{1}{2}", doubleValue, separator, unit);

			// Milli
			if (Math.Abs(doubleValue) >= 0.001)
				return string.Format("{0:" + formatString + "}{1}m{2}", doubleValue * 1e3, separator, unit);

			// Micro
			if (Math.Abs(doubleValue) >= 0.000001)
				return string.Format("{0:" + formatString + "}{1}µ{2}", doubleValue * 1e6, separator, unit);

			// Nano
			return string.Format("{0:" + formatString + "}{1}n{2}", doubleValue * 1e9, separator, unit);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// This initial value is overwritten by TryParse, and on a parse failure the method
			// returns null.
			double parsed = 1.0f;         // Because we are working with doubles, we need to return a double, default is 1
			int scale = 1;

			if (!(value is string))         // To prevent databinding crashes, we use an error value of zero
				return 0;

			if (parameter != null)
				if (!(parameter is object[]))
					return null;

			string unit = string.Empty;          // Unit is stripped from the value before parsing
			object[] parameters = parameter as object[];
			if (parameters != null && parameters.Length == 2)
			{
				if (parameters[0] is string)
					unit = parameters[0] as string;
			}
			// The unit is stripped first, so an M or m inside the unit name is not taken as a
			// scale prefix.
			string scaledValue = (value as string).Trim();  // Work with a temp value copy so we dont accidentally remove a M from the unit if any

			if (unit.Length > 0 && scaledValue.EndsWith(unit, true, null))
				scaledValue = scaledValue.Remove(scaledValue.Length - unit.Length); // Remove unit from scaled value

			// Only µ, m, k and M are understood, so values shown with the n prefix do not parse
			// back to their scaled value. The check is case-sensitive, so m means milli and M
			// means mega.
			if (scaledValue.EndsWith("m", false, null))
			{
				scaledValue = scaledValue.Remove(scaledValue.Length - 1);
				// A negative value marks division. For example, "5m" gives 5 / 1000 = 0.005.
				scale = -1000;
			}
			else if (scaledValue.EndsWith("k", false, null))
			{
				scaledValue = scaledValue.Remove(scaledValue.Length - 1);
				scale = 1000;
			}
			else if (scaledValue.EndsWith("M", false, null))
			{
				scaledValue = scaledValue.Remove(scaledValue.Length - 1);
				scale = 1000000;
			}
			else if (scaledValue.EndsWith("µ", false, null))
			{
				scaledValue = scaledValue.Remove(scaledValue.Length - 1);
				scale = -1000000;
			}

			// This uses the current thread culture, not the culture parameter.
			if (double.TryParse(scaledValue, out parsed))
				return scale >= 0 ? parsed * scale : parsed / -scale;

			return null;
		}
	}

	[ValueConversion(typeof(System.Windows.Media.Color), typeof(System.Windows.Media.SolidColorBrush))]
	public class ColorToSolidColorBrushValueConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return null;

			if (value is Color)
				return new SolidColorBrush((Color)value);

			throw new InvalidOperationException("Unsupported type [" + value.GetType().Name + "]");
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
