using System;
using Teltarex.Studio.Services.Device;

namespace Teltarex.Studio.Services
{
	/// <summary>
	/// A launch for debugging failed on the device.
	/// </summary>
	public class LaunchErrorEventArgs : EventArgs
	{
		public LaunchErrorEventArgs(IStatus status, IDevice device)
		{
			Status = status;
			Device = device;
		}

		public IStatus Status { get; private set; }

		public IDevice Device { get; private set; }
	}
}
