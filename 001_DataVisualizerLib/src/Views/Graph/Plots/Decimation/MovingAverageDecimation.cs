// <summary>
//   "Moving Average" / Boxcar low pass filter.
// </summary>

namespace DataVisualizerLib.Views.Graph.Plots.Decimation
{
    using System;
    using System.Linq;

    /// <summary>
    /// "Moving Average" / Boxcar low pass filter.
    /// </summary>
    public class MovingAverageDecimation : Decimation
    {
        // Feature size.
        private const int Depth = 8;

        /// <summary>
        /// Consumes remainders from the previous call instead of input data.
        /// </summary>
        private void ConsumeFromPrevious(ref int consumedFromInput, double[] inputX, double[] inputY, ref double[] outputX, ref double[] outputY, ref double sum, ref int outputCount)
        {
            // On the first call of a DecimateData run, the window is topped up to Depth samples
            // from the input (8 - 6 = 2 when six are buffered); on later calls the usual
            // DecimationDepth new samples are added.
            if (consumedFromInput == 0)
            {
                for (int i = 0; i < (Depth - XInputBuffer.Count); i++)
                {
                    sum += inputY[consumedFromInput++];
                }
            }
            else
            {
                for (int i = 0; i < DecimationDepth; i++)
                {
                    sum += inputY[consumedFromInput++];
                }
            }

            outputY[outputCount] = sum / Depth;
            // The window is the remaining buffered samples followed by input, and its fifth sample
            // gives x: XInputBuffer[4] while more than four are buffered, otherwise inputX[4 -
            // buffered count].
            if (XInputBuffer.Count > 2 * DecimationDepth)
            {
                outputX[outputCount] = XInputBuffer[2 * DecimationDepth];
            }
            else
            {
                outputX[outputCount] = inputX[2 * DecimationDepth - XInputBuffer.Count];
            }

            outputCount++;

            // Drops the two oldest window samples from sum; they come from the buffer while more
            // than two are buffered.
            if (YInputBuffer.Count > DecimationDepth)
            {
                for (int i = 0; i < DecimationDepth; i++)
                {
                    sum = sum - YInputBuffer[i];
                }
                YInputBuffer.RemoveRange(0, DecimationDepth);
                XInputBuffer.RemoveRange(0, DecimationDepth);
            }
            else
            {
                // Otherwise the buffer empties: its values leave the sum, and any shortfall below
                // two is taken from the oldest input in the window. With one buffered sample,
                // inputY[0] is subtracted too, and DecimateData then continues with input only.
                sum -= YInputBuffer.Sum();
                for (int i = 0; i < DecimationDepth - YInputBuffer.Count; i++)
                {
                    sum -= inputY[consumedFromInput - (Depth - YInputBuffer.Count) + i];
                }

                YInputBuffer.Clear();
                XInputBuffer.Clear();
            }
        }

        /// <summary>
        ///     Decimation function.
        /// </summary>
        /// <param name="inputX">X inputs.</param>
        /// <param name="inputY">Y inputs.</param>
        /// <param name="outputX">X outputs.</param>
        /// <param name="outputY">Y outputs.</param>
        public override void DecimateData(double[] inputX, double[] inputY, out double[] outputX, out double[] outputY)
        {
            // Append buffer before operating with new data.
            int start = XInputBuffer.Count;
            int length = inputX.Length;

            // Gives one output per DecimationDepth samples, less three for the window. Twenty
            // fresh samples give 7 outputs, each the mean of 8 y values at steps of 2, consuming 6
            // + 2 * 7 = 20 samples.
            int size = (start + length) / DecimationDepth - DecimationDepth - 1;
            if (size < 0)
            {
                size = 0;
            }
            outputX = new double[size];
            outputY = new double[size];

            // Actual consumed samples.
            int consumedFromInput = 0;

            // Samples carried over from the previous call are already part of the running sum.
            double sum = YInputBuffer.Sum();

            if (size > 0)
            {
                int outputCount = 0;
                // With nothing buffered, the first six samples prime the sum, so each loop step
                // adds two samples to complete a window of Depth.
                if (XInputBuffer.Count == 0)
                {
                    // Record first samples.
                    for (int i = 0; i < (DecimationDepth * 3); i++)
                    {
                        sum += inputY[consumedFromInput++];
                    }
                }

                // Start filling outputs.
                while (size > outputCount)
                {
                    if (XInputBuffer.Count > 0)
                    {
                        ConsumeFromPrevious(ref consumedFromInput, inputX, inputY, ref outputX, ref outputY, ref sum, ref outputCount);
                    }
                    else
                    {
                        // Read part of next Depth -window where we center.
                        for (int i = 0; i < DecimationDepth; i++)
                        {
                            sum += inputY[consumedFromInput++];
                        }

                        // Calculate output and advance.
                        outputY[outputCount] = sum / Depth;
                        // The window covers inputs consumed - 8 to consumed - 1, and its fifth
                        // sample gives x, e.g. inputX[4] for window 0..7.
                        outputX[outputCount] = inputX[consumedFromInput - 2 * DecimationDepth];
                        outputCount++;

                        // Moving Average.
                        for (int i = 0; i < DecimationDepth; i++)
                        {
                            // Removing the window's first two samples leaves six in sum for the
                            // next step.
                            sum -= inputY[consumedFromInput - Depth + i];
                        }
                    }
                }
            }

            // We have too few samples in input for processing.
            if (size == 0)
            {
                // There are too few samples for one output, so all input is kept, and the next
                // call rebuilds the sum from the buffer.
                for (int i = 0; i < length; i++)
                {
                    XInputBuffer.Add(inputX[i]);
                    YInputBuffer.Add(inputY[i]);
                }
                return;
            }

            // Put remaining samples in input buffer to wait for more samples.
            for (int i = XInputBuffer.Count; i < (2 * DecimationDepth + DecimationDepth); i++)
            {
                // Tops the buffer up to the six samples still in the running sum, taken from the
                // last consumed input, so that the next call's YInputBuffer.Sum() resumes that
                // window.
                XInputBuffer.Add(inputX[consumedFromInput - (2 * DecimationDepth + DecimationDepth - i)]);
                YInputBuffer.Add(inputY[consumedFromInput - (2 * DecimationDepth + DecimationDepth - i)]);
            }
            // At most one input sample is left here, because size takes half of the combined count
            // rounded down.
            for (int i = consumedFromInput; i < length; i++)
            {
                XInputBuffer.Add(inputX[i]);
                YInputBuffer.Add(inputY[i]);
            }
        }
    } // MovingAverageDecimation
} // Decimation
