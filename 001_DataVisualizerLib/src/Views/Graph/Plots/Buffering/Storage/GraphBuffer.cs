namespace DataVisualizerLib.Views.Graph.Plots.Buffering.Storage
{
    /// <summary>
    /// Abstract class for storing framework for GraphBufferer.
    /// </summary>
    public abstract class GraphBuffer
    {
        /// <summary>
        /// Get buffer length.
        /// </summary>
        /// <returns>Length of buffer.</returns>
        public abstract long GetCount();

        /// <summary>
        /// Add double to buffer.
        /// </summary>
        /// <param name="data">Double to be added.</param>
        public abstract void Add(double data);

        /// <summary>
        /// Add sequence of doubles to buffer.
        /// </summary>
        /// <param name="data">Sequence of doubles to be added.</param>
        public abstract void Add(double[] data);

        /// <summary>
        /// Add sequence of doubles to buffer with offset.
        /// </summary>
        /// <param name="data">Sequence of doubles to be added.</param>
        /// <param name="offset">Offset in data.</param>
        /// <param name="size">Size of addition.</param>
        public abstract void Add(double[] data, int offset, int size);

        /// <summary>
        /// Get single double from buffer.
        /// </summary>
        /// <param name="index">Index in buffer.</param>
        /// <returns>A double value.</returns>
        public abstract double Get(long index);

        /// <summary>
        /// Get GraphBuffer subsection of range Index until Index+Count.
        /// </summary>
        /// <param name="index">Where to read buffer from.</param>
        /// <param name="count">How much to read from buffer.</param>
        /// <param name="data">Array where the results are filled to.</param>
        /// <param name="offset">Where to start putting the results.</param>
        public abstract void GetRange(long index, long count, ref double[] data, int offset);
    }
}
