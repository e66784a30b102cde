/*
 * Maps code addresses to source locations and source locations to addresses, filling CodeLocation
 * lists through out parameters rather than return values. It also reads object file information
 * into an ObjectFileInfo list. The address form takes a start and end address pair.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Collection = System.Collections.ObjectModel.Collection<System.Collections.Generic.Dictionary<string,object>>;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface ILineNumbers : IService
	{
		void MapAddressToSourceCode(String process_id, ulong saddr, ulong eaddr, out List<CodeLocation> ar);
		void MapSourceCodeToAddresses(String process, String file, int line, int col, out List<CodeLocation> ar);
		void GetObjectFileInfo(String objectFile, out List<ObjectFileInfo> lstObjFileInfo);
	}
}
