using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands
{
	/// <summary>
	/// A sequential set of target commands.
	/// </summary>
	public class TargetCommandSet : ITargetCmdListener
	{
		/// <summary>
		/// Share of the overall 100 percent given to one command, e.g. 4 queued commands give 25.0
		/// each.
		/// </summary>
		private readonly double percentPerCommand;
		private int completedCommands;
		private readonly IList<KeyValuePair<ITargetCommand, ITargetCmdListener>> commandQueue = new List<KeyValuePair<ITargetCommand, ITargetCmdListener>>();

		/// <summary>
		/// Create a new set of target commands.
		/// </summary>
		/// <param name="commandQueue">The initial command queue. </param>
		/// <param name="listener">The listener related with this command set.</param>
		public TargetCommandSet(IEnumerable<ITargetCommand> commandQueue, ITargetCmdListener listener)
		{
			// The outer listener receives aggregate progress, log text, cancellation and the final
			// done report.
			Listener = listener;

			// A null queue yields an empty set; percentPerCommand then falls back to 100.
			if (commandQueue != null)
			{
				// Each command's own listener is kept beside it so per-command progress and
				// failures still reach it after this set takes over as the command's listener.
				foreach (var command in commandQueue)
				{
					// Store the command together with its current listener
					this.commandQueue.Add(new KeyValuePair<ITargetCommand, ITargetCmdListener>(command, command.Listener));

					// Set current command set as command listener
					command.Listener = this;

					// The first non-empty interface and device among the commands name the whole
					// set; later differing values are ignored.
					if (string.IsNullOrEmpty(this.Interface) && !string.IsNullOrEmpty(command.Interface))
					{
						this.Interface = command.Interface;
					}

					if (string.IsNullOrEmpty(this.Device) && !string.IsNullOrEmpty(command.Device))
					{
						this.Device = command.Device;
					}
				}
			}

			// Computed after the queue is filled, because it divides by the final command count.
			this.percentPerCommand = this.CalculatePercentPerCommand();
		}

		#region ITargetCommand Members
		/// <summary>
		/// Interface
		/// </summary>
		public string Interface { get; private set; }
		/// <summary>
		/// Device
		/// </summary>
		public string Device { get; private set; }
		/// <summary>
		/// The listener related with this command set
		/// </summary>
		public ITargetCmdListener Listener { get; private set; }
		/// <summary>
		/// Cancellation lives on the outer listener, so cancelling there stops every command in the
		/// set.
		/// </summary>
		public bool CancelCommandExecution
		{
			get { return Listener != null && Listener.CancelCommandExecution; }
			set { if (Listener != null) Listener.CancelCommandExecution = value; }
		}
		#endregion

		/// <summary>
		/// Gets the next target command.
		/// </summary>
		/// <value>The next.</value>
		public ITargetCommand NextCommand
		{
			// The queue head is the next command; commands are removed as they are loaded, so
			// index 0 is always the next one.
			get { return HasNextCommand() ? commandQueue[0].Key : null; } 
		}

		/// <summary>
		/// Gets the previous target command.
		/// </summary>
		/// <value>The previous.</value>
		public ITargetCommand PreviousCommand
		{
			// The current command counts as previous once ExecuteNextCommand has returned.
			get { return CurrentCommand; }
		}

		private ITargetCommand CurrentCommand { get; set; }
		private ITargetCmdListener CurrentCommandListener { get; set; }

		/// <summary>
		/// Determines whether [has next command].
		/// </summary>
		/// <returns><value >true</value> if [has next command]; otherwise, <value >false</value>.</returns>
		public bool HasNextCommand()
		{
			return commandQueue.Count > 0;
		}

		/// <summary>
		/// Executes the next command.
		/// </summary>
		/// <param name="target">The programming target to execute the command on.</param>
		/// <param name="status">A status message...</param>
		/// <returns><value >true</value> if command list was active; Otherwise, <value >false</value>.</returns>
		public bool ExecuteNextCommand(ProgrammingTarget target, out IStatus status)
		{
			if (HasNextCommand())
			{
				// Loading removes the command from the queue, so HasNextCommand answers for the
				// commands after it.
				LoadNextCommand();
				status = CurrentCommand.Execute(target);
				// Forces the finished command to report 100 percent before the completed count is
				// raised; the order matters because SetPercentage adds completed commands to the
				// current share.
				SetPercentage(100);
				completedCommands++;
				WriteToLog("\n");

				// A command that finished OK while cancellation was requested is turned into a
				// logged warning, which also stops the rest of the set.
				if (status.IsOk() && CancelCommandExecution)
				{
					status = new Status(status.ComponentId, StatusResponse.Warning, "Operation cancelled");
					((Status)status).IsLogged = true;
				}
			}
			else
			{
				// Calling past the end is an error, not a no-op.
				status = new Status(20000, StatusSeverity.Error, "Tried to execute past command list.");
			}

			// On any failure the remaining commands are drained and reported as done so listeners
			// are not left waiting.
			if (!status.IsOk())
			{
				IStatus s = status;
				// A non-warning failure is replaced by a generic unlogged warning for the skipped
				// commands; a warning such as a cancel is passed on unchanged.
				if (s.Response != StatusResponse.Warning)
				{
					s = new Status(20000, StatusResponse.Warning, "Execution stopped because of previous command failure");
					((Status)s).IsLogged = false;
				}
				while (CurrentCommand != null)
				{
					ReportAsDone(s, null);
					LoadNextCommand();

					if (CurrentCommand != null)
					{
						SetPercentage(100);
						completedCommands++;
					}
				}
			}
			return status.IsOk();
		}

		/// <summary>
		/// Writes to log.
		/// </summary>
		/// <param name="message">The message.</param>
		public void WriteToLog(string message)
		{
			if (Listener != null)
			{
				Listener.WriteToLog(message);
			}
		}

		/// <summary>
		/// Sets the percentage.
		/// </summary>
		/// <param name="percentage">The percentage.</param>
		public void SetPercentage(int percentage)
		{
			if (CurrentCommandListener != null) CurrentCommandListener.SetPercentage(percentage);
			// Calculate percentage completed
			if (Listener != null)
			{
				// Example with 4 commands (25.0 each), 2 completed and the current at 50 percent:
				// 50 + round(12.5) = 50 + 12 (banker's rounding) = 62.
				int percentFromCompleted = (int)Math.Round((percentPerCommand * completedCommands));
				int percentFromCurrent = (int)Math.Round((percentPerCommand / 100) * percentage);
				Listener.SetPercentage(percentFromCompleted + percentFromCurrent);
			}
		}

		/// <summary>
		/// Reports as done.
		/// </summary>
		/// <param name="status">The status.</param>
		/// <param name="o">The custom data associated with this opeation</param>
		public void ReportAsDone(IStatus status, object o)
		{
			// A command's own listener hears only failures here; success reaches it directly from
			// the command.
			if (CurrentCommandListener != null && !status.IsOk()) CurrentCommandListener.ReportAsDone(status, o);
			// The outer listener gets done only once the queue is empty, i.e. after the last
			// command.
			if (Listener != null && !HasNextCommand()) Listener.ReportAsDone(status, o);
		}

		/// <summary>
		/// Aborts command execution and reports the remaining commands as done.
		/// </summary>
		/// <param name="reason">he reason.</param>
		public void AbortExecution(IStatus reason)
		{
			SetPercentage(100);
			string reasonMsg;
			if (reason == null || string.IsNullOrEmpty(reason.Message))
			{
				reasonMsg = string.Format("Execution of command canceled because of previous command failure");
			}
			else
			{
				reasonMsg = string.Format("Execution of command canceled because of previous command failure: \n\n{0}",
					reason.Message);
			}
			IStatus status = new Status(20000, StatusResponse.Warning, reasonMsg);
			// If nothing has run yet, the first queued command is loaded so it is reported too.
			if (CurrentCommand == null && HasNextCommand()) LoadNextCommand();
			// Clear the queue
			while (CurrentCommand != null)
			{
				SetPercentage(100);
				completedCommands++;

				// Cancel running command
				if (CurrentCommandListener != null)
				{
					// Done with this task.
					CurrentCommandListener.ReportAsDone(status, null);
				}
				
				LoadNextCommand();
			}

			// Done with this command list.
			if (Listener != null) Listener.ReportAsDone(reason, null);
		}

		private double CalculatePercentPerCommand()
		{
			double percentage;
			if (commandQueue.Count > 0)
			{
				// Equal share per command; an empty queue gets 100 so the percentage math never
				// divides by zero.
				percentage = 100.0 / commandQueue.Count;
			}
			else
			{
				percentage = 100.0;
			}
			return percentage;
		}

		private void LoadNextCommand()
		{
			if (HasNextCommand())
			{
				KeyValuePair<ITargetCommand, ITargetCmdListener> nextCommand = commandQueue[0];
				CurrentCommand = nextCommand.Key;
				CurrentCommandListener = nextCommand.Value;
				// Removing the head keeps index 0 pointing at the next command.
				commandQueue.Remove(nextCommand);
			}
			else
			{
				// Clearing both marks the end of the set; the draining loops stop on a null
				// CurrentCommand.
				CurrentCommand = null;
				CurrentCommandListener = null;
			}
		}
	}
}
