using System;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	/// <summary>
	/// Each level is its own bit, so severities can be combined into masks, for example WARNING |
	/// ERROR is 0x18.
	/// </summary>
	public enum Severity 
	{
		OK =			 0x1,  // OK status -- operation completed successfully; no explanation required
		CANCEL =         0x2,  // CANCEL status -- operation completed successfully; no explanation required
		INFO =           0x4,  // INFO status -- operation completed successfully; some informational message may be returned
		WARNING =        0x8,  // WARNING status -- operation completed successfully; a warning message is returned
		ERROR =          0x10  // ERROR status -- operation terminated with error; a descriptive error code is returned		
	}

	public interface IMessageContext 
	{
		String GetId();
		String GetParentId();
		String GetName();
		List<String> GetChildren();
		void AddListener(IMessageContextListener listener);
		void RemoveListener(IMessageContextListener listener);
		/// <summary>
		/// Sets the minimum severity that gets reported, with reporting switched by SetReportingOn.
		/// </summary>
		void SetSeveriyThreshold(Severity threshold);
		void SetReportingOn(bool onOff);
	}

	public interface IMessageContextListener 
	{
		void contextChanged();
	} 
}
