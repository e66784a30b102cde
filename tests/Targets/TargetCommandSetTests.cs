/*
 * Checks that aborting a set of two memory writes, flash then EEPROM, reports done to its listener
 * exactly once rather than once per command.
 */
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands;
using Xunit;

namespace Tests.Targets
{
    public class TargetCommandSetTests
    {
        [Fact]
        public void AbortedSetReportsDoneOnceToItsListener()
        {
            var listener = new CountingListener();
            var set = new TargetCommandSet(new ITargetCommand[]
            {
                new WriteMemory("ISP", "ATmega328P", "flash", "a.hex", true, true),
                new WriteMemory("ISP", "ATmega328P", "eeprom", "a.eep", true, true)
            }, listener);

            // Abort is called before the set is executed, with an error status.
            set.AbortExecution(new Status(20000, StatusSeverity.Error, "failed"));
            Assert.Equal(1, listener.Done);
        }

        /// <summary>
        /// Counts ReportAsDone calls, and the other listener members do nothing.
        /// </summary>
        private class CountingListener : ITargetCmdListener
        {
            public int Done;
            public bool CancelCommandExecution { get; set; }
            public void WriteToLog(string message) { }
            public void SetPercentage(int percentage) { }
            public void ReportAsDone(IStatus status, object o) { Done++; }
        }
    }
}
