/*
 * Defines the endpoint value types and the sink contract: a sink links to one source, receives
 * packet lists, and notifies registered callbacks.
 */
using System.Collections.Generic;

namespace DataVisualizerLib.Endpoints
{
    /// <summary>
    /// Tells listeners which sink changed and whether it is now connected.
    /// </summary>
    public delegate void ConnectionStateChangedHandler(DataVisualizerLib.UI.SinkUI sender, bool connected);
    /// <summary>
    /// Signature for consumers of packet lists arriving at a sink; DataWatchInstance.AddData and
    /// IParser.AddData both match it.
    /// </summary>
    public delegate void ReaderDelegate(DataVisualizerLib.UI.SinkUI sender, List<Packet> packet);

    /// <summary>
    /// Groups scalar, XY pair, grid, string, boolean and power kinds, with catch-all entries such
    /// as Integer, Numeric and All.
    /// </summary>
    public enum EndpointType
    {
        Int8 = 0x0,
        UInt8,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Integer,

        Float,
        Double,
        Numeric,

        XY8,
        XYu8,
        XY16,
        XYu16,
        XY32,
        XYu32,
        XYInteger,
        XYFloat,
        XYDouble,
        XYNumeric,

        Grid,
        Grid8,
        Gridu8,
        Grid16,
        Gridu16,
        Grid32,
        Gridu32,
        GridFloat,
        GridDouble,

        String,
        StringNumeric,

        Boolean,

        Power,

        All
    }

    public interface ISink
    {
        string SinkName { get; set; }
        string SinkTag { get; set; }
        EndpointType Type { get; set; }
        bool IsConnected { get; }

        void Connect(ISource source);
        ISource GetSource();
        void RegisterConnectionStateChanged(ConnectionStateChangedHandler func);

        void RegisterReader(ReaderDelegate reader);
        /// <summary>
        /// Passes the packets together with the endpoint type they are encoded as.
        /// </summary>
        void SinkData(List<Packet> packet, EndpointType type);
    }
}
