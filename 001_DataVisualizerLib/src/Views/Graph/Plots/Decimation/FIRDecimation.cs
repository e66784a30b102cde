// <summary>
//   Finite impulse response one point center filter.
// </summary>

namespace DataVisualizerLib.Views.Graph.Plots.Decimation
{
    using System;
    using System.Linq;

    /// <summary>
    /// Finite impulse response one point center filter.
    /// </summary>
    public class FIRDecimation : Decimation
    {
        // 8 point filter.
        private const int FIRDepth = 8;

        // Cut ratio. Fcenter = 1/fcutoff.
        private const double Ft = 0.25;

        // FIR filter coefficients by Blackman-Harris window method with amplitude coefficients a0 = 0.42, a1 = 0.5, a2 = 0.08.
        private readonly double[] _weights = new double[FIRDepth];

        /// <summary>
        /// Builds a windowed-sinc low-pass kernel and scales it so the weights add up to 1, keeping
        /// DC gain at 1.
        /// </summary>
        public FIRDecimation()
        {
            double Constant = FIRDepth - 1;
            for (int i = 0; i < FIRDepth; i++)
            {
                double win = 0.42 - (0.5 * Math.Cos(2 * Math.PI * i / Constant)) + (0.08 * Math.Cos(4 * Math.PI * i / Constant));
                // At FIRDepth 8 the centre (Constant / 2 = 3.5) is never an integer, so the
                // division never hits zero.
                _weights[i] = win * Math.Sin(2 * Math.PI * Ft * ((double)i - (Constant / 2))) / (Math.PI * (i - (Constant / 2)));
            }

            double sum = _weights.Sum();
            for (int i = 0; i < FIRDepth; i++)
            {
                _weights[i] /= sum;
            }
        }

        /// <summary>
        /// FIR filter. Rejects all frequencies over Ft.
        /// </summary>
        /// <param name="inputX">X inputs.</param>
        /// <param name="inputY">Y inputs.</param>
        /// <param name="outputX">X outputs.</param>
        /// <param name="outputY">Y outputs.</param>
        public override void DecimateData(double[] inputX, double[] inputY, out double[] outputX, out double[] outputY)
        {
            // Append buffer with new data before operating.
            int start = XInputBuffer.Count;
            int length = inputX.Length;

            // Each output consumes DecimationDepth samples and needs a full 8-sample window.
            // Example: 20 samples gives 7 outputs.
            int size = (start + length) / DecimationDepth - 3;
            if (size < 0)
            {
                size = 0;
            }
            outputX = new double[size];
            outputY = new double[size];

            // Actual consumed samples.
            int consumedFromInput = 0;

            // Start processing.
            if (size > 0)
            {
                for (int outputCount = 0; size > outputCount; outputCount++)
                {
                    // Fill in XIB and YIB, calculate only few first.
                    for (int i = XInputBuffer.Count; i < FIRDepth; i++)
                    {
                        XInputBuffer.Add(inputX[consumedFromInput]);
                        YInputBuffer.Add(inputY[consumedFromInput++]);
                    }

                    // Filtering.
                    outputY[outputCount] = 0;
                    // Only the inner six taps are used; the outermost weights are skipped.
                    for (int i = 1; i < FIRDepth - 1; i++)
                    {
                        outputY[outputCount] += _weights[i] * YInputBuffer[i];
                    }

                    // X is taken from the fifth buffered sample, the window centre.
                    outputX[outputCount] = XInputBuffer[2 * DecimationDepth];
                    // Shifting by DecimationDepth gives a 2:1 decimation, with windows overlapping
                    // by six samples.
                    XInputBuffer.RemoveRange(0, DecimationDepth);
                    YInputBuffer.RemoveRange(0, DecimationDepth);
                }
            }

            // Put remaining samples in input buffer to wait for more samples.
            for (int i = consumedFromInput; i < length; i++)
            {
                XInputBuffer.Add(inputX[i]);
                YInputBuffer.Add(inputY[i]);
            }
        }
    }
}
