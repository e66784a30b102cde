/*
 * Callback for IProcesses.getSignalList. Here Collection is an alias for a Collection of
 * string-to-object dictionaries, which carries the signal list.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Collection = System.Collections.ObjectModel.Collection<System.Collections.Generic.Dictionary<string,object>>;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes
{
	public interface DoneGetSignalList 
	{
		void doneGetSignalList(IToken token, Exception error, Collection list);
	}
}
