using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Teltarex.Studio.Services;

namespace Teltarex.Studio.Utilities.Shell
{
	/// <summary>
	/// The IDE shell's objects.
	/// </summary>
	public static class ShellServices
	{
		/// <summary>
		/// The IDE's automation object, from the host's service provider; null without a host.
		/// </summary>
		public static DTE DTE()
		{
			return ATServiceProvider.GetService<SDTE, DTE>();
		}
	}
}
