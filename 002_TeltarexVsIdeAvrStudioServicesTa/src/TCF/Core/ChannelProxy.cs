using System.IO;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	/// <summary>
	/// Joins two channels for a Locator redirect: every message received on one is sent on the
	/// other, and when either closes the other is closed too.
	/// </summary>
	public class ChannelProxy : IChannelListener
	{
		private readonly AbstractChannel x;
		private readonly AbstractChannel y;

		public ChannelProxy(IChannel x, IChannel y) {
			this.x = (AbstractChannel)x;
			this.y = (AbstractChannel)y;
			if (y == null) {
				x.Terminate(new IOException("Cannot open channel to the redirect target"));
				return;
			}
			this.x.proxy = this;
			this.y.proxy = this;
			x.AddChannelListener(this);
			y.AddChannelListener(this);
		}

		internal void Forward(AbstractChannel from, byte[] msg) {
			(from == x ? y : x).WriteRaw(msg);
		}

		public void OnChannelOpened() {
		}

		public void OnChannelClosed(System.Exception error) {
			if (x.GetState() != IChannelConstants.STATE_CLOSED) x.Terminate(error);
			if (y.GetState() != IChannelConstants.STATE_CLOSED) y.Terminate(error);
		}

		public void CongestionLevel(int level) {
		}
	}
}
