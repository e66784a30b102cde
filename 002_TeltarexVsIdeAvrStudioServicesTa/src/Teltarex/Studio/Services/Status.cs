using System;

namespace Teltarex.Studio.Services
{
	/// <summary>
	/// A status built either from a severity or from a response; the other follows from it. Only a
	/// status of normal severity is OK: an information, like a warning or an error, tells of an
	/// operation that did not succeed.
	/// </summary>
	public class Status : IStatus
	{
		private string _userMessage;

		public Status(int componentId, StatusSeverity severity, string message)
			: this(componentId, severity, message, null)
		{
		}

		public Status(int componentId, StatusSeverity severity, string message, Exception exception)
		{
			ComponentId = componentId;
			Severity = severity;
			Response = severity == StatusSeverity.Error ? StatusResponse.Error
				: severity == StatusSeverity.Warning ? StatusResponse.Warning : StatusResponse.OK;
			Message = message;
			IsLogged = true;
		}

		public Status(int componentId, StatusSeverity severity, string message, Exception exception, long errorCode)
			: this(componentId, severity, message, exception)
		{
		}

		/// <summary>
		/// A status of a remote error: the raw error text is the module name, the explained text
		/// the message.
		/// </summary>
		public Status(int componentId, StatusSeverity severity, string moduleName, Exception exception, string message, int errorCode)
			: this(componentId, severity, message, exception, errorCode)
		{
			ModuleName = moduleName;
		}

		public Status(int componentId, StatusResponse response, string message)
		{
			ComponentId = componentId;
			Response = response;
			Severity = response == StatusResponse.OK || response == StatusResponse.Success || response == StatusResponse.Recovered ? StatusSeverity.Normal
				: response == StatusResponse.Warning || response == StatusResponse.Cancel ? StatusSeverity.Warning : StatusSeverity.Error;
			Message = message;
			IsLogged = true;
		}

		public int ComponentId { get; private set; }

		public StatusSeverity Severity { get; private set; }

		public StatusResponse Response { get; private set; }

		public string Message { get; private set; }

		public string UserMessage
		{
			get { return _userMessage ?? Message; }
			set { _userMessage = value; }
		}

		public string ModuleName { get; private set; }

		public bool IsLogged { get; set; }

		/// <summary>
		/// The title of the message box when the status is reported interactively.
		/// </summary>
		public string InteractiveMessageTitle { get; set; }

		public bool IsOk()
		{
			return Severity == StatusSeverity.Normal;
		}
	}
}
