// <summary>
//   Decimation keeping the max and the min value in a pixel. This produces the most accurate result, but
//   sometimes gives the result that has too much noise`.
// </summary>
namespace DataVisualizerLib.Views.Graph.Plots.Decimation
{
    /// <summary>
    /// Decimation keeping the max and the min value in a pixel. This produces the most accurate result, but
    /// sometimes gives the result that has too much noise`.
    /// </summary>
    public class MaxMinDecimation : Decimation
    {
        /// <summary>
        ///     Decimation function.
        /// </summary>
        /// <param name="inputX">X inputs.</param>
        /// <param name="inputY">Y inputs.</param>
        /// <param name="outputX">X outputs.</param>
        /// <param name="outputY">Y outputs.</param>
        public override void DecimateData(double[] inputX, double[] inputY, out double[] outputX, out double[] outputY)
        {
            // Append buffer before operating.
            int start = XInputBuffer.Count;
            int length = inputX.Length;

            // Each block of 2 * DecimationDepth inputs yields two outputs (its min and max), so
            // output length is half the whole-block sample count. Example: 3 buffered + 10 new =
            // 13, cut to 12, gives 6.
            int size = start + length;

            // We need a full set of samples. Calculate the getBlockSize and get rid of excess suffix.
            size -= size % (DecimationDepth * 2);
            size /= DecimationDepth;
            outputX = new double[size];
            outputY = new double[size];

            int consumedFromInput = 0;

            if (size > 0)
            {
                int samplesProcessed = 0;

                // A leftover partial block from the last call is completed with the first new
                // samples and processed on its own, since the buffer and input cannot be indexed
                // as one array.
                if (XInputBuffer.Count > 0)
                {
                    // We need a full set of samples. Chop off excess suffix.
                    double[] inX = new double[DecimationDepth * 2];
                    double[] inY = new double[DecimationDepth * 2];
                    for (int i = 0; i < start; i++)
                    {
                        inX[i] = XInputBuffer[i];
                        inY[i] = YInputBuffer[i];
                    }

                    // Cleaning buffers because the next round needs to have empty buffers.
                    XInputBuffer.Clear();
                    YInputBuffer.Clear();

                    for (int i = start; i < (DecimationDepth * 2); i++)
                    {
                        inX[i] = inputX[consumedFromInput];
                        inY[i] = inputY[consumedFromInput++];
                    }

                    int consumedFromBuffered = 0;

                    this.FindAndAddMinMaxToOutput(ref consumedFromBuffered, ref inX, ref inY, ref samplesProcessed, ref outputX, ref outputY);
                }

                // Each call consumes one block and writes two outputs, so the loop ends exactly at
                // size.
                for (; size > samplesProcessed; this.FindAndAddMinMaxToOutput(ref consumedFromInput, ref inputX, ref inputY, ref samplesProcessed, ref outputX, ref outputY))
                {
                }
            }

            // Whatever does not fill a block waits in the buffers.
            for (; consumedFromInput < length; consumedFromInput++)
            {
                XInputBuffer.Add(inputX[consumedFromInput]);
                YInputBuffer.Add(inputY[consumedFromInput]);
            }
        }

        private void FindAndAddMinMaxToOutput(
            ref int samplesConsumedFromInput, 
            ref double[] inputX, 
            ref double[] inputY, 
            ref int samplesProcessed, 
            ref double[] outputX, 
            ref double[] outputY)
        {
            double candMin = inputY[samplesConsumedFromInput];
            int minIndx = samplesConsumedFromInput;
            double candMax = inputY[samplesConsumedFromInput];
            int maxIndx = samplesConsumedFromInput;

            // Seek Max and Min.
            for (int i = 1; i < DecimationDepth * 2; i++)
            {
                if (inputY[i + samplesConsumedFromInput] < candMin)
                {
                    minIndx = i + samplesConsumedFromInput;
                    candMin = inputY[i + samplesConsumedFromInput];
                }
                if (inputY[i + samplesConsumedFromInput] > candMax)
                {
                    maxIndx = i + samplesConsumedFromInput;
                    candMax = inputY[i + samplesConsumedFromInput];
                }
            }

            // Same value in both.
            if (minIndx == maxIndx)
            {
                maxIndx++;
            }

            // Keep them in time order.
            if (minIndx < maxIndx)
            {
                outputY[samplesProcessed] = candMin;
                outputX[samplesProcessed++] = inputX[minIndx];
                outputY[samplesProcessed] = candMax;
                outputX[samplesProcessed++] = inputX[maxIndx];
            }
            else
            {
                // Out of order. Switch them.
                outputY[samplesProcessed] = candMax;
                outputX[samplesProcessed++] = inputX[maxIndx];
                outputY[samplesProcessed] = candMin;
                outputX[samplesProcessed++] = inputX[minIndx];
            }
            samplesConsumedFromInput += DecimationDepth * 2;
        }
    }
}
