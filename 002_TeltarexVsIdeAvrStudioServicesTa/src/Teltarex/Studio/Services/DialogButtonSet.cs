namespace Teltarex.Studio.Services
{
	/// <summary>
	/// The buttons a message box offers.
	/// </summary>
	public enum DialogButtonSet
	{
		Ok,
		YesNo,
		Abort
	}
}
