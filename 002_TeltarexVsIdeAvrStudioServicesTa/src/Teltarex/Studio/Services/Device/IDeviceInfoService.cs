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
		/// The device whose signature (device id) this is, or null.
		/// </summary>
		IDevice GetDeviceFromDeviceId(uint deviceId);

		/// <summary>
		/// The device whose JTAG id this is (version bits masked off), or null.
		/// </summary>
		IDevice GetDeviceFromJtagId(uint jtagId);

		Platforms GetPlatform(string deviceName);
	}
}
