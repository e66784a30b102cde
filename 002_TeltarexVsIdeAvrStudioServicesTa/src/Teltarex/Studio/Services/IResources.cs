using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

namespace Teltarex.Studio.Services
{
	/// <summary>
	/// Defines a set of roles/services which can be supplied
	///  by remote clients
	/// </summary>
	[ComVisible(true)]
	public interface IResources : IService
	{

		/// <summary>
		/// Gets a list of all DWT objects on the client in JSON FORMAT..
		/// returns a List wiith one item, a string for a JSON object/array for each feature
		/// it knows about; or empty for none
		/// </summary>
		/// <value>the list</value>
		List<Object> QueryDWTAllocationSummary();
	}
}
