using System;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.Memory {
	//************************************************************************
	//* Range validation optional error structures, see TCF documentation.
	//************************************************************************
	/// <summary>
	/// Supplementary class from the general taxonomy of TCF memory error offsets
	/// </summary>
	public abstract class ErrorOffsetConstants {
		/// <summary>
		/// Per-byte status values. UNKNOWN through CANNOT_WRITE are separate bits, so one status
		/// can combine several; VALID is 0 and means no bit is set.
		/// </summary>
		public const int BYTE_UNKNOWN= 1;
		public const int BYTE_VALID= 0;
		public const int BYTE_INVALID= 2;
		public const int BYTE_CANNOT_READ= 4;
		public const int BYTE_CANNOT_WRITE= 8;
	}
}
