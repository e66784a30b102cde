/*
 * A drag handle placed over a dashboard element on a canvas resizes that element. Pressing the
 * left button captures the mouse and sets a resizing flag. Each move while the flag is set sizes
 * the element so its corner follows the pointer, then puts the handle back at that corner.
 * Releasing the button clears the flag and the capture.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    /// Interaction logic for ResizeControl.xaml
    /// </summary>
    public partial class ResizeControl : UserControl
    {
        private readonly Canvas _canvas;
        private readonly DashboardPanel _dashboard;
        private readonly FrameworkElement _element;
        /// <summary>
        /// True only between a left-button press and release on the handle; moves outside that span
        /// are ignored.
        /// </summary>
        private bool _resizing;

        public ResizeControl(DashboardPanel dashboard, Canvas canvas, FrameworkElement element)
        {
            InitializeComponent();

            _dashboard = dashboard;
            _element = element;
            _canvas = canvas;

            PreviewMouseLeftButtonDown += Resize_Down;
            PreviewMouseLeftButtonUp += Resize_Up;
            PreviewMouseMove += Resize_Move;
            MouseEnter += Resize_Enter;
            MouseLeave += Resize_Leave;
        }

        public FrameworkElement GetElement()
        {
            return _element;
        }

        private void Resize_Enter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.SizeNWSE;
        }

        private void Resize_Leave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }
		
        private void Resize_Move(object sender, MouseEventArgs e)
        {
            if (_resizing)
            {
                Point position = e.GetPosition(_canvas);

                // The width changes only while the pointer is within the canvas width. For
                // example, with the element's left at 100 and the pointer at X 250, the width
                // becomes 150.
                if (position.X <= _canvas.ActualWidth)
                {
                    ((IDashboardElement)_element).SetWidth(position.X - Canvas.GetLeft(_element));
                    // Keeps the handle 7 units in from the element's right edge.
                    Canvas.SetLeft(this, Canvas.GetLeft(_element) + _element.ActualWidth - 7);
                }

                if (position.Y <= _canvas.ActualHeight)
                {
                    ((IDashboardElement)_element).SetHeight(position.Y - Canvas.GetTop(_element));
                    Canvas.SetTop(this, Canvas.GetTop(_element) + _element.ActualHeight - 7);
                }

                ((IDashboardElement)_element).UpdateStdConfig();

                // The dashboard's configuration is refreshed only when this element is the
                // selected one.
                if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(_element))
                {
                    _dashboard.ConfigSelect(_element);
                }
                e.Handled = true;
            }
        }

        private void Resize_Down(object sender, MouseEventArgs e)
        {
            // Capturing the mouse keeps move and up events coming to the handle even if the
            // pointer slips off it during a fast drag.
            Mouse.Capture(this);
            _resizing = true;
            e.Handled = true;
        }

        private void Resize_Up(object sender, MouseEventArgs e)
        {
            Mouse.Capture(null);
            _resizing = false;
            e.Handled = true;
        }

    }
}
