/*
 * WPF list row for one sampled code location: function, file and line are set once in the
 * constructor, while the hit count and average current are refreshed through separate calls.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DataVisualizerLib.Views.Graph.UI
{
    /// <summary>
    /// Interaction logic for PCSampleListItem.xaml
    /// </summary>
    public partial class PCSampleListItem : UserControl
    {
        public PCSampleListItem(String FunctionName, String FileName, Int32 LineNumber)
        {

            // The labels are created by InitializeComponent, so it must run before they are
            // assigned.
            InitializeComponent();
            this.FunctionNameLabel.Content = FunctionName;
            this.FileNameLabel.Content = FileName;
            this.LineNumberLabel.Content = LineNumber;
        }
        public void UpdateHitCount(Int64 HitCount)
        {
            this.HitCountLabel.Content = HitCount;
        }

        /// <summary>
        /// The value is in amperes, and the unit is picked by size: 0.0025 shows as "2.50mA" and
        /// 0.0000025 as "2.50μA". Values of one microamp or less, including zero and negatives,
        /// show in nA.
        /// </summary>
        public void UpdateCurrent(Double current)
        {
            if (current > 0.001)
            {
                this.AverageCurrentLabel.Content = (current * 1000).ToString("N2") + "mA";
            }
            else if (current > 0.000001)
            {
                this.AverageCurrentLabel.Content = (current * 1000000).ToString("N2") + "μA";
            }
            else
            {
                this.AverageCurrentLabel.Content = (current * 1000000000).ToString("N2") + "nA";
            }
        }
    }
}
