using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands
{
	/// <summary>
	/// WriteRegisters.
	/// </summary>
	public class WriteRegisters : ITargetCommand
	{
		/// <summary>
		/// Set to null after an exception, so the list is not reused once a write has failed.
		/// </summary>
		private List<TargetRegister> _registers;

		#region ITargetCommand Members
		private ITargetCmdListener _listener;
		/// <summary>
		/// Interface
		/// </summary>
		public string Interface { get; private set; }
		/// <summary>
		/// Device
		/// </summary>
		public string Device { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="WriteRegisters" /> class.
		/// </summary>
		/// <param name="selectedInterface">The selected interface.</param>
		/// <param name="selectedDevice">The selected device.</param>
		/// <param name="registers">The registers.</param>
		/// <param name="listener">The listener.</param>
		public WriteRegisters(string selectedInterface, string selectedDevice, List<TargetRegister> registers,
			ITargetCmdListener listener = null)
		{
			Interface = selectedInterface;
			Device = selectedDevice;
			_registers = registers;
			_listener = listener;
		}

		/// <summary>
		/// Prepare command
		/// </summary>
		/// <param name="target">The programming target instance</param>
		/// <returns>true if succeeded</returns>
		public IStatus Execute(ProgrammingTarget target)
		{
			IStatus status;
			try
			{
				// The target fills status and reports to the listener itself; only the exception
				// path below reports done here.
				target.WriteRegisters(Interface, Device, _registers, _listener, out status);
			}
			catch (Exception e)
			{
				_registers = null;
				status = new Status(20000, StatusSeverity.Error,
					"Unexpected exception occured while executing write registers target command", e);
				// After an exception the target may not have reported, so done is reported here to
				// stop the listener waiting.
				if (_listener != null)
				{
					_listener.ReportAsDone(status, null);
				}
			}
			return status;
		}

		/// <summary>
		/// Related listener for this instance, this is used to notify progress and result, if any.
		/// </summary>
		/// <returns>ITargetCmdListener.</returns>
		public ITargetCmdListener Listener
		{
			get { return _listener; }
			set { _listener = value; }
		}
		#endregion
	}
}
