using System;

namespace Teltarex.VsIde.AvrStudio.Utils.ByteOperations
{
	/// <summary>
	/// Byte order conversions.
	/// </summary>
	public static class ByteEndianess
	{
		/// <summary>
		/// The bytes in little-endian order: a reversed copy of big-endian bytes, little-endian
		/// bytes as they are.
		/// </summary>
		public static byte[] LittleEndian(byte[] bytes, bool isBigEndian)
		{
			if (!isBigEndian)
				return bytes;
			byte[] reversed = (byte[])bytes.Clone();
			Array.Reverse(reversed);
			return reversed;
		}
	}
}
