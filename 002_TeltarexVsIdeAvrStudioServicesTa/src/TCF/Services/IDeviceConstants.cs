using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Constant names and property keys of the Device service.
	/// </summary>
	public class IDeviceConstants {
		public const string NAME= "Device";

		/*
		 * Properties of device context objects
		 * "ID": String
		 *    Device ID, unique identifier of the device.
		 * "ParentID": String
		 *    The ID of this context's parent if any, null otherwise.
		 * "ProcessID": String
		 *    The ID of this context's parent process context if any, null otherwise.
		 * "Name": String
		 *    Device name.
		 * "Mode": String
		 *    Device mode - NotConnected, Normal, Programming, Debugging.
		 *    See DEVICE_MODE_* constants.
		 * "MemoryIDs": String[]
		 *    IDs of attached memories.
		 * "Session":
		 *    Id of session that this device belongs to, or null. This must be
		 *    null when the device is not in Normal, Programming or Debugging
		 *    state. When the mode is Debugging, it must not be null.
		 */
		public const string DEVICE_PROP_ID          = "ID";
		public const string DEVICE_PROP_PARENT_ID   = "ParentID";
		public const string DEVICE_PROP_PROCESS_ID  = "ProcessID";
		public const string DEVICE_PROP_NAME        = "Name";
		public const string DEVICE_PROP_MODE        = "Mode";
		/// <summary>
		/// The key is plural on the wire, unlike the constant name, and its value is an array of
		/// memory IDs.
		/// </summary>
		public const string DEVICE_PROP_MEMORY_ID   = "MemoryIDs";
		public const string DEVICE_PROP_SESSION     = "Session";

		public const String DEVICE_MODE_NOT_CONNECTED = "NotConnected";
		/// <summary>
		/// The Normal mode is sent as "Running", not "Normal", so compare against this constant
		/// rather than the word in the mode list above.
		/// </summary>
		public const String DEVICE_MODE_NORMAL        = "Running";
		public const String DEVICE_MODE_PROGRAMMING   = "Programming";
		/// <summary>
		/// In Debugging mode the Session property must not be null.
		/// </summary>
		public const String DEVICE_MODE_DEBUGGING     = "Debugging";
	}
}
