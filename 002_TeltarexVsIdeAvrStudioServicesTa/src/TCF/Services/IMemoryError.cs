namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Receives the error of a memory operation; no members are called.
	/// </summary>
	public interface IMemoryError {
	}
}
