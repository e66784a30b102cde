/*
 * Contract for handlers that take packet lists from a SinkUI, matching the ReaderDelegate
 * signature.
 */
using System.Collections.Generic;

using DataVisualizerLib.UI;

namespace DataVisualizerLib.Views.ADP.CmdHandlers
{
    public interface IParser
    {
        void AddData(SinkUI sender, List<Packet> packet);

    }
}
