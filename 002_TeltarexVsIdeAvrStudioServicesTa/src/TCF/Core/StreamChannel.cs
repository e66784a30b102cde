/*
 * Frames a byte stream for a channel: subclasses supply raw Get and Put, and Read and Write
 * translate between channel values and bytes with an escape byte, so the markers -1 and -2 and the
 * ESC byte itself can travel in-band.
 */
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	public abstract class StreamChannel : AbstractChannel {
	
		public const int ESC = 0x03;
	    
		protected abstract int Get();
	    
	    protected abstract void Put(int n);
	
		public StreamChannel(IPeer remote_peer) : base(remote_peer) {
		}

		public StreamChannel(IPeer local_peer, IPeer remote_peer)
			: base(local_peer, remote_peer)
		{
		}

	    protected override int Read() {
	        int ch = Get();
	        if (ch < 0) return -1;
	        // Any byte other than ESC passes through unchanged; after ESC, the next byte picks the
	        // value: 0 is a literal ESC, 1 is -2, 2 is -1, a closed stream is -1, and anything
	        // else reads as 0.
	        if (ch != ESC) return ch;
	        int ch2 = Get();
	        switch (ch2) {
	            case 0:     return ESC;
	            case 1:     return -2;
	            case 2:     return -1;
	        }
	        if (ch2 < 0) return -1;
	        return 0;
	    }
	
	    protected override void Write(int n) {
	        switch (n) {
	            case -2:
	                Put(ESC);
	                Put(1);
	                break;
	            case -1:
	                Put(ESC);
	                Put(2);
	                break;
	            case ESC:
	                Put(ESC);
	                Put(0);
	                break;
	            default:
	                Put(n);
	                break;
	        }
	    }
	
	    protected override  void Write(byte[] buf) {
	        for (int i = 0; i < buf.Length; i++) {
	            // Raw buffers are escaped byte by byte, so {0x41, 0x03} goes out as 0x41, 0x03,
	            // 0x00.
	            int ch = buf[i] & 0xff;
	            Put(ch);
	            if (ch == ESC) Put(0);
	        }
	    }
	}
}
