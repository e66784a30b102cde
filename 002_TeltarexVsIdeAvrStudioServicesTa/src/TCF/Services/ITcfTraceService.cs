/*
 * Trace service that looks up contexts by id, lists child ids, creates an ITcfTraceSession for a
 * target id and destroys a given session. A session activates a TraceSourceType with properties
 * and returns a String with an out IStatus. Deactivate takes a context id. A session can also be
 * cleared, and it reads trace data with a filter, a signed long start and an unsigned size.
 */
using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface ITcfTraceService : IService
	{
		ITcfTraceSession GetContext(String id);
		List<String> GetChildren(String id);
	
		ITcfTraceSession CreateSession(String targetId);

		bool DestroySession(ITcfTraceSession session);
	}

	public interface ITcfTraceSession
	{
		#region IDsp3TraceUnit Members
		
		String GetId();
		String GetParentId();
		String GetName();
		Dictionary<String, Object> GetProperties();
		bool SetProperties(Dictionary<String, Object> properties);
		String Activate(TraceSourceType source, Dictionary<String,Object> properties, out IStatus status);
		bool Deactivate(String contextId, out IStatus status);
		bool Clear();
		List<Object> GetTraceData(Dictionary<String, Object> filter, long start, ulong size);
		List<int> GetSupportedTraceSourceTypes();
		
		#endregion
	}
}
