namespace Teltarex.Studio.Services
{
	/// <summary>
	/// Facts about the studio installation.
	/// </summary>
	public interface IStudioInfoService
	{
		/// <summary>
		/// The folder of the IronPython library that scripts import from.
		/// </summary>
		string IronPythonLibPath { get; }
	}
}
