/*
 * Reassembles framed messages from the bytes read on the panel's data sink and passes each
 * complete message to a CmdHandler, which can reply through the data source. AddData only appends
 * incoming packets to a locked buffer. A DispatcherTimer tick every 25 ms drains that buffer
 * through a state machine: it waits for the MsgIdle marker, then reads a message id, a two-byte
 * length (low byte first) and that many payload bytes. In the length and payload, a pair of 0xFF
 * bytes stands for one 0xFF. The parse state lives in fields, so one message can span several
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.ADP.CmdHandlers;
using static DataVisualizerLib.Views.ADP.CmdHandlers.ProtocolV1;

namespace DataVisualizerLib.Views.ADP
{
    internal class ParserV1 : IParser, IDisposable
    {
        private Adp _adp;
        private CmdHandler _cmdHandler;
        private DispatcherTimer _parseTimer;
        private ISink _sink;
        private ISource _source;
        private List<Packet> _inBuffer = new List<Packet>();
        private MsgId _msgId;
        /// <summary>
        /// Expected payload size, built from the two length bytes. For example, 0x03 then 0x01
        /// gives 3 + (1 &lt;&lt; 8) = 259.
        /// </summary>
        private int _msgLength;
        private List<byte> _msgBuffer = new List<byte>();
        /// <summary>
        /// Holds a pending 0xFF so that the pair FF FF counts as one literal 0xFF. It is reset to
        /// 0x00 once a length byte or a doubled FF is consumed.
        /// </summary>
        private byte _prevData;
        private ParseState _state;

        private enum ParseState
        {
            Idle,
            MsgId,
            LengthLSB,
            LengthMSB,
            Data
        }

        public ParserV1(Adp adp, ISource source, ISink sink)
        {
            _adp = adp;
            _source = source;
            _sink = sink;
            _sink.RegisterReader(AddData);
            _cmdHandler = new CmdHandler(_adp, _source.Broadcast);
            _parseTimer = new DispatcherTimer()
            {
                Interval = new TimeSpan(0, 0, 0, 0, 25)
            };
            _parseTimer.Tick += Parse;
            _parseTimer.Start();
        }

        public void AddData(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count <= 0) return;
            // AddData and Parse both lock _inBuffer, so no packets are appended while a tick is
            // draining it.
            lock (_inBuffer)
            {
                _inBuffer.AddRange(packet);
            }
        }

        private void Parse(object sender, EventArgs e)
        {
            lock (_inBuffer)
            {
                for (int i = 0; i < _inBuffer.Count; i++)
                {
                    var packet = _inBuffer[i];
                    switch (_state)
                    {
                        case ParseState.Idle:
                            // Bytes before the MsgIdle marker are discarded. The marker moves the
                            // parser on to reading the id.
                            if ((MsgId)Enum.ToObject(typeof(MsgId), packet.Data) == MsgId.MsgIdle)
                            {
                                _state = ParseState.MsgId; 
                                continue;
                            }
                            break;
                        case ParseState.MsgId:
                            // Repeated MsgIdle markers keep the parser in this state. The first
                            // other value is taken as the message id.
                            if ((MsgId)Enum.ToObject(typeof(MsgId), packet.Data) != MsgId.MsgIdle)
                            {
                                _msgId = (MsgId)Enum.ToObject(typeof(MsgId), packet.Data);
                                _state = ParseState.LengthLSB;
                                continue;
                            }
                            break;
                        case ParseState.LengthLSB:
                            // A first 0xFF is held back unused. The next byte, or a second 0xFF,
                            // becomes the length byte, so FF FF yields 255.
                            if ((byte)packet.Data == 0xFF && _prevData != 0xFF)
                            {
                                _prevData = 0xFF;
                                continue;
                            }
                            _prevData = 0x00;
                            _msgLength = (byte)packet.Data;
                            _state = ParseState.LengthMSB;
                            continue;
                        case ParseState.LengthMSB:
                            if ((byte)packet.Data == 0xFF && _prevData != 0xFF)
                            {
                                _prevData = 0xFF;
                                continue;
                            }
                            _prevData = 0x00;
                            _msgLength += (byte)packet.Data << 8;
                            _state = ParseState.Data;
                            continue;
                        case ParseState.Data:
                            // With a length of zero, nothing is stored and the first packet in
                            // this state completes the message.
                            if (_msgBuffer.Count < _msgLength)
                            {
                                if ((byte)packet.Data == 0xFF)
                                {
                                    if (_prevData != 0xFF)
                                    {
                                        _prevData = 0xFF;
                                        continue;
                                    }
                                    _prevData = 0x00;
                                    _msgBuffer.Add((byte)0xFF);
                                    continue;
                                }
                                _msgBuffer.Add((byte)packet.Data);
                                _prevData = (byte)packet.Data;
                            }
                            if (_msgBuffer.Count == _msgLength)
                            {
                                // The byte that completed the message picks the next state. If it
                                // maps to MsgIdle, the next byte is read as a new id; otherwise
                                // the parser waits for a marker.
                                if ((MsgId)Enum.ToObject(typeof(MsgId), packet.Data) != MsgId.MsgIdle)
                                    _state = ParseState.Idle;
                                else
                                    _state = ParseState.MsgId;

                                #region Logging
                                string logMsg = string.Empty;
                                logMsg += string.Format("{0:X2} ", (byte)_msgId);
                                // Only the low byte of the length goes into the log line.
                                logMsg += string.Format("{0:X2} ", (byte)_msgLength);
                                if (_adp.LoggingEnabled)
                                {
                                    logMsg = _msgBuffer.Aggregate(logMsg, (current, b) => current + string.Format("{0:X2} ", b));
                                    Logger.GetInstance().Write("Rx : FF " + logMsg);
                                }
                                #endregion
                                // The handler receives the same list that is cleared right after
                                // the call, so its contents are valid only during the call.
                                _cmdHandler.Handler(_msgId, _msgLength, _msgBuffer, packet.TimeStamp);
                                _msgBuffer.Clear();
                            }
                            break;
                    }
                }
                // Every buffered packet has now passed through the state machine, so the buffer is
                // emptied before the lock is released.
                _inBuffer.Clear();
            }
        }

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopping the timer first means no later tick calls Parse after the handler has
                // been disposed.
                _parseTimer.Stop();
                _cmdHandler.Dispose();
                _cmdHandler = null;
                _adp = null;
            }
        }

        ~ParserV1()
        {
            Dispose(false);
        }

        #endregion
    }
}
