/*
 * Runs a handshake on incoming protocol messages, then routes later messages to a handler for the
 * negotiated version. Until a handshake request has the right length, a known version byte and a
 * matching key, each message goes to Handshaker. When the handshake succeeds, messages go to
 * HandlerV1 or HandlerV2. Replies pass through SendRsp, which escapes payload bytes and invokes
 * the broadcast delegate.
 */
using System;
using System.Collections.Generic;

namespace DataVisualizerLib.Views.ADP.CmdHandlers
{
    public class CmdHandler : IDisposable
    {
        public delegate void BroadcastHandler(List<Packet> packet);
        /// <summary>
        /// Receives every reply that SendRsp builds; when it is null, replies are dropped.
        /// </summary>
        private BroadcastHandler Broadcast;

        private Adp _adp;
        private Handler _handler;
        /// <summary>
        /// Set only after a full handshake succeeds; while it is false, _handler is not used for
        /// routing.
        /// </summary>
        private bool _handshakeSent;

        public CmdHandler (Adp adp, BroadcastHandler broadcast)
        {
            _adp = adp;
            Broadcast = broadcast;
        }

        public void Handler(ProtocolV1.MsgId msgId, int msgLength, List<byte> msgBuffer, TimeSpan time)
        {
            if (!_handshakeSent)
            {
                Handshaker(msgId, msgLength, msgBuffer, time);
            }
            else
            {
                // A true return ends the session: the flag, the Adp and the handler are cleared,
                // then the same message is offered to Handshaker in case it starts a new
                // handshake.
                if (_handler.HandleCmd(msgId, msgLength, msgBuffer, time))
                {
                    _handshakeSent = false;
                    _adp.Reset();
                    _handler = null;
                    Handshaker(msgId, msgLength, msgBuffer, time);
                }
            }
        }

        private void Handshaker(ProtocolV1.MsgId msgId, int msgLength, List<byte> msgBuffer, TimeSpan time)
        {
               
            //Handshake
            if (msgId == ProtocolV1.MsgId.MsgReqHandshake && !_handshakeSent)
            {
                // Every reply begins with these four fixed bytes and then gets one status byte:
                // 0x00 on success, 0x01 for an unknown version, 0x02 for a wrong key or a wrong
                // length.
                var handshakePacket = new List<Packet>();
                _adp.SendDebugDataToStatusBox("Received handshake msgid");
                handshakePacket.Add(new Packet(TimeSpan.Zero, (byte)0xFF));
                handshakePacket.Add(new Packet(TimeSpan.Zero, (byte)0x10));
                handshakePacket.Add(new Packet(TimeSpan.Zero, (byte)0x01));
                handshakePacket.Add(new Packet(TimeSpan.Zero, (byte)0x00));
                                
                // Verify the lenght of the packet
                if (msgLength == 10)
                {
                    _adp.SendDebugDataToStatusBox("  Correct length of 9bytes");
                    var correctKey = false;
                    // Is the version included?
                    switch(msgBuffer[0])
                    {
                        // msgBuffer[0] holds the version; any value other than 0x01 or 0x02 leaves
                        // correctKey false and _handler unchanged.
                        case 0x01:
                            _adp._window.Minimize();
                            correctKey = true;
                            _handler = new HandlerV1(_adp, Broadcast);
                            break;
                        case 0x02:
                            _adp._window.Minimize();
                            correctKey = true;
                            _handler = new HandlerV2(_adp, Broadcast);
                            break;
                    }

                    if (correctKey == false)
                    {
                        _adp.SendDebugDataToStatusBox("  VERSION NOT FOUND!");
                        handshakePacket.Add(new Packet(TimeSpan.Zero, (byte)0x01));
                    }
                    else
                    {
                        _adp.SendDebugDataToStatusBox("  Valid version");
                        // The key occupies msgBuffer[2] through [9]; the first mismatch adds
                        // status 0x02 and stops the loop, so only one status byte is ever added.
                        for (int counter = 0; counter < 8; counter++)
                        {
                            if (ProtocolV1.HandshakeKey[counter] != msgBuffer[counter + 2])
                            {
                                _adp.SendDebugDataToStatusBox("  WRONG KEY!");
                                handshakePacket.Add(new Packet(TimeSpan.Zero, (byte)0x02));
                                correctKey = false;
                                break;
                            }
                        }

                        if (correctKey)
                        {
                            _handshakeSent = true;
                            // Bit 0x02 of msgBuffer[1] controls demo mode; for example, 0x03 turns
                            // it on and 0x01 leaves it off.
                            _adp.ActivateDemoMode((msgBuffer[1] & 0x02) != 0);                                                       
                            _adp.SendDebugDataToStatusBox("  Correct key");
                            handshakePacket.Add(new Packet(TimeSpan.Zero, (byte)0x00));
                        }
                    }
                }
                else
                {
                    _adp.SendDebugDataToStatusBox("  WRONG LENGTH");
                    handshakePacket.Add(new Packet(TimeSpan.Zero, (byte)0x02)); //wrong length
                }

                SendRsp(handshakePacket);
            }
            
        }

        /// <summary>
        /// Copies the first three packets as they are, writes any later 0xFF packet twice, and
        /// appends a closing 0xFF. For example, FF 10 01 00 00 becomes FF 10 01 00 00 FF. Input
        /// with fewer than three packets sends nothing.
        /// </summary>
        public void SendRsp(List<Packet> data)
        {
            if (data.Count < 3)
                return;

            var buffer = new List<Packet>() {data[0], data[1], data[2]};

            for (int i = 3; i < data.Count; i++)
            {
                if ((byte) data[i].Data == 0xFF)
                {
                    buffer.Add(data[i]);
                }
                buffer.Add(data[i]);
            }

            buffer.Add(new Packet(TimeSpan.Zero, (byte)0xFF));

            if (Broadcast != null) 
                Broadcast.Invoke(buffer);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the disposing path does work: it disposes _handler if that implements IDisposable
        /// and drops the Adp reference.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if(disposing)
            {
                var d = _handler as IDisposable;
                if(d != null)
                d.Dispose();
                _adp = null;
            }
        }

        ~CmdHandler()
        {
            Dispose(false);
        }
    }
}
