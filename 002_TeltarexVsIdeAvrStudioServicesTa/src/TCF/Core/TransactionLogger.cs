/*
 * Keeps per-command timing statistics keyed by service plus message. Under a lock it updates the
 * count, minimum, maximum, running average and timeout count, and calls FlushToFile on every
 * twentieth entry counted across all keys.
 */
using System;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
    public class TransactionLogger
    {

        public struct TransactionLogEntry
        {
            public ulong Count;
            public double Min;
            public double Max;
            public double Average;
            public string Message;
            public string Service;
            public double Frequency;

            public int TimedOut;
        }

        Dictionary<string, TransactionLogEntry> _log = new Dictionary<string, TransactionLogEntry>();

        ulong TransactionCounter = 0;

        public void AddEntry(string message, string service, TimeSpan duration, bool timedOut)
        {
            string key = service + message;

            lock (this)
            {

                TransactionLogEntry tl;
                if (_log.ContainsKey(key))
                    tl = _log[key];
                else
                {
                    tl = new TransactionLogEntry();
                    tl.Count = 0;
                    tl.Max = 0;
                    // Starts above any realistic duration so the first sample becomes the minimum.
                    tl.Min = UInt32.MaxValue;
                    tl.Average = 0;
                    tl.Service = service;
                    tl.Message = message;
                    _log.Add(key, tl);
                }

                tl.Count++;
                this.TransactionCounter++;
                if (duration.TotalMilliseconds < tl.Min)
                    tl.Min = duration.TotalMilliseconds;
                if (duration.TotalMilliseconds > tl.Max)
                    tl.Max = duration.TotalMilliseconds;
                // Incremental mean that needs no stored samples: durations of 10 then 30 ms give
                // 0+(10-0)/1=10, then 10+(30-10)/2=20.
                tl.Average = tl.Average + (duration.TotalMilliseconds - tl.Average) / (tl.Count);
                if (timedOut)
                    tl.TimedOut++;

                // TransactionLogEntry is a struct, so tl is a copy; writing it back is what stores
                // the updated values.
                _log[key] = tl;

                if (this.TransactionCounter % 20 == 0)
                    this.FlushToFile();
            }
        }

        public void FlushToFile()
        {
        }

        public TransactionLogger()
        {
        }

    }
}
