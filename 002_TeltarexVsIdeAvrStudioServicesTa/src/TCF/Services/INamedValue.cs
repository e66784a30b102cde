/*
 * A name, a description and a value held as a List of char. IRegistersContext.GetNamedValues
 * returns these.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface INamedValue
	{
		List<char> GetValue();
		String GetName();
		String GetDescription();
	}
}
