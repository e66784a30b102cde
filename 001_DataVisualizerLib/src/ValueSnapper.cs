using System;

namespace DataVisualizerLib
{
	public class ValueSnapper
	{
		public static double SnapDownToNearestLogaritmicStep(double d)
		{
		  // l is the power of ten at or below d. For example, d = 300 gives l = 100 and returns
		  // 200. The input must be positive, because Log10 of zero or a negative number gives a
		  // non-finite l.
		  double l = Math.Pow(10, Math.Floor(Math.Log10(d)));
		  // An exact power of ten steps down to half of itself, so 100 gives 50. This keeps the
		  // 1-2-5 sequence strictly decreasing.
		  if (d == l)
			  return l * 0.5;
		  else if (d <= 2 * l)
			  return l;
		  else if (d <= 5 * l)
				return 2 * l;
			else
				return 5 * l;
		}
		public static double SnapUpToNearestLogaritmicStep(double d)
		{
		  double l = Math.Pow(10, Math.Floor(Math.Log10(d)));
		  // For example, 300 gives 500 and 600 gives 1000. An exact 200 steps up to 500, because
		  // the comparison is strict.
		  if (d < 2 * l)
			  return 2 * l;
		  else if (d < 5 * l)
				return 5 * l;
			else
				return 10 * l;
		}
		/// <summary>
		/// Get the nearest equal devision point that is larger than value
		/// </summary>
		/// <param name="value"> value to decide</param>
		/// <param name="range"> range of all axle</param>
		/// <param name="divider"> devision in range</param>
		/// <returns></returns>
		public static double SnapUpToNearestStep(double value, double range, int divider)
		{
			// The step is the power of ten at or below range, divided by divider. For example,
			// range 350 with divider 5 gives a step of 20, and a value of 47 snaps up to 60.
			double l = Math.Pow(10, Math.Floor(Math.Log10(range)))/divider;
			return (((int)(value / l) +1) * l);
		}
		/// <summary>
		/// Get the nearest equal devision point that is samller than value
		/// </summary>
		/// <param name="value"> value to decide</param>
		/// <param name="range"> range of all axle</param>
		/// <param name="divider"> devision in range</param>
		/// <returns></returns>
		public static double SnapDownToNearestStep(double value, double range, int divider)
		{
			double l = Math.Pow(10, Math.Floor(Math.Log10(range)))/divider;
			// The int cast truncates toward zero, so a value on a step still moves down one whole
			// step. For example, 40 with a step of 20 gives 20.
			return (((int)(value / l) - 1) * l);
		}
	}
}
