/*
 * Fills a list with one InterfaceControl per Interface passed to Add and exposes an Active bool
 * dependency property. CleanUp forwards to every item, while Clear only removes items without
 * calling their CleanUp, so cleanup must run before clearing.
 */
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Devices;

namespace DataVisualizerLib.UI
{
    /// <summary>
    /// Interaction logic for InterfaceListControl.xaml
    /// </summary>
    public partial class InterfaceListControl : UserControl
    {
        public InterfaceListControl()
        {
            this.InitializeComponent();
         
        }

        public void CleanUp()
        {
            // Each item is cast to InterfaceControl; an item of any other type would throw
            // InvalidCastException.
            foreach (var item in list.Items)
            {
                ((InterfaceControl)item).CleanUp();
            }
        }


        public bool Active
        {
            get { return (bool)GetValue(ActiveProperty); }
            set { SetValue(ActiveProperty, value); }
        }

        /// <summary>
        /// Null metadata leaves the default at false, the bool default.
        /// </summary>
        public static DependencyProperty ActiveProperty =
            DependencyProperty.Register("Active", typeof(bool), typeof(InterfaceListControl), null);

        public void Add(Interface i)
        {
            list.Items.Add(new InterfaceControl(i));
        }
        public void Clear()
        {
            list.Items.Clear();
        }
    }
}
