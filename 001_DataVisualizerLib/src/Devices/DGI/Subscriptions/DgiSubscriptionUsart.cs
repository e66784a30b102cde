/*
 * Turns USART or UART data captured by a DGI device into timestamped byte packets for one UInt8
 * source, and accepts outgoing data through one sink. The constructor's flag picks the "USART" or
 * "UART" name, and both endpoint names are built from it. Start passes baud rate, character
 * length, parity, stop bits and sync mode to the device, and also resets the byte counter. Poll
 * fills the shared packet list, and Broadcast empties it under the same lock. While running,
 * settings are sent to the device as interface 33, and ChangeBaud retunes the baud rate without a
 * restart.
 */
using System;
using System.Collections.Generic;

using DataVisualizerLib.Endpoints;

namespace DataVisualizerLib.Devices.DGI.Subscriptions
{
    using UI = DataVisualizerLib.UI;
    class DgiSubscriptionUsart : DgiSubscription
    {
        /// <summary>
        /// Fixed at construction; here it only chooses the name.
        /// </summary>
        private readonly bool _syncsupported;
        private uint _baudrate = 115200;
        private uint _databits = 8;
        /// <summary>
        /// Device parity code: 4 is None, 0 Even, 1 Odd, 2 Space, 3 Mark, as listed in
        /// GetConfigurations.
        /// </summary>
        private uint _parity = 4;
        /// <summary>
        /// Device stop-bit code: 0 is 1 bit, 1 is 1.5 bits, 2 is 2 bits.
        /// </summary>
        private uint _stopbits = 0;
        private bool _syncmode = false;

        /// <summary>
        /// Stored by SetInfoCallback.
        /// </summary>
        private InfoDelegate _inform;

        //Reader
        private TimeSpan _prevPoll;
        private int _size; // Number of valid values in _byteBuf
        private TimeSpan _startTime;
        private List<Packet> _dataBuffer;

        double _timeScaling = 1.0;

        private byte[] _byteBuf;
        private ulong[] _timeBuf;

        public DgiSubscriptionUsart(uint hndl, bool syncmode) : base(hndl)
        {
            _syncsupported = syncmode;
            // Name must be set before the endpoints below, because their names are built from it.
            this.Name = _syncsupported ? "USART" : "UART";
            SubscriptionId = 33;
            Health = 0;

            SourceUi = new List<UI.SourceUI>()
            {
                new UI.SourceUI()
                {
                    SourceName = Name + " Output",
                    Type = Endpoints.EndpointType.UInt8
                }
            };

            SinkUi = new List<UI.SinkUI>()
            {
                new UI.SinkUI()
                {
                    SinkName = Name + " Input",
                    Type = Endpoints.EndpointType.All
                }
            };

            SinkUi[0].RegisterReader(this.Send);
        }

        public override void SetInfoCallback(InfoDelegate infoCall)
        {
            _inform = infoCall;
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
            var CharLengthTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(5,"5 bits",_databits==5),
                new Tuple<uint,string,bool>(6,"6 bits",_databits==6),
                new Tuple<uint,string,bool>(7,"7 bits",_databits==7),
                new Tuple<uint,string,bool>(8,"8 bits",_databits==8)
            };
            var ParityTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(4,"None",_parity==4),
                new Tuple<uint,string,bool>(0,"Even",_parity==0),
                new Tuple<uint,string,bool>(1,"Odd",_parity==1),
                new Tuple<uint,string,bool>(3,"Mark",_parity==3),
                new Tuple<uint,string,bool>(2,"Space",_parity==2)
            };
            var StopBitTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(0,"1 bit",_stopbits==0),
                new Tuple<uint,string,bool>(1,"1.5 bits",_stopbits==1),
                new Tuple<uint,string,bool>(2,"2 bits",_stopbits==2)
            };
            var BaudTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(_baudrate,"Default",true)
            };
            var SyncmodeTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(0,"Default",_syncmode)
            };

            var TimestampTuples = new List<Tuple<uint, string, bool>>() {
                new Tuple<uint,string,bool>(0,"Default",_timestamp)
            };

            // Tuple indices 0 to 4 match the device-side configuration indices forwarded by
            // SetConfiguration; 256 stays local.
            return new List<Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>>() {
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(0,"Baud rate",ConfigType.Integer,BaudTuples),
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(1,"Char length",ConfigType.List,CharLengthTuples),
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(2,"Parity type",ConfigType.List,ParityTuples),
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(3,"Stop bits",ConfigType.List,StopBitTuples),
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(4,"Synchronous mode",ConfigType.Boolean,SyncmodeTuples),
                new Tuple<int, string, ConfigType,List<Tuple<uint, string, bool>>>(256,"Enable timestamping",ConfigType.Boolean,TimestampTuples)
            };
        }

        public override void SetConfiguration(int index, uint value)
        {
            switch (index)
            {
                case 0: //Baud rate
                    {
                        _baudrate = value;
                        break;
                    }
                case 1: // Char length
                    {
                        _databits = value;
                        break;
                    }
                case 2: // Parity
                    {
                        _parity = value;
                        break;
                    }
                case 3:
                    {
                        _stopbits = value;
                        break;
                    }
                case 4:
                    {
                        _syncmode = value != 0;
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
                                this.Stop();
                                this.Start();
                            }
                        }
                        break;
                    }
            }
            // Setting an index while running both stores and forwards it; the timestamp index 256
            // is handled only by the restart above.
            if (_isStarted && index <= 255)
            {
                int[] indexarray = new int[1];
                indexarray[0] = index;

                int[] valuearray = new int[1];
                valuearray[0] = (int)value;

                DGI.interface_set_configuration(_dgiHndl, 33, indexarray, valuearray, 1);
            }
        }

        public override void RegisterEndpointListener(EndpointUpdateDelegate endpointUpdateCall)
        {
            //not in use, updated continuously
        }

        /// <summary>
        /// Updates the stored rate and reconfigures the device directly, without the started check
        /// that SetConfiguration makes. The sync argument is sent as char 1 or 0, and _syncmode is
        /// left unchanged.
        /// </summary>
        public void ChangeBaud(uint baud, bool sync)
        {
            _baudrate = baud;
            DGI.reconfigure_usart(_dgiHndl, _baudrate, (char)((sync) ? 1 : 0));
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
                // The two calls differ only in the sync flag, passed as char 1 or 0; the other
                // codes are cast from their uint fields to char.
                if (_syncmode)
                {
                    DGI.enable_usart(_dgiHndl, _bufferSize, _baudrate, (char)_databits, (char)_parity, (char)_stopbits, (char)1, _timestamp);
                }
                else
                {
                    DGI.enable_usart(_dgiHndl, _bufferSize, _baudrate, (char)_databits, (char)_parity, (char)_stopbits, (char)0, _timestamp);
                }
                _startTime = new TimeSpan(0);
                if (!_timestamp)
                    _prevPoll = Utils.TimeMachine.GetNow();

                // 10 * 1024 * 1024 entries, filled in place by the native poll calls.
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
            _isStarted = false;
            DGI.disable_usart(_dgiHndl);
            _byteBuf = null;
            // The packet list survives Stop, so anything queued is still there; Start replaces it.
            _timeBuf = null;
        }

        //Reader
        public override bool Poll()
        {
            if (!_isStarted)
                return false;

            if (_timestamp)
            {
                if (DGI.poll_time_usart(_dgiHndl, _byteBuf, _timeBuf, ref _size) != 0)
                    return false;
                if (_size > 0)
                {
                    lock (_dataBuffer)
                    {
                        for (int i = 0; i < _size; i++)
                        {
                            // 10e6 is 1e7 TimeSpan ticks per second, so _timestampTick times the
                            // raw count is treated as seconds, times the last computed scale.
                            _dataBuffer.Add(new Packet(_timestamp_start + new TimeSpan((long)(this._timestampTick * _timeBuf[i] * 10e6 * _timeScaling)), _byteBuf[i]));
                        }
                    }
                    // Beyond 5000 s since _timestamp_start, the next poll's scale is wall elapsed
                    // ticks over the last sample's device ticks, so device time is pulled back to
                    // the wall clock.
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
                if (DGI.poll_usart(_dgiHndl, _byteBuf, ref _size) != 0)
                    return false;
                if (_size > 0)
                {
                    TimeSpan now = Utils.TimeMachine.GetNow();
                    // Integer division spreads the batch evenly. Example: 3 bytes over 30 ms are
                    // stamped at +10, +20 and +30 ms from the previous poll.
                    TimeSpan timeBetweenBytes = new TimeSpan((now.Ticks - _prevPoll.Ticks) / _size);
                    lock (_dataBuffer)
                    {
                        for (int i = 0; i < _size; i++)
                        {
                            _prevPoll = _prevPoll.Add(timeBetweenBytes);
                            _dataBuffer.Add(new Packet(new TimeSpan(_prevPoll.Ticks - this._startTime.Ticks), (byte)_byteBuf[i]));
                        }
                    }
                    // The byte count grows only in this untimestamped path.
                    _byteCounter += _size;
                }
                else
                {
                    // An empty poll moves the clock to now, so idle time is not spread over the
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

            // Shared with Poll, so packets added by a concurrent poll are either included in this
            // broadcast or wait for the next one, never cleared unseen.
            lock (_dataBuffer)
            {
                SourceUi[0].Broadcast(_dataBuffer);
                _dataBuffer.Clear();
            }
        }

    }
}
