/*
 * Service that finds device contexts by id, lists their child ids, and lists supported devices,
 * available applets and device configuration files. It notifies IDeviceServiceListener objects
 * when contexts are added, changed or removed. Additions and changes arrive as IDeviceContext
 * lists, removals only as id strings.
 */
using System;
using System.Collections.Generic;

using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface IDeviceService : IService
	{
		IDeviceContext GetContext(String id);
		List<String> GetChildren(String id);
		List<Object> GetAvailableApplets(String dev);
		List<String> GetSupportedDevices();
		String GetDeviceConfigurationFile(String deviceName);
		void AddListener(IDeviceServiceListener listener);
		void RemoveListener(IDeviceServiceListener listener);
	}

	public interface IDeviceServiceListener 
	{
		void ContextAdded(List<IDeviceContext> contexts);
		void ContextChanged(List<IDeviceContext> contexts);
		void ContextRemoved(List<String> contextIds);
	}
}
