// <summary>
//   Abstract class for data decimation.
// </summary>

namespace DataVisualizerLib.Views.Graph.Plots.Decimation
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Base for stateful decimators: samples that do not fill a whole step are kept in the input
    /// buffers and used first on the next call, so X and Y must always be fed in equal lengths and
    /// in order.
    /// </summary>
    public abstract class Decimation
    {
        /// <summary>
        /// How many samples ahead we observe.
        /// </summary>
        protected const int DecimationDepth = 2;

        /// <summary>
        ///     Constructor.
        /// </summary>
        protected Decimation()
        {
            XInputBuffer = new List<double>();
            YInputBuffer = new List<double>();
        }

        /// <summary>
        ///     Input buffer for XPoints.
        /// </summary>
        protected readonly List<double> XInputBuffer;

        /// <summary>
        ///     Input buffer for YPoints.
        /// </summary>
        protected readonly List<double> YInputBuffer;

        /// <summary>
        /// Calculates the decimation factor for the visible range.
        /// </summary>
        public static int CalculateDecimationFactor(double min, double max, long sampleCount, double sampleTimespan, int maxSamplesOnScreen)
        {
            double samplesVisible = max - min;

            // Log base 2 of how many times the visible sample count exceeds the screen budget.
            // Example: 1000 samples over 1 s, 10 s visible, 1000 on screen gives log2(10) = 3.32,
            // rounded up to 4.
            float decimationFactor = (float)Math.Log((float)(sampleCount / sampleTimespan * samplesVisible) / maxSamplesOnScreen, 2);

            // Fewer samples than the budget give a negative logarithm, which is clamped to no
            // decimation.
            if (decimationFactor < 0)
            {
                decimationFactor = 0;
            }

            int retVal = (int)Math.Ceiling(decimationFactor);
            if (retVal >= 0)
            {
                return retVal;
            }

            return 0;
        }

        /// <summary>
        ///     Decimate data assuming time starts from 0.
        /// </summary>
        /// <param name="inputX">X inputs.</param>
        /// <param name="inputY">Y inputs.</param>
        /// <param name="outputX">X outputs.</param>
        /// <param name="outputY">Y outputs.</param>
        public abstract void DecimateData(double[] inputX, double[] inputY, out double[] outputX, out double[] outputY);
    }
}
