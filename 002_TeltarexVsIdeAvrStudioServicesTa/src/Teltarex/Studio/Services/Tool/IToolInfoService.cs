using System.Collections.Generic;

namespace Teltarex.Studio.Services.Tool
{
	/// <summary>
	/// The IDE's descriptions of the debuggers and programmers it knows.
	/// </summary>
	public interface IToolInfoService
	{
		IEnumerable<IToolInfo> GetTools();

		/// <summary>
		/// The tools that cannot be found on USB and that the user adds by hand.
		/// </summary>
		IEnumerable<IToolInfo> GetNonDetectableTools();

		/// <summary>
		/// The tools of the given type.
		/// </summary>
		IEnumerable<IToolInfo> GetToolInfo(string toolType);

		/// <summary>
		/// The tool of that type, name and serial number, or null.
		/// </summary>
		IToolInfo GetToolInfoFromNameAndSerial(string toolType, string toolName, string serialNumber);
	}
}
