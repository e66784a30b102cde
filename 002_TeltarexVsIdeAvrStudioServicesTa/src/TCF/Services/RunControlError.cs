/*
 * Exception type with only a parameterless constructor and no message.
 */
using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services
{
	public class RunControlError: Exception
	{
		public RunControlError()
			: base()
		{ }
	}
}
