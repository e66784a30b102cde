using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Constant names of the Message service.
	/// </summary>
	public class IMessageConstants {
		public const string NAME = "Message";

		/* Properties of message objects
		 * "ID": String
		 *    Message ID. An unique identifier of a message.
		 *    Message ID is assigned by target agent and persists across
		 *    target sessions.  The format of the identifier is
		 *    agent-specific. The only requirement is that it can be
		 *    used as a part of URI string.
		 * "ParentID": String
		 *    The ID of message's parent context if any, null otherwise.
		 * "ProcessID": String
		 *    The ID of message's parent process context if any, null otherwise.
		 */
		public const string MESSAGE_PROP_ID         = "ID";
		/// <summary>
		/// Same key strings as the ID and parent keys of other services, so one context map can be
		/// read the same way.
		/// </summary>
		public const string MESSAGE_PROP_PARENT_ID  = "ParentID";
		public const string MESSAGE_PROP_PROCESS_ID = "ProcessID";
	}
}
