/*
 * Buffers sample streams per channel, keeps one sample in every M, and returns them as
 * time-aligned rows. AddSamples fills each channel's queue. RemoveSamples drains as many rows as
 * the shortest active channel allows and writes 0 for inactive channels. Activating a channel with
 * SetActive empties every queue, so all channels restart together.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DataVisualizerLib.Views.Graph.UI
{
    public class ChannelSynchronizer
    {
        private readonly Queue<double>[] ChannelQueues;
        private readonly int Channels;
        private readonly bool[] IsActive;
        /// <summary>
        /// For each channel, the position within its current group of M samples, kept across
        /// AddSamples calls so thinning stays even when input arrives in small batches.
        /// </summary>
        private readonly int[] MCounters;

        private int L = 0;
        private int M = 0;

        public ChannelSynchronizer(int channels)
        {
            if (channels < 1) { throw new ArgumentException("Number of channels must be greater than 0."); }

            Channels = channels;
            ChannelQueues = new Queue<double>[channels];
            MCounters = new int[channels];
            IsActive = new bool[channels];
            for (var i = 0; i < channels; i++)
            {
                ChannelQueues[i] = new Queue<double>();
                MCounters[i] = 0;
                IsActive[i] = false;
            }
            L = M = 1;
        }

        /// <summary>
        /// Only the down factor M affects AddSamples.
        /// </summary>
        public void SetResamplingFactors(int up, int down)
        {
            L = up;
            M = down;
        }

        public void AddSamples(double[] sampels, int channel)
        {
            if (channel < 0 || channel >= Channels)
            { throw new ArgumentException("Channel index out of range."); }

            foreach (var sample in sampels)
            {
                // Only the first sample of each group of M is queued. With M = 3 and input a, b,
                // c, d, the counter goes 0→1 (a kept), 1→2, 2→3 (reset to 0), then 0→1 (d kept).
                if (MCounters[channel]++ == 0)
                {
                    ChannelQueues[channel].Enqueue(sample);
                }
                if (MCounters[channel] >= M)
                {
                    MCounters[channel] = 0;
                }
            }
        }

        public int GetCount(int channel)
        {
            if (channel < 0 || channel >= Channels)
            { throw new ArgumentException("Channel index out of range."); }
            return ChannelQueues[channel].Count;
        }

        /// <summary>
        /// Returns 0 when no channel is active, so RemoveSamples then yields no rows.
        /// </summary>
        public int MinimumChannelLength()
        {
            var min = int.MaxValue;
            for (var i = 0; i < Channels; i++)
            {
                if (IsActive[i])
                {
                    min = Math.Min(ChannelQueues[i].Count, min);
                }
            }
            if(min != int.MaxValue)
            {
                return min;
            }
            return 0;
        }

        public double[][] RemoveSamples()
        {
            var length = MinimumChannelLength();
            if (length == 0) { return (new double[0][]); }

            var samples = new double[length][];

            for ( var i = 0; i < length; i++)
            {
                samples[i] = new double[Channels];
                for (var j = 0; j < Channels; j++)
                {
                    // Every active queue holds at least length items, so Dequeue cannot run dry
                    // here. Inactive queues are never drained.
                    samples[i][j] = IsActive[j] ? ChannelQueues[j].Dequeue() : 0;
                }
            }
            return samples;
        }

        public void SetActive(int channel, bool active)
        {
            IsActive[channel] = active;
            // Clearing all queues drops earlier samples, so the new channel starts level with the
            // others.
            if (active)
            {
                for (var i = 0; i < Channels; i++)
                {
                    ChannelQueues[i].Clear();
                }
            }
        }
    }
}
