namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF
{
	/// <summary>
	/// Unit of work handed to the event queue for running on the dispatch thread.
	/// </summary>
	public interface IRunnable
	{
		/// <summary>
		/// Runs this instance.
		/// </summary>
		void Run();
	}
}
