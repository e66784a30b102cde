namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	/// <summary>
	/// Receives the errors of a memory transfer of <see cref="IMemoryContext"/>.
	/// </summary>
	public interface IMemoryError
	{
	}
}
