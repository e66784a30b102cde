using System;
using Teltarex.Studio.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Services;
using Teltarex.VsIde.AvrStudio.Services.TargetService.TargetCommands;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.SegmentMemoryOperation
{
	/// <summary>
	/// Class SegmentMemoryOperation.
	/// </summary>
	public abstract class SegmentMemoryOperation
	{
		/// <summary>
		/// Called once per block with _args holding the block's address and size.
		/// </summary>
		private readonly ProgrammingTarget.ModuleMemoryOperationDelegate _operation;
		private ProgrammingTarget.ModuleMemoryOperationArguments _args;
		private readonly double _weightageForthisOperation;
		private readonly ITargetCmdListener _listener;
	
		/// <summary>
		/// Gets the number of segments.
		/// </summary>
		/// <returns>System.UInt32.</returns>
		protected abstract uint GetNumberOfSegments();
		/// <summary>
		/// Gets the start address of a segment.
		/// </summary>
		/// <param name="segmentNumber">The segment number</param>
		/// <returns>System.UInt64.</returns>
		protected abstract ulong GetSegmentStartAddress(uint segmentNumber);
		/// <summary>
		/// Gets the size of the segment.
		/// </summary>
		/// <param name="segmentNumber">The segment number</param>
		/// <returns>System.UInt64.</returns>
		protected abstract ulong GetSegmentSize(uint segmentNumber);

		/// <summary>
		/// Initializes a new instance of the <see cref="SegmentMemoryOperation" /> class.
		/// </summary>
		/// <param name="operation">The operation.</param>
		/// <param name="args">The arguments.</param>
		/// <param name="weightageForthisOperation">The weightage forthis operation.</param>
		/// <param name="listener">The listener.</param>
		protected SegmentMemoryOperation(
			ProgrammingTarget.ModuleMemoryOperationDelegate operation,
			ProgrammingTarget.ModuleMemoryOperationArguments args,
			double weightageForthisOperation,
			ITargetCmdListener listener
			)
		{
			_operation = operation;
			_args = args;
			_weightageForthisOperation = weightageForthisOperation;
			_listener = listener;
		}
		/// <summary>
		/// Executes this instance.
		/// </summary>
		/// <returns>IStatus.</returns>
		public IStatus Execute()
		{
			// Starts OK, so zero segments return success without invoking the operation.
			IStatus status = new Status(20000, StatusResponse.OK, "OK");
			uint numberOfSegments = this.GetNumberOfSegments();
			// num block operations 1 to start with, it may increase 
			ulong numberOfBlockOperationsPerSegment = numberOfSegments>0? numberOfSegments : 1;
			double weightagePerBlock = _weightageForthisOperation / numberOfBlockOperationsPerSegment;
			// Progress starts at 100 minus this operation's weight, so the operation fills the
			// last part of the bar, e.g. weight 40 runs from 60 to 100.
			double initialPercentageCompleted = 100 - _weightageForthisOperation;
			for (uint i = 0; i < numberOfSegments && status.IsOk(); i++)
			{
				ulong currentSegmentSize = GetSegmentSize(i);
				// Example with the 16 KiB limit: a 40000-byte segment gives 2 whole blocks of
				// 16384 and a remainder of 7232, so 3 blocks.
				ulong numberOfWholes = currentSegmentSize / MaxSegmentSizeUsedInOperation;
				ulong remainingSize = currentSegmentSize % MaxSegmentSizeUsedInOperation;
				ulong segmentBlockOperations = numberOfWholes;
				if (remainingSize != 0)
				{
					segmentBlockOperations++;
				}
				// Each segment's weight is split across its blocks; a zero-size segment runs no
				// blocks.
				numberOfBlockOperationsPerSegment = segmentBlockOperations > 0 ? segmentBlockOperations : 1;
				double weightagePerBlock1 = weightagePerBlock / numberOfBlockOperationsPerSegment;
				ulong currentSegmentStart = GetSegmentStartAddress(i);
				// _args is shared and mutated for every block, so the operation must not keep a
				// reference to it between calls.
				_args.Address = currentSegmentStart;
				for (ulong j = 0; j < segmentBlockOperations && status.IsOk(); j++)
				{
					// Cancellation is checked before each block, so a running block always
					// completes.
					var cancel = _listener != null && _listener.CancelCommandExecution;
					if (!cancel)
					{
						_args.Size = MaxSegmentSizeUsedInOperation;
						// Only the final block is shorter, and only when there is a remainder.
						if (j >= numberOfWholes)
						{
							_args.Size = (uint)remainingSize;
						}
						_operation.Invoke(_args, out status);

						if (_listener != null)
						{
							initialPercentageCompleted += weightagePerBlock1;
							_listener.SetPercentage(Convert.ToInt32(initialPercentageCompleted));
						}
						// Advanced after the invoke so the next block starts right after this one.
						_args.Address += _args.Size;
					}
					else
					{
						status = new Status(20000, StatusResponse.Warning, _args.OperationName + " cancelled");
					}
				}
			}
			return status;
		}

		/// <summary>
		/// Gets up upto how much size operation to invoke with.
		/// </summary>
		/// <value>The maximum size of the segment.</value>
		public virtual uint MaxSegmentSizeUsedInOperation
		{
			get
			{
				// Upper bound in bytes for a single operation call.
				const uint maxByteArrayLengthForHigherTargetMemory = 16 * 1024;
				return maxByteArrayLengthForHigherTargetMemory;
			}
		}
	}
}
