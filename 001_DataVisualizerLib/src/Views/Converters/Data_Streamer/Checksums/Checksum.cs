/*
 * Checksum contract: data bytes and received checksum bytes are fed separately, CompareChecksum
 * reports whether they agree, and Reset starts over.
 */
using System.Collections.Generic;

namespace DataVisualizerLib.Views.Converters.Data_Streamer.Checksums
{
    interface Checksum
    {
        int GetChecksumSize();
        void Reset();
        void AddDataByte(byte data);
        void AddDataBytes(List<byte> data);
        void AddChecksumByte(byte checksum);
        void AddChecksumBytes(List<byte> checksum);
        bool CompareChecksum();
    }
}
