/*
 * Packages one programming request (interface, device, address space, file, and erase and verify
 * flags) and runs it on a ProgrammingTarget through Execute, which returns the resulting status.
 * An exception from Program becomes an error status that is also reported to the listener when one
 * is set.
 */
using System;
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands
{
	/// <summary>
	/// Programs a file into one memory (address space) of the device.
	/// </summary>
	public class WriteMemory : ITargetCommand
	{
		private readonly string _filePath;
		private readonly bool _erasedBeforeProgramming;
		private readonly bool _verifyAfterProgram;

		public WriteMemory(string selectedInterface, string selectedDevice, string addressSpaceName, string filePath,
			bool erasedBeforeProgramming, bool verifyAfterProgram, ITargetCmdListener listener = null)
		{
			Interface = selectedInterface;
			Device = selectedDevice;
			AddressSpaceName = addressSpaceName;
			_filePath = filePath;
			_erasedBeforeProgramming = erasedBeforeProgramming;
			_verifyAfterProgram = verifyAfterProgram;
			Listener = listener;
		}

		/// <summary>
		/// The memory written, such as "flash" or "fuses".
		/// </summary>
		public string AddressSpaceName { get; private set; }

		public string Interface { get; private set; }

		public string Device { get; private set; }

		public ITargetCmdListener Listener { get; set; }

		/// <summary>
		/// On a normal return Execute does not call the listener itself; the returned status is
		/// whatever Program set through its out parameter.
		/// </summary>
		public IStatus Execute(ProgrammingTarget target)
		{
			IStatus status;
			try
			{
				target.Program(AddressSpaceName, Interface, Device, _filePath, _erasedBeforeProgramming, _verifyAfterProgram, Listener, out status);
			}
			catch (Exception e)
			{
				// The exception is kept inside the status, and the listener below receives null as
				// its second argument.
				status = new Status(20000, StatusSeverity.Error,
					"Unexpected exception occured while executing write memory target command", e);
				if (Listener != null)
				{
					Listener.ReportAsDone(status, null);
				}
			}
			return status;
		}
	}
}
