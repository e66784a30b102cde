namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// ToolInstanceInfo....
	/// </summary>
	public interface IToolInstanceInfo
	{
		/// <summary>
		/// Gets the serial number.
		/// </summary>
		/// <value>The serial number.</value>
		string SerialNumber { get; }
		
	}
}
