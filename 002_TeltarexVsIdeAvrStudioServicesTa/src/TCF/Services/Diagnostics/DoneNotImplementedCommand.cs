/*
 * Callback contract for IDiagnostics.Not_implemented_command. Its single method carries only an
 * IToken and an Exception.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics
{
	public interface DoneNotImplementedCommand 
	{
		void DoneNotImplementedCommand(IToken token, Exception error);
	}
}
