namespace Teltarex.Studio.Services.Device
{
	/// <summary>
	/// A range of a memory operation that failed.
	/// </summary>
	public class MemoryErrorRange
	{
	}
}
