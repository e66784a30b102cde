using System.Collections.Generic;
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
	/// <summary>
	/// Sends commands to a remote service.
	/// </summary>
	public interface IServiceCommandHandler
	{
		/// <summary>
		/// Sends a command and reads back its return values.
		/// </summary>
		/// <typeparam name="T">The type of the return values.</typeparam>
		/// <param name="command">The command.</param>
		/// <param name="commandArguments">The command arguments.</param>
		/// <param name="returnValues">The return values.</param>
		/// <param name="status">how it went</param>
		/// <returns>if ok</returns>
		bool SendCommand<T>(string command, IEnumerable<object> commandArguments, ref T returnValues, out IStatus status);

		/// <summary>
		/// Sends a command.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <param name="commandArguments">The command arguments.</param>
		/// <param name="status">how it went</param>
		/// <returns>if ok</returns>
		bool SendCommand(string command, IEnumerable<object> commandArguments, out IStatus status);
	}
}
