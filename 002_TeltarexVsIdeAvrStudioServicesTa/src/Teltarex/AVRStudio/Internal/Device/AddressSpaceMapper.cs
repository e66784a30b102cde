namespace Teltarex.AVRStudio.Internal.Device
{
	/// <summary>
	/// Maps a memory type onto the address space and memory segment type of the device
	/// description: flash, boot and user signatures are segments of the program space "prog";
	/// every other memory is an address space of its own with a segment of the same name.
	/// </summary>
	public static class AddressSpaceMapper
	{
		public static string GetValidAddressSpaceType(string memoryType)
		{
			string type = GetValidMemorySegmentType(memoryType);
			return type == "flash" || type == "boot" || type == "user_signatures" ? "prog" : type;
		}

		public static string GetValidMemorySegmentType(string memoryType)
		{
			return memoryType == null ? null : memoryType.ToLowerInvariant();
		}
	}
}
