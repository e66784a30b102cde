/*
 * Reassembles framed messages from the bytes read on the panel's data sink and passes each one to
 * a CmdHandler, whose replies go out through the data source. AddData appends incoming packets
 * under a lock, and a DispatcherTimer tick every 25 ms drains them through a state machine. The
 * machine waits for the MsgIdle marker, then reads a message id, one length byte and that many
 * payload bytes. The single length byte limits a payload to 255 bytes and is taken as is, while in
 * the payload a 0xFF pair stands for one 0xFF.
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
    internal class ParserV2 : IParser
    {
        private Adp _adp;
        private CmdHandler _cmdHandler;
        private DispatcherTimer _parseTimer;
        private ISink _sink;
        private ISource _source;
        private List<Packet> _inBuffer = new List<Packet>();
        private MsgId _msgId;
        private int _msgLength;
        private List<byte> _msgBuffer = new List<byte>();
        /// <summary>
        /// Holds a pending 0xFF within the payload. It is cleared when a length byte is read and
        /// whenever a doubled FF is consumed.
        /// </summary>
        private byte _prevData;
        private ParseState _state;

        private enum ParseState
        {
            Idle,
            MsgId,
            Length,
            Data
        }

        public ParserV2(Adp adp, ISource source, ISink sink)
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
            // AddData and Parse share this lock, so packets are never appended during a drain.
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
                            // Bytes before the MsgIdle marker are discarded.
                            if ((MsgId)Enum.ToObject(typeof(MsgId), packet.Data) == MsgId.MsgIdle)
                            {
                                _state = ParseState.MsgId;
                                continue;
                            }
                            break;
                        case ParseState.MsgId:
                            // Further MsgIdle markers are skipped. The first other value becomes
                            // the message id.
                            if ((MsgId)Enum.ToObject(typeof(MsgId), packet.Data) != MsgId.MsgIdle)
                            {
                                _msgId = (MsgId)Enum.ToObject(typeof(MsgId), packet.Data);
                                _state = ParseState.Length;
                                continue;
                            }
                            break;
                        case ParseState.Length:
                            // There is no escape handling here, so a 0xFF length byte means 255.
                            // The break leaves the switch and the loop moves on, so this byte is
                            // consumed just as with continue.
                            _msgLength = (byte)packet.Data;
                            _state = ParseState.Data;
                            // Clearing this keeps a 0xFF left over from an earlier frame from
                            // pairing with the first payload byte.
                            _prevData = 0;
                            break;
                        case ParseState.Data:
                            // With a length of zero, the first packet in this state completes the
                            // message without being stored.
                            if (_msgBuffer.Count < _msgLength)
                            {
                                // Payload bytes 01 FF FF 02 with length 3 give 01 FF 02. The first
                                // FF only sets _prevData, and the second adds one 0xFF.
                                if ((byte)packet.Data == 0xFF)
                                {
                                    if (_prevData != 0xFF)
                                    {
                                        _prevData = 0xFF;
                                    }
                                    else
                                    {
                                        _prevData = 0x00;
                                        _msgBuffer.Add((byte)0xFF);
                                    }
                                    continue;
                                }
                                _msgBuffer.Add((byte)packet.Data);
                                _prevData = (byte)packet.Data;
                            }
                            if (_msgBuffer.Count == _msgLength)
                            {
                                // If the completing byte maps to MsgIdle, the parser reads the
                                // next byte as an id; otherwise it returns to waiting for a
                                // marker.
                                if ((MsgId)Enum.ToObject(typeof(MsgId), packet.Data) != MsgId.MsgIdle)
                                    _state = ParseState.Idle;
                                else
                                    _state = ParseState.MsgId;
                                
                                string logMsg = string.Empty;
                                logMsg += string.Format("{0:X2} ", (byte)_msgId);
                                // Only the low byte of the length is logged, which for this
                                // one-byte length is the whole value.
                                logMsg += string.Format("{0:X2} ", (byte)_msgLength);
                                if (_adp.LoggingEnabled)
                                {
                                    logMsg = _msgBuffer.Aggregate(logMsg, (current, b) => current + string.Format("{0:X2} ", b));
                                    Logger.GetInstance().Write("Rx : FF " + logMsg);
                                }
                                
                                // The same list is cleared right after the call, so the handler's
                                // view of it is valid only during the call.
                                _cmdHandler.Handler(_msgId, _msgLength, _msgBuffer, packet.TimeStamp);
                                _msgBuffer.Clear();
                            }
                            break;
                    }
                }
                // The whole buffer has been consumed, so it is emptied before the lock is
                // released.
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
                // Stopping the timer first means no later tick runs Parse after the handler has
                // been disposed.
                _parseTimer.Stop();
                _cmdHandler.Dispose();
                _cmdHandler = null;
                _adp = null;
            }
        }

        ~ParserV2()
        {
            Dispose(false);
        }

        #endregion
    }
}
