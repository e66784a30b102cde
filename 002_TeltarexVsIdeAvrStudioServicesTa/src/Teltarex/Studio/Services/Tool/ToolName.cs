namespace Teltarex.Studio.Services.Tool
{
	/// <summary>
	/// Names of tools that need special handling; tool names are matched against them.
	/// </summary>
	public static class ToolName
	{
		public const string SamIce = "SAM-ICE";
		public const string JLink = "J-Link";
		public const string Simulator = "Simulator";
		public const string AvrDragon = "AVR Dragon";
	}

	/// <summary>
	/// Names of the tool bundles (tool contexts) of the backend.
	/// </summary>
	public static class ToolBundleName
	{
		public const string Simulator = "Simulator";
	}
}
