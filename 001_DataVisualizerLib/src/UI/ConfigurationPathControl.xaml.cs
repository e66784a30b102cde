/*
 * Code-behind for a user control whose only behavior is showing or hiding the
 * ConfigurationPathStackPanel element declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Devices;
namespace DataVisualizerLib.UI
{
    /// <summary>
    /// Interaction logic for ConfigurationPathControl.xaml
    /// </summary>
    public partial class ConfigurationPathControl : UserControl
    {
        public ConfigurationPathControl()
        {
            this.InitializeComponent();
         
        }
        public void Show()
        {
            this.ConfigurationPathStackPanel.Visibility = System.Windows.Visibility.Visible;
        }
        public void Hide()
        {
            // Collapsed, unlike Hidden, also frees the panel's layout space, so surrounding
            // elements close the gap.
            this.ConfigurationPathStackPanel.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
