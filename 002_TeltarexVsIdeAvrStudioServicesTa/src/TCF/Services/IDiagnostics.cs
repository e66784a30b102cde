/*
 * Diagnostics service. Each of its nine methods takes a matching Done* callback interface from the
 * Diagnostics namespace and returns an IToken. Results such as echoed values, symbols, test lists
 * and stream ids reach the caller through the callback's parameters, not through the return value.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Diagnostics;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IDiagnostics : IService
	{ 
		IToken Not_implemented_command(DoneNotImplementedCommand done);
		IToken Echo(String s, DoneEcho done);
		IToken CancelTest(String contextId, DoneCancelTest done);
		IToken GetSymbol(String contextId, String symbolName, DoneGetSymbol done);
		IToken DisposeTestStream(String id, DoneDisposeTestStream done);
		IToken EchoFP(double n, DoneEchoFP done);
		IToken GetTestList(DoneGetTestList done);
		IToken CreateTestStreams(int inpBufSize, int outBufSize, DoneCreateTestStreams done);
		IToken RunTest(String name, DoneRunTest done);
	}
}
