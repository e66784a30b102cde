namespace Teltarex.Studio.Services
{
	/// <summary>
	/// The IDE's events. One that can raise them also implements <see cref="ISupportsRaisingStudioEvents"/>.
	/// </summary>
	public interface IEventsService
	{
	}

	public interface ISupportsRaisingStudioEvents
	{
		void RaiseLaunchError(LaunchErrorEventArgs args);
	}
}
