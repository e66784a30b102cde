/*
 * Register service that gives contexts by id, child ids and listener registration. Getm reads an
 * array of Location entries and returns a single byte array.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IRegistersService : IService
	{
		IRegistersContext GetContext(String id);
		List<String> GetChildren(String id);
        byte[] Getm(Location[] locs);

		void AddListener(IRegistersListener listener);
		void RemoveListener(IRegistersListener listener);
	}
}
