using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// This interface should be implemented by all Programming and Debug Targets.
	/// i.e. Resources, Programming Targets and Debug Targets.
	/// </summary>
	[Guid("ba9fe7a3-e216-424e-87f9-dee001228d03"),ComVisible(true)]
	public interface ITargetService : ITargetService2
	{
		/// <summary>
		/// Gets the list of (known) tools.
		/// </summary>
		/// <returns>a list</returns>
		List<KnownTool> GetTools();

		/// <summary>
		/// Gets the list of all tools/targets.
		/// </summary>
		/// <returns>a list</returns>
		List<Target> GetTargets();

		/// <summary>
		/// Add a non detectable tool to list of all tools/targets.
		/// </summary>
		/// <param name="toolType">Type of the tool.</param>
		/// <param name="connectionType">Type of the connection.</param>
		/// <param name="serialNumber">The serial number.</param>
		/// <param name="portName">Name of the port.</param>
		void AddNonDetectableTarget(string toolType, string connectionType, string serialNumber, string portName);

		/// <summary>
		/// Remove a non detectable tool from list of all tools/targets.
		/// </summary>
		/// <param name="toolName">The name/serialnumber(port) of the tool to be removed.</param>
		void RemoveNonDetectableTarget(string toolName);

		/// <summary>
		/// Get the running DebugTarget.
		/// </summary>
		/// <returns>A single DebugTarget</returns>
		DebugTarget GetCurrentTarget();

		/// <summary>
		/// Get the launched debugtarget. There is a single background tool "runner" used for all debug sessions.
		/// This gets the target being actively debugged at the moment.
		/// </summary>
		/// <returns>Target.</returns>
		Target GetLaunchedTarget();

		/// <summary>
		/// Adds the targets changed event handler.
		/// </summary>
		/// <param name="eventHandler">The event handler.</param>
		void AddTargetsChangedEventHandler(TargetsChangedEventHandler eventHandler);

		/// <summary>
		/// Removes the targets changed event handler.
		/// </summary>
		/// <param name="eventHandler">The event handler.</param>
		void RemoveTargetsChangedEventHandler(TargetsChangedEventHandler eventHandler);
	}
}
