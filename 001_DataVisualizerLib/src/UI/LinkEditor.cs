/*
 * Builds a fixed chart with two linked annotation boxes and shows it in a modal window. All the
 * work happens in the constructor. It configures the chart between BeginUpdate and EndUpdate,
 * places two annotations in axis coordinates, and hosts the chart in a grid inside a new Window.
 * Because ShowDialog blocks, creating a LinkEditor does not return until the user closes that
 * window.
 */
#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;

using DataVisualizerLib.Devices;

#endregion

namespace DataVisualizerLib.UI
{
    /// <summary>
    /// Has no members besides the chart field and the constructor, which does all the work.
    /// </summary>
    internal class LinkEditor
    {
        private readonly LightningChartUltimate _linkChart;

        public LinkEditor()
        {
            // Create a LightningChart...
            _linkChart = new LightningChartUltimate();
            // BeginUpdate defers redrawing until EndUpdate, so all the property changes below are
            // applied as one update.
            _linkChart.BeginUpdate();

            // Change chart width and height
            _linkChart.Width = 640;
            _linkChart.Height = 480;

            // Remove margins so that chart fits better to the window
            _linkChart.ViewXY.Margins = new Thickness(0);

            // Disable legend
            _linkChart.ViewXY.LegendBoxes[0].Visible = false;

            // Set chart border color
            _linkChart.ViewXY.GraphBorderColor = Color.FromRgb(0, 0, 0);

            // Simpler chart
            _linkChart.ViewXY.XAxes[0].MinorGrid.Visible = false;
            _linkChart.ViewXY.XAxes[0].MajorGrid.Visible = false;
            _linkChart.ViewXY.YAxes[0].MinorGrid.Visible = false;
            _linkChart.ViewXY.YAxes[0].MajorGrid.Visible = false;

            _linkChart.Title.Visible = false;

            // Create a XY annotation...
            var annotation1 = new AnnotationXY(_linkChart.ViewXY, _linkChart.ViewXY.XAxes[0], _linkChart.ViewXY.YAxes[0])
            {
                Style = AnnotationStyle.RoundCorner,
                Text = "Xplained Pro SAM4S USART Output",
                LocationCoordinateSystem = CoordinateSystem.AxisValues,
                LocationAxisValues = { X=0, Y=0 },
                RotateAngle = 0,
                TargetAxisValues = { X=100, Y=100 },
                TextStyle = { HorizAlign = AlignmentHorizontal.Center, VerticalAlign = AlignmentVertical.Center },
                Fill = { Color = Color.FromRgb(0, 128, 128) },
            };
            // The first box sits at axis point (0,0) and aims its arrow at (100,100), which is
            // where the second box is placed, so the arrow links the two boxes. The arrow uses the
            // same teal as the fill. Every mouse option below is turned off, so the box stays
            // where the code puts it.
            annotation1.ArrowLineStyle.Color = Color.FromRgb(0, 128, 128);
            annotation1.Fill.GradientFill = GradientFill.Solid;
            annotation1.MoveByMouse = false;
            annotation1.ResizeByMouse = false;
            annotation1.RotateByMouse = false;
            annotation1.AnchorAdjustByMouse = false;
            annotation1.TargetMoveByMouse = false;
            // Add annotation
            _linkChart.ViewXY.Annotations.Add(annotation1);
            
            // Create a XY annotation...
            var annotation2 = new AnnotationXY(_linkChart.ViewXY, _linkChart.ViewXY.XAxes[0], _linkChart.ViewXY.YAxes[0])
            {
                Style = AnnotationStyle.VoltmeterPlain,
                Text = "Char to Point",
                LocationCoordinateSystem = CoordinateSystem.AxisValues,
                LocationAxisValues = { X=100, Y=100 },
                RotateAngle = 0,
                TargetAxisValues = { X=100, Y=100 },
                TextStyle = { HorizAlign = AlignmentHorizontal.Center, VerticalAlign = AlignmentVertical.Center },
                Fill = { Color = Color.FromRgb(0, 128, 128) },
            };
            // The second box's location and target both lie at (100,100), the point the first
            // box's arrow ends at. Its mouse options are disabled in the same way.
            annotation2.ArrowLineStyle.Color = Color.FromRgb(0, 128, 128);
            annotation2.Fill.GradientFill = GradientFill.Solid;
            annotation2.MoveByMouse = false;
            annotation2.ResizeByMouse = false;
            annotation2.RotateByMouse = false;
            annotation2.AnchorAdjustByMouse = false;
            annotation2.TargetMoveByMouse = false;
            // Add annotation
            _linkChart.ViewXY.Annotations.Add(annotation2);

            // Setup chart limits
            _linkChart.ViewXY.XAxes[0].Minimum = -200;
            // Both axes use a fixed range of -200 to 200, so both boxes, at 0 and 100, stay inside
            // the plot with room around them.
            _linkChart.ViewXY.XAxes[0].Maximum = 200;
            _linkChart.ViewXY.YAxes[0].Minimum = -200;
            _linkChart.ViewXY.YAxes[0].Maximum = 200;
            _linkChart.ViewXY.XAxes[0].MouseInteraction = false;

            // Applies everything set since BeginUpdate in one redraw.
            _linkChart.EndUpdate();

            Window w = new Window
                {
                    SizeToContent = SizeToContent.WidthAndHeight,
                    MinHeight = 50,
                    MinWidth = 50
                };
            // BrushConverter.ConvertFrom returns object, so the cast is needed before the result
            // can be assigned to Background.
            w.Background = (Brush) new BrushConverter().ConvertFrom("#222222");
            w.Title = "Link Editor";
            // Setting SizeToContent to Manual after the initializer lets the explicit 640 by 480
            // size below take effect. The 50-pixel minimums still apply.
            w.SizeToContent = SizeToContent.Manual;
            w.Width = 640;
            w.Height = 480;

            // The grid holds a single auto-sized cell containing _linkChart.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
            grid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
            grid.Children.Add(_linkChart);

            w.Content = grid;
            w.ShowDialog();

        }
    }
}
