using System;
using System.IO;

namespace Teltarex.VsIde.AvrStudio.Utils
{
	/// <summary>
	/// Where the studio keeps its files.
	/// </summary>
	public static class Installation
	{
		/// <summary>
		/// The folder of the device cache (the device summary), under the user's local
		/// application data.
		/// </summary>
		public static string GetDevicesCacheDirectory()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Teltarex", "Studio", "DeviceCache");
		}
	}
}
