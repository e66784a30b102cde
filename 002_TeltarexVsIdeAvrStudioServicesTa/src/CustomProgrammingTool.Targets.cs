using System.Collections.Generic;
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// The custom programming tool is an external command, not a tool on the backend: it is always
	/// there, has no firmware or properties, and makes no debug or programming targets.
	/// </summary>
	public partial class CustomProgrammingTool
	{
		public string GetToolStateAsStringForToolsWindow()
		{
			return Resources.TargetStateConnected;
		}

		public bool IsAvailable()
		{
			return true;
		}

		public DebugTarget CreateDebugTarget()
		{
			return null;
		}

		public void DeleteDebugTarget(DebugTarget t)
		{
		}

		public ProgrammingTarget CreateProgrammingTarget()
		{
			return null;
		}

		public void DeleteProgrammingTarget(ProgrammingTarget t)
		{
		}

		public DebugTarget GetDebugTarget(string dev)
		{
			return null;
		}

		public ProgrammingTarget GetProgrammingTarget(string dev = null)
		{
			return null;
		}

		public bool GetToolProperties(string targetInterface, string deviceName, IDictionary<string, object> properties, out IStatus status)
		{
			status = KnownTool.OkStatus;
			return true;
		}

		public bool CheckFirmware(out IStatus status)
		{
			status = KnownTool.OkStatus;
			return true;
		}
	}
}
