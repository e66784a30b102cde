// Stand-in for the IDE's status reporting (IStatusService: output window, error list, message
// boxes) and message boxes (IDialogService): it prints what is reported and keeps it; each dialog
// is answered with its default button, which is kept with the dialog's text.
using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;

namespace StudioStandIn
{
	public class StatusService : IStatusService
	{
		public readonly List<IStatus> Statuses = new List<IStatus>();
		public readonly List<string> Messages = new List<string>();

		public void ReportStatus(IStatus status)
		{
			lock (this) Statuses.Add(status);
			Print(status.Severity + ": " + status.UserMessage);
		}

		public void ReportStatus(IStatus status, string category)
		{
			ReportStatus(status);
		}

		public void ReportStatusInteractive(IStatus status)
		{
			ReportStatus(status);
		}

		public void ReportWarning(string message)
		{
			ReportStatus(new Status(0, StatusSeverity.Warning, message));
		}

		public void ReportInformation(string message)
		{
			ReportStatus(new Status(0, StatusSeverity.Info, message));
		}

		public void WriteOutputWindow(string message)
		{
			WriteOutputWindow(message, null, StatusSeverity.Normal);
		}

		public void WriteOutputWindow(string message, string paneName)
		{
			WriteOutputWindow(message, paneName, StatusSeverity.Normal);
		}

		public void WriteOutputWindow(string message, string paneName, StatusSeverity severity)
		{
			Print((paneName ?? "Output") + ": " + message);
		}

		private void Print(string line)
		{
			lock (this) Messages.Add(line);
			Console.WriteLine(line);
		}
	}

	public class DialogService : IDialogService
	{
		public readonly List<KeyValuePair<string, object>> Answered = new List<KeyValuePair<string, object>>();

		/// <summary>Yes for a yes/no question; a box with only OK or Abort is closed (null).</summary>
		public object ShowDialog(object owner, string text, string caption, DialogButtonSet? buttons, DialogIcon icon)
		{
			return Answer(caption + ": " + text, buttons == DialogButtonSet.YesNo ? DialogButton.Yes : null);
		}

		/// <summary>The first option is the default one.</summary>
		public object ShowDialogGrouped(object owner, string text, string group, string caption, object[] options)
		{
			return Answer(caption + ": " + text, options != null && options.Length > 0 ? options[0] : null);
		}

		private object Answer(string text, object button)
		{
			lock (this) Answered.Add(new KeyValuePair<string, object>(text, button));
			Console.WriteLine("Dialog " + text + " -> " + (button ?? "closed"));
			return button;
		}
	}
}
