/*
 * Byte stream service keyed by a device string. subscribe and unsubscribe return a bool, read
 * fills an array passed by ref, and write sends a given size of bytes.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;


namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IStream : IService
	{
        bool subscribe (String device);
		void read (String device, uint size, ref byte[] data);
        void write(String device, uint size, byte[] data);
        bool unsubscribe (String device);
	}
}
