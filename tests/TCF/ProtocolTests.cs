/*
 * Checks two behaviours of the protocol dispatcher after starting it: a short timed callback must
 * fire on time despite a longer one queued earlier, and 100000 back-to-back blocking invocations
 * must all complete.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using TcfProtocol = Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol.Protocol;

namespace Tests.TCF
{
    public class ProtocolTests
    {
        [Fact]
        public void ShortTimerIsNotHeldBackByALongerOneAddedFirst()
        {
            TcfSetup.StartProtocol();
            var fired = new ManualResetEventSlim();
            // This 3000 ms no-op is queued first, so if the 50 ms timer waited behind it, the
            // elapsed time would break the 1000 ms bound.
            TcfProtocol.WaitThenInvoke(3000, new Run(() => { }));
            Stopwatch watch = Stopwatch.StartNew();
            TcfProtocol.WaitThenInvoke(50, new Run(fired.Set));
            Assert.True(fired.Wait(2000));
            Assert.True(watch.ElapsedMilliseconds < 1000, watch.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void InvokeAndWaitNeverMissesTheDispatchWakeup()
        {
            TcfSetup.StartProtocol();
            int count = 0;
            // count is incremented without locking, so the total of 100000 holds only if each call
            // returns after its callback has run; a missed wakeup would stall the loop past 60
            // seconds.
            Task loop = Task.Run(() => { for (int i = 0; i < 100000; i++) TcfProtocol.InvokeAndWait(new Run(() => count++)); });
            Assert.True(loop.Wait(60000));
            Assert.Equal(100000, count);
        }
    }
}
