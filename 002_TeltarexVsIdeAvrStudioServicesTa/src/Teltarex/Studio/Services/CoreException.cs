using System;

namespace Teltarex.Studio.Services
{
	/// <summary>
	/// An exception that carries the status of the failed operation.
	/// </summary>
	public class CoreException : Exception
	{
		public CoreException(IStatus status)
			: base(status?.Message)
		{
			Status = status;
		}

		public IStatus Status { get; private set; }
	}
}
