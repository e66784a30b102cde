/*
 * Runs a piece of work on the TCF dispatch thread and lets other threads block until it has an
 * outcome. Each constructor queues a runnable with Protocol.InvokeLater that calls the subclass's
 * Run, and that work ends the task through Done or Error; the first of Done, Error or Cancel fixes
 * the outcome. Those three, the Get variants and IsDone are synchronized on the task instance, and
 * completion calls Monitor.PulseAll so that waiters wake. The timeout constructor also queues a
 * Cancel after the delay, and the channel constructor attaches a listener that cancels the task
 * when the channel closes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Util {
    public abstract class TCFTask<T> : IRunnable {

	    private T result;
	    private bool done;
	    private Exception error;
	    private bool canceled;
	    private IChannel channel;
	    private IChannelListener channel_listener;

	    internal class TCFTaskRunnable : IRunnable {
		   private TCFTask<T> task;
		   
		   internal TCFTaskRunnable(TCFTask<T> task)
		   {
			  this.task = task;
		   }

			public void Run() {
		        try {
		            task.Run();
		        }
		        catch (Exception x) {
		            // An exception escaping Run becomes the task's error unless an outcome already
		            // exists, so waiters in Get are released rather than left blocking.
		            if (!task.done && task.error == null) task.Error(x);
		        }
		    }
	    }

	    internal class TCFTaskRunnableCancel : IRunnable {
		   private TCFTask<T> task;
		   
		   internal TCFTaskRunnableCancel(TCFTask<T> task)
		   {
			  this.task = task;
		   }
			public void Run() {
		        // Queued when the timeout expires, so it runs on the dispatch thread after the
		        // timeout has elapsed.
		        task.Cancel(true);
		    }
	    }

	    private class TCFTaskRunnableCancelChannel : IRunnable {
	    	
	    	private TCFTask<T> task;
	    	private IChannel channel;
	    	
	    	public TCFTaskRunnableCancelChannel(TCFTask<T> task, IChannel channel)
	    	{
	    		this.task = task;
	    		this.channel = channel;
	    	}

			public void Run() {
		        try {
		            // The channel state is checked on the dispatch thread before the listener is
		            // attached; a channel that is not open fails the task at once through the
		            // catch below.
		            if (channel.GetState() != IChannelConstants.STATE_OPEN) throw new Exception("Channel is closed");
		            task.channel = channel;
		            // The listener is registered before Run so that a close during the work
		            // cancels the task; Done, Error and Cancel each remove it again.
		            task.channel_listener = new ChannelListener(task);
		            channel.AddChannelListener(task.channel_listener);
		            task.Run();
		        }
		        catch (Exception x) {
		            if (!task.done && task.error == null) task.Error(x);
		        }
		    }
	    }

	    internal class ChannelListener : IChannelListener{
	    	
	    	private TCFTask<T> task;
	    	
	    	internal ChannelListener(TCFTask<T> task)
	    	{
	    		this.task = task;
	    	}
		    public void CongestionLevel(int level) {
		    }

		    public void OnChannelClosed(Exception error) {
		   		// A closing channel cancels the task; Cancel returns false and changes nothing if
		   		// an outcome already exists.
		   		task.Cancel(true);
		    }

		    public void OnChannelOpened() {
		    }
		}

	    public virtual void Run() {
	    }
		
	    /**
	     * Create a TCFTask not associated with a channel.
	     */
	    public TCFTask() {
	        Protocol.Protocol.InvokeLater(new TCFTaskRunnable(this));
	    }

	    /**
	     * Create a TCFTask will timeout.
	     */
	    public TCFTask(long timeout) {
	        Protocol.Protocol.InvokeLater(new TCFTaskRunnable(this));
	        Protocol.Protocol.WaitThenInvoke(timeout, new TCFTaskRunnableCancel(this));
	    }

	    /**
	     * Create a TCFTask associated with a channel. If the channel is closed while
	     * the task is still running, the task will be cancelled.
	     *
	     * @param channel - channel
	     */
	    public TCFTask(IChannel channel) {
	    	Protocol.Protocol.InvokeLater(new TCFTaskRunnableCancelChannel(this, channel));
	    }

	    [MethodImplAttribute(MethodImplOptions.Synchronized)]
	    public void Done(T result) {
	        // Ignored once the task is done, failed or cancelled, so a late reply cannot overwrite
	        // the first outcome.
	        if (canceled || IsDone()) return;
	        this.result = result;
	        done = true;
	        if (channel != null) channel.RemoveChannelListener(channel_listener);
	        Monitor.PulseAll(this);
	    }

	    [MethodImplAttribute(MethodImplOptions.Synchronized)]
	    public void Error(Exception error) {
	        // Ignored once the task is done, failed or cancelled, so the first outcome is kept.
	        if (canceled || IsDone()) return;
	        this.error = error;
	        if (channel != null) channel.RemoveChannelListener(channel_listener);
	        Monitor.PulseAll(this);
	    }

	    [MethodImplAttribute(MethodImplOptions.Synchronized)]
	    public bool Cancel(bool mayInterruptIfRunning) {
	        // Cancel is refused once an outcome exists; otherwise it stores a plain Exception so
	        // that IsDone becomes true and the Get methods report an abort.
	        if (IsDone()) return false;
	        canceled = true;
	        error = new Exception();
	        if (channel != null) channel.RemoveChannelListener(channel_listener);
	        Monitor.PulseAll(this);
	        return true;
	    }

	    [MethodImplAttribute(MethodImplOptions.Synchronized)]
	    public T Get() {
	        while (!IsDone()) Monitor.Wait(this);
	        if (error != null) {
	        	if (error is ExecutionException) throw (ExecutionException)error;
	        	if (error is ThreadInterruptedException) throw (ThreadInterruptedException)error;
	            // Other errors, including the one stored by Cancel, are wrapped with the original
	            // as the inner exception.
	            throw new ExecutionException("TCF task aborted", error);
	        }
	        return result;
	    }

	    [MethodImplAttribute(MethodImplOptions.Synchronized)]
	    public T GetE() {
	        while (!IsDone()) {
	            try {
	                Monitor.Wait(this);
	            }
	            catch (ThreadInterruptedException e) {
	                throw new Exception("TCF task interrupted", e);
	            }
	        }
	        // The stored exception is rethrown as it is, while an interruption during the wait is
	        // wrapped in a new Exception.
	        if (error != null) {
	            if (error != null) throw error;
	            throw new Exception("TCF task aborted", error);
	        }
	        return result;
	    }

	    [MethodImplAttribute(MethodImplOptions.Synchronized)]
	    public T GetIO() {
	        while (!IsDone()) {
	            try {
	                Monitor.Wait(this);
	            }
	            catch (ThreadInterruptedException e) {
	                throw new System.IO.IOException(e.Message);
	            }
	        }
	        if (error != null) {
	            // Only an IOException passes through; any other error is replaced by a new
	            // IOException that does not carry the original.
	            if (error is System.IO.IOException) throw (System.IO.IOException)error;
	            System.IO.IOException e = new System.IO.IOException("TCF task aborted");
	            throw e;
	        }
	        return result;
	    }

	    [MethodImplAttribute(MethodImplOptions.Synchronized)]
	    public T Get(long timeout) {
	        if (!IsDone()) {
	            // Waits once for up to timeout milliseconds; if there is still no outcome,
	            // TimeoutException is thrown while the task itself stays pending.
	            Monitor.Wait(this, TimeSpan.FromMilliseconds(timeout));
	            if (!IsDone()) throw new TimeoutException();
	        }
	        if (error != null) {
	            if (error is ThreadInterruptedException) throw (ThreadInterruptedException)error;
	            if (error is ExecutionException) throw (ExecutionException)error;
	            if (error is TimeoutException) throw (TimeoutException)error;
	            throw new ExecutionException("TCF task aborted", error);
	        }
	        return result;
	    }

	    [MethodImplAttribute(MethodImplOptions.Synchronized)]
	    public bool IsCancelled() {
	        return canceled;
	    }

	    [MethodImplAttribute(MethodImplOptions.Synchronized)]
	    public bool IsDone() {
	        // A stored error, including the one set by Cancel, also counts as done.
	        return error != null || done;
	    }

	    protected Exception GetError() {
	        return error;
	    }

	    protected T GetResult() {
	        return result;
	    }
    }
}
