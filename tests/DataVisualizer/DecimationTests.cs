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
        }
    }
}
