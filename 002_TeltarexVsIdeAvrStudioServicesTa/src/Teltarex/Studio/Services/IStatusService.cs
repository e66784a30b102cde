namespace Teltarex.Studio.Services
{
	/// <summary>
	/// The IDE's reporting of statuses and messages (output window, error list, message boxes).
	/// </summary>
	public interface IStatusService
	{
		void ReportStatus(IStatus status);

		/// <summary>
		/// Reports the status under a category, such as "Backend Agent".
		/// </summary>
		void ReportStatus(IStatus status, string category);

		/// <summary>
		/// Reports the status to the user in a message box as well.
		/// </summary>
		void ReportStatusInteractive(IStatus status);

		void ReportWarning(string message);

		void ReportInformation(string message);

		void WriteOutputWindow(string message);

		/// <summary>
		/// Writes a line to the output window pane of the given name.
		/// </summary>
		void WriteOutputWindow(string message, string paneName);

		void WriteOutputWindow(string message, string paneName, StatusSeverity severity);
	}
}
