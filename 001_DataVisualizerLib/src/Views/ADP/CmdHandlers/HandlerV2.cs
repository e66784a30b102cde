/*
 * Turns messages from a connected device into graphs, dashboards and terminals, links them to data
 * streams, and answers over a byte-framed channel. HandleCmd switches on the message id. It
 * creates or updates streams, graphs, axes, plots, bands, string and cursor controls, terminals,
 * dashboards and dashboard elements, records each in an id-keyed list, and joins source and sink
 * endpoints through Coupler. Replies and outgoing stream data are queued as single-byte Packets in
 * _outBuffer, then flushed by SendRsp, which escapes the frame and hands it to the Broadcast
 * delegate. A 25 ms timer drains the input streams into the same buffer, so both paths lock
 * _outBuffer, and _inStreams is locked wherever the poller could be walking it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Views.Dashboard;
using DataVisualizerLib.Views.Graph;
using DataVisualizerLib.Views.Graph.UI;
using Color = System.Windows.Media.Color;

namespace DataVisualizerLib.Views.ADP.CmdHandlers
{
    /// <summary>
    /// Keeps every per-connection registry in a list of tuples keyed by the numeric ids carried in
    /// device messages. Lookups scan these lists linearly: the foreach loops keep the last match,
    /// and the LINQ First calls take the first match.
    /// </summary>
    internal class HandlerV2 : Handler
    {
        /// <summary>
        /// Receives each frame that SendRsp builds. When this is null the frame is dropped, but
        /// _outBuffer is still cleared.
        /// </summary>
        private CmdHandler.BroadcastHandler Broadcast;
        /// <summary>
        /// Supplies the sandbox, the status box, the stream panel and the app settings that the
        /// message cases write to. Dispose sets it to null.
        /// </summary>
        private Adp _adp;
        /// <summary>
        /// Filled by MsgConfInfo together with _appName. Both strings are reset to empty at the
        /// start of every such message, before parsing.
        /// </summary>
        private string _appDescription;
        private string _appName;
        /// <summary>
        /// Keyed as (AxisId, GraphId). This is the reverse of the band, plot, string and cursor
        /// lists, which put GraphId first. Keep that in mind when writing lookups.
        /// </summary>
        private readonly List<Tuple<ushort, ushort, AxisControl>> _axes = new List<Tuple<ushort, ushort, AxisControl>>();
        /// <summary>
        /// Band controls for Bool streams, keyed (GraphId, AxisId, StreamId).
        /// </summary>
        private readonly List<Tuple<ushort, ushort, ushort, BandControl>> _bands = new List<Tuple<ushort, ushort, ushort, BandControl>>();
        /// <summary>
        /// Keyed (DashboardId, ElementId). MsgConfElement compares the dashboard id masked to its
        /// low seven bits. MsgConfAddToElement compares the id exactly as received.
        /// </summary>
        private readonly List<Tuple<ushort, ushort, IDashboardElement>> _dashElements = new List<Tuple<ushort, ushort, IDashboardElement>>();
        /// <summary>
        /// Each dashboard is stored under the id exactly as received at creation. Lookups compare
        /// that stored id with the low seven bits of the incoming id.
        /// </summary>
        private readonly List<Tuple<ushort, DashboardPanel>> _dashboards = new List<Tuple<ushort, DashboardPanel>>();
        private readonly List<Tuple<ushort, Graph.Graph>> _graphs = new List<Tuple<ushort, Graph.Graph>>();
        private readonly List<Tuple<ushort, ushort, ushort, HCursorControl>> _hcursors = new List<Tuple<ushort, ushort, ushort, HCursorControl>>();
        /// <summary>
        /// Streams whose data flows toward the device: PollStreams reads them and Send frames their
        /// bytes. Cursors, terminals and elements use them as sinks. Every access is locked on this
        /// list because the poller enumerates it on each tick.
        /// </summary>
        private readonly List<Stream> _inStreams = new List<Stream>();
        /// <summary>
        /// Ticks every 25 ms on the dispatcher to drain _inStreams. It is stopped by CleanUp.
        /// </summary>
        private DispatcherTimer _streamPollTimer;
        /// <summary>
        /// Fires once after one second to end the hold-off window.
        /// </summary>
        private DispatcherTimer _holdOffTimer;
        /// <summary>
        /// Starts true, and HoldOffEnd clears it exactly once. While it is true, MsgReqHandshake
        /// reports false to the caller.
        /// </summary>
        private bool _holdOff = true;
        /// <summary>
        /// Holds the unescaped bytes of the next frame, one byte per Packet with a zero timestamp.
        /// SendRsp escapes the bytes, sends them and clears the list. HandleCmd and PollStreams
        /// both write here, each while holding this list's lock.
        /// </summary>
        private readonly List<Packet> _outBuffer = new List<Packet>();
        /// <summary>
        /// Streams fed by the device through MsgDataStream. Bands, plots and string controls draw
        /// from them, and they can also feed terminals and dashboard elements.
        /// </summary>
        private readonly List<Stream> _outStreams = new List<Stream>();
        /// <summary>
        /// Plot controls for the six integer stream types, keyed (GraphId, AxisId, StreamId).
        /// </summary>
        private readonly List<Tuple<ushort, ushort, ushort, PlotControl>> _plots = new List<Tuple<ushort, ushort, ushort, PlotControl>>();
        /// <summary>
        /// String controls for String streams, with the same key order as plots.
        /// </summary>
        private readonly List<Tuple<ushort, ushort, ushort, StringControl>> _strings = new List<Tuple<ushort, ushort, ushort, StringControl>>();
        /// <summary>
        /// Terminals keyed by TerminalId.
        /// </summary>
        private readonly List<Tuple<ushort, Terminal>> _terminals = new List<Tuple<ushort, Terminal>>();


        /// <summary>
        /// Both timers start at once, so polling and the one-second hold-off run from construction.
        /// The adp and the broadcast delegate are stored first because the first tick already uses
        /// them.
        /// </summary>
        public HandlerV2(Adp adp, CmdHandler.BroadcastHandler broadcast)
        {
            _adp = adp;
            Broadcast = broadcast;
            _streamPollTimer = new DispatcherTimer();
            _streamPollTimer.Tick += PollStreams;
            // 25 milliseconds. Together with the 250-byte cap in PollStreams, one input stream can
            // forward at most 250 bytes per tick.
            _streamPollTimer.Interval = new TimeSpan(0, 0, 0, 0, 25);
            _streamPollTimer.Start();
            _holdOffTimer = new DispatcherTimer();
            _holdOffTimer.Tick += HoldOffEnd;
            // One second. After this, handshake requests succeed.
            _holdOffTimer.Interval = new TimeSpan(0, 0, 0, 1);
            _holdOffTimer.Start();
        }

        /// <summary>
        /// Stops only the stream poller. The hold-off timer stops itself on its first tick.
        /// </summary>
        public override void CleanUp()
        {
            _streamPollTimer.Stop();
        }

        /// <summary>
        /// Runs once. Stopping the timer prevents further ticks, and clearing _holdOff lets
        /// MsgReqHandshake return true from then on.
        /// </summary>
        public void HoldOffEnd(object sender, EventArgs e)
        {
            _holdOffTimer.Stop();
            _holdOff = false;
        }

        /// <summary>
        /// On each tick, takes up to 250 buffered bytes from every input stream and sends each
        /// batch as its own data frame. Holding the _inStreams lock stops HandleCmd from adding a
        /// stream while this loop enumerates the list.
        /// </summary>
        public void PollStreams(object sender, EventArgs e)
        {
            lock (_inStreams)
            {
                foreach (var stream in _inStreams)
                {
                    var res = stream.DataCount();
                    if (res > 0)
                    {
                        // The cap keeps Send's length byte within a byte: 2 + 250 = 252, and the
                        // count byte is at most 250. Example: a stream holding 600 bytes goes out
                        // as 250, 250 and 100 bytes over three ticks.
                        if (res > 250)
                            res = 250;
                        // Send writes into _outBuffer without locking. This lock keeps the data
                        // frame from mixing with a reply that HandleCmd is building.
                        lock (_outBuffer)
                        {
                            Send(stream, stream.FetchDataFromBuffer(res));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues one data frame and flushes it at once. Layout: start byte 255, id 20, length
        /// (stream id byte + count byte + data), stream id, count, then the data bytes. Example:
        /// stream 3 with data 0x10, 0x20 queues 255, 20, 4, 3, 2, 0x10, 0x20. It does not lock
        /// _outBuffer itself; PollStreams holds that lock around the call. Returns true in every
        /// case.
        /// </summary>
        public bool Send(Stream stream, List<byte> data)
        {
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)255));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)20));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)(2 + data.Count)));
            // The stream id is cast to byte, so only its low eight bits are sent.
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)stream.GetId()));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)data.Count));
            foreach (var d in data)
            {
                _outBuffer.Add(new Packet(TimeSpan.Zero, d));
            }
            // SendRsp doubles any 255 in the payload and appends the closing 255.
            SendRsp();
            return true;
        }

        /// <summary>
        /// Handles one decoded message: msgBuffer is the payload, msgLength its length, and time is
        /// handed to streams that receive data. Each configuration case updates the registries and
        /// queues one acknowledgement through AddRsp; some cases check the payload length first.
        /// The queued reply is flushed after the switch. Returns true only for a handshake after
        /// the hold-off; every other path, including a thrown exception, returns false.
        /// </summary>
        public override bool HandleCmd(ProtocolV1.MsgId msgId, int msgLength, List<byte> msgBuffer, TimeSpan time)
        {
            // Holding the buffer lock for the whole message keeps the poller's data frames out of
            // the middle of a reply.
            lock (_outBuffer)
            {
                try
                {
                    switch (msgId)
                    {
                        // Returns before SendRsp, so a handshake queues no reply. The caller
                        // receives the hold-off state as the result instead.
                        case ProtocolV1.MsgId.MsgReqHandshake:
                            return !_holdOff;

                        // Status reply: a frame with id 18 and a two-byte payload of zeros.
                        case ProtocolV1.MsgId.MsgReqStatus:
                            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)255));
                            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)18));
                            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)2));
                            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0));
                            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0));
                            break;

                        // Creates or removes a stream. Bit 7 of StreamId requests removal and the
                        // low seven bits are the id, so 0x85 removes stream 5 and 0x05 creates it.
                        // Here ok means rejected: any failed check sets it, and the reply sends
                        // its negation.
                        case ProtocolV1.MsgId.MsgConfStream:
                            _adp.SendDebugDataToStatusBox("MsgConfStream");
                            var ok = false;

                            // Short payloads are refused before parsing. Bytes 1 and 3 of
                            // msgBuffer are read directly below.
                            if (msgLength < 5)
                            {
                                _adp.SendDebugDataToStatusBox("  WRONG LENGTH!");
                                AddRsp(false);
                                break;
                            }

                            _adp.SendDebugDataToStatusBox("  Correct length");
                            // The id, mode and label come from the parsed structure. The type and
                            // state are read from msgBuffer[1] and msgBuffer[3] directly.
                            var confStream = new ProtocolV2.ConfStream(msgBuffer);
                            // An output stream that already has this id is removed if the removal
                            // bit is set. Without the bit, the create request fails.
                            if (_outStreams.Any(stre => (stre.GetId() == (confStream.StreamId & 0x7F))))
                            {
                                if ((confStream.StreamId & 128) != 0)
                                {
                                    Stream stre = null;
                                    // Removal keeps the last matching stream, cleans it up and
                                    // drops it from _outStreams. The removal bit also skips the
                                    // creation block, so the reply is success even when no stream
                                    // matched.
                                    foreach (var strw in _outStreams)
                                    {
                                        if (strw.GetId() == (confStream.StreamId & 0x7F))
                                        {
                                            stre = strw;
                                        }
                                    }
                                    if (stre != null)
                                    {
                                        stre.CleanUp();
                                        _outStreams.Remove(stre);
                                    }
                                }
                                else
                                {
                                    // The id is taken, so the request is rejected instead of
                                    // creating a second stream with it.
                                    ok = true;
                                }
                            }
                            // Everything inside this block runs only for create requests.
                            if ((confStream.StreamId & 128) == 0)
                            {
                                // An input stream with the id also rejects the request. With the
                                // check above, a new id must be absent from both lists, so stream
                                // ids stay unique across _inStreams and _outStreams.
                                if (_inStreams.Any(stre => (stre.GetId() == (confStream.StreamId & 0x7F))))
                                {
                                    ok = true;
                                }
                                // The type byte must map to a defined Stream.Type; an undefined
                                // value rejects the request. The initial Bool only matters if the
                                // value is defined, and then it is overwritten.
                                var dataType = Stream.Type.Bool;
                                if (Enum.IsDefined(typeof (Stream.Type), (int) (msgBuffer[1])))
                                {
                                    dataType = (Stream.Type) Enum.ToObject(typeof (Stream.Type), msgBuffer[1]);
                                }
                                else
                                {
                                    ok = true;
                                }
                                var dir = Stream.Direction.In;
                                var mode = Stream.Mode.Stream;
                                // Mode 0 is an input stream, 1 an input value and 2 an output
                                // stream. Any other mode rejects the request. Input streams are
                                // drained toward the device by PollStreams; output streams are fed
                                // by MsgDataStream.
                                switch (confStream.Mode)
                                {
                                    case 0:
                                        dir = Stream.Direction.In;
                                        mode = Stream.Mode.Stream;
                                        break;
                                    case 1:
                                        dir = Stream.Direction.In;
                                        mode = Stream.Mode.Value;
                                        break;
                                    case 2:
                                        dir = Stream.Direction.Out;
                                        mode = Stream.Mode.Stream;
                                        break;
                                    default:
                                        ok = true;
                                        break;
                                }
                                // The state byte must map to a defined Stream.State, otherwise the
                                // request is rejected.
                                var state = Stream.State.On;
                                if (Enum.IsDefined(typeof(Stream.State), (int) (msgBuffer[3])))
                                {
                                    state = (Stream.State)Enum.ToObject(typeof(Stream.State), msgBuffer[3]);
                                }
                                else
                                {
                                    ok = true;
                                }
                                var label = confStream.Label;
                                var maxValue = new byte[0];
                                if (!ok)
                                {
                                    var dirString = (dir == Stream.Direction.In) ? "Input" : "Output";
                                    _adp.SendMessageToStatusBox(dirString + " Stream (" +
                                                                confStream.StreamId.ToString(
                                                                    CultureInfo.InvariantCulture) + ") created: " + label +
                                                                " ");
                                    // Bit 7 of StreamId is clear on this path, so the stored id
                                    // equals the masked id used in lookups. The stream is shown in
                                    // the stream panel and registered by direction. The input list
                                    // is locked because PollStreams may be enumerating it.
                                    var newStream = new Stream(confStream.StreamId, label, dataType, dir, state, mode, maxValue);
                                    _adp.StreamPanel.Children.Add(newStream);
                                    if (dir == Stream.Direction.Out)
                                    {
                                        _outStreams.Add(newStream);
                                    }
                                    else
                                    {
                                        lock (_inStreams)
                                        {
                                            _inStreams.Add(newStream);
                                        }
                                    }
                                }
                            }
                            // Because ok marks rejection, success is sent only when no check
                            // failed, or on the removal path.
                            AddRsp(!ok);
                            break;

                        // Creates a graph, or for a known id updates only its title and
                        // background. Draw and scale modes are applied only at creation. Payloads
                        // shorter than 43 bytes are refused.
                        case ProtocolV1.MsgId.MsgConfGraph:
                            _adp.SendDebugDataToStatusBox("MsgConfGraph");
                            if (msgLength < 43)
                            {
                                _adp.SendDebugDataToStatusBox("  WRONG LENGTH!");
                                AddRsp(false);
                                break;
                            }
                            var confGraph = new ProtocolV1.ConfGraph(msgBuffer);
                            // A known graph is changed in place and acknowledged, and nothing new
                            // is added to the sandbox.
                            if (_graphs.Any(gra => (gra.Item1 == confGraph.GraphId)))
                            {
                                var graph = _graphs.First(gra => (gra.Item1 == confGraph.GraphId)).Item2;
                                graph.SetTitle(confGraph.GraphLabel);
                                graph.SetBackgroundColor(confGraph.BackgroundColor);
                                AddRsp(true);
                            }
                            else
                            {
                                _adp.SendMessageToStatusBox("Graph created: " + confGraph.GraphLabel);
                                // A new graph starts with no axes and its config panel closed.
                                // Axes are added later through MsgConfAxis.
                                var graph = new Graph.Graph(_adp.GetApp());
                                graph.ClearAxes();
                                graph.ConfigOpen(false);
                                graph.SetTitle(confGraph.GraphLabel);
                                graph.SetBackgroundColor(confGraph.BackgroundColor);
                                graph.SetScrollMode(confGraph.DrawMode);
                                graph.SetScaleMode(confGraph.ScaleMode);
                                _graphs.Add(new Tuple<ushort, Graph.Graph>(confGraph.GraphId, graph));
                                _adp.AddElementToSandbox(graph);
                                AddRsp(true);
                            }
                            break;

                        // Adds an axis to an existing graph, and the payload must be exactly 42
                        // bytes. Re-sending a known (AxisId, GraphId) pair succeeds without
                        // changing that axis.
                        case ProtocolV1.MsgId.MsgConfAxis:
                            _adp.SendDebugDataToStatusBox("MsgConfAxis");
                            if (msgLength != 42)
                            {
                                _adp.SendDebugDataToStatusBox("  WRONG LENGTH!");
                                AddRsp(false);
                                break;
                            }
                            var confAxis = new ProtocolV1.ConfAxis(msgBuffer);
                            if (_axes.Any(ax => (ax.Item1 == confAxis.AxisId && (ax.Item2 == confAxis.GraphId))))
                            {
                                AddRsp(true);
                            }
                            else
                            {
                                var result = false;
                                // Every graph entry with this id gets the axis. With no matching
                                // graph, result stays false and the reply is failure.
                                foreach (var gra in _graphs)
                                {
                                    if (gra.Item1 == confAxis.GraphId)
                                    {
                                        _adp.SendMessageToStatusBox("Added axis (" + confAxis.AxisId + ") to graph (" +
                                                                    confAxis.GraphId + ")");
                                        var newAxis = gra.Item2.AddAxis();
                                        newAxis.SetColor(confAxis.Color);
                                        newAxis.SetTitle(confAxis.Label);
                                        // The range is Ymin and Ymax multiplied by ScaleNumerator
                                        // / ScaleDenominator, computed in double. Example: Ymin
                                        // -1000, Ymax 1000, numerator 1 and denominator 100 give
                                        // -10 to 10. A zero denominator yields an infinite or NaN
                                        // factor rather than an exception.
                                        newAxis.SetRange(confAxis.Ymin*((double) confAxis.ScaleNumerator/confAxis.ScaleDenominator),
                                            confAxis.Ymax*((double) confAxis.ScaleNumerator/confAxis.ScaleDenominator));
                                        result = true;
                                        _axes.Add(new Tuple<ushort, ushort, AxisControl>(
                                            confAxis.AxisId,
                                            confAxis.GraphId,
                                            newAxis
                                            ));
                                    }
                                }
                                AddRsp(result);
                            }
                            break;

                        // Attaches an output stream to an axis, using a display chosen by the
                        // stream's data type. The payload must be exactly 29 bytes.
                        case ProtocolV1.MsgId.MsgConfAddToGraph:
                            _adp.SendDebugDataToStatusBox("MsgConfAddToGraph");
                            if (msgLength != 29)
                            {
                                _adp.SendDebugDataToStatusBox("  WRONG LENGTH!");
                                AddRsp(false);
                                break;
                            }
                            var addToGraph = new ProtocolV1.ConfAddToGraph(msgBuffer);
                            AxisControl axis;
                            // The axis must already be registered, matched in _axes key order
                            // (AxisId, GraphId). Otherwise the reply is failure.
                            if (_axes.Any(ax => ax.Item1 == addToGraph.AxisId && ax.Item2 == addToGraph.GraphId))
                            {
                                axis = _axes.First(ax => ax.Item1 == addToGraph.AxisId && ax.Item2 == addToGraph.GraphId).Item3;
                            }
                            else
                            {
                                AddRsp(false);
                                break;
                            }
                            Stream stream;
                            // Only output streams, the ones fed by the device, can be drawn. An
                            // input stream id fails here.
                            if (_outStreams.Any(str => str.GetId() == addToGraph.StreamId))
                            {
                                stream = _outStreams.First(str => str.GetId() == addToGraph.StreamId);
                            }
                            else
                            {
                                AddRsp(false);
                                break;
                            }
                            var streamType = stream.GetDataType();
                            // Bool streams become bands, the six integer types become plots and
                            // String streams become string controls. Any other type fails.
                            switch (streamType)
                            {
                                case Stream.Type.Bool:
                                    BandControl band;
                                    // A repeated request for an existing band is acknowledged as
                                    // is; its color and title are not changed.
                                    if (_bands.Any(plt => plt.Item1 == addToGraph.GraphId && plt.Item2 == addToGraph.AxisId && plt.Item3 == addToGraph.StreamId))
                                    {
                                        band = _bands.First(plt => plt.Item1 == addToGraph.GraphId && plt.Item2 == addToGraph.AxisId && plt.Item3 == addToGraph.StreamId)
                                            .Item4;
                                        AddRsp(true);
                                    }
                                    else
                                    {
                                        _adp.SendMessageToStatusBox("Adding band stream (" + addToGraph.StreamId + ") to axis (" +
                                                                    addToGraph.AxisId + ") on graph (" + addToGraph.GraphId +
                                                                    ")");
                                        band = axis.AddBand();
                                        band.SetColor(addToGraph.Color);
                                        // The band title is the stream's name, looked up again in
                                        // _outStreams by the same id.
                                        band.SetTitle(
                                            _outStreams.First(st => st.GetId() == addToGraph.StreamId).GetName());
                                        _bands.Add(new Tuple
                                            <ushort, ushort, ushort, BandControl>(
                                            addToGraph.GraphId,
                                            addToGraph.AxisId,
                                            addToGraph.StreamId,
                                            band));
                                        // Links the stream's source endpoint to the band's sink
                                        // endpoint. The status line then names both.
                                        Coupler.Couple(stream.GetSourceUI(), band.GetSinkUI());
                                        _adp.SendMessageToStatusBox("Connected endpoint " + stream.GetSourceUI().SourceName +
                                                                    " to " +
                                                                    band.GetSinkUI().SinkName);
                                        AddRsp(true);
                                    }
                                    break;
                                case Stream.Type.Uint8:
                                case Stream.Type.Int8:
                                case Stream.Type.Uint16:
                                case Stream.Type.Int16:
                                case Stream.Type.Uint32:
                                case Stream.Type.Int32:
                                    PlotControl plot;
                                    // A repeated request reconfigures an existing plot's scaling,
                                    // color and visibility. The time mode is set only when the
                                    // plot is first created.
                                    if (_plots.Any(plt => plt.Item1 == addToGraph.GraphId && plt.Item2 == addToGraph.AxisId && plt.Item3 == addToGraph.StreamId))
                                    {
                                        plot = _plots.First(plt => plt.Item1 == addToGraph.GraphId && plt.Item2 == addToGraph.AxisId && plt.Item3 == addToGraph.StreamId)
                                            .Item4;
                                        plot.GetPlot().SetScaling(addToGraph.ScaleNumerator, addToGraph.ScaleDenominator,
                                            addToGraph.ScaleOffset);
                                        plot.SetColor(addToGraph.Color);
                                        // Mode bit 0 shows the plot line and bit 1 shows the
                                        // points. Mode 3 shows both, 2 only points, 0 neither.
                                        plot.SetPlotVisibility((addToGraph.Mode & 0x01) != 0);
                                        plot.SetPointVisibility((addToGraph.Mode & 0x02) != 0);
                                        AddRsp(true);
                                    }
                                    else
                                    {
                                        _adp.SendMessageToStatusBox("Adding plot stream (" + addToGraph.StreamId + ") to axis (" +
                                                                    addToGraph.AxisId + ") on graph (" + addToGraph.GraphId +
                                                                    ")");
                                        plot = axis.AddPlot();
                                        _plots.Add(new Tuple
                                            <ushort, ushort, ushort, PlotControl>(
                                            addToGraph.GraphId,
                                            addToGraph.AxisId,
                                            addToGraph.StreamId,
                                            plot));
                                        plot.GetPlot().SetScaling(addToGraph.ScaleNumerator, addToGraph.ScaleDenominator, addToGraph.ScaleOffset);
                                        plot.SetColor(addToGraph.Color);
                                        plot.SetPlotVisibility((addToGraph.Mode & 0x01) != 0);
                                        plot.SetPointVisibility((addToGraph.Mode & 0x02) != 0);
                                        // Sample-rate numerator and denominator are applied only
                                        // here, so changing them needs a new plot rather than a
                                        // repeated message.
                                        plot.SetTimeMode(addToGraph.SampleRateNumerator, addToGraph.SampleRateDenominator);
                                        // As with bands, the stream is the source and the plot is
                                        // the sink.
                                        Coupler.Couple(stream.GetSourceUI(), plot.GetSinkUI());
                                        _adp.SendMessageToStatusBox("Connected endpoint " + stream.GetSourceUI().SourceName +
                                                                    " to " +
                                                                    plot.GetSinkUI().SinkName);
                                        AddRsp(true);
                                    }
                                    break;
                                // An existing string control gets its color and raw mode updated.
                                // A new one is also registered and linked to the stream.
                                case Stream.Type.String:
                                    StringControl str;
                                    if (_strings.Any(s => s.Item1 == addToGraph.GraphId && s.Item2 == addToGraph.AxisId && s.Item3 == addToGraph.StreamId))
                                    {
                                        str = _strings.First(plt => plt.Item1 == addToGraph.GraphId && plt.Item2 == addToGraph.AxisId && plt.Item3 == addToGraph.StreamId)
                                            .Item4;
                                        str.SetColor(addToGraph.Color);
                                        // Raw mode is on only when Mode is exactly 1. Any other
                                        // value, including 3, turns it off.
                                        str.SetRawMode(addToGraph.Mode == 1);
                                        AddRsp(true);
                                    }
                                    else
                                    {
                                        _adp.SendMessageToStatusBox("Adding string flag stream (" + addToGraph.StreamId + ") to axis (" +
                                                                    addToGraph.AxisId + ") on graph (" + addToGraph.GraphId +
                                                                    ")");
                                        str = axis.AddString();
                                        str.SetColor(addToGraph.Color);
                                        str.SetRawMode(addToGraph.Mode == 1);
                                        _strings.Add(new Tuple<ushort, ushort, ushort, StringControl>(
                                            addToGraph.GraphId,
                                            addToGraph.AxisId,
                                            addToGraph.StreamId,
                                            str));
                                        Coupler.Couple(stream.GetSourceUI(), str.GetSinkUI());
                                        _adp.SendMessageToStatusBox("Connected endpoint " + stream.GetSourceUI().SourceName +
                                                                    " to " +
                                                                    str.GetSinkUI().SinkName);
                                        AddRsp(true);
                                    }
                                    break;
                                // Any stream type not listed above cannot be drawn, so the reply
                                // is failure.
                                default:
                                    AddRsp(false);
                                    break;
                            }
                            break;

                        // Adds or updates a horizontal cursor on an axis, and the payload must be
                        // exactly 52 bytes. The stream must be an input stream, because the cursor
                        // feeds the stream rather than the stream feeding the cursor.
                        case ProtocolV1.MsgId.MsgConfCursorToGraph:
                            _adp.SendDebugDataToStatusBox("MsgConfCursorToGraph");
                            if (msgLength != 52)
                            {
                                _adp.SendDebugDataToStatusBox("  WRONG LENGTH!");
                                AddRsp(false);
                                break;
                            }
                            var addCursorToGraph = new ProtocolV1.ConfCursorToGraph(msgBuffer);
                            var exists = false;
                            HCursorControl cursor = null;
                            Stream cursorStream;
                            // The last matching entry wins. exists only records whether any entry
                            // was found.
                            foreach (var cur in _hcursors)
                            {
                                if (cur.Item1 == addCursorToGraph.GraphId && cur.Item2 == addCursorToGraph.AxisId &&
                                    cur.Item3 == addCursorToGraph.StreamId)
                                {
                                    exists = true;
                                    cursor = cur.Item4;
                                }
                            }
                            // The break inside the lock leaves the switch and releases the lock,
                            // with a failure reply already queued.
                            lock (_inStreams)
                            {
                                if (_inStreams.Any(str => str.GetId() == addCursorToGraph.StreamId))
                                {
                                    cursorStream = _inStreams.First(str => str.GetId() == addCursorToGraph.StreamId);
                                }
                                else
                                {
                                    AddRsp(false);
                                    break;
                                }
                            }
                            // A new cursor needs a registered axis for (AxisId, GraphId). An
                            // existing cursor skips this check.
                            if (!exists)
                            {
                                if (_axes.Any(ax => ax.Item1 == addCursorToGraph.AxisId && ax.Item2 == addCursorToGraph.GraphId))
                                {
                                    axis = _axes.First(ax => ax.Item1 == addCursorToGraph.AxisId && ax.Item2 == addCursorToGraph.GraphId).Item3;
                                }
                                else
                                {
                                    AddRsp(false);
                                    break;
                                }
                                    _adp.SendMessageToStatusBox("Adding cursor stream (" + addCursorToGraph.StreamId +
                                                                ") to axis (" + addCursorToGraph.AxisId + ") on graph (" +
                                                                addCursorToGraph.GraphId + ")");
                                    cursor = axis.AddHorizCursor();
                                    _hcursors.Add(new Tuple
                                        <ushort, ushort, ushort, HCursorControl>(
                                        addCursorToGraph.GraphId,
                                        addCursorToGraph.AxisId,
                                        addCursorToGraph.StreamId,
                                        cursor));
                                    // The direction is the reverse of plots: the cursor's source
                                    // is linked to the stream's sink.
                                    Coupler.Couple(cursor.GetSourceUI(), cursorStream.GetSinkUI());
                                    _adp.SendMessageToStatusBox("Connected endpoint " + cursor.GetSourceUI().SourceName +
                                                                " to " + cursorStream.GetSinkUI().SinkName);
                            }
                            // Runs for new and existing cursors alike. Re-sending the message
                            // therefore resets the cursor's value to Yinitial, along with its
                            // scaling, color and label.
                            if (cursor != null)
                            {
                                cursor.GetHCursor().SetScaling(addCursorToGraph.ScaleNumerator,
                                    addCursorToGraph.ScaleDenominator, addCursorToGraph.ScaleOffset);
                                cursor.SetColor(addCursorToGraph.Color);
                                cursor.Value = addCursorToGraph.Yinitial;
                                cursor.Label = addCursorToGraph.Label;
                            }
                            AddRsp(true);
                            break;

                        // Creates a terminal, or updates the colors of an existing one; its title
                        // is left unchanged. Payloads shorter than 10 bytes are refused.
                        case ProtocolV1.MsgId.MsgConfTerminal:
                            _adp.SendDebugDataToStatusBox("MsgConfTerminal");
                            if (msgLength < 10)
                            {
                                _adp.SendDebugDataToStatusBox("  WRONG LENGTH!");
                                AddRsp(false);
                                break;
                            }
                            var confTerminal = new ProtocolV1.ConfTerminal(msgBuffer);
                            Terminal term = null;
                            exists = false;
                            // The last entry with the id wins.
                            foreach (Tuple<ushort, Terminal> ter in _terminals)
                            {
                                if (ter.Item1 == confTerminal.TerminalId)
                                {
                                    exists = true;
                                    term = ter.Item2;
                                }
                            }
                            if (!exists)
                            {
                                _adp.SendMessageToStatusBox("Adding terminal (" + confTerminal.TerminalId + ")");
                                // A terminal is built with the app and the device id and placed in
                                // the sandbox, like a graph.
                                term = new Terminal(_adp.GetApp(), _adp.DeviceId);
                                term.SetTitle(confTerminal.Label);
                                term.SetBgColor(confTerminal.BgColor);
                                term.SetFgColor(confTerminal.FgColor);
                                _terminals.Add(new Tuple<ushort, Terminal>(confTerminal.TerminalId, term));
                                _adp.AddElementToSandbox(term);
                                AddRsp(true);
                            }
                            else
                            {
                                if (term != null)
                                {
                                    term.SetBgColor(confTerminal.BgColor);
                                    term.SetFgColor(confTerminal.FgColor);
                                    AddRsp(true);
                                }
                                else
                                {
                                    AddRsp(false);
                                }
                            }
                            break;

                        // Links a terminal to a stream using raw payload bytes: msgBuffer[0] is
                        // the terminal id, [1] the stream id, [2] flags. No length check is made.
                        // [0] and [1] are always read, [2] only for input streams. Indexing past
                        // the payload throws to the outer catch, and no reply is flushed for that
                        // message.
                        case ProtocolV1.MsgId.MsgConfAddToTerminal:
                            Terminal terminal = null;
                            foreach (var ter in _terminals)
                            {
                                // The ids are compared with single payload bytes, so only terminal
                                // and stream ids up to 255 can match here.
                                if (ter.Item1 == msgBuffer[0])
                                {
                                    terminal = ter.Item2;
                                }
                            }
                            Stream termStream = null;
                            // Output streams are searched first, then input streams. Streams are
                            // only added through MsgConfStream, which keeps ids unique across both
                            // lists, so at most one list holds a match.
                            foreach (var str in _outStreams)
                            {
                                if (str.GetId() == msgBuffer[1])
                                {
                                    termStream = str;
                                }
                            }
                            if (termStream == null)
                            {
                                lock (_inStreams)
                                {
                                    foreach (var str in _inStreams)
                                    {
                                        if (str.GetId() == msgBuffer[1])
                                        {
                                            termStream = str;
                                        }
                                    }
                                }
                            }
                            if (terminal != null && termStream!=null)
                            {
                                try
                                {
                                    // For an output stream, data flows from the stream into the
                                    // terminal's sink. For an input stream, the terminal's source
                                    // feeds the stream, and flag bit 0x10 turns on auto-feed.
                                    if (termStream.GetDirection() == Stream.Direction.Out)
                                    {
                                        Coupler.Couple(termStream.GetSourceUI(), terminal.GetSinkUi());
                                        _adp.SendMessageToStatusBox("Connected endpoint " +
                                                                    termStream.GetSourceUI().SourceName + " to " +
                                                                    terminal.GetSinkUi().SinkName);
                                    }
                                    else
                                    {
                                        Coupler.Couple(terminal.GetSourceUi(), termStream.GetSinkUI());
                                        terminal.SetAutoFeed((msgBuffer[2] & 0x10) != 0);
                                        _adp.SendMessageToStatusBox("Connected endpoint " +
                                                                    terminal.GetSourceUi().SourceName + " to " +
                                                                    termStream.GetSinkUI().SinkName);
                                    }
                                    AddRsp(true);
                                }
                                catch (NullReferenceException)
                                {
                                    // A missing endpoint shows up as a NullReferenceException. It
                                    // is reported and answered with failure, instead of ending the
                                    // message in the outer catch.
                                    _adp.SendMessageToStatusBox("Couldn't find specified endpoint in element.");
                                    AddRsp(false);
                                }
                            }
                            else
                            {
                                AddRsp(false);
                            }
                            break;

                        // Creates, updates or removes a dashboard, with no length check. Bit 7 of
                        // DashboardId requests removal, and the low seven bits are the id compared
                        // with stored entries.
                        case ProtocolV1.MsgId.MsgConfDashboard:
                            _adp.SendDebugDataToStatusBox("MsgConfDashboard");
                            var confDashboard = new ProtocolV1.ConfDashboard(msgBuffer);
                            DashboardPanel panel = null;
                            exists = false;
                            var remove = false;
                            Tuple<ushort, DashboardPanel> removeElement = null;
                            // The loop keeps the last matching dashboard and decides between
                            // removal and update from bit 7 of the incoming id.
                            foreach (var dash in _dashboards)
                            {
                                if (dash.Item1 == (confDashboard.DashboardId & 0x7F))
                                {
                                    panel = dash.Item2;
                                    removeElement = dash;
                                    if ((confDashboard.DashboardId & 0x80) != 0)
                                    {
                                        remove = true;
                                    }
                                    else
                                    {
                                        exists = true;
                                    }
                                }
                            }
                            if (remove)
                            {
                                // Removal takes the panel out of the sandbox, cleans it up and
                                // drops its registry entry.
                                _adp.RemoveElementFromSandbox(panel);
                                panel.CleanUp();
                                _dashboards.Remove(removeElement);
                                AddRsp(true);
                            }
                            else if (!exists)
                            {
                                // No stored dashboard matched the masked id. The new entry is
                                // stored under the id exactly as received.
                                _adp.SendMessageToStatusBox("Adding dashboard (" + confDashboard.DashboardId + ")");
                                panel = new DashboardPanel(_adp.GetApp(), _adp.DeviceId);
                                _dashboards.Add(new Tuple<ushort, DashboardPanel>(confDashboard.DashboardId, panel));
                                // The message color is copied channel by channel into a WPF Media
                                // Color.
                                panel.SetBackground(Color.FromArgb(confDashboard.BackgroundColor.A, confDashboard.BackgroundColor.R, confDashboard.BackgroundColor.G, confDashboard.BackgroundColor.B));
                                panel.SetTitle(confDashboard.DashboardTitle);
                                panel.SetHeight(confDashboard.Height);
                                _adp.AddElementToSandbox(panel);
                                AddRsp(true);
                            }
                            else if (panel != null)
                            {
                                // An existing dashboard gets its background, title and height
                                // replaced, the same three settings applied at creation.
                                _adp.SendMessageToStatusBox("Updating dashboard (" + confDashboard.DashboardId + ")");
                                panel.SetBackground(Color.FromArgb(confDashboard.BackgroundColor.A, confDashboard.BackgroundColor.R, confDashboard.BackgroundColor.G, confDashboard.BackgroundColor.B));
                                panel.SetTitle(confDashboard.DashboardTitle);
                                panel.SetHeight(confDashboard.Height);
                                AddRsp(true);
                            }
                            else
                            {
                                AddRsp(false);
                            }
                            break;

                        // Creates, updates or removes an element on a dashboard, with no length
                        // check. The element is matched on the dashboard id masked to seven bits
                        // plus ElementId. Bit 7 of the incoming dashboard id requests removal.
                        case ProtocolV1.MsgId.MsgConfElement:
                            _adp.SendDebugDataToStatusBox("MsgConfElement");
                            var confElement = new ProtocolV1.ConfElement(msgBuffer);
                            IDashboardElement element = null;
                            exists = false;
                            remove = false;
                            Tuple<ushort, ushort, IDashboardElement> removeElem = null;
                            foreach (var cur in _dashElements)
                            {
                                if (cur.Item1 == (confElement.DashboardId & 0x7F) && cur.Item2 == confElement.ElementId)
                                {
                                    if ((confElement.DashboardId & 0x80) != 0)
                                    {
                                        removeElem = cur;
                                        remove = true;
                                    }
                                    element = cur.Item3;
                                    exists = true;
                                }
                            }
                            // The panel is looked up separately from the element. Removal drops
                            // the registry entry even when no panel is found, and detaches the
                            // control only when one is.
                            panel = null;
                            foreach (var dash in _dashboards)
                            {
                                if (dash.Item1 == (confElement.DashboardId & 0x7F))
                                {
                                    panel = dash.Item2;
                                }
                            }
                            if (remove)
                            {
                                _dashElements.Remove(removeElem);
                                if (panel != null && removeElem != null)
                                    panel.RemoveElement((System.Windows.UIElement)removeElem.Item3);
                                AddRsp(true);
                            }
                            else if (exists)
                            {
                                // An existing element receives both parameter blocks from the
                                // message, and then the panel's ResizeWidth runs for it.
                                _adp.SendMessageToStatusBox("Updating dashboard (" + confElement.DashboardId + ") element (" + confElement.ElementId + ")");
                                element.UpdateParams(confElement.GeneralParameters, confElement.SpecificParameters);
                                if (panel != null)
                                    panel.ResizeWidth(element);
                                AddRsp(true);
                            }
                            else if (panel != null)
                            {
                                // typeName only feeds the status message. Whether an element is
                                // actually built depends on panel.CreateElement.
                                var typeName = "";
                                switch ((ProtocolV2.DashboardElementType)confElement.ElementType)
                                {
                                    case ProtocolV2.DashboardElementType.Label:
                                        typeName = "Label";
                                        break;
                                    case ProtocolV2.DashboardElementType.Button:
                                        typeName = "Button";
                                        break;
                                    case ProtocolV2.DashboardElementType.Slider:
                                        typeName = "Slider";
                                        break;
                                    case ProtocolV2.DashboardElementType.Progress:
                                        typeName = "Progress Bar";
                                        break;
                                    case ProtocolV2.DashboardElementType.Signal:
                                        typeName = "Status Signal";
                                        break;
                                    case ProtocolV2.DashboardElementType.Segment:
                                        typeName = "Segment Display";
                                        break;
                                    case ProtocolV2.DashboardElementType.Graph:
                                        typeName = "Graph";
                                        break;
                                    case ProtocolV2.DashboardElementType.Text:
                                        typeName = "Text Box";
                                        break;
                                    case ProtocolV2.DashboardElementType.RadioGroup:
                                        typeName = "Radio Group";
                                        break;
                                    case ProtocolV2.DashboardElementType.Pie:
                                        typeName = "Pie Chart";
                                        break;
                                    case ProtocolV2.DashboardElementType.Rectangle:
                                        typeName = "Rectangle";
                                        break;
                                    case ProtocolV2.DashboardElementType.CheckBox:
                                        typeName = "Check Box";
                                        break;
                                    case ProtocolV2.DashboardElementType.Gauge:
                                        typeName = "Gauge";
                                        break;
                                    default:
                                        typeName = "Unknown ("+confElement.ElementType+")";
                                        break;
                                }
                                element = panel.CreateElement(confElement.ElementType);
                                // A null from CreateElement is reported as an unknown type and
                                // answered with failure, and nothing is registered.
                                if (element != null)
                                {
                                    _adp.SendMessageToStatusBox("Adding element to dashboard (" +confElement.DashboardId + "). Type: " + typeName);
                                    // The element is registered before its parameters are applied,
                                    // under the dashboard id as received.
                                    _dashElements.Add(new Tuple<ushort, ushort, IDashboardElement>(confElement.DashboardId, confElement.ElementId, element));
                                    element.UpdateParams(confElement.GeneralParameters, confElement.SpecificParameters);
                                    panel.ResizeWidth(element);
                                    AddRsp(true);
                                }
                                else
                                {
                                    _adp.SendMessageToStatusBox("Unknown dashboard element type (" +
                                                                confElement.ElementType + ").");
                                    AddRsp(false);
                                }
                            }
                            else
                            {
                                AddRsp(false);
                            }
                            break;

                        // Links a dashboard element to a stream. The element is matched on the
                        // unmasked DashboardId and ElementId. The stream is looked up only when
                        // the element was found: output streams first, then input streams.
                        case ProtocolV1.MsgId.MsgConfAddToElement:
                            _adp.SendDebugDataToStatusBox("MsgConfAddToElement");
                            var addToElement = new ProtocolV1.ConfAddToElement(msgBuffer);
                            IDashboardElement stateElement = null;
                            Stream stateStream = null;
                            if (_dashElements.Any(el => el.Item1 == addToElement.DashboardId && el.Item2 == addToElement.ElementId))
                            {
                                stateElement =_dashElements.First(el => el.Item1 == addToElement.DashboardId && el.Item2 == addToElement.ElementId).Item3;
                                foreach (var str in _outStreams)
                                {
                                    if (str.GetId() == addToElement.StreamId)
                                    {
                                        stateStream = str;
                                    }
                                }
                                if (stateStream == null)
                                {
                                    lock (_inStreams)
                                    {
                                        foreach (var str in _inStreams)
                                        {
                                            if (str.GetId() == addToElement.StreamId)
                                            {
                                                stateStream = str;
                                            }
                                        }
                                    }
                                }
                            }
                            if (stateElement != null && stateStream!=null)
                            {
                                try
                                {
                                    // An output stream feeds the element's sink. For an input
                                    // stream, the element's source feeds the stream's sink.
                                    if (stateStream.GetDirection() == Stream.Direction.Out)
                                    {
                                        // A null sink skips the link, but the status line below
                                        // then reads SinkName from it and throws. The catch turns
                                        // that into a failure reply. The source branch behaves the
                                        // same way.
                                        if (stateElement.GetSinkUI() != null)
                                            Coupler.Couple(stateStream.GetSourceUI(), stateElement.GetSinkUI());
                                        _adp.SendMessageToStatusBox("Connected endpoint " +
                                                                    stateStream.GetSourceUI().SourceName + " to " +
                                                                    stateElement.GetSinkUI().SinkName);
                                    }
                                    else
                                    {
                                        if (stateElement.GetSourceUI() != null)
                                            Coupler.Couple(stateElement.GetSourceUI(), stateStream.GetSinkUI());
                                        _adp.SendMessageToStatusBox("Connected endpoint " +
                                                                    stateElement.GetSourceUI().SourceName + " to " +
                                                                    stateStream.GetSinkUI().SinkName);
                                    }
                                    AddRsp(true);
                                }
                                catch (NullReferenceException)
                                {
                                    _adp.SendMessageToStatusBox("Couldn't find specified endpoint in element.");
                                    AddRsp(false);
                                }
                            }
                            else
                            {
                                AddRsp(false);
                            }
                            break;

                        // Reads two zero-terminated strings from the payload: the app name, then
                        // the description. Each byte becomes the char with the same code, with no
                        // multi-byte decoding. Example: 'A','B',0,'x',0 gives name "AB" and
                        // description "x". A missing terminator ends a string at msgLength. The
                        // reply is success in every case.
                        case ProtocolV1.MsgId.MsgConfInfo:
                            _adp.SendDebugDataToStatusBox("MsgConfInfo");
                            _appName = "";
                            _appDescription = "";
                            var i = 0;
                            while (i < msgLength)
                            {
                                if (msgBuffer[i] == 0)
                                {
                                    i++;
                                    break;
                                }
                                // Inserting at the current length appends one character per byte.
                                _appName = _appName.Insert(_appName.Length, string.Format("{0}", (char) msgBuffer[i]));
                                i++;
                            }
                            // Starts where the name loop stopped, just past its terminator, or at
                            // msgLength if there was none.
                            while (i < msgLength)
                            {
                                if (msgBuffer[i] == 0)
                                {
                                    i++;
                                    break;
                                }
                                _appDescription = _appDescription.Insert(_appDescription.Length,
                                    string.Format("{0}", (char) msgBuffer[i]));
                                i++;
                            }
                            _adp.SetAppStrings(_appName, _appDescription);
                            AddRsp(true);
                            break;

                        // Payload byte 0 is skipped. Records follow until msgLength: stream id,
                        // length, then that many data bytes. Each record goes to the output stream
                        // with that id, stamped with the message time. No acknowledgement is
                        // queued for data.
                        case ProtocolV1.MsgId.MsgDataStream:
                            i = 1;
                            var fault = false;
                            // Example with msgLength 6 and bytes x, 2, 3, a, b, c: i starts at 1,
                            // reads stream 2 with length 3, delivers a, b, c and ends at i = 6,
                            // which exits the loop.
                            while (i != msgLength && !fault)
                            {
                                // Fewer than two bytes left means the record header is truncated.
                                if (i + 2 > msgLength)
                                {
                                    fault = true;
                                    break;
                                }
                                var streamId = msgBuffer[i++];
                                var length = msgBuffer[i++];
                                if (_outStreams.Any(stre => stre.GetId() == streamId))
                                {
                                    var dataStream = _outStreams.First(stre => stre.GetId() == streamId);
                                    // A length running past msgLength sets fault without consuming
                                    // any bytes, and the loop condition then stops. Records before
                                    // the fault have already been delivered.
                                    if (length + i > msgLength)
                                        fault = true;
                                    else
                                    {
                                        dataStream.Receive(msgBuffer.GetRange(i, length), time);
                                        i += length;
                                    }
                                }
                                else
                                {
                                    fault = true;
                                }
                            }
                            // A fault only writes a debug message; the device gets no failure
                            // reply.
                            if (fault)
                            {
                                _adp.SendDebugDataToStatusBox("FAULT?!");
                            }
                            break;
                    }
                    // Flushes whatever this case queued. It runs after every case except the
                    // handshake, which has already returned, and is skipped when an exception is
                    // thrown.
                    SendRsp();
                }
                catch (Exception)
                {
                    
                }
            }
            // The catch above swallows any exception from a case. Bytes already queued stay in
            // _outBuffer and go out with the next flush.
            return false;
        }

        /// <summary>
        /// Queues an acknowledgement frame: start byte 255, id 48, length 1, then 1 for success or
        /// 0 for failure. It only queues; HandleCmd flushes with SendRsp afterwards.
        /// </summary>
        private void AddRsp(bool success)
        {
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)255));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)48));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)1));
            if (success)
            {
                _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)1));
            }
            else
            {
                _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0));
            }
        }

        /// <summary>
        /// Sends the queued bytes as one frame. The first three packets (start byte, id, length)
        /// are copied unchanged; from the fourth on, every 255 is doubled, and a closing 255 is
        /// appended. Example: 255, 20, 4, 3, 2, 0xFF, 0x10 goes out as 255, 20, 4, 3, 2, 0xFF,
        /// 0xFF, 0x10, 255. The length byte counts the unescaped payload.
        /// </summary>
        public void SendRsp()
        {
            // Fewer than three packets form no header, so nothing is sent and the buffer is left
            // as it is. An empty buffer, as after MsgDataStream, returns here.
            if (_outBuffer.Count < 3)
                return;
            var outList = new List<Packet> {_outBuffer[0], _outBuffer[1], _outBuffer[2]};
            for (var i = 3; i < _outBuffer.Count; i++)
            {
                if ((byte) _outBuffer[i].Data == 255)
                    outList.Add(_outBuffer[i]);
                outList.Add(_outBuffer[i]);
            }
            outList.Add(new Packet(TimeSpan.Zero, (byte) 255));
            if (_adp.LoggingEnabled)
            {
                // The log line holds the unescaped bytes as two-digit hex values separated by
                // spaces, without the closing 255.
                var output = _outBuffer.Aggregate(string.Empty,
                    (current, pkt) => current + string.Format("{0:X2} ", (byte) pkt.Data));
                //Need to be logged directly since outBuffer is cleared
                Logger.GetInstance().Write("Tx : " + output);
            }
            if (Broadcast != null)
                Broadcast(outList);
            // Cleared after broadcasting, whether or not a Broadcast delegate is set.
            _outBuffer.Clear();
        }

        /// <summary>
        /// Stops the poller and drops the references to the adp and the broadcast delegate.
        /// GC.SuppressFinalize keeps the finalizer from repeating this.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted, so Dispose and the finalizer do the same work.
        /// </summary>
        private void Dispose(bool disposing)
        {
            CleanUp();
            _adp = null;
            Broadcast = null;
        }

        /// <summary>
        /// Runs only if Dispose was never called.
        /// </summary>
        ~HandlerV2()
        {
            Dispose(false);
        }
    }
}
