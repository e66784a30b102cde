using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Teltarex.VsIde.AvrStudio.Services.BackendService
{
	/// <summary>
	/// The key under which the IDE offers the backend service.
	/// </summary>
	[Guid("0d5bd5a3-6a43-4c8e-9f3e-2f7a1b9c4e61"), ComVisible(true)]
	public interface SBackendService
	{
	}

	public delegate void BackendEventHandler(IBackend backend);

	/// <summary>
	/// The IDE's backends: the TCF servers that drive the tools.
	/// </summary>
	public interface IBackendService
	{
		IEnumerable<IBackend> Backends { get; }

		event BackendEventHandler BackendAdded;

		event BackendEventHandler BackendRemoved;

		/// <summary>
		/// The timeouts the user set, or null.
		/// </summary>
		IBackendServiceOptions BackendServiceOptions { get; }
	}

	public interface IBackendServiceOptions
	{
		/// <summary>
		/// How long, in seconds, to try reconnecting to a backend that was lost.
		/// </summary>
		int ConnectionTimeout { get; }

		/// <summary>
		/// How long, in milliseconds, to wait for the reply to a command.
		/// </summary>
		int CommunicationTimeout { get; }
	}
}
