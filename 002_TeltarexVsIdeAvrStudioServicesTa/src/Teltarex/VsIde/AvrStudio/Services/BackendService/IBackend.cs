namespace Teltarex.VsIde.AvrStudio.Services.BackendService
{
	/// <summary>
	/// A backend: a TCF server listening at a host and port, started and stopped by the IDE
	/// (a local one) or running elsewhere (a remote one).
	/// </summary>
	public interface IBackend
	{
		string ConnectedHost { get; }

		int ConnectedPort { get; }

		bool IsRunning { get; }

		IBackendOptions Options { get; }

		/// <summary>
		/// The peer the target service made for the backend.
		/// </summary>
		object Peer { get; set; }

		/// <summary>
		/// Raised when the backend has started.
		/// </summary>
		event BackendEventHandler StartHandler;

		/// <summary>
		/// Raised when the backend has stopped.
		/// </summary>
		event BackendEventHandler ShutDownHandler;

		void Start();

		void ShutDown();
	}

	public interface IBackendOptions
	{
		/// <summary>
		/// Whether the IDE runs the backend on this machine.
		/// </summary>
		bool IsLocalBackend { get; }
	}
}
