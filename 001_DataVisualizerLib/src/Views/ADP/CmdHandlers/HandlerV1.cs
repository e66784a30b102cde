/*
 * Turns version-1 protocol messages from a device into on-screen graphs, axes, plots, bands,
 * string flags, horizontal cursors, terminals, dashboards and dashboard elements, plus the stream
 * objects that carry data between device and UI, and frames the replies sent back. HandleCmd is
 * the entry point: it parses a message by id, creates or updates an element, records it in a
 * lookup list keyed by ushort ids, and couples stream endpoints to element endpoints through
 * Coupler. Replies are appended to _outBuffer, mostly by AddRsp; SendRsp then byte-stuffs them,
 * adds a closing 0xFF, broadcasts the frame and clears the buffer. A 25 ms dispatcher timer drains
 * input streams through Send, and a one-second timer ends the hold-off that controls the handshake
 * answer. HandleCmd and the poll send both hold the _outBuffer lock while they build and flush a
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Views.Dashboard;
using DataVisualizerLib.Views.Graph;
using DataVisualizerLib.Views.Graph.UI;

namespace DataVisualizerLib.Views.ADP.CmdHandlers
{
    /// <summary>
    /// One instance serves one Adp host; both timers start in the constructor, so polling and the
    /// hold-off countdown begin as soon as the handler exists.
    /// </summary>
    internal class HandlerV1 : Handler, IDisposable
    {
        /// <summary>
        /// Receives each finished, stuffed frame from SendRsp; SendRsp skips the call when this is
        /// null, and Dispose sets it to null.
        /// </summary>
        private CmdHandler.BroadcastHandler Broadcast;

        /// <summary>
        /// Host used for status and debug messages, the stream panel, the sandbox that shows new
        /// elements, the app strings, the logging flag and the device id.
        /// </summary>
        private Adp _adp;
        /// <summary>
        /// Filled only by MsgConfInfo, which resets it to empty before parsing.
        /// </summary>
        private string _appDescription;
        private string _appName;
        /// <summary>
        /// Each entry is (axis id, graph id, control). The axis id comes first here, unlike the
        /// plot, band, string and cursor lists, which put the graph id first; every lookup must
        /// match that order.
        /// </summary>
        private readonly List<Tuple<ushort, ushort, AxisControl>> _axes = new List<Tuple<ushort, ushort, AxisControl>>();

        /// <summary>
        /// Each entry is (graph id, axis id, stream id, band); one band exists per such triple.
        /// </summary>
        private readonly List<Tuple<ushort, ushort, ushort, BandControl>> _bands =
            new List<Tuple<ushort, ushort, ushort, BandControl>>();

        /// <summary>
        /// Each entry is (dashboard id, element id, element). MsgConfAddToElement can only couple
        /// an element that MsgConfElement has already added here.
        /// </summary>
        private readonly List<Tuple<ushort, ushort, IDashboardElement>> _dashElements =
            new List<Tuple<ushort, ushort, IDashboardElement>>();

        /// <summary>
        /// Each entry is (dashboard id, panel). MsgConfElement needs the panel for a new element,
        /// so a dashboard must be configured before its elements.
        /// </summary>
        private readonly List<Tuple<ushort, DashboardPanel>> _dashboards = new List<Tuple<ushort, DashboardPanel>>();
        /// <summary>
        /// Each entry is (graph id, graph). MsgConfGraph never adds a second entry for an id, so
        /// each lookup finds at most one graph.
        /// </summary>
        private readonly List<Tuple<ushort, Graph.Graph>> _graphs = new List<Tuple<ushort, Graph.Graph>>();
        /// <summary>
        /// Each entry is (graph id, axis id, stream id, cursor). Cursor streams are input streams,
        /// because the cursor feeds the device.
        /// </summary>
        private readonly List<Tuple<ushort, ushort, ushort, HCursorControl>> _hcursors = new List<Tuple<ushort, ushort, ushort, HCursorControl>>();
        /// <summary>
        /// Streams in the In direction (mode 0x00 or 0x01): the UI writes into them and PollStreams
        /// sends their data to the device. PollStreams locks this list while it iterates, and
        /// additions take the same lock.
        /// </summary>
        private readonly List<Stream> _inStreams = new List<Stream>();
        /// <summary>
        /// Starts true and is cleared once by HoldOffEnd about one second after construction. While
        /// it is true, handshake requests make HandleCmd return false.
        /// </summary>
        private bool _holdOff = true;
        /// <summary>
        /// Unstuffed bytes of the reply being built, each wrapped in a Packet with zero time.
        /// SendRsp expects a frame start at index 0 and clears the list after each broadcast.
        /// </summary>
        private readonly List<Packet> _outBuffer = new List<Packet>();
        /// <summary>
        /// Streams in the Out direction (mode 0x02). MsgDataStream and MsgDataStreamSingle feed
        /// them, and they act as sources for plots, bands, strings, terminals and dashboard
        /// elements.
        /// </summary>
        private readonly List<Stream> _outStreams = new List<Stream>();

        private readonly List<Tuple<ushort, ushort, ushort, PlotControl>> _plots =
            new List<Tuple<ushort, ushort, ushort, PlotControl>>();

        private readonly List<Tuple<ushort, ushort, ushort, StringControl>> _strings =
            new List<Tuple<ushort, ushort, ushort, StringControl>>();

        private readonly List<Tuple<ushort, Terminal>> _terminals = new List<Tuple<ushort, Terminal>>();
        /// <summary>
        /// One-shot timer: HoldOffEnd stops it on its first tick.
        /// </summary>
        private readonly DispatcherTimer _holdOffTimer;

        /// <summary>
        /// Drives PollStreams. CleanUp stops it, and it is never restarted.
        /// </summary>
        private readonly DispatcherTimer _streamPollTimer;

        /// <summary>
        /// Both timers use the default DispatcherTimer constructor, so they bind to the dispatcher
        /// of the constructing thread and their ticks run on that thread.
        /// </summary>
        public HandlerV1(Adp adp, CmdHandler.BroadcastHandler broadcast)
        {
            _adp = adp;
            Broadcast = broadcast;

            _streamPollTimer = new DispatcherTimer();
            _streamPollTimer.Tick += PollStreams;
            // 25 ms gives 40 polls a second. At the 250-byte cap per poll, one input stream can
            // send up to 10,000 bytes a second.
            _streamPollTimer.Interval = new TimeSpan(0, 0, 0, 0, 25);
            _streamPollTimer.Start();

            _holdOffTimer = new DispatcherTimer();
            _holdOffTimer.Tick += HoldOffEnd;
            // Handshakes within about one second of construction are refused.
            _holdOffTimer.Interval = new TimeSpan(0, 0, 0, 1, 0);
            _holdOffTimer.Start();
        }

        /// <summary>
        /// Stops only the poll timer; the hold-off timer stops itself on its first tick. Dispose
        /// calls this.
        /// </summary>
        public override void CleanUp()
        {
            _streamPollTimer.Stop();
        }

        #region Polling

        /// <summary>
        /// Runs once on the first hold-off tick. Stopping the timer first keeps later ticks from
        /// running this again.
        /// </summary>
        public void HoldOffEnd(object sender, EventArgs e)
        {
            _holdOffTimer.Stop();
            _holdOff = false;
        }

        /// <summary>
        /// For each input stream with pending data, fetches up to 250 bytes and passes them to
        /// Send, which frames and broadcasts them at once. Each stream gets its own frame on each
        /// tick.
        /// </summary>
        public void PollStreams(object sender, EventArgs e)
        {
            lock (_inStreams)
            {
                foreach (Stream stre in _inStreams)
                {
                    int dataSize = stre.DataCount();
                    // Streams with nothing pending are skipped, so no empty data frames are sent.
                    if (dataSize <= 0) continue;

                    // Send writes data.Count and 3 + data.Count as single bytes. The cap keeps
                    // both within a byte: 250 data bytes give a length of 253.
                    if (dataSize > 250)
                        dataSize = 250;

                    // Send appends to _outBuffer and SendRsp clears it, so both run under the same
                    // lock HandleCmd uses for its replies.
                    lock (_outBuffer)
                    {
                        Send(stre, stre.FetchDataFromBuffer(dataSize));
                    }
                }
            }
        }

        /// <summary>
        /// Builds one data frame and flushes it at once: 0xFF, message byte 0x14, 16-bit length,
        /// 16-bit stream id, one count byte, then the data. For example, 5 bytes for stream 0x0102
        /// queue FF 14 08 00 02 01 05 and the five bytes, before stuffing and the closing 0xFF. It
        /// always returns true.
        /// </summary>
        public bool Send(Stream stream, List<byte> data)
        {
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0xFF));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0x14));

            // The length covers the two stream-id bytes and the count byte plus the data. It
            // passes through a byte cast first, so it stays below 256 and the high byte written
            // below is zero; a count of 250 gives FD 00.
            int length = (byte)(3 + data.Count);

            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte) length));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte) (length >> 8)));

            // The stream id goes out little-endian: 0x0102 becomes 02 then 01.
            ushort streamId = stream.GetId();
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)streamId));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte) (streamId >> 8)));

            // The count goes out as one byte, which the 250-byte cap in PollStreams keeps in
            // range.
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte) data.Count));

            foreach (byte i in data)
            {
                _outBuffer.Add(new Packet(TimeSpan.Zero, i));
            }

            // Flushing here sends each stream's chunk as its own frame, apart from any command
            // reply.
            SendRsp();

            return true;
        }

        #endregion

        #region Message Handlers

        /// <summary>
        /// The whole message runs under the _outBuffer lock. Each case may append one reply through
        /// AddRsp, and the SendRsp after the switch flushes it. A handshake with hold-off over
        /// returns true, and every other path returns false. If an exception is swallowed partway,
        /// SendRsp is skipped, so bytes already queued stay in _outBuffer until the next flush.
        /// </summary>
        public override bool HandleCmd(ProtocolV1.MsgId msgId, int msgLength, List<byte> msgBuffer, TimeSpan time)
        {
            lock (_outBuffer)
            {
                // ReSharper disable once EmptyGeneralCatchClause
                try
                {
                    switch (msgId)
                    {
                        #region Generic Messages

                        case ProtocolV1.MsgId.MsgReqHandshake:
                            // Returns straight away, so nothing is queued and the SendRsp after
                            // the switch is never reached for a handshake.
                            return !_holdOff;

                        // Queues a fixed status frame with no lookups; the SendRsp after the
                        // switch sends it.
                        case ProtocolV1.MsgId.MsgReqStatus:
                            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0xFF));
                            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0x12));
                            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0x02));
                            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0x00));
                            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0x00));
                            break;

                        // Parses a stream definition and checks it for a duplicate id, type, mode
                        // and state. Each failed check only sets errorFlag, so every check runs,
                        // and one false reply covers all failures. Nothing is created unless all
                        // checks pass.
                        case ProtocolV1.MsgId.MsgConfStream:
                            {
                                _adp.SendDebugDataToStatusBox("MsgConfStream");

                                bool errorFlag = false;

                                var stream = new ProtocolV1.ConfStream(msgBuffer);

                                // Ids share one space across both directions: an id used by an
                                // input stream also blocks a new output stream.
                                if (_outStreams.Any(stre => stre.GetId() == stream.StreamId))
                                    errorFlag = true;

                                if (_inStreams.Any(stre => stre.GetId() == stream.StreamId))
                                    errorFlag = true;

                                // Bool is only a placeholder. It is replaced when the type is
                                // defined, and when the type is undefined errorFlag keeps the
                                // placeholder from being used.
                                Stream.Type streamType = Stream.Type.Bool;
                                if (Enum.IsDefined(typeof (Stream.Type), (int) stream.Type))
                                {
                                    streamType = (Stream.Type) Enum.ToObject(typeof (Stream.Type), stream.Type);
                                }
                                else
                                {
                                    errorFlag = true;
                                }

                                Stream.Direction streamDir = Stream.Direction.In;
                                Stream.Mode streamMode = Stream.Mode.Stream;


                                // The mode byte sets both direction and mode: 0x00 is an input
                                // stream, 0x01 an input value, and 0x02 an output stream. There is
                                // no output-value code, and any other value is rejected.
                                switch (stream.Mode)
                                {
                                    case 0x00:
                                        streamDir = Stream.Direction.In;
                                        streamMode = Stream.Mode.Stream;
                                        break;

                                    case 0x01:
                                        streamDir = Stream.Direction.In;
                                        streamMode = Stream.Mode.Value;
                                        break;

                                    case 0x02:
                                        streamDir = Stream.Direction.Out;
                                        streamMode = Stream.Mode.Stream;
                                        break;

                                    default:
                                        errorFlag = true;
                                        break;
                                }

                                // Same pattern as the type check: On is only a default, and an
                                // undefined state code fails the request.
                                Stream.State streamState = Stream.State.On;
                                if (Enum.IsDefined(typeof (Stream.State), (int) stream.State))
                                {
                                    streamState = (Stream.State) Enum.ToObject(typeof (Stream.State), stream.State);
                                }
                                else
                                {
                                    errorFlag = true;
                                }


                                string streamLabel = stream.Label;

                                byte[] streamParameters = stream.Parameters;

                                // Only a fully valid definition creates a Stream and a status
                                // line; otherwise only the false reply below is sent.
                                if (!errorFlag)
                                {
                                    string modeText = (streamDir == Stream.Direction.In) ? "Input" : "Output";
                                    _adp.SendMessageToStatusBox(modeText + " Stream (" +
                                                                stream.StreamId.ToString(CultureInfo.InvariantCulture) +
                                                                ") created: " + streamLabel + " ");

                                    Stream streamObj = new Stream(stream.StreamId, streamLabel, streamType, streamDir,
                                        streamState, streamMode, streamParameters);
                                    // Adding the stream to the stream panel makes it visible in
                                    // the UI, in addition to recording it in the lists below.
                                    _adp.StreamPanel.Children.Add(streamObj);

                                    // Output streams are added without a lock; input streams take
                                    // the _inStreams lock because PollStreams iterates that list
                                    // from its timer.
                                    if (streamDir == Stream.Direction.Out)
                                    {
                                        _outStreams.Add(streamObj);
                                    }
                                    else
                                    {
                                        lock (_inStreams)
                                        {
                                            _inStreams.Add(streamObj);
                                        }
                                    }
                                }

                                // Always queues a reply, true only when the stream was created.
                                AddRsp(!errorFlag);
                            }
                            break;


                        #endregion

                        #region Graph and Terminal Messages

                        // A known graph id only gets its title and background updated. Draw mode
                        // and scale mode are applied only when the graph is first created. Both
                        // paths reply true.
                        case ProtocolV1.MsgId.MsgConfGraph:
                            _adp.SendDebugDataToStatusBox("MsgConfGraph");
                            var graph = new ProtocolV1.ConfGraph(msgBuffer);

                            if (_graphs.Any(gra => (gra.Item1 == graph.GraphId)))
                            {
                                Graph.Graph graph1 = _graphs.First(gra => (gra.Item1 == graph.GraphId)).Item2;
                                graph1.SetTitle(graph.GraphLabel);
                                graph1.SetBackgroundColor(graph.BackgroundColor);

                                AddRsp(true);
                            }
                            else
                            {
                                _adp.SendMessageToStatusBox("Graph created: " + graph.GraphLabel);

                                var graphControl = new Graph.Graph(_adp.GetApp());
                                // Axes are cleared so the new graph shows only the axes later
                                // added by MsgConfAxis.
                                graphControl.ClearAxes();
                                graphControl.ConfigOpen(false);

                                graphControl.SetTitle(graph.GraphLabel);
                                graphControl.SetBackgroundColor(graph.BackgroundColor);
                                graphControl.SetScrollMode(graph.DrawMode);
                                graphControl.SetScaleMode(graph.ScaleMode);

                                // The graph is recorded before it goes into the sandbox, so later
                                // axis messages can find it by id.
                                _graphs.Add(new Tuple<ushort, Graph.Graph>(graph.GraphId, graphControl));

                                _adp.AddElementToSandbox(graphControl);

                                AddRsp(true);
                            }
                            break;

                        case ProtocolV1.MsgId.MsgConfAxis:
                            _adp.SendDebugDataToStatusBox("MsgConfAxis");
                            var axis = new ProtocolV1.ConfAxis(msgBuffer);
                            // An (axis, graph) pair that already exists is acknowledged without
                            // changing its color, label or range.
                            if (_axes.Any(ax => (ax.Item1 == axis.AxisId) && (ax.Item2 == axis.GraphId)))
                            {
                                AddRsp(true);
                            }
                            else
                            {
                                // Despite its name, this flag is set when the graph is found and
                                // the axis added, so the reply is true on success and false for an
                                // unknown graph id.
                                bool errorFlag = false;

                                foreach (Tuple<ushort, Graph.Graph> gra in _graphs)
                                {
                                    if (gra.Item1 == axis.GraphId)
                                    {
                                        _adp.SendMessageToStatusBox("Added axis (" + axis.AxisId + ") to graph (" + axis.GraphId + ")");
                                        AxisControl axisControl = gra.Item2.AddAxis();
                                        axisControl.SetColor(axis.Color);
                                        axisControl.SetTitle(axis.Label);
                                        // Both limits are scaled by numerator/denominator as a
                                        // double: Ymin -100 and Ymax 100 with 1/10 give a range of
                                        // -10 to 10. With a zero denominator the division gives an
                                        // infinite or NaN factor rather than throwing.
                                        axisControl.SetRange(axis.Ymin*((double) axis.ScaleNumerator/axis.ScaleDenominator),
                                            axis.Ymax*((double) axis.ScaleNumerator/axis.ScaleDenominator));

                                        errorFlag = true;

                                        _axes.Add(new Tuple<ushort, ushort, AxisControl>(axis.AxisId, axis.GraphId,
                                            axisControl));
                                    }
                                }

                                AddRsp(errorFlag);
                            }

                            break;

                        // Links an output stream to an axis. The stream's data type picks a band,
                        // plot or string control, which is created once per (graph, axis, stream)
                        // and then coupled to the stream's source endpoint.
                        case ProtocolV1.MsgId.MsgConfAddToGraph:
                            {
                                _adp.SendDebugDataToStatusBox("MsgConfAddToGraph");
                                var addRng = new ProtocolV1.ConfAddToGraph(msgBuffer);

                                AxisControl tmpAxis;
                                if (_axes.Any(ax => (ax.Item1 == addRng.AxisId && ax.Item2 == addRng.GraphId)))
                                {
                                    tmpAxis = _axes.First(
                                        ax => (ax.Item1 == addRng.AxisId && ax.Item2 == addRng.GraphId)).Item3;
                                }
                                else
                                {
                                    // This break leaves the whole switch, so the false reply is
                                    // still flushed by the SendRsp after it.
                                    AddRsp(false);
                                    break;
                                }

                                Stream stream;
                                // Only output streams, which carry device data, can be drawn; an
                                // input-stream id fails here.
                                if (_outStreams.Any(str => str.GetId() == addRng.StreamId))
                                {
                                    stream = _outStreams.First(str => str.GetId() == addRng.StreamId);
                                }
                                else
                                {
                                    AddRsp(false);
                                    break;
                                }

                                Stream.Type streamType = stream.GetDataType();

                                switch (streamType)
                                {
                                    // Boolean streams become bands. An existing band is
                                    // acknowledged without changing its color or title.
                                    case Stream.Type.Bool:
                                        BandControl tmpBand;

                                        if (_bands.Any(plt => (plt.Item1 == addRng.GraphId && plt.Item2 == addRng.AxisId && plt.Item3 == addRng.StreamId)))
                                        {
                                            tmpBand = _bands.First(
                                                plt =>
                                                    (plt.Item1 == addRng.GraphId) && (plt.Item2 == addRng.AxisId) && (plt.Item3 == addRng.StreamId))
                                                .Item4;
                                            AddRsp(true);
                                        }
                                        else
                                        {
                                            _adp.SendMessageToStatusBox("Adding band stream (" + addRng.StreamId +
                                                                        ") to axis (" + addRng.AxisId + ") on graph (" + addRng.GraphId +
                                                                        ")");

                                            // A new band is colored, titled with the stream's name
                                            // and recorded before coupling, so a repeat request
                                            // finds it and does not couple it twice.
                                            tmpBand = tmpAxis.AddBand();
                                            tmpBand.SetColor(addRng.Color);
                                            tmpBand.SetTitle(_outStreams.First(st => st.GetId() == addRng.StreamId).GetName());

                                            _bands.Add(new Tuple<ushort, ushort, ushort, BandControl>(addRng.GraphId, addRng.AxisId,
                                                addRng.StreamId, tmpBand));

                                            // The stream's source endpoint drives the band's sink
                                            // endpoint, so received samples flow into the band.
                                            Coupler.Couple(stream.GetSourceUI(), tmpBand.GetSinkUI());

                                            _adp.SendMessageToStatusBox("Connected endpoint " + stream.GetSourceUI().SourceName +
                                                                        " to " + tmpBand.GetSinkUI().SinkName);

                                            AddRsp(true);
                                        }
                                        break;

                                    // Every integer width becomes a plot. An existing plot gets
                                    // its scaling, color and visibility bits applied again, but
                                    // its time mode stays as set when it was created.
                                    case Stream.Type.Uint8:
                                    case Stream.Type.Int8:
                                    case Stream.Type.Uint16:
                                    case Stream.Type.Int16:
                                    case Stream.Type.Uint32:
                                    case Stream.Type.Int32:
                                        PlotControl tmpPlot;

                                        if (_plots.Any(plt => (plt.Item1 == addRng.GraphId && plt.Item2 == addRng.AxisId && plt.Item3 == addRng.StreamId)))
                                        {
                                            tmpPlot = _plots.First(
                                                plt =>
                                                    (plt.Item1 == addRng.GraphId) && (plt.Item2 == addRng.AxisId) && (plt.Item3 == addRng.StreamId))
                                                .Item4;
                                            tmpPlot.GetPlot()
                                                .SetScaling(addRng.ScaleNumerator, addRng.ScaleDenominator, addRng.ScaleOffset);
                                            tmpPlot.SetColor(addRng.Color);
                                            // Mode bit 0x01 shows the line and bit 0x02 shows the
                                            // points: 3 shows both, 2 shows only points, and 0
                                            // hides both.
                                            tmpPlot.SetPlotVisibility((addRng.Mode & 0x01) != 0);
                                            tmpPlot.SetPointVisibility((addRng.Mode & 0x02) != 0);
                                            AddRsp(true);
                                        }
                                        else
                                        {
                                            _adp.SendMessageToStatusBox("Adding plot stream (" + addRng.StreamId + ") to axis (" +
                                                                        addRng.AxisId + ") on graph (" + addRng.GraphId + ")");

                                            tmpPlot = tmpAxis.AddPlot();

                                            _plots.Add(new Tuple<ushort, ushort, ushort, PlotControl>(addRng.GraphId, addRng.AxisId,
                                                addRng.StreamId, tmpPlot));
                                            tmpPlot.GetPlot()
                                                .SetScaling(addRng.ScaleNumerator, addRng.ScaleDenominator, addRng.ScaleOffset);
                                            tmpPlot.SetColor(addRng.Color);
                                            tmpPlot.SetPlotVisibility((addRng.Mode & 0x01) != 0);
                                            tmpPlot.SetPointVisibility((addRng.Mode & 0x02) != 0);
                                            // The sample-rate fraction is applied only here, at
                                            // creation.
                                            tmpPlot.SetTimeMode(addRng.SampleRateNumerator, addRng.SampleRateDenominator);

                                            Coupler.Couple(stream.GetSourceUI(), tmpPlot.GetSinkUI());

                                            _adp.SendMessageToStatusBox("Connected endpoint " + stream.GetSourceUI().SourceName +
                                                                        " to " + tmpPlot.GetSinkUI().SinkName);

                                            AddRsp(true);
                                        }
                                        break;

                                    // String streams become string flags on the axis. Raw mode
                                    // needs Mode to equal 0x01 exactly; a value such as 0x03
                                    // leaves it off.
                                    case Stream.Type.String:
                                        StringControl tmpString;

                                        if (_strings.Any(str => (str.Item1 == addRng.GraphId && str.Item2 == addRng.AxisId && str.Item3 == addRng.StreamId)))
                                        {
                                            tmpString = _strings.First(
                                                plt =>
                                                    (plt.Item1 == addRng.GraphId) && (plt.Item2 == addRng.AxisId) && (plt.Item3 == addRng.StreamId))
                                                .Item4;
                                            tmpString.SetColor(addRng.Color);
                                            tmpString.SetRawMode(addRng.Mode == 0x01);
                                            AddRsp(true);
                                        }
                                        else
                                        {
                                            _adp.SendMessageToStatusBox("Adding string flag stream (" + addRng.StreamId + ") to axis (" +
                                                                        addRng.AxisId + ") on graph (" + addRng.GraphId + ")");

                                            tmpString = tmpAxis.AddString();

                                            tmpString.SetColor(addRng.Color);
                                            tmpString.SetRawMode(addRng.Mode == 0x01);

                                            _strings.Add(new Tuple<ushort, ushort, ushort, StringControl>(addRng.GraphId, addRng.AxisId,
                                                addRng.StreamId, tmpString));

                                            Coupler.Couple(stream.GetSourceUI(), tmpString.GetSinkUI());

                                            _adp.SendMessageToStatusBox("Connected endpoint " + stream.GetSourceUI().SourceName +
                                                                        " to " + tmpString.GetSinkUI().SinkName);

                                            AddRsp(true);
                                        }
                                        break;

                                    // Any stream type without a case above is refused.
                                    default:
                                        AddRsp(false);
                                        break;
                                }
                            }
                            break;

                        // Couples a horizontal cursor to an input stream. The cursor is the source
                        // and the stream is the sink, so moving the cursor feeds values toward the
                        // device. Scaling, color, initial value and label are reapplied on every
                        // request.
                        case ProtocolV1.MsgId.MsgConfCursorToGraph:
                            _adp.SendDebugDataToStatusBox("MsgConfCursorToGraph");
                            var addCursorToGraph = new ProtocolV1.ConfCursorToGraph(msgBuffer);

                            // Despite its name, this becomes true when a cursor already exists for
                            // the (graph, axis, stream) triple, and in that case creation is
                            // skipped.
                            bool letsCreate = false;
                            HCursorControl tmpCursor = null;

                            foreach (var curs in _hcursors)
                            {
                                if ((curs.Item1 == addCursorToGraph.GraphId) && (curs.Item2 == addCursorToGraph.AxisId) &&
                                    (curs.Item3 == addCursorToGraph.StreamId))
                                {
                                    letsCreate = true;
                                    tmpCursor = curs.Item4;
                                }
                            }

                            Stream cursStream;
                            lock (_inStreams)
                            {
                                // The input stream is checked before creation is decided, so a
                                // missing stream fails even a request for an existing cursor. The
                                // break leaves the switch and releases the lock, and the false
                                // reply is still flushed.
                                if (_inStreams.Any(str => str.GetId() == addCursorToGraph.StreamId))
                                {
                                    cursStream = _inStreams.First(str => str.GetId() == addCursorToGraph.StreamId);
                                }
                                else
                                {
                                    AddRsp(false);
                                    break;
                                }
                            }

                            if (!letsCreate)
                            {
                                AxisControl tmpAxis;
                                // The axis is needed only to create a new cursor; updating an
                                // existing one never looks it up.
                                if (_axes.Any(ax => ax.Item1 == addCursorToGraph.AxisId && ax.Item2 == addCursorToGraph.GraphId))
                                {
                                    tmpAxis = _axes.First(
                                        ax => ax.Item1 == addCursorToGraph.AxisId && ax.Item2 == addCursorToGraph.GraphId).Item3;
                                }
                                else
                                {
                                    AddRsp(false);
                                    break;
                                }

                                _adp.SendMessageToStatusBox("Adding cursor stream (" + addCursorToGraph.StreamId + ") to axis (" +
                                                            addCursorToGraph.AxisId + ") on graph (" + addCursorToGraph.GraphId + ")");

                                tmpCursor = tmpAxis.AddHorizCursor();

                                _hcursors.Add(new Tuple<ushort, ushort, ushort, HCursorControl>(addCursorToGraph.GraphId, addCursorToGraph.AxisId,
                                    addCursorToGraph.StreamId, tmpCursor));

                                Coupler.Couple(tmpCursor.GetSourceUI(), cursStream.GetSinkUI());

                                _adp.SendMessageToStatusBox("Connected endpoint " + tmpCursor.GetSourceUI().SourceName +
                                                            " to " + cursStream.GetSinkUI().SinkName);
                            }

                            if (tmpCursor != null)
                            {
                                tmpCursor.GetHCursor()
                                    .SetScaling(addCursorToGraph.ScaleNumerator, addCursorToGraph.ScaleDenominator,
                                        addCursorToGraph.ScaleOffset);
                                tmpCursor.SetColor(addCursorToGraph.Color);
                                // Setting Value to the initial value on each request also moves an
                                // existing cursor back to that position.
                                tmpCursor.Value = addCursorToGraph.Yinitial;

                                tmpCursor.Label = addCursorToGraph.Label;
                            }

                            AddRsp(true);
                            break;

                        // Creates a terminal or updates one. As in the cursor case, create means
                        // an existing terminal was found.
                        case ProtocolV1.MsgId.MsgConfTerminal:
                            _adp.SendDebugDataToStatusBox("MsgConfTerminal");
                            var conf = new ProtocolV1.ConfTerminal(msgBuffer);

                            Terminal head = null;
                            bool create = false;

                            // The loop does not break, so if ids repeated, the last match would
                            // win.
                            foreach (Tuple<ushort, Terminal> hd in _terminals)
                            {
                                if (hd.Item1 == conf.TerminalId)
                                {
                                    create = true;
                                    head = hd.Item2;
                                }
                            }

                            if (!create)
                            {
                                _adp.SendMessageToStatusBox("Adding terminal (" + conf.TerminalId + ")");

                                // A new terminal gets its title and both colors. An existing one
                                // below gets only its colors updated, and its title stays as first
                                // set.
                                head = new Terminal(_adp.GetApp(), _adp.DeviceId);
                                head.SetTitle(conf.Label);
                                head.SetBgColor(conf.BgColor);
                                head.SetFgColor(conf.FgColor);

                                _terminals.Add(new Tuple<ushort, Terminal>(conf.TerminalId, head));

                                _adp.AddElementToSandbox(head);

                                AddRsp(true);
                            }
                            else if (head != null)
                            {
                                head.SetBgColor(conf.BgColor);
                                head.SetFgColor(conf.FgColor);
                                AddRsp(true);
                            }
                            else
                            {
                                AddRsp(false);
                            }
                            break;

                        // Couples a terminal to a stream, searching output streams first and then
                        // input streams. Direction decides the coupling: an output stream feeds
                        // the terminal's sink, and the terminal's source feeds an input stream.
                        // This case writes no debug line.
                        case ProtocolV1.MsgId.MsgConfAddToTerminal:
                            Terminal tmpTerminal = null;
                            Stream tmpStream = null;

                            var addToTerminal = new ProtocolV1.ConfAddToTerminal(msgBuffer);

                            foreach (Tuple<ushort, Terminal> trm in _terminals)
                            {
                                if (trm.Item1 == addToTerminal.TerminalId)
                                {
                                    tmpTerminal = trm.Item2;
                                }
                            }
                            foreach (Stream strm in _outStreams)
                            {
                                if (strm.GetId() == addToTerminal.StreamId)
                                {
                                    tmpStream = strm;
                                }
                            }
                            if (tmpStream == null)
                            {
                                // Input streams are searched only when no output stream matched,
                                // under the lock shared with PollStreams.
                                lock (_inStreams)
                                {
                                    foreach (Stream strm in _inStreams)
                                    {
                                        if (strm.GetId() == addToTerminal.StreamId)
                                        {
                                            tmpStream = strm;
                                        }
                                    }
                                }
                            }

                            if (tmpTerminal != null && tmpStream != null)
                            {
                                try
                                {
                                    if (tmpStream.GetDirection() == Stream.Direction.Out)
                                    {
                                        Coupler.Couple(tmpStream.GetSourceUI(), tmpTerminal.GetSinkUi());
                                        _adp.SendMessageToStatusBox("Connected endpoint " +
                                                                    tmpStream.GetSourceUI().SourceName + " to " +
                                                                    tmpTerminal.GetSinkUi().SinkName);
                                    }
                                    else
                                    {
                                        Coupler.Couple(tmpTerminal.GetSourceUi(), tmpStream.GetSinkUI());
                                        // Auto-feed comes from bit 0x10 of Mode and is set only
                                        // for input streams, where the terminal sends text to the
                                        // device.
                                        tmpTerminal.SetAutoFeed((addToTerminal.Mode & 0x10) != 0);
                                        _adp.SendMessageToStatusBox("Connected endpoint " +
                                                                    tmpTerminal.GetSourceUi().SourceName + " to " +
                                                                    tmpStream.GetSinkUI().SinkName);
                                    }
                                    AddRsp(true);
                                }
                                catch (NullReferenceException)
                                {
                                    // An endpoint accessor returning null throws here, and the
                                    // catch turns that into a status message and a false reply.
                                    _adp.SendMessageToStatusBox("Couldn't find specified endpoint in element.");
                                    AddRsp(false);
                                }
                            }
                            else
                            {
                                AddRsp(false);
                            }
                            break;

                        #endregion

                        #region Dashboard Messages

                        // Creates a dashboard panel or updates an existing one. As above, create2
                        // means the dashboard was found. Both paths apply background, title and
                        // height.
                        case ProtocolV1.MsgId.MsgConfDashboard:
                            _adp.SendDebugDataToStatusBox("MsgConfDashboard");
                            var dashboard = new ProtocolV1.ConfDashboard(msgBuffer);

                            DashboardPanel head2 = null;
                            bool create2 = false;

                            foreach (Tuple<ushort, DashboardPanel> dash in _dashboards)
                            {
                                if (dash.Item1 == dashboard.DashboardId)
                                {
                                    create2 = true;
                                    head2 = dash.Item2;
                                }
                            }

                            if (!create2)
                            {
                                _adp.SendMessageToStatusBox("Adding dashboard (" + dashboard.DashboardId + ")");

                                head2 = new DashboardPanel(_adp.GetApp(), _adp.DeviceId);

                                _dashboards.Add(new Tuple<ushort, DashboardPanel>(dashboard.DashboardId, head2));

                                // The background is rebuilt as a WPF color from the alpha, red,
                                // green and blue channels of the parsed color.
                                head2.SetBackground(Color.FromArgb(dashboard.BackgroundColor.A, dashboard.BackgroundColor.R,
                                    dashboard.BackgroundColor.G,
                                    dashboard.BackgroundColor.B));
                                head2.SetTitle(dashboard.DashboardTitle);
                                head2.SetHeight(dashboard.Height);

                                _adp.AddElementToSandbox(head2);

                                AddRsp(true);
                            }
                            else if (head2 != null)
                            {
                                _adp.SendMessageToStatusBox("Updating dashboard (" + dashboard.DashboardId + ")");

                                head2.SetBackground(Color.FromArgb(dashboard.BackgroundColor.A, dashboard.BackgroundColor.R,
                                    dashboard.BackgroundColor.G,
                                    dashboard.BackgroundColor.B));
                                head2.SetTitle(dashboard.DashboardTitle);
                                head2.SetHeight(dashboard.Height);

                                AddRsp(true);
                            }
                            else
                            {
                                AddRsp(false);
                            }
                            break;

                        // Updates an element found by (dashboard id, element id), or adds a new
                        // one to a dashboard that already exists. Without either, the reply is
                        // false.
                        case ProtocolV1.MsgId.MsgConfElement:
                            _adp.SendDebugDataToStatusBox("MsgConfElement");
                            var element = new ProtocolV1.ConfElement(msgBuffer);

                            IDashboardElement head3 = null;
                            bool create3 = false;

                            foreach (
                                Tuple<ushort, ushort, IDashboardElement> el in
                                    _dashElements)
                            {
                                if (el.Item1 == element.DashboardId && el.Item2 == element.ElementId)
                                {
                                    head3 = el.Item3;
                                    create3 = true;
                                }
                            }

                            DashboardPanel head4 = null;

                            foreach (Tuple<ushort, DashboardPanel> dash in _dashboards)
                            {
                                if (dash.Item1 == element.DashboardId)
                                {
                                    head4 = dash.Item2;
                                }
                            }

                            if (create3)
                            {
                                _adp.SendMessageToStatusBox("Updating dashboard (" + element.DashboardId + ") element (" +
                                                            element.ElementId + ")");

                                // An existing element gets its parameters and a width resize. The
                                // resize runs only when the dashboard is still found by id.
                                head3.UpdateParams(element.GeneralParameters, element.SpecificParameters);

                                if (head4 != null) head4.ResizeWidth(head3);

                                AddRsp(true);
                            }
                            else if (head4 != null)
                            {
                                // This string only labels the status message. CreateElement alone
                                // decides whether the type is supported, so a type named here can
                                // still be refused below.
                                string elementTypeString = "";

                                switch ((ProtocolV1.DashboardElementType) element.ElementType)
                                {
                                    case ProtocolV1.DashboardElementType.Label:
                                        elementTypeString = "Label";
                                        break;

                                    case ProtocolV1.DashboardElementType.Button:
                                        elementTypeString = "Button";
                                        break;

                                    case ProtocolV1.DashboardElementType.Slider:
                                        elementTypeString = "Slider";
                                        break;

                                    case ProtocolV1.DashboardElementType.Progress:
                                        elementTypeString = "Progress Bar";
                                        break;

                                    case ProtocolV1.DashboardElementType.Signal:
                                        elementTypeString = "Status Signal";
                                        break;

                                    case ProtocolV1.DashboardElementType.Segment:
                                        elementTypeString = "Segment Display";
                                        break;

                                    case ProtocolV1.DashboardElementType.Graph:
                                        elementTypeString = "Graph";
                                        break;

                                    case ProtocolV1.DashboardElementType.Text:
                                        elementTypeString = "Text Box";
                                        break;

                                    case ProtocolV1.DashboardElementType.RadioGroup:
                                        elementTypeString = "Radio Group";
                                        break;

                                    case ProtocolV1.DashboardElementType.Pie:
                                        elementTypeString = "Pie";
                                        break;

                                    case ProtocolV1.DashboardElementType.Rectangle:
                                        elementTypeString = "Rectangle";
                                        break;

                                    case ProtocolV1.DashboardElementType.Checkbox:
                                        elementTypeString = "Checkbox";
                                        break;

                                    case ProtocolV1.DashboardElementType.Surface:
                                        elementTypeString = "Surface";
                                        break;

                                    default:
                                        // An unlisted code is shown with its number, for example
                                        // "Unknown (42)", and creation is still attempted.
                                        elementTypeString = "Unknown (" + element.ElementType + ")";
                                        break;
                                }

                                head3 = head4.CreateElement(element.ElementType);

                                if (head3 == null)
                                {
                                    _adp.SendMessageToStatusBox("Unknown dashboard element type (" + element.ElementType + ").");
                                    AddRsp(false);
                                    // The break leaves the switch, so this false reply is still
                                    // flushed by the SendRsp after it.
                                    break;
                                }

                                else
                                {
                                    _adp.SendMessageToStatusBox("Adding element to dashboard (" + element.DashboardId + "). Type: " +
                                                                elementTypeString);

                                    // The element is recorded first and then parameterised, and
                                    // ResizeWidth runs last so the panel sizes itself to the
                                    // configured element.
                                    _dashElements.Add(new Tuple<ushort, ushort, IDashboardElement>(element.DashboardId, element.ElementId,
                                        head3));

                                    head3.UpdateParams(element.GeneralParameters, element.SpecificParameters);

                                    head4.ResizeWidth(head3);

                                    AddRsp(true);
                                }
                            }
                            else
                            {
                                AddRsp(false);
                            }

                            break;

                        // Couples a dashboard element to a stream. The element must already exist.
                        // The stream is searched in the output list and then the input list, and
                        // direction decides whether the element is the sink or the source.
                        case ProtocolV1.MsgId.MsgConfAddToElement:
                            _adp.SendDebugDataToStatusBox("MsgConfAddToElement");
                            var addToElement = new ProtocolV1.ConfAddToElement(msgBuffer);
                            IDashboardElement el2 = null;
                            Stream tmpStream2 = null;

                            if (_dashElements.Any(
                                el => el.Item1 == addToElement.DashboardId && el.Item2 == addToElement.ElementId))
                            {
                                el2 =
                                    _dashElements.First(
                                        el =>
                                            el.Item1 == addToElement.DashboardId && el.Item2 == addToElement.ElementId)
                                        .Item3;

                                // These loops do not break, so if ids repeated, the last match
                                // would win.
                                foreach (Stream strm in _outStreams)
                                {
                                    if (strm.GetId() == addToElement.StreamId)
                                    {
                                        tmpStream2 = strm;
                                    }
                                }
                                if (tmpStream2 == null)
                                {
                                    lock (_inStreams)
                                    {
                                        foreach (Stream strm in _inStreams)
                                        {
                                            if (strm.GetId() == addToElement.StreamId)
                                            {
                                                tmpStream2 = strm;
                                            }
                                        }
                                    }
                                }
                            }

                            if (el2 != null && tmpStream2 != null)
                            {
                                try
                                {
                                    if (tmpStream2.GetDirection() == Stream.Direction.Out)
                                    {
                                        // When the element has no sink, coupling is skipped, but
                                        // the status line below still reads SinkName. That throws
                                        // NullReferenceException, which the catch below turns into
                                        // a false reply.
                                        if (el2.GetSinkUI() != null)
                                        {
                                            Coupler.Couple(tmpStream2.GetSourceUI(), el2.GetSinkUI());
                                        }
                                        _adp.SendMessageToStatusBox("Connected endpoint " +
                                                                    tmpStream2.GetSourceUI().SourceName + " to " +
                                                                    el2.GetSinkUI().SinkName);
                                    }
                                    else
                                    {
                                        // The same applies to sources: an element with no source
                                        // endpoint ends in the catch below and a false reply.
                                        if (el2.GetSourceUI() != null)
                                        {
                                            Coupler.Couple(el2.GetSourceUI(), tmpStream2.GetSinkUI());
                                        }
                                        _adp.SendMessageToStatusBox("Connected endpoint " + el2.GetSourceUI().SourceName +
                                                                    " to " + tmpStream2.GetSinkUI().SinkName);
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

                        #endregion

                        #region Data Handlers

                        // The payload holds two zero-terminated strings, name then description,
                        // with one char per byte. The bytes 'A','B',0,'x',0 give the name "AB" and
                        // the description "x". A missing terminator ends a string at msgLength.
                        case ProtocolV1.MsgId.MsgConfInfo:
                            _adp.SendDebugDataToStatusBox("MsgConfInfo");
                            _appName = "";
                            _appDescription = "";

                            {
                                int i = 0;
                                for (; i < msgLength; i++)
                                {
                                    if (msgBuffer[i] == 0)
                                    {
                                        // i steps past the terminator before the break, so the
                                        // description loop starts on the byte after it.
                                        i++;
                                        break;
                                    }
                                    // Inserting at the current length appends one character.
                                    _appName = _appName.Insert(_appName.Length, string.Format("{0}", (char) msgBuffer[i]));
                                }

                                for (; i < msgLength; i++)
                                {
                                    if (msgBuffer[i] == 0)
                                    {
                                        i++;
                                        break;
                                    }

                                    _appDescription = _appDescription.Insert(_appDescription.Length,
                                        string.Format("{0}", (char) msgBuffer[i]));
                                }
                            }

                            _adp.SetAppStrings(_appName, _appDescription);

                            AddRsp(true);
                            break;

                        // Byte 0 is skipped, and then records follow: a 16-bit little-endian
                        // stream id, a one-byte length, and that many data bytes. With msgLength 7
                        // and bytes [x, 01, 00, 03, a, b, c], stream 1 receives a, b, c and i ends
                        // at 7, so the loop stops cleanly. No reply is queued, so SendRsp sends
                        // nothing.
                        case ProtocolV1.MsgId.MsgDataStream:
                            {
                                int i = 1;

                                bool tmpFlag = false;

                                while (i != msgLength && !tmpFlag)
                                {
                                    // A record header that would run past msgLength stops parsing
                                    // and marks a fault. Records before it have already been
                                    // delivered.
                                    if (i + 3 > msgLength)
                                    {
                                        tmpFlag = true;
                                        break;
                                    }

                                    ushort streamId = msgBuffer[i++];
                                    // ReSharper disable once ArrangeRedundantParentheses
                                    streamId |= (ushort) (msgBuffer[i++] << 8);

                                    byte dataLength = msgBuffer[i++];

                                    // Only output streams accept device data. An unknown id stops
                                    // parsing, since the rest of the message can no longer be
                                    // split into records.
                                    if (_outStreams.Any(stre => stre.GetId() == streamId))
                                    {
                                        Stream outStream = _outStreams.First(stre => stre.GetId() == streamId);
                                        // A data length reaching past the end stops parsing
                                        // without delivering that record.
                                        if (dataLength + i > msgLength)
                                        {
                                            tmpFlag = true;
                                        }
                                        else
                                        {
                                            outStream.Receive(msgBuffer.GetRange(i, dataLength), time);
                                            i += dataLength;
                                        }
                                    }

                                    else
                                    {
                                        tmpFlag = true;
                                    }
                                }

                                if (tmpFlag)
                                    _adp.SendDebugDataToStatusBox("FAULT?!");
                            }
                            break;

                        // The payload is a 16-bit little-endian stream id followed by data with no
                        // length byte: every byte after the id goes to that stream. msgLength 6
                        // delivers 4 bytes. No reply is queued.
                        case ProtocolV1.MsgId.MsgDataStreamSingle:
                            {
                                int i = 0;

                                bool tmpFlag = false;
                                ushort streamId = msgBuffer[i++];
                                // ReSharper disable once ArrangeRedundantParentheses
                                streamId |= (ushort) (msgBuffer[i++] << 8);

                                if (_outStreams.Any(stre => stre.GetId() == streamId))
                                {
                                    _outStreams.First(stre => stre.GetId() == streamId)
                                        .Receive(msgBuffer.GetRange(i, msgLength - i), time);
                                }

                                else
                                {
                                    tmpFlag = true;
                                }

                                if (tmpFlag)
                                    _adp.SendDebugDataToStatusBox("FAULT?!");
                            }
                            break;

                        #endregion
                    }

                    // Flushes whatever this message queued. For data messages nothing was queued,
                    // and SendRsp returns without broadcasting.
                    SendRsp();
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // Reached by every message except a handshake.
            return false;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Queues an acknowledgement frame: 0xFF, 0x30, length 0x0001 little-endian, then 01 for
        /// success or 00 for failure. Nothing is sent until SendRsp.
        /// </summary>
        private void AddRsp(bool success)
        {
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0xFF));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0x30));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0x01));
            _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0x00));

            if (success ==true)
            {
                _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0x01));
            }
            else
            {
                _outBuffer.Add(new Packet(TimeSpan.Zero, (byte)0x00));
            }
        }

        /// <summary>
        /// Stuffs and sends the queued bytes as one frame. The first three entries are copied as
        /// they are, so the leading 0xFF start marker is not doubled. Every later 0xFF is written
        /// twice, and a single 0xFF closes the frame. For example, FF 30 01 00 01 goes out as FF 30
        /// 01 00 01 FF, and a data byte FF goes out as FF FF.
        /// </summary>
        public void SendRsp()
        {
            // With fewer than three entries nothing is sent and the buffer is kept as it is.
            if (_outBuffer.Count < 3) return;

            var outputBuffer = new List<Packet>
            {
                _outBuffer[0],
                _outBuffer[1],
                _outBuffer[2]
            };
            for (int i = 3; i < _outBuffer.Count; i++)
            {
                const byte stuff = 0xFF;

                // The doubled byte lets a receiver tell a data 0xFF (sent as FF FF) from the
                // single closing 0xFF.
                if ((byte) _outBuffer[i].Data == stuff)
                {
                    outputBuffer.Add(_outBuffer[i]);
                } // Byte Stuff

                outputBuffer.Add(_outBuffer[i]);
            }
            outputBuffer.Add(new Packet(TimeSpan.Zero, (byte)0xFF));

            if (_adp.LoggingEnabled)
            {
                // The log shows the unstuffed queued bytes as two-digit hex, each followed by a
                // space, without the closing marker: "Tx : FF 30 01 00 01 ".
                string output = _outBuffer.Aggregate(String.Empty,
                    (current, pkt) =>
                        current + String.Format("{0:X2} ", (byte) pkt.Data));
                Logger.GetInstance()
                    .Write("Tx : " + output);
            }

            // The delegate receives the newly built list, not _outBuffer itself, so clearing the
            // buffer below leaves the broadcast frame intact.
            if (Broadcast != null)
                Broadcast(outputBuffer);

            // Clearing restores the rule that the next frame starts at index 0, where the
            // unstuffed header copy expects its start marker.
            _outBuffer.Clear();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Runs the cleanup and then suppresses the finalizer, so it does not run the same steps
        /// again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing argument is not checked: explicit disposal and finalization both stop the
        /// poll timer and drop the host and broadcast references.
        /// </summary>
        private void Dispose(bool disposing)
        {
            CleanUp();

                _adp = null;
                Broadcast = null;
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~HandlerV1()
        {
            Dispose(false);
        }

        #endregion
    }
}
