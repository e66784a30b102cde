/*
 * Represents one module context on the target, built from a property dictionary and used to send
 * module commands for that context. The constructor requires a command handler and properties that
 * hold a string context ID, a string path and a mode convertible to an integer, and it throws
 * CoreException otherwise. Requests for binary content info, writes, reads and verification then
 * go through that command handler, each with the stored context ID as the first argument.
 * IsContextForModule matches by path and mode, while equality and hashing depend only on the
 * context ID.
 */
using System;
using System.Collections.Generic;

using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote
{
	/**
	 * This is the base class for targets. Upon detecting a new target the
	 * ModuleService will create this type of object for handling that
	 * target. Using the provided properties you should be able all the
	 * information you need upon detecting and activating a target.
	 * Additional commands can be added in a derived class if needed.
	 * */
	public class ModuleContext : IModuleContext, IEquatable<IModuleContext>
	{
		private IServiceCommandHandler m_commandHandler = null;
				
		private string m_contextId = null;
		private string m_path = String.Empty;
		private ModuleServiceConstants.ModuleMode m_mode = ModuleServiceConstants.ModuleMode.NotSet;

		public ModuleContext(IServiceCommandHandler commandHandler, IDictionary<string, object> contextProperties)
		{
			if (commandHandler == null)
			{
				// Service command handler not set. Should be provided in the constructor.
				Status errorStatus = new Status(20100, StatusSeverity.Error, "Internal error: null passed as service command handler to module context.");
				throw new CoreException(errorStatus);
			}
			
			if (contextProperties == null)
			{
				// Context properties not set. Should be provided with the constructor.
				Status errorStatus = new Status(20100, StatusSeverity.Error, "Internal error: null passed as context properties to module context.");
				throw new CoreException(errorStatus);
			}			

			// Set context ID			
			if (!contextProperties.ContainsKey(ModuleServiceConstants.ContextProperties.ContextId) ||
				contextProperties[ModuleServiceConstants.ContextProperties.ContextId] == null ||
				!(contextProperties[ModuleServiceConstants.ContextProperties.ContextId] is string))
			{
				// Context property context ID not provided or not a string.
				Status errorStatus = new Status(20100, StatusSeverity.Error, "Internal error: context properties passed to module context does not contain a context ID.");
				throw new CoreException(errorStatus);
			}			
			// After this check the ID is a non-null string, which Equals and GetHashCode rely on.
			m_contextId = (string)contextProperties[ModuleServiceConstants.ContextProperties.ContextId];	

			// Set path
			if(contextProperties.ContainsKey(ModuleServiceConstants.ContextProperties.Path) &&
				contextProperties[ModuleServiceConstants.ContextProperties.Path] is string)
			{
				m_path = (string)contextProperties[ModuleServiceConstants.ContextProperties.Path];
			}
			else
			{
				// A path that is missing or is not a string, including a null value, aborts
				// construction.
				Status errorStatus = new Status(20100, StatusSeverity.Error, "Internal error: context properties passed to module context does not contain path.");
				throw new CoreException(errorStatus);
			}

			// Set mode
			if (contextProperties.ContainsKey(ModuleServiceConstants.ContextProperties.Mode))
			{
				object modeObject = null;
				try
				{
					modeObject = contextProperties[ModuleServiceConstants.ContextProperties.Mode];
					// Convert.ToInt32 accepts numeric values and numeric strings. The cast to
					// ModuleMode does not check that the value is a defined member, so 7 is stored
					// as (ModuleMode)7 without error. A failed conversion is wrapped in a
					// CoreException whose message includes the raw value.
					int mode = Convert.ToInt32(modeObject);
					m_mode = (ModuleServiceConstants.ModuleMode)mode;
				}
				catch (Exception e)
				{
					Status errorStatus = new Status(20100, StatusSeverity.Error, 
						"Failed to parse module mode from context properties, mode is: '" + modeObject + "'.", e);
					throw new CoreException(errorStatus);
				}
			}
			else
			{
				Status errorStatus = new Status(20100, StatusSeverity.Error, "Internal error: context properties passed to module context does not contain mode.");
				throw new CoreException(errorStatus);
			}

			// Assigned only after all property checks have passed.
			m_commandHandler = commandHandler;
		}

		public string GetContextId()
		{
			return m_contextId;
		}
		
		public bool IsContextForModule(string path, ModuleServiceConstants.ModuleMode mode)
		{
			// The path comparison is ordinal and case-sensitive, and both path and mode must
			// match.
			return m_path.Equals(path) && m_mode.Equals(mode);
		}

		public IList<IDictionary<string, object>> GetBinaryContentInfo(out IStatus status)
		{
			IList<IDictionary<string, object>> res = null;

			IList<object> args = new List<object>();
			args.Add(m_contextId);

			List<object> commandResult = new List<object>();
			// The handler fills commandResult through the ref parameter.
			bool commandSucceeded = m_commandHandler.SendCommand(ModuleServiceConstants.Commands.GetBinaryContentInfo,
				args,
				ref commandResult, out status);
			if (commandSucceeded)
			{
				res = new List<IDictionary<string, object>>();
				IEnumerator<object> enumerator = commandResult.GetEnumerator();
				// Scanning stops at the first element that is not a Dictionary, because that
				// element turns the status into an error.
				while (status.IsOk() && enumerator.MoveNext())
				{
					if (enumerator.Current is Dictionary<string, object>)
					{
						res.Add(enumerator.Current as Dictionary<string, object>);
					}
					else
					{
						status = new Status(20100, StatusSeverity.Error, "Invalid format of binary content object");
					}
				}
			}
			// The list is returned only if the send succeeded, the status is OK and every element
			// was a dictionary; otherwise null is returned, so a reply of [dictionary, 5] gives
			// null with an error status.
			return status.IsOk() ? res : null;
		}

		//
		// Write the specified item to memory
		//
		public bool WriteToMemory(string memoryContextId, ulong targetMemoryOffset, uint writeSize, ModuleServiceConstants.WriteMode writeMode, out IStatus status)
		{
			IList<object> args = new List<object>();
			args.Add(m_contextId);
			args.Add(memoryContextId);
			args.Add(targetMemoryOffset);
			args.Add(writeSize);
			// The arguments go in the order context ID, memory context ID, offset, size, then mode
			// as an int; the handler's boolean is returned unchanged.
			args.Add((int)writeMode); //write mode is a constant defined as an enum at module, but also as int at CPU and always sent as int.			

			bool writeResult = m_commandHandler.SendCommand(ModuleServiceConstants.Commands.WriteToMemory, args, out status);
			return writeResult;
		}

		//
		// Read the specified item from memory
		//
		public bool ReadFromMemory(string memoryContextId, ulong sourceMemoryOffset, uint readSize, out IStatus status)
		{
			IList<object> args = new List<object>();
			args.Add(m_contextId);
			args.Add(memoryContextId);
			args.Add(sourceMemoryOffset);
			args.Add(readSize);

			// Uses the same argument order as WriteToMemory without the mode; only success or
			// failure and the status come back, with no data.
			bool readResult = m_commandHandler.SendCommand(ModuleServiceConstants.Commands.ReadFromMemory, args, out status);
			return readResult;
		}

		//
		// Verify the specified item to memory
		//
		public IList<IDictionary<string, object>> VerifyMemory(string memoryContextId, ulong sourceMemoryOffset, uint readSize, out IStatus status)
		{
			IList<IDictionary<string, object>> res = null;

			IList<object> args = new List<object>();
			args.Add(m_contextId);
			args.Add(memoryContextId);
			args.Add(sourceMemoryOffset);
			args.Add(readSize);

			List<object> commandResult = new List<object>();
			// The handler's return value is not used; the outcome is judged from the reply content
			// and the status passed out.
			m_commandHandler.SendCommand(ModuleServiceConstants.Commands.VerifyMemory, args, ref commandResult, out status);

			// A null or empty reply gives null rather than an empty list, and elements that are
			// not dictionaries are skipped without changing the status.
			if (commandResult != null && commandResult.Count > 0)
			{
				res = new List<IDictionary<string, object>>();
				foreach (object o in commandResult)
				{
					if (o is IDictionary<string, object>)
					{
						res.Add(o as IDictionary<string, object>);
					}
				}
			}

			return res;
		}


		public override bool Equals(object other) 
		{
			if (other == null)
				return false;

			if (!(other is IModuleContext))
				return false;

			// Reference equality is checked as a shortcut before the IDs are compared.
			if (this == other)
				return true;

			return Equals((IModuleContext)other);
		}

		public bool Equals(IModuleContext other)
		{
			if (other == null)
				return false;

			// Only ModuleContext instances can compare equal; any other IModuleContext
			// implementation is unequal even with the same ID.
			if (!(other is ModuleContext))
				return false;

			if (this == other)
				return true;

			ModuleContext otherModuleContext = other as ModuleContext;
			// Two contexts with the same ID are equal even if their path or mode differ.
			return this.m_contextId == otherModuleContext.m_contextId;
		}

		public override int GetHashCode()
		{
			// The hash uses the ID alone, which keeps it consistent with Equals.
			return m_contextId.GetHashCode();
		}		
	
	}
}
