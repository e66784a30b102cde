/*
 * A peer type built from an attribute dictionary, which it passes unchanged to RemotePeer.
 */
using System.Diagnostics.CodeAnalysis;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core
{
	internal class LocalHilPeer : RemotePeer
	{
		private static int count;

		internal LocalHilPeer(System.Collections.Generic.Dictionary<string, string> attrs) : base(attrs)
		{
		}
	}
}
