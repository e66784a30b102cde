/*
 * Drives two vertical cursors on the scope's X axis. For each it reports the X position and the Y
 * value of its assigned channel, and it also reports their differences and the frequency 1/ΔX.
 * InitializeCursorControl hands over the chart cursors, two sets of horizontal constant lines and
 * the plots' data series; it has to run before the control loads, because the Loaded handler
 * already reads them. Each cursor's source index picks one series, and one line from a set of at
 * least four. Moving a cursor, changing a source or calling DataChanged recomputes the values, and
 * a source change also recolours the cursor and its labels.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DataVisualizerLib.Views.Graph.Plots;
using Color=System.Windows.Media.Color;

namespace DataVisualizerLib.Views.Graph.UI
{
	/// <summary>
	/// Interaction logic for CursorControl.xaml
	/// </summary>
	public partial class CursorControl
	{
        /// <summary>
        /// A source index selects both the series a cursor reads and the constant line shown for
        /// it. These properties have no change callback of their own, so the Loaded handler
        /// subscribes to their changes.
        /// </summary>
        public static DependencyProperty C1SourceIndexProperty = DependencyProperty.Register("C1SourceIndex", typeof(int), typeof(CursorControl));
        public static DependencyProperty C2SourceIndexProperty = DependencyProperty.Register("C2SourceIndex", typeof(int), typeof(CursorControl));
        public static DependencyProperty X1Property = DependencyProperty.Register("X1", typeof(double), typeof(CursorControl));
        public static DependencyProperty X2Property = DependencyProperty.Register("X2", typeof(double), typeof(CursorControl));
        public static DependencyProperty Y1Property = DependencyProperty.Register("Y1", typeof(double), typeof(CursorControl));
        public static DependencyProperty Y2Property = DependencyProperty.Register("Y2", typeof(double), typeof(CursorControl));
        public static DependencyProperty DeltaXProperty = DependencyProperty.Register("DeltaX", typeof(double), typeof(CursorControl));
        public static DependencyProperty DeltaYProperty = DependencyProperty.Register("DeltaY", typeof(double), typeof(CursorControl));
        /// <summary>
        /// Holds 1 / DeltaX; when both cursors sit at the same X, DeltaX is 0 and this becomes
        /// positive infinity.
        /// </summary>
        public static DependencyProperty FProperty = DependencyProperty.Register("F", typeof(double), typeof(CursorControl));
        /// <summary>
        /// One horizontal line per channel for each cursor. Only the line at the cursor's source
        /// index is shown, placed at that cursor's Y value.
        /// </summary>
        public Arction.Wpf.Charting.SeriesXY.ConstantLine[] CY1;
        public Arction.Wpf.Charting.SeriesXY.ConstantLine[] CY2;
        public Arction.Wpf.Charting.Views.ViewXY.LineSeriesCursor Cursor1;
        public Arction.Wpf.Charting.Views.ViewXY.LineSeriesCursor Cursor2;
        public Arction.Wpf.Charting.SeriesXY.SampleDataSeries[] Series;
        private Arction.Wpf.Charting.Axes.AxisX XAxis;

		public CursorControl()
		{
			InitializeComponent();
		}

		public int C1SourceIndex
		{
			get { return (int)GetValue(C1SourceIndexProperty); }
			set { SetValue(C1SourceIndexProperty, value); }
		}

		public int C2SourceIndex
		{
			get { return (int)GetValue(C2SourceIndexProperty); }
			set { SetValue(C2SourceIndexProperty, value); }
		}

		public double X1
		{
			get { return (double)GetValue(X1Property); }
			set { SetValue(X1Property, value); }
		}

		public double X2
		{
			get { return (double)GetValue(X2Property); }
			set { SetValue(X2Property, value); }
		}

		public double Y1
		{
			get { return (double)GetValue(Y1Property); }
			set { SetValue(Y1Property, value); }
		}

		public double Y2
		{
			get { return (double)GetValue(Y2Property); }
			set { SetValue(Y2Property, value); }
		}

		public double DeltaX
		{
			get { return (double)GetValue(DeltaXProperty); }
			set { SetValue(DeltaXProperty, value); }
		}

		public double DeltaY
		{
			get { return (double)GetValue(DeltaYProperty); }
			set { SetValue(DeltaYProperty, value); }
		}

		public double F
		{
			get { return (double)GetValue(FProperty); }
			set { SetValue(FProperty, value); }
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			var dpd1 = DependencyPropertyDescriptor.FromProperty(C1SourceIndexProperty, typeof(CursorControl));
			if (dpd1 != null)
			{
				dpd1.AddValueChanged(this, CursorSourceChanged);
			}

			var dpd2 = DependencyPropertyDescriptor.FromProperty(C2SourceIndexProperty, typeof(CursorControl));
			if (dpd2 != null)
			{
				dpd2.AddValueChanged(this, CursorSourceChanged);
			}

			// The direct call applies the initial sources once; later changes arrive through the
			// descriptors above.
			CursorSourceChanged(null, null);
		}

		/// <summary>
		/// Hides all four lines in each set before showing the selected ones, so the line of a
		/// previously chosen channel does not stay visible. Values are recomputed before
		/// recolouring, so the constant lines move to the new series' Y at once.
		/// </summary>
		private void CursorSourceChanged(object sender, EventArgs e)
		{
			for (int i = 0; i < 4; i++)
			{
				CY1[i].Visible = false;
				CY2[i].Visible = false;
			}

			CY1[C1SourceIndex].Visible = true;
			CY2[C2SourceIndex].Visible = true;

			UpdateCursor1Values();
			UpdateCursor2Values();

			Color colorOfNewCursor1 = GetCursorColorFromIndex(C1SourceIndex);
			Color colorOfNewCursor2 = GetCursorColorFromIndex(C2SourceIndex);

			Cursor1.LineStyle.Color = GetCursorColorFromIndex(C1SourceIndex);
			Cursor2.LineStyle.Color = GetCursorColorFromIndex(C2SourceIndex);

			X1Label.Foreground = FromFormsColorToWpfBrush(colorOfNewCursor1);
			Y1Label.Foreground = FromFormsColorToWpfBrush(colorOfNewCursor1);
			X2Label.Foreground = FromFormsColorToWpfBrush(colorOfNewCursor2);
			Y2Label.Foreground = FromFormsColorToWpfBrush(colorOfNewCursor2);
		}

		private static SolidColorBrush FromFormsColorToWpfBrush(Color formsColor)
		{
			return new SolidColorBrush(Color.FromArgb(formsColor.A, formsColor.R, formsColor.G, formsColor.B));
		}

		/// <summary>
		/// Indices 0 to 2 each get a fixed colour, and any other index, including 3, gets the
		/// default one. The cursor line and its X and Y labels share this colour.
		/// </summary>
		private Color GetCursorColorFromIndex(int i)
		{
			switch (i)
			{
			case 0: return Color.FromRgb(0xFF, 0xFF, 0x00);
			case 1: return Color.FromRgb(0x00, 0xFF, 0x00);
			case 2: return Color.FromRgb(0x15, 0x89, 0xFF);
			default: return Color.FromRgb(0xFF, 0x63, 0x47);
			}
		}

        /// <summary>
        /// Series is filled from the plots in order, so plot i supplies the data for source index
        /// i. Each call adds the mouse-move handlers again.
        /// </summary>
        public void InitializeCursorControl(Arction.Wpf.Charting.Views.ViewXY.LineSeriesCursor c1, Arction.Wpf.Charting.Views.ViewXY.LineSeriesCursor c2,
                                            Arction.Wpf.Charting.SeriesXY.ConstantLine[] cy1, Arction.Wpf.Charting.SeriesXY.ConstantLine[] cy2,
											TriggeredScopePlot[] plots, Arction.Wpf.Charting.Axes.AxisX xaxis)
		{
			Cursor1 = c1;
			Cursor2 = c2;
			CY1 = cy1;
			CY2 = cy2;
			Cursor1.MovedByMouse += Cursor1OnMovedByMouse;
			Cursor2.MovedByMouse += Cursor2OnMovedByMouse;
			Series = new Arction.Wpf.Charting.SeriesXY.SampleDataSeries[plots.Length];
            for (int i = 0; i < plots.Length; i++)
            {
                Series[i] = plots[i].GetDataSeries();
            }

			XAxis = xaxis;
		}

		/// <summary>
		/// Skipped while the control is hidden. The values are refreshed again only by a later call
		/// while visible, a cursor drag or a source change, not by showing the control.
		/// </summary>
		public void DataChanged()
		{
			if (Visibility == Visibility.Visible)
			{
				UpdateCursor1Values();
				UpdateCursor2Values();
			}
		}

		private void Cursor1OnMovedByMouse(object sender, MouseEventArgs mouseEventArgs)
		{
			UpdateCursor1Values();
		}

		private void Cursor2OnMovedByMouse(object sender, MouseEventArgs mouseEventArgs)
		{
			UpdateCursor2Values();
		}

		private void UpdateCursor1Values()
		{
			X1 = Cursor1.ValueAtXAxis;
			Y1 = GetYValue(Cursor1, C1SourceIndex);
			CY1[C1SourceIndex].Value = Y1;
			UpdateDeltas();
		}

		private void UpdateCursor2Values()
		{
			X2 = Cursor2.ValueAtXAxis;
			Y2 = GetYValue(Cursor2, C2SourceIndex);
			CY2[C2SourceIndex].Value = Y2;
			UpdateDeltas();
		}

		/// <summary>
		/// The solver gives a Y span at the cursor's X, and its midpoint is used: YMin 1.0 and YMax
		/// 1.4 give 1.2. Any status other than OK returns NaN, which then also flows into DeltaY
		/// and the constant line.
		/// </summary>
		private double GetYValue(Arction.Wpf.Charting.Views.ViewXY.LineSeriesCursor cursor, int cursorSourceIndex)
		{
			var res = Series[cursorSourceIndex].SolveYValueAtXValue(cursor.ValueAtXAxis);
			if (res.SolveStatus != Arction.Wpf.Charting.LineSeriesSolveStatus.OK)
			{
				return double.NaN;
			}

			return (res.YMax + res.YMin) / 2.0;
		}

		private void UpdateDeltas()
		{
			// Absolute values, so swapping the two cursors does not change the signs.
			DeltaX = Math.Abs(X2 - X1);
			DeltaY = Math.Abs(Y2 - Y1);
			F = 1 / DeltaX;
		}

		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Uses the Visibility property rather than the event's value. Only the selected line
			// of each set is shown, so hiding the control leaves no cursor lines on the chart.
			bool visible = Visibility == Visibility.Visible;
			Cursor1.Visible = visible;
			Cursor2.Visible = visible;
			for (int i = 0; i < 4; i++)
			{
				CY1[i].Visible = visible && C1SourceIndex == i;
				CY2[i].Visible = visible && C2SourceIndex == i;
			}
		}

		private void BringIntoView1MenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			MoveCursorIntoView(Cursor1);
		}

		private void BringIntoView2MenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			MoveCursorIntoView(Cursor2);
		}

		/// <summary>
		/// Only a cursor at or past an axis edge is moved. On an axis from 0 to 10, a cursor at -3
		/// goes to 2 and one at 12 goes to 8, while one at 5 stays put.
		/// </summary>
		private void MoveCursorIntoView(Arction.Wpf.Charting.Views.ViewXY.LineSeriesCursor cursor)
		{
			var x = cursor.ValueAtXAxis;
			var min = XAxis.Minimum;
			var max = XAxis.Maximum;
			if (x <= min)
			{
				cursor.ValueAtXAxis = ((max - min) * 0.2) + min;
			}
			else if (x >= XAxis.Maximum)
			{
				cursor.ValueAtXAxis = ((max - min) * 0.8) + min;
			}
		}
	}
}
