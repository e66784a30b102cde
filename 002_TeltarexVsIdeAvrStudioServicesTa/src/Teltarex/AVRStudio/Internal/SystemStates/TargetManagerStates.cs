namespace Teltarex.AVRStudio.Internal.SystemStates
{
	/// <summary>
	/// States of the IDE that the target manager shares with the debug engine.
	/// </summary>
	public static class TargetManagerStates
	{
		/// <summary>
		/// Set by the debug engine while it evaluates an expression for a tooltip.
		/// </summary>
		public static bool MbIntoolTipEvaulation { get; set; }
	}
}
