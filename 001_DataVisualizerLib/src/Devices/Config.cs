/*
 * Declares the kinds of configuration value and two callback signatures used by device code.
 */
using System.Collections.Generic;

namespace DataVisualizerLib.Devices
{
    public enum ConfigType { Integer = 0x0, Boolean, List, Slider }
    public delegate void EndpointUpdateDelegate();
    public delegate void InfoDelegate(string info);
}
