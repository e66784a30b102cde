/*
 * Runs a user-configured external command line to program a device, and shows up in the tool list
 * as a tool that is always connected and has no host, port, serial number or TCF connection.
 * GetCustomProgrammingToolPropertiesFromProject reads the command and timeout through a property
 * getter that the caller supplies. ProgramWithCustomTool takes those values, lets only one run go
 * at a time through a shared lock, and hands off to ExecuteCustomCommandAndWait. That method
 * splits the command into an executable and its arguments, starts the process with redirected
 * output, and copies each output line to the status bar and the output window. Each time the
 * timeout elapses, it asks the user whether to keep waiting.
 */
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Tool;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
	public partial class CustomProgrammingTool : IKnownTool
	{
		public const string name = "Custom Programming Tool";
		public const string type = "custom";

		/// <summary>
		/// Project property that holds the custom tool's command
		/// </summary>
		public const string CommandProjProp  = "CustomProgrammingToolCommand";

		/// <summary>
		/// Project property that holds the custom tool's timeout
		/// </summary>
		public const string TimeoutProjProp = "CustomProgrammingToolTimeout";

		/// <summary>
		/// Read as a fallback when CommandProjProp is empty, so projects that set only this older
		/// property still get a command.
		/// </summary>
		private const string OldProjPropName = "ExternalProgrammingToolCommand";
		private const string outputWindowName = "Custom programming tool";

		//For potential pack tools with the same custom tool.
		private static Mutex mutex = new Mutex();

		public class CustomToolProps
		{
			/// <summary>
			/// Gets the command that should look something like this: "C:\Program Files (x86)\Teltarex\Studio\7.0\atbackend\programmer.exe" -t {tool.serialnumber} -function programflash -filename {flash.file} -filetype hex".
			/// </summary>
			public string Command { get; }

			/// <summary>
			/// Gets the timeout in seconds to wait for the programming tool.
			/// </summary>
			public int Timeout { get; }

			public CustomToolProps(string command, int timeout)
				:base()
			{
				Command = command;
				Timeout = timeout;
			}
		}

		public CustomProgrammingTool()
		{
			ToolInfo = new ToolInfo(null, type, Name, string.Empty, string.Empty, 0, false, false, true, true);
		}
		public string Name => name;

		/// <summary>
		/// Always true, because this tool keeps no connection state to check.
		/// </summary>
		public bool IsConnected => true;

		public string Host => string.Empty;

		public string Port => string.Empty;

		public string ToolSerialNumber => string.Empty;

		public IToolInfo ToolInfo { get; }

		public bool IsOnUsbList { get; set; }

		public IToolContext ToolContext => null;

		public string ToolName => name;

		public ASOPeer peer => null;

		public ToolSDK ToolSdk => null;

		public Connection ToolConnection => null;

		public static CustomToolProps GetCustomProgrammingToolPropertiesFromProject(Func<string, string> getProjectProperty)
		{
			// A null or empty value falls through to the older property name; a null there becomes
			// empty, which ProgramWithCustomTool rejects with a dialog.
			string command = getProjectProperty.Invoke(CommandProjProp) ?? string.Empty;

			if (string.IsNullOrEmpty(command))
				command = getProjectProperty.Invoke(OldProjPropName) ?? string.Empty;

			int timeout;
			// int.TryParse fails on null, missing or non-numeric text, so the timeout then comes
			// from the target manager options, or is 60 seconds if those options are unavailable.
			if (!int.TryParse(getProjectProperty.Invoke(TimeoutProjProp), out timeout))
				timeout = TargetService.GetTargetManagerOptions()?.CustomToolTimeout ?? 60;

			return new CustomToolProps(command, timeout);
		}

		/// <summary>
		/// Programs the device with the command in the given custom properties
		/// </summary>
		/// <returns> True on success, false on failure.</returns>
		public static bool ProgramWithCustomTool(string command, int timeoutS)
		{
			if (string.IsNullOrWhiteSpace(command))
			{
				ATServiceProvider.DialogService.ShowDialog(null,
					"Cannot execute empty custom programming tool command. Please provide a command to execute and try again.",
					"Error", DialogButtonSet.Ok, DialogIcon.Error);
				return false;
			}
			// Exceptions are reported here in a dialog; a non-zero exit code, stderr output or a
			// stop of the wait gives false.
			lock (mutex)
			{
				try
				{
					return ExecuteCustomCommandAndWait(command, timeoutS);
				}
				catch (Exception ex)
				{
					ATServiceProvider.DialogService.ShowDialog(null,
						"There were errors while programming with custom programming tool." +
						(!string.IsNullOrWhiteSpace(ex.Message) ? $"\n\nException: {ex.Message}" : string.Empty) +
						"\n\nPlease check the output window for more information.",
						"Custom Programming tool", DialogButtonSet.Ok, DialogIcon.Error);
				}
			}
			// Reached only after an exception has been shown in the dialog above.
			return false;
		}


		private static bool ExecuteCustomCommandAndWait(String command, int timeoutS)
		{
			// Trimming ensures the first character is never a space, so command[i - 1] below is
			// only read when i is at least 1.
			command = command.Trim();
			StringBuilder executable = new StringBuilder();
			string arguments = string.Empty;
			bool inQuotes = false;

			// Parse command for exe path and arguments (split by first blank space outside of Quotation marks)
			int i = 0;
			char c;
			// Example: "C:\Tools\prog.exe" -t 1 toggles inQuotes around the path and drops the
			// quote marks, then at the first space outside quotes takes the rest as the arguments
			// -t 1; quotes inside the arguments are passed on unchanged.
			for (; i < command.Length; i++)
			{
				c = command[i];
				if (c == '\"')
				{
					inQuotes = !inQuotes;
					continue;
				}
				// A backslash before a space escapes it, even inside quotes: the backslash already
				// appended is overwritten with the space, so C:\My\ Tools\p.exe gives the
				// executable C:\My Tools\p.exe.
				if (c == ' ' && command[i - 1] == '\\')
				{
					executable[executable.Length - 1] = c;
					continue;
				}
				if (c == ' ' && !inQuotes)
				{
					arguments = command.Substring(i).Trim();
					break;
				}
				executable.Append(c);
			}
			ATServiceProvider.StatusService.WriteOutputWindow(
				$"Executing Custom tool:\n\tCommand: {command}\n\tParsed executable: {executable}\n\tParsed arguments: {arguments}",
				outputWindowName, StatusSeverity.Normal);

			// Checked after logging so the parsed parts still appear in the output window; the
			// exception is shown by the dialog in ProgramWithCustomTool.
			if (inQuotes)
			{
				throw new Exception($"A quotation is not closed in the command given.\nCommand: {command}");
			}

			// Execute Custom Command
			Process customProgrammingProcess = new Process
			{
				StartInfo = new ProcessStartInfo
				{
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					FileName = executable.ToString(),
					Arguments = arguments,
					UseShellExecute = false,
				},
				EnableRaisingEvents = true
			};

			// Set from the stderr handler, which runs on a reader thread; any non-empty stderr
			// line makes the run count as failed even with exit code 0.
			bool error = false;
			customProgrammingProcess.OutputDataReceived += (sender, args) =>
			{
				// A null Data value marks the end of the stream and empty lines carry nothing, so
				// both are skipped.
				if (string.IsNullOrEmpty(args.Data))
					return;

				PythonScript.dte.StatusBar.Text = $"[stdout] {args.Data}";
				ATServiceProvider.StatusService.WriteOutputWindow($"[stdout] {args.Data}", outputWindowName, StatusSeverity.Normal);
			};
			customProgrammingProcess.ErrorDataReceived += (sender, args) =>
			{
				if (string.IsNullOrEmpty(args.Data))
					return;

				error = true;
				PythonScript.dte.StatusBar.Text = $"[stderr] {args.Data}";
				ATServiceProvider.StatusService.WriteOutputWindow($"[stderr] {args.Data}", outputWindowName, StatusSeverity.Normal);
			};
			customProgrammingProcess.Exited += (sender, args) =>
			{
				PythonScript.dte.StatusBar.Text = $"Process exited with code {customProgrammingProcess.ExitCode}";
				ATServiceProvider.StatusService.WriteOutputWindow($"Process exited with code {customProgrammingProcess.ExitCode}", outputWindowName, StatusSeverity.Warning);
			};

			try
			{
				customProgrammingProcess.Start();
				// These asynchronous reads must start after Start, and the two DataReceived
				// handlers only fire once they have begun.
				customProgrammingProcess.BeginOutputReadLine();
				customProgrammingProcess.BeginErrorReadLine();

				do
				{
					// The timeout is given in seconds, so it is scaled to milliseconds; with 60,
					// each round waits 60000 ms before asking the user.
					customProgrammingProcess.WaitForExit(timeoutS * 1000);
					if (customProgrammingProcess.HasExited)
					{
						break;
					}
					else
					{
						if (ATServiceProvider.DialogService.ShowDialog(null, $"Timed out waiting for programming tool to finish, do you want to wait another {timeoutS} seconds?\n" +
							"If you press no, the programming tool will be terminated.", "Waiting for the programming tool to finish...",
							DialogButtonSet.YesNo, DialogIcon.Question) != DialogButton.Yes)
						{
							// The process may have exited while the dialog was open; in that case
							// the loop ends and the exit code is used, otherwise false is returned
							// and the finally block kills the process.
							if (!customProgrammingProcess.HasExited)
							{
								return false;
							}
							else break;
						}
					}
				}
				while (true);

				// Success needs both a zero exit code and no output on stderr.
				return customProgrammingProcess.ExitCode == 0 && !error;
			}
			finally
			{
				// Runs on every exit path, including the early false return and exceptions, so the
				// tool is not left running after a declined wait; if the process still has not
				// exited one second after the kill, an exception is raised.
				if (!customProgrammingProcess.HasExited)
				{
					ATServiceProvider.StatusService.WriteOutputWindow($"Killing the process.", outputWindowName, StatusSeverity.Normal);
					customProgrammingProcess.Kill();
					if (!customProgrammingProcess.WaitForExit(1000))
						throw new Exception("Process has not exited after killing.");
				}
			}
		}
	}
}
