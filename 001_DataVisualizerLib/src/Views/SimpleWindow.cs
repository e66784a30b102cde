/*
 * A WPF templated header-and-content panel whose look comes from a theme style keyed to its own
 * type. Once the template is applied, its close button raises the Close event and a double-click
 * on its header border flips the minimize toggle button. That toggle's checked state is the
 * expanded state that Minimize sets and that IsExpanded and IsMinimized read. It also registers a
 * bubbling routed event named Flash.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DataVisualizerLib.Views
{
    public class SimpleWindow : System.Windows.Controls.HeaderedContentControl
    {
        //Events
        public event EventHandler Close;
        public static readonly RoutedEvent FlashEvent = EventManager.RegisterRoutedEvent(
        "Flash", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SimpleWindow));

        static SimpleWindow()
        {
            // Without this the control would take the HeaderedContentControl default style instead
            // of the one defined for SimpleWindow.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SimpleWindow),
                new FrameworkPropertyMetadata(typeof(SimpleWindow)));
        }

        public override void OnApplyTemplate()
        {
            // Each template part is optional: a template that lacks it or supplies another type
            // just leaves that feature unwired.
            DependencyObject childControl = GetTemplateChild("PART_CloseButton");
            if (childControl is Button)
            {
                (childControl as Button).Click += new RoutedEventHandler(Close_Click);
            }

            childControl = GetTemplateChild("PART_HeaderBorder");
            if (childControl is Border)
            {
                (childControl as Border).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(
                    Button_MouseLeftButtonDown);
            }

            base.OnApplyTemplate();
        }
        #region EventCallbacks
        public void Close_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is raised when there are no subscribers, and the sender is this window, not
            // the button.
            if (Close != null)
            {
                Close(this, new EventArgs());
            }
        }
        #endregion

        public void Minimize()
        {
            // Unchecked means minimized; before the template is applied the part is null and the
            // call does nothing.
            DependencyObject childControl = GetTemplateChild("PART_MinimizeToggleButton");
            if (childControl is ToggleButton)
            {
                (childControl as ToggleButton).IsChecked = false;
            }
        }
        void Button_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a double-click acts, so single clicks on the header pass through unchanged.
            if (e.ClickCount == 2)
            {
                DependencyObject childControl = GetTemplateChild("PART_MinimizeToggleButton");
                if (childControl is ToggleButton)
                {
                    ToggleButton tb = (childControl as ToggleButton);
                    // A null (indeterminate) state counts as unchecked, so a double-click then
                    // sets it checked.
                    tb.IsChecked = (tb.IsChecked == true ? false : true);
                }
            }
        }

        /// <summary>
        /// IsExpanded and IsMinimized both return false when the toggle is missing or its state is
        /// null.
        /// </summary>
        public bool IsExpanded()
        {
            DependencyObject childControl = GetTemplateChild("PART_MinimizeToggleButton");
            if (childControl is ToggleButton)
            {
                return ((childControl as ToggleButton).IsChecked == true);
            }
            return false;
        }

        public bool IsMinimized()
        {
            DependencyObject childControl = GetTemplateChild("PART_MinimizeToggleButton");
            if (childControl is ToggleButton)
            {
                return ((childControl as ToggleButton).IsChecked == false);
            }
            return false;
        }
    }
}
