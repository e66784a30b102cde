using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using System.Collections.Generic;

namespace DataVisualizerLib.Views.ADP
{
    /// <summary>
    /// Class to find ADP data in a datastream.
    /// </summary>
    internal class ADPDetector
    {
        /// <summary>
        /// Sink object
        /// </summary>
        private readonly SinkUI SinkUi;

        /// <summary>
        /// Name of the sink
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// Flag to mark if an ADP was found or not
        /// This will prevent this object from acting on any further data after an ADP was detected.
        /// </summary>
        private bool _isADP;

        /// <summary>
        /// ADP Header Sequence. Used to identify when ADPs are sent instead of normal data.
        /// </summary>
        private readonly int[] _sequence = { 0xff, 0x00, 0x0a, 0x00, 0x01, 0x00, 0x58, 0x99, 0xab, 0xc9, 0x0f, 0xe2, 0xf7, 0xaa };

        /// <summary>
        /// Variable to track the number of successful bytes in an ADP sequence.
        /// Used to identify the entire sequence.
        /// </summary>
        private int _seqCnt;

        private bool _useGPIO;

        private int _version;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ifName">Interface name</param>
        /// <param name="source">Data Source object for this Detector object</param>
        public ADPDetector(string ifName, ISource source)
        {
            SinkUi = new SinkUI
            {
                SinkName = ifName + " ADP detect",
                Type = EndpointType.UInt8
            };

            SinkUi.RegisterReader(DataIn);

            _name = ifName;

            // The source is cast with "as"; a source that is not a SourceUI reaches Couple as
            // null.
            Coupler.Couple(source as SourceUI, SinkUi);

            _isADP = false;
        }

        /// <summary>
        /// Get the name of this object
        /// </summary>
        /// <returns>Object name</returns>
        public string GetName()
        {
            return _name;
        }

        /// <summary>
        /// Get the Sink Object
        /// </summary>
        /// <returns>Sink Object</returns>
        public SinkUI GetSinkUI()
        {
            return SinkUi;
        }

        /// <summary>
        /// Check if an ADP was detected in the datastream.
        /// </summary>
        /// <returns>Status of ADPs in the stream</returns>
        public bool ADPDetected()
        {
            return _isADP;
        }

        public bool UseGPIO()
        {
            return _useGPIO;
        }

        /// <summary>
        /// Nothing shown assigns the version, so this returns 0.
        /// </summary>
        public int VersionDetected()
        {
            return _version;
        }
        
        /// <summary>
        /// Callback function for incoming data
        /// </summary>
        /// <param name="sender">Source of the incoming packet</param>
        /// <param name="packet">Packet with incoming data</param>
        public void DataIn(SinkUI sender, List<Packet> packet)
        {
            // Once the full signature has been seen, all later data is ignored, so detection
            // happens only once per detector.
            if (_isADP) return;

            foreach (Packet p in packet)
            {
                // Check the header of the packet for a sequence of bytes that aligns with the ADP header signature.
                if ((byte)p.Data == _sequence[_seqCnt])
                {
                    // The count carries over between calls, so a signature split across several
                    // batches is still recognised.
                    _seqCnt++;

                    // Break out when the whole ADP header sequence is found
                    if (_seqCnt == _sequence.Length)
                    {
                        _isADP = true;
                        // Stop at the last signature byte; packets after it in the same batch are
                        // not examined.
                        break;
                    }
                }
                else
                {
                    // Logic to skip past indexes for the ADP signature verification.
                    // These bytes are not fixed in the sequence, so we need to ignore these indexes.
                    switch (_seqCnt)
                    {
                        // Index 4 is a variable header byte: any value advances the match, and a
                        // matching value already advanced above.
                        case 4:
                            _seqCnt++;
                            break;
                        // Index 5 is the second variable byte. A mismatch here signals GPIO use
                        // and sets the GPIO flag.
                        case 5:
                            _useGPIO = true;
                            _seqCnt++;
                            break;
                        default:
                            // A mismatch elsewhere restarts the match, but a byte equal to the
                            // first signature byte counts as a new start (count 1) so an
                            // overlapping header is not missed.
                            _seqCnt = ((byte) p.Data == _sequence[0]) ? 1 : 0;
                            break;
                    }
                }
            }
        }
    }
}
