/*
 * Told the id and int exit code of a process passed to exited.
 */
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes
{
	public interface ProcessesListener 
	{
		void exited(String process_id, int exit_code);
	}
}
