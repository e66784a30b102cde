/*
 * Exposes up to four GPIO lines of a DGI device as data-visualizer endpoints in one of three
 * modes: a boolean endpoint per pin, one byte-wide bus endpoint, or a latched bus that records the
 * low three bits when bit 3 rises. The bitmasks _input and _output, limited by the device's
 * _gpio_map, decide which endpoints are enabled; ChangeMode rebuilds the endpoint lists for a mode
 * and ModeHandler then enables or disconnects them. After Start, Poll reads timestamped samples
 * from the device into packet buffers under lock, and Broadcast passes each buffer to its source
 * endpoint and clears it. Sink endpoints send data back to the device through SendGpio or the base
 * Send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading;
using DataVisualizerLib.Utils;

namespace DataVisualizerLib.Devices.DGI.Subscriptions
{
    using UI = DataVisualizerLib.UI;
    /// <summary>
    /// Bit n of every mask and of every sample byte stands for GPIO n, for n from 0 to 3.
    /// </summary>
    class DgiSubscriptionGpio : DgiSubscription
    {
        /// <summary>
        /// The numeric values match the option ids offered under configuration index 256, so
        /// SetConfiguration can cast the received value straight to Mode.
        /// </summary>
        public enum Mode
        {
            Pin = 0,
            Bus = 1,
            LatchedBus = 2,
            Unknown = 3,
        }

        private const string SubscriptionName = "GPIO";

        /// <summary>
        /// One packet buffer per GPIO line; the bus modes use only _dataBuffer0. Poll fills them
        /// and Broadcast empties them, each under a lock on the buffer itself.
        /// </summary>
        private List<Packet> _dataBuffer0 = new List<Packet>();
        private List<Packet> _dataBuffer1 = new List<Packet>();
        private List<Packet> _dataBuffer2 = new List<Packet>();
        private List<Packet> _dataBuffer3 = new List<Packet>();

        /// <summary>
        /// Only the low four bits are used: _gpio_map marks the lines the device has, _input the
        /// lines monitored from MCU to PC, and _output the lines driven from PC to MCU.
        /// </summary>
        private byte _gpio_map;
        private byte _input;
        private byte _output;

        /// <summary>
        /// Starting at Unknown means the constructor's ChangeMode(Mode.Pin) does not take the early
        /// return for an unchanged mode, so the endpoint lists do get built.
        /// </summary>
        private Mode _opMode = Mode.Unknown;

        /// <summary>
        /// Receive buffers for the native poll call, allocated in Start and released in Stop; _size
        /// holds how many entries the last poll wrote.
        /// </summary>
        private byte[] _byteBuf;
        private ulong[] _timeBuf;

        /// <summary>
        /// _preValue is the last sample byte seen and is kept across polls, so each new sample can
        /// be preceded by a point holding the old level. _valueReceived stays false until the first
        /// sample arrives. _outputValue holds the current state of all four pin outputs, so one pin
        /// can change without disturbing the others.
        /// </summary>
        private byte _preValue;
        private byte _outputValue;
        private bool _valueReceived = false;

        private int _size;

        private EndpointUpdateDelegate _endpointUpdate;

        /// <summary>
        /// Masks the device map to four lines, monitors every available line and drives none, then
        /// builds the Pin-mode endpoints and applies their enable state. Example: gpio_map 0x35
        /// gives _gpio_map 0x05, so only GPIO 0 and GPIO 2 are offered.
        /// </summary>
        public DgiSubscriptionGpio(uint hndl, byte gpio_map) : base(hndl)
        {
            _gpio_map = (byte)(gpio_map & 0x0f);
            _input = _gpio_map; // input available? set all to input
            _output = 0; // output available? default output low
            Name = SubscriptionName;
            SubscriptionId = 48;
            Health = 0;

            this.SourceUi = new List<DataVisualizerLib.UI.SourceUI>();
            this.SinkUi = new List<DataVisualizerLib.UI.SinkUI>();

            ChangeMode(Mode.Pin);
            ModeHandler();
        }

        /// <summary>
        /// True as soon as any sink or source in the current mode is connected; with empty lists it
        /// returns false.
        /// </summary>
        public bool EndpointsConnected()
        {
            bool ret = false;
            foreach (var sr in SinkUi)
                if (sr.IsConnected)
                    ret = true;
            foreach (var sr in SourceUi)
                if (sr.IsConnected)
                    ret = true;
            return ret;
        }

        /// <summary>
        /// In Pin mode gpioIndex selects that pin's source, and an out-of-range index gives false.
        /// In the bus modes the single source at index 0 answers for every index.
        /// </summary>
        public bool SourceEndpointConnected(int gpioIndex)
        {
            if (SourceUi.Count == 0)
                return false;

            if (_opMode == Mode.Pin)
            {
                if (gpioIndex >= SourceUi.Count)
                    return false;

                if (SourceUi[gpioIndex].IsConnected)
                    return true;
            }
            else
            {
                if (SourceUi[0].IsConnected)
                    return true;
            }

            return false;
        }

        public override int GetCount()
        {
            return 0;
        }

        public override void SetInfoCallback(InfoDelegate infoCall)
        {
        }

        public override bool TimestampSupport()
        {
            return true;
        }

        public override bool StandaloneSupport()
        {
            return false;
        }

        /// <summary>
        /// Builds the option lists the UI shows: a Boolean monitor option per available line (ids
        /// 0–3), a two-choice direction list per available line (ids 4–7), and the mode list (id
        /// 256). The bool in each option tuple marks the current state, read from _input, _output
        /// and _opMode. Lines whose bit is clear in _gpio_map get no entries; the mode list is
        /// added in every case.
        /// </summary>
        public override List<Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>> GetConfigurations()
        {
            var gpio0Config = new List<Tuple<uint, string, bool>>() { 
                new Tuple<uint, string, bool>(0, "Default", (_input & 0x01) != 0x00),
            };

            var gpio1Config = new List<Tuple<uint, string, bool>>() { 
                new Tuple<uint, string, bool>(0, "Default", (_input & 0x02) != 0x00),
            };

            var gpio2Config = new List<Tuple<uint, string, bool>>() { 
                new Tuple<uint, string, bool>(0, "Default", (_input & 0x04) != 0x00),
            };

            var gpio3Config = new List<Tuple<uint, string, bool>>() { 
                new Tuple<uint, string, bool>(0, "Default", (_input & 0x08) != 0x00),
            };

            // Option 0 is marked while the output bit is clear (line reported to the PC), and
            // option 1 while it is set (line driven from the PC).
            var gpio0OutputConfig = new List<Tuple<uint, string, bool>>() { 
                new Tuple<uint, string, bool>(0, "MCU to PC", (_output & 0x01) == 0x00), 
                new Tuple<uint, string, bool>(1, "PC to MCU", (_output & 0x01) != 0x00), 
            };

            var gpio1OutputConfig = new List<Tuple<uint, string, bool>>() { 
                new Tuple<uint, string, bool>(0, "MCU to PC", (_output & 0x02) == 0x00), 
                new Tuple<uint, string, bool>(1, "PC to MCU", (_output & 0x02) != 0x00), 
            };

            var gpio2OutputConfig = new List<Tuple<uint, string, bool>>() { 
                new Tuple<uint, string, bool>(0, "MCU to PC", (_output & 0x04) == 0x00), 
                new Tuple<uint, string, bool>(1, "PC to MCU", (_output & 0x04) != 0x00), 
            };

            var gpio3OutputConfig = new List<Tuple<uint, string, bool>>() { 
                new Tuple<uint, string, bool>(0, "MCU to PC", (_output & 0x08) == 0x00), 
                new Tuple<uint, string, bool>(1, "PC to MCU", (_output & 0x08) != 0x00), 
            };

            var modeConfig = new List<Tuple<uint, string, bool>>() { 
                new Tuple<uint, string, bool>(0, "Pin", _opMode == Mode.Pin), 
                new Tuple<uint, string, bool>(1, "Bus", _opMode == Mode.Bus), 
                new Tuple<uint, string, bool>(2, "Latched Bus", _opMode == Mode.LatchedBus), 
            };

            var configurations = new List<Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>>();

            if ((_gpio_map & 0x01) != 0x00)
                configurations.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(0, "GPIO 0 Monitor", ConfigType.Boolean, gpio0Config));
            if ((_gpio_map & 0x02) != 0x00)
                configurations.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(1, "GPIO 1 Monitor", ConfigType.Boolean, gpio1Config));
            if ((_gpio_map & 0x04) != 0x00)
                configurations.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(2, "GPIO 2 Monitor", ConfigType.Boolean, gpio2Config));
            if ((_gpio_map & 0x08) != 0x00)
                configurations.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(3, "GPIO 3 Monitor", ConfigType.Boolean, gpio3Config));

            if ((_gpio_map & 0x01) != 0x00)
                configurations.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(4, "GPIO 0 Output", ConfigType.List, gpio0OutputConfig));
            if ((_gpio_map & 0x02) != 0x00)
                configurations.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(5, "GPIO 1 Output", ConfigType.List, gpio1OutputConfig));
            if ((_gpio_map & 0x04) != 0x00)
                configurations.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(6, "GPIO 2 Output", ConfigType.List, gpio2OutputConfig));
            if ((_gpio_map & 0x08) != 0x00)
                configurations.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(7, "GPIO 3 Output", ConfigType.List, gpio3OutputConfig));

            configurations.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(256, "Mode", ConfigType.List, modeConfig));

            return configurations;
        }

        /// <summary>
        /// Indexes 0–3 set or clear one bit of _input and 4–7 one bit of _output. Each mask, such
        /// as 0x0e, keeps the other three low bits and clears the target bit. Example: _input 0x0f
        /// and SetConfiguration(1, 0) give 0x0f &amp; 0x0d = 0x0d.
        /// </summary>
        public override void SetConfiguration(int index, uint value)
        {
            switch (index)
            {
                case 0:
                    _input &= 0x0e;
                    if (value != 0x00)
                        _input |= 0x01;
                    break;
                case 1:
                    _input &= 0x0d;
                    if (value != 0x00)
                        _input |= 0x02;
                    break;
                case 2:
                    _input &= 0x0b;
                    if (value != 0x00)
                        _input |= 0x04;
                    break;
                case 3:
                    _input &= 0x07;
                    if (value != 0x00)
                        _input |= 0x08;
                    break;
                case 4:
                    _output &= 0x0e;
                    if (value != 0x00)
                        _output |= 0x01;
                    break;
                case 5:
                    _output &= 0x0d;
                    if (value != 0x00)
                        _output |= 0x02;
                    break;
                case 6:
                    _output &= 0x0b;
                    if (value != 0x00)
                        _output |= 0x04;
                    break;
                case 7:
                    _output &= 0x07;
                    if (value != 0x00)
                        _output |= 0x08;
                    break;
                case 256:
                    ChangeMode((Mode)value);
                    break;
                default:
                    break;
            }

            // While running, direction changes are pushed to the device as two parameters: 0
            // carries the input mask and 1 the output mask. A mode change (index 256) is not sent.
            if (_isStarted && index <= 255)
            {
                var dir_idx = new int[] { 0, 1 };
                var val_idx = new int[] { _input, _output };
                DGI.interface_set_configuration(_dgiHndl, SubscriptionId, dir_idx, val_idx, 2);
            }

            // Runs after every change, so endpoint enable state follows the new masks or the newly
            // built endpoint lists.
            ModeHandler();
        }

        /// <summary>
        /// Disconnects every existing endpoint before replacing the lists, so no connection is left
        /// pointing at a discarded endpoint. It then builds four boolean sources and sinks for Pin
        /// mode, or one UInt8 source and sink for either bus mode. Registered listeners are
        /// notified afterward so the UI can pick up the new lists. A value other than Pin, Bus or
        /// LatchedBus leaves both lists empty.
        /// </summary>
        public void ChangeMode(Mode value)
        {
            if (value == _opMode)
                return;

            _opMode = value;

            foreach (var sink in SinkUi)
                sink.DisconnectSource();

            foreach (var source in SourceUi)
                source.DecoupleAllSinks();

            SinkUi.Clear();
            SourceUi.Clear();

            switch (_opMode)
            {
                case Mode.Pin:
                    SourceUi = new List<DataVisualizerLib.UI.SourceUI>() { 
                        new UI.SourceUI() { SourceName = "GPIO0 Source", Type = Endpoints.EndpointType.Boolean, IsEnabled = false, SourceTag = "0" }, 
                        new UI.SourceUI() { SourceName = "GPIO1 Source", Type = Endpoints.EndpointType.Boolean, IsEnabled = false, SourceTag = "1" }, 
                        new UI.SourceUI() { SourceName = "GPIO2 Source", Type = Endpoints.EndpointType.Boolean, IsEnabled = false, SourceTag = "2" }, 
                        new UI.SourceUI() { SourceName = "GPIO3 Source", Type = Endpoints.EndpointType.Boolean, IsEnabled = false, SourceTag = "3" },
                    };

                    SinkUi = new List<DataVisualizerLib.UI.SinkUI>() { 
                        new UI.SinkUI() { SinkName = "GPIO0 Sink", Type = Endpoints.EndpointType.Boolean, IsEnabled = false }, 
                        new UI.SinkUI() { SinkName = "GPIO1 Sink", Type = Endpoints.EndpointType.Boolean, IsEnabled = false }, 
                        new UI.SinkUI() { SinkName = "GPIO2 Sink", Type = Endpoints.EndpointType.Boolean, IsEnabled = false }, 
                        new UI.SinkUI() { SinkName = "GPIO3 Sink", Type = Endpoints.EndpointType.Boolean, IsEnabled = false },
                    };

                    // All four pin sinks share SendGpio, which finds the pin from the sink's
                    // position in SinkUi.
                    SinkUi[0].RegisterReader(SendGpio);
                    SinkUi[1].RegisterReader(SendGpio);
                    SinkUi[2].RegisterReader(SendGpio);
                    SinkUi[3].RegisterReader(SendGpio);
                    break;
                case Mode.Bus:
                case Mode.LatchedBus:
                    SourceUi = new List<DataVisualizerLib.UI.SourceUI>() { new UI.SourceUI() { SourceName = "GPIO Source", Type = Endpoints.EndpointType.UInt8, IsEnabled = true } };
                    SinkUi = new List<DataVisualizerLib.UI.SinkUI>() { new UI.SinkUI() { SinkName = "GPIO Sink", Type = Endpoints.EndpointType.UInt8, IsEnabled = true } };
                    // The bus sink goes straight to the base Send, so no per-pin bit merging
                    // happens.
                    SinkUi[0].RegisterReader(Send);
                    break;
            }

            if (_endpointUpdate != null)
                _endpointUpdate();
        }

        /// <summary>
        /// In Pin mode each source and sink is enabled by its own bit of _input and _output. In the
        /// bus modes the single source is enabled if any line is monitored, and the sink if any
        /// line is driven. A disabled endpoint is disconnected so it stops carrying data. The lists
        /// must match _opMode as ChangeMode built them, because Pin mode indexes four entries.
        /// </summary>
        void ModeHandler()
        {
            switch (_opMode)
            {
                case Mode.Pin:
                    for (int x = 0; x < 4; x++)
                    {
                        SourceUi[x].IsEnabled = (_input & (1 << x)) != 0;
                        SinkUi[x].IsEnabled = (_output & (1 << x)) != 0;

                        if (!SourceUi[x].IsEnabled)
                            SourceUi[x].DecoupleAllSinks();
                        if (!SinkUi[x].IsEnabled)
                            SinkUi[x].DisconnectSource();
                    }
                    break;
                case Mode.Bus:
                case Mode.LatchedBus:
                    SourceUi[0].IsEnabled = _input != 0x00;
                    SinkUi[0].IsEnabled = _output != 0x00;

                    if (!SourceUi[0].IsEnabled)
                        SourceUi[0].DecoupleAllSinks();
                    if (!SinkUi[0].IsEnabled)
                        SinkUi[0].DisconnectSource();
                    break;
            }
        }

        /// <summary>
        /// Uses += so several listeners can be chained on the same delegate.
        /// </summary>
        public override void RegisterEndpointListener(EndpointUpdateDelegate endpointUpdateCall)
        {
            _endpointUpdate += endpointUpdateCall;
        }

        public override void SetBufferSize(int size)
        {
        }

        public override void SetTimestamping(bool timestamp)
        {
        }

        public override bool GetTimestamping()
        {
            return true;
        }

        public override void SetRunning(bool running)
        {
        }

        /// <summary>
        /// Enables GPIO on the device with the current direction masks, then allocates sample and
        /// timestamp buffers of 0xA00000 entries each for Poll. A call while already started does
        /// nothing.
        /// </summary>
        public override void Start()
        {
            if (_isStarted != true)
            {
                if (DGI.enable_gpio(_dgiHndl, _input, _output) != 0)
                {
                    _isStarted = false;
                }

                _byteBuf = new byte[0xA00000];
                _timeBuf = new ulong[0xA00000];

                _isStarted = true;
            }
        }

        /// <summary>
        /// Disables GPIO and drops the buffers; Poll and Broadcast then return early until Start
        /// runs again.
        /// </summary>
        public override void Stop()
        {
            DGI.disable_gpio(_dgiHndl);
            _isStarted = false;
            _byteBuf = null;
            _timeBuf = null;
        }

        /// <summary>
        /// Each buffer is broadcast and cleared inside one lock, so Poll cannot add samples between
        /// the broadcast and the clear. Pin mode drains all four buffers; both bus modes drain only
        /// _dataBuffer0.
        /// </summary>
        public override void Broadcast()
        {
            if (!_isStarted)
                return;

            switch (_opMode)
            {
                case Mode.Pin:
                    lock (_dataBuffer0)
                    {
                        SourceUi[0].Broadcast(_dataBuffer0);
                        _dataBuffer0.Clear();
                    }

                    lock (_dataBuffer1)
                    {
                        SourceUi[1].Broadcast(_dataBuffer1);
                        _dataBuffer1.Clear();
                    }

                    lock (_dataBuffer2)
                    {
                        SourceUi[2].Broadcast(_dataBuffer2);
                        _dataBuffer2.Clear();
                    }

                    lock (_dataBuffer3)
                    {
                        SourceUi[3].Broadcast(_dataBuffer3);
                        _dataBuffer3.Clear();
                    }
                    break;
                case Mode.Bus:
                    lock (_dataBuffer0)
                    {
                        SourceUi[0].Broadcast(_dataBuffer0);
                        _dataBuffer0.Clear();
                    }
                    break;
                case Mode.LatchedBus:
                    lock (_dataBuffer0)
                    {
                        SourceUi[0].Broadcast(_dataBuffer0);
                        _dataBuffer0.Clear();
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads every sample the device has queued, with its timestamp, into _byteBuf, _timeBuf
        /// and _size, then turns them into packets for the current mode. All four buffer locks are
        /// taken in a fixed order, while Broadcast takes one at a time. A nonzero result from the
        /// native call returns false and leaves the buffers untouched.
        /// </summary>
        public override bool Poll()
        {
            if (!_isStarted)
                return false;

            if (DGI.poll_time_gpio(_dgiHndl, _byteBuf, _timeBuf, ref _size) != 0)
                return false;

            lock (_dataBuffer0)
            lock (_dataBuffer1)
            lock (_dataBuffer2)
            lock (_dataBuffer3)
            switch (_opMode)
            {
                case Mode.Pin:
                    ReceivePinData();
                    break;
                case Mode.Bus:
                    ReceiveBusData();
                    break;
                case Mode.LatchedBus:
                    ReceiveLatchedData();
                    break;
            }
            return true;
        }

        /// <summary>
        /// Turns each sample into a step. Before the new level, each pin gets a point one tick
        /// earlier that carries the previous level, so plots show square edges instead of slopes.
        /// The first sample ever received has no previous level and gets only its own point.
        /// </summary>
        private void ReceivePinData()
        {
            if (_size > 0)
            {
                for (int bi = 0; bi < _size; bi++)
                {
                    // Example: _timestampTick 1e-6 and a raw time of 2500 give 0.0025 s, which is
                    // 25000 TimeSpan ticks after _timestamp_start. The old level is then placed at
                    // 24999 ticks.
                    TimeSpan timestamp = _timestamp_start + new TimeSpan((Int64)(_timestampTick * _timeBuf[bi] * 10000000.0)); // time stamp in second
                    if (_valueReceived == true)
                    {
                        _dataBuffer0.Add(new Packet(timestamp.Subtract(TimeSpan.FromTicks(1)), (_preValue & 0x01) != 0x00));
                        _dataBuffer1.Add(new Packet(timestamp.Subtract(TimeSpan.FromTicks(1)), (_preValue & 0x02) != 0x00));
                        _dataBuffer2.Add(new Packet(timestamp.Subtract(TimeSpan.FromTicks(1)), (_preValue & 0x04) != 0x00));
                        _dataBuffer3.Add(new Packet(timestamp.Subtract(TimeSpan.FromTicks(1)), (_preValue & 0x08) != 0x00));
                    }
                    else
                    {
                        _valueReceived = true;
                    }

                    _preValue = _byteBuf[bi];
                    _dataBuffer0.Add(new Packet(timestamp, (_byteBuf[bi] & 0x01) != 0x00));
                    _dataBuffer1.Add(new Packet(timestamp, (_byteBuf[bi] & 0x02) != 0x00));
                    _dataBuffer2.Add(new Packet(timestamp, (_byteBuf[bi] & 0x04) != 0x00));
                    _dataBuffer3.Add(new Packet(timestamp, (_byteBuf[bi] & 0x08) != 0x00));
                }
            }
            else // no of poll data == 0
            {
                // With no new samples, the last known level is repeated at the device's current
                // time base, so the trace keeps extending while the lines stay still.
                if (_valueReceived == true)
                {
                    long stop_time = 0;
                    DGI.get_timestamp_base(_dgiHndl, ref stop_time);
                    _dataBuffer0.Add(new Packet(_timestamp_start + new TimeSpan((Int64)(_timestampTick * stop_time * 10000000.0)), (_preValue & 0x01) != 0x00));
                    _dataBuffer1.Add(new Packet(_timestamp_start + new TimeSpan((Int64)(_timestampTick * stop_time * 10000000.0)), (_preValue & 0x02) != 0x00));
                    _dataBuffer2.Add(new Packet(_timestamp_start + new TimeSpan((Int64)(_timestampTick * stop_time * 10000000.0)), (_preValue & 0x04) != 0x00));
                    _dataBuffer3.Add(new Packet(_timestamp_start + new TimeSpan((Int64)(_timestampTick * stop_time * 10000000.0)), (_preValue & 0x08) != 0x00));
                }
            }
        }

        /// <summary>
        /// Uses the same step scheme as ReceivePinData, but puts the whole sample byte into
        /// _dataBuffer0 as one bus value.
        /// </summary>
        private void ReceiveBusData()
        {
            if (_size > 0)
            {
                for (int bi = 0; bi < _size; bi++)
                {
                    TimeSpan timestamp = _timestamp_start + new TimeSpan((Int64)(_timestampTick * _timeBuf[bi] * 10000000.0)); // time stamp in second
                    if (_valueReceived == true)
                    {
                        _dataBuffer0.Add(new Packet(timestamp.Subtract(TimeSpan.FromTicks(1)), _preValue));
                    }
                    else
                    {
                        _valueReceived = true;
                    }

                    _preValue = _byteBuf[bi];
                    _dataBuffer0.Add(new Packet(timestamp, _byteBuf[bi]));
                }
            }
            else // no of poll data == 0
            {
                if (_valueReceived == true)
                {
                    long stop_time = 0;
                    DGI.get_timestamp_base(_dgiHndl, ref stop_time);
                    _dataBuffer0.Add(new Packet(_timestamp_start + new TimeSpan((Int64)(_timestampTick * stop_time * 10000000.0)), _preValue));
                }
            }
        }

        /// <summary>
        /// Records a value only on a rising edge of bit 3, meaning bit 3 is clear in the previous
        /// sample and set in this one; the value is bits 0–2. Example: previous 0x02 then 0x0D
        /// gives a packet of 0x05. No step points are added, and an empty poll adds nothing. The
        /// first sample only primes _preValue.
        /// </summary>
        private void ReceiveLatchedData()
        {
            if (_size > 0)
            {
                for (int bi = 0; bi < _size; bi++)
                {
                    if (!_valueReceived)
                    {
                        _valueReceived = true;
                    }
                    else if (((_preValue & 0x08) == 0x00) && ((_byteBuf[bi] & 0x08) != 0x00))
                    {
                        TimeSpan timestamp = _timestamp_start + new TimeSpan((Int64)(_timestampTick * _timeBuf[bi] * 10000000.0)); // time stamp in second
                        _dataBuffer0.Add(new Packet(timestamp, (byte)(_byteBuf[bi] & 0x07)));

                    }
                    _preValue = _byteBuf[bi];
                }
            }
        }

        /// <summary>
        /// In Pin mode the newest value from one sink is merged into _outputValue at that sink's
        /// bit, and the whole byte is sent, so the other driven pins keep their last value.
        /// Example: _outputValue 0x05 with sink 1 receiving true gives 0x07. Boolean sources are
        /// read as true or false; other types go through Convert.ToByte, and any nonzero result
        /// sets the bit. The bus modes forward the packets unchanged to Send.
        /// </summary>
        public virtual void SendGpio(UI.SinkUI sender, List<Packet> packet)
        {
            switch (_opMode)
            {
                case Mode.Pin:
                    byte[] byteData = new byte[1];

                    if (packet.Count == 0x00)
                        break;

                    // Only the latest packet matters, since the output is a level and not a
                    // sequence.
                    var lastData = packet.Last();
                    
                    try
                    {
                        byte output;
                        if (sender.GetSource().Type == DataVisualizerLib.Endpoints.EndpointType.Boolean)
                            output = (byte)((bool)lastData.Data ? 0x01 : 0x00);
                        else
                            output = Convert.ToByte(lastData.Data);

                        // The bit position is the sink's place in SinkUi, which ChangeMode ordered
                        // from GPIO0 to GPIO3.
                        byte idx = (byte)SinkUi.IndexOf(sender);

                        _outputValue = (byte)(_outputValue & ~(0x01 << idx));

                        if (output != 0x00)
                            _outputValue = (byte)(_outputValue | (0x01 << idx));

                        byteData[0] = _outputValue;
                        base.SendByteArray(ref byteData);
                    }
                    catch
                    {
                    }
                    break;
                case Mode.Bus:
                    Send(sender, packet);
                    break;
                case Mode.LatchedBus:
                    Send(sender, packet);
                    break;
            }
        }
    }
}
