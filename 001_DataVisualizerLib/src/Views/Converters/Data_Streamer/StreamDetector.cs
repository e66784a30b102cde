/*
 * Watches a byte stream from a source for an announcement frame and records the identifier it
 * carries. The constructor couples the given source to its own UInt8 sink and registers DataIn as
 * the reader. DataIn appends each byte to a buffer and reruns Analyze, which parses from the start
 * of the buffer. A frame is a start marker, a four-byte magic value that selects a checksum from
 * _codes, twelve identifier bytes, the checksum bytes and an end marker. Once a frame passes,
 * detection latches and further input is ignored until Reset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.Converters.Data_Streamer.Checksums;

namespace DataVisualizerLib.Views.Converters.Data_Streamer
{
    internal class StreamDetector
    {
        public const byte DataStreamAutoStart = 0b0101_1111;
        public const byte DataStreamAutoEnd = 0b1010_0000;
        public const int DataStreamAutoSize = 19;

        private readonly SinkUI SinkUi;
        /// <summary>
        /// Pairs a magic value with the checksum object that validates frames carrying it; the same
        /// instance is reset and reused for each attempt.
        /// </summary>
        private readonly List<Tuple<uint, Checksum>> _codes = new List<Tuple<uint, Checksum>>();

        private readonly string _name;

        /// <summary>
        /// Bytes received but not yet ruled out; Analyze drops leading bytes that cannot begin a
        /// frame.
        /// </summary>
        private List<byte> _incoming;
        private bool _isDataStreamer;
        /// <summary>
        /// Hex text of the identifier from the last accepted frame; Reset does not clear it, so it
        /// keeps its old value until another frame is accepted.
        /// </summary>
        private StringBuilder _uid;

        public StreamDetector(string ifName, ISource source)
        {
            SinkUi = new SinkUI
            {
                SinkName = ifName + " data stream detect",
                Type = EndpointType.UInt8
            };
            SinkUi.RegisterReader(DataIn);
            _name = ifName;

            // The source is cast to SourceUI; bytes reach DataIn through this coupling.
            Coupler.Couple(source as SourceUI, SinkUi);

            _isDataStreamer = false;
            _incoming = new List<byte>();
            // This is the only magic value registered, and it is validated with the XOR checksum.
            _codes.Add(new Tuple<uint, Checksum>(0x4A8600B4, new LRC8()));
            _uid = new StringBuilder();
        }

        public string GetName()
        {
            return _name;
        }

        public SinkUI GetSinkUI()
        {
            return SinkUi;
        }

        public void Reset()
        {
            _incoming.Clear();
            _isDataStreamer = false;
            foreach (var code in _codes)
            {
                code.Item2.Reset();
            }
        }
        
        public bool StreamDetected()
        {
            return _isDataStreamer;
        }

        public string GetStreamUID()
        {
            return _uid.ToString();
        }

        public void DataIn(SinkUI sender, List<Packet> packet)
        {
            // After a frame is accepted, incoming packets are dropped rather than buffered.
            if (!_isDataStreamer)
            {
                foreach (var p in packet)
                {
                    if (p.Data is byte)
                    {
                        var data = (byte)p.Data;
                        _incoming.Add(data);
                        // Analyze runs after every byte and rescans the buffer from index 0 each
                        // time.
                        Analyze();
                    }
                }
            }
        }
        
        private void Analyze()
        {
            uint magic = 0;
            Checksum crc = null;
            var uid = new List<byte>();
            // i is the offset within the candidate frame; running past the buffered bytes ends the
            // loop and leaves a partial frame for later calls to finish.
            for (var i = 0; (i < _incoming.Count) && (!_isDataStreamer);)
            {
                var b = _incoming[i];
                if (i == 0)
                {
                    if (b == DataStreamAutoStart)
                    {
                        ++i;
                        magic = 0;
                        uid.Clear();
                    }
                    else
                    {
                        // A byte that is not a start marker cannot begin a frame, so it is
                        // discarded and index 0 is checked again without advancing i.
                        _incoming.RemoveAt(0);
                    }
                }
                else if (i < 5)
                {
                    // Offsets 1 to 4 build the magic value low byte first: B4 00 86 4A gives
                    // 0x4A8600B4.
                    magic |= ((uint)b << (8 * (i - 1)));
                    ++i;
                }
                else if (i < 17)
                {
                    // Offsets 5 to 16 are the twelve identifier bytes.
                    uid.Add(b);
                    ++i;
                }
                else
                {
                    if (i == 17)
                    {
                        foreach (var code in _codes)
                        {
                            if (code.Item1 == magic)
                            {
                                crc = code.Item2;
                                crc.Reset();
                                // The checksum covers offsets 1 to 16, the magic value and the
                                // identifier, but not the start marker.
                                crc.AddDataBytes(_incoming.GetRange(1, 16));
                            }
                        }
                        if (crc == null)
                        {
                            // When no code matches the magic value, the start byte is dropped and
                            // the scan resynchronises from the next byte.
                            _incoming.RemoveAt(0);
                            i = 0;
                            continue;
                        }
                    }
                    if (crc != null)
                    {
                        // Offsets from 17 up to 16 plus the checksum size hold checksum bytes, and
                        // the next offset must be the end marker. For LRC8, offset 17 is the
                        // checksum and offset 18 the end marker, 19 bytes in all, matching
                        // DataStreamAutoSize.
                        if ((17 + crc.GetChecksumSize()) == i)
                        {
                            if (crc.CompareChecksum() && b == DataStreamAutoEnd)
                            {
                                _isDataStreamer = true;
                                _uid.Clear();
                                foreach (var d in uid)
                                {
                                    // Each identifier byte becomes two uppercase hex digits,
                                    // giving a 24-character string.
                                    _uid.Append(d.ToString("X2"));
                                }
                            }
                            else
                            {
                                // On a checksum mismatch or a missing end marker, only the start
                                // byte is dropped, so a start marker inside the failed frame can
                                // still be found on the rescan.
                                _incoming.RemoveAt(0);
                                i = 0;
                                continue;
                            }
                        }
                        else
                        {
                            crc.AddChecksumByte(b);
                        }
                    }
                    ++i;
                }
            }
        }
    }
}
