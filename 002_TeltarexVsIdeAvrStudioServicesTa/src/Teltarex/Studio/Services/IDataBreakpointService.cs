namespace Teltarex.Studio.Services
{
	/// <summary>
	/// The IDE's data breakpoints.
	/// </summary>
	public interface IDataBreakpointService
	{
		/// <summary>
		/// Adds a breakpoint on accesses to the location (an address or an expression).
		/// </summary>
		IDataBreakpoint AddBreakpoint(string location, DataBreakpointAccessMode accessMode);

		void Remove(string id);
	}

	public interface IDataBreakpoint
	{
		string Id { get; }
	}

	public enum DataBreakpointAccessMode
	{
		ReadAndWrite,
		ReadOnly,
		WriteOnly
	}
}
