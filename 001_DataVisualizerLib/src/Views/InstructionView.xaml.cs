/*
 * Code-behind whose constructor only loads the XAML layout of the instruction control.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataVisualizerLib.Views
{
    /// <summary>
    /// Interaction logic for InstructionView.xaml
    /// </summary>
    public partial class InstructionView : UserControl
    {
        public InstructionView()
        {
            InitializeComponent();
        }
    }
}
