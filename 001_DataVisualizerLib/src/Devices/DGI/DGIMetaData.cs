namespace DataVisualizerLib.Devices.DGI
{
    /// <summary>
    /// Configuration ids that the gateway reports for its interfaces.
    /// </summary>
    public static class DGIMetaData
    {
        /// <summary>
        /// The two configuration pairs of the timestamp interface (0x00), in the order they are
        /// listed; one tick lasts rate / scale seconds.
        /// </summary>
        public enum Config
        {
            TS_RATE = 0,
            TS_SCALE = 1
        }
    }
}
