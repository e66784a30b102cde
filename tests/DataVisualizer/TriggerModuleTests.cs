/*
 * Exercises the trigger module's edge detection, pre- and post-trigger capture, re-arming, timeout
 * mode, and its stop and single run modes, with one single-value sample per row.
 */
using System.Linq;
using DataVisualizerLib.Views.Graph.UI;
using Xunit;

namespace Tests.DataVisualizer
{
    public class TriggerModuleTests
    {
        private static double[][] Rows(double sign, params double[] values)
        {
            // Scaling by sign turns the rising-edge numbers into a mirrored falling-edge case for
            // the same test.
            return values.Select(v => new[] { sign * v }).ToArray();
        }

        [Theory]
        [InlineData(1.0)]
        [InlineData(-1.0)]
        public void EdgeAcrossTheLevelCapturesPreAndPostTriggerSamples(double sign)
        {
            var mode = sign > 0 ? TriggerModule.TriggerModes.PosEdge : TriggerModule.TriggerModes.NegEdge;
            var trigger = new TriggerModule(8, 1, mode) { TriggerLevel = sign * 5, RunMode = TriggerModule.RunModes.Run };

            trigger.AddSamples(Rows(sign, 7, 6, 5, 4));
            Assert.False(trigger.HasTriggered);
            // The edge is the step from 3 to 6 across the level 5. The earlier fall from 7 to 4 is
            // not the tested edge.
            trigger.AddSamples(Rows(sign, 3, 6, 7));
            Assert.True(trigger.HasTriggered);
            Assert.Equal(TriggerModule.RunStates.PostTrig, trigger.RunState);
            trigger.AddSamples(Rows(sign, 8, 9, 10, 11, 12));

            Assert.Equal(TriggerModule.RunStates.Stopped, trigger.RunState);
            Assert.Equal(4, trigger.GetTriggerIndex());
            // Of eight slots, three hold the samples before the crossing (5, 4, 3) and five hold 6
            // onwards. The 7 and 6 from the first call and the 11 and 12 are dropped.
            Assert.Equal(Rows(sign, 5, 4, 3, 6, 7, 8, 9, 10), trigger.GetBuffer());
        }

        [Fact]
        public void ReArmingWhilePostBufferingWaitsForANewCrossing()
        {
            var trigger = new TriggerModule(8, 1, TriggerModule.TriggerModes.PosEdge) { TriggerLevel = 5, RunMode = TriggerModule.RunModes.Run };
            trigger.AddSamples(Rows(1, 1, 6));
            Assert.True(trigger.HasTriggered);

            trigger.ReArmWhilePostBuffering();
            // 7 and 8 stay above the level without crossing it, so the re-armed trigger waits.
            // Only 2 then 6 crosses again.
            trigger.AddSamples(Rows(1, 7, 8));
            Assert.False(trigger.HasTriggered);
            Assert.Equal(TriggerModule.RunStates.PostTrigArmed, trigger.RunState);
            trigger.AddSamples(Rows(1, 2, 6));
            Assert.True(trigger.HasTriggered);
        }

        [Fact]
        public void NormalModeWaitsForAnEdgeWhileAutoModeTriggersAtOnce()
        {
            var trigger = new TriggerModule(8, 1, TriggerModule.TriggerModes.PosEdge) { TriggerLevel = 5, RunMode = TriggerModule.RunModes.Run };
            trigger.AddSamples(Rows(1, 1, 1, 1));
            Assert.False(trigger.HasTriggered);
            Assert.Equal(TriggerModule.RunStates.PreTrig, trigger.RunState);

            // With the timeout mode on, samples that never cross the level still trigger.
            trigger.TriggerTimeoutMode = true;
            trigger.AddSamples(Rows(1, 1, 1));
            Assert.True(trigger.HasTriggered);
        }

        [Fact]
        public void StopModeDropsSamplesAndASingleCaptureHoldsUntilReArm()
        {
            // No run mode is set here, and the samples of the next call are dropped, leaving the
            // buffer empty.
            var trigger = new TriggerModule(4, 1, TriggerModule.TriggerModes.PosEdge) { TriggerLevel = 5 };
            trigger.AddSamples(Rows(1, 1, 6));
            Assert.Equal(0, trigger.GetLength());

            trigger.RunMode = TriggerModule.RunModes.Single;
            trigger.AddSamples(Rows(1, 1, 6, 7, 8));
            Assert.Equal(TriggerModule.RunStates.Stopped, trigger.RunState);
            // After a single capture of four samples, later samples leave the buffer unchanged
            // until ReArm empties it.
            trigger.AddSamples(Rows(1, 9, 9));
            Assert.Equal(Rows(1, 1, 6, 7, 8), trigger.GetBuffer());

            trigger.ReArm();
            Assert.Equal(TriggerModule.RunStates.PreTrig, trigger.RunState);
            Assert.Equal(0, trigger.GetLength());
        }
    }
}
