using System.Collections.Generic;

namespace Teltarex.AVRStudio.Internal.Device
{
	/// <summary>
	/// The memory types that can be programmed, by the names the tools and modules use.
	/// </summary>
	public static class MemoryTypes
	{
		private static readonly Dictionary<string, string> PresentationNames = new Dictionary<string, string>
		{
			{ "flash", "Flash" },
			{ "eeprom", "EEPROM" },
			{ "fuses", "Fuses" },
			{ "lockbits", "Lock bits" },
			{ "signatures", "Signatures" },
			{ "user_signatures", "User signature" },
			{ "boot", "Boot" },
		};

		/// <summary>
		/// The name shown to the user for the memory type (any case), or "unknown".
		/// </summary>
		public static string GetPresentationName(string memoryType)
		{
			string name;
			return memoryType != null && PresentationNames.TryGetValue(memoryType.ToLowerInvariant(), out name) ? name : "unknown";
		}
	}
}
