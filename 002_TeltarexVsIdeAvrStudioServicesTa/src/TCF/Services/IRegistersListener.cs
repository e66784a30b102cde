/*
 * Register events. Added and changed contexts come as IRegistersContext lists, removals as id
 * strings, and register value changes as one id.
 */
using System;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IRegistersListener 
	{
		void ContextAdded(List<IRegistersContext> obj);

		void ContextChanged(List<IRegistersContext> obj);

		void ContextRemoved(List<String> obj);

		void RegisterChanged(String contextId);		
	}
}
