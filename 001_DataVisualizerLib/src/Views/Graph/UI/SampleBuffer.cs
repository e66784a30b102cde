using System;
using System.Linq;

namespace DataVisualizerLib.Views.Graph.UI
{
	/// <summary>
	/// Fixed-size ring of samples, each a double array with one entry per channel. Logical index 0
	/// is the oldest sample, at physical slot start.
	/// </summary>
	public class SampleBuffer
	{
		private readonly double[][] buffer;
		private readonly int size;
		private int start, count;

		public int Count
		{
			get { return count; }
			private set { count = value; }
		}

		public SampleBuffer(int size, int channels)
		{
			if (size < 1)
				throw new ArgumentException("Size must be greater than 0.");

			this.size = size;

			buffer = new double[this.size][];
			for (int i = 0; i < size; i++)
			{
				buffer[i] = new double[channels];
			}

			start = Count = 0;
		}

		/// <summary>
		/// Gets a sample at a specific index and channel.
		/// If the index is too large, an exception is thrown.
		/// The index must be smaller than Count.
		/// </summary>
		/// <param name="i"></param>
		/// <param name="channel"></param>
		/// <returns></returns>
		public double this[int i, int channel]
		{
			get {
				if (i >= Count)
					throw new IndexOutOfRangeException("Index is too large.");
				else
					return buffer[(start + i) % size][channel];
			}
		}

		/// <summary>
		/// Gets a sample at the specific index.
		/// If the index is too large, an exception is thrown.
		/// The index must be smaller than Count.
		/// Can be used to set a sample at the specific index too.
		/// </summary>
		/// <param name="i"></param>
		/// <returns></returns>
		public double[] this[int i]
		{
			get
			{
				if (i >= Count)
					throw new IndexOutOfRangeException("Index is too large.");
				else
					return buffer[(start + i) % size];
			}
			set
			{
				if (i >= Count)
					throw new IndexOutOfRangeException("Index is too large.");
				else
					buffer[(start + i) % size] = value;
			}
		}

		/// <summary>
		/// Returns true if the buffer is full.
		/// </summary>
		/// <returns></returns>
		public bool IsFull()
		{
			return Count == size;
		}

		/// <summary>
		/// Returns true if the buffer is empty.
		/// </summary>
		/// <returns></returns>
		public bool IsEmpty()
		{
			return Count == 0;
		}

		/// <summary>
		/// Empties the buffer.
		/// </summary>
		public void Clear()
		{
			Count = 0;
			start = 0;
		}

		/// <summary>
		/// Writes one sample to the buffer.
		/// If the buffer is full, the oldest sample will be overwritten.
		/// </summary>
		/// <param name="d"></param>
		public void Write(double[] d)
		{
			int index = (start + Count) % size;
			// The stored array reference replaces the preallocated one in that slot; the data is
			// not copied.
			buffer[index] = d;

			if (Count == size)
			{
				start = (start + 1) % size;
			}
			else
			{
				Count++;
			}
		}

		/// <summary>
		/// Writes an array of samples to the buffer.
		/// If the buffer is full, the oldest samples will be overwritten.
		/// If length is smaller than the length of the samples array,
		/// only the first length samples of the sample array will be used.
		/// </summary>
		/// <param name="samples"></param>
		/// <param name="length">The number of samples to be used from the start of samples</param>
		public void Write(double[][] samples, int length = -1)
		{
			// The default of -1 means "use all of samples".
			if (length == -1) length = samples.Length;

			if (length < size)
			{
				int startOne = (start + Count) % size;
				int lengthOne = Math.Min(length, size - startOne);

				Array.ConstrainedCopy(samples, 0, buffer, startOne, lengthOne);
				if (length > lengthOne)
				{
					Array.ConstrainedCopy(samples, lengthOne, buffer, 0, length - lengthOne);
				}

				
				// Free space before the write. If the new samples exceed it, start moves past the
				// oldest ones that were overwritten. Example: size 10, Count 8, length 5 means
				// start advances by 3.
				int range = size - Count;
				if (length > range)
				{
					int diff = length - range;
					start = (start + diff) % size;
				}

				Count = Math.Min(size, Count + length);
			}
			else
			{
				// A batch at least as large as the buffer keeps only its last size samples, stored
				// unrotated from slot 0.
				start = 0;
				Count = size;

				Array.ConstrainedCopy(samples, length - Count, buffer, 0, Count);
			}
		}

		/// <summary>
		/// Clears the specified number of samples at the beginning of the buffer.
		/// If the specified length is larger than the buffer length, an exception is thrown.
		/// </summary>
		/// <param name="length"></param>
		public void FreeAtStart(int length)
		{
			// A negative length is not rejected and would grow Count.
			if (length > Count) throw new ArgumentException("Can not free more samples than in the buffer.");

			start = (start + length) % size;
			Count -= length;
		}

		/// <summary>
		/// Returns a double jagged array with the contents of the buffer in correct order.
		/// </summary>
		/// <returns></returns>
		public double[][] GetBuffer()
		{
			if (this.IsEmpty())
				return new double[0][];

			double[][] buffer = new double[Count][];

			//Copies from start to end of the rotating buffer
			int l1 = Math.Min(Count, this.size - start);
			Array.ConstrainedCopy(this.buffer, start, buffer, 0, l1);

			//Copies from beginning of the rotating buffer (the free will be overwritten if needed)
			if (l1 < Count)
			{
				Array.ConstrainedCopy(this.buffer, 0, buffer, l1, Count - l1);
			}

			return buffer;
		}

		/// <summary>
		/// Returns a double jagged array starting at startIndex.
		/// If length is specified the array is only length long.
		/// Note: Length is 1 if startIndex is equal to Count - 1
		/// If length is zero, an empty array is returned.
		/// </summary>
		/// <returns></returns>
		public double[][] GetBuffer(int startIndex, int length = Int32.MaxValue)
		{
			if (this.IsEmpty() || startIndex >= Count)
				return new double[0][];

			//Calculating the actual length of the returned array
			int outputLength = Math.Min(length, this.Count - startIndex);
			double[][] buffer = new double[outputLength][];

			//Where in the rotating buffer the output starts:
			int cbStartLocation = (this.start + startIndex) % this.size;

			//Copies from start to end of the rotating buffer
			int l1;
			// A physical slot below start means the read has already wrapped, so the copy runs in
			// one piece. Otherwise it is split at the end of the array.
			if(cbStartLocation >= this.start)
				l1 = Math.Min(outputLength, this.size - cbStartLocation);
			else
				l1 = outputLength;
			Array.ConstrainedCopy(this.buffer, cbStartLocation, buffer, 0, l1);

			//Copies from beginning of the rotating buffer (the free will be overwritten if needed)
			if (l1 < outputLength)
			{
				Array.ConstrainedCopy(this.buffer, 0, buffer, l1, outputLength - l1);
			}

			return buffer;
		}
	}
}
