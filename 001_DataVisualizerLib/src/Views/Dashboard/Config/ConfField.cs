/*
 * Contract for one dashboard configuration field, which supplies its panel, applies, saves and
 * parses its value, and reads parameters from a byte list. Setter delegates carry typed values
 * back to elements.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace DataVisualizerLib.Views.Dashboard.Config
{
    internal interface IConfField
    {
        StackPanel GetPanel();
        void DoSet();
        string Save();
        /// <summary>
        /// Takes the byte list and a starting index, and returns an int index.
        /// </summary>
        int UpdateParams(List<byte> parameters, int pointer);
        bool Parsing(string data);
    }

    public delegate void SetStringDelegate(String value);
    public delegate void SetIntDelegate(int value);
    public delegate void SetFloatDelegate(Single value);
    public delegate void SetBitDelegate(Boolean value);
    public delegate void SetObjectDelegate(object value);
    public delegate void SetColorDelegate(Color value);
    /// <summary>
    /// Sets the common layout values together: z-order, position and size.
    /// </summary>
    public delegate void SetStdDelegate(int zindex, uint left, uint top, uint width, uint height);
}
