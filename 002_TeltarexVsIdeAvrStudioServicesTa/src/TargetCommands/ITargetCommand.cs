using System;

using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands
{
	/// <summary>
	/// This is a Base interface for all the target commands.
	/// </summary>
	public interface ITargetCommand
	{
		/// <summary>
		/// Gets the interface for a TargetCommand.
		/// </summary>
		string Interface
		{
			// Names the programming interface the command applies to, reported alongside Device.
			get;
		}

		/// <summary>
		/// Gets the device type for a TargetCommand.
		/// </summary>
		string Device
		{
			get;
		}

		/// <summary>
		/// Gets or sets the Listener for the TargetCommand, which receives notifications of progress and messages.
		/// </summary>
		ITargetCmdListener Listener
		{
			// Listener may be unset; commands should not assume a listener is attached before
			// Execute.
			get;
			set;
		}

		/// <summary>
		/// This method executes the command on the target.
		/// </summary>
		/// <param name="target">Target on which the operation should proceed.</param>
		/// <returns>A <see cref="Teltarex.Studio.Services" /> object which implements <see cref="Teltarex.Studio.Services.IStatus" />. Use this object to check status of operations.</returns>
		IStatus Execute(ProgrammingTarget target);
	}

	/// <summary>
	/// Delegate function to write messages to windows.
	/// </summary>
	public delegate void LogMethodDelegate(string message);
	/// <summary>
	/// Progress callback, taking the percentage as an int; the parameter name is kept as written.
	/// The interface shows no range or call order for the value.
	/// </summary>
	public delegate void ProgressMethodDelegate(int persentage);
}
