using System;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol
{
	/// <summary>
	/// Channel is used for communication defined by one or more
	/// services (interface abstraction for a peer, which exposes roles). Channel interface
	/// allows to discover what services are implemented/exposed
	/// remote end.
	/// </summary>
	public interface IChannel
	{
	
		/// <summary>
		/// Get state of the channel.
		/// </summary>
		/// <returns>
		/// One of the STATE constants.
		/// </returns>
		int GetState();

		/// <summary>
		/// Remotely invoke a command on a service endpoint.
		/// This is a non-blocking operation. Messages are sent by a separate 'dispatch' thread.
		/// </summary>
		/// <param name="service">
		/// The service that should execute the command.
		/// </param>
		/// <param name="name">
		/// The name of the command.
		/// </param>
		/// <param name="args">
		/// The command arguments.
		/// </param>
		/// <param name="done">
		/// The completion listener. Must be thread safe.
		/// </param>
		/// <returns>
		/// Token that identifies the posted command.
		/// </returns>
		IToken SendCommand(IService service, string name, byte[] args, ICommandListener done);

		/// <summary>
		/// To be called by a service provider when a command result is available. 
		/// This is a non-blocking operation. Result is sent by a separate 'dispatch' thread.
		/// </summary>
		/// <param name="token">
		/// The command token
		/// </param>
		/// <param name="results">
		/// The results.
		/// </param>
		void SendResult(IToken token, byte[] results);

		/// <summary>
		/// To be called by a service provider to reject a command if a command
		/// can not be executed due to service congestion.
		/// </summary>
		/// <param name="token">
		/// The command token.
		/// </param>
		void RejectCommand(IToken token);

		/// <summary>
		/// Get the number of outgoing commands queued for this channel.
		/// </summary>
		/// <returns>
		///  The number of the commands in a protocol queue.
		/// </returns>
		int GetCongestion();

		/// <summary>
		/// Add a channl event listener.
		/// </summary>
		/// <param name="listener">The listener.</param>
		void AddChannelListener(IChannelListener listener);

		/// <summary>
		/// Remove a channl event listener.
		/// </summary>
		/// <param name="listener">The listener.</param>
		void RemoveChannelListener(IChannelListener listener);

		/// <summary>
		/// Register a command server that will process commands for a specific service.
		/// Commands that are received but are not matched by any command server, are ignored.
		/// </summary>
		/// <param name="service">
		/// A service type for the proxy.
		/// </param>
		/// <param name="listener">
		/// The command listener.
		/// </param>
		void AddCommandServer(string service, ICommandServer listener);

		/// <summary>
		/// Remove a command server that will process commands for a specific service.
		/// </summary>
		/// <param name="service">
		/// The service.
		/// </param>
		/// <param name="listener">
		/// The listener.
		/// </param>
		void RemoveCommandServer(string service, ICommandServer listener);
		
		/// <summary>
		/// Add an event listener.
		/// </summary>
		/// <param name="service">
		/// The service name.
		/// </param>
		/// <param name="listener">
		/// The event listener.
		/// </param>
		void AddEventListener(string service, IEventListener listener);

		/// <summary>
		/// Remove an event listener.
		/// </summary>
		/// <param name="service">
		/// The service.
		/// </param>
		/// <param name="listener">
		/// The listener.
		/// </param>
		void RemoveEventListener(string service, IEventListener listener);

		/// <summary>
		/// Get a peer that is created this RIO channel. 
		/// </summary>
		/// <returns>
		/// A peer.
		/// </returns>
		IPeer GetLocalPeer();

        /// <summary>
		/// Get a peer that created RIO channel.
		/// </summary>
		/// <returns>
		/// A peer.
		/// </returns>
		IPeer GetRemotePeer();
		
		/// <summary>
		/// Get the collection of the services implemented locally in this channel.
		/// </summary>
		/// <returns>
		/// The collection of strings (service names).
		/// </returns>
		ICollection<string> GetLocalServices();

		/// <summary>
		/// Get service provider implemented locally.
		/// </summary>
		/// <param name="service_name">
		/// The service.
		/// </param>
		/// <returns>
		/// Service.
		/// </returns>
		IService GetLocalService(string service_name);

		/// <summary>
		/// Get service provider implemented locally.
		/// </summary>
		/// <param name="service_interface">
		/// Local service interface.
		/// </param>
		/// <returns>
		/// Service.
		/// </returns>
		IService GetLocalService(Type service_interface);
		
		/// <summary>
		/// Get a collection of services which are implemented at the opposite end of the channel.
		/// </summary>
		/// <returns>
		/// The Collection of strings (service names).
		/// </returns>
		ICollection<string> GetRemoteServices();

		/// <summary>
		/// Get a proxy object for a service that is implemented on the opposite end of the channel.
		/// </summary>
		/// <param name="service_name">
		/// A service name.
		/// </param>
		/// <returns>
		/// A service.
		/// </returns>
		IService GetRemoteService(String service_name);

        /// <summary>
		/// Get a proxy object for a service that is implemented on the opposite end of the channel.
		/// </summary>
		/// <param name="cls">
		/// A service interface.
        /// </param>
		/// <returns>Service</returns>
        IService GetRemoteService(Type cls);

        /// <summary>
        /// Set peers' service proxies.
        /// </summary>
        /// <param name="service_interface">The service interface.</param>
        /// <param name="service_proxy">The service proxy.</param>
        void SetServiceProxy(System.Type service_interface, IService service_proxy);

		/// <summary>
		/// Close the channel with Disconnect event.
		/// </summary>
		void Close();

		/// <summary>
		/// Terminate this channel in case we got fatal error.
		/// </summary>
		/// <param name="error">
		/// The error.
		/// </param>
		void Terminate(Exception error);

		/// <summary>
		/// <para/>
		/// Redirect communication for given peer ID to current channel
		/// </summary>
		/// <param name="peer">
		/// peer ID to be redirected
		/// </param>
		void Redirect(String peer);
	}
}
