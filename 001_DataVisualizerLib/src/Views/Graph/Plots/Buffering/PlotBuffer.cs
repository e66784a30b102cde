/*
 * Stores a growing stream of x/y samples in fixed-size blocks and serves reads either by sample
 * offset or by x range. AddData fills the last pair of GraphBuffer blocks and opens a new pair
 * when one is full, while AddIndices records every _indexRate-th x value in _xIndex; DeleteBuffer
 * drops the oldest pair together with its index entries. FindIndexOfX turns an x value into a
 * sample offset in three steps: a binary search in _xIndex, a walk over windows of _indexRate
 * samples, and a binary search inside the matching window, so x is expected to increase. Both
 * block lists are guarded by locking _xBuffers. The invalidated GetData overload keeps a
 * continuation offset in _nextIndexToRead between calls.
 */
namespace DataVisualizerLib.Views.Graph.Plots.Buffering
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Storage;

    /// <summary>
    /// Bufferclass with extra methods for GraphPlot that does not fit into the Storage classes.
    /// </summary>
    public class PlotBuffer
    {
        /// <summary>
        /// Sparse x index with one entry per _indexRate samples in arrival order; entry k stands
        /// for about sample offset k * _indexRate, counted from the current first block.
        /// </summary>
        private readonly List<double> _xIndex = new List<double>();

        /// <summary>
        /// Parallel block lists: block i of each list holds the x and the y of the same samples.
        /// Every block but the last is full, so an offset maps to a block by plain division.
        /// </summary>
        private readonly List<GraphBuffer> _xBuffers = new List<GraphBuffer>();
        private readonly List<GraphBuffer> _yBuffers = new List<GraphBuffer>();

        /// <summary>
        /// How many samples to store in one buffer.
        /// With 1000000 we wil use about 16MB of ram / buffer.
        /// </summary>
        private readonly int _maxSamplesPerBuffer = 1000000;

        /// <summary>
        /// How many indices to store in one buffer.
        /// </summary>
        private readonly int _indicesPerBuffer = 100;

        /// <summary>
        /// Maximum samples to get for single range, typically 1M
        /// </summary>
        private readonly int _maxSamplesToGet = 1000000;

        /// <summary>
        /// Samples between two index entries; it is readonly but set in the constructors, e.g.
        /// 1000000 / 100 = 10000.
        /// </summary>
        private readonly float _indexRate = 0;

        /// <summary>
        /// How many indices. Ciruclates after _indicesPerBuffer.
        /// </summary>
        private int _indices = 0;

        /// <summary>
        /// How many samples need to be added before next index.  Ciruclates after _indicesPerBuffer.
        /// </summary>

        private int _samplesUntilNextIndex = 0;

        public PlotBuffer()
        {
            // At least one block must exist before any other call, because TotalSampleCount and
            // AddData read the last block without checking.
            CreateNewBuffer();
            _nextIndexToRead = 0;
            _indexRate = (float)_maxSamplesPerBuffer / (float)_indicesPerBuffer;
        }

        /// <summary>
        /// Sizes are taken as given; with 1000 samples and 100 indices per buffer the index rate is
        /// 10 samples per entry.
        /// </summary>
        public PlotBuffer(int maxSamplesPerBuffer, int indicesPerBuffer)
        {
            CreateNewBuffer();
            _nextIndexToRead = 0;
            _maxSamplesPerBuffer = maxSamplesPerBuffer;
            _indicesPerBuffer = indicesPerBuffer;
            _indexRate = (float)_maxSamplesPerBuffer / (float)_indicesPerBuffer;
        }

        public long TotalSampleCount()
        {
            long totalSampleCount;
            lock (_xBuffers)
            {
                var currentBuffer = _xBuffers.Count;
                // Full blocks times the capacity plus the fill of the last block: three blocks at
                // 1000000 with 250 in the last give 2000250.
                totalSampleCount = (currentBuffer - 1) * (_maxSamplesPerBuffer) + _xBuffers[currentBuffer - 1].GetCount();
            }

            return totalSampleCount;
        }

        private void CreateNewBuffer()
        {
            // x and y blocks are always added in pairs, so both lists keep the same count.
            _xBuffers.Add(new FileBuffer());
            _yBuffers.Add(new FileBuffer());
        }

        /// <summary>
        /// Delted Buffers.
        /// </summary>
        /// <returns>Deleted samples.</returns>
        public long DeleteBuffer()
        {
            long samples = 0;
            lock (_xBuffers)
            {
                // Realize bug earlier where this was set to 0.
                if (_xBuffers.Count > 1)
                {
                    // Removes a block only while another one remains, so the list is never left
                    // empty; the method returns 0 when nothing was removed.
                    samples = _xBuffers[0].GetCount();
                    if (samples > 0)
                    {
                        if (samples == _maxSamplesPerBuffer)
                        {
                            // A full block was covered by exactly _indicesPerBuffer entries, so
                            // dropping them keeps the remaining entries aligned with the new first
                            // block.
                            _xIndex.RemoveRange(0, _indicesPerBuffer);
                        }
                        else
                        {
                            // Partial buffers never occur if we always delete in proper multiples.
                            // We can still clear out index buffers though, since we lose 1/_indicesPerBuffer buffers.
                            _xIndex.Clear();
                        }
                        _xBuffers.RemoveAt(0);
                        _yBuffers.RemoveAt(0);
                        // Keeps the continuation offset relative to the new first block. If it
                        // turns negative, it no longer overrides the computed start in the
                        // invalidated GetData.
                        _nextIndexToRead -= _maxSamplesPerBuffer;
                    }
                }
            }

            return samples;
        }

        /// <summary>
        /// Deletes count buffers.
        /// </summary>
        /// <param name="count"></param>
        public void DeleteBuffers(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // A call can remove nothing, so fewer than count blocks may be deleted.
                DeleteBuffer();
            }
        }

        /// <summary>
        /// Add indices for data.
        /// </summary>
        /// <param name="x">X indices.</param>
        private void AddIndices(double[] x)
        {
            if (x == null)
            {
                throw new ArgumentNullException("x");
            }

            // _samplesUntilNextIndex carries the remaining gap across calls, so indexing continues
            // where the previous chunk stopped.
            int xread = 0;
            while (xread < x.Length)
            {
                int xplus = xread + _samplesUntilNextIndex;
                if (xplus < x.Length)
                {
                    _xIndex.Add(x[xplus]);
                    // The next gap is the difference of truncated multiples of _indexRate, which
                    // spreads a fractional rate evenly: with 2.5 the gaps run 2, 3, 2, 3.
                    _samplesUntilNextIndex = (int)(_indexRate * (_indices + 1)) - (int)(_indexRate * _indices);
                    _indices++;
                    xread = xplus;
                }
                else
                {
                    // The chunk ends before the next indexed sample, so the gap shrinks by what
                    // was read. With rate 2 and length 5, x[0], x[2] and x[4] are indexed and the
                    // gap left is 1, so the next call indexes its own x[1].
                    _samplesUntilNextIndex -= (x.Length - xread);
                    xread = x.Length;
                }

                if (_indices >= _indicesPerBuffer)
                {
                    _indices = 0;
                    // After _indicesPerBuffer entries the counter used for the truncated multiples
                    // starts again from 0, with a gap of ceil(_indexRate).
                    _samplesUntilNextIndex = (int)Math.Ceiling(_indexRate);
                }
            }
        }

        /// <summary>
        ///     Add data to buffer.
        /// </summary>
        /// <param name="x">X values.</param>
        /// <param name="y">Y values.</param>
        public void AddData(double[] x, double[] y)
        {
            if (x.Length != y.Length)
            {
                throw new Exception("PlotBuffer.cs, AddData: Mismatching length.");
            }

            // The index is built from the whole chunk before the chunk is split across blocks.
            AddIndices(x);
            lock (_xBuffers)
            {
                // Last buffer block.
                int currentBuffer = _xBuffers.Count;
                int currentCount = (int)_xBuffers[currentBuffer - 1].GetCount();
                int addIndex = 0;
                // Fills the last block to capacity and opens a new pair while the rest does not
                // fit. With capacity 1000000, 999990 stored and 25 incoming, 10 go into the old
                // block and 15 into a new one. An exactly filling chunk leaves the last block
                // full, and the next call first adds 0 to it before opening another.
                while (_maxSamplesPerBuffer - currentCount < (x.Length - addIndex))
                {
                    int addCount = _maxSamplesPerBuffer - currentCount;
                    _xBuffers[currentBuffer - 1].Add(x, addIndex, addCount);
                    _yBuffers[currentBuffer - 1].Add(y, addIndex, addCount);
                    addIndex += addCount;
                    CreateNewBuffer();
                    currentBuffer++;
                    currentCount = 0;
                }

                // No new buffers needed.
                _xBuffers[currentBuffer - 1].Add(x, addIndex, x.Length - addIndex);
                _yBuffers[currentBuffer - 1].Add(y, addIndex, y.Length - addIndex);
            }
        }

        public void GetAllData(out double[] x, out double[] y)
        {
            long totalSamples = TotalSampleCount();
            // The total is assumed to fit in an int; GetData clamps the count to what is stored.
            this.GetData(0L, (int)totalSamples, out x, out y);
        }

        public long GetData(long offset, int count, out double[] x, out double[] y)
        {
            int xread = 0;
            lock (_xBuffers)
            {
                long totalCount = this.TotalSampleCount();
                // Clamps count to what is stored. An offset past the end makes count negative and
                // returns empty arrays with the offset unchanged; a count of 0 also yields empty
                // arrays.
                if (totalCount < (offset + count))
                {
                    count = (int)(totalCount - offset);
                }

                if (count < 0)
                {
                    x = new double[0];
                    y = new double[0];
                    return offset;
                }

                // Fetch data from buffer.
                x = new double[count];
                y = new double[count];

                // Get starting point.
                int currentBuffer = (int)(offset / (long)_maxSamplesPerBuffer);
                // Offset 2500000 with capacity 1000000 starts in block 2 at index 500000.
                int currentIndex = (int)(offset - (currentBuffer * _maxSamplesPerBuffer));

                // How much to read from current buffer.
                int countRead = (_maxSamplesPerBuffer - currentIndex) > count ? count : _maxSamplesPerBuffer - currentIndex;

                // Save fetched data to output array.
                while (xread < count)
                {
                    // The first pass reads up to the end of the start block or up to count,
                    // whichever is smaller; later passes read from index 0. Reading 800000 samples
                    // from 2500000 takes 500000 from block 2 and 300000 from block 3.
                    _xBuffers[currentBuffer].GetRange(currentIndex, countRead, ref x, xread);
                    _yBuffers[currentBuffer].GetRange(currentIndex, countRead, ref y, xread);
                    xread += countRead;
                    currentBuffer++;

                    // Next buffer read from start.
                    currentIndex = 0;
                    countRead = ((_maxSamplesPerBuffer < (count - xread)) ? _maxSamplesPerBuffer : count - xread);
                }

                // Return continuation index.
                return offset + x.Length;
            }
        }

        public double GetXSample(long offset)
        {
            // Out-of-range offsets yield 0 instead of throwing, so a 0 can be either a stored
            // value or no sample.
            if (offset < 0 || offset >= this.TotalSampleCount())
            {
                return 0;
            }

            // Get starting point.
            int currentBuffer = (int)(offset / (long)_maxSamplesPerBuffer);
            int currentIndex = (int)(offset - (currentBuffer * _maxSamplesPerBuffer));

            double ret;
            lock (_xBuffers)
            {
                ret = _xBuffers[currentBuffer].Get(currentIndex);
            }
            return ret;
        }

        private long FindIndexOfX(double value)
        {
            // An exact entry gives its position; otherwise the complement is the first entry
            // greater than value.
            int idata = _xIndex.BinarySearch(value);
            if (idata < 0)
            {
                idata = ~idata;
            }
            else
            {
                // An exact hit maps straight to sample k * _maxSamplesPerBuffer /
                // _indicesPerBuffer, e.g. entry 3 maps to 30000.
                return (long)idata * _maxSamplesPerBuffer / _indicesPerBuffer;
            }

            // The insertion point is scaled to a sample offset near the first indexed x above
            // value.
            long sapprox = (long)(idata * _indexRate);
            long scount = this.TotalSampleCount();
            if (scount == 0)
            {
                return 0;
            }

            // Check if the entire dataset is requested.
            double[] check = null;
            double[] useless = null;
            // Values at or beyond the last x map to the last sample, and values at or below the
            // first x map to 0, so the scan below runs only inside the data.
            this.GetData(scount - 1, 1, out check, out useless);
            if ((1 == check.Length) && (value >= check[0]))
            {
                return scount - 1;
            }

            this.GetData(0, 1, out check, out useless);
            if ((1 == check.Length) && (value <= check[0]))
            {
                return 0;
            }

            if (sapprox < 0)
            {
                sapprox = 0;
            }

            if (sapprox >= scount)
            {
                sapprox = scount - 1;
            }

            // Index backwards.
            long targetIndex = sapprox;
            long head = sapprox;
            // forward means value lies above x at the approximate offset, so the search moves
            // toward larger offsets. A sign change against the neighbour in that direction returns
            // at once.
            bool forward = value > GetXSample(targetIndex);
            if (forward)
            {
                // Target is smaller or equal to approx, find down going if not found.
                if ((targetIndex + 1 < scount) && ((GetXSample(targetIndex) - value) * (GetXSample(targetIndex + 1) - value)) < 0)
                {
                    return targetIndex;
                }
            }
            else
            {
                // Otherwise head for the top.
                if (((targetIndex - 1) >= 0) && ((GetXSample(targetIndex) - value) * (GetXSample(targetIndex - 1) - value)) < 0)
                {
                    return targetIndex;
                }
            }

            double[] xdata = new double[0];

            // Start binary algorithm.
            bool found = false;
            while (!found && ((!forward && targetIndex > 0) || (forward && targetIndex < scount)))
            {
                // Steps one index interval at a time, clamped to 0..scount, and fetches the window
                // between head and targetIndex.
                targetIndex = targetIndex + (long)(forward ? this._indexRate : -this._indexRate);
                if (targetIndex < 0)
                {
                    targetIndex = 0;
                }

                if (targetIndex > scount)
                {
                    targetIndex = scount;
                }

                int len = (int)(forward ? targetIndex - head : head - targetIndex);

                double[] dummy;
                this.GetData(forward ? head : targetIndex, len, out xdata, out dummy);
                // An exact match at either end of the window returns the offset of that end
                // directly.
                if (Math.Abs(xdata.First() - value) < double.Epsilon)
                {
                    return forward ? head : targetIndex;
                }

                if (Math.Abs(xdata[xdata.Length - 1] - value) < double.Epsilon)
                {
                    return (forward ? head : targetIndex) + len - 1;
                }

                // Opposite signs at the two ends mean value lies inside this window; otherwise the
                // window start moves on to targetIndex.
                if ((xdata[xdata.Length - 1] - value) * (xdata[0] - value) < 0)
                {
                    found = true;
                }
                else
                {
                    head = targetIndex;
                }
            }

            // We have an area, binary search it.
            int j = Array.BinarySearch(xdata, value);
            // Insertion point inside the window, added to the window start: head when searching
            // forward, targetIndex when searching back.
            if (j < 0)
            {
                j = ~j;
            }

            targetIndex = forward ? (head + j) : targetIndex + j;
            return targetIndex;
        }

        public long GetData(double min, double max, out double[] x, out double[] y)
        {
            long indexStart = this.FindIndexOfX(min);
            int indexCount = (int)(this.FindIndexOfX(max) - indexStart);
            // The count is inclusive, so offsets 10 and 14 give 5 samples; equal ends give 0 and
            // empty arrays.
            if (indexCount > 0)
            {
                indexCount++;
            }

            // A range wider than _maxSamplesToGet throws instead of returning a truncated read.
            if (indexCount > this._maxSamplesToGet)
            {
                throw new ArgumentOutOfRangeException("max", "Attempted to get too many samples.");
            }

            this.GetData(indexStart, indexCount, out x, out y);

            return indexStart + x.Length;
        }

        /// <summary>
        /// Continuation offset for the invalidated overload; DeleteBuffer moves it back when the
        /// first block is removed.
        /// </summary>
        private long _nextIndexToRead;

        public void GetData(double min, double max, out double[] x, out double[] y, bool invalidated)
        {
            // Take closest out of bounds points to work around a bug in inverse projection.
            long indexStart = this.FindIndexOfX(min) - 1;
            long indexEnd = this.FindIndexOfX(max) + 1;

            // Only the start is clamped; an end past the last sample is trimmed by the offset
            // GetData.
            if (indexStart < 0)
            {
                indexStart = 0;
            }

            // Continue from index on the next iteration.
            if (!invalidated && indexStart < this._nextIndexToRead)
            {
                // Without invalidation, reading resumes at the previous continuation, so repeated
                // calls return only samples added since.
                indexStart = this._nextIndexToRead;
            }

            int indexCount = (int)(indexEnd - indexStart);

            // Equal ends still fetch one sample. A negative count returns empty arrays and sets
            // the continuation to indexStart.
            if (indexCount == 0)
            {
                indexCount = 1;
            }

            if (indexCount > this._maxSamplesToGet)
            {
                throw new ArgumentOutOfRangeException("max", "Attempted to get too many samples.");
            }

            this._nextIndexToRead = this.GetData(indexStart, indexCount, out x, out y);
        }
    }
}
