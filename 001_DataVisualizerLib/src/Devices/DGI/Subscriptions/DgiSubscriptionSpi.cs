/*
 * Turns SPI traffic captured by a DGI device into timestamped byte packets, one packet per
 * received character, with two timing modes. Start enables the device and allocates the receive
 * buffers, Poll drains the device into the shared packet list, Broadcast hands that list to the
 * single UInt8 source and empties it, and Stop disables the device and drops the buffers. With
 * timestamping on, packet times come from the device's counters; with it off, each batch is spread
 * evenly over the wall-clock time since the previous poll, and gaps the device reports as overflow
 * are filled with zero bytes. Poll and Broadcast both lock the packet list, and Start must run
 * before either does anything.
 */
using System;
using System.Collections.Generic;


namespace DataVisualizerLib.Devices.DGI.Subscriptions
{
    using UI = DataVisualizerLib.UI;
    class DgiSubscriptionSpi : DgiSubscription
    {
        private const string SubscriptionName = "SPI";

        private uint _charLength = 8;
        private uint _mode = 0;
        private bool _forcesync = true;

        /// <summary>
        /// Number of valid entries in _ovfIndex and _ovfLength after the latest untimestamped poll;
        /// poll_spi sets it.
        /// </summary>
        private uint _ovfEntryCount = 0;
        /// <summary>
        /// Running sum of all overflow lengths since construction; Start and Stop do not reset it.
        /// </summary>
        private ulong _ovfTotal = 0;

        /// <summary>
        /// Filled by poll_spi: entry k gives the position in _byteBuf where the k-th overflow gap
        /// sits and how many characters it lost.
        /// </summary>
        private readonly uint[] _ovfIndex = new uint[1024];
        private readonly uint[] _ovfLength = new uint[1024];

        /// <summary>
        /// Wall-clock time of the last byte placed in the untimestamped stream; the next batch is
        /// spread over the span from here to the current time.
        /// </summary>
        private TimeSpan _prevPoll;
        private int _size; // Number of valid values in _byteBuf
        private TimeSpan _startTime;
        private List<Packet> _dataBuffer;

        /// <summary>
        /// Multiplier on device timestamps; it stays 1.0 until 5000 s have passed since
        /// _timestamp_start, after which Poll makes device time track the wall clock.
        /// </summary>
        double _timeScaling = 1.0;

        private ulong[] _timeBuf;
        private byte[] _byteBuf;

        public DgiSubscriptionSpi(uint hndl) : base(hndl)
        {
            SubscriptionId = 32;
            Name = SubscriptionName;
            Health = 0;
            HealthReport = "No data received yet";

            SourceUi = new List<UI.SourceUI>()
            {
                new DataVisualizerLib.UI.SourceUI()
                {
                    SourceName = "SPI Output",
                    Type = Endpoints.EndpointType.UInt8
                }
            };

            SinkUi = new List<UI.SinkUI>()
            {
                new UI.SinkUI()
                {
                    SinkName = "SPI Input",
                    Type = Endpoints.EndpointType.All
                }
            };

            // Data written to the input sink goes to the base class's Send.
            SinkUi[0].RegisterReader(this.Send);
        }

        public override bool TimestampSupport()
        {
            return true;
        }

        public override bool StandaloneSupport()
        {
            return true;
        }

        public override List<Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>> GetConfigurations()
        {
            var ModeTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(0,"SCK normally low, Read data on rising edge",_mode==0),
                new Tuple<uint,string,bool>(1,"SCK normally low, Read data on falling edge",_mode==1),
                new Tuple<uint,string,bool>(2,"SCK normally high, Read data on falling edge",_mode==2),
                new Tuple<uint,string,bool>(3,"SCK normally high, Read data on rising edge",_mode==3)
            };
            var CharLengthTuples = new List<Tuple<uint, string, bool>>();
            CharLengthTuples.Add(new Tuple<uint, string, bool>(4, "4 bits", _charLength == 4));
            CharLengthTuples.Add(new Tuple<uint, string, bool>(5, "5 bits", _charLength == 5));
            CharLengthTuples.Add(new Tuple<uint, string, bool>(6, "6 bits", _charLength == 6));
            CharLengthTuples.Add(new Tuple<uint, string, bool>(7, "7 bits", _charLength == 7));
            CharLengthTuples.Add(new Tuple<uint, string, bool>(8, "8 bits", _charLength == 8));

            var ForceSyncTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(0,"Default",_forcesync)
            };

            var TimestampTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(0,"Default",_timestamp)
            };

            // The first item of each entry is the index SetConfiguration receives, and each
            // option's bool marks the value currently in effect.
            return new List<Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>>() {
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(1,"Transfer Mode",ConfigType.List,ModeTuples),
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(2,"Force startup synchronization on CS",ConfigType.Boolean,ForceSyncTuples),
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(256,"Enable timestamping",ConfigType.Boolean,TimestampTuples)
            };
        }

        public override void SetConfiguration(int index, uint value)
        {
            switch (index)
            {
                case 0: //Bits per character
                    {
                        _charLength = value;
                        break;
                    }
                case 1: // Mode
                    {
                        _mode = value;
                        break;
                    }
                case 2:
                    {
                        _forcesync = value != 0;
                        break;
                    }
                case 256: // Enable timestamping
                    {
                        // A change of timestamp mode needs a full restart, because Start chooses
                        // the enable call's mode and whether a time buffer exists.
                        var prevvalue = _timestamp;
                        _timestamp = value != 0;
                        if (_isStarted)
                        {
                            if (prevvalue != _timestamp)
                            {
                                this.Stop();
                                this.Start();
                            }
                        }
                        break;
                    }
            }
            // Only indices up to 255 are pushed to a running device (interface 32); the timestamp
            // setting (256) reaches it only through the restart above. While stopped, values are
            // only stored and take effect at the next Start.
            if (_isStarted && index <= 255)
            {
                int[] indexarray = new int[1];
                indexarray[0] = index;

                int[] valuearray = new int[1];
                valuearray[0] = (int)value;

                DGI.interface_set_configuration(_dgiHndl, 32, indexarray, valuearray, 1);
            }
        }

        public override void RegisterEndpointListener(EndpointUpdateDelegate endpointUpdateCall)
        {
            //not in use, updated continuously
        }

        public override void SetRunning(bool running)
        {
            //not implemented, running continously
        }

        public override void Start()
        {

            if (!_isStarted)
            {
                _byteCounter = 0;
                // The stored character length, mode, sync and timestamp choices reach the device
                // here; uint values are cut to bytes.
                DGI.enable_spi(_dgiHndl, _bufferSize, (byte)_charLength, (byte)_mode, _forcesync, _timestamp);
                _startTime = new TimeSpan(0);
                // Seeds the even-spacing clock so the first batch is spread from the moment of
                // enabling.
                if (!_timestamp)
                    _prevPoll = Utils.TimeMachine.GetNow();

                // 10 * 1024 * 1024 = 10,485,760 entries per buffer; the native poll fills these
                // arrays in place.
                _byteBuf = new byte[10 * 1024 * 1024];

                if (_timestamp)
                {
                    _timeBuf = new ulong[10 * 1024 * 1024];
                }

                _dataBuffer = new List<Packet>();
                _isStarted = true;
            }
        }

        public override void Stop()
        {
            // The flag is cleared first, so Poll and Broadcast return early from now on, which
            // also keeps them from locking the list that is nulled below.
            _isStarted = false;
            DGI.disable_spi(_dgiHndl);
            _byteBuf = null;
            _timeBuf = null;
            _dataBuffer = null;
        }

        public override void SetInfoCallback(InfoDelegate infoCall)
        {
            // We dont support this
        }

        public override bool Poll()
        {
            if (!_isStarted)
                return false;
            if (_timestamp)
            {
                // A nonzero return is treated as failure: Poll returns false and queues nothing.
                if (DGI.poll_time_spi(_dgiHndl, _byteBuf, _timeBuf, ref _size) != 0)
                    return false;
                lock (_dataBuffer)
                {
                    if (_size > 0)
                    {
                        for (int i = 0; i < _size; i++)
                        {
                            // 10e6 equals 1e7, the number of TimeSpan ticks in a second, so
                            // _timestampTick times the raw count is taken as seconds. Example:
                            // tick 1e-6 and count 2500 give 0.0025 s, 25,000 ticks, 2.5 ms after
                            // _timestamp_start.
                            _dataBuffer.Add(new Packet(_timestamp_start + new TimeSpan((long)(this._timestampTick * _timeBuf[i] * 10e6 * _timeScaling)), _byteBuf[i]));
                        }

                        // After 5000 s, the ratio of wall-clock elapsed ticks to the last sample's
                        // device ticks becomes the scale for the next poll. Example: 5010 s
                        // elapsed against 5000 s by the device gives 1.002.
                        if (Utils.TimeMachine.GetNow() - _timestamp_start > TimeSpan.FromSeconds(5000.0))
                        {
                            // Data amount is becoming too big, adjust the timestamp calculation
                            _timeScaling = (Utils.TimeMachine.GetNow() - _timestamp_start).Ticks / (double)(long)(this._timestampTick * _timeBuf[_size - 1] * 10e6);
                        }
                        else
                        {
                            // Before 5000 s, device time is used unscaled.
                            _timeScaling = 1.0;
                        }
                    }
                }
            }
            else
            {
                uint overflow = 0;
                // Besides the bytes, the device reports where overflow gaps fall and how long they
                // are; the separate overflow value is not read further.
                if (DGI.poll_spi(_dgiHndl, _byteBuf, ref _size, _ovfIndex, _ovfLength, ref _ovfEntryCount, ref overflow) != 0)
                    return false;
                // Total packets to emit: real bytes plus one zero placeholder per lost character.
                int overflowcount = _size;
                for (int i = 0; i < _ovfEntryCount; i++)
                {
                    overflowcount += (int)_ovfLength[i];
                    this._ovfTotal += _ovfLength[i];
                }
                if (overflowcount > 0)
                {
                    TimeSpan now = Utils.TimeMachine.GetNow();
                    // Elapsed time divided evenly over every packet, placeholders included.
                    // Example: 4 bytes plus one gap of 3 give 7 packets, so 70 ms since the last
                    // poll gives 10 ms steps.
                    TimeSpan timeBetweenBytes = new TimeSpan((now.Ticks - _prevPoll.Ticks) / overflowcount);
                    int j = 0;
                    int o = 0;
                    lock (_dataBuffer)
                    {
                        for (int i = 0; i < overflowcount; i++)
                        {
                            if (o < _ovfEntryCount)
                            {
                                // Real bytes before the gap go first. Example: a gap at index 2 of
                                // length 3 emits bytes 0 and 1, then three zeros, then bytes 2 and
                                // 3 in the final branch.
                                while (j < _ovfIndex[o])
                                {
                                    _prevPoll = _prevPoll.Add(timeBetweenBytes);
                                    _dataBuffer.Add(new Packet(new TimeSpan(_prevPoll.Ticks - this._startTime.Ticks), _byteBuf[j]));
                                    j++;
                                }
                                // One zero-valued packet per lost character keeps the time spacing
                                // and count consistent.
                                for (int apa = 0; apa < _ovfLength[o]; apa++)
                                {
                                    _prevPoll = _prevPoll.Add(timeBetweenBytes);
                                    _dataBuffer.Add(new Packet(new TimeSpan(_prevPoll.Ticks - this._startTime.Ticks), 0));
                                }
                                o++;
                            }
                            else
                            {
                                // Once every gap is placed, the remaining bytes drain in one pass;
                                // later iterations find j == _size and add nothing.
                                while (j < _size)
                                {
                                    _prevPoll = _prevPoll.Add(timeBetweenBytes);
                                    _dataBuffer.Add(new Packet(new TimeSpan(_prevPoll.Ticks - this._startTime.Ticks), _byteBuf[j]));
                                    j++;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With no data, the clock jumps to now, so idle time is not spread over the
                    // next batch.
                    _prevPoll = Utils.TimeMachine.GetNow();
                }
            }
            return true;
        }

        public override void Broadcast()
        {
            if (!_isStarted)
                return;

            // Sharing this lock with Poll means no packet is added between handing the list over
            // and clearing it, so each packet is broadcast once.
            lock (_dataBuffer)
            {
                SourceUi[0].Broadcast(_dataBuffer);
                _dataBuffer.Clear();
            }
        }

    }
}
