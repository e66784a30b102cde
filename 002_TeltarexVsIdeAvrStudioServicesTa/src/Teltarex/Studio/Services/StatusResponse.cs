namespace Teltarex.Studio.Services
{
	/// <summary>
	/// How an operation ended. The default, OK, is a success; so are Success and Recovered.
	/// </summary>
	public enum StatusResponse
	{
		OK,
		Success,
		Recovered,
		Warning,
		Cancel,
		Abort,
		Error
	}
}
