namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Kind of trace source, sent to Trace "activate" as its number; the values are those the
	/// backend's getSupportedTraceSourceTypes reports.
	/// </summary>
	public enum TraceSourceType {
	}
}
