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
		private readonly AbstractChannel requester;
		private readonly AbstractChannel target;

		public ChannelProxy(IChannel requester, IChannel target) {
			this.requester = (AbstractChannel)requester;
			this.target = (AbstractChannel)target;
			if (target == null) {
				requester.Terminate(new IOException("Cannot open channel to the redirect target"));
				return;
			}
			this.requester.proxy = this;
			this.target.proxy = this;
			requester.AddChannelListener(this);
			target.AddChannelListener(this);
		}

		internal void Forward(AbstractChannel from, byte[] msg) {
			(from == requester ? target : requester).WriteRaw(msg);
		}

		public void OnChannelOpened() {
		}

		public void OnChannelClosed(System.Exception error) {
			if (requester.GetState() != IChannelConstants.STATE_CLOSED) requester.Terminate(error);
			if (target.GetState() != IChannelConstants.STATE_CLOSED) target.Terminate(error);
		}

		public void CongestionLevel(int level) {
		}
	}
}
