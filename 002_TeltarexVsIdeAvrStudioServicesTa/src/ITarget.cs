using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// The state of a target.
	/// </summary>
	public enum TargetStateEnum
	{
		/// <summary>
		/// Tool/Target ready for communication
		/// </summary>
		Connected,
		/// <summary>
		/// Target in Error state. User intervention required.
		/// (for example, device missing from the datasheet, device firmware problems)
		/// </summary>
		Error,
		/// <summary>
		/// Programming/debugging in progress
		/// </summary>
		InUse,
		/// <summary>
		/// Application running on device is running while program/debug session is active
		/// </summary>
		Running,
		/// <summary>
		/// Breakpoint hit
		/// </summary>
		BreakpointHit,
		/// <summary>
		/// Session terminated
		/// </summary>
		Disconnected
	}

	/// <summary>
	/// Interface to determine the capabilities of any (debug or programming) target.
	/// </summary>
	public interface ITarget : ITarget2
	{
        /// <summary>
        /// Gets the tool behind the target.
        /// </summary>
        /// <value>The tool.</value>
        IKnownTool Tool { get; }

        /// <summary>
        /// Gets the state of the target.
        /// </summary>
        /// <value>The state of the target.</value>
        TargetStateEnum TargetState { get; }

		/// <summary>
		/// The user-readable ID for this target. e.g. COM11_JTAGICE2
		/// </summary>
		/// <value>The device context id.</value>
		string DeviceContextId { get; }

		/// <summary>
		/// Something to get trace on
		/// </summary>
		/// <value>The trace proxy.</value>
		ITcfTraceService TraceProxy { get; }

	}
}
