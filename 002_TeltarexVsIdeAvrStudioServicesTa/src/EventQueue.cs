/*
 * Runs queued work items one at a time, in order, on a single background thread named "TCF Event
 * Dispatch". InvokeLater appends an item and wakes the thread through the instance monitor. Start
 * must be called before anything runs. Shutdown sets a flag, wakes the thread and waits for it to
 * end. Items already queued still run before the thread exits, because work is taken before the
 * flag is checked. An exception from an item is logged and does not stop the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF;
using System.Threading;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    class EventQueue : IEventQueue, IRunnable
    {
        private readonly Thread thread;
        private bool _shutdown;
        private readonly LinkedList<IRunnable> _queue = new LinkedList<IRunnable>();

        internal EventQueue()
        {
            thread = new Thread(Run);
            // As a background thread, it does not keep the process alive if Shutdown is never
            // called.
            thread.IsBackground = true;
            thread.Name = "TCF Event Dispatch";
        }

        internal void Start()
        {
            thread.Start();
        }

        internal void Shutdown()
        {
            try
            {
                lock (this)
                {
                    _shutdown = true;
                    lock (this)
                    {
                        Monitor.PulseAll(this);
                    }
                }
                thread.Join();
            }
            catch (Exception x)
            {
                TCF.Protocol.Protocol.Log("Failed to shutdown TCF event dispatch thread", x);
            }
        }

        private void Error(Exception x)
        {
            TCF.Protocol.Protocol.Log("Unhandled exception in TCF event dispatch", x);
        }

        public void Run()
        {
            while (true)
            {
                try
                {
                    while (true)
                    {
                        lock (_queue)
                        {
                            if (_queue.Count > 0)
                                break;
                        }
                        if (_shutdown)
                            return;
                        lock (this)
                        {
                            // Checked again under the monitor that InvokeLater pulses, so a
                            // runnable queued, or a shutdown, since the check above cannot be missed.
                            lock (_queue)
                            {
                                if (_queue.Count > 0 || _shutdown)
                                    continue;
                            }
                            // Wait releases the instance monitor until InvokeLater or Shutdown
                            // pulses it.
                            Monitor.Wait(this);
                        }
                    }
                    IRunnable r;
                    lock (_queue)
                    {
                        r = _queue.First();
                        _queue.RemoveFirst();
                    }
                    // The item runs outside both locks, so it may call InvokeLater itself without
                    // blocking.
                    r.Run();
                }
                catch (Exception x)
                {
                    Error(x);
                }
            }
        }

        public void InvokeLater(IRunnable r)
        {
            // Adding work after Shutdown throws instead of queueing work that would never run.
            if (_shutdown) throw new Exception("TCF event dispatch is shutdown");
            lock (_queue)
            {
                _queue.AddLast(r);
            }
            lock (this)
            {
                Monitor.PulseAll(this);
            }
        }

        public bool IsDispatchThread()
        {
            return Thread.CurrentThread == thread;
        }

        /// <summary>
        /// Congestion is the queue length minus 100, capped at 100. For example, 0 items give -100,
        /// 150 give 50 and 500 give 100, so a negative value means the queue is below that level.
        /// </summary>
        public int GetCongestion()
        {
            lock (_queue)
            {
                int congestion = _queue.Count - 100;
                if (congestion > 100) congestion = 100;
                return congestion;
            }
        }
    }
}
