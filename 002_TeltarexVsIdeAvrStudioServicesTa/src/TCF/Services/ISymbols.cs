/*
 * Symbol service that returns a SymbolInfo for an id and the ids of that context's children.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Util;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	
	public interface ISymbols : IService
	{
		SymbolInfo GetContext(String id);	
		List<String> GetChildren(String id);
	}
}
