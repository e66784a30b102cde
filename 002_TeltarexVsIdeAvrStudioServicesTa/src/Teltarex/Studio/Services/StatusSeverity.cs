namespace Teltarex.Studio.Services
{
	/// <summary>
	/// How serious a status or an output line is.
	/// </summary>
	public enum StatusSeverity
	{
		Normal,
		Info,
		Warning,
		Error
	}
}
