/*
 * Holds one sample value tagged with a time offset and renders it as text. Numeric types are
 * formatted with the invariant culture, so decimal separators do not vary by locale; other values
 * fall back to their own ToString.
 */
using System;
using System.Globalization;

namespace DataVisualizerLib
{
    public class Packet
    {
        public object Data;
        public TimeSpan TimeStamp;

        public Packet(TimeSpan timeStamp, object data)
        {
            TimeStamp = timeStamp;
            Data = data;
        }

        //NOTE! using culture info invariant or DataToString() will not work in some cultures
        public string DataToString()
        {
            // Each value is unboxed to its exact type before formatting, so a double 1.5 yields
            // "1.5" and not "1,5" under a comma-decimal culture.
            if (Data is byte)
                return ((byte)Data).ToString(CultureInfo.InvariantCulture);
            else if (Data is sbyte)
                return ((sbyte)Data).ToString(CultureInfo.InvariantCulture);
            else if (Data is ushort)
                return ((ushort)Data).ToString(CultureInfo.InvariantCulture);
            else if (Data is short)
                return ((short)Data).ToString(CultureInfo.InvariantCulture);
            else if (Data is uint)
                return ((uint)Data).ToString(CultureInfo.InvariantCulture);
            else if (Data is int)
                return ((int)Data).ToString(CultureInfo.InvariantCulture);
            else if (Data is double)
                return ((double)Data).ToString(CultureInfo.InvariantCulture);
            else if (Data is bool)
                return ((bool)Data).ToString();
            else if (Data is string)
                return (string)Data;
            // Any other type lands here, so Data must be non-null at this point.
            return Data.ToString();
        }
    }
}
