using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol
{
    /// <summary>
    /// Called only for client-side channels; the server side is notified through each service's own
    /// OnChannelOpen.
    /// </summary>
    public interface ChannelOpenListener
	{
		/// <summary>
		/// Called when new channel is created to connect a client.
		/// Note: there is no callback when channel is created for a server. 
		/// Instead each service provider has OnChannelOpen() method. 
		/// </summary>
		/// <param name="channel">
		/// The channel.
		/// </param>
		void OnChannelOpen(IChannel channel);
	}

	/// <summary>
	///  Token identifies a command by unique (within the channel) 64-bit integer.
	///  When all commands in an application are serial, the token can be zero.
	///  Note that a token is not an ID of the running command, as such ID can be
	///  re-used in next/parallel command.
	/// </summary>
	public interface IToken
    {
        /// <summary>
        /// Cancel a command.
        /// </summary>
        /// <returns>
        /// False if the command is already completed.
        /// </returns>
        bool Cancel();
    }

    /// <summary>
    /// Base for every service reachable through a channel; GetName identifies it on both ends.
    /// </summary>
    public interface IService
	{
		/// <summary>
		/// <para/>
		/// get a service implemented by the channel
		/// </summary>
		/// <returns>
		/// name
		/// </returns>
		string GetName();
	}

	/// <summary>
	/// Makes local service implementations and remote proxies for a given channel.
	/// </summary>
	public interface IServiceProvider
    {
        /// <summary>
        /// Gets the local services.
        /// </summary>
        /// <returns>
        /// Service
        /// </returns>
        /// <param name="channel">
        /// The channel.
        /// </param>
        IService[] GetLocalService(IChannel channel);

		/// <summary>
		/// Gets the local service.
		/// </summary>
		/// <returns>
		/// Service provider
		/// </returns>
		/// <param name="channel">The channel.</param>
		/// <param name="service_name">Name of the service.</param>
		IService GetServiceProxy(IChannel channel, String service_name);
	}
}
