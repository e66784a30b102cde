/*
 * Callback contract for IDiagnostics.CreateTestStreams. It receives a token, an Exception and two
 * id strings, inpId and outId.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics
{
	public interface DoneCreateTestStreams 
	{
		void DoneCreateTestStreams(IToken token, Exception error, String inpId, String outId);
	}
}
