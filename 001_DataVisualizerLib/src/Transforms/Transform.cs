/*
 * Abstract StackPanel base that declares only a private enum of four data kinds.
 */
using System.Windows.Controls;

namespace DataVisualizerLib.Transforms {
    abstract class Transform : StackPanel {
        
        private enum DataTypes {
            Integer,

            Character,

            Event,

            String
        }
    }
}
