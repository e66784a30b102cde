/*
 * Shows running packet statistics for data reaching an embedded sink. Incoming, registered as the
 * sink's reader, appends each non-empty batch to a buffer under a lock. A 500 ms DispatcherTimer
 * calls UpdateStats, which drains that buffer under the same lock and updates the Speed and Volume
 * dependency properties bound through DataContext. Totals accumulate for the control's lifetime;
 * closing the window disconnects the sink, stops the timer and removes the control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using DataVisualizerLib.UI;

namespace DataVisualizerLib.Views
{
    /// <summary>
    /// Interaction logic for Statistics.xaml
    /// </summary>
    public partial class Statistics : UserControl
    {
        #region Static Fields

        public static DependencyProperty SpeedProperty =
            DependencyProperty.Register("Speed", typeof(int), typeof(Statistics));

        public static DependencyProperty VolumneProperty =
            DependencyProperty.Register("Volume", typeof(int), typeof(Statistics));

        /// <summary>
        /// Shared by all instances and only incremented, so ids run 0, 1, 2 in creation order.
        /// </summary>
        private static int _statisticsCount;
        #endregion

        #region Fields

        private readonly int _statisticsId;
        private readonly List<Packet> _statsBuffer = new List<Packet>();
        private readonly DispatcherTimer _updateTimer;

        /// <summary>
        /// Timestamp of the earliest packet drained, set only while _sampleCount is still zero.
        /// </summary>
        private TimeSpan _firstSample;
        private long _sampleCount;
        #endregion

        #region Constructors
        public Statistics(MainControl app)
        {
            this.InitializeComponent();
            // Binding to itself lets the XAML read Speed and Volume directly.
            this.DataContext = this;
            _statisticsId = _statisticsCount++;
            _window.Header = "Statistics " + _statisticsId;
            SinkUi.SinkName = "Statistics " + _statisticsId + " input";
            SinkUi.Type = Endpoints.EndpointType.All;
            SinkUi.RegisterReader(Incoming);
    
            _updateTimer = new DispatcherTimer();
            _updateTimer.Tick += UpdateStats;
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _updateTimer.Start();
        }
        #endregion

        #region Public Properties

        public int Speed
        {
            get
            {
                return (int)GetValue(SpeedProperty);
            }

            set
            {
                SetValue(SpeedProperty, value);
            } 
        }

        public int Volume
        {
            get
            {
                return (int)GetValue(VolumneProperty);
            }

            set
            {
                SetValue(VolumneProperty, value);
            }
        }
        #endregion

        #region Implemented Interfaces

        #region IPacketSink

        public void Incoming(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
            {
                return;
            }

            // UpdateStats reads and clears this list under the same lock, so a batch cannot be
            // lost between its read and the Clear.
            lock (_statsBuffer)
            {
                _statsBuffer.AddRange(packet);
            }
        }
        #endregion

        #endregion

        #region Methods

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public void UpdateStats(object sender, EventArgs e)
        {
            lock (_statsBuffer)
            {
                if (_statsBuffer.Count != 0)
                {
                    // this is a little tricky, but we need to know when the first sample came in
                    if (_sampleCount == 0)
                    {
                        _firstSample = _statsBuffer[0].TimeStamp;
                    }

                    // calculate running sum
                    _sampleCount += _statsBuffer.Count;

                    // Speed is the lifetime average rate: first packet at 2.0 s, 1500 packets in
                    // total and newest at 5.0 s give 1500 / 3.0 = 500 per second.
                    double elapsedSeconds = _statsBuffer[_statsBuffer.Count - 1].TimeStamp.Subtract(_firstSample).TotalSeconds;
                    // If every packet so far shares one timestamp, the division is skipped and
                    // Speed keeps its previous value.
                    if (elapsedSeconds > 0)
                    {
                        Speed = (int)((double)_sampleCount / elapsedSeconds);
                    }
                    Volume = (int)_sampleCount;

                    _statsBuffer.Clear();
                }
            }
        }

        #region Navigation actions
        /// <summary>
        /// Expects the control to sit directly in a StackPanel; the cast throws for any other
        /// parent.
        /// </summary>
        private void Window_OnClose(object sender, EventArgs e)
        {
            SinkUi.DisconnectSource();
            _updateTimer.Stop();
            ((StackPanel)Parent).Children.Remove(this);
        }
        #endregion
        #endregion
    }
}
