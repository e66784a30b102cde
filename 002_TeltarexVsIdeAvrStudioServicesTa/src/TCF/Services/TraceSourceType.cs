namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	/// <summary>
	/// A source of trace data, by the number the Trace service gives it (see
	/// <see cref="ITcfTraceService.GetSupportedTraceSourceTypes"/>).
	/// </summary>
	public enum TraceSourceType
	{
	}
}
