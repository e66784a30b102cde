/*
 * Extends a peer with a reused channel, a last-update timestamp and a callback that runs when its
 * channel terminates.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core
{
	public class RemotePeer : AbstractPeer
	{
		private const int StateClosed = 2;

		private bool opening;
        private IChannel peerChannel = null;
        /// <summary>
        /// Timestamp from JavaSystem.currentTimeMillis, refreshed on construction, on attribute
        /// updates and after each OpenChannel call that opens a new channel.
        /// </summary>
        private long _lastUpdateTime;
 
        public delegate void channelTerminated(RemotePeer l);
        public channelTerminated terminateCallback;

        /*
         * IDE-TCF connection timeout
         */
        public DateTime ConnectionTimeoutStart { get; set; }	

        public RemotePeer(Dictionary<String, String> attrs) : base(attrs)
        {
	        _lastUpdateTime = JavaSystem.currentTimeMillis();
		    opening = false;
		}

		public override void UpdateAttributes(Dictionary<string, string> attrs)
		{
			base.UpdateAttributes(attrs);
			_lastUpdateTime = JavaSystem.currentTimeMillis();
		}

		/**
		 * Returns the last time that this peer had been updated.
		 *
		 * @return The last time that this peer had been updated.
		 */
		public long GetLastUpdateTime()
		{
			// While OpenChannel is blocked in the base call, the peer reports the current time, so
			// it looks freshly updated during a connection attempt.
			if (opening)
				_lastUpdateTime = JavaSystem.currentTimeMillis();
			return _lastUpdateTime;
		}

		public override IChannel OpenChannel(int msecsTimeout)
		{
			// Returns the existing channel unless its state equals StateClosed (2); otherwise
			// opens a new one within msecsTimeout and keeps it in place of the old one.
			if (peerChannel != null)
			{
				if (peerChannel.GetState() != StateClosed)
					return peerChannel;
			}
			this.opening = true;
			peerChannel = base.OpenChannel(msecsTimeout);
			this.opening = false;
		    this._lastUpdateTime = JavaSystem.currentTimeMillis();
			return peerChannel;
		}

		public override void OnChannelTerminated()
		{
			base.OnChannelTerminated();
			if (terminateCallback != null) 
				terminateCallback(this);
		}
	}
}
