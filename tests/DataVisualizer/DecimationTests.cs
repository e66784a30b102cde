/*
 * Pins down how the max-min and moving-average decimations thin out samples and carry leftover
 * samples from one call into the next.
 */
using System.Linq;
using DataVisualizerLib.Views.Graph.Plots.Decimation;
using Xunit;

namespace Tests.DataVisualizer
{
    public class DecimationTests
    {
        [Fact]
        public void MaxMinKeepsTheExtremesOfEachBlockAndBuffersTheRest()
        {
            var decimation = new MaxMinDecimation();
            double[] x, y;
            decimation.DecimateData(new double[] { 0, 1, 2, 3, 4 }, new double[] { 5, -2, 9, 1, 7 }, out x, out y);
            Assert.Equal(2, y.Length);
            Assert.Contains(-2.0, y);
            Assert.Contains(9.0, y);

            // The expected output fits blocks of four. Samples 0 to 3 gave -2 and 9, and sample 4
            // was held back. Now samples 4 to 7 give 7 at x 4 and -8 at x 5, in x order.
            decimation.DecimateData(new double[] { 5, 6, 7 }, new double[] { -8, 0, 3 }, out x, out y);
            Assert.Equal(new double[] { 4, 5 }, x);
            Assert.Equal(new double[] { 7, -8 }, y);
        }

        [Fact]
        public void MovingAverageAveragesEightSamplesAndCarriesItsWindowAcrossCalls()
        {
            double[] x = Enumerable.Range(0, 40).Select(i => (double)i).ToArray();
            double[] y = x.Select(i => i < 20 ? 0.0 : 8.0).ToArray();
            double[] wholeX, wholeY, firstX, firstY, secondX, secondY;
            new MovingAverageDecimation().DecimateData(x, y, out wholeX, out wholeY);
            var split = new MovingAverageDecimation();
            split.DecimateData(x.Take(20).ToArray(), y.Take(20).ToArray(), out firstX, out firstY);
            split.DecimateData(x.Skip(20).ToArray(), y.Skip(20).ToArray(), out secondX, out secondY);
            // The 17 values match an 8-sample window moved two samples at a time, starting at 0,
            // 2, up to 32. The window from 14 holds two 8s, averaging 2.
            Assert.Equal(new double[] { 0, 0, 0, 0, 0, 0, 0, 2, 4, 6, 8, 8, 8, 8, 8, 8, 8 }, wholeY);
            Assert.Equal(wholeY, firstY.Concat(secondY));
            Assert.Equal(wholeX, firstX.Concat(secondX));
        }
    }
}
