/*
 * Picks which segment memory operation to build from the module mode in the arguments; the caller
 * then runs Execute on the result.
 */
using System.Collections.Generic;
using Teltarex.Studio.Services.Device;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands;
using static Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services.ModuleServiceConstants;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.SegmentMemoryOperation
{
	public static class SegmentMemoryOperationCreator
	{
		public static SegmentMemoryOperation CreateSegmentMemoryOperation(string targetMemoryName,
			IList<IDictionary<string, object>> binaryFileSegments, IList<IMemorySegment> xmlMemorySegementsUsedThisOperation,
			ProgrammingTarget.ModuleMemoryOperationDelegate operation,
			ProgrammingTarget.ModuleMemoryOperationArguments args, double weightageForthisOperation,
			ITargetCmdListener listener)
		{
			// ReadAndDetectFormat gets the write/verify variant, which walks only those binary
			// file segments that overlap the given memory segments.
			if (args.ModuleMode == ModuleMode.ReadAndDetectFormat)
			{
				return new WriteVerifyMemoryOperation(targetMemoryName, binaryFileSegments, xmlMemorySegementsUsedThisOperation, operation, args, weightageForthisOperation, listener);
			}
			else if (args.ModuleMode == ModuleMode.WriteToHex || args.ModuleMode == ModuleMode.WriteToBin)
			{
				// Hex and bin output modes read across the listed memory segments.
				return new ReadMemoryOperation(xmlMemorySegementsUsedThisOperation, operation, args, weightageForthisOperation, listener);
			}
			// Any other mode yields null, so callers must check before calling Execute.
			return null;
		}
	}
}
