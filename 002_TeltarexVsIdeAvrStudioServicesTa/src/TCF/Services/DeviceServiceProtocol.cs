using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Event names of the device service, sent from the agent to the host.
	/// </summary>
	unsafe public class DeviceServiceProtocol {
		//
		// Device context state has changed.
		//
		// result is array of:
		//      String messageID - ID of the message.
		//      String deviceID - ID of device context whos state changed.
		//      Boolean powered  - The device is powered.
		//
		// notofication message: 'E', <msg T/F/C>, value, NULL.
		//
		public const String POWERSTATE_CHANGED = "powerStateChanged";
		
		//
		// Reset button was pressed.
		//
		// result is empty.
		//
		// notofication message: 'R', NULL
		//
		public const String EXTERNAL_RESET = "externalReset";
	}
}
