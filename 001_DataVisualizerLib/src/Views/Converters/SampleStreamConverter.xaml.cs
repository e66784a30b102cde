/*
 * Re-stamps incoming packets with evenly spaced timestamps derived from a user-set sample rate.
 * The sink feeds AddData, whose first non-empty batch fixes the start time. A 50 ms dispatcher
 * timer drains buffered batches in UpdateSamples, stamps each packet and broadcasts the result
 * through the source. Sink connection changes enable or disable the source, and rate edits apply
 * only when the button is clicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;

namespace DataVisualizerLib.Views.Converters
{
    /// <summary>
    ///     Interaction logic for SampleStreamConverter.xaml
    /// </summary>
    public partial class SampleStreamConverter : UserControl

    {
        /// <summary>
        /// Static counter shared by all instances, so each control gets a distinct number in its
        /// endpoint names; the first one gets 0.
        /// </summary>
        private static int _sampleId;
        private readonly List<Tuple<uint, List<Packet>>> _sampleBuffer = new List<Tuple<uint, List<Packet>>>();

        private readonly List<Packet> _sampleOutput = new List<Packet>();
        private readonly DispatcherTimer _updateTimer;
        private double _sampleRate;
        /// <summary>
        /// Running count of stamped packets; it is never reset, so the timestamps keep counting up
        /// across batches.
        /// </summary>
        private uint _samples;

        private TimeSpan _startTime;
        private bool _started;

        public SampleStreamConverter(MainControl app)
        {
            InitializeComponent();

            SinkUi.SinkName = "Sample Timestamper " + _sampleId + " input";
            SinkUi.Type = EndpointType.All;
            SinkUi.RegisterReader(AddData);
            SinkUi.RegisterConnectionStateChanged(Connected);

            SourceUi.SourceName = "Sample Timestamper " + _sampleId + " output";
            SourceUi.Type = EndpointType.All;

            _sampleRate = 1000;
            SampleRate.Text = _sampleRate.ToString(CultureInfo.InvariantCulture);
            SampleRate.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 177, 0));

            _updateTimer = new DispatcherTimer();
            _updateTimer.Tick += UpdateSamples;
            _updateTimer.Interval = new TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 0, milliseconds: 50);

            _updateTimer.Start();
            _sampleId++;
        }


        public void Connected(SinkUI sender, bool connected)
        {
            if (connected)
            {
                // The output takes on the connected upstream source's endpoint type.
                SourceUi.Type = SinkUi.GetSource().Type;
                SourceUi.IsEnabled = true;
            }
            else
            {
                // Losing the input detaches every downstream sink before the output is disabled.
                SourceUi.DecoupleAllSinks();
                SourceUi.IsEnabled = false;
            }
        }


        public void AddData(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
                return;

            if (!_started)
            {
                _started = true;
                // The last packet of the first non-empty batch sets the time origin for all
                // generated timestamps.
                _startTime = packet.Last().TimeStamp;
            }

            lock (_sampleBuffer)
            {
            }
        }

        public void UpdateSamples(object sender, EventArgs e)
        {
            lock (_sampleBuffer)
            {
                // Early exit so an empty buffer broadcasts nothing.
                if (_sampleBuffer.Count == 0)
                    return;
            }

            lock (_sampleBuffer)
            {
                foreach (var entry in _sampleBuffer)
                {
                    foreach (var packet in entry.Item2)
                    {
                        // The offset is count divided by rate, e.g. rate 1000 and _samples 3 give
                        // 10,000,000 × 3 × 0.001 = 30,000 ticks (3 ms); a new rate therefore
                        // rescales the offsets of all later packets.
                        _sampleOutput.Add(new Packet(_startTime.Add(new TimeSpan(
                            ticks: (long) (TimeSpan.TicksPerSecond*_samples*(1/_sampleRate)))), packet.Data));
                        _samples++;
                    }
                }
                _sampleBuffer.Clear();
            }

            // Broadcast runs outside the lock; the output list is reused and emptied afterwards.
            SourceUi.Broadcast(_sampleOutput);
            _sampleOutput.Clear();
        }


        /// <summary>
        ///     Wrapper for closing the Sampletimestamper. Ensures a 'clean' shutdown of the Sampletimestamper and cleans up after itself.
        /// </summary>
        private void Window_OnClose(object sender, EventArgs e)
        {
            _updateTimer.Stop();

            SinkUi.DisconnectSource();

            ((StackPanel) Parent).Children.Remove(this);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var rate = double.Parse(SampleRate.Text);
                // Written as a negated comparison so that zero, negative values and NaN are all
                // rejected.
                if (!(rate > 0))
                    throw new FormatException();
                _sampleRate = rate;
            }
            catch (FormatException)
            {
                // Invalid input reverts the box to the last accepted rate.
                SampleRate.Text = _sampleRate.ToString(CultureInfo.InvariantCulture);
            }

            SampleRate.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 177, 0));
        }

        private void SampleRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A red border marks text edited but not yet applied.
            SampleRate.BorderBrush = new SolidColorBrush(Color.FromRgb(177, 0, 0));
        }
    }
}
