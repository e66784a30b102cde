using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltarex.AVRStudio.Internal.Device
{
	/// <summary>
	/// Registers read from a device differ from the values expected: for each register name, the
	/// bits that differ.
	/// </summary>
	public class RegistersMismatchException : Exception
	{
		public RegistersMismatchException(IDictionary<string, uint> differingBits)
			: base("Registers differ: " + string.Join(", ", differingBits.Select(r => string.Format("{0} (bits 0x{1:X2})", r.Key, r.Value))))
		{
		}
	}
}
