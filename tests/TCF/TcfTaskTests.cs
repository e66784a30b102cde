using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Util;
using Xunit;
using TcfProtocol = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol.Protocol;

namespace Tests.TCF
{
    public class TcfTaskTests
    {
        [Fact]
        public void TaskWithATimeoutGetsAResultThatComesBeforeTheTimeout()
        {
            TcfSetup.StartProtocol();
            Assert.Equal(7, new LateSeven().Get(5000));
        }

        [Fact]
        public void FirstOutcomeOfATaskIsKept()
        {
            TcfSetup.StartProtocol();
            Assert.Equal(1, new DoneTwiceThenFailed().Get(5000));
        }

        /// <summary>
        /// Completes 100 ms after Run, well within its 2 s timeout.
        /// </summary>
        private class LateSeven : TCFTask<int>
        {
            public LateSeven() : base(2000) { }

            public override void Run()
            {
                TcfProtocol.WaitThenInvoke(100, new Run(() => Done(7)));
            }
        }

        private class DoneTwiceThenFailed : TCFTask<int>
        {
            public override void Run()
            {
                // Holds the task's monitor so a waiter sees only the outcome after all three calls.
                lock (this)
                {
                    Done(1);
                    Done(2);
                    Error(new Exception());
                }
            }
        }
    }
}
