/*
 * Hosts a sink endpoint. After the XAML parts exist, the constructor registers AddData as the
 * reader that receives each incoming list of packets.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;

namespace DataVisualizerLib.Views.Graph.UI
{
    /// <summary>
    /// Interaction logic for ExtTriggerControl.xaml
    /// </summary>
    public partial class ExtTriggerControl : UserControl
    {
        public ExtTriggerControl()
        {
            InitializeComponent();
            SinkUi.RegisterReader(AddData);
        }

        public void AddData(SinkUI sender, List<Packet> packet)
        {
        }
    }
}
