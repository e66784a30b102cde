using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol {

	/// <summary>
	/// Static entry point of the protocol layer: owns the event queue, the timer list served by one
	/// dispatcher thread, the logger and the congestion monitors.
	/// </summary>
	public class Protocol {
    private static IEventQueue event_queue;
    private class TimerQueue : List<Timer> { }
    private static TimerQueue timer_queue = new TimerQueue();
    private static TimerDispatcherThread timer_dispatcher = new TimerDispatcherThread();

    /// <summary>
    /// Call once before any other member; InvokeLater, WaitThenInvoke and InvokeAndWait use
    /// event_queue directly and fail while it is null. A second call starts another dispatcher
    /// thread on the same timer list.
    /// </summary>
    public static void SetEventQueue(IEventQueue event_queue) {
        Protocol.event_queue = event_queue;
        new Internal.Services.Local.LocatorService();
        new Internal.Core.LocalPeer();
        // The name is kept in the helper, but Start always names the thread
        // "TimerDispatcherThread".
        timer_dispatcher.SetName("TCF Timer Dispatcher");
        timer_dispatcher.SetDaemon(true);
        timer_dispatcher.Start();
    }

    public static IEventQueue GetEventQueue() {
        return event_queue;
    }

    /// <summary>
    /// False before SetEventQueue, so callers can test it safely during startup.
    /// </summary>
    public static Boolean IsDispatchThread() {
        return event_queue != null && event_queue.IsDispatchThread();
    }

    public static void InvokeLater(IRunnable runnable) {
        event_queue.InvokeLater(runnable);
    }

    /// <summary>
    /// Runnables with delay 0 or less skip the timer list and go straight to the event queue. A
    /// positive delay is an offset in milliseconds from now.
    /// </summary>
    public static void WaitThenInvoke(long delay, IRunnable runnable) {
        if (delay > 0) {
            lock (timer_queue) {
                timer_queue.Add(new Timer(JavaSystem.currentTimeMillis() + delay, runnable));
                timer_queue.Sort();
	            // Wakes the dispatcher, which may be waiting on an empty list or needs to recheck
	            // the head entry.
	            Monitor.Pulse(timer_queue);
            }
        } else {
            event_queue.InvokeLater(runnable);
        }
    }
    /**
     * Invoke runnable.run() on the dispatch thread and wait until it completes.
     */
    public static void InvokeAndWait(IRunnable runnable) {
        // Runs inline on the dispatch thread; queuing and waiting there would block the only
        // thread that could run the work.
        if (event_queue.IsDispatchThread()) {
            runnable.Run();
        }
        else {
            IRunnable invokeAndWaitRunnable = new InvokeAndWaitRunnable(runnable);
            // The lock is taken before queuing and released by Monitor.Wait. The wrapper's Pulse
            // needs this same lock, so it cannot fire before the wait starts and be lost.
            lock (invokeAndWaitRunnable) {
                event_queue.InvokeLater(invokeAndWaitRunnable);
                Monitor.Wait(invokeAndWaitRunnable);
            }
        }
    }

    /// <summary>
    /// Thread wrapper that moves timers whose time has come onto the event queue.
    /// </summary>
    private class TimerDispatcherThread {
        private String name;
        private Boolean daemon;

        public void SetName(String name) {
            this.name = name;
        }

        public void SetDaemon(Boolean daemon) {
            this.daemon = daemon;
        }

        public void Start() {
            Thread thread = new Thread(Run);
            thread.Name = "TimerDispatcherThread";
            // A background thread does not keep the process alive; SetDaemon must be called before
            // Start to have effect.
            thread.IsBackground = this.daemon;
            thread.Start();
        }

        public void Run() {
            try {
                // The lock is held for the whole loop and released only inside Monitor.Wait.
                lock (timer_queue) {
                    while (true) {
                        if (timer_queue.Count == 0)
                        {
	                        Monitor.Wait(timer_queue);
                        }
                        else
                        {
	                        long timerMillis = JavaSystem.currentTimeMillis();
	                        // The list is sorted, so the head entry is the earliest due.
	                        Timer lScheduledEvent = timer_queue.First();
	                        if (lScheduledEvent.time > timerMillis)
	                        {
		                        // The wait releases the lock and ends early when WaitThenInvoke
		                        // adds a timer, which may be due sooner.
		                        Monitor.Wait(timer_queue, (int)(lScheduledEvent.time - timerMillis));
	                        }
	                        else
	                        {
		                        timer_queue.Remove(lScheduledEvent);
		                        Protocol.InvokeLater(lScheduledEvent.run);
	                        }
	                    }
                    }
                }
            }
            catch (Exception x) {
                // Any exception ends the loop and the thread; no timer fires after that.
                Protocol.Log("Exception in TCF dispatch loop", x);
	        }
        }
    }

    private sealed class StartupRunnable : IRunnable
        {
            public void Run()
            {
                new Internal.Services.Local.LocatorService();
                new Internal.Core.LocalPeer();
            }
        }

    /// <summary>
    /// Wraps a runnable so the thread waiting in InvokeAndWait is woken even when the wrapped
    /// runnable throws.
    /// </summary>
    private class InvokeAndWaitRunnable : IRunnable {

        private IRunnable runnable;

        public InvokeAndWaitRunnable(IRunnable runnable) {
            this.runnable = runnable;
        }

        public void Run() {
            try {
                runnable.Run();
            }
            finally {
                lock (this) {
	                Monitor.Pulse(this);
                }
            }
        }
    }

    /// <summary>
    /// Scheduled entry. The id comes from a shared counter and breaks ties between equal times, so
    /// no two distinct timers compare equal.
    /// </summary>
    private class Timer : IComparable<Timer> {
        public int id;
        public long time;
        public IRunnable run;

        public Timer(long time, IRunnable run) {
        {
			// The counter is incremented inside the timer_queue lock held by WaitThenInvoke.
			id = timer_cnt++;
	        this.time = time;
	        this.run = run;
        }
        }

        public int CompareTo(Timer x) {
            if (x == this) return 0;
            if (this.time < x.time) return -1;
            if (this.time > x.time) return +1;
            if (this.id < x.id) return -1;
            if (this.id > x.id) return +1;
            return 0;
        }
    }

    private static Int32 timer_cnt;

    // *** Logging and debugging ***

    private static ILogger logger;
    
    /// <summary>
    /// Synchronized static methods all lock the Protocol type, so logger calls are serialised with
    /// changes to the logger.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void SetLogger(ILogger logger) {
        Protocol.logger = logger;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Log(String msg, Exception x) {
        if (logger == null) return;
        logger.Log(msg, x);
    }
    
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Debug(String message) {
        if (logger == null) return;
        logger.Debug(message);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Debug(Exception e) {
        if (logger == null) return;
        // Only the message and stack trace are written; inner exceptions are not logged.
        logger.Debug(e.Message);
        logger.Debug(e.StackTrace);
    }
    
    /// <summary>
    /// Builds a string such as "&gt;&gt;&gt;Protocol.Log(System.String msg, System.Exception x)".
    /// The flag is named "first" but is set after the first parameter, so it adds a comma before
    /// each later one.
    /// </summary>
    private static string ToString(MethodBase b) {
        StringBuilder buf = new StringBuilder();
        buf.Append(">>>");
        buf.Append(b.DeclaringType.Name);
        buf.Append(".");
        buf.Append(b.Name);
        buf.Append("(");
        ParameterInfo[] args = b.GetParameters();
        Boolean first = false;
        foreach (ParameterInfo arg in args) {
            if (first) buf.Append(", ");
            buf.Append(arg.ToString());
            first = true;
        }
        buf.Append(")");
        return buf.ToString();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Debug(MethodBase b) {
        if (logger == null) return;
        logger.Debug(ToString(b));
    }

    /**
     * Get locator service running in local peer (no network communications involved).
     * 
     * @return null if locator service not found, otherwise proxy object implementing ILocator interface.
     */
    public static Services.ILocator GetLocator() {
        return Internal.Services.Local.LocatorService.GetLocator();
    }

    /**
     * Return array of IChannel objects representing currently active communication
     * channels between this peer and other peers.
     * Note: change in the set of channels can happen at any time.
     * @return array of objects implementing IChannel, or empty array if no channels are open.
     */
    public static IChannel[] GetOpenChannels() {
        return Internal.Core.TransportManager.GetOpenChannels();
    }

    /**
     * Add a listener for peer channel open events.
     * @param listener - a ChannelOpenListener.
     */
    public static void AddChannelOpenListener(ChannelOpenListener listener) {
        Internal.Core.TransportManager.AddChannelOpenListener(listener);
    }

    /**
     * Remove a listener for peer channel open events.
     * @param listener - a ChannelOpenListener.
     */
    public static void RemoveChannelOpenListener(ChannelOpenListener listener) {
        Internal.Core.TransportManager.RemoveChannelOpenListener(listener);
    }

    /**
     * Send broadcast message to remote TCF agents.
     * 
     * @param service_name is the name of TCF service generating the event.
     * @param event_name is the name of the event.
     * @param data is an array of binary data making the event body. The data format is defined by TCF service and the event.
     */
    public static void SendEvent(string service_name, string event_name, byte[] data)
    {
        Internal.Core.TransportManager.SendEvent(service_name, event_name, data);
    }

    public static void Sync(IRunnable done)
    {
        Internal.Core.TransportManager.Sync(done);
    }

    public interface CongestionMonitor {
        Int32 getCongestionLevel();
    }

    /// <summary>
    /// This list has no lock; add, remove and GetCongestionLevel are expected to run on one thread.
    /// </summary>
    private static List<CongestionMonitor> congestion_monitors = new List<CongestionMonitor>();

    public static void AddCongestionMonitor(CongestionMonitor monitor) {
        congestion_monitors.Add(monitor);
    }

    public static void RemoveCongestionMonitor(CongestionMonitor monitor) {
        congestion_monitors.Remove(monitor);
    }

    /**
     * Calculate current system congestion level.
     * @return - congestion level in -100 .. 100 range.
     */
    public static Int32 GetCongestionLevel()
    {
	    Int32 max = -100;
        foreach (CongestionMonitor m in congestion_monitors) {
            Int32 n = m.getCongestionLevel();
            if (n > max) max = n;
        }
        if (event_queue != null) {
            Int32 n = event_queue.GetCongestion();
            if (n > max) max = n;
        }
        if (max > 100) max = 100;
        return max;
    }

    /**
     * Register a new protocol service provider
     * @param provider the service provider instance
     */
    public static void AddServiceProvider(IServiceProvider provider) {
        Internal.Core.ServiceManager.AddServiceProvider(provider);
    }

    /**
     * Remove a protocol service provider, registered with AddServiceProvider()
     * @param provider the service provider instance
     */
    public static void RemoveServiceProvider(IServiceProvider provider) {
        Internal.Core.ServiceManager.RemoveServiceProvider(provider);
    }

    /**
     * Register a new transport provider
     * @param provider the transport provider instance
     */
    public static void AddTransportProvider(ITransportProvider provider) {
        Internal.Core.TransportManager.AddTransportProvider(provider);
    }

    /**
     * Remove a transport provider, registered with AddTransportProvider().
     * @param provider the transport provider instance
     */
	public static void RemoveTransportProvider(ITransportProvider provider) {
	    Internal.Core.TransportManager.RemoveTransportProvider(provider);
	}
	}

}
