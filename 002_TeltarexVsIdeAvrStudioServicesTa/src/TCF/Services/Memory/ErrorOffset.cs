/*
 * Gives an int status and a message string for an int offset.
 */
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory
{
	public interface ErrorOffset
	{
		int GetStatus(int offset);

		String GetMessage(int offset);
	}
}
