using System;
using System.IO;
namespace DataVisualizerLib.Views.Graph.Plots.Buffering.Storage
{
public class FileBuffer : GraphBuffer, IDisposable {
		// current file handling
		FileStream _fs;
		long _count = 0;

		// file IO endpoints
		BinaryWriter _bw;
		BinaryReader _br;


		public FileBuffer() {
			// DeleteOnClose removes the temporary file once the stream is closed.
			_fs = new FileStream(
				Path.GetTempFileName(),
				FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
				65536,
				FileOptions.DeleteOnClose);
			_br = new BinaryReader(_fs);
			_bw = new BinaryWriter(_fs);
		}

		public override long GetCount() {
			return _count;
		}
		public override void Add(double data) {
			try {
				lock (_fs) {
					// Reads move the shared file pointer, so every append seeks back to the end
					// first.
					_fs.Seek(0, SeekOrigin.End); // go to end
					_bw.Write(data);
				}
				// The count grows only after the write succeeded, so on IOException it stays
				// unchanged.
				_count++;
			} catch (IOException) {
				Panic.Trigger("Can't add data to file. Is the disk full?");
			}
		}
		public override void Add(double[] data) {
			try {
				// set file pointer to end
				lock (_fs) {
					_fs.Seek(0, SeekOrigin.End); // go to end

					for (int d = 0; d < data.Length; d++) {
						_bw.Write(data[d]);
					}
				}

				_count += data.Length;

			} catch (IOException) {
				Panic.Trigger("Can't add data to file. Is the disk full?");
			}
        }
		public override void Add(double[] data, int offset, int size) {
			try {
				// set file pointer to end
				lock (_fs) {
					_fs.Seek(0, SeekOrigin.End); // go to end

					for (int d = offset; d < size + offset; d++) {
						_bw.Write(data[d]);
					}
				}

				_count += size;
			} catch (IOException) {
				Panic.Trigger("Can't add data to file. Is the disk full?");
			}
		}

		// getter functions
		public override double Get(long index) {
			// this is O(1) - select value from seek-ready pointer
			double val = 0;

			try {
				lock (_fs) {
					// Each double takes 8 bytes, so index 3 starts at byte 24.
					_fs.Seek(index * sizeof(double), SeekOrigin.Begin);
					val = _br.ReadDouble();
				}
			} catch (IOException) {
			}
			// An IOException yields 0 here.
			return val;
		}
		public override void GetRange(long index, long count, ref double[] data, int offset) {
			// reads count values starting at index into data, beginning at offset
			try {
				// sanitize count
				if ((index + count) > _count) {
					// Clamp so reading stops at the last stored value, e.g. with 10 stored, index
					// 8 and count 5 read only 2.
					count = _count - index;
				}

				if (data == null) {
					data = new double[count];
				}

				// read under lock to keep the file pointer consistent
				lock (_fs) {
					_fs.Seek(index * sizeof(double), SeekOrigin.Begin);
					for (long d = 0; d < count; d++) {
						data[offset + d] = _br.ReadDouble();
					}
				}
			} catch (IOException) {
			}
		}

		// IDisposable implementation

		public void Dispose() {
			Dispose(true);
			// let the garbage collector know
			GC.SuppressFinalize(this);
		}

		// This is the actual disposer; called above
		public void Dispose(bool disposing) {
			if (_fs != null) _fs.Close();
			if (_bw != null) _bw.Close();
			if (_br != null) _br.Close();

			_br = null;
			_bw = null;
			_fs = null;
		}

		~FileBuffer() {
			Dispose(false);
		}
	}
}
