using System;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services {
	/// <summary>
	/// Base class for tool service listeners.
	/// </summary>
	unsafe public class IToolServiceListener
	{
		/// <summary>
		/// The method is being invoked when tool service has added a tool context.
		/// </summary>
		/// <param name="contexts">A list of the ToolInfos.</param>
		public virtual void ContextAdded(List<IToolContext> contexts)
		{
		}
		/// <summary>
		/// The method is being invoked when tool service has changed a tool context.
		/// </summary>
		/// <param name="contexts">A list of the ToolInfos.</param>
		public virtual void ContextChanged(List<IToolContext> contexts)
		{
		}
		/// <summary>
		/// The method is being invoked when tool service has removed a tool context.
		/// </summary>
		/// <param name="contextIds">A list of the removed ToolInfo IDs.</param>
		public virtual void ContextRemoved(List<String> contextIds)
		{
		}
		/// <summary>
		/// Notification that the connection has changed, i.e. a tool has been attached/detached, or the connection has been lost.
		/// </summary>
		/// <param name="attachedTools">The details of the connected tool.</param>
		public virtual void attachedToolsChanged(List<Connection> attachedTools)
		{
		}
		/// <summary>
		/// Notification that the connection was lost, i.e. a tool has been attached/detached, or the connection has been lost.
		/// </summary>
		/// <param name="attachedTools">The details of the lost connection.</param>
		public virtual void connectionLost(List<String> attachedTools)
		{
		}
		/// <summary>
		/// Notification that the power of the connection has changed, i.e. a tool has been attached/detached, or the connection has been lost, or the target has been unpowered.
		/// </summary>
		/// <param name="attachedTools">The tool details.</param>
		public virtual void connectionPowerChanged(List<IToolContext> attachedTools)
		{
		}
	}
}
