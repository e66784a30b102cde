using System.Collections.Generic;
using Teltarex.Studio.Services;
using Teltarex.Studio.Services.Device;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.SegmentMemoryOperation
{
	/// <summary>
	/// Reads whole memory segments taken from the device description, each split into blocks by the
	/// base class.
	/// </summary>
	public class ReadMemoryOperation : SegmentMemoryOperation
	{
		private readonly IList<IMemorySegment> _xmlMemorySegementsUsedInThisOperation;

		/// <summary>
		/// Initializes a new instance of the <see cref="ReadMemoryOperation" /> class.
		/// </summary>
		/// <param name="xmlMemorySegementsUsedThisOperation">The XML memory segements used this operation.</param>
		/// <param name="operation">The operation.</param>
		/// <param name="args">The arguments.</param>
		/// <param name="weightageForthisOperation">The weightage forthis operation.</param>
		/// <param name="listener">The listener.</param>
		public ReadMemoryOperation(
			IList<IMemorySegment> xmlMemorySegementsUsedThisOperation,
			ProgrammingTarget.ModuleMemoryOperationDelegate operation,
			ProgrammingTarget.ModuleMemoryOperationArguments args, double weightageForthisOperation,
			ITargetCmdListener listener)
			: base(operation, args, weightageForthisOperation, listener)
		{
			_xmlMemorySegementsUsedInThisOperation = xmlMemorySegementsUsedThisOperation;
		}

		/// <summary>
		/// Gets the number of segments.
		/// </summary>
		/// <returns>System.UInt32.</returns>
		protected override uint GetNumberOfSegments()
		{
			// One operation segment per description segment; an empty list means no block
			// operations run and Execute returns OK.
			return (uint)this._xmlMemorySegementsUsedInThisOperation.Count;
		}

		/// <summary>
		/// Gets the start address of a segment.
		/// </summary>
		/// <param name="segmentNumber">The segment number</param>
		/// <returns>System.UInt64.</returns>
		protected override ulong GetSegmentStartAddress(uint segmentNumber)
		{
			// segmentNumber must be below GetNumberOfSegments, since it indexes the list directly.
			IMemorySegment m = this._xmlMemorySegementsUsedInThisOperation[(int)segmentNumber];
			return m.Start;
		}
		/// <summary>
		/// Gets the size of the segment.
		/// </summary>
		/// <param name="segmentNumber">The segment number</param>
		/// <returns>System.UInt64.</returns>
		protected override ulong GetSegmentSize(uint segmentNumber)
		{
			IMemorySegment m = this._xmlMemorySegementsUsedInThisOperation[(int)segmentNumber];
			return m.Size;
		}
	}
}
