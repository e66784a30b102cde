using System;
using System.Collections.Generic;


namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol
{
	/// <summary>
	/// A channel event listener. Note, event callbacks are always invoked when communication service thread is idle,
	/// user application can send out all of it's commands synchronously in event handler.
	/// </summary>
	public interface IChannelListener
	{
		/// <summary>
		/// Called when a new channel was opened.
		/// </summary>
		void OnChannelOpened();

		/// <summary>
		/// Called when a channel is closed.
		/// </summary>
		/// <param name="error">The error.</param>
		void OnChannelClosed(Exception error);

		/// <summary>
		/// Called when congestion level crosses current channel queue is changed.
		/// </summary>
		/// <param name="level">The level.</param>
		void CongestionLevel(int level); 
	}

	/// <summary>
	/// Event listener 
	/// </summary>
	public interface IEventListener
    {
        /// <summary>
        /// Invokes event listener.
        /// </summary>
        /// <param name="name">The name of the event.</param>
        /// <param name="data">The event data.</param>
        void Event(string name, byte[] data);
	}
	/// <summary>
	/// Logging service interface.
	/// </summary>
	public interface ILogger
    {
        /// <summary>
        /// Write log message.
        /// </summary>
        /// <param name="msg">The log message.</param>
        /// <param name="x">Exception to write to log.</param>
        void Log(string msg, Exception x);

		/// <summary>
		/// Logging for debugging messages.
		/// </summary>
		/// <param name="message">The debugging message.</param>
		void Debug(string message);
	}

	/// <summary>
	/// A remote or local endpoint that channels can be opened to; its ID may repeat across peers
	/// that cannot see each other.
	/// </summary>
	public interface IPeer
	{
		/// <summary>
		/// Get peer properties.
		/// </summary>
		/// <returns>
		/// The name value pair collection.
		/// </returns>
		Dictionary<string, string> GetAttributes();

		/// <summary>
		/// Get local peer ID. The ID is immutable and is unique in current
		/// topology of peers, but not unique be time. Two peers that are not
		/// visible to each other may have same ID.
		/// </summary>
		/// <returns>
		/// The ID.
		/// </returns>
		string GetID();

		/// <summary>
		/// Get local peer name. This name is used only for information purpose, but not
		/// for direct commands.
		/// </summary>
		/// <returns>
		/// The name.
		/// </returns>
		string GetName();

		/// <summary>
		/// Get local OS name.
		/// </summary>
		/// <returns>
		/// The OS name.
		/// </returns>
		string GetOSName();

		/// <summary>
		/// Get transport name.
		/// </summary>
		/// <returns>
		/// The transport name.
		/// </returns>
		string GetTransportName();

        /// <summary>
        /// Open a channel to this peer. A peer must be available already (not
        /// disconnected). If an implementation must boot the peer first, this
        /// method should return as soon as possible, the channel opening should
        /// continue in background until some timeout expires.
        /// </summary>
        /// <param name="msecsTimeout">The timeout in milliseconds.</param>
        /// <returns>The channel.</returns>
        IChannel OpenChannel(Int32 msecsTimeout);
	}

	/// <summary>
	/// Opens channels over one transport; on failure it returns null rather than throwing, so
	/// callers must check.
	/// </summary>
	public interface ITransportProvider
	{
        /// <summary>
        /// Get transport name.
        /// </summary>
        /// <returns>The transport name.</returns>
        String GetName();

        /// <summary>
        /// Open a channel with a peer, using given transport.
        /// If this operation fails, an error report is posted in a command thread
        /// and NULL value is returned.
        /// </summary>
        /// <param name="peer">The peer.</param>
        /// <param name="msecsTimeout">Not used</param>
        /// <returns>The channel.</returns>
        IChannel OpenChannel(IPeer peer, Int32 msecsTimeout);
    }

    /// <summary>
    /// All callbacks come on the dispatch thread, SetToken first; Progress may repeat before
    /// CmdResult or Terminated.
    /// </summary>
    public interface ICommandListener
    {
        /// <summary>
        /// Notification for "reply" command messages.
        /// This method is called in the dispatch thread.
        /// </summary>
        /// <param name="token">The reply token identifies the command.</param>
        /// <param name="data">The reply data.</param>
        void CmdResult(IToken token, byte[] data);

        /// <summary>
        /// Notification for "result" messages.
        /// The message can be received one or more times before command is completed.
        /// This method is called in the dispatch thread.
        /// </summary>
        /// <param name="token">The reply token identifies the command.</param>
        /// <param name="data">The result data.</param>
        void Progress(IToken token, byte[] data);

        /// <summary>
        /// A callback invoked when commmand is terminated.
        /// This method is called in the dispatch thread.
        /// </summary>
        /// <param name="token">The reply token identifies the command.</param>
        /// <param name="error">Null if all ok or exception if an error occurred.</param>
        void Terminated(IToken token, Exception error);

        /// <summary>
        /// Notification for 'token'. This is always the first message for a command.
        /// </summary>
        /// <param name="token">The token object.</param>
        void SetToken(IToken token);
    }

    /// <summary>
    /// A command server.
    /// </summary>
    public interface ICommandServer
	{
		/// <summary>
		/// Called when a command arrives.
		/// This method is called in the dispatch thread.
		/// </summary>
		/// <param name="token">
		/// The command identifier.
		/// </param>
		/// <param name="name">
		/// The command name.
		/// </param>
		/// <param name="data">
		/// The arguments.
		/// </param>
		void Command(IToken token, string name, byte[] data);
	}
}
