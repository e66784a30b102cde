/*
 * Turns TWI bus traffic captured by a DGI device into timestamped byte packets for the single
 * UInt8 source. Start enables the device with the stored speed, address and timestamp choice, and
 * allocates the receive buffers. Poll copies each received byte into the shared packet list, timed
 * either by the device or by spreading the batch evenly over the wall-clock time since the
 * previous poll. Broadcast hands the list to the source and clears it under the same lock.
 * Configuration changes are stored, and while running they are also sent to the device as
 * interface 34.
 */
using System;
using System.Collections.Generic;


namespace DataVisualizerLib.Devices.DGI.Subscriptions
{
    using UI = DataVisualizerLib.UI;
    class DgiSubscriptionTwi : DgiSubscription
    {

        /// <summary>
        /// Device address, cast to a byte when passed to enable_twi; also shown as the current
        /// value in GetConfigurations.
        /// </summary>
        private uint _address = 0x28;
        private uint _speed = 100000;

        private TimeSpan _prevPoll;
        private int _size; // Number of valid values in _byteBuf
        private TimeSpan _startTime;
        private List<Packet> _dataBuffer;

        double _timeScaling = 1.0;

        private byte[] _byteBuf;
        private ulong[] _timeBuf;

        public DgiSubscriptionTwi(uint hndl) : base(hndl)
        {
            Name = "TWI";
            SubscriptionId = 34;
            Health = 0;

            SourceUi = new List<UI.SourceUI>()
            {
                new UI.SourceUI()
                {
                    SourceName = "TWI Output",
                    Type = Endpoints.EndpointType.UInt8
                }
            };

            SinkUi = new List<UI.SinkUI>()
            {
                new UI.SinkUI()
                {
                    SinkName = "TWI Input",
                    Type = Endpoints.EndpointType.All
                }
            };

            SinkUi[0].RegisterReader(this.Send);
        }

        /// <summary>
        /// Always reports zero, whatever has been received.
        /// </summary>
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
            return true;
        }

        public override List<Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>> GetConfigurations()
        {
            var AddrTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(_address,"Default",true)
            };
            var SpeedTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(_speed,"Default",true)
            };

            var TimestampTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(0,"Default",_timestamp)
            };

            return new List<Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>>() {
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(0,"Address",ConfigType.Integer,AddrTuples),
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(1,"Speed",ConfigType.Integer,SpeedTuples),
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(256,"Enable timestamping",ConfigType.Boolean,TimestampTuples)
            };
        }

        public override void SetConfiguration(int index, uint value)
        {
            switch (index)
            {
                case 0: //Address
                    {
                        _address = value;
                        break;
                    }
                case 1: // Speed
                    {
                        _speed = value;
                        break;
                    }
                case 256: // Enable timestamping
                    {
                        var prevvalue = _timestamp;
                        _timestamp = value != 0;
                        if (_isStarted)
                        {
                            if (prevvalue != _timestamp)
                            {
                                // Stop then Start reallocates the buffers and re-enables the
                                // device with the new timestamp choice.
                                this.Stop();
                                this.Start();
                            }
                        }
                        break;
                    }
            }
            // The timestamp setting (256) is local only and is never pushed; other indices reach a
            // running device immediately.
            if (_isStarted && index <= 255)
            {
                int[] indexarray = new int[1];
                indexarray[0] = index;

                int[] valuearray = new int[1];
                valuearray[0] = (int)value;

                DGI.interface_set_configuration(_dgiHndl, 34, indexarray, valuearray, 1);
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
                // The speed goes as a uint and the address as a byte, so address values above 255
                // are truncated.
                DGI.enable_twi(_dgiHndl, _bufferSize, _speed, (byte)_address, _timestamp);
                _startTime = new TimeSpan(0);
                if (!_timestamp)
                    _prevPoll = Utils.TimeMachine.GetNow();

                // 1024 * 1024 = 1,048,576 entries, a tenth of the SPI and USART buffers.
                _byteBuf = new byte[1024 * 1024];

                if (_timestamp)
                {
                    _timeBuf = new ulong[1024 * 1024];
                }
                _dataBuffer = new List<Packet>();
                _isStarted = true;
            }
        }

        public override void Stop()
        {
            _isStarted = false;
            DGI.disable_twi(_dgiHndl);
            _byteBuf = null;
            // The packet list is kept, so packets queued before Stop are still in it; Start makes
            // a fresh list.
            _timeBuf = null;
        }

        public override bool Poll()
        {
            if (!_isStarted)
                return false;

            if (_timestamp)
            {
                if (DGI.poll_time_twi(_dgiHndl, _byteBuf, _timeBuf, ref _size) != 0)
                    return false;
                if (_size > 0)
                {
                    lock (_dataBuffer)
                    {
                        for (int i = 0; i < _size; i++)
                        {
                            // 10e6 (1e7) converts seconds to TimeSpan ticks; _timeScaling comes
                            // from the previous poll's check below.
                            _dataBuffer.Add(new Packet(_timestamp_start + new TimeSpan((long)(this._timestampTick * _timeBuf[i] * 10e6 * _timeScaling)), _byteBuf[i]));
                        }
                    }

                    // Past 5000 s since _timestamp_start, the next poll stretches device time by
                    // wall elapsed over the last sample's device time; otherwise the scale resets
                    // to 1.0.
                    if (Utils.TimeMachine.GetNow() - _timestamp_start > TimeSpan.FromSeconds(5000.0))
                    {
                        // Data amount is becoming too big, adjust the timestamp calculation
                        _timeScaling = (Utils.TimeMachine.GetNow() - _timestamp_start).Ticks / ((double)(long)(this._timestampTick * _timeBuf[_size - 1] * 10e6));
                    }
                    else
                    {
                        _timeScaling = 1.0;
                    }
                }
            }
            else
            {
                if (DGI.poll_twi(_dgiHndl, _byteBuf, ref _size) != 0)
                    return false;
                if (_size > 0)
                {
                    TimeSpan now = Utils.TimeMachine.GetNow();
                    // Even spacing: 8 bytes arriving 40 ms after the last poll are stamped 5 ms
                    // apart, and the last one lands at now.
                    TimeSpan timeBetweenBytes = new TimeSpan((now.Ticks - _prevPoll.Ticks) / _size);

                    lock (_dataBuffer)
                    {
                        for (int i = 0; i < _size; i++)
                        {
                            _prevPoll = _prevPoll.Add(timeBetweenBytes);
                            _dataBuffer.Add(new Packet(new TimeSpan(_prevPoll.Ticks - this._startTime.Ticks), (byte)_byteBuf[i]));
                        }
                    }

                }
                else
                {
                    // With nothing received, the clock moves to now, so the next batch covers only
                    // the time since this empty poll.
                    _prevPoll = Utils.TimeMachine.GetNow();
                }
            }
            return true;
        }

        public override void Broadcast()
        {
            if (!_isStarted)
                return;

            // Poll takes the same lock, so clearing after the handover drops no packet.
            lock (_dataBuffer)
            {
                SourceUi[0].Broadcast(_dataBuffer);
                _dataBuffer.Clear();
            }
        }

    }
}
