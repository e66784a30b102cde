/*
 * Rejects amplitude text unless the scientific-prefix converter parses it to a double from
 * 0.000001 to 100000000 inclusive.
 */
using System.Globalization;
using System.Windows.Controls;

namespace DataVisualizerLib
{
	class AmplitudeSettingsRule : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			DoubleToSciStrConverter conv = new DoubleToSciStrConverter();
			// The empty unit means no unit suffix is stripped, so "5k" yields 5000 and "5m" yields
			// 0.005.
			object converted = conv.ConvertBack(value, typeof(double), new object[] { "", "G"}, cultureInfo);
			if (!(converted is double))
				return new ValidationResult(false, null);

			double origValue = (double)converted;

			if (origValue > 100000000.0 || origValue < 0.000001)
				return new ValidationResult(false, null);

			return new ValidationResult(true, null);
		}
	}
}
