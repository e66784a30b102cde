/*
 * One interface of a tool: a name, a device set by name and returned as an IDeviceContext,
 * properties and device detection.
 */
using System;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IToolInterface
	{
		String getName();
		
		IDeviceContext GetDevice();
		IDeviceContext SetDevice(String name);
		
		Dictionary<String, Object> GetProperties();
		
		void SetProperties(Dictionary<String, Object> properties);
		
		List<Dictionary<String, Object>> DetectDevices();
	}
}
