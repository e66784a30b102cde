/*
 * Shows a group of named flags as check boxes, each tied to one bit position of a single stored
 * value, and keeps that value, the boxes and per-bit callbacks in step. The value can come from
 * the constructor, from one byte of a parameter list, from a saved text line or from single-bit
 * edits by name, while DoSet takes it from the boxes instead. When they read a value,
 * UpdateParams, Parsing and DoSet pass each bit's state to its delegate, where one is given.
 * UpdateParams, Parsing and SetBit then redraw the boxes from the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace DataVisualizerLib.Views.Dashboard.Config
{
    internal class ConfBits : IConfField
    {
        /// <summary>
        /// Each entry holds a bit position, a label text and an optional callback that receives
        /// whether that bit is set.
        /// </summary>
        private readonly List<Tuple<int, string, SetBitDelegate>> _bitList;
        /// <summary>
        /// Pairs each check box with the bit position it shows, in the same order as _bitList.
        /// </summary>
        private readonly List<Tuple<int, CheckBox>> _uiList;
        private readonly StackPanel _uiPanel;
        private uint _value;

        /// <summary>
        /// Builds one row per entry, label then check box, in list order, and sets each box from
        /// value without calling any delegate.
        /// </summary>
        public ConfBits(List<Tuple<int, string, SetBitDelegate>> bits, byte value)
        {
            // The value arrives as a byte, so only bits 0 to 7 can start set.
            _value = value;
            _bitList = bits;
            _uiPanel = new StackPanel {Orientation = Orientation.Vertical};
            _uiList = new List<Tuple<int, CheckBox>>();

            foreach (Tuple<int, string, SetBitDelegate> tuple in bits)
            {
                StackPanel panel = new StackPanel {Orientation = Orientation.Horizontal};
                Label lbl = new Label
                                {
                                    Content = tuple.Item2,
                                    Width = 150,
                                    Margin = new System.Windows.Thickness(3)
                                };
                panel.Children.Add(lbl);
                CheckBox box = new CheckBox
                    {
                        IsChecked = (_value & (1 << tuple.Item1)) != 0,
                        Margin = new System.Windows.Thickness(3),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                panel.Children.Add(box);
                _uiList.Add(new Tuple<int, CheckBox>(tuple.Item1, box));
                _uiPanel.Children.Add(panel);
            }
        }

        public StackPanel GetPanel()
        {
            return _uiPanel;
        }

        public void DoSet()
        {
            foreach (Tuple<int, CheckBox> item in _uiList)
            {
                // An indeterminate box (IsChecked null) counts as unchecked and clears its bit.
                if (item.Item2.IsChecked ?? false)
                {
                    _value |= (uint)(1 << item.Item1);
                }
                else
                {
                    _value &= ~(uint)(1 << item.Item1);
                }
            }
            // The delegates run only after every box has been folded into _value, so each one sees
            // the final state.
            foreach (var item in _bitList)
            {
                if (item.Item3 != null)
                {
                    item.Item3((_value & (1 << item.Item1)) != 0);
                }
            }
        }

        public string Save()
        {
            // Only the number is written, in decimal, with no name comment; Parsing reads it back
            // from the text before the first comma.
            return _value + ",\r\n";
        }

        /// <summary>
        /// Consumes the one byte at pointer as the whole value and returns the pointer past it, or
        /// 0 when no byte remains; e.g. with 3 bytes and pointer 2 it reads the last byte and
        /// returns 3.
        /// </summary>
        public int UpdateParams(List<byte> parameters, int pointer)
        {
            try
            {
                if (parameters.Count - pointer < 1)
                {
                    return 0;
                }

                _value = parameters[pointer++];

                foreach (Tuple<int, string, SetBitDelegate> item in _bitList)
                {
                    if (item.Item3 != null)
                    {
                        item.Item3((_value & (1 << item.Item1)) != 0);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Also reached after a delegate throws, because the empty catch swallows it; pointer
            // has then already been advanced.
            UpdateBoxes();
            return pointer;
        }

        public bool Parsing(string data)
        {
            try
            {
                // Text that is not a non-negative integer makes uint.Parse throw, so false is
                // returned and _value keeps its old content.
                _value = uint.Parse(data.Split(',')[0]);

                foreach (Tuple<int, string, SetBitDelegate> item in _bitList)
                {
                    if (item.Item3 != null)
                    {
                        item.Item3((_value & (1 << item.Item1)) != 0);
                    }
                }
                foreach (Tuple<int, CheckBox> item in _uiList)
                {
                    item.Item2.IsChecked = (_value & (1 << item.Item1)) != 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
            UpdateBoxes();
            return true;
        }

        /// <summary>
        /// Sets or clears the bit whose label equals name and redraws the boxes, without calling
        /// any delegate; First throws InvalidOperationException when no label matches.
        /// </summary>
        public void SetBit(string name, bool value)
        {
            if(value)
            {
                _value |= (uint)(1 << _bitList.First(bit => bit.Item2 == name).Item1);
            }
            else
            {
                _value &= ~(uint)(1 << _bitList.First(bit => bit.Item2 == name).Item1);
            }
            UpdateBoxes();
        }

        private void UpdateBoxes()
        {
            foreach (Tuple<int, CheckBox> item in _uiList)
            {
                if ((_value & (1 << item.Item1)) != 0)
                {
                    item.Item2.IsChecked = true;
                }
                else
                {
                    item.Item2.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Uses the same lookup by label as SetBit, so an unknown name throws here too.
        /// </summary>
        public bool IsBitSet(string name)
        {
            if ((_value & (1 << _bitList.First(bit => bit.Item2 == name).Item1)) != 0)
            {
                return true;
            }
            return false;
        }
    }
}
