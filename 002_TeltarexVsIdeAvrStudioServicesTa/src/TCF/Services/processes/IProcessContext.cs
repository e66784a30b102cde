/*
 * One process: ids and name, attached and can-terminate queries, properties, attach, detach and
 * terminate actions, and the id of its run control context.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes
{
	public interface IProcessContext
	{
		String getID(); 
		String getParentID();
		String getName();	
		bool isAttached();
		bool canTerminate();
		Dictionary<String, Object> getProperties();
		bool attach();
		bool detach();
		bool terminate();
		String getRunControlContextID();
	}
}
