/*
 * Wraps the report's message in a status with a fixed code and Error severity unless another is
 * given.
 */
using Teltarex.Studio.Services;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Core
{
	public partial class ErrorReport
	{
		public IStatus ToStatusObject(StatusSeverity severity = StatusSeverity.Error) {
			return new Status(20100, severity, Message);
		}
	}
}
