using System;
using System.Collections.Generic;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	/// <summary>
	/// One command sent over a channel, with its arguments as a JSON sequence. Done is called
	/// once on the dispatch thread with the reply values or the error; progress messages go to
	/// IntermediateResult. Commands are made on the dispatch thread, like every TCF call.
	/// </summary>
	public abstract class Command : ICommandListener
	{
		public IToken token;
		private string command;

		protected Command() {
		}

		protected Command(IChannel channel, IService service, string command, object[] args) {
			Send(channel, service, command, args);
		}

		protected void Send(IChannel channel, IService service, string command, object[] args) {
			this.command = service.GetName() + " " + command;
			channel.SendCommand(service, command, JSON.ToJSONSequence(args), this);
		}

		public abstract void Done(Exception error, object[] args);

		public virtual void IntermediateResult(string description, int progressComplete, int progressTotal, object[] args) {
		}

		/// <summary>
		/// Turns the error object of a reply into an exception; null when there is no error.
		/// </summary>
		protected Exception ToError(object data) {
			if (data == null) return null;
			Dictionary<string, object> map = data as Dictionary<string, object>;
			if (map != null) return new ErrorReport("TCF command " + command + " failed.", map);
			return new ErrorReport("TCF command " + command + " failed: " + data);
		}

		public void SetToken(IToken token) {
			this.token = token;
		}

		public void CmdResult(IToken token, byte[] data) {
			object[] args;
			try {
				args = data == null ? new object[0] : JSON.ParseSequence(data);
			}
			catch (Exception x) {
				Done(x, null);
				return;
			}
			Done(null, args);
		}

		/// <summary>
		/// A progress message holds the description, the amount done and the total, then any
		/// partial results.
		/// </summary>
		public void Progress(IToken token, byte[] data) {
			object[] args = data == null ? new object[0] : JSON.ParseSequence(data);
			string description = args.Length > 0 ? args[0] as string : null;
			int done = args.Length > 1 && args[1] != null ? Convert.ToInt32(args[1]) : 0;
			int total = args.Length > 2 && args[2] != null ? Convert.ToInt32(args[2]) : 100;
			IntermediateResult(description, done, total, args);
		}

		public void Terminated(IToken token, Exception error) {
			Done(error, null);
		}
	}
}
