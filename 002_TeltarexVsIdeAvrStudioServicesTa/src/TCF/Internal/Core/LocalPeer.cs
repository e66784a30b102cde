/*
 * Describes the in-process peer with fixed attributes; its transport name Loop is the one
 * TransportManager maps to a loopback channel.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core
{
	/**
	 * Implementation of local peer that uses loop channel.
	 */
	public class LocalPeer : AbstractPeer
	{
		/// <summary>
		/// Builds a new dictionary for each instance, so peers never share one attribute map.
		/// </summary>
		private static Dictionary<string, string> CreateAttributes()
		{
		    var attrs = new Dictionary<String, String>();
            attrs.Add("ID", "TCFLocal");
            attrs.Add("Name", "Local Peer");
            attrs.Add("OSName", "Windows");
            attrs.Add("TransportName", "Loop");
		    return attrs;
		}

		/**
		 * Constructor.
		 */
		public LocalPeer() 
			: base(CreateAttributes())
		{
		}
	}
}
