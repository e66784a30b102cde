/*
 * Exercises the graph storage classes. PlotData keeps decimated levels of min/max or averaged
 * points, RamBuffer and FileBuffer share the GraphBuffer append and range-read contract, and
 * PlotBuffer chains fixed-size buffers and finds X ranges across them.
 */
using System;
using System.Linq;
using DataVisualizerLib.Views.Graph.Plots;
using DataVisualizerLib.Views.Graph.Plots.Buffering;
using DataVisualizerLib.Views.Graph.Plots.Buffering.Storage;
using DataVisualizerLib.Views.Graph.Plots.Decimation;
using Xunit;

namespace Tests.DataVisualizer
{
    public class PlotBufferingTests
    {
        [Fact]
        public void PlotDataKeepsPeaksInMinMaxLevelsAndSmoothsThemInAveragedLevels()
        {
            var data = new PlotData(0, 999, 100, 10, 200);
            double[] x = Enumerable.Range(0, 1000).Select(i => (double)i).ToArray();
            // Y is 1 everywhere except a spike of 100 at x = 500 and a dip of -100 at x = 700,
            // which are the points each kind of decimation treats differently.
            double[] y = x.Select(i => i == 500 ? 100.0 : i == 700 ? -100.0 : 1.0).ToArray();
            data.AddValues(x, y);
            data.CalculateDecimation();
            Assert.True(data.CalculateDecimationByRange(0, 999) > 0);

            double min, max;
            // With false, the min/max levels keep both extremes exactly. With true, the averaged
            // levels blend each spike with its neighbours, so neither extreme survives whole and
            // the result stays at or beyond the baseline 1.
            data.GetMinMax(0, 999, out min, out max, false);
            Assert.Equal(-100.0, min);
            Assert.Equal(100.0, max);
            data.GetMinMax(0, 999, out min, out max, true);
            Assert.InRange(max, 1.0, 99.0);
            Assert.InRange(min, -99.0, 1.0);
            data.Dispose();
        }

        [Fact]
        public void RamAndFileStorageAppendSlicesAndReadRangesToAnOffset()
        {
            // Both storage types run the same steps, so RAM and file storage must behave
            // identically.
            foreach (GraphBuffer buffer in new GraphBuffer[] { new RamBuffer(), new FileBuffer() })
            {
                buffer.Add(1.5);
                // The slice starts at index 1 with count 2, so only 2.5 and 3.5 are appended, and
                // the buffer holds 1.5, 2.5, 3.5 and 4.5.
                buffer.Add(new[] { 9.0, 2.5, 3.5, 9.0 }, 1, 2);
                buffer.Add(new[] { 4.5 });
                Assert.Equal(4, buffer.GetCount());
                Assert.Equal(3.5, buffer.Get(2));
                var range = new double[5];
                // Copies 3 values starting at stored index 1 into range from offset 2, so the
                // first two slots keep their zeros: [0, 0, 2.5, 3.5, 4.5].
                buffer.GetRange(1, 3, ref range, 2);
                Assert.Equal(new[] { 0, 0, 2.5, 3.5, 4.5 }, range);
                ((IDisposable)buffer).Dispose();
            }
        }

        [Fact]
        public void PlotBufferSpillsIntoNewBuffersFindsXRangesAcrossThemAndDeletesTheOldest()
        {
            // The 35 samples fill buffers of 10, 10, 10 and 5, with x = i * 0.5.
            var buffer = new PlotBuffer(10, 2);
            double[] x = Enumerable.Range(0, 35).Select(i => i * 0.5).ToArray();
            buffer.AddData(x, x.Select(v => -v).ToArray());
            Assert.Equal(35, buffer.TotalSampleCount());
            double[] rx, ry;
            // X from 4.0 to 12.0 inclusive covers indexes 8 to 24, which is 17 samples spanning
            // all three boundary-crossing buffers. The last Y is -12.
            buffer.GetData(4.0, 12.0, out rx, out ry);
            Assert.Equal(x.Skip(8).Take(17), rx);
            Assert.Equal(-12.0, ry.Last());
            // DeleteBuffer drops the oldest buffer and returns its 10 samples, so 25 remain and
            // the first X is now that of index 10, which is 5.0.
            Assert.Equal(10, buffer.DeleteBuffer());
            Assert.Equal(25, buffer.TotalSampleCount());
            Assert.Equal(5.0, buffer.GetXSample(0));

            var timed = new PlotBuffer(10, 2);
            // Widely spaced X values do not change the Y values returned by GetAllData.
            timed.AddData(new[] { 100.0, 200.0, 300.0 }, new[] { 1.0, 2.0, 3.0 });
            timed.GetAllData(out rx, out ry);
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, ry);
        }

        [Fact]
        public void PlotBufferFindsARangeThatStartsOnAnIndexEntryPastTheIntLimit()
        {
            // Entry 8 of 2^24 per 2^28-sample buffer maps to offset 128; 8 * 2^28 overflows an int.
            var buffer = new PlotBuffer(1 << 28, 1 << 24);
            double[] x = Enumerable.Range(0, 200).Select(i => (double)i).ToArray();
            buffer.AddData(x, x);
            double[] rx, ry;
            // 128 to 133 inclusive is 6 samples, and X equals Y here, so both outputs match.
            buffer.GetData(128.0, 133.0, out rx, out ry);
            Assert.Equal(x.Skip(128).Take(6), rx);
            Assert.Equal(rx, ry);
        }
    }
}
