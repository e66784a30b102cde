/*
 * Drives the static profiling helper through reflection with a fake host that accepts every
 * request. Call invokes a static method by name and Timer reads a static field. This lets the test
 * fire a sampler tick by hand and check afterwards whether a retry timer is left. The helper's
 * state is static and outlives a single test, so the test resets it before each phase.
 */
using System;
using System.Reflection;
using DataVisualizerLib;
using Xunit;

namespace Tests.DataVisualizer
{
    /// <summary>
    /// Code profiling through StudioHelper, which is internal: reached by name, with the host's
    /// service handed in as MainControl.SetStudioService hands it in.
    /// </summary>
    public class StudioHelperTests
    {
        /// <summary>
        /// Covers public and non-public statics, so a member is found whatever its access.
        /// </summary>
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Passing true makes GetType throw at once if the type cannot be found, instead of giving
        /// null.
        /// </summary>
        private static readonly Type Helper = typeof(Packet).Assembly.GetType("DataVisualizerLib.StudioHelper", true);

        private static object Call(string name, params object[] args)
        {
            return Helper.GetMethod(name, Static).Invoke(null, args);
        }

        private static object Timer(string name)
        {
            return Helper.GetField(name, Static).GetValue(null);
        }

        [Fact]
        public void AStartedSamplerIsNotLaunchedTwiceAndAStoppedOrResetOneStaysOffAcrossARun()
        {
            var host = new Host();
            Call("SetStudioService", host);
            Call("Reset");
            Call("StartSession");

            // The first launch returns 0. After the tick handler runs once, called by hand with a
            // null sender, the host has had one PC sampler start.
            Assert.Equal(0, Call("StudioLaunchPCPolling"));
            Call("attemptPCSampling_tick", null, EventArgs.Empty);
            Assert.Equal(1, host.PCStarts);
            // Once the sampler is started, a second launch returns 1 instead of starting it again.
            Assert.Equal(1, Call("StudioLaunchPCPolling"));

            Call("StudioStopPCPolling");
            // Fires the host's stop and run callbacks as a debug stop and resume would. After a
            // stop request, the run must not leave a retry timer set.
            host.Stopped();
            host.Ran();
            Assert.Null(Timer("_attemptToStartPCSamplerTimer"));

            Call("Reset");
            // The same check for OCD message printing, this time turned off by Reset rather than
            // by a stop call.
            Call("StudioLaunchOcdMessagePrintPolling");
            Call("Reset");
            host.Stopped();
            host.Ran();
            Assert.Null(Timer("_attemptToStartOcdMessagePrintSamplerTimer"));
        }

        /// <summary>
        /// A launched host that accepts every request and keeps the run and stop callbacks.
        /// </summary>
        private class Host : IStudioService
        {
            public int PCStarts;
            private OnStop _onStop;
            private OnRun _onRun;

            /// <summary>
            /// Calling these before the helper has registered its callbacks throws a
            /// NullReferenceException, since both delegates start out null.
            /// </summary>
            public void Stopped() { _onStop(); }
            public void Ran() { _onRun(); }

            public void RegisterHelp(LaunchHelp helpMe) { }
            public bool HasHelp() { return false; }
            public void F1Query(string query) { }
            public void Reset() { }
            public bool IsLaunched() { return true; }
            public int RegisterOnStopCallback(OnStop onStop) { _onStop = onStop; return 0; }
            public int RegisterOnRunCallback(OnRun onRun) { _onRun = onRun; return 0; }
            public int Run() { return 0; }
            public int Halt() { return 0; }
            public int Stop() { return 0; }
            public int SingleStep() { return 0; }
            public bool IsHalted() { return false; }
            public int StartSession() { return 0; }
            public int StopSession() { return 0; }
            public int StartDataSampler(uint address, uint length, out uint handler) { handler = 1; return 0; }
            public int StopDataSampler(uint handler) { return 0; }
            public bool HasPCSampleCapability() { return true; }
            /// <summary>
            /// Counts requests so the test can tell one start from two.
            /// </summary>
            public int StartPCSampler(int Burst) { PCStarts++; return 0; }
            public int StopPCSampler() { return 0; }
            public bool HasSPSampleCapability() { return true; }
            public int StartSPSampler() { return 0; }
            public int StopSPSampler() { return 0; }
            public int StartSleepMonitorSampler() { return 0; }
            public int StopSleepMonitorSampler() { return 0; }
            public int StartOcdMessageSampler() { return 0; }
            public int StopOcdMessageSampler() { return 0; }
            public int StartOcdMessagePrintSampler() { return 0; }
            public int StopOcdMessagePrintSampler() { return 0; }
            public int ResolveCodeLocation(uint Address, out string FileName, out string FunctionName, out int LineNumberStart, out int LineNumberEnd)
            {
                FileName = FunctionName = null;
                LineNumberStart = LineNumberEnd = 0;
                return 0;
            }
            public int HighlightCodeLocation(uint Address) { return 0; }
            public int JumpToCodeLocation(uint Address) { return 0; }
        }
    }
}
