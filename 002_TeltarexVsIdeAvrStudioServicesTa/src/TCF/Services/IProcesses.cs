/*
 * Processes service that mixes two calling styles. Six calls return an IToken and report through a
 * Done* interface from the processes namespace. getContext and launch answer directly, and launch
 * adds an out IStatus. Signal masks are set as two ints, dont_stop and dont_pass. start takes a
 * directory, a file, a command line array, an environment map and an attach flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.processes;
using Collection = System.Collections.ObjectModel.Collection<System.Collections.Generic.Dictionary<string,object>>;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IProcesses : IService
	{ 
		IProcessContext getContext(String id);
		IToken getChildren(String parent_context_id, bool attached_only, DoneGetChildren done);
		void addListener(ProcessesListener listener);
		void removeListener(ProcessesListener listener);
		IToken getSignalList(String context_id, DoneGetSignalList done);
		IToken getSignalMask(String context_id, DoneGetSignalMask done);
		IToken setSignalMask(String context_id, int dont_stop, int dont_pass, DoneCommand done);
		IToken signal(String context_id, long signal, DoneCommand done);
		IToken getEnvironment(DoneGetEnvironment done);
		IToken start(String directory, String file, String[] command_line, Dictionary<string,string> environment, bool attach, DoneStart done);
		String launch(String file, String deviceLaunchContext, Dictionary<string, object> launchProps, out Teltarex.Studio.Services.IStatus status);
	}
}
