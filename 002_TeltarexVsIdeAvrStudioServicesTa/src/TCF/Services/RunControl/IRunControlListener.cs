/*
 * Run control events. A single-context suspension gives the pc as a ulong, while a container
 * suspension gives it as a String plus the list of suspended ids. Removals come as a List of
 * Object rather than strings.
 */
using System;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.RunControl
{
	public interface IRunControlListener 
	{
		void ContextAdded(List<IRunControlContext> contexts);
		void ContextChanged(List<IRunControlContext> contexts);
		void ContextRemoved(List<Object> contextIds);
		void ContextSuspended(String context, ulong pc, String reason, Dictionary<String, Object> parms);
		void ContextResumed(String context);
		void ContainerSuspended(String context, String pc, String reason, Dictionary<String, Object> parms, List<String> suspendedIds);
		void ContainerResumed(List<String> contextIds);
		void ContextException(String context, String msg);
	}
}
