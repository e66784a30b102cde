/*
 * Callback contract for IDiagnostics.GetTestList. The result arrives as a string array alongside
 * the token and the Exception.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics
{
	public interface DoneGetTestList 
	{
		void DoneGetTestList(IToken token, Exception error, String[] list);
	}
}
