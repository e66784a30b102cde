namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// State of a tool.
	/// </summary>
	public enum ToolState
	{
		/// <summary>
		/// Connected.
		/// </summary>
		Connected,
		/// <summary>
		/// Disconnected.
		/// </summary>
		Disconnected,
		/// <summary>
		/// Firmware updation in progress...
		/// </summary>
		FWUpdationInProgress
	}
}
