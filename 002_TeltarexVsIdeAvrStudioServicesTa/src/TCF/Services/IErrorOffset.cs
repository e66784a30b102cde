/*
 * Looks up an int status and a message string by an int offset. It has the same shape as
 * Memory.ErrorOffset, but its method names start in lower case.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using System.IO;
using ByteBuffer = System.IO.MemoryStream;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IErrorOffset 
	{
		int getStatus(int offset);
        String getMessage(int offset);
	}
}
