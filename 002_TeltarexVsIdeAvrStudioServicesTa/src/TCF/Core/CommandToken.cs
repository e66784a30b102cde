using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	/// <summary>
	/// States a sent command passes through, from UNSENT through SENDING and SENT to a reply, error
	/// or failure state.
	/// </summary>
	public enum CommandState
	{
		/// <summary>
		/// The unsent
		/// </summary>
		UNSENT,		// Initial state	
		/// <summary>
		/// The sending
		/// </summary>
		SENDING,	// Connection is streaming the command message over a channel
		/// <summary>
		/// The timedout
		/// </summary>
		TIMEDOUT,	// Command was not accepted from the client
		/// <summary>
		/// The sending failed
		/// </summary>
		SENDING_FAILED,	// Connection failed to stream the command message over a channel
		/// <summary>
		/// The sent
		/// </summary>
		SENT,		// Connection sent the command message over a channel
		/// <summary>
		/// The received reply
		/// </summary>
		RECEIVED_REPLY,
		/// <summary>
		/// The received error
		/// </summary>
		RECEIVED_ERROR,
		/// <summary>
		/// The received error and reply
		/// </summary>
		RECEIVED_ERROR_AND_REPLY,
		/// <summary>
		/// The received replay error parsing
		/// </summary>
		RECEIVED_REPLAY_ERROR_PARSING,
		/// <summary>
		/// The unknown exception
		/// </summary>
		UNKNOWN_EXCEPTION,
		/// <summary>
		/// The channel closed
		/// </summary>
		CHANNEL_CLOSED,
	}

	/// <summary>
	/// Partial progress and results of a running command, given before it completes.
	/// </summary>
	public interface IIntermediateResult
	{
		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <value>
		/// The description.
		/// </value>
		string Description { get; }
		/// <summary>
		/// Gets the progress complete.
		/// </summary>
		/// <value>
		/// The progress complete.
		/// </value>
		int ProgressComplete { get; }
		/// <summary>
		/// Gets the progress total.
		/// </summary>
		/// <value>
		/// The progress total.
		/// </value>
		int ProgressTotal { get; }
		/// <summary>
		/// Gets the result.
		/// </summary>
		/// <value>
		/// The result.
		/// </value>
		object[] Result { get; }
		/// <summary>
		/// Sets the progress.
		/// </summary>
		/// <param name="description">The description.</param>
		/// <param name="progress">The progress.</param>
		void setProgress(string description, int progress);
		/// <summary>
		/// Sets the progress.
		/// </summary>
		/// <param name="description">The description.</param>
		/// <param name="progress">The progress.</param>
		/// <param name="progressTotal">The progress total.</param>
		void setProgress(string description, int progress, int progressTotal);
		/// <summary>
		/// Sets the intermediate result.
		/// </summary>
		/// <param name="obj">The object.</param>
		void setIntermediateResult(object[] obj);
		/// <summary>
		/// Sets the completed.
		/// </summary>
		void setCompleted();
	}
}
