/*
 * Tool service. SetupTool takes a Connection and returns a String, TearDownTool takes an id, and
 * GetAttachedTools lists Connections by type. Contexts are fetched with or without an out IStatus.
 * Polling for tools is switched by a bool, listeners are IToolServiceListener objects, and
 * SetStimuliFile pairs an id with a file.
 */
using System;
using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public interface ITool : IService
	{ 
		IToolContext GetContext(String id);
		IToolContext GetContext(String id, out Teltarex.Studio.Services.IStatus status);
		List<String> GetChildren(String id);

		List<String> GetSupportedToolTypes();
		String SetupTool(Connection connection);
		void TearDownTool(String id);
		List<Connection> GetAttachedTools(String type);
        void StartPollingForTools(bool doStartPollingForTools);

		void AddListener(IToolServiceListener listener);
		void RemoveListener(IToolServiceListener listener);

		void SetStimuliFile(String id, String file);
	}
}
