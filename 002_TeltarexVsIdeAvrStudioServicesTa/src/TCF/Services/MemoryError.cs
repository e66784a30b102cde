/*
 * Holds one memory error: address, size, status and message text.
 */
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	unsafe public class MemoryError {
		public UInt64   addr;
		public UInt64   size;
		public UInt64   stat;
		public String  msg;
	}
}
