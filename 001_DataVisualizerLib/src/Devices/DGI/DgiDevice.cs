/*
 * Represents one DGI board as a Device. Connect opens it by serial, reads the firmware version,
 * derives the timestamp tick from interface 0, and creates one subscription per recognized
 * interface id. The same subscription objects go into two lists: _intf, which GetInterfaces
 * exposes, and _subscriptions, which the control methods iterate. Start sizes and starts the
 * active subscriptions, StartPolling opens a session and marks them running, Poll and Broadcast
 * forward to the active ones, and EndPolling and Stop undo that work. Disconnect deactivates all
 * subscriptions, closes the handle, detaches UI sources and sinks, and clears both lists.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DataVisualizerLib.Devices.DGI.Subscriptions;
using DataVisualizerLib.Devices.DGI.Subscriptions.Power;
using DataVisualizerLib.UI;
using DataVisualizerLib.Utils;

namespace DataVisualizerLib.Devices.DGI
{
    class DgiDevice : Device
    {
        /// <summary>
        /// Total buffer split evenly in Start. With 3 active subscriptions each gets 32000 / 3 =
        /// 10666 by integer division.
        /// </summary>
        private const int DgiBuffer = 32000;

        private string _devicePath;
        /// <summary>
        /// Written by DGI.connect in Connect and passed to every DGI call made for this device.
        /// </summary>
        private UInt32 _dgiHndl;
        private bool _isConnected;
        /// <summary>
        /// Set by UseReset. When true, StartPolling holds the target in reset while the session
        /// starts.
        /// </summary>
        private bool _reset;
        private TimeSpan _startTime;
        /// <summary>
        /// Set in Connect from the firmware major version.
        /// </summary>
        private bool _runtimeConfigurationSupport = false;

        /// <summary>
        /// Calls into DGI on every read, so each binding evaluation queries DgiLib.
        /// </summary>
        public Visibility mbedVisible {
            get { return IsMbedKit() ? Visibility.Visible : Visibility.Collapsed; }
        }
        /// <summary>
        /// Cast to int for set_mode, so MBED is sent as 0 and DGI as 1.
        /// </summary>
        public enum Mode
        {
            MBED,
            DGI
        }

        /// <summary>
        /// Connect compares only the firmware major against LatestMajor.
        /// </summary>
        const int LatestMajor = 3;
        const int LatestMinor = 0;

        /// <summary>
        /// Given a default in Connect, then replaced by rate / scale when interface 0 reports both
        /// values.
        /// </summary>
        double _timestampTick = 0;

        /// <summary>
        /// Both lists hold the same objects. _intf is returned by reference from GetInterfaces, so
        /// callers see the Clear in Disconnect.
        /// </summary>
        private readonly List<Interface> _intf = new List<Interface>();
        private readonly List<DgiSubscription> _subscriptions = new List<DgiSubscription>();
        private MainControl _app;

        public DgiDevice(string name, string serial, MainControl app)
            : base(name, serial)
        {
            _app = app;
        }

        public void SetDevicePath(string path)
        {
            _devicePath = path;
        }

        public string GetSerial()
        {
            return Serial;
        }

        public bool IsMbedKit()
        {
            return DGI.is_mbed_kit(StringUtils.GetBytes(GetSerial()));
        }

        public void SetMode(Mode mode)
        {
            DGI.set_mode(StringUtils.GetBytes(GetSerial()), (int)mode);
        }

        public override bool SupportsRuntimeConfiguration()
        {
            return _runtimeConfigurationSupport;
        }

        /// <summary>
        /// Returns true without doing anything when already connected. It returns false only if
        /// DGI.connect is nonzero; the version, interface-list and configuration calls are
        /// unchecked.
        /// </summary>
        public override bool Connect()
        {
            if (!_isConnected)
            {
                var status = DGI.connect(StringUtils.GetBytes(Serial), ref _dgiHndl);
                if ( status != 0 )
                {
                    return false;
                }

                byte major = 1;
                byte minor = 0;
                DGI.get_fw_version(_dgiHndl, ref major, ref minor);

                // A major of 2 gives false, while 3 or 4 gives true. minor is not consulted.
                _runtimeConfigurationSupport = major >= LatestMajor;

                _isConnected = true;
                byte count = 0;
                var interfaces = new byte[128];
                DGI.interface_list(_dgiHndl, interfaces, ref count);

                // Only _subscriptions is cleared here; _intf is cleared in Disconnect.
                _subscriptions.Clear();

                // The first pass finds the timestamp interface, so the tick is known before the
                // second pass creates subscriptions and hands it to them.
                for (int i = 0; i < count; i++)
                {
                    if (interfaces[i] == 0x00) //the timestamp interface defines the global timing
                    {
                        int[] configId = new int[200];
                        int[] configValue = new int[200];
                        int configCount = 0;
                        DGI.interface_get_configuration(_dgiHndl, 0, configId, configValue, ref configCount);
                        // The default is set before the checks, so it stays when fewer than 2
                        // entries come back or when rate or scale is missing or zero.
                        _timestampTick = 5.333333333333333e-07;

                        if (configCount >= 2)
                        {
                            int rate = 0;
                            int scale = 0;
                            for (int cfg = 0; cfg < configCount; cfg++)
                            {
                                if (configId[cfg] == (int)DGIMetaData.Config.TS_RATE)
                                    rate = configValue[cfg];
                                else if (configId[cfg] == (int)DGIMetaData.Config.TS_SCALE)
                                    scale = configValue[cfg];
                            }

                            if ((rate != 0) && (scale != 0))
                            {
                                // The double cast avoids integer division. For example, rate 1 and
                                // scale 1000000 give 1e-6, where int division would give 0.
                                _timestampTick = rate / (double)scale;
                            }
                        }
                    }
                 
                }

                // Maps each listed id to a subscription. Ids without a case, and Debug outside the
                // extension, hit continue and get no subscription.
                for (int i = 0; i < count; i++)
                {
                    DgiSubscription subscription;
                    switch (interfaces[i])
                    {
                        case 0x20: // SPI
                            {
                                subscription = new DgiSubscriptionSpi(_dgiHndl);
                            }
                            break;
                        case 0x21: // USART
                            {
                                subscription = new DgiSubscriptionUsart(_dgiHndl, true);
                            }
                            break;
                        case 0x22: // TWI
                            {
                                subscription = new DgiSubscriptionTwi(_dgiHndl);
                            }
                            break;
                        case 0x30: // GPIO
                            {
                                byte gpioMap = 0;
                                DGI.get_gpio_map(_dgiHndl, ref gpioMap);
                                subscription = new DgiSubscriptionGpio(_dgiHndl, gpioMap);
                            }
                            break;
                        case 0x40: // Power
                            {
                                subscription = new DgiSubscriptionPower(_dgiHndl, _app);
                            }
                            break;
                        case 0x50: // Debug
                            {
                                // ensure we have debug in the extension
                                if (!_app.IsAS7Extension)
                                    continue;

                                subscription = new DgiSubscriptionDebug(_dgiHndl, _app);
                            }
                            break;

                        default:
                            continue;
                    }

                    // Each subscription gets the app, is added to both lists, and receives the
                    // tick from the first pass.
                    subscription.SetApp(_app);

                    _intf.Add(subscription);
                    _subscriptions.Add(subscription);

                    //set timed values
                    subscription.SetTimestampTick(_timestampTick);

                }
            }

            return true;
        }

        public override void Disconnect()
        {
            if (!_isConnected) return;

            // Subscriptions are marked inactive first. Exceptions from disconnect are then
            // swallowed, so the UI detaching and list clearing below still run.
            foreach (var subscription in _subscriptions)
            {
                subscription.SetActive(false);
            }

            try
            {
                DGI.disconnect(_dgiHndl);
            }
            catch (Exception)
            {
                // ignored
            }

            // Each interface's source controls drop their sinks and its sink controls drop their
            // source before the lists are emptied.
            foreach (var dgiInterface in _intf)
            {
                if (dgiInterface.SourceUi != null)
                {
                    foreach (var sourceControl in dgiInterface.SourceUi)
                    {
                        if (!Equals(sourceControl, null))
                        {
                            sourceControl.DecoupleAllSinks();                            
                        }                            
                    }
                }
                if (dgiInterface.SinkUi != null)
                {
                    foreach (var source in dgiInterface.SinkUi)
                    {
                        if (!Equals(source, null))
                        {
                            source.DisconnectSource();
                        }                            
                    }
                }
            }

            _intf.Clear();
            _subscriptions.Clear();

            _isConnected = false;
        }

        public override bool IsConnected()
        {
            // Needs both the local flag and a zero status. A lost device gives false here while
            // _isConnected stays true until Disconnect.
            if (_isConnected && DGI.connection_status(_dgiHndl) == 0)
            {
                return true;
            }
            
            return false;
        }

        public override List<Interface> GetInterfaces()
        {
            return _intf;
        }

        public override void Start()
        {
            // Active subscriptions are counted first because the divisor must be known before any
            // is sized. With none active, the second loop sizes nothing, so the division never
            // runs with zero.
            int activeSubscriptions = 0;

            foreach (var subscription in _subscriptions)
            {
                if (subscription.IsActive()) activeSubscriptions++;
            }

            foreach (var subscription in _subscriptions)
            {
                if (subscription.IsActive())
                {
                    subscription.SetBufferSize(DgiBuffer / activeSubscriptions);
                    subscription.Start();
                }
            }
        }

        public override void Stop()
        {
            foreach (var subscription in _subscriptions)
            {
                if (subscription.IsActive())
                {
                    subscription.Stop();
                }
            }
        }

        public override void UseReset(bool reset)
        {
            _reset = reset;
        }



        /// <summary>
        /// Pulses reset. Thread.Sleep(1) waits at least about a millisecond and can wait longer
        /// depending on the timer resolution.
        /// </summary>
        public void ResetTarget()
        {
            // Reset target - assert reset
            DGI.target_reset(_dgiHndl, true);
  
            // Hold reset for a while 
            System.Threading.Thread.Sleep(1);

            // Release reset
            DGI.target_reset(_dgiHndl, false);
        }


        /// <summary>
        /// With _reset set, the target stays in reset while the session starts and subscriptions
        /// receive the start time, and is released only afterwards.
        /// </summary>
        public override void StartPolling()
        {
            if (_reset)
            {
                // Reset target - assert reset
                DGI.target_reset(_dgiHndl, true);

                // Hold reset for a while 
                System.Threading.Thread.Sleep(1); 
            }

            // Start session
            DGI.start_session(_dgiHndl);

            // One timestamp is shared by all subscriptions, including inactive ones.
            _startTime = TimeMachine.GetNow();
            foreach (var subscription in _subscriptions)
            {
                subscription.StartTime(_startTime);
                subscription.SetRunning(true);
            }

            if (_reset)
            {
                System.Threading.Thread.Sleep(1);

                DGI.target_reset(_dgiHndl, false); // Release reset
            }
        }

        public override void EndPolling()
        {
            // Every subscription is marked not running before the session stops, the reverse of
            // the order in StartPolling.
            foreach (var subscription in _subscriptions)
            {
                subscription.SetRunning(false);
            }

            DGI.stop_session(_dgiHndl);
        }

        public override void Poll()
        {
            // Only active subscriptions are polled, whereas EndPolling touches all of them.
            foreach (var subscription in _subscriptions)
            {
                if (subscription.IsActive())
                {
                    subscription.Poll();
                }
            }
        }

        public override void Broadcast()
        {
            // Active subscriptions only, matching Poll.
            foreach (var subscription in _subscriptions)
            {
                if (subscription.IsActive())
                {
                    subscription.Broadcast();
                }
            }
        }
    }
}
