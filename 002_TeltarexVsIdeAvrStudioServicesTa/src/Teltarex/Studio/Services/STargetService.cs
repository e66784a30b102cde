using System.Runtime.InteropServices;

namespace Teltarex.Studio.Services
{
	/// <summary>
	/// The key under which the IDE offers the target service.
	/// </summary>
	[Guid("5c7d7a6e-9f1b-4f0e-a1c2-3b8e6d4f2a90"), ComVisible(true)]
	public interface STargetService
	{
	}

	/// <summary>
	/// The target service as the IDE sees it.
	/// </summary>
	[ComVisible(true)]
	public interface ITargetService2
	{
		/// <summary>
		/// The target of the program being debugged, or null.
		/// </summary>
		ITarget2 GetLaunchedTarget();
	}

	/// <summary>
	/// A target as the IDE sees it.
	/// </summary>
	[ComVisible(true)]
	public interface ITarget2
	{
	}
}
