/*
 * Wraps a HorizontalCursor on a chart as a bindable control and publishes the cursor's value
 * through an embedded double-typed source endpoint. The cursor is given SendUpdate as its
 * callback, so each packet it produces is broadcast to the sinks coupled to SourceUi. Label and
 * Value forward to the cursor and raise PropertyChanged. The cursor's own value-changed event also
 * raises it for Value, so bindings follow moves made on the chart. Removing the control clears the
 * cursor, decouples all sinks and hands the control back to its AxisControl.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using System.ComponentModel;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.Graph.Plots;

namespace DataVisualizerLib.Views.Graph.UI
{
    /// <summary>
    /// Interaction logic for HCursorControl.xaml
    /// </summary>
    public partial class HCursorControl : UserControl, INotifyPropertyChanged
    {
        #region Private Members
        private readonly AxisControl _axisControl;
        private readonly AxisX _axisX;
        private readonly AxisY _axisY;
        private readonly LightningChartUltimate _chart;
        private readonly int _cursorId;
        private readonly HorizontalCursor _horizontalCursor;
        #endregion

        #region Properties
        /// <summary>Line Label.</summary>
        public string Label
        {
            get
            {
                return _horizontalCursor.Label;
            }
            set
            {
                _horizontalCursor.Label = value;
                // The change is raised after the cursor has been written, so a binding that
                // re-reads Label gets the new text.
                OnPropertyChanged("Label");
            }
        }
        /// <summary>Line Value.</summary>
        public double Value
        {
            get
            {
                return _horizontalCursor.Value;
            }
            set
            {
                _horizontalCursor.Value = value;
                // The cursor's value-changed handler raises this same notification again, so a
                // binding may refresh twice for one assignment.
                OnPropertyChanged("Value");
            }
        }
        #endregion

        #region Contructors
        public HCursorControl(int cursorId, Color color, LightningChartUltimate chart, int graphId, int axisId, AxisY axisY, AxisX axisX, AxisControl axCtrl)
        {
            InitializeComponent();
            _chart = chart;
            _axisY = axisY;
            _axisX = axisX;
            this._axisControl = axCtrl;
            _cursorId = cursorId;

            // SendUpdate is passed as a delegate, which makes SourceUi the outlet for every packet
            // the cursor emits.
            _horizontalCursor = new HorizontalCursor(_chart, _axisX, _axisY, axisId, graphId, cursorId, color ,(SendUpdate));

            // receive updates from motion control despite it not updating on value changes when input from textbox changes.
            _horizontalCursor.Add_ValueChangedEventHandler(UpdateOn_ValueChangedEvent);

            SourceUi.SourceName = "Horizontal Cursor " + graphId + "." + axisId + "." + cursorId;
            SourceUi.Type = EndpointType.Double;

            PlotPath.Stroke = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }
        #endregion

        #region Update Methods
        // Update when new item changed event arrives.
        private void UpdateOn_ValueChangedEvent(object sender, ValueChangedEventArgs args)
        {
            // Notify UI if cursor value changes.
            OnPropertyChanged("Value");
        }

        #endregion

        // Used externally to set an sink to the right source.
        public SourceUI GetSourceUI()
        {
            return SourceUi;
        }

        public void SendUpdate(Packet packet)
        {
            // The single packet is wrapped in a one-element list because Broadcast takes a list,
            // matching the List<Packet> shape that sink readers receive.
            SourceUi.Broadcast(new List<Packet> { packet });
        }

        public void SetColor(Color color)
        {
            _horizontalCursor.SetColor(color);
            PlotPath.Stroke = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        public HorizontalCursor GetHCursor()
        {
            return _horizontalCursor;
        }

        public void ClearPlot()
        {
            _horizontalCursor.ClearCursor();
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ClearPlot();
            // The cursor is cleared from the chart first, then every coupled sink is detached
            // before the control is removed from its AxisControl.
            SourceUi.DecoupleAllSinks();

            _axisControl.RemoveCtrl(this);
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the picker modally with the cursor's current RGB and alpha 255, and the chosen
            // color comes back through SetColor.
            var CP = new ColorPicker(_horizontalCursor.GetColor().R, _horizontalCursor.GetColor().G, _horizontalCursor.GetColor().B, 255, false, SetColor);
            CP.ShowDialog();
        }

        #region Notification
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The delegate is copied to a local so that a handler removed between the null check
            // and the call cannot make the invocation hit null.
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                propertyChanged(this, e);
            }
        }

        /// <summary>For debugging.</summary>
        /// <param name="propertyName">Name of property.</param>
        [System.Diagnostics.Conditional("DEBUG")]
        [System.Diagnostics.DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real, public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "Invalid property name: " + propertyName;
            }
        }
        #endregion
    }
}
