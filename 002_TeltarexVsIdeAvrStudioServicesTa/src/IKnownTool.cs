using System.Collections.Generic;
using System.ComponentModel;
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Tool;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// A known tool
	/// </summary>
	public interface IKnownTool
	{
		/// <summary>
		/// Gets the unique name (tool and usbserial or comport).
		/// </summary>
		/// <value>The name.</value>
		[Category("Composition"), Description("Unique name (tool name and serial number or com port")]
		string Name { get; }

		/// <summary>
		/// Is the tool connected.
		/// </summary>
		/// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
		bool IsConnected { get; }

		/// <summary>
		/// Gets the host, if any (network address).
		/// </summary>
		/// <value>The host.</value>
		string Host { get; }

		/// <summary>
		/// Gets the port, if any (usb or tty)
		/// </summary>
		/// <value>The port.</value>
		string Port { get; }

		/// <summary>
		/// Gets the tool serial number.
		/// </summary>
		/// <value>The tool serial number.</value>
		string ToolSerialNumber { get; }

		/// <summary>
		/// Gets the attached ICE, if any.
		/// </summary>
		/// <value>The attached ICE.</value>
		[Category("Composition"), Description("The attached ICE.")]
		IToolInfo ToolInfo { get;  }

        /// <summary>
        /// If not a USB connected device, how do we know if it is available?
        /// </summary>
        /// <value><c>true</c> if this instance is on USB list; otherwise, <c>false</c>.</value>
        bool IsOnUsbList { get; set; }

		/// <summary>
		/// Gets the tool protocol instance
		/// </summary>
		/// <value>The tool context.</value>
		IToolContext ToolContext { get; }

        /// <summary>
        /// Gets the tool name
        /// </summary>
        [Category("Composition"), Description("The tool type's name")]
		string ToolName { get; }

		/// <summary>
		/// Gets a string describing my state.
		/// </summary>
		/// <returns>a string</returns>
		string GetToolStateAsStringForToolsWindow();

		/// <summary>
		/// Is the known tool available.
		/// i.e. can it be connected to
		/// </summary>
		/// <returns><c>true</c> if this instance is available; otherwise, <c>false</c>.</returns>
		bool IsAvailable();

		/// <summary>
		/// Creates a debug target.
		/// </summary>
		/// <returns>DebugTarget.</returns>
		DebugTarget CreateDebugTarget();

		/// <summary>
		/// Deletes the debug target.
		/// </summary>
		/// <param name="t">The t.</param>
		void DeleteDebugTarget(DebugTarget t);

		/// <summary>
		/// Creates a programming target.
		/// </summary>
		/// <returns>ProgrammingTarget.</returns>
		ProgrammingTarget CreateProgrammingTarget();

		/// <summary>
		/// Deletes the programming target.
		/// </summary>
		/// <param name="t">The t.</param>
		void DeleteProgrammingTarget(ProgrammingTarget t);

		/// <summary>
		/// Gets the current debug target on this tool.
		/// </summary>
		/// <param name="dev">The dev.</param>
		/// <returns>DebugTarget.</returns>
		DebugTarget GetDebugTarget(string dev);

		/// <summary>
		/// Gets the current programming target on this tool.
		/// </summary>
		/// <param name="dev">The dev.</param>
		/// <returns>ProgrammingTarget.</returns>
		ProgrammingTarget GetProgrammingTarget(string dev = null);

		/// <summary>
		/// Gets the COMET system. Can return NULL when not connected!
		/// </summary>
		/// <value>The peer.</value>
		ASOPeer peer { get; }

		/// <summary>
		/// Gets the underlying tool SDK: different for each tool.
		/// </summary>
		/// <value>The tool SDK.</value>
		ToolSDK ToolSdk { get; }

		/// <summary>
		/// Gets HTTP connection info for the tool, if any
		/// </summary>
		/// <returns>It connected; otherwise <c>null</c>.</returns>
		Connection ToolConnection { get; }

        /// <summary>
        /// Get a copy of target properties.
        /// Caller can modify the copy.
        /// </summary>
        /// <param name="targetInterface">The interface, or null for all interfaces</param>
        /// <param name="deviceName">The device, or null for all devices</param>
        /// <param name="properties">the dictionary</param>
        /// <param name="status">how it went</param>
        /// <returns>if ok</returns>
        bool GetToolProperties(string targetInterface, string deviceName, IDictionary<string, object> properties, out IStatus status);
		
        /// <summary>
        /// Check firmware validity.
        /// should never be called on the main READ loop!
        /// </summary>
        /// <param name="status">how it went</param>
        /// <returns>if ok</returns>
        bool CheckFirmware(out IStatus status);
	}
}
