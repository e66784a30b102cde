namespace Teltarex.Studio.Services
{
	/// <summary>
	/// The icon of a message box. Scripts pass it as a number.
	/// </summary>
	public enum DialogIcon
	{
		Information,
		Question,
		Warning,
		Error,
		Configure
	}
}
