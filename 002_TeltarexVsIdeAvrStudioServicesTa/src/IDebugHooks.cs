using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	/// <summary>
	/// Hooks into the debug session.
	/// </summary>
	public interface IDebugHooks
	{
		/// <summary>
		/// Decides whether a breakpoint hit should be processed.
		/// </summary>
		/// <param name="adr">The breakpoint address.</param>
		/// <param name="bpId">The breakpoint id.</param>
		/// <returns><c>true</c> if the breakpoint should be processed.</returns>
		bool ShouldProcessBreakpoint(uint adr, string bpId);

		/// <summary>
		/// Called after a breakpoint has been processed.
		/// </summary>
		/// <param name="adr">The breakpoint address.</param>
		/// <param name="bpId">The breakpoint id.</param>
		void HasProcessedBreakpoint(uint adr, string bpId);

		/// <summary>
		/// Called when the target is reset.
		/// </summary>
		/// <param name="resetAddress">The reset address.</param>
		void OnReset(uint resetAddress);

		/// <summary>
		/// Called when an expression is evaluated.
		/// </summary>
		/// <param name="expression">The expression.</param>
		/// <returns>The result.</returns>
		string OnEvalExpr(string expression);

		/// <summary>
		/// Called when a debug session is launched.
		/// </summary>
		/// <param name="debugProps">The debug properties.</param>
		/// <returns>The debug properties to use.</returns>
		Dictionary<string, object> OnLaunch(Dictionary<string, object> debugProps);

		/// <summary>
		/// Called when the debugger is attached.
		/// </summary>
		/// <param name="debugProps">The debug properties.</param>
		void OnAttached(Dictionary<string, object> debugProps);

		/// <summary>
		/// Called when the target halts.
		/// </summary>
		/// <param name="address">The halt address.</param>
		/// <param name="reason">The reason.</param>
		void OnHalt(ulong address, string reason);

		/// <summary>
		/// Called when the target resumes.
		/// </summary>
		void OnResume();
	}
}
