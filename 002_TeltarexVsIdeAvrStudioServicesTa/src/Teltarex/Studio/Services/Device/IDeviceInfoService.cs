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

		Platforms GetPlatform(string deviceName);
	}
}
