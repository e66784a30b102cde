/*
 * Shows a titled numeric reading whose value is either scaled with an SI prefix and followed by
 * the unit string, or, in Time mode, written as days, hours, minutes and seconds once it passes
 * 60. The constructor stores the unit and mode before calling SetValue(0), so the value text is
 * filled in from the start. SetValue picks the formatter from the stored mode on every update.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DataVisualizerLib.Views.Graph.UI
{
	/// <summary>
	/// Interaction logic for MeasurementDisplay.xaml
	/// </summary>
	public partial class MeasurementDisplay : UserControl
	{
		public enum MeasurementMode { None, Time }

		private string _unit;
		private MeasurementMode _mode;

		public MeasurementDisplay(string title, string unit, MeasurementMode mode = MeasurementMode.None)
		{
			InitializeComponent();
			Title.Text = title;
			_unit = unit;
			_mode = mode;
			SetValue(0);
		}

		public void SetSize(int size)
		{
			Title.FontSize = size;
			// The value is drawn a third larger than the title, e.g. size 12 gives a 16-point
			// value.
			Value.FontSize = 4.0 / 3.0 * size;
		}

		public void SetColor(Color color)
		{
			Title.Foreground = new SolidColorBrush(color);
			Value.Foreground = new SolidColorBrush(color);
		}

		public void SetValue(double value)
		{
			switch (_mode)
			{
				case MeasurementMode.None:
					SetValueNone(value);
					break;
				case MeasurementMode.Time:
					// Values of 60 or less use the prefixed number form, e.g. 45 becomes "45.00"
					// plus the unit.
					if (value > 60)
					{
						SetValueTime(value);
					}
					else
					{
						SetValueNone(value);
					}
					break;
			}
		}

		public void SetValueTime(double value)
		{
			if (Double.IsInfinity(value) || Double.IsNaN(value))
			{
				Value.Text = "-";
				return;
			}

			// Zero parts are skipped, e.g. 3725 seconds gives "1h 2m 5s".
			TimeSpan t = TimeSpan.FromSeconds(value);
			string text = "";
			if (t.Days != 0)
				text += t.Days + "d";
			if (t.Hours != 0)
			{
				if (text.Length != 0) text += " ";
				text += t.Hours + "h";
			}
			if (t.Minutes != 0)
			{
				if (text.Length != 0) text += " ";
				text += t.Minutes + "m";
			}
			// Seconds are shown only for spans under a day, so 90061 seconds gives "1d 1h 1m".
			if (t.Days == 0)
			{
				if (text.Length != 0) text += " ";
				text += t.Seconds + "s";
			}

			Value.Text = text;
		}

		public void SetValueNone(double value)
		{
			// Worked cases: 12345 gives pow 4.09, which is scaled to 12.345 with "k" and formatted
			// F2 as "12.35k". 0.0042 gives pow -2.38, which is scaled to 4.2 with "m" and
			// formatted F3 as "4.200m". Zero gives negative infinity and ends in the last branch.
			double pow = Math.Log10(value);
			string prefix = "";
			if (pow > 9)
			{
				//Giga
				value = value / Math.Pow(10, 9);
				pow -= 9;
				prefix = "G";
			}
			else if (pow > 6)
			{
				//Mega
				value = value / Math.Pow(10, 6);
				pow -= 6;
				prefix = "M";
			}
			else if (pow > 3)
			{
				//Kilo
				value = value / Math.Pow(10, 3);
				pow -= 3;
				prefix = "k";
			}
			else if (!(pow > 0)) //Can display zero, prefix is "" in that case
			{
				if (pow > -3)
				{
					//milli
					value = value / Math.Pow(10, -3);
					pow -= -3;
					prefix = "m";
				}
				else if (pow > -6)
				{
					//micro
					value = value / Math.Pow(10, -6);
					pow -= -6;
					prefix = "µ";
				}
				else if (pow > -9)
				{
					//Nano
					value = value / Math.Pow(10, -9);
					pow -= -9;
					prefix = "n";
				}
				else if (pow > -12)
				{
					//Pico
					value = value / Math.Pow(10, -12);
					pow -= -12;
					prefix = "p";
				}
				else
				{
					//Zero - already less than 10^-12
					value = 0;
					// Leaving pow at 0 formats the result as "0.000" plus the unit.
					pow = 0;
				}
			}
			//Always 3 digits for all units
			Value.Text = value.ToString("F" + (3 - (int)pow)) + prefix + _unit;
		}
	}
}
