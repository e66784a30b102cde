/*
 * Read-only symbol view delivered through DoneGetSymbol: a section name, a value held as a double,
 * and five boolean flag queries.
 */
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics
{
	public interface ISymbol 
	{
		String GetSectionName();
		double GetValue();
        bool IsUndef();
        bool IsCommon();
        bool IsGlobal();
        bool IsLocal();
        bool IsAbs();
	}
}
