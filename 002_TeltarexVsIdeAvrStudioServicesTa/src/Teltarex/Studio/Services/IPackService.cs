namespace Teltarex.Studio.Services
{
	/// <summary>
	/// The IDE's device packs.
	/// </summary>
	public interface IPackService
	{
		IDeviceManager DeviceManager { get; }
	}

	public interface IDeviceManager
	{
		/// <summary>
		/// The folder of the pack that holds the device.
		/// </summary>
		string GetPackPath(string deviceName);

		/// <summary>
		/// The prerequisites the device's pack sets, or null.
		/// </summary>
		IPrerequisiteManager GetPrerequisiteManager(string deviceName);
	}

	public interface IPrerequisiteManager
	{
		/// <summary>
		/// False when the pack needs another version of the studio.
		/// </summary>
		bool IsStudioVersionHonoured { get; }

		string PrerequisiteErrorMessage { get; }
	}
}
