/*
 * Checks a block of bytes against a one-byte XOR checksum. Data bytes are collected in a list and
 * the expected checksum byte is stored separately. CompareChecksum then folds the list with XOR
 * and compares the two. Call Reset between blocks, because data keeps accumulating across calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace DataVisualizerLib.Views.Converters.Data_Streamer
{
    namespace Checksums
    {
        internal class LRC8 : Checksum
        {
            private List<byte> _data;
            private byte _checksum;

            public LRC8()
            {
                _data = new List<byte>();
            }

            public int GetChecksumSize()
            {
                return 1;
            }

            public void Reset()
            {
                _data.Clear();
                _checksum = 0;
            }

            public void AddDataByte(byte data)
            {
                _data.Add(data);
            }

            public void AddDataBytes(List<byte> data)
            {
                _data.AddRange(data);
            }

            public void AddChecksumByte(byte checksum)
            {
                _checksum = checksum;
            }

            public void AddChecksumBytes(List<byte> checksum)
            {
                // Only the final byte of the list is kept, to match the one-byte size; an empty
                // list makes Last throw.
                _checksum = checksum.Last();
            }

            public bool CompareChecksum()
            {
                // The fold is seeded with 0, so an empty list matches only a checksum of 0; for
                // data 0x12, 0x34 the result is 0x12 ^ 0x34 = 0x26.
                return (_data.Aggregate(((byte)0), (current, data) => ((byte)(current ^ data)))) == (_checksum);
            }
        }
    }
}
