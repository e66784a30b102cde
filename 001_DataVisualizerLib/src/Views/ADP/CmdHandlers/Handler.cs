/*
 * Base for version-specific handlers; when HandleCmd returns true, CmdHandler resets and waits for
 * a new handshake.
 */
using System;
using System.Collections.Generic;

namespace DataVisualizerLib.Views.ADP.CmdHandlers
{
    public abstract class Handler
    {
        public abstract bool HandleCmd(ProtocolV1.MsgId msgId, int msgLength, List<byte> msgBuffer, TimeSpan time);
        public abstract void CleanUp();
    }
}
