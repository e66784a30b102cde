namespace Teltarex.Studio.Services.Device
{
	/// <summary>
	/// A range of a memory operation that failed, and why.
	/// </summary>
	public class MemoryErrorRange
	{
		public MemoryErrorRange(ulong address, ulong size, string message)
		{
			Address = address;
			Size = size;
			Message = message;
		}

		public ulong Address { get; private set; }

		public ulong Size { get; private set; }

		public string Message { get; private set; }
	}
}
