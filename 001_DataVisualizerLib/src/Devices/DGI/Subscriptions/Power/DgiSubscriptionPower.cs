/*
 * Streams current, voltage and range samples from a DGI power-measurement interface into the
 * visualizer, and exposes its settings and calibration. The constructor reads a calibration blob
 * to learn the circuit kind and builds the list of sources. Start registers native sample buffers
 * and starts capture. Poll copies samples out of the native layer into per-stream packet lists,
 * and Broadcast hands those lists to the sources and empties them; both share the lists under
 * locks and do nothing until Start has set _isStarted. SetConfiguration changes channels and
 * settings at runtime, registering or unregistering buffers when capture is running, and drives
 * the timer-based calibration dialogs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DataVisualizerLib.UI;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib;
namespace DataVisualizerLib.Devices.DGI.Subscriptions.Power
{
    internal class DgiSubscriptionPower : DgiSubscription
    {
        private uint _powerHndl;
        private EndpointUpdateDelegate _endpointUpdate;
        /// <summary>
        /// These are the destination arrays for auxiliary_power_copy_data in Poll. Each stream has
        /// a value array, a timestamp array in seconds and a count of valid entries written by the
        /// copy. volatile applies only to the array references and the counts, not to the array
        /// elements.
        /// </summary>
        public volatile float[] _powerValues_A_Current = new float[BUFFER_SIZE];
        public volatile double[] _powerTimestamp_A_Current = new double[BUFFER_SIZE];
        public volatile uint _powerCount_A_Current = 0;

        public volatile float[] _powerValues_A_Voltage = new float[BUFFER_SIZE];
        public volatile double[] _powerTimestamp_A_Voltage = new double[BUFFER_SIZE];
        public volatile uint _powerCount_A_Voltage = 0;

        public volatile float[] _powerValues_A_Range = new float[BUFFER_SIZE];
        public volatile double[] _powerTimestamp_A_Range = new double[BUFFER_SIZE];
        public volatile uint _powerCount_A_Range = 0;

        public volatile float[] _powerValues_B_Current = new float[BUFFER_SIZE];
        public volatile double[] _powerTimestamp_B_Current = new double[BUFFER_SIZE];
        public volatile uint _powerCount_B_Current = 0;

        public volatile float[] _powerValues_B_Voltage = new float[BUFFER_SIZE];
        public volatile double[] _powerTimestamp_B_Voltage = new double[BUFFER_SIZE];
        public volatile uint _powerCount_B_Voltage = 0;
        /// <summary>
        /// Each buffer holds 2^20 samples. The five value/timestamp pairs take 12 bytes per sample,
        /// about 60 MiB together. This is the capacity passed to every register and copy call.
        /// </summary>
        private const int BUFFER_SIZE = 1048576;
        /// <summary>
        /// These are packets waiting for Broadcast, one list per stream. Start creates them, Poll
        /// fills them and Broadcast drains them, each under a lock on the list itself.
        /// </summary>
        private List<Packet> _dataBufferAC;
        private List<Packet> _dataBufferAV;
        private List<Packet> _dataBufferBC;
        private List<Packet> _dataBufferBV;
        /// <summary>
        /// Averaging factor chosen from the Averaging list (1 to 64); SetConfiguration stores it
        /// without checking.
        /// </summary>
        private int _avg = 1;
        private List<Packet> _dataBufferRange;
        /// <summary>
        /// True while the A range source exists in SourceUi; while running, its buffer is also
        /// registered.
        /// </summary>
        private bool _rangeSourceActive = false;
        private bool _lockHighRange = false;
        private bool _enableOutputVoltage = false;
        private uint _outputVoltage;
        /// <summary>
        /// True when the B channel sources are shown. The constructor sets it for Pam, and
        /// configuration index 1 changes it.
        /// </summary>
        private bool _Bactive = false;
        /// <summary>
        /// These are kept as references so the sources can be removed by identity. Broadcast also
        /// uses them to reach the range source, whose position in SourceUi depends on the order in
        /// which sources were added.
        /// </summary>
        private SourceUI _BCurrentSource;
        private SourceUI _BVoltageSource;
        private SourceUI _RangeSource;
        private double _FIRASum = 0;
        private double[] _avgFIRAList = new double[64];
        private int _avgFIRAWritePoint = 0;
        private double _FIRBSum = 0;
        private double[] _avgFIRBList = new double[64];
        private int _avgFIRBWritePoint = 0;
        /// <summary>
        /// Kind of power circuit, read from record 0 of the calibration blob. It decides whether
        /// the voltage, B channel and output-voltage features exist, and stays Unknown until read.
        /// </summary>
        private PowerCircuit _circuit = PowerCircuit.Unknown;
        private MainControl _app;
        /// <summary>
        /// Non-modal progress window for calibration. CalibrationCompleted closes it and sets it to
        /// null, and Stop closes it if it is still set.
        /// </summary>
        private Window _calibratingWindow = new Window();
        private DispatcherTimer _calibrationTimer;
        private int _calibrationTickCount;
        /// <summary>
        /// Queue of PAM calibration steps still to trigger after the current one reports finished;
        /// CalibrationTick takes from the front.
        /// </summary>
        private List<PAMCalibrationType> _pamCalibration = new List<PAMCalibrationType>();
        private readonly byte[] _rawConfig = new byte[664];
        private readonly float[] _rate = new float[4];

        /// <summary>
        /// Values match the 32-bit circuit value in the calibration blob. OldXam is 0, so a zero
        /// value selects the old circuit, and any value not listed becomes Unknown.
        /// </summary>
        private enum PowerCircuit
        {
            OldXam = 0,
            Xam = 0x10,
            Pam = 0x11,
            Unknown = 0xFF
        }
        /// <summary>
        /// Numeric values match the type and channel arguments of the native register and copy
        /// calls: type 0 is current, 1 voltage and 2 range; channel 0 is A and 1 is B.
        /// </summary>
        public enum SampleType
        {
            Current,
            Voltage,
            Range
        }

        public enum SampleChannel
        {
            A,
            B
        }

        /// <summary>
        /// Values written to configuration field 0x02 by TriggerPAMCalibration to start a
        /// calibration step; only UserA and UserB are used here.
        /// </summary>
        public enum PAMCalibrationType
        {
            Factory = 0x01,
            FactoryReset = 0x02,
            UserA = 0x08,
            UserB = 0x09,
            UserAUnsafe = 0x0A,
            UserBUnsafe = 0x0B,
        }

        public enum CaptureMode
        {
            Continuous,
            OneShot
        }

        public DgiSubscriptionPower(uint hndl, MainControl app)
            : base(hndl)
        {
            _app = app;
            // SubscriptionId is also the interface id passed to every interface_set_configuration
            // and interface_get_configuration call.
            SubscriptionId = 64;
            Name = "Power";
            _powerHndl = 0;
            for (int i = 0; i < _avgFIRAList.Length; i++)
            {
                _avgFIRAList[i] = 0;
                _avgFIRBList[i] = 0;
            }
            _lockHighRange = false;
            _enableOutputVoltage = false;
            Health = 0;
            HealthReport = "No data received yet";
            // Source index 0 is always A current. Broadcast expects A voltage at 1, and B current
            // and voltage at 2 and 3, when the circuit is Pam. SinkUi gets one null per source so
            // both lists keep the same length.
            SourceUi = new List<SourceUI>()
            {
                new SourceUI()
                {
                    SourceName = "A Channel Current",
                    Type = EndpointType.Double,
                    SourceTag = "A Current"
                }
            };
            SinkUi = new List<SinkUI>() { null };

            int len = 0;
            byte[] data = new byte[1536];
            // The blob is a sequence of 6-byte records starting at offset 1: a big-endian 16-bit
            // id followed by a big-endian 32-bit value. For example, bytes 00 00 00 00 00 11 at
            // offset 1 give id 0 and value 0x11, which is Pam. len is filled in by the call.
            DGI.get_power_calibration(_dgiHndl, data, ref len);
            for (int i = 0; i < len - 1; i += 6)
            {
                switch ((data[1 + i] << 8) + data[2 + i])
                {
                    case 0x00: //Power curcuit
                        // Enum.IsDefined guards the cast, since casting to an enum accepts any
                        // integer.
                        _circuit = (PowerCircuit)((data[3 + i] << 24) + (data[4 + i] << 16) + (data[5 + i] << 8) + data[6 + i]);
                        if (!Enum.IsDefined(typeof(PowerCircuit), _circuit))
                            _circuit = PowerCircuit.Unknown;
                        break;
                    case 0x04: //Calibration voltage
                        // Record 4 seeds _outputVoltage, the millivolt value the Voltage Output
                        // slider starts at and the value that EnableOutputVoltage sends.
                        _outputVoltage = (uint)((data[3 + i] << 24) + (data[4 + i] << 16) + (data[5 + i] << 8) + data[6 + i]);
                        break;
                }
            }
            // Only the Pam circuit has a voltage stream and a B channel. B starts enabled, and
            // AddBSources inserts it after A voltage, so the layout becomes A current, A voltage,
            // B current, B voltage.
            if (_circuit == PowerCircuit.Pam)
            {
                _Bactive = true;
                SourceUi.Add(new SourceUI()
                {
                    SourceName = "A Channel Voltage",
                    Type = EndpointType.Double,
                    SourceTag = "A Voltage"
                });
                SinkUi.Add(null);
                AddBSources();
            }
        }

        /// <summary>
        /// Inserts at fixed positions 2 and 3, so it relies on A current and A voltage already
        /// being at 0 and 1. The null checks make repeated calls add nothing, and each added source
        /// gets a matching null sink.
        /// </summary>
        private void AddBSources()
        {
            if (_BCurrentSource == null)
            {
                _BCurrentSource = new SourceUI()
                {
                    SourceName = "B Channel Current",
                    Type = EndpointType.Double,
                    SourceTag = "B Current"
                };
                SourceUi.Insert(2, _BCurrentSource);
                SinkUi.Add(null);
            }
            if (_BVoltageSource == null)
            {
                _BVoltageSource = new SourceUI()
                {
                    SourceName = "B Channel Voltage",
                    Type = EndpointType.Double,
                    SourceTag = "B Voltage"
                };
                SourceUi.Insert(3, _BVoltageSource);
                SinkUi.Add(null);
            }
        }

        /// <summary>
        /// Removes sources by reference and drops one trailing null sink per removed source. Since
        /// all sinks are null, which entry goes does not matter, only the count.
        /// </summary>
        private void RemoveBSources()
        {
            if (_BVoltageSource != null)
            {
                SourceUi.Remove(_BVoltageSource);
                _BVoltageSource = null;
                SinkUi.RemoveAt(SinkUi.Count - 1);
            }
            if (_BCurrentSource != null)
            {
                SourceUi.Remove(_BCurrentSource);
                _BCurrentSource = null;
                SinkUi.RemoveAt(SinkUi.Count - 1);
            }
        }

        public override bool TimestampSupport()
        {
            return true;
        }

        public override bool StandaloneSupport()
        {
            return true;
        }

        /// <summary>
        /// Each entry is (config id, label, control type, options), where an option is (value,
        /// label, selected). The config ids are the index values SetConfiguration switches on, and
        /// Pam-only entries are left out for other circuits.
        /// </summary>
        public override List<Tuple<int, string, ConfigType, List<Tuple<uint,string,bool>>>> GetConfigurations()
        {
            var chb = new List<Tuple<uint, string, bool>>() { new Tuple<uint, string, bool>(0, "Default", _Bactive) };
            // Calibration is reported as unselected every time, so the toggle works as a one-shot
            // trigger in SetConfiguration.
            var chcal = new List<Tuple<uint, string, bool>>() { new Tuple<uint, string, bool>(0, "Default", false) };
            var chrange = new List<Tuple<uint, string, bool>>() { new Tuple<uint, string, bool>(0, "Default", _rangeSourceActive) };
            var chautorange = new List<Tuple<uint, string, bool>>() { new Tuple<uint, string, bool>(0, "Default", _lockHighRange) };
            var chovenable = new List<Tuple<uint, string, bool>>() { new Tuple<uint, string, bool>(0, "Default", _enableOutputVoltage) };
            var chovsetting = new List<Tuple<uint, string, bool>>() { new Tuple<uint, string, bool>(_outputVoltage, "1600;5500;mV", true) };
            var list = new List<Tuple<int, string, ConfigType, List<Tuple<uint,string,bool>>>>();
            if (_circuit == PowerCircuit.Pam)
                list.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(1, "Enable B Channel", ConfigType.Boolean, chb));
            list.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(2, "Trigger calibration", ConfigType.Boolean, chcal));
            list.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(0x100, "Enable Range Source", ConfigType.Boolean, chrange));
            if (_circuit == PowerCircuit.Pam)
            {
                list.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(0x300, "Lock ChA to High Range", ConfigType.Boolean, chautorange));
                list.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(0x201, "Enable Voltage Output", ConfigType.Boolean, chovenable));
                list.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(0x200, "Voltage Output", ConfigType.Slider, chovsetting));
            }
            // An averaging option is selected when it equals _avg; a value outside these seven
            // leaves none selected.
            var listAvg = new List<Tuple<uint, string, bool>>() { new Tuple<uint, string, bool>(1, "No", _avg == 1),
                                                                     new Tuple<uint, string, bool>(2, "2 samples", _avg == 2),
                                                                     new Tuple<uint, string, bool>(4, "4 samples", _avg == 4),
                                                                     new Tuple<uint, string, bool>(8, "8 samples", _avg == 8),
                                                                     new Tuple<uint, string, bool>(16, "16 samples", _avg == 16),
                                                                     new Tuple<uint, string, bool>(32, "32 samples", _avg == 32),
                                                                     new Tuple<uint, string, bool>(64, "64 samples", _avg == 64)};
            list.Add(new Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>(0x400, "Averaging", ConfigType.List, listAvg));
            return list;
        }

        /// <summary>
        /// Values come from the options listed by GetConfigurations; unknown indexes are ignored.
        /// </summary>
        public override void SetConfiguration(int index, uint value)
        {
            switch (index)
            {
                case 1: //ch b
                    // Any value other than 1 disables the B channel.
                    _Bactive = value == 1;
                    SetBChannel(_Bactive);
                    break;
                case 2: //calib
                    if (value != 0)
                    {
                        if (_circuit == PowerCircuit.Pam)
                            CalibratePAM();
                        else
                            CalibrateXAM();
                    }
                    break;
                case 0x100: //range source active
                    if (value != 0)
                    {
                        // Acting only on a change keeps the source and its buffer from being added
                        // or registered twice.
                        if (!_rangeSourceActive)
                        {
                            _rangeSourceActive = true;
                            AddRangeSource();
                            if (_endpointUpdate != null)
                                _endpointUpdate();
                            // While running, the A range buffer (channel 0, type 2) is registered
                            // at once. When stopped, Start registers it later based on
                            // _rangeSourceActive.
                            if (_isStarted)
                                DGI.auxiliary_power_register_buffer_pointers(_powerHndl, 0, 0, 0, BUFFER_SIZE, 0, 2);
                        }
                    }
                    else
                    {
                        if (_rangeSourceActive)
                        {
                            _rangeSourceActive = false;
                            RemoveRangeSource();
                            if (_endpointUpdate != null)
                                _endpointUpdate();
                            if (_isStarted)
                                DGI.auxiliary_power_unregister_buffer_pointers(_powerHndl, 0, 2);
                        }
                    }
                    break;
                case 0x200:
                    // With output enabled, the value is sent to the device and kept only if
                    // accepted. With output disabled, it is just stored, and EnableOutputVoltage
                    // sends it later.
                    if (_enableOutputVoltage)
                    {
                        if (SetOutputVoltage((int)value))
                            _outputVoltage = value;
                    }
                    else
                        _outputVoltage = value;
                    break;
                case 0x201:
                    // The result is ignored, so _enableOutputVoltage changes even if the device
                    // rejects the write.
                    EnableOutputVoltage(value != 0);
                    break;
                case 0x300:
                    // The lock flag changes only when the device write returns 0.
                    if (LockHighRange(value != 0))
                        _lockHighRange = value != 0;
                    break;
                case 0x400:
                    // Stored as given; nothing checks that it is one of the listed values.
                    _avg = (int)value;
                    break;
            }
        }

        private void AddRangeSource()
        {
            if (_RangeSource == null)
            {
                _RangeSource = new SourceUI()
                {
                    SourceName = "A Channel Range",
                    Type = EndpointType.UInt32,
                    SourceTag = "A Range"
                };
                SourceUi.Add(_RangeSource);
                SinkUi.Add(null);
            }
        }

        private void RemoveRangeSource()
        {
            if (_RangeSource != null)
            {
                SourceUi.Remove(_RangeSource);
                _RangeSource = null;
                SinkUi.RemoveAt(SinkUi.Count - 1);
            }
        }

        /// <summary>
        /// Writes 1 or 0 to configuration field 3 of this interface. A 0 return from
        /// interface_set_configuration counts as success, which is how the setters here report back
        /// to SetConfiguration.
        /// </summary>
        private bool LockHighRange(bool highLock)
        {
            int[] fields = new int[] { 3 };
            int[] values = new int[] { highLock ? 1 : 0 };
            return DGI.interface_set_configuration(_dgiHndl, SubscriptionId, fields, values, 1) == 0;
        }
        /// <summary>
        /// Writes the millivolt value to field 4; EnableOutputVoltage turns output off by writing 0
        /// here.
        /// </summary>
        private bool SetOutputVoltage(int millivolt)
        {
            int[] fields = new int[] { 4 };
            int[] values = new int[] { millivolt };
            return DGI.interface_set_configuration(_dgiHndl, SubscriptionId, fields, values, 1) == 0;
        }

        /// <summary>
        /// Records the flag first, then sends either the stored voltage or 0, so the stored setting
        /// survives a disable and re-enable.
        /// </summary>
        private bool EnableOutputVoltage(bool enable)
        {
            _enableOutputVoltage = enable;
            if (_enableOutputVoltage)
                return SetOutputVoltage((int)_outputVoltage);
            else
                return SetOutputVoltage(0);
        }

        /// <summary>
        /// Writes field 1 as 3 to enable B or 1 to disable it, and adds or removes the B sources.
        /// When running, it also registers or unregisters the B current and voltage buffers
        /// (channel 1, types 0 and 1). Listeners are notified before the device write, and the
        /// write's result is ignored. Start calls this while _isStarted is still false, so there it
        /// only syncs the sources and the device field, and Start registers the buffers itself.
        /// </summary>
        private void SetBChannel(bool active)
        {
            int[] fields = new int[] { 1 };
            int[] values = new int[] { 0 };
            if (active)
            {
                values[0] = 3;
                AddBSources();
                if (_isStarted)
                {
                    DGI.auxiliary_power_register_buffer_pointers(_powerHndl, 0, 0, 0, BUFFER_SIZE, 1, 0);
                    DGI.auxiliary_power_register_buffer_pointers(_powerHndl, 0, 0, 0, BUFFER_SIZE, 1, 1);
                }
            }
            else
            {
                values[0] = 1;
                RemoveBSources();
                if (_isStarted)
                {
                    DGI.auxiliary_power_unregister_buffer_pointers(_powerHndl, 1, 0);
                    DGI.auxiliary_power_unregister_buffer_pointers(_powerHndl, 1, 1);
                }
            }

            if (_endpointUpdate != null)
                _endpointUpdate();
            DGI.interface_set_configuration(_dgiHndl, SubscriptionId, fields, values, 1);
        }
        /// <summary>
        /// Shows a modal notice whose button is a cancel button, so clicking it closes the dialog.
        /// Because the ShowDialog result is not checked, closing the dialog any way still starts
        /// calibration. It writes 0 to field 0x36 on the old circuit or 0x02 otherwise, then shows
        /// a progress window and a timer. No status is read back; the first tick runs
        /// CalibrationCompleted.
        /// </summary>
        private void CalibrateXAM()
        {
            int[] fields = new int[] { _circuit == PowerCircuit.OldXam ? 0x36 : 0x02 };
            int[] values = new int[] { 0 };
            Window window = new Window() { Title = "Notice" };
            StackPanel panel = new StackPanel();
            TextBox text = new TextBox();
            text.Text = "Make sure nothing is connected to the power measurement channels.";
            panel.Children.Add(text);
            Button start = new Button();
            start.IsCancel = true;
            start.Content = "Start Calibration";
            panel.Children.Add(start);
            window.Content = panel;
            window.ResizeMode = ResizeMode.NoResize;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.ShowDialog();
            DGI.interface_set_configuration(_dgiHndl, SubscriptionId, fields, values, 1);
            _calibratingWindow = new Window();
            _calibratingWindow.Title = "Calibrating";
            _calibratingWindow.Content = new TextBox { Text = "Please wait... Calibration takes one minute to complete." };
            _calibrationTimer = new DispatcherTimer();
            _calibrationTimer.Tick += new EventHandler(CalibrationCompleted);
            // TimeSpan(days, hours, minutes, seconds): the tick comes one minute after Start.
            _calibrationTimer.Interval = new TimeSpan(0, 0, 1, 0);
            _calibrationTimer.Start();
            _calibratingWindow.ResizeMode = ResizeMode.NoResize;
            _calibratingWindow.SizeToContent = SizeToContent.WidthAndHeight;
            _calibratingWindow.Show();
        }

        /// <summary>
        /// Writes the step's enum value to field 0x02; CalibrationTick later reads the same field
        /// to learn the step's status.
        /// </summary>
        private void TriggerPAMCalibration(PAMCalibrationType type)
        {
            int[] fields = new int[] { 0x02 };
            int[] values = new int[] { (int)type };
            DGI.interface_set_configuration(_dgiHndl, SubscriptionId, fields, values, 1);
        }

        /// <summary>
        /// Uses the same notice dialog as CalibrateXAM, then starts UserA right away and queues
        /// UserB, so the B step runs only after A reports finished. Progress is polled every 500 ms
        /// by CalibrationTick instead of waiting a fixed time. The progress window is non-modal, so
        /// the method returns while calibration continues, driven by the dispatcher.
        /// </summary>
        private void CalibratePAM()
        {
            Window window = new Window() { Title = "Notice" };
            StackPanel panel = new StackPanel();
            TextBox text = new TextBox();
            text.Text = "Make sure nothing is connected to the power measurement channels.";
            panel.Children.Add(text);
            Button start = new Button();
            start.IsCancel = true;
            start.Content = "Start Calibration";
            panel.Children.Add(start);
            window.Content = panel;
            window.ResizeMode = ResizeMode.NoResize;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.ShowDialog();
            _calibratingWindow = new Window();
            _calibratingWindow.Title = "Calibrating";
            _calibratingWindow.Content = new TextBox { Text = "Please wait... Calibration takes one minute to complete." };
            TriggerPAMCalibration(PAMCalibrationType.UserA);
            _pamCalibration.Add(PAMCalibrationType.UserB);
            // Resets the tick count used for the timeout in CalibrationTick.
            _calibrationTickCount = 0;
            _calibrationTimer = new DispatcherTimer();
            _calibrationTimer.Tick += new EventHandler(CalibrationTick);
            _calibrationTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _calibrationTimer.Start();
            _calibratingWindow.ResizeMode = ResizeMode.NoResize;
            _calibratingWindow.SizeToContent = SizeToContent.WidthAndHeight;
            _calibratingWindow.Show();
        }

        /// <summary>
        /// Runs on the dispatcher thread every 500 ms. It reads up to 255 configuration fields and
        /// checks field 0x02: 0 means the current step finished, 0xff means it is still running,
        /// and anything else is a bitmask of problems.
        /// </summary>
        private void CalibrationTick(object obj, EventArgs args)
        {
            _calibrationTickCount++;
            int[] fields = new int[255];
            int[] values = new int[255];
            int nConfigRes = 0;
            // The call sets nConfigRes to the number of entries it filled.
            DGI.interface_get_configuration(_dgiHndl, SubscriptionId, fields, values, ref nConfigRes);
            for (int i = 0; i < nConfigRes; i++)
            {
                if (fields[i] == 0x02)
                {
                    switch (values[i])
                    {
                        case 0x000: //finished
                            // An empty queue means all steps are done. Otherwise the next step is
                            // started and removed from the queue, and polling continues.
                            if (_pamCalibration.Count == 0)
                                CalibrationCompleted(obj, args);
                            else
                            {
                                TriggerPAMCalibration(_pamCalibration[0]);
                                _pamCalibration.RemoveAt(0);
                            }
                            break;
                        case 0xff: //in progress
                            // 240 ticks at 500 ms each is a 120-second limit, counted from the
                            // start of the whole sequence, not from each step.
                            if (_calibrationTickCount > 240)
                            {
                                CalibrationCompleted(obj, args);
                                _app.StatusMessage("Calibration failed: Timed out");
                                MessageBox.Show("Calibration timed out. Please toggle power on your kit and try again.");
                            }
                            break;
                        default: //error
                            // The timer is stopped before any message box is shown. A modal
                            // message box keeps pumping dispatcher messages, so a running timer
                            // could tick again behind it.
                            CalibrationCompleted(obj, args);
                            // Each set bit adds a phrase, and phrases are joined with commas. For
                            // example, value 0x05 (bits 0x01 and 0x04) names an external driver on
                            // channel A and one on channel B. A value with none of the four low
                            // bits set gives "Unknown error".
                            string str = "";
                            if ((values[i] & 0x01) != 0)
                            {
                                if (str.Length > 0) str += ", ";
                                str += "external driver on Channel A";
                            }
                            if ((values[i] & 0x02) != 0)
                            {
                                if (str.Length > 0) str += ", ";
                                str += " external load on Channel A";
                            }
                            if ((values[i] & 0x04) != 0)
                            {
                                if (str.Length > 0) str += ", ";
                                str += " external driver on Channel B";
                            }
                            if ((values[i] & 0x08) != 0)
                            {
                                if (str.Length > 0) str += ", ";
                                str += " external load on Channel B";
                            }
                            if (str.Length == 0) str = "Unknown error";
                            _app.StatusMessage("Calibration failed: " + str);
                            MessageBox.Show("Calibration failed: " + str + ".\nPlease remove all connections on the power measurement headers.");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Retries Close until it does not throw, then clears the reference so later calls and Stop
        /// skip it. It then stops the timer, whichever calibration started it.
        /// </summary>
        private void CalibrationCompleted(object obj, EventArgs args)
        {
            while (_calibratingWindow != null)
            {
                try
                {
                    _calibratingWindow.Close();
                    _calibratingWindow = null;
                }
                catch (Exception)
                {

                }
            }
            _calibrationTimer.Stop();
        }

        /// <summary>
        /// Delegates are combined, so each registration adds another listener; SetConfiguration and
        /// SetBChannel invoke all of them after changing the source list.
        /// </summary>
        public override void RegisterEndpointListener(EndpointUpdateDelegate endpointUpdateCall)
        {
            _endpointUpdate += endpointUpdateCall;
        }

        /// <summary>
        /// Copies four bytes into _rawConfig at slot field - 10, with the field shifted up by 8 on
        /// the old circuit. For example, field 12 writes bytes 8 to 11, or bytes 40 to 43 on
        /// OldXam.
        /// </summary>
        private void StoreConfig(int field, byte[] data)
        {
            if (_circuit == PowerCircuit.OldXam)
                field += 8;
            for (int i = 0; i < 4; i++)
                _rawConfig[(field - 10) * 4 + i] = data[i];
        }
        public override void SetRunning(bool running)
        {
        }
        /// <summary>
        /// Returns at once if already running. Order matters: the packet lists exist before any
        /// Poll, the B channel state is pushed to the device, the circuit kind is read again, the
        /// power handle is created, and then buffers are registered and capture starts. _isStarted
        /// is set last, so Poll, Broadcast and the runtime register calls in SetConfiguration stay
        /// idle until everything is in place.
        /// </summary>
        public override void Start()
        {
            if (_isStarted)
                return;
            _dataBufferAC = new List<Packet>();
            _dataBufferAV = new List<Packet>();
            _dataBufferBC = new List<Packet>();
            _dataBufferBV = new List<Packet>();
            _dataBufferRange = new List<Packet>();
            SetBChannel(_Bactive);
            int len = 0;
            byte[] data = new byte[1536];
            DGI.get_power_calibration(_dgiHndl, data, ref len);
            // Same record layout as in the constructor; here only record 0 changes state,
            // refreshing _circuit.
            for (int i = 0; i < len - 1; i += 6)
            {
                switch ((data[1 + i] << 8) + data[2 + i])
                {
                    case 0x00: //Power curcuit
                        _circuit = (PowerCircuit)((data[3 + i] << 24) + (data[4 + i] << 16) + (data[5 + i] << 8) + data[6 + i]);
                        if (!Enum.IsDefined(typeof(PowerCircuit), _circuit))
                            _circuit = PowerCircuit.Unknown;
                        break;
                    case 0x02: //Rate 1 Hz
                        if (_circuit == PowerCircuit.OldXam)
                            continue;
                        break;
                    case 0x03: //Rate 10 Hz
                        if (_circuit == PowerCircuit.OldXam)
                            continue;
                        break;
                    case 0x04: //Rate 20 Hz
                        if (_circuit == PowerCircuit.OldXam)
                            continue;
                        break;
                    case 0x05: //Rate 5 Hz
                        if (_circuit == PowerCircuit.OldXam)
                            continue;
                        break;
                    case 0x06: //Rate 50 Hz
                        if (_circuit == PowerCircuit.OldXam)
                            continue;
                        break;
                    case 0X07: //Rate 100 Hz
                        if (_circuit == PowerCircuit.OldXam)
                            continue;
                        break;
                    case 0x08: //Rate 200 Hz
                        if (_circuit == PowerCircuit.OldXam)
                            continue;
                        break;
                    case 0x09: //Rate 500
                        if (_circuit == PowerCircuit.OldXam)
                            continue;
                        break;
                }
            }

            // Fills _powerHndl, which every following auxiliary_power call uses.
            DGI.auxiliary_power_initialize(ref _powerHndl, _dgiHndl);

            if (_circuit == PowerCircuit.Pam)
            {
                // CalibratePAM returns as soon as its progress window is shown, so capture starts
                // while the calibration steps run on the timer.
                if (!DGI.auxiliary_power_calibration_is_valid(_powerHndl))
                    if (MessageBox.Show("The Power Debugger does not have a valid calibration for power measurements.\r\nProceeding without calibration will lead to inaccurate measurements.\r\nDo you want to calibrate now?", "Missing calibration", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        CalibratePAM();
            }
            // A current is always registered, A voltage only on Pam, and range and B channel
            // follow their current settings. The last two arguments are the channel and sample
            // type, matching the copy calls in Poll.
            DGI.auxiliary_power_register_buffer_pointers(_powerHndl, 0, 0, 0, BUFFER_SIZE, 0, 0);
            if (_circuit == PowerCircuit.Pam)
                DGI.auxiliary_power_register_buffer_pointers(_powerHndl, 0, 0, 0, BUFFER_SIZE, 0, 1);
            if (_rangeSourceActive)
                DGI.auxiliary_power_register_buffer_pointers(_powerHndl, 0, 0, 0, BUFFER_SIZE, 0, 2);
            if (_Bactive)
            {
                DGI.auxiliary_power_register_buffer_pointers(_powerHndl, 0, 0, 0, BUFFER_SIZE, 1, 0);
                DGI.auxiliary_power_register_buffer_pointers(_powerHndl, 0, 0, 0, BUFFER_SIZE, 1, 1);
            }
            DGI.auxiliary_power_start(_powerHndl, 0, 0);
            _isStarted = true;
        }

        /// <summary>
        /// _isStarted is cleared first so Poll and Broadcast stop before the native side is torn
        /// down. All five buffers are unregistered whether or not they were registered, and the
        /// handle is released last.
        /// </summary>
        public override void Stop()
        {
            if (!_isStarted)
                return;
            _isStarted = false;
            DGI.auxiliary_power_stop(_powerHndl);
            DGI.auxiliary_power_unregister_buffer_pointers(_powerHndl, 0, 0);
            DGI.auxiliary_power_unregister_buffer_pointers(_powerHndl, 0, 1);
            DGI.auxiliary_power_unregister_buffer_pointers(_powerHndl, 0, 2);
            DGI.auxiliary_power_unregister_buffer_pointers(_powerHndl, 1, 0);
            DGI.auxiliary_power_unregister_buffer_pointers(_powerHndl, 1, 1);
            DGI.interface_disable(_dgiHndl, 64);
            DGI.interface_disable(_dgiHndl, 65);
            DGI.auxiliary_power_uninitialize(_powerHndl);
            if (_calibrationTimer != null)
                _calibrationTimer.Stop();
            if (_calibratingWindow != null)
                _calibratingWindow.Close();
        }

        public override void SetInfoCallback(InfoDelegate infoCall)
        {

        }

        /// <summary>
        /// Returns false when not running or when the native data lock fails, leaving the packet
        /// lists untouched. Otherwise each copy call fills one stream's value array, timestamp
        /// array and count. Timestamps are in seconds; multiplying by 10,000,000 gives TimeSpan
        /// ticks of 100 ns, so 1.5 s becomes 15,000,000 ticks, added to _timestamp_start. If
        /// freeing the native data fails, false is returned even though the packets were already
        /// queued.
        /// </summary>
        public override bool Poll()
        {
            if (!_isStarted)
                return false;
            if (DGI.auxiliary_power_lock_data_for_reading(_powerHndl) != 0)
                return false;

            DGI.auxiliary_power_copy_data(_powerHndl, _powerValues_A_Current, _powerTimestamp_A_Current, ref _powerCount_A_Current, BUFFER_SIZE, 0, 0);
            DGI.auxiliary_power_copy_data(_powerHndl, _powerValues_A_Voltage, _powerTimestamp_A_Voltage, ref _powerCount_A_Voltage, BUFFER_SIZE, 0, 1);
            DGI.auxiliary_power_copy_data(_powerHndl, _powerValues_A_Range, _powerTimestamp_A_Range, ref _powerCount_A_Range, BUFFER_SIZE, 0, 2);
            DGI.auxiliary_power_copy_data(_powerHndl, _powerValues_B_Current, _powerTimestamp_B_Current, ref _powerCount_B_Current, BUFFER_SIZE, 1, 0);
            DGI.auxiliary_power_copy_data(_powerHndl, _powerValues_B_Voltage, _powerTimestamp_B_Voltage, ref _powerCount_B_Voltage, BUFFER_SIZE, 1, 1);

            // Each list is locked while appending because Broadcast sends and clears the same list
            // under the same lock.
            lock (_dataBufferAC)
                for (int i = 0; i < _powerCount_A_Current; i++)
                    _dataBufferAC.Add(new Packet(new TimeSpan((long)(10000000 * _powerTimestamp_A_Current[i])) + _timestamp_start, _powerValues_A_Current[i]));
            lock (_dataBufferAV)
                for (int i = 0; i < _powerCount_A_Voltage; i++)
                    _dataBufferAV.Add(new Packet(new TimeSpan((long)(10000000 * _powerTimestamp_A_Voltage[i])) + _timestamp_start, _powerValues_A_Voltage[i]));
            lock (_dataBufferRange)
                for (int i = 0; i < _powerCount_A_Range; i++)
                    _dataBufferRange.Add(new Packet(new TimeSpan((long)(10000000 * _powerTimestamp_A_Range[i])) + _timestamp_start, _powerValues_A_Range[i]));
            lock (_dataBufferBC)
                for (int i = 0; i < _powerCount_B_Current; i++)
                    _dataBufferBC.Add(new Packet(new TimeSpan((long)(10000000 * _powerTimestamp_B_Current[i])) + _timestamp_start, _powerValues_B_Current[i]));
            lock (_dataBufferBV)
                for (int i = 0; i < _powerCount_B_Voltage; i++)
                    _dataBufferBV.Add(new Packet(new TimeSpan((long)(10000000 * _powerTimestamp_B_Voltage[i])) + _timestamp_start, _powerValues_B_Voltage[i]));
            if (DGI.auxiliary_power_free_data(_powerHndl) != 0)
                return false;
            return true;
        }

        /// <summary>
        /// Sends each queued list to its source and clears it inside one lock. Packets that Poll
        /// adds can then be neither lost nor sent twice between the send and the clear.
        /// </summary>
        public override void Broadcast()
        {
            if (!_isStarted)
                return;
            lock (_dataBufferAC)
            {
                SourceUi[0].Broadcast(_dataBufferAC);
                _dataBufferAC.Clear();
            }
            // Indexes 1 to 3 follow the layout built for Pam; on other circuits only A current and
            // the range source exist.
            if (_circuit == PowerCircuit.Pam)
            {
                lock (_dataBufferAV)
                {
                    SourceUi[1].Broadcast(_dataBufferAV);
                    _dataBufferAV.Clear();
                }
                if (_Bactive)
                {
                    lock (_dataBufferBC)
                    {
                        SourceUi[2].Broadcast(_dataBufferBC);
                        _dataBufferBC.Clear();
                    }
                    lock (_dataBufferBV)
                    {
                        SourceUi[3].Broadcast(_dataBufferBV);
                        _dataBufferBV.Clear();
                    }
                }
            }
            // The range source is reached through its reference because its index in SourceUi
            // depends on when it was added.
            if (_rangeSourceActive)
            {
                lock (_dataBufferRange)
                {
                    _RangeSource.Broadcast(_dataBufferRange);
                    _dataBufferRange.Clear();
                }
            }
        }
    }
}
