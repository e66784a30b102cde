/*
 * Registers itself as the Diagnostics command server of one channel when constructed. Each
 * incoming command's data is parsed as a JSON sequence, and the answer goes back on that channel
 * under the command's token, so the reply is matched to its request.
 */
using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Local
{
	/// <summary>
	/// The Diagnostics service this side offers on every channel: it echoes strings and numbers
	/// back; other commands are rejected as unknown.
	/// </summary>
	public class DiagnosticsService : IService
	{
		private readonly IChannel channel;

		public DiagnosticsService(IChannel channel) {
			this.channel = channel;
			channel.AddCommandServer(GetName(), new CommandServer(this));
		}

		public string GetName() {
			return "Diagnostics";
		}

		private class CommandServer : ICommandServer
		{
			private readonly DiagnosticsService service;

			internal CommandServer(DiagnosticsService service) {
				this.service = service;
			}

			public void Command(IToken token, string name, byte[] data) {
				// Null data is treated as an empty argument list.
				object[] args = data == null ? new object[0] : JSON.ParseSequence(data);
				if (name == "echo") {
					service.channel.SendResult(token, JSON.ToJSONSequence(new object[] { args[0] }));
				}
				else if (name == "echoFP") {
					service.channel.SendResult(token, JSON.ToJSONSequence(new object[] { Convert.ToDouble(args[0]) }));
				}
				else {
					service.channel.RejectCommand(token);
				}
			}
		}
	}
}
