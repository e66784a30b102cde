/*
 * Loops a channel back on itself within one process: each byte that Put stores in a ring buffer is
 * later returned by Get, and both sides block on the object's monitor until there is room or data.
 */
using System.Runtime.CompilerServices;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Core
{
	/**
	 * ChannelLoop is TCF channel implementation that uses loop back. It allows to run TCF peer
	 * communication locally within single process.
	 */
	public class ChannelLoop : StreamChannel
	{
		private int buf_inp;
		private int buf_out;
		/// <summary>
		/// Ring buffer with buf_inp as the write index and buf_out as the read index; equal indexes
		/// mean empty, and one slot always stays free, so at most 4095 bytes are held.
		/// </summary>
		private byte[] buf = new byte[4096];
		/// <summary>
		/// Set by whichever side blocks, so the other side pulses only after it makes progress
		/// while someone waits.
		/// </summary>
		private bool waiting;
		private bool closed;

		public ChannelLoop(IPeer peer) : base(peer)
		{
			this.Start(10000);
		}


        [MethodImpl(MethodImplOptions.Synchronized)]
		protected override int Get()
		{
			while (buf_inp == buf_out)
			{
				if (closed)
					return -1;
				waiting = true;
				System.Threading.Monitor.Wait(this);
			}
			int i = buf[buf_out] & 0xff;
			buf_out = (buf_out + 1) % buf.Length;
			if (waiting)
			{
				waiting = false;
				System.Threading.Monitor.PulseAll(this);
			}
			return i;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		protected override void Put(int b)
		{
			for (;;)
			{
				int i = (buf_inp + 1) % buf.Length;
				if (i != buf_out)
				{
					buf[buf_inp] = (byte)b;
					buf_inp = i;
					break;
				}
				if (closed)
					return;
				waiting = true;
				System.Threading.Monitor.Wait(this);
			}
			if (waiting)
			{
				waiting = false;
				System.Threading.Monitor.PulseAll(this);
			}
		}

        [MethodImpl(MethodImplOptions.Synchronized)]
		protected override void Flush()
		{
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		protected override void Stop()
		{
			// Once closed, Get returns -1 after the buffer is drained, and Put drops a byte it has
			// no room for.
			closed = true;
			if (waiting)
			{
				waiting = false;
				System.Threading.Monitor.PulseAll(this);
			}
		}
	}
}
