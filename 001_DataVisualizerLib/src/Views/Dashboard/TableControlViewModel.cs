/*
 * View model for a grid of table cells that a WPF view binds to; it keeps the cell collection,
 * shared font, colour, alignment and size settings, and the total canvas size. Cells are stored
 * column-first, so Cells[column][row] addresses one cell. AddColumns, AddRows, RemoveColumns and
 * RemoveRows change the grid and then recompute borders and canvas size. The label settings decide
 * which cells act as labels, data or both, and the canvas width depends on that split. Setting
 * AutoLabels or LabelConfiguration re-applies the label layout to existing cells.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using DataVisualizerLib.Endpoints;

namespace DataVisualizerLib.Views.Dashboard
{
    public class TableControlViewModel : INotifyPropertyChanged
    {

        /// <summary>
        /// Kept equal to Cells.Count; only the add and remove methods change it, after the
        /// collection has changed.
        /// </summary>
        public int NumOfColumns { get; private set; }
        /// <summary>
        /// Kept equal to the length of every inner column collection; AddRows and RemoveRows grow
        /// or shrink all columns together.
        /// </summary>
        public int NumOfRows { get; private set; }

        private bool _endpointsVisible = false;
        public bool EndpointsVisible
        {
            get => _endpointsVisible;
            // Raises no PropertyChanged; it only copies the new value onto every existing cell,
            // and AddCell gives new cells the current value.
            set
            {
                if (_endpointsVisible != value)
                {
                    _endpointsVisible = value;
                    UpdateCellsEndpointVisibility();
                }
            }
        }

        private bool _autoLabels =false;
        /// <summary>
        /// No equality check, so assigning the same value still re-applies labels, borders and
        /// canvas size. Labels come first because border thickness and canvas width both read
        /// AutoLabels.
        /// </summary>
        public bool AutoLabels { get => _autoLabels; set {
                _autoLabels = value;
                UpdateLabelConfiguration();
                UpdateTableBorders();
                UpdateCanvasSize();
            }
        }
        private string _labelConfiguration = "";

        public string LabelConfiguration
        {
            get => _labelConfiguration;
            set
            {
                // Changing the text does not touch borders, because borders depend only on
                // AutoLabels and position, not on which cells are labels.
                _labelConfiguration = value;
                UpdateLabelConfiguration();
                UpdateCanvasSize();
            }
        }


        public void SetLabelConfiguration(string config)
        {
            LabelConfiguration = config;
        }


        /// <summary>
        /// Only cells that exist at call time are affected; cells added later by AddColumns or
        /// AddRows are not re-parsed until AutoLabels or LabelConfiguration is set again.
        /// </summary>
        private void UpdateLabelConfiguration()
        {
            if (AutoLabels)
            {
                SetAllCellsDataAndLabel();
                return;
            }

            // Format is "column:row:label" entries separated by semicolons, for example
            // "0:1:Temp;2:0:Speed" marks cell column 0 row 1 as a label reading Temp. An empty
            // string splits into one empty entry, which fails the length check, so every cell
            // stays data.
            String[] lines = _labelConfiguration.Split(';');

            // Resets every cell to data first, so cells missing from the new configuration stop
            // being labels.
            SetAllCellsData();
            foreach (String line in lines)
            {
                // Any text after a third colon is dropped, so "1:0:a:b" gets the label "a".
                String[] segments = line.Split(':');

                int column, row;
                // Entries with non-numeric indices, fewer than three parts, or indices outside the
                // current grid are skipped without error; a repeated coordinate keeps the last
                // label.
                if (segments.Length >= 3 && Int32.TryParse(segments[0], out column) && Int32.TryParse(segments[1], out row) &&
                    row < NumOfRows && row >= 0 && column < NumOfColumns && column >= 0)
                {
                    Cells[column][row].IsLabel = true;
                    Cells[column][row].IsData = false;

                    Cells[column][row].Label = segments[2];
                }
            }
        }


        #region Properties

        /// <summary>
        /// The font, colour, alignment and font-size properties below only raise PropertyChanged;
        /// they are shared by all cells through binding, not copied into cells.
        /// </summary>
        private FontWeight _dataBold;
        public FontWeight DataBold
        {
            get { return _dataBold; }
            set
            {
                if (_dataBold != value)
                {
                    _dataBold = value;
                    OnPropertyChanged("DataBold");

                }
            }
        }

        private FontWeight _labelBold;
        public FontWeight LabelBold
        {
            get { return _labelBold; }
            set
            {
                if (_labelBold != value)
                {
                    _labelBold = value;
                    OnPropertyChanged("LabelBold");

                }
            }
        }

        private FontStyle _dataItalic;
        public FontStyle DataItalic
        {
            get { return _dataItalic; }
            set
            {
                if (_dataItalic != value)
                {
                    _dataItalic = value;
                    OnPropertyChanged("DataItalic");

                }
            }
        }

        private FontStyle _labelItalic;
        public FontStyle LabelItalic
        {
            get { return _labelItalic; }
            set
            {
                if (_labelItalic != value)
                {
                    _labelItalic = value;
                    OnPropertyChanged("LabelItalic");

                }
            }
        }

        private SolidColorBrush _foreground;
        public SolidColorBrush Foreground
        {
            get { return _foreground; }
            set
            {
                if (_foreground != value)
                {
                    _foreground = value;
                    OnPropertyChanged("Foreground");

                }
            }
        }

        private SolidColorBrush _background;
        public SolidColorBrush Background
        {
            get { return _background; }
            set
            {
                if (_background != value)
                {
                    _background = value;
                    OnPropertyChanged("Background");

                }
            }
        }


        private int _dataFontSize;
        public int DataFontSize
        {
            get { return _dataFontSize; }
            set
            {
                if (_dataFontSize != value)
                {
                    _dataFontSize = value;
                    OnPropertyChanged("DataFontSize");

                }
            }
        }
        private int _labelFontSize;
        public int LabelFontSize
        {
            get { return _labelFontSize; }
            set
            {
                if (_labelFontSize != value)
                {
                    _labelFontSize = value;
                    OnPropertyChanged("LabelFontSize");

                }
            }
        }

        /// <summary>
        /// LabelWidth, DataWidth and RowHeight also recompute the canvas size before notifying,
        /// because CanvasWidth and CanvasHeight are derived from them.
        /// </summary>
        private int _labelWidth;
        public int LabelWidth
        {
            get { return _labelWidth; }
            set
            {
                if (_labelWidth != value)
                {
                    _labelWidth= value;
                    UpdateCanvasSize();
                    OnPropertyChanged("LabelWidth");
                }
            }
        }
        private int _dataWidth;
        public int DataWidth
        {
            get { return _dataWidth; }
            set
            {
                if (_dataWidth != value)
                {
                    _dataWidth = value;
                    UpdateCanvasSize();
                    OnPropertyChanged("DataWidth");

                }
            }
        }

        private double _rowHeight;
        public double RowHeight
        {
            get { return _rowHeight; }
            set
            {
                if (_rowHeight != value)
                {
                    _rowHeight = value;
                    UpdateCanvasSize();
                    OnPropertyChanged("RowHeight");

                }
            }
        }

        private HorizontalAlignment _labelHorizontalAlignment;
        public HorizontalAlignment LabelHorizontalAlignment
        {
            get { return _labelHorizontalAlignment; }
            set
            {
                if (_labelHorizontalAlignment != value)
                {
                    _labelHorizontalAlignment = value;
                    OnPropertyChanged("LabelHorizontalAlignment");

                }
            }
        }
        private HorizontalAlignment _dataHorizontalAlignment;
        public HorizontalAlignment DataHorizontalAlignment
        {
            get { return  _dataHorizontalAlignment; }
            set
            {
                if ( _dataHorizontalAlignment != value)
                {
                     _dataHorizontalAlignment = value;
                    OnPropertyChanged("DataHorizontalAlignment");

                }
            }
        }
        /// <summary>
        /// Derived value set by UpdateCanvasSize; assigning it directly is overwritten on the next
        /// size update.
        /// </summary>
        private double _canvasWidth = 0;
        public double CanvasWidth
        {
            get { return _canvasWidth; }
            set
            {
                if (_canvasWidth != value)
                {
                    _canvasWidth = value;
                    OnPropertyChanged("CanvasWidth");

                }
            }
        }
        private double _canvasHeight = 0;
        public double CanvasHeight
        {
            get { return _canvasHeight; }
            set
            {
                if (_canvasHeight != value)
                {
                    _canvasHeight = value;
                    OnPropertyChanged("CanvasHeight");

                }
            }
        }


        /// <summary>
        /// Outer collection holds one inner collection per column; rows are the positions inside
        /// each inner collection.
        /// </summary>
        public ObservableCollection<ObservableCollection<TableCell>> Cells { get; set; }



        #endregion

        /// <summary>
        /// Upper bound enforced by AddRows and AddColumns, which clamp the requested count instead
        /// of failing.
        /// </summary>
        public int MaxNumOfRows { get; } = 255;
        public int MaxNumOfColumns { get; } = 255;

        /// <summary>
        /// Runs with an empty grid, so the size setters it calls leave the canvas at 0 by 0.
        /// </summary>
        public TableControlViewModel()
        {
           
            Cells = new ObservableCollection<ObservableCollection<TableCell>>();
            NumOfColumns = 0;
            NumOfRows = 0;
            RowHeight = 25;
            LabelWidth = 100;
            DataWidth = 50;
            CanvasWidth = 0;
            CanvasHeight = 0;
            Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
            // Alpha 0 makes the default background fully transparent, while the foreground above
            // is opaque black.
            Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
            LabelHorizontalAlignment = HorizontalAlignment.Center;
            DataHorizontalAlignment = HorizontalAlignment.Center;
            LabelFontSize = 12;
            DataFontSize = 12;
            // Set last so the label, border and canvas updates it triggers see all the defaults
            // above.
            AutoLabels = false;
        }

        #region PropertyChanges


        // Implement the INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local keeps the null check and the call on the same
            // delegate even if a subscriber detaches in between.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// The Conditional attribute makes the compiler drop calls to this method in builds without
        /// the DEBUG symbol.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        [System.Diagnostics.DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,
            // public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "Invalid property name: " + propertyName;
                System.Diagnostics.Debug.Fail(msg);
            }
        }
        #endregion



        public void SetAutoLabels(bool autolabels)
        {
            AutoLabels = autolabels;
        }

        private void SetAllCellsData()
        {
            foreach (ObservableCollection<TableCell> col in Cells)
            {
                foreach (TableCell item in col)
                {
                    item.IsLabel = false;
                    item.IsData = true;
        
                }
            }
        }
        /// <summary>
        /// In auto-label mode every cell is both label and data, which UpdateCanvasSize and
        /// UpdateTableBorders treat as a label and data pair per column.
        /// </summary>
        private void SetAllCellsDataAndLabel()
        {
            foreach (ObservableCollection<TableCell> col in Cells)
            {
                foreach (TableCell item in col)
                {
                    item.IsLabel = true;
                    item.IsData = true;

                }
            }
        }


        /// <summary>
        /// The count is clamped so the total never exceeds MaxNumOfColumns; for example 250
        /// existing columns plus 10 requested adds 5.
        /// </summary>
        public void AddColumns(int columns)
        {
            if (NumOfColumns + columns > MaxNumOfColumns)
            {
                columns = MaxNumOfColumns - NumOfColumns;
            }

            // NumOfColumns is updated only after the loop, so the loop bounds stay fixed and new
            // column indices start at the old count.
            for (int column = NumOfColumns; column < NumOfColumns + columns; column++)
            {
                Cells.Add(new ObservableCollection<TableCell>());
                // Each new column is filled with the current number of rows so all columns stay
                // the same length.
                for (int row = 0; row < NumOfRows; row++)
                {
                    AddCell(column, row);
                }
            }
            NumOfColumns += columns;

            UpdateTableBorders();
            UpdateCanvasSize();
        }

        /// <summary>
        /// A request larger than the column count removes every column.
        /// </summary>
        public void RemoveColumns(int columns)
        {
            if (columns > NumOfColumns) columns = NumOfColumns;

            // Removing from the last index down keeps the remaining indices valid; for 5 columns
            // and a request of 2, indices 4 and 3 are removed.
            for (int column = NumOfColumns - 1; column >= NumOfColumns - columns; column--)
            {
                Cells[column].Clear();
                Cells.RemoveAt(column);
            }
            NumOfColumns -= columns;

            UpdateTableBorders();
            UpdateCanvasSize();
        }

        /// <summary>
        /// Removes the last rows from every column, walking downward so earlier row indices do not
        /// shift while removing.
        /// </summary>
        public void RemoveRows(int rows)
        {
            if (rows > NumOfRows) rows = NumOfRows;

            for (int row = NumOfRows - 1; row >= NumOfRows - rows; row--)
            {
                for (int column = NumOfColumns - 1; column >= 0; column--)
                {
                    Cells[column].RemoveAt(row);
                }
            }
            NumOfRows -= rows;
            UpdateTableBorders();
            UpdateCanvasSize();
        }

        /// <summary>
        /// Clamped like AddColumns, so NumOfRows never exceeds MaxNumOfRows.
        /// </summary>
        public void AddRows(int rows)
        {
            if (NumOfRows + rows > MaxNumOfRows)
            {
                rows = MaxNumOfRows - NumOfRows;
            }

            // Cells are appended to the end of each column, so a cell's list position equals its
            // row index as long as rows are added in order.
            for (int row = NumOfRows; row < NumOfRows + rows; row++)
            {
                for (int column = 0; column < NumOfColumns; column++)
                {
                    AddCell(column, row);
                }
            }
            NumOfRows += rows;
            UpdateTableBorders();
            UpdateCanvasSize();
        }

        /// <summary>
        /// The column collection must already exist; AddColumns creates it before calling this.
        /// </summary>
        private void AddCell(int column, int row)
        {
            TableCell cell = new TableCell(column, row);
            // In auto-label mode new cells start as label and data to match the rest of the grid;
            // otherwise the cell keeps whatever TableCell sets.
            if (AutoLabels)
            {
                cell.IsData = true;
                cell.IsLabel = true;
            }
            cell.EndpointVisible = EndpointsVisible;
            Cells[column].Add(cell);
        }

        /// <summary>
        /// Indexes column first; coordinates outside the grid make the collection indexer throw.
        /// </summary>
        public ReaderDelegate GetReader(int column, int row)
        {
            return Cells[column][row].GetReader();
            
        }


        private void UpdateCellsEndpointVisibility()
        {
            foreach (ObservableCollection<TableCell> col in Cells)
            {
                foreach (TableCell item in col)
                {
                    item.EndpointVisible = EndpointsVisible;
                }
            }
        }

        public void SetEndpointVisibility(bool visible)
        {
            EndpointsVisible = visible;
        }

        public void SetBackground(Color color)
        {
            Background = new SolidColorBrush(color);
        }

        public void SetForeground(Color color)
        {
            Foreground = new SolidColorBrush(color);
        }

        public void SetDataBold(bool bold)
        {
            DataBold = bold ? FontWeights.Bold : FontWeights.Normal;

        }

        public void SetLabelBold(bool bold)
        {
            LabelBold = bold ? FontWeights.Bold : FontWeights.Normal;

        }

        public void SetDataItalic(bool italic)
        {
            DataItalic = italic ? FontStyles.Italic : FontStyles.Normal;

        }

        public void SetLabelItalic(bool italic)
        {
            LabelItalic = italic ? FontStyles.Italic : FontStyles.Normal;

        }
        
        public void SetDataFontSize(int size)
        {
            DataFontSize = size;
        }

        public void SetLabelFontSize(int size)
        {
            LabelFontSize = size;
        }

        /// <summary>
        /// Non-positive widths are ignored, so the width stays at its last valid value.
        /// </summary>
        public void SetLabelWidth(int width)
        {
            if (width > 0)
                LabelWidth = width;
        }

        public void SetDataWidth(int width)
        {
            if (width > 0)
                DataWidth = width;
        }

        /// <summary>
        /// Takes an int although RowHeight is a double, so row heights set through this method are
        /// whole numbers.
        /// </summary>
        public void SetRowHeight(int height)
        {
            if (height > 0)
                RowHeight = height;
        }

        /// <summary>
        /// A value that is not a boxed HorizontalAlignment, including null or a boxed int, falls
        /// back to Center.
        /// </summary>
        public void SetDataHorizontalAlignment(object alignment)
        {
            //Initialize the value. since enums cant be null
            DataHorizontalAlignment = (alignment is HorizontalAlignment) ? (HorizontalAlignment)alignment : HorizontalAlignment.Center;
        }

        public void SetLabelHorizontalAlignment(object alignment)
        {
            //Initialize the value. since enums cant be null
            LabelHorizontalAlignment = (alignment is HorizontalAlignment) ? (HorizontalAlignment)alignment : HorizontalAlignment.Center;

        }

        /// <summary>
        /// Splits the width evenly between a label and a data part for every column, truncating;
        /// for 600 and 3 columns both widths become 100.
        /// </summary>
        public void SetWidth(double width)
        {
            if (width > 0)
            {
                int colW = (int)(width / (2 * NumOfColumns));
                SetLabelWidth(colW);
                SetDataWidth(colW);
            }
        }
        /// <summary>
        /// Divides the height evenly across rows, truncating; for 100 and 3 rows each row becomes
        /// 33.
        /// </summary>
        public void SetHeight(double height)
        {
            if (height > 0)
            {
                int rowH = (int)(height / NumOfRows);
                SetRowHeight(rowH);
            }
        }

        /// <summary>
        /// Width needs rows and height needs columns, because a grid with either count at 0 has no
        /// cells to draw.
        /// </summary>
        private void UpdateCanvasSize()
        {
  
            if (NumOfRows > 0)
            {
                if (AutoLabels)
                {
                    // Each column shows a label part and a data part side by side; with LabelWidth
                    // 100, DataWidth 50 and 3 columns the width is 450.
                    CanvasWidth = (LabelWidth + DataWidth) * NumOfColumns;
                } else
                {//not same size

                    // Each column is sized by what its cells show: label only takes LabelWidth,
                    // data only takes DataWidth, and a mix takes the wider of the two. With widths
                    // 100 and 50, one mixed column plus one data column gives 150.
                    int width = 0;

                    foreach (ObservableCollection<TableCell> col in Cells)
                    {
                        bool dataPresent= false;
                        bool labelPesent = false;
                        foreach (TableCell item in col)
                        {
                            // Any cell that is not a label is counted as data here, regardless of
                            // its IsData value.
                            if (item.IsLabel)
                            {
                                labelPesent = true;
                            }
                            else
                            {
                                dataPresent = true;
                            }
                        }
                        if (labelPesent)
                        {
                            if (dataPresent)
                            {
                                //use wider width
                                width += (LabelWidth > DataWidth) ? LabelWidth : DataWidth;
                            }
                            else
                            {
                                width += LabelWidth;
                            }
                        }
                        else
                        {
                            width += DataWidth;
                        }
                    }

                    CanvasWidth = width;

                }
            }
            else
            {
                CanvasWidth = 0;
            }

            if (NumOfColumns > 0)
            {
    
                // For example RowHeight 25 and 4 rows give a height of 100.
                CanvasHeight = RowHeight * NumOfRows;
            }
            else
            {
                CanvasHeight = 0;
            }
           
        }


        public void UpdateTableBorders()
        {

            int col = 0;
            double thick = 2;
            double attached= 1;
            foreach (ObservableCollection<TableCell> cellColumn in Cells)
            {
                int row = 0;
                foreach (TableCell cell in cellColumn)
                {
                    // In auto-label mode every column gets a thick left border, setting each label
                    // and data pair apart as its own block.
                    if (AutoLabels)
                    {
                        cell.BorderLeft = thick;
                    }
                    else if (col == 0)
                    {
                        cell.BorderLeft = thick;
                    }
                    else
                    {
                        cell.BorderLeft = attached;
                    }


                    // Compares against NumOfColumns, so callers must have updated the count before
                    // calling; all methods that change the grid update it first.
                    if (col == NumOfColumns-1)
                    {
                        cell.BorderRight = thick;
                    } else
                    {
                        cell.BorderRight = 0;
                    }

                    if (row == 0)
                    {
                        cell.BorderTop = thick;
                    }
                    else
                    {
                        cell.BorderTop = attached;
                    }

                    // Only the last row gets a bottom border; a one-row grid gets thick top and
                    // bottom borders on the same cells.
                    if (row == (NumOfRows - 1))
                    {
                        cell.BorderBottom = thick;
                    }
                    else
                    {
                        cell.BorderBottom = 0;
                    }

                    
                 
                    row++;
                }
                col++;
            }
        }
    }

}
