namespace DataVisualizerLib.Views.Graph.Plots.Buffering.Storage
{
    using System;
    using System.Collections.Generic;

    public class RamBuffer : GraphBuffer, IDisposable
    {
        public override long GetCount()
        {
            return _doubleBuff.Count;
        }

        public override void Add(double data)
        {
            _doubleBuff.Add(data);
        }

        public override void Add(double[] data)
        {
            _doubleBuff.AddRange(data);
        }

        public override void Add(double[] data, int offset, int size)
        {
            for (int i = offset; i < size + offset; i++)
            {
                _doubleBuff.Add(data[i]);
            }
        }

        /// <summary>
        /// Indexes are cast to int since the list holds at most int.MaxValue items.
        /// </summary>
        public override double Get(long index)
        {
            // Ignoring casting error on 32-bit systems as buffer size should be reasonable size (size stored in int).
#pragma warning disable 612
            return _doubleBuff[(int)index];
#pragma warning restore 612
        }

        public override void GetRange(long index, long count, ref double[] data, int offset)
        {
            // Ignoring casting error on 32-bit systems as buffer size should be reasonable size (size stored in int).
#pragma warning disable 612
            if (data == null)
            {
                // A null target is allocated big enough for the offset plus count.
                data = new double[offset + (int)count];
            }
            _doubleBuff.CopyTo((int)index, data, offset, (int)count);
#pragma warning restore 612
        }

        /// <summary>
        /// Clears and drops the list; the buffer must not be used afterwards.
        /// </summary>
        public void Dispose()
        {
            _doubleBuff.Clear();
            _doubleBuff = null;
        }

        private List<double> _doubleBuff = new List<double>();
    }
}
