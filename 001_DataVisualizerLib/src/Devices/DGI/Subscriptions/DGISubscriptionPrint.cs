/*
 * Streams bytes from the device's PRINT interface (id 81) to a single UInt8 source endpoint. Start
 * enables the interface and starts a helper session. Poll reads new bytes, along with overflow
 * records for bytes that were lost, and turns them into packets. Broadcast passes the collected
 * packets to the source and clears them. Packet times are not read from the device: Poll spreads
 * the wall-clock time elapsed since the previous poll evenly over the bytes it received.
 */
using System;
using System.Collections.Generic;
using DataVisualizerLib.Utils;

namespace DataVisualizerLib.Devices.DGI.Subscriptions
{
    using UI = DataVisualizerLib.UI;
    class DgiSubscriptionPrint : DgiSubscription
    {
        private const string SubscriptionName = "PRINT";

        private uint _mode;
        private uint _charLength = 8;
        private uint _ovfEntryCount;
        private ulong _ovfTotal;
        /// <summary>
        /// _prevPoll holds the time of the most recent packet, and each new packet is placed one
        /// increment later. _startTime is the origin subtracted from every packet time.
        /// </summary>
        private TimeSpan _prevPoll;
        private int _size;
        private TimeSpan _startTime;
        private List<Packet> _dataBuffer;

        private ulong[] _timeBuf;
        private byte[] _byteBuf;
        /// <summary>
        /// Overflow records from the device: for each of the first _ovfEntryCount entries, Poll
        /// inserts _ovfLength[i] zero bytes at byte position _ovfIndex[i]. _ovfTotal adds up all
        /// lost bytes over the session.
        /// </summary>
        private uint[] _ovfIndex = new uint[1024];
        private uint[] _ovfLength = new uint[1024];

        private bool _forcesync = true;
        private double _timeScaling = 1.0;

        public DgiSubscriptionPrint(uint hndl) : base(hndl)
        {
            SubscriptionId = 81;
            Name = SubscriptionName;
            Health = 0;
            HealthReport = "No data received yet";

            SourceUi = new List<DataVisualizerLib.UI.SourceUI>()
            {
                new UI.SourceUI() { SourceName = "PRINT Output", Type = Endpoints.EndpointType.UInt8 }
            };

            // A single null entry keeps the sink list at one element while offering no sink.
            SinkUi = new List<DataVisualizerLib.UI.SinkUI>() { null };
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
            return new List<Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>>();
        }

        public override void SetConfiguration(int index, uint value)
        {
        }

        public override void RegisterEndpointListener(EndpointUpdateDelegate endpointUpdateCall)
        {
        }

        public override void SetRunning(bool running)
        {
        }

        /// <summary>
        /// Resets the byte count, enables interface 81, sets the time origin to zero and starts
        /// timing from now, then starts the helper session and its print polling. A call while
        /// running does nothing.
        /// </summary>
        public override void Start()
        {
            if (_isStarted == false)
            {
                _byteCounter = 0;
                DGI.interface_enable(_dgiHndl, SubscriptionId, false);

                _startTime = new TimeSpan(0);
                _prevPoll = TimeMachine.GetNow();
                _byteBuf = new byte[0xA00000];
                _dataBuffer = new List<Packet>();

                _isStarted = true;

                StudioHelper.Reset();
                StudioHelper.StartSession();
                StudioHelper.StudioLaunchOcdMessagePrintPolling();
            }
        }

        public override void Stop()
        {
            StudioHelper.StopSession();
            _isStarted = false;
            DGI.interface_disable(_dgiHndl, SubscriptionId);
            _byteBuf = null;

            _timeBuf = null;

            _dataBuffer = null;
        }

        public override void SetInfoCallback(InfoDelegate infoCall)
        {
        }

        /// <summary>
        /// Example: 6 stored bytes, one overflow entry (index 2, length 3) and 90 ms since the last
        /// poll give a total of 9 and an increment of 10 ms. The packets become bytes 0–1, then
        /// three zeros, then bytes 2–5, each 10 ms apart.
        /// </summary>
        public override bool Poll()
        {
            if (!_isStarted)
                return false;

            if (DGI.interface_read_data(_dgiHndl, SubscriptionId, _byteBuf, _timeBuf, ref _size,
                _ovfIndex, _ovfLength, ref _ovfEntryCount) != 0)
                return false;

            int total_polled = _size;
            for (int i = 0; i < _ovfEntryCount; i++)
            {
                total_polled += (int)_ovfLength[i];
                _ovfTotal += _ovfLength[i];
            }

            if (total_polled > 0)
            {
                // The elapsed ticks are divided as integers, so the remainder is dropped.
                TimeSpan incr = new TimeSpan((TimeMachine.GetNow().Ticks - _prevPoll.Ticks) / total_polled);

                int ovfIdx = 0;
                int byteIdx = 0;

                lock (_dataBuffer)
                {
                    // The count is only an upper bound. The first pass with no overflow entries
                    // left writes all remaining bytes, and any later passes find nothing to do.
                    for (int x = 0; x++ < total_polled; )
                    {
                        if (ovfIdx >= _ovfEntryCount)
                        {
                            while (byteIdx < _size)
                            {
                                _prevPoll = _prevPoll.Add(incr);
                                _dataBuffer.Add(new Packet(new TimeSpan(_prevPoll.Ticks - _startTime.Ticks), _byteBuf[byteIdx]));
                                byteIdx++;
                            }
                            continue;
                        }

                        while (byteIdx < _ovfIndex[ovfIdx])
                        {
                            _prevPoll = _prevPoll.Add(incr);
                            _dataBuffer.Add(new Packet(new TimeSpan(_prevPoll.Ticks - _startTime.Ticks), _byteBuf[byteIdx]));
                            byteIdx++;
                        }

                        for (int y = 0; y < _ovfLength[ovfIdx]; y++)
                        {
                            _prevPoll = _prevPoll.Add(incr);
                            _dataBuffer.Add(new Packet(new TimeSpan(_prevPoll.Ticks - _startTime.Ticks), 0));
                        }

                        ovfIdx++;
                    }
                }
            }
            else
            {
                // With nothing received, the time base moves to now, so idle time is not spread
                // over the next batch.
                _prevPoll = TimeMachine.GetNow();
            }

            return true;
        }

        public override void Broadcast()
        {
            if (!_isStarted)
                return;

            // Uses the same lock as Poll, so no packet can be added between the broadcast and the
            // clear.
            lock (_dataBuffer)
            {
                SourceUi[0].Broadcast(_dataBuffer);
                _dataBuffer.Clear();
            }
        }
    }
}
