using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Target and agent discovery for TCF.
	/// </summary>
	public abstract class ILocatorConstants {
		/// <summary>
		/// Unique protocol name of the service this interface exposes.
		/// </summary>
		public const String NAME = "Locator";

		#region UDP multicast

		/// <summary>
		/// For agent discovery, agents sends UDP multicast establishing their port and Peer ID
		/// This is a default data retention period during with the agent is available (in milliseconds).
		/// </summary>
		public const int DATA_RETENTION_PERIOD = 60000;
		/// <summary>
		/// Message codes of the UDP locator protocol; these values are sent on the wire and must
		/// match the peer.
		/// </summary>
		public const int CONF_REQ_INFO = 1;
		public const int CONF_PEER_INFO = 2;
		public const int CONF_REQ_SLAVES = 3;
		public const int CONF_SLAVES_INFO = 4;

		#endregion
	}
}
