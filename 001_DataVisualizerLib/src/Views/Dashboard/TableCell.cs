/*
 * Holds one table cell's label and data value as properties a WPF view can bind to, and raises
 * PropertyChanged when they change. Each logical column spans two grid columns. Whether the label,
 * the data or both are shown decides which grid columns they use and how the cell's outer borders
 * are split between the two parts. Visibility and border setters recompute the derived grid
 * columns, thicknesses and endpoint visibility, so those derived values are never set from
 * outside. New values arrive through the delegate returned by GetReader, which calls AddData with
 * a packet list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DataVisualizerLib.Endpoints;

namespace DataVisualizerLib.Views.Dashboard
{
    //A class that handles data and a label related to a column of data.
    public class TableCell : INotifyPropertyChanged
    {
        #region private member variables
        const double borderThin = 1; // configurations for border style
        const double borderThick = 2;

        private int _row;
        private int _column;
        /// <summary>
        /// Derived by UpdateGridColumn; nothing else assigns these two.
        /// </summary>
        private int _labelGridColumn;
        private int _dataGridColumn;
        private Boolean _endpointVisible;
        private Visibility _sinkVisibility;

        /// <summary>
        /// Thickness is a struct, so the border setters and the side-update methods change these
        /// fields member by member in place, and the getters hand out copies.
        /// </summary>
        private Thickness _dataBorderThickness;
        private Thickness _labelBorderThickness;

        private string _label;
        private Visibility _labelVisibility;

        private string _data;
        private Visibility _dataVisibility;

        /// <summary>
        /// Outer borders of the whole cell, which the update methods split between the label part
        /// and the data part.
        /// </summary>
        private double _borderLeft;
        private double _borderRight;
        private double _borderTop;
        private double _borderBottom;
        #endregion

        public int Row
        {
            get { return _row; }
            set
            {
                // The equality guard keeps a repeated value from raising a notification.
                if (_row != value)
                {
                    _row = value;
                    OnPropertyChanged("Row");
                }
            }
        }

        public int Column
        {
            get { return _column; }
            set
            {
                if (_column != value)
                {
                    // Column raises no notification of its own; views see the change through
                    // LabelGridColumn and DataGridColumn.
                    _column = value;
                    UpdateGridColumn();
                }
            }
        }

        public int LabelGridColumn
        {
            get { return _labelGridColumn; }
            private set
            {
                if (_labelGridColumn != value)
                {
                    _labelGridColumn = value;
                    OnPropertyChanged("LabelGridColumn");
                }
            }
        }

        public int DataGridColumn
        {
            get { return _dataGridColumn; }
            private set
            {
                if (_dataGridColumn != value)
                {
                    _dataGridColumn = value;
                    OnPropertyChanged("DataGridColumn");
                }
            }
        }

        // update gird column when Column, IsData, or IsLabel changes
        private void UpdateGridColumn()
        {
            // For Column 3 with label and data both shown, the label goes to grid column 6 and the
            // data to 7. With only one part shown, both get 6.
            LabelGridColumn = this.Column * 2;
            if (IsLabel && IsData) // label takes up the first gridcolumn, and data gets the secondary column
            {
                DataGridColumn = this.Column * 2 + 1;
            }
            else // just one gridcolumn
            {
                DataGridColumn = this.Column * 2;
            }
        }

        //UI EndpointVisible bool
        public Boolean EndpointVisible
        {
            // The getter is private; DataVisibility reads it to reapply the sink state whenever
            // data is shown or hidden.
            private get { return _endpointVisible; }
            set
            {
                if (_endpointVisible != value)
                {
                    _endpointVisible = value;
                    if (_endpointVisible)
                    {
                        SinkVisibility = Visibility.Visible;
                    }
                    else
                    {
                        SinkVisibility = Visibility.Collapsed;
                    }
                }
            }
        }

        //UI visibility toggle for endpoint
        public Visibility SinkVisibility
        {
            get { return _sinkVisibility; }
            private set
            {
                // The sink can be visible only while data is shown; any other request collapses
                // it. The notification is raised on every assignment, with no equality check.
                if (IsData)
                    _sinkVisibility = value;
                else
                    _sinkVisibility = Visibility.Collapsed;
                OnPropertyChanged("SinkVisibility");
            }
        }

        public Boolean IsLabel
        {
            // No separate flag exists: the state is read from and written to LabelVisibility, so
            // setting IsLabel runs that setter's border and grid-column updates.
            get { return LabelVisibility == System.Windows.Visibility.Visible; }
            set { LabelVisibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }

        public Boolean IsData
        {
            get { return DataVisibility == System.Windows.Visibility.Visible; }
            set { DataVisibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }

        public Thickness DataBorderThickness { get { return _dataBorderThickness; } }
        public Thickness LabelBorderThickness { get { return _labelBorderThickness; } }

        public string Label
        {
            get { return _label; }
            set
            {
                if (_label != value)
                {
                    _label = value;
                    OnPropertyChanged("Label");
                }
            }
        }

        public Visibility LabelVisibility
        {
            get { return _labelVisibility; }
            private set
            {
                if (_labelVisibility != value)
                {
                    _labelVisibility = value;
                    OnPropertyChanged("LabelVisibility");
                    UpdateDataSideBorders();
                    UpdateLabelSideBorders();
                    UpdateGridColumn();
                }
            }
        }

        public string Data
        {
            get { return _data; }
            set
            {
                if (_data != value)
                {
                    _data = value;
                    OnPropertyChanged("Data");
                }
            }
        }

        public Visibility DataVisibility
        {
            get { return _dataVisibility; }
            private set
            {
                if (_dataVisibility != value)
                {
                    _dataVisibility = value;
                    OnPropertyChanged("DataVisibility");
                    UpdateDataSideBorders();
                    UpdateLabelSideBorders();
                    UpdateGridColumn();
                    // Reapplied here so the sink follows data visibility. Hiding data collapses
                    // the sink, and showing it again restores the sink if EndpointVisible is true.
                    if (EndpointVisible)
                    {
                        SinkVisibility = Visibility.Visible;
                    }
                    else
                    {
                        SinkVisibility = Visibility.Collapsed;
                    }
                }
            }
        }

        public double BorderLeft
        {
            get { return _borderLeft; }
            set
            {
                // No equality check: every assignment rebuilds both side thicknesses and notifies.
                _borderLeft = value;
                UpdateDataSideBorders();
                UpdateLabelSideBorders();
            }
        }
        public double BorderRight
        {
            get { return _borderRight; }
            set
            {
                _borderRight = value;
                UpdateDataSideBorders();
                UpdateLabelSideBorders();
            }
        }

        public double BorderTop
        {
            get { return _borderTop; }
            set
            {
                if (_borderTop == value)
                    return;

                _borderTop = value;

                // Top and bottom are the same for both parts, so they are copied into both
                // thicknesses instead of going through the side-update methods.
                _labelBorderThickness.Top = value;
                OnPropertyChanged("LabelBorderThickness");
                _dataBorderThickness.Top = value;
                OnPropertyChanged("DataBorderThickness");
            }
        }

        public double BorderBottom
        {
            get { return _borderBottom; }
            set
            {
                if (_borderBottom == value)
                    return;

                _borderBottom = value;

                _labelBorderThickness.Bottom = value;
                OnPropertyChanged("LabelBorderThickness");
                _dataBorderThickness.Bottom = value;
                OnPropertyChanged("DataBorderThickness");
            }
        }

        public TableCell(int column, int row)
        {
            // Column is set before the visibilities are final; the explicit UpdateGridColumn call
            // below recomputes the grid columns afterwards.
            Column = column;
            Row = row;

            _labelBorderThickness = new Thickness(0);
            _dataBorderThickness = new Thickness(0);

            BorderBottom = borderThin;
            BorderRight = borderThin;
            BorderLeft = borderThin;
            BorderTop = borderThin;

            _label = "";
            LabelVisibility = System.Windows.Visibility.Collapsed;
            // Visibility's default value is Visible, so this assignment changes nothing and its
            // setter's updates do not run; the explicit calls below cover them. The cell therefore
            // starts with the data shown, the label hidden and all borders at 1.
            DataVisibility = System.Windows.Visibility.Visible;
            SinkVisibility = System.Windows.Visibility.Collapsed;
            UpdateGridColumn();

            UpdateDataSideBorders();
            UpdateLabelSideBorders();
        }

        // bind border for corresponding grid column, considering whether both data and label are in the grid column, or just one.
        private void UpdateLabelSideBorders()
        {
            // Example with both parts shown and outer borders of 2: the label gets left 2 and
            // right 0, and the data gets left 1 and right 2, leaving a thin divider between them.
            _labelBorderThickness.Left = BorderLeft;
            if (IsData && IsLabel)
            {
                _labelBorderThickness.Right = 0; // data provides the inner right border if we have a cell with both data and label
            }
            else
            {
                _labelBorderThickness.Right = BorderRight;
            }
            OnPropertyChanged("LabelBorderThickness");
        }

        // bind border for corresponding grid column, considering whether both data and label are in the grid column, or just one.
        private void UpdateDataSideBorders()
        {
            // The data part always carries the cell's outer right border, whichever parts are
            // shown.
            _dataBorderThickness.Right = BorderRight;
            if (IsLabel && IsData)
            {
                _dataBorderThickness.Left = borderThin; // label provides the outer left border if we have a cell with both data and label
            }
            else
            {
                _dataBorderThickness.Left = BorderLeft;
            }
            OnPropertyChanged("DataBorderThickness");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(String info)
        {
            // Copying the handler first means a subscriber removed between the null check and the
            // call cannot cause a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(info));
            }
        }

        public ReaderDelegate GetReader()
        {
            // The returned delegate calls AddData on this instance, so whatever holds it updates
            // this cell.
            return AddData;
        }

        // add data to this cell, and update it. We take the last data in the packet list if there are any.
        public void AddData(DataVisualizerLib.UI.SinkUI sender, List<Packet> packet)
        {
            // An empty list leaves Data and Label unchanged.
            if (packet.Count == 0) return;
            // Only the newest packet is shown: for [p1, p2, p3], Data becomes p3's text.
            Packet data = packet.Last();
            if (IsData && IsLabel)
            {
                // The label is overwritten with the sender's source name only when both parts are
                // shown.
                Label = sender.GetSource().SourceName;
            }
            Data = data.DataToString();
        }
    }
}
