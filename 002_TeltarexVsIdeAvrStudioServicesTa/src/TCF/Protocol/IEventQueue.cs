namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol
{
	/// <summary>
	/// Serialises work onto one dispatch thread; callers on that thread run immediately, so posting
	/// from inside a runnable does not defer it.
	/// </summary>
	public interface IEventQueue
	{
		/// <summary>
		/// Invoke the runnable in the dispatch thread.
		/// If this method is called in the dispatch thread, then the runnable
		/// is executed immediately (before the method returns). Otherwise, the
		/// runnable is scheduled for execution. Runnable commands are serviced
		/// in FIFO order.
		/// </summary>
		/// <param name="runnable">
		/// The runnable.
		/// </param>
		void InvokeLater(IRunnable runnable);

		/// <summary>
		/// Check is this is the dispatch thread.
		/// </summary>
		/// <returns>
		/// True if this is the dispatch thread.
		/// </returns>
		bool IsDispatchThread();

		/// <summary>
		/// Get the number of commands queued for execution.
		/// </summary>
		/// <returns>
		/// The number of the commands in a protocol queue.
		/// </returns>
		int GetCongestion();
	}

	/// <summary>
	/// Structured error from the peer, with an alternative code and its domain next to the main
	/// code.
	/// </summary>
	public interface IErrorReport
	{
		/// <summary>
		/// Get error code.
		/// </summary>
		/// <returns>
		/// The error code.
		/// </returns>
		int GetErrorCode();

		/// <summary>
		/// Get alternative code.
		/// </summary>
		/// <returns>
		/// The alt code.
		/// </returns>
		int GetAltCode();

		/// <summary>
		/// Get name of alternative code domain.
		/// </summary>
		/// <returns>
		/// The alt org.
		/// </returns>
		string GetAltOrg();

		/// <summary>
		/// Get additional attributes associated with the error report.
		/// </summary>
		/// <returns>
		/// The attributes.
		/// </returns>
		System.Collections.Generic.Dictionary<string, System.Object> GetAttributes();
	}
}
