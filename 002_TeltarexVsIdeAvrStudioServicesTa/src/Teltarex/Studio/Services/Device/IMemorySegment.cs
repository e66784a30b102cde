namespace Teltarex.Studio.Services.Device
{
	/// <summary>
	/// A stretch of an address space.
	/// </summary>
	public interface IMemorySegment
	{
		ulong Start { get; }

		ulong Size { get; }

		/// <summary>
		/// Whether the range [start, start + size) shares an address with the segment; a segment
		/// type of "unknown" matches any segment.
		/// </summary>
		bool OverlapsWith(ulong start, ulong size, string segmentType);

		/// <summary>
		/// Whether the range [start, start + size) lies wholly in the segment.
		/// </summary>
		bool Contains(ulong start, ulong size, string segmentType);
	}
}
