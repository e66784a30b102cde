namespace Teltarex.Studio.Services
{
	/// <summary>
	/// The outcome of an operation: what went wrong (or right), how bad it is and how it ended.
	/// </summary>
	public interface IStatus
	{
		/// <summary>
		/// The number of the component that made the status.
		/// </summary>
		int ComponentId { get; }

		StatusSeverity Severity { get; }

		StatusResponse Response { get; }

		/// <summary>
		/// The technical message.
		/// </summary>
		string Message { get; }

		/// <summary>
		/// The text shown to the user; the message until set otherwise.
		/// </summary>
		string UserMessage { get; set; }

		/// <summary>
		/// The name of the module (or raw error text) the status came from.
		/// </summary>
		string ModuleName { get; }

		/// <summary>
		/// Whether the status goes to the log when reported.
		/// </summary>
		bool IsLogged { get; }

		/// <summary>
		/// True when the operation succeeded: the severity is normal.
		/// </summary>
		bool IsOk();
	}
}
