/*
 * A StackPanel list item that shows a text label and carries a uint value, which callers read back
 * through GetValue.
 */
using System.Windows.Controls;

namespace DataVisualizerLib.UI
{
    internal class ConfigListElement : StackPanel
    {
        private readonly uint _value;
        private string _text;

        public ConfigListElement(string text, uint value)
        {
            _value = value;
            _text = text;

            var lbl = new Label();
            lbl.Content = text;
            Children.Add(lbl);
        }

        public uint GetValue()
        {
            return _value;
        }
    }
}
