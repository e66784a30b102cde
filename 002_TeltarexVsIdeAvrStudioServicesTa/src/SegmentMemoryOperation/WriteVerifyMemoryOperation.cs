using System.Collections.Generic;
using Teltarex.Studio.Services.Device;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands;
using static Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.ModuleServiceConstants;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.SegmentMemoryOperation
{
	/// <summary>
	/// Writes or verifies only the file segments that belong to the target memory and overlap one
	/// of its device segments.
	/// </summary>
	public class WriteVerifyMemoryOperation : SegmentMemoryOperation
	{
		private readonly string _targetMemoryName;
		private readonly IEnumerable<IDictionary<string, object>> _binaryFileSegments;
		private readonly IEnumerable<IMemorySegment> _xmlMemorySegementsUsedInThisOperation;
		private readonly IList<IDictionary<string, object>> _binarySegmentsUsedInThisOperation;
		/// <summary>
		/// Initializes a new instance of the <see cref="WriteVerifyMemoryOperation" /> class.
		/// </summary>
		/// <param name="targetMemoryName">Name of the target memory.</param>
		/// <param name="binaryFileSegments">The binary file segments.</param>
		/// <param name="xmlMemorySegementsUsedThisOperation">The XML memory segements used this operation.</param>
		/// <param name="operation">The operation.</param>
		/// <param name="args">The arguments.</param>
		/// <param name="weightageForthisOperation">The weightage forthis operation.</param>
		/// <param name="listener">The listener.</param>
		public WriteVerifyMemoryOperation(
			string targetMemoryName,
			IEnumerable<IDictionary<string, object>> binaryFileSegments,
			IEnumerable<IMemorySegment> xmlMemorySegementsUsedThisOperation,
			ProgrammingTarget.ModuleMemoryOperationDelegate operation,
			ProgrammingTarget.ModuleMemoryOperationArguments args, double weightageForthisOperation, ITargetCmdListener listener)
			: base(operation, args, weightageForthisOperation, listener)
		{
			this._targetMemoryName = targetMemoryName;
			this._binaryFileSegments = binaryFileSegments;
			this._xmlMemorySegementsUsedInThisOperation = xmlMemorySegementsUsedThisOperation;
			// Matching is done once in the constructor, so segment count and indices stay fixed
			// for the whole operation.
			_binarySegmentsUsedInThisOperation = GetMatchedBinarySegments();
		}
		/// <summary>
		/// Gets the number of segments.
		/// </summary>
		/// <returns>System.UInt32.</returns>
		protected override uint GetNumberOfSegments()
		{
			return (uint)_binarySegmentsUsedInThisOperation.Count;
		}

		/// <summary>
		/// Gets the start address of a segment.
		/// </summary>
		/// <param name="segmentNumber">The segment number</param>
		/// <returns>System.UInt64.</returns>
		protected override ulong GetSegmentStartAddress(uint segmentNumber)
		{
			IDictionary<string, object> dct = _binarySegmentsUsedInThisOperation[(int)segmentNumber];
			// The dictionary values must be boxed longs; the cast to ulong reinterprets negative
			// values as large addresses.
			return (ulong)(long)dct[BinaryContentInfoProperties.AddressSpaceOffset];
		}

		/// <summary>
		/// Gets the size of the segment.
		/// </summary>
		/// <param name="segmentNumber">The segment number</param>
		/// <returns>System.UInt64.</returns>
		protected override ulong GetSegmentSize(uint segmentNumber)
		{
			IDictionary<string, object> dct = _binarySegmentsUsedInThisOperation[(int)segmentNumber];
			return (ulong)(long)dct[BinaryContentInfoProperties.FileSegmentSize];
		}

		private IList<IDictionary<string, object>> GetMatchedBinarySegments()
		{
			IList<IDictionary<string, object>> useThisBinarySegments = new List<IDictionary<string, object>>();
			foreach (IDictionary<string, object> dic in this._binaryFileSegments)
			{
				// Invalid file segments are skipped silently and not reported.
				if (!BinaryContentInfoProperties.IsValidBinaryContent(dic, true))
				{
					continue;
				}
				string addressSpacename = (string)dic[BinaryContentInfoProperties.AddressSpaceName];
				// A segment without an address space name matches any memory; a named one must
				// equal the target memory name exactly (case-sensitive).
				if (!string.IsNullOrWhiteSpace(addressSpacename) && !string.Equals(addressSpacename, this._targetMemoryName))
				{
					continue;
				}
				long segOffset = (long)dic[BinaryContentInfoProperties.AddressSpaceOffset];
				long segLength = (long)dic[BinaryContentInfoProperties.FileSegmentSize];
				foreach (IMemorySegment seg in this._xmlMemorySegementsUsedInThisOperation)
				{
					// A segment is used once even if it overlaps several device segments, thanks
					// to the break.
					bool overlapExists = seg.OverlapsWith((ulong)segOffset, (ulong)segLength, "unknown");
					if (overlapExists)
					{
						useThisBinarySegments.Add(dic);
						break;
					}
				}
			}
			return useThisBinarySegments;
		}
	}
}
