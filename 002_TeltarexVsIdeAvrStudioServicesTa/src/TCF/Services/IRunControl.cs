/*
 * Run control service that looks up an IRunControlContext by id and keeps IRunControlListener
 * registrations. Suspend, resume and terminate live on the context.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.RunControl;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IRunControl : IService
	{ 
		IRunControlContext getContext(String id);
		void addListener(IRunControlListener listener);
		void removeListener(IRunControlListener listener); 
	}
}
