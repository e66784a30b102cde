/*
 * Shows a dashboard table of label/data cell pairs. Its number of cells, sizes, fonts, colors and
 * alignment are edited through a list of configuration fields. The constructor builds those
 * fields, wires each one to a setter on the view model or on this control, and hands them to an
 * ElementConfig that handles placement, saving and parsing. The add and remove helpers change the
 * model's cell counts, the grid's definitions and its child elements together, so all three stay
 * in step. Each cell's label, data label and sink are bound to its cell object or to the table
 * model, and sources attach to a cell through the sink name built from its column and row.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DataVisualizerLib.Views.Dashboard.Config;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    /// Interaction logic for TableControl.xaml
    /// </summary>
    public partial class TableControl : IDashboardElement
    {
        /// <summary>
        /// Holds four flags, bits 0 to 3, for data bold, data italic, label bold and label italic,
        /// as listed in _attrList.
        /// </summary>
        private readonly ConfBits _attrConf;
        private readonly List<Tuple<int, string, SetBitDelegate>> _attrList;
        private readonly ConfBits _autoLabelsConf;
        private readonly List<Tuple<int, string, SetBitDelegate>> _autoLabelsList;
        private readonly ConfString _labelconf;

        private readonly ConfColor _bgColorConf;
        private readonly ElementConfig _conf;
        private readonly List<IConfField> _configuration;
        private readonly DashboardPanel _dashboard;
        private readonly ConfColor _fgColorConf;

        private readonly ConfInt _numRowsConf;
        private readonly ConfInt _numColumnsConf;
        private readonly ConfInt _dataFontConf;
        private readonly ConfInt _labelFontConf;
        private readonly ConfInt _labelWidthConf;
        private readonly ConfInt _dataWidthConf;
        private readonly ConfInt _rowHeightConf;

        private readonly ConfSelection _labelHorizontalConf;
        private readonly ConfSelection _dataHorizontalConf;

        /// <summary>
        /// Counts the configuration values parsed so far. It is carried from one Parsing call to
        /// the next and reset to zero once every value has been read.
        /// </summary>
        private int _configCount;
        public TableControlViewModel Model { get; set; }

        public TableControl(DashboardPanel dashboard, uint elementId, string dashboardId)
        {
            // InitializeComponent must run first so that canvas and grid exist before bindings and
            // cells are added to them.
            InitializeComponent();
            _dashboard = dashboard;
            Model = new TableControlViewModel();
            DataContext = Model;
            // The canvas size follows the model's computed CanvasWidth and CanvasHeight. These
            // bindings name the model as their source explicitly instead of relying on
            // DataContext.
            canvas.SetBinding(WidthProperty, CreateTablePropertyBinding("CanvasWidth"));
            canvas.SetBinding(HeightProperty, CreateTablePropertyBinding("CanvasHeight"));

            // Columns are added before rows. Each adder builds cells only for the rows or columns
            // already in the model, so across the two calls every new cell is created exactly
            // once.
            AddColumns(1);
            AddRows(1);
            
            // Setup configuration objects
            _configuration = new List<IConfField>();

            // Font sizes are limited to 1..255 and stored as a byte, while the widths and row
            // height below accept 1..ushort.MaxValue stored as a short.
            _dataFontConf = new ConfInt("Data Font Size", Model.DataFontSize, 1, 255, ConfInt.Size.Byte, Model.SetDataFontSize);
            _configuration.Add(_dataFontConf);

            _labelFontConf = new ConfInt("Label Font Size", Model.LabelFontSize, 1, 255, ConfInt.Size.Byte,Model.SetLabelFontSize);
            _configuration.Add(_labelFontConf);

            // The width and height fields call this control's setters rather than the model's, so
            // the element size kept in _conf follows each change.
            _dataWidthConf = new ConfInt("Data Width", Model.DataWidth, 1, ushort.MaxValue,
                ConfInt.Size.Short, SetDataWidth);
            _configuration.Add(_dataWidthConf);

            _labelWidthConf = new ConfInt("Label Width", Model.LabelWidth, 1, ushort.MaxValue,
                ConfInt.Size.Short, SetLabelWidth);
            _configuration.Add(_labelWidthConf);

            _rowHeightConf = new ConfInt("Row Height", (int)Model.RowHeight, 1, ushort.MaxValue,
                ConfInt.Size.Short, SetRowHeight);
            _configuration.Add(_rowHeightConf);

            // Row and column counts are capped at the model maxima. The setters grow or shrink the
            // grid by the difference from the current count.
            _numRowsConf = new ConfInt("Number of Rows", Model.NumOfRows, 1, Model.MaxNumOfRows,
                ConfInt.Size.Byte,
                SetNumRows);
            _configuration.Add(_numRowsConf);

            _numColumnsConf = new ConfInt("Number of Columns", Model.NumOfColumns, 1, Model.MaxNumOfColumns,
                ConfInt.Size.Byte, SetNumColumns);
            _configuration.Add(_numColumnsConf);

            _autoLabelsList = new List<Tuple<int, string, SetBitDelegate>>();
            // A single flag at bit 0 toggles automatic labels; the field starts with all bits
            // cleared.
            _autoLabelsList.Add(new Tuple<int, string, SetBitDelegate>(0, "Auto Labels", SetAutoLabels));
            _autoLabelsConf = new ConfBits(_autoLabelsList, 0);
            _configuration.Add(_autoLabelsConf);

            // The label configuration text takes a length limit of 65536 and is written straight
            // to the model.
            _labelconf = new ConfString("Label Configuration", Model.LabelConfiguration, 65536,
                Model.SetLabelConfiguration);
            _configuration.Add(_labelconf);

            _attrList = new List<Tuple<int, string, SetBitDelegate>>();
            _attrList.Add(new Tuple<int, string, SetBitDelegate>(0, "Data Bold", Model.SetDataBold));
            _attrList.Add(new Tuple<int, string, SetBitDelegate>(1, "Data Italic", Model.SetDataItalic));
            _attrList.Add(new Tuple<int, string, SetBitDelegate>(2, "Label Bold", Model.SetLabelBold));
            _attrList.Add(new Tuple<int, string, SetBitDelegate>(3, "Label Italic", Model.SetLabelItalic));
            _attrConf = new ConfBits(_attrList, 0);
            _configuration.Add(_attrConf);

            // Both colors start from the model's current brushes and are written back through the
            // model's setters.
            _bgColorConf = new ConfColor("Background Color", Model.Background.Color, true, Model.SetBackground);
            _configuration.Add(_bgColorConf);

            _fgColorConf = new ConfColor("Foreground Color", Model.Foreground.Color, true, Model.SetForeground);
            _configuration.Add(_fgColorConf);

            // Each option carries a WPF HorizontalAlignment value as its payload, with ids 0 to 2.
            var left = new Tuple<uint, string, object>(0, "Left", HorizontalAlignment.Left);
            var center = new Tuple<uint, string, object>(1, "Center", HorizontalAlignment.Center);
            var right = new Tuple<uint, string, object>(2, "Right", HorizontalAlignment.Right);


            // Maps the model's current alignment to an option. Any value other than Left or Right,
            // for example Stretch, is shown as Center.
            var selectedData = center;
            if (Model.DataHorizontalAlignment == HorizontalAlignment.Left)
            {
                selectedData = left;
            }
            else if (Model.DataHorizontalAlignment == HorizontalAlignment.Right)
            {
                selectedData = right;
            }

            var selectedLabel = center;
            if (Model.LabelHorizontalAlignment == HorizontalAlignment.Left)
            {
                selectedLabel = left;
            }
            else if (Model.LabelHorizontalAlignment == HorizontalAlignment.Right)
            {
                selectedLabel = right;
            }

            
            // The label and data alignment selections share this one option list.
            var selOptions = new List<Tuple<uint, string, object>> {left, center, right};

            _labelHorizontalConf = new ConfSelection("Label Horizontal Alignment", selectedLabel,
                selOptions, Model.SetLabelHorizontalAlignment);
            _configuration.Add(_labelHorizontalConf);

            _dataHorizontalConf = new ConfSelection("Data Horizontal Alignment", selectedData,
                selOptions, Model.SetDataHorizontalAlignment);
            _configuration.Add(_dataHorizontalConf);


            // The five numeric values seed the standard placement that Parsing counts on top of
            // the specific fields. SetLocation is the callback that receives placement changes,
            // and the final string tags the element type.
            _conf = new ElementConfig(0, 0, 0, 200, 25, SetLocation,
                _configuration, dashboardId, elementId,
                "DB_TYPE_TABLE");
        }

        /// <summary>
        /// Called through bit 0 of the auto-labels field.
        /// </summary>
        public void SetAutoLabels(bool autoLabels)
        {
            Model.AutoLabels = autoLabels;
        }

        /// <summary>
        /// The table only receives data, so it offers no source endpoint.
        /// </summary>
        public DataVisualizerLib.UI.SourceUI GetSourceUI()
        {
            return null;
        }

        /// <summary>
        /// Returns the first sink that is not connected. If every sink is connected it returns the
        /// last one visited, and null if the grid holds none. The exact type check skips subclasses
        /// of SinkUI.
        /// </summary>
        public DataVisualizerLib.UI.SinkUI GetSinkUI()
        {
            DataVisualizerLib.UI.SinkUI first = null;
            foreach (var child in grid.Children)
            {
                if (child.GetType() != typeof(DataVisualizerLib.UI.SinkUI)) continue;
                first = child as DataVisualizerLib.UI.SinkUI;
                if (first != null && !first.IsConnected) return first;
            }
            return first;
        }

        /// <summary>
        /// Needs both "column" and "row" keys and couples the source to the sink named by AddCell;
        /// for example column 1, row 2 finds Sink_1_2. Returns false for missing keys, a null
        /// source or no matching sink.
        /// </summary>
        public bool ConnectSource(DataVisualizerLib.UI.SourceUI source, Dictionary<string, uint> parameters)
        {
            if (parameters == null || !parameters.ContainsKey("column") || !parameters.ContainsKey("row"))
                return false;
            foreach (var child in grid.Children)
            {
                if (child.GetType() != typeof(DataVisualizerLib.UI.SinkUI)) continue;
                var sink = child as DataVisualizerLib.UI.SinkUI;
                var column = parameters["column"];
                var row = parameters["row"];
                if (sink == null || sink.Name != string.Format("Sink_{0}_{1}", column, row) || source == null) continue;
                DataVisualizerLib.Endpoints.Coupler.Couple(source, sink);
                return true;
            }
            return false;
        }

        /// <summary>
        ///     Configuration of the element is updated.
        /// </summary>
        public void UpdateEditBoxes()
        {
            // The configuration panel is refreshed only when this element is the selected one,
            // while the resize update runs every time.
            if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
                _dashboard.ConfigSelect(this);
            _dashboard.UpdateResize(this);
        }

        /// <summary>
        ///     Update the standard configuration.
        /// </summary>
        public void UpdateStdConfig()
        {
            // Copies the live placement from the attached properties and the canvas size into
            // _conf. The uint casts drop fractions, so a left of 12.7 is stored as 12.
            _conf.Zindex = Panel.GetZIndex(this);
            _conf.Left = (uint) Canvas.GetLeft(this);
            _conf.Top = (uint) Canvas.GetTop(this);
            _conf.Width = (uint) canvas.Width;
            _conf.Height = (uint) canvas.Height;
        }

        /// <summary>
        ///     Return the configuration panel for the element
        /// </summary>
        /// <returns></returns>
        public UIElement GetConfig()
        {
            return _conf.GetPanel();
        }

        /// <summary>
        ///     Update params by the dashboard parameters.
        /// </summary>
        /// <param name="generalParameters">General parameters</param>
        /// <param name="specificParameters">Specific parameters</param>
        public void UpdateParams(List<byte> generalParameters, List<byte> specificParameters)
        {
            // Update the shared configuration field
            _conf.UpdateParams(generalParameters, specificParameters);
        }

        /// <summary>
        ///     Save the configuration of the element. For dashboard.
        /// </summary>
        /// <returns>String that represent the configuration</returns>
        public string Save()
        {
            return _conf.Save();
        }

        /// <summary>
        ///     Parsing configuration for the element.
        /// </summary>
        /// <param name="data">Configuration data</param>
        /// <returns>Return true if the configuration is done successfully</returns>
        public bool Parsing(string data, DashboardPanel dashboard)
        {
            // ElementConfig.Parsing continues from the count returned by the previous call, so
            // configuration may arrive over several calls. Parsing is finished only when the count
            // equals the fourteen specific fields plus five, which is 19. Until then false is
            // returned and the partial count is kept.
            _configCount = _conf.Parsing(data, _configCount);
            if (_configCount != _configuration.Count + 5)
                return false;
            // Reset so that the next load starts counting from zero.
            _configCount = 0;
            UpdateStdConfig();
            // Uses the dashboard passed in as a parameter, not the one stored at construction.
            dashboard.AddElementResizeWidth(this);
            return true;
        }


        /// <summary>
        ///     Set location of the element in the canvas.
        /// </summary>
        /// <param name="zindex">Z-index</param>
        /// <param name="left">Left</param>
        /// <param name="top">Top</param>
        public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
        {
            // Invoked through ElementConfig. A width or height of 0, or one equal to the current
            // canvas size, leaves that dimension unchanged.
            Panel.SetZIndex(this, zindex);
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            if (width > 0 && width != Model.CanvasWidth)
            {
                // The model splits the new total width into data and label widths. The results are
                // written back to the config fields so the edit boxes show them.
                Model.SetWidth(width);
                _conf.UpdateSpecificConfInt("Data Width", Model.DataWidth);
                _conf.UpdateSpecificConfInt("Label Width", Model.LabelWidth);
            }

            if (height > 0 && height != Model.CanvasHeight)
            {
                Model.SetHeight(height);
                // The model derives a new row height from the total height, and that value is
                // pushed into the Row Height field.
                _conf.UpdateSpecificConfInt("Row Height", (int)Model.RowHeight);
            }

            UpdateEditBoxes();
            
        }

        /// <summary>
        ///     Set Num-Rows for this control.
        /// </summary>
        /// <param name="rows">Number of rows.</param>
        public void SetNumRows(int rows)
        {
            // Growing adds the missing rows and shrinking removes rows from the bottom; for
            // example, 3 rows set to 1 removes rows 2 and then 1.
            if (rows == Model.NumOfRows)
                return;
            if (rows > Model.NumOfRows)
                AddRows(rows - Model.NumOfRows);
            else
                RemoveRows(Model.NumOfRows - rows);
            UpdateEditBoxes();
        }

        /// <summary>
        ///     Set Num-Columns for this control.
        /// </summary>
        /// <param name="columns">Number of columns.</param>
        public void SetNumColumns(int columns)
        {
            // Same pattern as SetNumRows, except that shrinking removes columns starting from the
            // rightmost.
            if (columns == Model.NumOfColumns)
                return;
            if (columns > Model.NumOfColumns)
                AddColumns(columns - Model.NumOfColumns);
            else
                RemoveColumns(Model.NumOfColumns - columns);
            UpdateEditBoxes();
        }

        /// <summary>
        ///     Set Z-Index of the control.
        /// </summary>
        /// <param name="zindex">Z-Index</param>
        public void SetZIndex(int zindex)
        {
            Panel.SetZIndex(this, zindex);
        }
        
        /// <summary>
        /// Non-positive values are ignored. After the model recomputes its canvas width, the stored
        /// element width is updated to match, so Save reflects the new size.
        /// </summary>
        public void SetDataWidth(int px)
        {
            if (px <= 0) return;
            Model.SetDataWidth(px);
            _conf.Width = (uint) (Model.CanvasWidth);
            UpdateEditBoxes();
        }
        
        public void SetLabelWidth(int px)
        {
            if (px <= 0) return;
            // Same as SetDataWidth, but changes the label part of each column.
            Model.SetLabelWidth(px);
            _conf.Width = (uint)(Model.CanvasWidth);
            UpdateEditBoxes();
        }
        
        public void SetRowHeight(int px)
        {
            if (px <= 0) return;
            // The stored element height follows the canvas height the model derives from the new
            // row height.
            Model.SetRowHeight(px);
            _conf.Height = (uint)(Model.CanvasHeight);
            UpdateEditBoxes();
        }

        /// <summary>
        /// These getters return the values held in _conf, which can lag behind the live placement
        /// until UpdateStdConfig or one of the size setters refreshes them.
        /// </summary>
        public uint GetConfigTop()
        {
            return _conf.Top;
        }

        public uint GetConfigLeft()
        {
            return _conf.Left;
        }

        public uint GetConfigWidth()
        {
            return _conf.Width;
        }

        public uint GetConfigHeight()
        {
            return _conf.Height;
        }
        
        /// <summary>
        ///     Set the width of the table.
        /// </summary>
        /// <param name="px">Pixels</param>
        public void SetWidth(double px)
        {
            // Unlike SetDataWidth, this takes a total width, lets the model split it, and pushes
            // both derived widths into the config fields.
            if (px <= 0d) return;
            Model.SetWidth(px);
            _conf.UpdateSpecificConfInt("Data Width", Model.DataWidth);

            _conf.UpdateSpecificConfInt("Label Width", Model.LabelWidth);

            UpdateEditBoxes();
        }

        public double GetWidth()
        {
            // Returns the live canvas size, which is bound to the model.
            return canvas.Width;
        }

        public double GetHeight()
        {
            return canvas.Height;
        }

        private void AddColumns(int columns)
        {
            // Clamps the request so the total never exceeds MaxNumOfColumns; for example, with 9
            // of 10 present, a request for 3 adds only 1. The model grows first because AddCell
            // binds to Model.Cells[column][row], which must already exist.
            if (columns + Model.NumOfColumns > Model.MaxNumOfColumns)
                columns = Model.MaxNumOfColumns - Model.NumOfColumns;
            var oldCount = Model.NumOfColumns;
            Model.AddColumns(columns);
            for (var i = oldCount; i < Model.NumOfColumns; i++)
            {
                // Each logical column takes two auto-sized grid columns, one for the label and one
                // for the data.
                var lcd = new ColumnDefinition {Width = GridLength.Auto};
                var dcd = new ColumnDefinition {Width = GridLength.Auto};
                grid.ColumnDefinitions.Add(lcd);
                grid.ColumnDefinitions.Add(dcd);
                // Cells are built here only for rows already in the model; AddRows fills in the
                // cells of rows added later.
                for (var j = 0; j < Model.NumOfRows; j++)
                    AddCell(i, j);
            }
        }

        private void RemoveColumns(int columns)
        {
            // Works from the rightmost column inward and removes the definition at 2i+1 before the
            // one at 2i, so the lower index stays valid. For 3 columns minus 2, definitions 5, 4,
            // 3 and 2 are removed, leaving 0 and 1. The model shrinks last because the loop bounds
            // read Model.NumOfColumns.
            if (columns > Model.NumOfColumns)
                columns = Model.NumOfColumns;
            for (var i = Model.NumOfColumns - 1; i >= Model.NumOfColumns - columns; i--)
            {
                grid.ColumnDefinitions.RemoveAt(i*2 + 1);
                grid.ColumnDefinitions.RemoveAt(i*2);
                for (var j = Model.NumOfRows - 1; j >= 0; j--)
                    RemoveCell(i, j);
            }
            Model.RemoveColumns(columns);
        }

        private void AddRows(int rows)
        {
            // Uses the same clamp and the same model-first order as AddColumns. Each new row gets
            // one row definition and one cell per existing column.
            if (rows + Model.NumOfRows > Model.MaxNumOfRows)
                rows = Model.MaxNumOfRows - Model.NumOfRows;
            var oldCount = Model.NumOfRows;
            Model.AddRows(rows);
            for (var i = oldCount; i < Model.NumOfRows; i++)
            {
                var rd = new RowDefinition {Height = GridLength.Auto};
                grid.RowDefinitions.Add(rd);
                for (var j = 0; j < Model.NumOfColumns; j++)
                    AddCell(j, i);
            }
        }

        private void RemoveRows(int rows)
        {
            // Removes rows from the last one upward. The model count is reduced only after the
            // loop, because the loop depends on it.
            if (rows > Model.NumOfRows)
                rows = Model.NumOfRows;
            for (var i = Model.NumOfRows - 1; i >= Model.NumOfRows - rows; i--)
            {
                grid.RowDefinitions.RemoveAt(i);
                for (var j = Model.NumOfColumns - 1; j >= 0; j--)
                    RemoveCell(j, i);
            }
            Model.RemoveRows(rows);
        }

        private void AddCell(int column, int row)
        {
            // Builds the three elements of one cell: a label, a data label and a sink. Table-wide
            // looks come from the model, while per-cell content, borders, visibility and grid
            // column come from the cell object.
            var label = new Label();
            var data = new Label();
            var sinkUi = new DataVisualizerLib.UI.SinkUI();

            // The names carry the column and row, but RemoveCell does not use them; it matches on
            // the attached grid positions instead.
            label.Name = string.Format("Label_{0}_{1}", column, row);
            label.SetBinding(WidthProperty, CreateTablePropertyBinding("LabelWidth"));
            label.SetBinding(HeightProperty, CreateTablePropertyBinding("RowHeight"));
            label.SetBinding(HorizontalContentAlignmentProperty, CreateTablePropertyBinding("LabelHorizontalAlignment"));
            label.VerticalContentAlignment = VerticalAlignment.Center;
            label.SetBinding(ForegroundProperty, CreateTablePropertyBinding("Foreground"));
            label.SetBinding(BorderBrushProperty, CreateTablePropertyBinding("Foreground"));
            label.SetBinding(BorderThicknessProperty, CreateCellPropertyBinding(column, row, "LabelBorderThickness"));
            label.SetBinding(ContentProperty, CreateCellPropertyBinding(column, row, "Label"));
            label.SetBinding(BackgroundProperty, CreateTablePropertyBinding("Background"));
            label.SetBinding(FontWeightProperty, CreateTablePropertyBinding("LabelBold"));
            label.SetBinding(FontStyleProperty, CreateTablePropertyBinding("LabelItalic"));
            label.SetBinding(FontSizeProperty, CreateTablePropertyBinding("LabelFontSize"));
            label.SetBinding(VisibilityProperty, CreateCellPropertyBinding(column, row, "LabelVisibility"));
            label.SetBinding(Grid.ColumnProperty, CreateCellPropertyBinding(column, row, "LabelGridColumn"));
            label.SetBinding(Grid.RowProperty, CreateCellPropertyBinding(column, row, "Row"));

            data.Name = string.Format("Data_{0}_{1}", column, row);
            data.SetBinding(WidthProperty, CreateTablePropertyBinding("DataWidth"));
            data.SetBinding(HeightProperty, CreateTablePropertyBinding("RowHeight"));
            data.SetBinding(HorizontalContentAlignmentProperty, CreateTablePropertyBinding("DataHorizontalAlignment"));
            data.VerticalContentAlignment = VerticalAlignment.Center;
            data.SetBinding(BorderBrushProperty, CreateTablePropertyBinding("Foreground"));
            data.SetBinding(ContentProperty, CreateCellPropertyBinding(column, row, "Data"));
            data.SetBinding(BorderThicknessProperty, CreateCellPropertyBinding(column, row, "DataBorderThickness"));
            data.SetBinding(Grid.ColumnProperty, CreateCellPropertyBinding(column, row, "DataGridColumn"));
            data.SetBinding(Grid.RowProperty, CreateCellPropertyBinding(column, row, "Row"));
            data.SetBinding(ForegroundProperty, CreateTablePropertyBinding("Foreground"));
            data.SetBinding(BackgroundProperty, CreateTablePropertyBinding("Background"));
            data.SetBinding(FontWeightProperty, CreateTablePropertyBinding("DataBold"));
            data.SetBinding(FontStyleProperty, CreateTablePropertyBinding("DataItalic"));
            data.SetBinding(FontSizeProperty, CreateTablePropertyBinding("DataFontSize"));
            data.SetBinding(VisibilityProperty, CreateCellPropertyBinding(column, row, "DataVisibility"));

            data.Padding = new Thickness(1d);
            // ConnectSource finds the sink by this name.
            sinkUi.Name = string.Format("Sink_{0}_{1}", column, row);
            sinkUi.SinkName = string.Format("Input_{0}_{1}", column, row);
            sinkUi.Type = DataVisualizerLib.Endpoints.EndpointType.All;
            sinkUi.HorizontalAlignment = HorizontalAlignment.Left;
            // The binding to DataGridColumn below replaces this literal column. The row stays a
            // fixed value, which RemoveCell matches on.
            sinkUi.SetValue(Grid.ColumnProperty, column*2);
            sinkUi.SetValue(Grid.RowProperty, row);
            // Data arriving at this sink is handed to the reader the model keeps for this cell.
            sinkUi.RegisterReader(Model.GetReader(column, row));
            sinkUi.SetBinding(Grid.ColumnProperty, CreateCellPropertyBinding(column, row, "DataGridColumn"));
            sinkUi.SetBinding(VisibilityProperty, CreateCellPropertyBinding(column, row, "SinkVisibility"));

            grid.Children.Add(label);
            grid.Children.Add(data);
            grid.Children.Add(sinkUi);
        }

        /// <summary>
        /// Sets the cell object as the explicit source, so it must exist in Model.Cells before the
        /// binding is created.
        /// </summary>
        private Binding CreateCellPropertyBinding(int column, int row, string propertyPath)
        {
            var newPropertyBinding = new Binding();
            newPropertyBinding.Path = new PropertyPath(propertyPath);
            newPropertyBinding.Source = Model.Cells[column][row];
            return newPropertyBinding;
        }

        private Binding CreateTablePropertyBinding(string propertyPath)
        {
            var newPropertyBinding = new Binding
            {
                Path = new PropertyPath(propertyPath),
                Source = Model
            };
            return newPropertyBinding;
        }

        private void RemoveCell(int column, int row)
        {
            var toRemove = new List<UIElement>();
            // Picks children whose grid column is 2*column or 2*column+1 and whose row equals row,
            // comparing them as strings; for column 1, row 0 that means grid columns 2 or 3 in row
            // 0.
            foreach (UIElement child in grid.Children)
            {
                if ((child.GetValue(Grid.ColumnProperty).ToString() != (column*2 + 1).ToString()
                     && child.GetValue(Grid.ColumnProperty).ToString() != (column*2).ToString()))
                    continue;
                if (child.GetValue(Grid.RowProperty).ToString() == row.ToString())
                    toRemove.Add(child);
            }
            // Removal waits until the scan is done, because changing Children while enumerating it
            // would throw.
            foreach (var child in toRemove)
                grid.Children.Remove(child);
        }

        public void EndpointVisible(bool visible)
        {
            // Passes sink visibility to the model, which the cells' SinkVisibility bindings read
            // from.
            Model.SetEndpointVisibility(visible);
        }
        
        /// <summary>
        ///     Set the height of the table.
        /// </summary>
        /// <param name="px">Pixels</param>
        public void SetHeight(double px)
        {
            // Non-positive heights are ignored, but the edit boxes are refreshed either way.
            if (px > 0d)
            {
                Model.SetHeight(px);
                _conf.UpdateSpecificConfInt("Row Height", (int)Model.RowHeight);
            }
            UpdateEditBoxes();
        }

        public uint GetId()
        {
            return _conf.GetId();
        }

        public void CleanUp()
        {
        }
    }
}
