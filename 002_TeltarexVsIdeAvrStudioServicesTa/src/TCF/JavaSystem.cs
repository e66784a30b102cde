/*
 * Gives the current UTC time as whole milliseconds since the Unix epoch.
 */
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF
{
    static class JavaSystem
    {
        public static long currentTimeMillis() {
            var dtNow = DateTime.UtcNow;
            var start = new DateTime(1970, 1, 1, 0, 0, 0);
            // Integer division drops leftover sub-millisecond ticks, so 15,000 ticks give 1 ms.
            return (dtNow - start).Ticks / TimeSpan.TicksPerMillisecond;
        }
    }
}
