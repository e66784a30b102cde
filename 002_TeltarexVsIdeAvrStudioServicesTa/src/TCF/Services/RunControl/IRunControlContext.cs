/*
 * One run control context: ids, properties, capability checks, and suspend, resume and terminate
 * commands. There are two Resume overloads. One takes a mode and a ulong argument and reports an
 * out IStatus. The other takes a mode, a count and a parameter dictionary and returns only a bool.
 */
using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.RunControl
{
	public interface IRunControlContext
	{
		String GetID();

		String GetParentID();

        Dictionary<String, Object> GetProperties();

		bool IsContainer();

		bool HasState();

		bool CanSuspend();

		bool CanResume(int mode);

		bool CanCount(int mode);

		bool CanTerminate();

		bool Suspend(out IStatus status);

		bool Resume(int mode, ulong arg, out IStatus status);

		bool Resume(int mode, int count, Dictionary<String, Object> parms);

        bool Terminate(out IStatus status);

        bool SetProperties(Dictionary<String, Object> properties, out IStatus status);
	}
}
