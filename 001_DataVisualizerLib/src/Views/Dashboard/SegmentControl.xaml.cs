/*
 * Drives a segment-style display built from sixteen named Path shapes. A byte value picks one of
 * seventeen stored segment lists, and each segment in that list is painted with the "on" brush.
 * Values of 17 or more light a separate fixed set instead. The current number is stored, so
 * SetColor can repaint with new brushes. The drawing is scaled uniformly from a 137 by 259 design
 * size.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DataVisualizerLib.Views.Dashboard
{
	public partial class SegmentControl : UserControl
	{
		public SegmentControl()
		{
			InitializeComponent();
			// Field initializers have already set _off, so every segment starts dark even before
			// the lookup tables exist.
			Clear();
			_invalid = new List<Path>
			{
				SegK,
				SegN,
				SegT,
				SegR
			};
			// Entry i is the set of segments lit for value i, covering 0 through 16. Their order
			// inside a list does not matter.
			_numeric = new List<Path>[]
			{
				new List<Path>
				{
					SegA,
					SegB,
					SegC,
					SegD,
					SegE,
					SegF,
					SegG,
					SegH
				},
				new List<Path>
				{
					SegC,
					SegD
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegC,
					SegU,
					SegP,
					SegG,
					SegE,
					SegF
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegC,
					SegD,
					SegU,
					SegP,
					SegE,
					SegF
				},
				new List<Path>
				{
					SegC,
					SegD,
					SegU,
					SegP,
					SegH
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegH,
					SegU,
					SegP,
					SegD,
					SegE,
					SegF
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegH,
					SegG,
					SegE,
					SegF,
					SegU,
					SegP,
					SegD
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegC,
					SegD
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegC,
					SegD,
					SegE,
					SegF,
					SegG,
					SegH,
					SegU,
					SegP
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegC,
					SegD,
					SegE,
					SegF,
					SegH,
					SegU,
					SegP
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegC,
					SegD,
					SegG,
					SegH,
					SegU,
					SegP
				},
				new List<Path>
				{
					SegB,
					SegC,
					SegD,
					SegE,
					SegP,
					SegM,
					SegS
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegG,
					SegH,
					SegE,
					SegF
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegC,
					SegD,
					SegE,
					SegF,
					SegM,
					SegS
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegU,
					SegP,
					SegE,
					SegF,
					SegG,
					SegH
				},
				new List<Path>
				{
					SegA,
					SegB,
					SegG,
					SegH,
					SegU,
					SegP
				},
				new List<Path>
				{
					SegU,
					SegP
				}
			};
			// Shows the default value 0 using entry 0 and applies the default 0.2 scale.
			SetNumber(_number);
			canvas.LayoutTransform = new ScaleTransform(_scaleFactor, _scaleFactor);
		}

		public void SetColor(Color color)
		{
			// The outer colour is each channel times 0.6, truncated. For example, R=200 becomes
			// 120. It cannot exceed 255.
			_on = new RadialGradientBrush(color, Color.FromRgb((byte)(color.R * 0.6), (byte)(color.G * 0.6), (byte)(color.B * 0.6)));
			_off = new RadialGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(0, 10, 0, 0));
			// Segments keep references to the old brushes, so the current number is redrawn to
			// pick up the new ones.
			SetNumber(_number);
		}

		public double GetHeight()
		{
			// At the default scale of 0.2 this gives 51.8.
			return 259.0 * _scaleFactor;
		}

		public double GetWidth()
		{
			return 137.0 * _scaleFactor;
		}

		public void SetHeight(double height)
		{
			// Scaling is uniform, so height 518 gives a factor of 2.0 and a width of 274.
			_scaleFactor = height / 259.0;
			canvas.LayoutTransform = new ScaleTransform(_scaleFactor, _scaleFactor);
		}

		public void SetWidth(double width)
		{
		}

		public void Clear()
		{
			SegA.Fill = _off;
			SegB.Fill = _off;
			SegC.Fill = _off;
			SegD.Fill = _off;
			SegE.Fill = _off;
			SegF.Fill = _off;
			SegG.Fill = _off;
			SegH.Fill = _off;
			SegK.Fill = _off;
			SegM.Fill = _off;
			SegN.Fill = _off;
			SegU.Fill = _off;
			SegP.Fill = _off;
			SegT.Fill = _off;
			SegS.Fill = _off;
			SegR.Fill = _off;
		}

		public void SetNumber(byte value)
		{
			// Stored before the range check, so an out-of-range value is redrawn the same way
			// later.
			_number = value;
			Clear();
			// Valid indexes into _numeric are 0 through 16. A byte cannot be negative, so only the
			// upper bound needs checking.
			if (value >= 17)
			{
				foreach (Path path in _invalid)
				{
					path.Fill = _on;
				}
				return;
			}
			foreach (Path path2 in _numeric[(int)value])
			{
				path2.Fill = _on;
			}
		}

		private readonly List<Path> _invalid;

		private readonly List<Path>[] _numeric;

		private byte _number;

		private RadialGradientBrush _off = new RadialGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(0, 10, 0, 0));

		private RadialGradientBrush _on = new RadialGradientBrush(Color.FromRgb(253, 0, 0), Color.FromRgb(188, 0, 0));

		private double _scaleFactor = 0.2;
	}
}
