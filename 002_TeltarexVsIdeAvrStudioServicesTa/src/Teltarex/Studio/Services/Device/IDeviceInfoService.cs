using Teltarex.Studio.Extensibility.Toolchain;

namespace Teltarex.Studio.Services.Device
{
	/// <summary>
	/// The IDE's device descriptions.
	/// </summary>
	public interface IDeviceInfoService
	{
		/// <summary>
		/// The device of that name, or null.
		/// </summary>
		IDevice GetDeviceFromName(string deviceName);

		/// <summary>
		/// The device whose signature is the one read from a device, or null.
		/// </summary>
		IDevice GetDeviceFromDeviceId(uint signature);

		/// <summary>
		/// The device whose JTAG id (without its version bits) is the one read, or null.
		/// </summary>
		IDevice GetDeviceFromJtagId(uint jtagId);

		Platforms GetPlatform(string deviceName);
	}
}
