/*
 * Binds a time-base range and offset to a chart X axis and keeps them in step both ways. Range is
 * the axis width and Offset its center, so UpdateXAxisRange writes [Offset - Range/2, Offset +
 * Range/2] to the axis. XAxisOnRangeChanged derives both values back from axis changes, and
 * IgnoreChange keeps the two directions from echoing each other. The sample rate is loaded from
 * registry settings on Loaded, saved on Unloaded, and passed to the Oscilloscope when it or the
 * range changes. Initialize needs XAxis already set, since it subscribes to the axis and then uses
 * Scope.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using DataVisualizerLib.UI;

namespace DataVisualizerLib.Views.Graph.UI
{
    /// <summary>
    /// Interaction logic for HorizontalControl.xaml
    /// </summary>
    public partial class HorizontalControl : UserControl
    {
        #region Constants
        /// <summary>
        /// These are the registry module and key names under which the sample rate persists between
        /// sessions.
        /// </summary>
        private const string RegistryModuleName = "DataVisualizer";
        private const string RegistryOscHardwareSampleRate = "OscHardwareSampleRate";
        #endregion

        #region Dependency properties
        public static readonly DependencyProperty RangeProperty = DependencyProperty.Register(
            "Range",
            typeof(double),
            typeof(HorizontalControl));

        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
            "Offset",
            typeof(double),
            typeof(HorizontalControl));

        public static readonly DependencyProperty XAxisProperty = DependencyProperty.Register(
            "XAxis",
            typeof(AxisX),
            typeof(HorizontalControl));

        public static readonly DependencyProperty SampleRateProperty = DependencyProperty.Register(
            "SampleRate",
            typeof(double),
            typeof(HorizontalControl));
        #endregion

        #region Fields
        /// <summary>
        /// This flag is set while one direction of the axis sync is writing, so handlers triggered
        /// by that write skip feeding the change back.
        /// </summary>
        private bool IgnoreChange;
        private Oscilloscope Scope;

        #endregion

        public HorizontalControl()
        {
            InitializeComponent();

            // Set the default (initial) values before the control is initialized (on Loaded event) and bindings are set.
            Range = 1;
            // Range (set just above) and Offset are assigned before Loaded attaches the
            // value-changed hooks, so neither assignment reaches the axis or the scope.
            Offset = 0;
        }

        #region Properties
        public double Range
        {
            get { return (double)GetValue(RangeProperty); }
            set { SetValue(RangeProperty, value); }
        }

        public double Offset
        {
            get { return (double)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        public double SampleRate
        {
            get { return (double)GetValue(SampleRateProperty); }
            set { SetValue(SampleRateProperty, value); }
        }

        public AxisX XAxis
        {
            get { return (AxisX)GetValue(XAxisProperty); }
            set { SetValue(XAxisProperty, value); }
        }
        #endregion
        #region Event handlers
        private void HorizontalControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Reads the stored rate, passing 100000 as the default. Scope is null here if
            // Initialize has not run yet, which is why the call below is guarded.
            SampleRate = RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistryOscHardwareSampleRate, 100000d);
            if (Scope != null)
                Scope.AdjustSamplingRate(SampleRate);


            // Hooks are attached per instance through DependencyPropertyDescriptor because the
            // properties were registered without change callbacks.
            var dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(RangeProperty, typeof(HorizontalControl));
            if (dpd != null) dpd.AddValueChanged(this, DivisionChanged);

            dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(OffsetProperty, typeof(HorizontalControl));
            if (dpd != null) dpd.AddValueChanged(this, OffsetChanged);

            dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(SampleRateProperty, typeof(HorizontalControl));
            if (dpd != null) dpd.AddValueChanged(this, SampleRateChanged);
        }
        private void HorizontalControl_Unloaded(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryOscHardwareSampleRate, SampleRate);
        }

        public void Initialize(Oscilloscope oscilloscope)
        {
            Scope = oscilloscope;

            // From here on, changes to the axis range flow back into Offset and Range.
            XAxis.RangeChanged += XAxisOnRangeChanged;

            UpdateXAxisRange();

            Scope.AdjustSamplingRate(SampleRate);
        }
        private void XAxisOnRangeChanged(object obj, RangeChangedEventArgs eventArgs)
        {
            if (!IgnoreChange)
            {
                IgnoreChange = true;
                // For example, NewMin 2 and NewMax 6 give Offset 2 + (6 - 2) / 2 = 4 and Range 4.
                Offset = ((eventArgs.NewMax - eventArgs.NewMin) / 2) + eventArgs.NewMin;
                Range = eventArgs.NewMax - eventArgs.NewMin;
                IgnoreChange = false;
            }
        }

        private void DivisionUpDownTextBox_StepUp(object sender, EventArgs e)
        {
            // Range moves up one logarithmic step; the DivisionChanged hook then pushes the new
            // width to the axis and the scope.
            Range = ValueSnapper.SnapUpToNearestLogaritmicStep(Range);
        }

        private void DivisionUpDownTextBox_OnStepDown(object sender, EventArgs e)
        {
            Range = ValueSnapper.SnapDownToNearestLogaritmicStep(Range);
        }

        private void OffsetUpDownTextBox_StepUp(object sender, EventArgs e)
        {
            // Offset is snapped relative to the current Range. Once Loaded has run, OffsetChanged
            // also updates the axis, so the same range is written twice.
            Offset = ValueSnapper.SnapUpToNearestStep(Offset, Range, 5);
            UpdateXAxisRange();
        }

        private void OffsetUpDownTextBox_OnStepDown(object sender, EventArgs e)
        {
            Offset = ValueSnapper.SnapDownToNearestStep(Offset, Range, 5);
            UpdateXAxisRange();
        }

        private void DivisionChanged(object sender, EventArgs e)
        {
            // The axis update is skipped while the axis itself is the source of the change, but
            // the sampling rate is still refreshed for the new range.
            if (!IgnoreChange)
            {
                UpdateXAxisRange();
            }

            Scope.AdjustSamplingRate(SampleRate);
        }
        private void OffsetChanged(object sender, EventArgs e)
        {
            UpdateXAxisRange();
        }
        private void SampleRateChanged(object sender, EventArgs e)
        {
            Scope.AdjustSamplingRate(SampleRate);
        }


        #endregion
        private void UpdateXAxisRange()
        {
            // For example, Range 1 and Offset 0 (the constructor defaults) give min -0.5 and max
            // 0.5.
            double halfRange = Range / 2;
            double min = Offset - halfRange;
            double max = Offset + halfRange;

            // The flag is held across SetRange so that a RangeChanged raised during the call is
            // ignored by XAxisOnRangeChanged.
            IgnoreChange = true;
            XAxis.SetRange(min, max);
            IgnoreChange = false;
        }
    }
}
