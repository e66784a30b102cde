/*
 * Shows an Interface's endpoint UI elements as rows inside UiPanel and keeps those rows current.
 * The constructor subscribes UpdateEndpoints to the interface's endpoint notifications, makes the
 * interface the DataContext, and builds the rows once. Each later notification clears the rows
 * with CleanUp and rebuilds them from the paired SourceUi and SinkUi lists. The two click handlers
 * pass user actions back to the interface: one opens configuration and the other switches the
 * active state.
 */
#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Devices;

#endregion

namespace DataVisualizerLib.UI
{
    /// <summary>
    /// Interaction logic for InterfaceControl.xaml
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantCast")]
    public partial class InterfaceControl : UserControl
    {
        /// <summary>
        /// The interface whose SourceUi and SinkUi lists are rendered; it is set once, in the
        /// constructor.
        /// </summary>
        private Interface _interface;
        
        #region Constructor

        public InterfaceControl(Interface i)
        {
            // Must run first, because it creates UiPanel, which UpdateEndpoints fills.
            InitializeComponent();
            
            _interface = i;
            
            // Registering before the first build means any later change to the endpoint lists
            // triggers a fresh rebuild of the rows.
            i.RegisterEndpointListener(UpdateEndpoints);

            // Set Active Button
            DataContext = i;

            UpdateEndpoints();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Emptying each row's StackPanel detaches the source and sink elements that the interface
        /// owns. A WPF element can have only one parent, so adding them to new rows would otherwise
        /// throw. Every child of UiPanel is expected to be a StackPanel, and UpdateEndpoints only
        /// adds StackPanels.
        /// </summary>
        public void CleanUp()
        {
            foreach (StackPanel s in UiPanel.Children)
            {
                s.Children.Clear();
            }
            
            UiPanel.Children.Clear();
        }

        public void UpdateEndpoints()
        {
            // Entry i of SourceUi pairs with entry i of SinkUi, and either entry may be null, so
            // the two lists must have the same length.
            if (_interface.SourceUi.Count != _interface.SinkUi.Count)
            {
                throw new Exception("Source and Sink not the same length.");
            }

            CleanUp();

            // Several pairs give one labelled row each. A single pair gives one row, labelled only
            // when ForceTag is set. An empty list leaves the panel empty.
            if (_interface.SourceUi.Count > 1)
            {
                for (int i = 0; i < _interface.SourceUi.Count; i++)
                {
                    StackPanel p = new StackPanel();
                    p.Margin = new Thickness(3);
                    p.Orientation = Orientation.Horizontal;
                    
                    Label label = new Label();
                    // A lone source shows its SourceTag and a lone sink shows its SinkTag. A full
                    // pair shows SinkTag only under ForceTag; otherwise the row shows its index.
                    // For example, pair 2 with both ends and ForceTag off reads "2".
                    if (_interface.SourceUi[i] != null && _interface.SinkUi[i] == null)
                    {
                        label.Content = _interface.SourceUi[i].SourceTag;
                    }
                    else if (_interface.SourceUi[i] == null && _interface.SinkUi[i] != null)
                    {
                        label.Content = _interface.SinkUi[i].SinkTag;
                    }
                    else if (_interface.ForceTag && _interface.SinkUi[i] != null)
                    {
                        label.Content = _interface.SinkUi[i].SinkTag;
                    }
                    else
                    {
                        label.Content = i.ToString();
                    }
                    
                    p.Children.Add(label);

                    if (_interface.SourceUi[i] != null)
                    {
                        p.Children.Add(_interface.SourceUi[i]);
                    }
                    if (_interface.SinkUi[i] != null)
                    {
                        p.Children.Add(_interface.SinkUi[i]);
                    }
                    UiPanel.Children.Add(p);
                }
            }
            else if (_interface.SourceUi.Count == 1)
            {
                StackPanel p = new StackPanel();
                p.Orientation = Orientation.Horizontal;
                
                // If both entries are null, the label is still added, but with no content.
                if (_interface.ForceTag)
                {
                    Label label = new Label();
                    if (_interface.SourceUi[0] != null && _interface.SinkUi[0] == null)
                    {
                        label.Content = _interface.SourceUi[0].SourceTag;
                    }
                    else if (_interface.SourceUi[0] == null && _interface.SinkUi[0] != null)
                    {
                        label.Content = _interface.SinkUi[0].SinkTag;
                    }
                    else if (_interface.SourceUi[0] != null && _interface.SinkUi[0] != null)
                    {
                        label.Content = _interface.SinkUi[0].SinkTag;
                    }
                    
                    p.Children.Add(label);
                }

                if (_interface.SourceUi[0] != null)
                {
                    p.Children.Add(_interface.SourceUi[0]);
                }
                if (_interface.SinkUi[0] != null)
                {
                    p.Children.Add(_interface.SinkUi[0]);
                }
                UiPanel.Children.Add(p);
            }
        }

        #endregion

        #region UI Events

        private void InterfaceConfig_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;

            if (b != null)
            {
                Interface i = b.Tag as Interface;
                // A CustomConfig delegate takes the place of the default modal
                // InterfaceConfigWindow.
                if (i.CustomConfig == null)
                {
                    InterfaceConfigWindow w = new InterfaceConfigWindow(i);
                    w.ShowDialog();
                }
                else
                {
                    i.CustomConfig();
                }
            }
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            var i = DataContext as Interface;
            
            // An indeterminate (null) IsChecked counts as inactive.
            if (cb != null) i.SetActive(cb.IsChecked == true);
        }

        #endregion
    }
}
