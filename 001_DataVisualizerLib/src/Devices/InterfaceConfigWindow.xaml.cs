/*
 * Builds an editor for an interface's configuration entries and writes the edited values back to
 * that interface. PopulateGrid reads the entries from GetConfigurations and adds one grid row per
 * entry, with the entry's label in column 0 and, in column 1, an editor chosen by its ConfigType.
 * For slider entries, the two value-changed handlers keep a slider and its textbox in step.
 * OkButton_Click reads the entries again and finds each editor by its row position, so both reads
 * must return the entries in the same order. It then calls SetConfiguration for each entry and
 * closes the window.
 */
using DataVisualizerLib.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DataVisualizerLib.Devices
{
    /// <summary>
    /// Interaction logic for InterfaceConfigWindow.xaml
    /// </summary>
    public partial class InterfaceConfigWindow : Window
    {
        /// <summary>
        /// The interface whose entries are shown; the constructor sets it and both the grid builder
        /// and the OK handler read from it.
        /// </summary>
        private readonly Interface _interface;
        public InterfaceConfigWindow(Interface i)
        {
            _interface = i;
            InitializeComponent();
            Title = _interface.Name + " Configuration";
            ResizeMode = ResizeMode.NoResize;
            // This must come after InitializeComponent, because ConfigGrid only exists once the
            // XAML has loaded.
            PopulateGrid();
        }

        private void PopulateGrid()
        {
            var configurations = _interface.GetConfigurations();
            // The row counter goes up for every entry, including types with no editor, so a row
            // index always equals the entry's position in the sequence, which OkButton_Click
            // relies on.
            int row = 0;
            foreach (var tple in configurations)
            {
                ConfigGrid.RowDefinitions.Add(new RowDefinition(){Height = GridLength.Auto});
                Label nameLabel = new Label() { Content = tple.Item2 };
                nameLabel.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(nameLabel, row);
                Grid.SetColumn(nameLabel, 0);
                ConfigGrid.Children.Add(nameLabel);
                var configType = tple.Item3;
                switch (configType)
                {
                    case ConfigType.Boolean:
                        // A Boolean entry takes its checked state from the flag on its first
                        // element.
                        var cb = new CheckBox() { IsChecked = tple.Item4[0].Item3 };
                        cb.Margin = new Thickness(3);
                        cb.VerticalAlignment = VerticalAlignment.Center;
                        Grid.SetRow(cb, row);
                        Grid.SetColumn(cb, 1);
                        ConfigGrid.Children.Add(cb);
                        break;
                    case ConfigType.Integer:
                        // An Integer entry shows the numeric part of its first element, formatted
                        // with the invariant culture.
                        var tb = new TextBox() { Text = tple.Item4[0].Item1.ToString(CultureInfo.InvariantCulture) };
                        tb.Margin = new Thickness(3);
                        tb.VerticalAlignment = VerticalAlignment.Center;
                        Grid.SetRow(tb, row);
                        Grid.SetColumn(tb, 1);
                        ConfigGrid.Children.Add(tb);
                        break;
                    case ConfigType.List:
                        var comboBox = new ComboBox();
                        comboBox.VerticalAlignment = VerticalAlignment.Center;
                        comboBox.Margin = new Thickness(3);
                        // A List entry adds each element with its text as the caption and its
                        // number as the value. The last element whose flag is set becomes the
                        // selection, and if no flag is set the first item is selected.
                        int selectedIndex = 0;
                        foreach (var el in tple.Item4)
                        {
                            comboBox.Items.Add(new ConfigListElement(el.Item2, el.Item1));
                            if (el.Item3)
                                selectedIndex = comboBox.Items.Count - 1;
                        }
                        comboBox.SelectedIndex = selectedIndex;
                        Grid.SetRow(comboBox, row);
                        Grid.SetColumn(comboBox, 1);
                        ConfigGrid.Children.Add(comboBox);
                        break;
                    case ConfigType.Slider:
                        var panel = new StackPanel() { Orientation = Orientation.Horizontal };
                        var slider = new Slider();
                        slider.Margin = new Thickness(3);
                        slider.Width = 100;
                        // A Slider entry's first element text holds "min;max;unit", so "0;100;ms"
                        // gives a range of 0 to 100 and a unit label of "ms". The text needs all
                        // three parts, and the first two must be integers.
                        slider.Minimum = Convert.ToInt32(tple.Item4[0].Item2.Split(';')[0]);
                        slider.Maximum = Convert.ToInt32(tple.Item4[0].Item2.Split(';')[1]);
                        slider.Value = tple.Item4[0].Item1;
                        // The handler is attached after the initial value is set. The slider is
                        // added first, so both handlers can find it at Children[0] and the textbox
                        // at Children[1].
                        slider.ValueChanged += slider_ValueChanged;
                        slider.VerticalAlignment = VerticalAlignment.Center;
                        panel.Children.Add(slider);
                        // The cast truncates, so a value of 42.7 is shown as "42".
                        TextBox _tb = new TextBox() {Width = 50, Text = ((int) slider.Value).ToString("D")};
                        _tb.TextChanged += sliderTextbox_TextChanged;
                        panel.Children.Add(_tb);
                        var unit = tple.Item4[0].Item2.Split(';')[2];
                        // The unit label is added only when it is non-empty, and it then sits at
                        // Children[2].
                        if (unit.Length > 0)
                        {
                            panel.Children.Add(new Label() {Content = unit});
                        }

                        Grid.SetRow(panel, row);
                        Grid.SetColumn(panel, 1);
                        ConfigGrid.Children.Add(panel);
                        break;
                    default:
                        break;
                }
                row++;
            }
        }

        /// <summary>
        /// Finds the panel in column 1 that holds this textbox and clamps the typed number to the
        /// slider's range. For example, with a range of 0 to 100, typing "150" moves the slider to
        /// 100 and rewrites the text as "100". If the text cannot be parsed, for example when it is
        /// empty or not a number, the exception is swallowed and the slider is left unchanged.
        /// </summary>
        private void sliderTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tbox = sender as TextBox;
            try
            {
                int val = Convert.ToInt32(tbox.Text);
                foreach (var el in ConfigGrid.Children)
                {
                    var el2 = el as UIElement;
                    if (el2 != null && Grid.GetColumn(el2) == 1)
                    {
                        var panel = el2 as StackPanel;
                        if (panel != null && panel.Children.Contains(tbox))
                        {
                            var slider = panel.Children[0] as Slider;
                            if (slider != null)
                            {
                                if (val > slider.Maximum)
                                {
                                    val = (int) slider.Maximum;
                                } else if (val < slider.Minimum)
                                {
                                    val = (int) slider.Minimum;
                                }

                                    slider.Value = val;
                                    tbox.Text = ((int) slider.Value).ToString("D");
                            }

                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                //lazy error handling
            }
        }

        /// <summary>
        /// Finds the panel that holds this slider and writes the slider's truncated value into its
        /// textbox. When the text changes, sliderTextbox_TextChanged runs and assigns that integer
        /// back to the slider.
        /// </summary>
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = sender as Slider;
            foreach (var el in ConfigGrid.Children)
            {
                var el2 = el as UIElement;
                if (el2 != null && Grid.GetColumn(el2) == 1)
                {
                    var panel = el2 as StackPanel;
                    if (panel != null && panel.Children.Contains(slider))
                    {
                        var textbox = panel.Children[1] as TextBox;
                        if (textbox != null)
                        {
                            textbox.Text = ((int) slider.Value).ToString("D");
                        }
                        
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the entries again and, for each one, takes the element in column 1 of the row that
        /// matches the entry's position. Labels are in column 0, so they never match.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var configurations = _interface.GetConfigurations();
            int count = 0;
            foreach (var tple in configurations)
            {
                var configType = tple.Item3;
                switch (configType)
                {
                    case ConfigType.Boolean:
                        var cb = ConfigGrid.Children.Cast<UIElement>().First(el => Grid.GetColumn(el) == 1 && Grid.GetRow(el) == count) as CheckBox;
                        // An indeterminate checkbox counts as unchecked, and the state is stored
                        // as 1 or 0.
                        bool val = cb.IsChecked.HasValue && cb.IsChecked.Value;
                        _interface.SetConfiguration(tple.Item1, (uint)(val ? 1 : 0));
                        break;
                    case ConfigType.Integer:
                        var tb = ConfigGrid.Children.Cast<UIElement>().First(el => Grid.GetColumn(el) == 1 && Grid.GetRow(el) == count) as TextBox;
                        try
                        {
                            // Text that is not a number, or that falls outside the uint range
                            // (such as "-5"), is skipped, and that entry is not set.
                            uint parsedVal = uint.Parse(tb.Text);
                            _interface.SetConfiguration(tple.Item1, parsedVal);
                        }
                        catch (FormatException)
                        {
                        }
                        catch (OverflowException)
                        {
                        }
                        break;
                    case ConfigType.List:
                        var comboBox = ConfigGrid.Children.Cast<UIElement>().First(el => Grid.GetColumn(el) == 1 && Grid.GetRow(el) == count) as ComboBox;
                        // SelectedItem is null when nothing is selected, and that entry is then
                        // not set.
                        var selectedElement = comboBox.SelectedItem as ConfigListElement;
                        if (selectedElement != null)
                        {
                            _interface.SetConfiguration(tple.Item1, selectedElement.GetValue());
                        }
                        break;
                    case ConfigType.Slider:
                        var panel = ConfigGrid.Children.Cast<UIElement>().First(el => Grid.GetColumn(el) == 1 && Grid.GetRow(el) == count) as StackPanel;
                        var slider = panel.Children[0] as Slider;
                        if (slider != null)
                        {
                            // The cast truncates toward zero, although the textbox handler
                            // normally keeps the value at a whole number.
                            _interface.SetConfiguration(tple.Item1, (uint) slider.Value);
                        }
                        break;
                    default:
                        break;
                }
                count++;
            }
            // The window closes only after every entry has been processed.
            Close();
        }
    }
}
