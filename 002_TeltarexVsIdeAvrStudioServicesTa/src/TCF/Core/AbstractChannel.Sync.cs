using System.Collections.Generic;
using System.Linq;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	/// <summary>
	/// Synchronous commands for the proxies: each sends through a GenericSyncroneusCommand and
	/// blocks (off the dispatch thread) until the reply, an error or the time-out.
	/// </summary>
	public abstract partial class AbstractChannel
	{
		public T DoCommand<T>(IService service, string command, object[] args, out IStatus status) {
			return DoCommand<T>(service, command, args, TCFConstants.UNDEFINED_TIMEOUT, out status);
		}

		/// <summary>
		/// The status is OK when the reply has no error object, else it carries the error.
		/// </summary>
		public T DoCommand<T>(IService service, string command, object[] args, int timeoutMs, out IStatus status) {
			GenericSyncroneusCommand cmd = new GenericSyncroneusCommand(this, service, args, command, timeoutMs);
			CommandState state = cmd.WaitForReplyOrTimeout();
			if (cmd.ErrorReport != null)
				status = cmd.ErrorReport.ToStatusObject(StatusSeverity.Error);
			else if (state == CommandState.RECEIVED_REPLY || state == CommandState.SENT)
				status = new Status(20100, StatusResponse.OK, "Operation successful.");
			else
				status = new Status(20100, StatusSeverity.Error, "TCF command: " + service.GetName() + ":" + command + " failed: " + state);
			return cmd.Result is T ? (T)cmd.Result : default(T);
		}

		/// <summary>
		/// For replies whose values are not error first: the reply value at index comes back in
		/// other, the remaining one is returned.
		/// </summary>
		public T DoCommand<T>(IService service, string command, object[] args, int index, out object other) {
			GenericSyncroneusCommand cmd = new GenericSyncroneusCommand(this, service, args, command);
			cmd.ErrorReturnOrder = index;
			cmd.WaitForReplyOrTimeout();
			other = cmd.Reply != null && cmd.Reply.Length > index ? cmd.Reply[index] : null;
			return cmd.Result is T ? (T)cmd.Result : default(T);
		}

		public List<string> DoStringListCommand(IService service, string command, object[] args, out IStatus status) {
			List<object> list = DoCommand<List<object>>(service, command, args, out status);
			return list == null ? null : list.Select(o => o as string).ToList();
		}

		/// <summary>
		/// True when a reply without error came in time and its value is not false.
		/// </summary>
		public static bool SendSyncroneouslyReturnBool(IChannel channel, IService service, object[] args, string command, out ErrorReport error, int timeoutMs = TCFConstants.UNDEFINED_TIMEOUT) {
			GenericSyncroneusCommand cmd = new GenericSyncroneusCommand(channel, service, args, command, timeoutMs);
			CommandState state = cmd.WaitForReplyOrTimeout();
			error = cmd.ErrorReport;
			return error == null && (state == CommandState.RECEIVED_REPLY || state == CommandState.SENT) && !false.ToString().Equals(cmd.Result);
		}
	}
}
