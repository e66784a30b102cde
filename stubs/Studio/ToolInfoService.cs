// Stand-in for the IDE's tool descriptions (IToolInfoService): it knows the one tool that the
// TcfBackend stand-in simulates.
using System.Collections.Generic;
using System.Linq;
using Teltarex.Studio.Services.Tool;
using TcfBackend;

namespace StudioStandIn
{
	public class ToolInfoService : IToolInfoService
	{
		private readonly IToolInfo[] _tools = {
			new ToolInfo(new UsbToolConnection(new[] { string.Format("0x{0:X4}", SimulatedTarget.UsbProductId) }, SimulatedTarget.UsbVendorId),
				SimulatedTarget.ToolType, SimulatedTarget.ToolName, "Simulated debugger and programmer", null, 0, true, true, true, true) };

		public IEnumerable<IToolInfo> GetTools()
		{
			return _tools;
		}

		public IEnumerable<IToolInfo> GetNonDetectableTools()
		{
			return _tools.Where(t => !t.Detectable);
		}

		public IEnumerable<IToolInfo> GetToolInfo(string toolType)
		{
			return _tools.Where(t => t.Type == toolType);
		}

		public IToolInfo GetToolInfoFromNameAndSerial(string toolType, string toolName, string serialNumber)
		{
			return _tools.FirstOrDefault(t => t.Type == toolType && (toolName == null || t.Name == toolName));
		}
	}
}
