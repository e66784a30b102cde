/*
 * Holds one series as a raw sample buffer plus a growing stack of decimated levels, and picks the
 * level that suits the visible X range. AddValues writes raw data and queues each new chunk; every
 * 50 ms a dispatcher timer starts a background worker, if it is idle, that runs
 * CalculateDecimation, pushing queued chunks down through each level and adding levels when the
 * data's span calls for a higher factor. Each level has a max-min buffer and a moving-average
 * buffer, each built from the same kind one level below. SetXRange and GetData choose the level
 * for the view, and FreeSpacePlease, registered with DiskSpaceHelper, deletes the oldest buffers
 * as disk use grows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using DataVisualizerLib.Views.Graph.Plots.Buffering;
using DataVisualizerLib.Views.Graph.Plots.Decimation;


namespace DataVisualizerLib.Views.Graph.Plots
{
    /// <summary>
    /// Class for storing data of series and making decimations.
    /// 
    /// Most of the interesting parts are elsewhere.
    /// </summary>
    public class PlotData : IDisposable
    {
        private readonly int _maxSamplesOnScreen;
        /// <summary>
        /// Entry 0 counts deleted raw buffers and entry i counts buffers deleted from level i; it
        /// starts with one entry and gains one for each level added.
        /// </summary>
        private readonly List<int> _deletedBuffers;
        /// <summary>
        /// X value that query ranges are clamped up to, so they don't reach into deleted raw data;
        /// it starts at 0.
        /// </summary>
        private double _deletionMarker;
        
        private readonly PlotBuffer _rawData;
        /// <summary>
        /// Entry k is level k+1 (level 0 is _rawData); these lists, their decimator lists and
        /// _deletedBuffers are extended in the same loop step in CalculateDecimation.
        /// </summary>
        private readonly List<PlotBuffer> _maxMinDecimatedData, _movingAverageDecimatedData;
        private readonly List<MaxMinDecimation> _maxMinDecimators;
        private readonly List<MovingAverageDecimation> _movingAverageDecimators;

        private readonly DispatcherTimer _decimationKickTimer;
        private readonly BackgroundWorker _backgroundDecimate;

        private double _min, _max;
        /// <summary>
        /// Starts true so the first GetData reports new data.
        /// </summary>
        private bool _invalidated = true;
        /// <summary>
        /// Level used for display: 0 means raw data, k means index k - 1 in the level lists.
        /// </summary>
        private int _decimationFactor;
        private readonly int _maxSamplesPerBuffer;
        private readonly int _indicesPerBuffer;

        /// <summary>
        /// Raw samples already pushed through the levels; FreeSpacePlease subtracts deleted samples
        /// from it, so it is compared with the raw count rather than reset.
        /// </summary>
        private long _decimatedRawSamples;
        /// <summary>
        /// Chunks added by AddValues and not yet decimated, guarded by the _rawData lock.
        /// </summary>
        private readonly List<double[]> _rawXDataToBeDecimated, _rawYDataToBeDecimated;
        /// <summary>
        /// Top-level outputs of every processed chunk, kept so a newly added level can be filled
        /// from the whole history of the level below it.
        /// </summary>
        private readonly List<double[]> _decimatedXMinMaxToBeDecimated, _decimatedYMinMaxToBeDecimated, _decimatedXMovingAverageToBeDecimated, _decimatedYMovingAverageToBeDecimated;

        public PlotData(double min, double max, int maxSamplesPerBuffer, int indicesPerBuffer, int maxSamplesOnScreen)
        {
            _maxSamplesPerBuffer = maxSamplesPerBuffer;
            _indicesPerBuffer = indicesPerBuffer;
            _maxSamplesOnScreen = maxSamplesOnScreen;
            _deletedBuffers = new List<int>() { 0 };
            _deletionMarker = 0;
            
            _rawData = new PlotBuffer(_maxSamplesPerBuffer, _indicesPerBuffer);
            _maxMinDecimatedData = new List<PlotBuffer>();
            _maxMinDecimators = new List<MaxMinDecimation>();
            _movingAverageDecimatedData = new List<PlotBuffer>();
            _movingAverageDecimators = new List<MovingAverageDecimation>();

            _rawXDataToBeDecimated = new List<double[]>();
            _rawYDataToBeDecimated = new List<double[]>();
            _decimatedXMinMaxToBeDecimated = new List<double[]>();
            _decimatedYMinMaxToBeDecimated = new List<double[]>();
            _decimatedXMovingAverageToBeDecimated = new List<double[]>();
            _decimatedYMovingAverageToBeDecimated = new List<double[]>();

            _backgroundDecimate = new BackgroundWorker();
            _backgroundDecimate.DoWork += DecimateWorker;
            _backgroundDecimate.RunWorkerCompleted += DecimateCompleted;
            _backgroundDecimate.WorkerSupportsCancellation = true;

            // The kick timer fires on the dispatcher every 50 ms, while the decimation itself runs
            // on the BackgroundWorker.
            _decimationKickTimer = new DispatcherTimer();
            _decimationKickTimer.Tick += DecimationKick;
            _decimationKickTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            _decimationKickTimer.Start();

            _min = min;
            _max = max;
            // Initialize does its setup only once across all instances, and each PlotData then
            // adds its own FreeSpacePlease to the shared delegate.
            DiskSpaceHelper.Initialize();
            DiskSpaceHelper.RegisterSpaceMaker(FreeSpacePlease);
        }


        /// <summary>
        /// Called by DiskSpaceHelper with the bytes consumed since it started; each call deletes at
        /// most one raw buffer plus any level buffers that fall due.
        /// </summary>
        public void FreeSpacePlease(long used)
        {
            long predictedBytesUsed;
            lock (_rawData)
            {
                predictedBytesUsed = _rawData.TotalSampleCount();
            }

            // Estimate is sample count times 8 bytes times 8, e.g. 1,000,000 samples give
            // 64,000,000 bytes; a buffer is deleted only if that exceeds 1% of the bytes used, so
            // with 1 GiB used the threshold is about 10.7 MB.
            predictedBytesUsed *= sizeof (double);
            predictedBytesUsed *= 2*2*2;
            if (predictedBytesUsed > used/100)
            {
                lock (_rawData)
                {
                    // The returned count is taken off _decimatedRawSamples so the raw-count
                    // comparison in CalculateDecimation stays consistent.
                    _decimatedRawSamples -= _rawData.DeleteBuffer();
                    // The marker follows the new first raw sample.
                    _deletionMarker = _rawData.GetXSample(0) - double.Epsilon;
                    _deletedBuffers[0]++;
                    for (int i = 1; i < _deletedBuffers.Count; i++)
                    {
                        // Level i deletes a buffer whenever its own count falls below the raw
                        // count shifted right by i, so once per 2^i raw deletions: after 4 raw
                        // deletions level 1 has deleted 2 and level 2 has deleted 1.
                        if (_deletedBuffers[i] < _deletedBuffers[0]>>i)
                        {
                            lock (_maxMinDecimatedData[i - 1]) _maxMinDecimatedData[i - 1].DeleteBuffer();
                            lock (_movingAverageDecimatedData[i - 1]) _movingAverageDecimatedData[i - 1].DeleteBuffer();
                            _deletedBuffers[i]++;
                        }
                    }
                }
            }
        }
        
        public void Invalidate()
        {
            // Forces the next GetData to re-read with the flag set and return true.
            _invalidated = true;
        }

        public long GetCount()
        {
            lock (_rawData)
            {
                return _rawData.TotalSampleCount();
            }
        }

        public double GetLatestTimestamp()
        {
            lock (_rawData)
            {
                return _rawData.GetXSample(_rawData.TotalSampleCount() - 1);
            }
        }

        public double GetAverage()
        {
            return GetAverage(_min, _max);
        }

        public double GetAverage(double min, double max)
        {
            // Both ends are clamped up to _deletionMarker, so a range lying wholly before it
            // collapses to the single point at the marker.
            if (min < _deletionMarker) min = _deletionMarker;
            if (max < _deletionMarker) max = _deletionMarker;
            double[] xData, yData;
            // Same level choice as the display uses, but for this range; level 0 reads raw data,
            // higher levels the moving-average buffer.
            int decimation = CalculateDecimationByRange(min, max);
            if (decimation == 0)
            {
                lock (_rawData)
                {
                    _rawData.GetData(min, max, out xData, out yData);
                }
            }
            else
            {
                lock (_movingAverageDecimatedData[decimation - 1])
                {
                    _movingAverageDecimatedData[decimation - 1].GetData(min, max, out xData, out yData);
                }
            }
            // An empty range averages to 0, since Average throws on an empty sequence.
            if (yData.Length == 0) return 0;
            return yData.Average();
        }

        public void GetMinMax(double min, double max, out double minValue, out double maxValue, bool fromAveraged)
        {
            if (min < _deletionMarker) min = _deletionMarker;
            if (max < _deletionMarker) max = _deletionMarker;
            double[] xData, yData;
            // Level 0 reads raw data; otherwise fromAveraged picks the moving-average or the
            // max-min buffer at that level.
            int decimation = CalculateDecimationByRange(min, max);
            if (decimation == 0)
            {
                lock (_rawData)
                {
                    _rawData.GetData(min, max, out xData, out yData);
                }
            }
            else if (fromAveraged)
                lock (_movingAverageDecimatedData[decimation - 1])
                {
                    _movingAverageDecimatedData[decimation - 1].GetData(min, max, out xData, out yData);
                }
            else
                lock (_maxMinDecimatedData[decimation - 1])
                {
                    _maxMinDecimatedData[decimation - 1].GetData(min, max, out xData, out yData);
                }
            // An empty range yields 0 for both, since Min and Max throw on an empty sequence.
            if (yData.Length == 0)
            {
                minValue = 0;
                maxValue = 0;
            }
            else
            {
                minValue = yData.Min();
                maxValue = yData.Max();
            }
        }

        public void SetXRange(double min, double max)
        {
            // Widening to the left forces a re-read; this compares the requested min, before
            // clamping, with the previous stored one.
            if (min < _min) _invalidated = true;
            if (min < _deletionMarker) min = _deletionMarker;
            if (max < _deletionMarker) max = _deletionMarker;
            _min = min;
            _max = max;
            int decimation = CalculateDecimationByRange(_min, _max);
            // A change of level also makes the next GetData report new data.
            if (decimation != _decimationFactor)
            {
                _invalidated = true;
            }
            _decimationFactor = decimation;
        }

        public int CalculateDecimationByRange(double min, double max)
        {
            int decimation = 0;
            if (_rawData != null)
            {
                long count;
                lock (_rawData)
                {
                    count = _rawData.TotalSampleCount();
                }
                // With fewer than two samples there is no span to measure, so raw data is used.
                if (count < 2)
                {
                    decimation = 0;
                }
                else
                {
                    double length;
                    lock (_rawData)
                    {
                        // length is the X span of all raw data, not of the requested range.
                        length = _rawData.GetXSample(count - 1) - _rawData.GetXSample(0);
                    }
                    decimation = Decimation.Decimation.CalculateDecimationFactor(min, max, count, length, _maxSamplesOnScreen);
                    // Clamp to the levels built so far, so index decimation - 1 exists in both
                    // lists.
                    if (decimation >= _maxMinDecimatedData.Count)
                    {
                        decimation = _maxMinDecimatedData.Count;
                    }
                    if (decimation >= _movingAverageDecimatedData.Count)
                    {
                        decimation = _movingAverageDecimatedData.Count;
                    }
                }
            }

            return decimation;
        }

        public void AddValues(double[] x, double[] y)
        {
            lock (_rawData)
            {
                // Raw data and the decimation queue are updated under one lock, so
                // CalculateDecimation sees each chunk in both or in neither.
                _rawXDataToBeDecimated.Add(x);
                _rawYDataToBeDecimated.Add(y);
                _rawData.AddData(x, y);
            }
        }

        /// <summary>
        /// Wraps one point as one-element arrays, so each call queues a separate chunk.
        /// </summary>
        public void AddValue(double x, double y)
        {
            var xData = new[] {x};
            var yData = new[] {y};
            AddValues(xData, yData);
        }

        public bool GetData(out double[] xDecimatedData, out double[] yDecimatedData, bool fillDecimated, out double[] xAveragedData, out double[] yAveragedData, bool fillAveraged)
        {
            // Outputs that are not requested stay empty arrays rather than null.
            xDecimatedData = new double[0];
            yDecimatedData = new double[0];
            xAveragedData = new double[0];
            yAveragedData = new double[0];

            if (_decimationFactor == 0)
            {
                if (fillDecimated)
                {
                    lock (_rawData)
                    {
                        _rawData.GetData(_min, _max, out xDecimatedData, out yDecimatedData, _invalidated);
                    }
                    if (fillAveraged)
                    {
                        // At level 0 both outputs refer to the same raw arrays.
                        xAveragedData = xDecimatedData;
                        yAveragedData = yDecimatedData;
                    }
                }
                else if (fillAveraged)
                {
                    lock (_rawData)
                    {
                        _rawData.GetData(_min, _max, out xAveragedData, out yAveragedData, _invalidated);
                    }
                }
            }
            else
            {
                // Level k reads index k - 1, and the invalidated flag is passed through to the
                // buffer.
                if (fillDecimated) lock (_maxMinDecimatedData[_decimationFactor - 1]) _maxMinDecimatedData[_decimationFactor - 1].GetData(_min, _max, out xDecimatedData, out yDecimatedData, _invalidated);
                if (fillAveraged) lock (_movingAverageDecimatedData[_decimationFactor - 1]) _movingAverageDecimatedData[_decimationFactor - 1].GetData(_min, _max, out xAveragedData, out yAveragedData, _invalidated);
            }

            // Returns true once per invalidation and then clears the flag; the requested outputs
            // are filled either way.
            if (!_invalidated) return false;

            _invalidated = false;
            return true;
        }

        public void DecimationKick(object sender, EventArgs e)
        {
            // Skipping while busy keeps this timer from starting a second CalculateDecimation;
            // pending chunks wait for a later kick.
            if (!_backgroundDecimate.IsBusy)
                _backgroundDecimate.RunWorkerAsync();
        }

        private void DecimateCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        private void DecimateWorker(object sender, DoWorkEventArgs e)
        {
            CalculateDecimation();
        }

        /// <summary>
        /// Runs on the background worker: first pushes every queued raw chunk down both level
        /// chains, then adds any levels the data now needs, then drops the processed chunks from
        /// the queue.
        /// </summary>
        public void CalculateDecimation()
        {
            int count = 0;
            long rawDataCount;
            long decimatedAtStart;
            int prospectiveDecimationFactor;
            lock (_rawData)
            {
                // count fixes how many queued chunks this pass handles; chunks added by AddValues
                // afterwards stay queued for the next pass.
                count = _rawXDataToBeDecimated.Count;
                rawDataCount = _rawData.TotalSampleCount();
                decimatedAtStart = _decimatedRawSamples;
                double xmin = _rawData.GetXSample(0);
                double xmax = _rawData.GetXSample(rawDataCount - 1);
                // The factor for viewing the whole raw span decides how many levels should exist.
                prospectiveDecimationFactor = Decimation.Decimation.CalculateDecimationFactor(xmin, xmax, rawDataCount, xmax - xmin, _maxSamplesOnScreen);
            
            }
            // Chunks are decimated only when the raw count has grown past what was already
            // decimated.
            if (rawDataCount > _decimatedRawSamples)
            {
                for (int i = 0; i < count; i++)
                {
                    double[] newXData, newYData;
                    double[] decimatedXMinMaxData, decimatedYMinMaxData, decimatedXMovingAverageData, decimatedYMovingAverageData;
                    lock (_rawData)
                    {
                        newXData = _rawXDataToBeDecimated[i];
                        newYData = _rawYDataToBeDecimated[i];
                    }
                    decimatedXMinMaxData = decimatedXMovingAverageData = newXData;
                    decimatedYMinMaxData = decimatedYMovingAverageData = newYData;
                    // Level j decimates the previous level's output for this same chunk,
                    // separately for the max-min and moving-average chains; with 3 levels a chunk
                    // passes through three decimators per chain.
                    for (int j = 0; j < _maxMinDecimatedData.Count; j++)
                    {
                        newXData = decimatedXMinMaxData;
                        newYData = decimatedYMinMaxData;
                        _maxMinDecimators[j].DecimateData(newXData, newYData, out decimatedXMinMaxData, out decimatedYMinMaxData);
                        lock (_maxMinDecimatedData[j]) _maxMinDecimatedData[j].AddData(decimatedXMinMaxData, decimatedYMinMaxData);
                        newXData = decimatedXMovingAverageData;
                        newYData = decimatedYMovingAverageData;
                        _movingAverageDecimators[j].DecimateData(newXData, newYData, out decimatedXMovingAverageData, out decimatedYMovingAverageData);
                        lock (_movingAverageDecimatedData[j]) _movingAverageDecimatedData[j].AddData(decimatedXMovingAverageData, decimatedYMovingAverageData);
                    }
                    // The top level's outputs are kept so a level added later can be built from
                    // them.
                    _decimatedXMinMaxToBeDecimated.Add(decimatedXMinMaxData);
                    _decimatedYMinMaxToBeDecimated.Add(decimatedYMinMaxData);
                    _decimatedXMovingAverageToBeDecimated.Add(decimatedXMovingAverageData);
                    _decimatedYMovingAverageToBeDecimated.Add(decimatedYMovingAverageData);
                }
                lock (_rawData)
                {
                    // Adds the growth seen at the start instead of assigning, so any subtraction
                    // made meanwhile by FreeSpacePlease is kept.
                    _decimatedRawSamples += rawDataCount - decimatedAtStart;
                }
            }
            
            // True exactly when the loop below adds at least one level; SetXRange then runs at the
            // end to take the new levels into account.
            bool everythingWasCalculated = _maxMinDecimatedData.Count < prospectiveDecimationFactor;

            while (_maxMinDecimatedData.Count < prospectiveDecimationFactor)
            {
                _maxMinDecimatedData.Add(new PlotBuffer(_maxSamplesPerBuffer, _indicesPerBuffer));
                _maxMinDecimators.Add(new MaxMinDecimation());
                _movingAverageDecimatedData.Add(new PlotBuffer(_maxSamplesPerBuffer, _indicesPerBuffer));
                _movingAverageDecimators.Add(new MovingAverageDecimation());
                _deletedBuffers.Add(0);

                // The new level is fed every kept output of the level below, in order, and its own
                // outputs are appended behind them.
                int bufferRowLength = _decimatedXMinMaxToBeDecimated.Count;
                for (int i = 0; i < bufferRowLength; i++)
                {
                    double[] newXData, newYData;
                    lock (_rawData)
                    {
                        newXData = _decimatedXMinMaxToBeDecimated[i];
                        newYData = _decimatedYMinMaxToBeDecimated[i];
                    }
                    
                    double[] decimatedXMinMaxData, decimatedYMinMaxData;
                    _maxMinDecimators.Last().DecimateData(newXData, newYData, out decimatedXMinMaxData, out decimatedYMinMaxData);
                    lock (_maxMinDecimatedData.Last()) _maxMinDecimatedData.Last().AddData(decimatedXMinMaxData, decimatedYMinMaxData);
                    _decimatedXMinMaxToBeDecimated.Add(decimatedXMinMaxData);
                    _decimatedYMinMaxToBeDecimated.Add(decimatedYMinMaxData);
                }
                for (int i = 0; i < bufferRowLength; i++)
                {
                    double[] newXData, newYData;
                    lock (_rawData)
                    {
                        newXData = _decimatedXMovingAverageToBeDecimated[i];
                        newYData = _decimatedYMovingAverageToBeDecimated[i];
                    }

                    double[] decimatedXMovingAverageData, decimatedYMovingAverageData;
                    _movingAverageDecimators.Last().DecimateData(newXData, newYData, out decimatedXMovingAverageData, out decimatedYMovingAverageData);
                    lock (_movingAverageDecimatedData.Last()) _movingAverageDecimatedData.Last().AddData(decimatedXMovingAverageData, decimatedYMovingAverageData);
                    _decimatedXMovingAverageToBeDecimated.Add(decimatedXMovingAverageData);
                    _decimatedYMovingAverageToBeDecimated.Add(decimatedYMovingAverageData);
                }
                // Removing the first bufferRowLength entries leaves only the new top level's
                // outputs, ready to feed the next level.
                _decimatedXMinMaxToBeDecimated.RemoveRange(0, bufferRowLength);
                _decimatedYMinMaxToBeDecimated.RemoveRange(0, bufferRowLength);
                _decimatedXMovingAverageToBeDecimated.RemoveRange(0, bufferRowLength);
                _decimatedYMovingAverageToBeDecimated.RemoveRange(0, bufferRowLength);
            }

            lock (_rawData)
            {
                // Removes only the count chunks handled in this pass, keeping any added since it
                // began.
                _rawXDataToBeDecimated.RemoveRange(0, count);
                _rawYDataToBeDecimated.RemoveRange(0, count);
            }
            // SetXRange recomputes the display level against the new level count and invalidates
            // if it changes.
            if (everythingWasCalculated) SetXRange(_min, _max);
        }

        public void Dispose()
        {
            // Stops the 50 ms decimation kicks.
            _decimationKickTimer.Stop();
        }
    }
}
