/*
 * Description of one memory, returned by IMemory.GetContext. It gives ids, endianness, address
 * size, name, start and end bounds, access types and properties, and has no read or write methods
 * of its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory
{
	public interface IMemoryContext
	{
		String GetID();
		String GetParentID();
		String GetProcessID();

		bool IsBigEndian();
		ulong GetAddressSize();
		String GetName();
		ulong GetStartBound();
		ulong GetEndBound();
		Collection<String> GetAccessTypes();
		Dictionary<String, Object> GetProperties();
    }
}
