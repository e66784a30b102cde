/*
 * Stack trace service. GetContext takes an array of ids and returns one StackTraceInfo list, while
 * GetChildren takes a single id.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{

	public interface IStackTrace : IService
	{
        List<StackTraceInfo> GetContext(String[] id);
        List<String> GetChildren(String id);		
	}
}
