/*
 * Collects timestamped debug records from a DGI device through one subscription and routes them to
 * visualizer sources. The PC, stack monitor, OCD message and sleep streams each get a packet
 * buffer, and each user-defined memory watch gets its own source and sink. A modal configuration
 * window edits which streams are enabled and which addresses are watched. On OK it rebuilds the
 * index-aligned SourceUi/SinkUi lists, starts or stops StudioHelper polling as needed and notifies
 * the registered endpoint listener. Start allocates buffers and enables debug on the device,
 * SetRunning launches the pollers once started, Poll decodes five-byte id/value records into Parse
 * to fill the buffers, Broadcast pushes and clears them, and Stop tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Devices.DGI.Subscriptions.Debug;
using DataVisualizerLib.UI;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.Utils;

namespace DataVisualizerLib.Devices.DGI.Subscriptions
{
    ///////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// DGI CODE PROFILING SUBSCRIPTION CLASS
    /// </summary>
    /// <remarks>
    /// This is responsible for the following
    ///     - Collection of timestamped debugging subscription results
    ///     - Management of user data sources and sinks
    /// </remarks>
    internal class DgiSubscriptionDebug : DgiSubscription
    {
        /// <summary>Delegate function which can be set by visualizer</summary>
        private EndpointUpdateDelegate _endpointUpdate;

        /// <summary>Constant Name of this subscription</summary>
        private const string SubscriptionName = "Code Profiling";

        /// <summary>
        /// Record ids carried in the first byte of each five-byte record; Parse compares the
        /// incoming id against these, treats 0xFF as a configuration record, and hands any other id
        /// to the data watches whose Id matches.
        /// </summary>
        private enum DGIDebugID
        {
            PC = 0,
            SP = 1,
            SLEEP = 2,
            PRINTF = 5,
            SRAM_START = 20
        }

        #region Variables
        /// <summary>Buffer to capture PC data packets</summary>
        private List<Packet> _PCBuffer;
        /// <summary>Buffer to capture SP data packets</summary>
        private List<Packet> _SPBuffer;
        /// <summary>Buffer to capture OCD Message data packets</summary>
        private List<Packet> _OCDMBuffer;
        /// <summary>Buffer to capture SLEEP data packets</summary>
        private List<Packet> _SleepBuffer;

        /// <summary>Source For PC Packets</summary>
        private SourceUI _PCSource;
        /// <summary>Source For SP Packets</summary>
        private SourceUI _SPSource;
        /// <summary>Source For OCD Message Packets</summary>
        private SourceUI _OCDMSource;
        /// <summary>Source For Sleep Packets</summary>
        private SourceUI _SleepSource;

        /// <summary>Reference To Main Application</summary>
        private MainControl _app;

        /// <summary>Number Of ID-Time-Data Triplets</summary>
        private int _size;
        /// <summary>Buffer for time id triplets</summary>
        private UInt64[] _timeBuf;
        /// <summary>Buffer for byte id triplets</summary>
        private byte[] _byteBuf;

        /// <summary>Scaling to make code profiling timestamps same scale as Visualizer. 
        ///          They tend to drift over time</summary>
        private double _timeScaling = 1;
        /// <summary> List of added Data Watch locations</summary>
        private List<DataWatchInstance> _dataWatchList;
        /// <summary> List of added Data Watch sources </summary>
        private List<SourceUI> _dataSourceList;

        /// <summary> Is the code location collection running</summary>
        private bool _pcIsRunning;
        /// <summary> Should we attempt to start code location collection</summary>
        private bool _pcEnable = true;
        /// <summary> Should we attempt to start any Data Watch</summary>
        private bool _dataEnable;

        /// <summary> Should we attempt to start stack pointer collection </summary>
        private bool _spEnable;
        /// <summary> Is the Stack Pointer Monitoring Running</summary>
        private bool _spIsRunning;

        /// <summary> Should we attempt to start AVR OCD message collection </summary>
        private bool _ocdMessageEnable;
        /// <summary> Is the AVR OCD message Monitoring Running</summary>
        private bool _ocdMessageIsRunning;

        /// <summary> Should we attempt to start sleep mode tracking collection </summary>
        private bool _sleepMonitorEnable;
        /// <summary> Is the sleep mode collection Running</summary>
        private bool _sleepMonitorIsRunning;

        /// <summary> Cache to see if device is started</summary>
        private bool _isRunning;

        /// <summary> Handle to the DGI device</summary>
        private uint _hndl;

        /// <summary> The separate configuration button window</summary>
        private Window CustomConfigWindow;

        /// <summary>
        /// Check boxes and the watch panel are kept as fields so the OK handler can read the user's
        /// choices after the window was built in OpenCustomConfigWindow.
        /// </summary>
        private CheckBox _pcEnableBox;
        private CheckBox _spEnableBox;
        private CheckBox _ocdMessageEnableBox;
        private CheckBox _sleepMonitorEnableBox;
        private StackPanel _dataPanel;
        #endregion

        /// <summary>
        /// The CTOR
        /// </summary>
        public DgiSubscriptionDebug(uint hndl, MainControl app)
            : base(hndl)
        {
            // _hndl is kept separately for Send, while the DGI calls elsewhere use _dgiHndl.
            _app = app;
            _hndl = hndl;

            //setup
            ForceTag = true;
            // Name is also used to build the configuration window title, e.g. "Code Profiling
            // Configuration".
            Name = SubscriptionName;
            // 80 is the same interface id that Send passes to interface_write_data and that Parse
            // passes when it reads the device configuration table.
            SubscriptionId = 80;
            Health = 0;
            // The code location source exists from construction because _pcEnable starts true; the
            // other fixed sources are only created when enabled through the configuration window.
            SourceUi = new List<SourceUI>()
            {                
                new SourceUI()
                {
                    SourceName = "Code Profiling Output",
                    Type = EndpointType.UInt32,
                    SourceTag = "Code Location"
                },
            };

            // SinkUi is kept index-aligned with SourceUi: entry i is the sink paired with source
            // i. The null pairs with the code location source so every insert or removal can touch
            // both lists at the same index.
            SinkUi = new List<SinkUI>() { null };
            // A direct reference used by Broadcast; OkButton_Click replaces it when the source is
            // re-created and sets it to null when the source is removed.
            _PCSource = SourceUi[0];
            // _dataSourceList is created here but nothing else in this class reads or fills it.
            _dataSourceList = new List<SourceUI>();

            // Watch list shared with Parse, Broadcast and the pollers; every access that iterates
            // or mutates it takes a lock on the list itself.
            _dataWatchList = new List<DataWatchInstance>();
            // Each raise of the base class CustomConfig event builds a fresh modal window.
            CustomConfig += OpenCustomConfigWindow;
        }

        /// <summary>
        /// This function allows visualizer to register a call to fire during data collection.
        /// It is called when the connected endpoints are updated and the updates should be recorded for playback
        /// </summary>
        /// <param name="endpointUpdateCall">A function to call during data processing if endpoints are modified</param>
        public override void RegisterEndpointListener(EndpointUpdateDelegate endpointUpdateCall)
        {
            // Uses += so several listeners can be combined into one multicast delegate, which is
            // invoked after any change to the endpoint lists.
            _endpointUpdate += endpointUpdateCall;
        }

        /// <summary>
        /// Custom Config should produce a pop-up window.
        /// This will do so while referencing member variables buttons and panels for logic
        /// </summary>
        private void OpenCustomConfigWindow()
        {
            // open up the config window
            CustomConfigWindow = new Window();
            // With the constant name this gives "Code Profiling Configuration"; the hidden block
            // below reuses this title text.
            CustomConfigWindow.Title = Name + " Configuration";
            CustomConfigWindow.ResizeMode = ResizeMode.NoResize;
            // SizeToContent lets the window grow to fit the grid and the watch rows, which matters
            // because the watch panel has a row per configured address.
            CustomConfigWindow.SizeToContent = SizeToContent.WidthAndHeight;

            // set the layout
            var outerConfigPanel = new StackPanel();
            outerConfigPanel.Orientation = Orientation.Vertical;

            // Column 0 holds the labels at Auto width and column 1 the check boxes taking the
            // remaining space.
            var configPanel = new Grid();
            configPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            configPanel.ColumnDefinitions.Add(new ColumnDefinition());
            outerConfigPanel.Children.Add(configPanel);

            //ROW ONE
            configPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // These Windows Forms system metrics feed only the left margin of the hidden title
            // block below.
            var borderSize = System.Windows.Forms.SystemInformation.MenuBarButtonSize;
            var iconSize = System.Windows.Forms.SystemInformation.IconSize;
            var thinSize = System.Windows.Forms.SystemInformation.BorderSize;

            // A Hidden element still takes part in WPF layout, so this invisible block makes the
            // Auto column at least as wide as the title text plus the margin. Its zero height
            // keeps it from adding to row 0's height.
            var label = new TextBlock
            {
                Text = CustomConfigWindow.Title,
                Visibility = Visibility.Hidden,
                Height = 0,
                Margin = new Thickness(borderSize.Width + iconSize.Width + thinSize.Width * 2, 0, 0, 0)
            };
            Grid.SetRow(label, 0);
            Grid.SetColumn(label, 0);
            configPanel.Children.Add(label);

            //ROW TWO
            configPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The ROW comments count the hidden block as row one, but the grid indices actually
            // used are 0 to 3, with the code location option sharing row 0 with the hidden block.
            var yawLabel = new Label
            {
                Content = "Enable Code Location",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3)
            };
            Grid.SetRow(yawLabel, 0);
            Grid.SetColumn(yawLabel, 0);
            configPanel.Children.Add(yawLabel);

            // Each check box starts from the current enable flag; the flags change only in
            // OkButton_Click, so Cancel or closing the window leaves them untouched.
            _pcEnableBox = new CheckBox
            {
                IsChecked = _pcEnable,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3)
            };
            Grid.SetRow(_pcEnableBox, 0);
            Grid.SetColumn(_pcEnableBox, 1);
            configPanel.Children.Add(_pcEnableBox);

            //ROW THREE
            configPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var pitchLabel = new Label
            {
                Content = "Enable Stack Monitor",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3)
            };
            Grid.SetRow(pitchLabel, 1);
            Grid.SetColumn(pitchLabel, 0);
            configPanel.Children.Add(pitchLabel);

            _spEnableBox = new CheckBox
            {
                IsChecked = _spEnable,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3)
            };
            Grid.SetRow(_spEnableBox, 1);
            Grid.SetColumn(_spEnableBox, 1);
            configPanel.Children.Add(_spEnableBox);

            //ROW FOUR
            configPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rollLabel = new Label
            {
                Content = "AVR OCD messaging",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3)
            };
            Grid.SetRow(rollLabel, 2);
            Grid.SetColumn(rollLabel, 0);
            configPanel.Children.Add(rollLabel);

            _ocdMessageEnableBox = new CheckBox
            {
                IsChecked = _ocdMessageEnable,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3)
            };
            Grid.SetRow(_ocdMessageEnableBox, 2);
            Grid.SetColumn(_ocdMessageEnableBox, 1);
            configPanel.Children.Add(_ocdMessageEnableBox);

            //ROW FIVE
            configPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var sleepMonitorLabel = new Label
            {
                Content = "AVR sleep monitor",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3)
            };
            Grid.SetRow(sleepMonitorLabel, 3);
            Grid.SetColumn(sleepMonitorLabel, 0);
            configPanel.Children.Add(sleepMonitorLabel);

            _sleepMonitorEnableBox = new CheckBox
            {
                IsChecked = _sleepMonitorEnable,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3)
            };
            Grid.SetRow(_sleepMonitorEnableBox, 3);
            Grid.SetColumn(_sleepMonitorEnableBox, 1);
            configPanel.Children.Add(_sleepMonitorEnableBox);

            // The watch panel is created and added before UpdateDataPanel runs, since that method
            // clears and refills _dataPanel and needs it assigned.
            _dataPanel = new StackPanel();
            _dataPanel.Orientation = Orientation.Vertical;
            outerConfigPanel.Children.Add(_dataPanel);
            UpdateDataPanel();

            var addDataButton = new Button();
            addDataButton.Content = "Add Memory Location";
            // Adding or deleting a memory location changes the watch list and endpoint lists
            // immediately, not on OK; OK only re-reads the address and type fields of existing
            // rows.
            addDataButton.Click += new RoutedEventHandler(addDataWatchButton_Click);
            addDataButton.HorizontalAlignment = HorizontalAlignment.Left;
            addDataButton.Margin = new Thickness(3);
            outerConfigPanel.Children.Add(addDataButton);

            var buttonPanel = new StackPanel();
            buttonPanel.HorizontalAlignment = HorizontalAlignment.Center;
            buttonPanel.Orientation = Orientation.Horizontal;
            // OK applies the check boxes and watch row contents and closes the window; Cancel just
            // closes it.
            var okButton = new Button();
            okButton.Content = "OK";
            okButton.Click += OkButton_Click;
            okButton.Margin = new Thickness(3);
            buttonPanel.Children.Add(okButton);
            var cancelButton = new Button();
            cancelButton.Content = "Cancel";
            cancelButton.Click += CancelButton_Click;
            cancelButton.Margin = new Thickness(3);
            buttonPanel.Children.Add(cancelButton);
            outerConfigPanel.Children.Add(buttonPanel);

            CustomConfigWindow.Content = outerConfigPanel;

            // ShowDialog blocks until one of the button handlers closes the window or the user
            // closes it from the title bar.
            CustomConfigWindow.ShowDialog();
        }

        /// <summary>
        /// Updates the UI panel containing the data watch configuration
        /// </summary>
        public void UpdateDataPanel()
        {
            // Inner row panels are emptied first, then the outer panel, so the old controls are
            // detached before the rows are rebuilt.
            foreach (var child in _dataPanel.Children)
            {
                var panel = child as StackPanel;
                if (panel != null)
                {
                    panel.Children.Clear();
                }
            }
            _dataPanel.Children.Clear();

            // Locked because Parse and Broadcast iterate the same list.
            lock (_dataWatchList)
            {
                foreach (var data in _dataWatchList)
                {
                    var panel = new StackPanel();

                    var addressBox = new TextBox();
                    addressBox.Margin = new Thickness(3);
                    addressBox.Width = 150;
                    // Address is shown as 0x plus eight upper-case hex digits, e.g. 256 becomes
                    // "0x00000100"; OkButton_Click parses this text back.
                    addressBox.Text = "0x" + data.Address.ToString("X8");
                    addressBox.Tag = data;

                    // Tagging the combo box and the other row controls with the watch ties each
                    // row back to its DataWatchInstance by reference.
                    var typeBox = new ComboBox();
                    typeBox.Margin = new Thickness(3);
                    typeBox.Width = 75;
                    typeBox.Tag = data;

                    var uint32Item = new ComboBoxItem();
                    uint32Item.Content = "uint32";
                    uint32Item.Tag = EndpointType.UInt32;

                    var int32Item = new ComboBoxItem();
                    int32Item.Content = "int32";
                    int32Item.Tag = EndpointType.Int32;

                    var uint16Item = new ComboBoxItem();
                    uint16Item.Content = "uint16";
                    uint16Item.Tag = EndpointType.UInt16;

                    var int16Item = new ComboBoxItem();
                    int16Item.Content = "int16";
                    int16Item.Tag = EndpointType.Int16;

                    var uint8Item = new ComboBoxItem();
                    uint8Item.Content = "uint8";
                    uint8Item.Tag = EndpointType.UInt8;

                    var int8Item = new ComboBoxItem();
                    int8Item.Content = "int8";
                    int8Item.Tag = EndpointType.Int8;

                    var floatItem = new ComboBoxItem();
                    floatItem.Content = "float";
                    floatItem.Tag = EndpointType.Float;

                    // The list offers uint32, int32 and float; each item's Tag is the EndpointType
                    // that OkButton_Click passes to SetEndpointType.
                    typeBox.Items.Add(uint32Item);
                    typeBox.Items.Add(int32Item);
                    typeBox.Items.Add(floatItem);

                    // Selects the item whose Tag equals the watch's current type; if the watch
                    // holds a type not in the list, nothing is selected.
                    foreach (ComboBoxItem item in typeBox.Items)
                    {
                        if (item.Tag.Equals(data.GetEndpointType()))
                        {
                            typeBox.SelectedItem = item;
                        }
                    }

                    var deleteButton = new Button();
                    deleteButton.Content = "Delete";
                    deleteButton.Margin = new Thickness(3);
                    deleteButton.Click += deleteDataWatchButton_Click;
                    deleteButton.Tag = data;

                    // Child order is relied on elsewhere: index 0 is the address TextBox and index
                    // 1 the type ComboBox, which the delete and OK handlers cast by position.
                    panel.Orientation = Orientation.Horizontal;
                    panel.Children.Add(addressBox);
                    panel.Children.Add(typeBox);
                    panel.Children.Add(deleteButton);

                    _dataPanel.Children.Add(panel);
                }
            }
        }

        /// <summary>
        /// This function handles formatting commands to DGI
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="length"></param>
        private void Send(byte[] buffer, uint length)
        {
            // The length is narrowed to int for the native call, which takes it by reference.
            int tlength = (int)length;
            // Writes are dropped silently until Start has set _isStarted, so watches registered
            // before Start send nothing.
            if (!_isStarted)
            {
                return;
            }
            // Sends on interface id 80, matching SubscriptionId.
            DgiLib.interface_write_data(_hndl, 80, buffer, ref tlength);
        }

        /// <summary>
        /// This functions appends a data watch instance to the Stack Panel
        /// </summary>
        /// <param name="dataWatch">The data watch to append</param>
        private void appendDataWatch(DataWatchInstance dataWatch)
        {
            // Builds the same row layout as UpdateDataPanel for a single new watch, appending it
            // to the end of _dataPanel.
            var panel = new StackPanel();

            var addressBox = new TextBox();
            addressBox.Margin = new Thickness(3);
            addressBox.Width = 150;
            addressBox.Text = "0x" + dataWatch.Address.ToString("X8");
            addressBox.Tag = dataWatch;

            var typeBox = new ComboBox();
            typeBox.Margin = new Thickness(3);
            typeBox.Width = 75;
            typeBox.Tag = dataWatch;

            var uint32Item = new ComboBoxItem();
            uint32Item.Content = "uint32";
            uint32Item.Tag = EndpointType.UInt32;

            var int32Item = new ComboBoxItem();
            int32Item.Content = "int32";
            int32Item.Tag = EndpointType.Int32;

            var uint16Item = new ComboBoxItem();
            uint16Item.Content = "uint16";
            uint16Item.Tag = EndpointType.UInt16;

            var int16Item = new ComboBoxItem();
            int16Item.Content = "int16";
            int16Item.Tag = EndpointType.Int16;

            var uint8Item = new ComboBoxItem();
            uint8Item.Content = "uint8";
            uint8Item.Tag = EndpointType.UInt8;

            var int8Item = new ComboBoxItem();
            int8Item.Content = "int8";
            int8Item.Tag = EndpointType.Int8;

            var floatItem = new ComboBoxItem();
            floatItem.Content = "float";
            floatItem.Tag = EndpointType.Float;

            typeBox.Items.Add(uint32Item);
            typeBox.Items.Add(int32Item);
            typeBox.Items.Add(floatItem);

            // A new watch defaults to uint32 in the UI rather than reading the watch's own type.
            typeBox.SelectedItem = uint32Item;

            var deleteButton = new Button();
            deleteButton.Content = "Delete";
            deleteButton.Margin = new Thickness(3);
            deleteButton.Click += deleteDataWatchButton_Click;
            deleteButton.Tag = dataWatch;

            panel.Orientation = Orientation.Horizontal;
            panel.Children.Add(addressBox);
            panel.Children.Add(typeBox);
            panel.Children.Add(deleteButton);

            _dataPanel.Children.Add(panel);
        }

        /// <summary>
        /// Callback for each instances delete button
        /// </summary>
        /// <param name="sender">input</param>
        /// <param name="e">args</param>
        private void deleteDataWatchButton_Click(object sender, RoutedEventArgs e)
        {
            // The delete button's Tag carries the watch, set when the row was built.
            var button = sender as Button;
            if (button != null)
            {
                var dataWatch = button.Tag as DataWatchInstance;
                if (dataWatch == null)
                {
                    //invalid object
                    return;
                }

                StackPanel toRemove = null;
                // Every child of _dataPanel is a row StackPanel, so the typed foreach cast holds;
                // the row is found by reference equality between the TextBox Tag and the watch.
                foreach (StackPanel panel in _dataPanel.Children)
                {
                    if (((TextBox)panel.Children[0]).Tag == dataWatch)
                    {
                        toRemove = panel;
                    }
                }
                if (toRemove != null)
                {
                    _dataPanel.Children.Remove(toRemove);
                }

                // Endpoints are removed before the watch leaves the list, and polling is stopped
                // afterwards using the watch's current Address and Length.
                removeDataWatchEndpoint(dataWatch);
                lock (_dataWatchList)
                {
                    _dataWatchList.Remove(dataWatch);
                }

                // Only a running watch has active Studio data polling to stop.
                if (dataWatch.IsRunning())
                {
                    StudioHelper.StudioStopDataPolling(dataWatch.Address, dataWatch.Length);
                    dataWatch.Stop();
                }
            }

            // _dataEnable tracks whether any watch exists; StartPollers skips data polling when it
            // is false. The listener is notified even if sender was not a button.
            _dataEnable = _dataWatchList.Count != 0;
            if (_endpointUpdate != null)
            {
                _endpointUpdate();
            }
        }

        /// <summary>
        /// Callback for Add data watch button
        /// </summary>
        /// <param name="sender">input</param>
        /// <param name="e">args</param>
        private void addDataWatchButton_Click(object sender, RoutedEventArgs e)
        {
            // A new watch is added at once, with whatever default address and length
            // DataWatchInstance gives it; OK later fills in the parsed address and a length of 1.
            var dataWatch = new DataWatchInstance();
            // Gives the watch this class's Send so it can write to the device through interface
            // 80.
            dataWatch.RegisterSender(Send);

            lock (_dataWatchList)
            {
                _dataWatchList.Add(dataWatch);
            }

            // Source and sink are appended at the end of the endpoint lists, after the fixed
            // sources that OK inserts at index 0 or 1.
            addDataWatchEndpoint(dataWatch);
            appendDataWatch(dataWatch);

            _dataEnable = _dataWatchList.Count != 0;
            if (_endpointUpdate != null)
            {
                _endpointUpdate();
            }
        }

        /// <summary>
        /// Removes a data watch instance locally
        /// </summary>
        /// <param name="dataWatch">Instance to remove</param>
        private void removeDataWatchEndpoint(DataWatchInstance dataWatch)
        {
            // Finds the first index where either the watch's source or its sink sits, and removes
            // that index from both lists to keep them aligned. If neither is found, nothing
            // changes.
            int sourceIndex = -1;
            for (int i = 0; i < SourceUi.Count; ++i)
            {
                // SinkUi[i] is indexed with SourceUi's bounds, which relies on the two lists
                // having the same length.
                if ((SourceUi[i] != null && SourceUi[i].Equals(dataWatch.GetSource()))
                    || (SinkUi[i] != null && SinkUi[i].Equals(dataWatch.GetSink())))
                {
                    sourceIndex = i;
                    break;
                }
            }
            if (sourceIndex != -1)
            {
                SourceUi.RemoveAt(sourceIndex);
                SinkUi.RemoveAt(sourceIndex);
            }
        }

        /// <summary>
        /// Adds a data watch instance locally
        /// </summary>
        /// <param name="dataWatch">Instance to add</param>
        private void addDataWatchEndpoint(DataWatchInstance dataWatch)
        {
            // Appends source and sink together so they share one index.
            SourceUi.Add(dataWatch.GetSource());
            SinkUi.Add(dataWatch.GetSink());
        }

        /// <summary>
        /// Handles the ok button click and reconfigures
        /// variables based on the users settings
        /// </summary>
        /// <param name="sender">The box clicked</param>
        /// <param name="e">Event Arguments</param>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true treats an indeterminate state
            // as unchecked.
            this._pcEnable = _pcEnableBox.IsChecked == true;
            if (_pcEnable)
            {
                // The source is inserted only when missing, so pressing OK repeatedly does not
                // duplicate it.
                if (!SourceUi.Any(source => source.SourceTag == "Code Location"))
                {
                    //We need to add the source
                    SourceUi.Insert(0, new SourceUI()
                    {
                        SourceName = "Code Profiling Output",
                        Type = EndpointType.UInt32,
                        SourceTag = "Code Location"
                    });
                    // Code location always goes to index 0, with a null sink to keep SinkUi
                    // aligned.
                    SinkUi.Insert(0, null);
                    _PCSource = SourceUi[0];
                }
            }
            else
            {
                //We need to remove the endpoint
                int toRemove = -1;
                // The loop does not break, so if several entries carry the tag the last one is
                // removed.
                for (int i = 0; i < SourceUi.Count; ++i)
                {
                    if (SourceUi[i].SourceTag == "Code Location")
                    {
                        toRemove = i;
                    }
                }
                if (toRemove != -1)
                {
                    SourceUi.RemoveAt(toRemove);
                    SinkUi.RemoveAt(toRemove);
                }
                // PC polling is stopped if it is marked running, or if a code location source was
                // just removed while the subscription runs.
                if (_pcIsRunning || (toRemove != -1 && _isRunning))
                {
                    StudioHelper.StudioStopPCPolling();
                    _pcIsRunning = false;
                }
                // With the source gone, Broadcast skips the PC buffer.
                _PCSource = null;
            }

            this._spEnable = _spEnableBox.IsChecked == true;
            if (_spEnable)
            {
                if (!SourceUi.Any(source => source.SourceTag == "Stack Monitor"))
                {
                    //We need to add the source
                    int stackLocation = SourceUi.Any(source => source.SourceTag == "Code Location") ? 1 : 0;

                    // The stack monitor goes right after code location when that exists, else at
                    // 0. For example [Code Location] becomes [Code Location, Stack Monitor].
                    SourceUi.Insert(stackLocation, new SourceUI()
                    {
                        SourceName = "Stack Monitor Output",
                        Type = EndpointType.UInt32,
                        SourceTag = "Stack Monitor"
                    });
                    SinkUi.Insert(stackLocation, null);
                    // _SPSource is set only when the source is created here; an existing entry
                    // keeps its earlier reference.
                    _SPSource = SourceUi[stackLocation];
                }
            }
            else
            {
                //We need to remove the endpoint
                int toRemove = -1;
                for (int i = 0; i < SourceUi.Count; ++i)
                {
                    if (SourceUi[i].SourceTag == "Stack Monitor")
                    {
                        toRemove = i;
                    }
                }
                if (toRemove != -1)
                {
                    SourceUi.RemoveAt(toRemove);
                    SinkUi.RemoveAt(toRemove);
                }
                // Clearing the source makes Broadcast skip the stack buffer; SP polling is left as
                // it is here.
                _SPSource = null;
            }

            this._ocdMessageEnable = _ocdMessageEnableBox.IsChecked == true;
            if (_ocdMessageEnable)
            {
                if (!SourceUi.Any(source => source.SourceTag == "AVR OCD messaging"))
                {
                    //We need to add the source
                    int traceLocation = SourceUi.Any(source => source.SourceTag == "Code Location") ? 1 : 0;

                    // Inserted at the same slot as the stack monitor, so it lands before it: [Code
                    // Location, Stack Monitor] becomes [Code Location, AVR OCD messaging, Stack
                    // Monitor].
                    SourceUi.Insert(traceLocation, new SourceUI()
                    {
                        SourceName = "AVR OCD messaging",
                        Type = EndpointType.UInt32,
                        SourceTag = "AVR OCD messaging"
                    });
                    SinkUi.Insert(traceLocation, null);
                    _OCDMSource = SourceUi[traceLocation];
                }
            }
            else
            {
                //We need to remove the endpoint
                int toRemove = -1;
                for (int i = 0; i < SourceUi.Count; ++i)
                {
                    if (SourceUi[i].SourceTag == "AVR OCD messaging")
                    {
                        toRemove = i;
                    }
                }
                if (toRemove != -1)
                {
                    SourceUi.RemoveAt(toRemove);
                    SinkUi.RemoveAt(toRemove);
                }
                // Broadcast skips the OCD message buffer while this is null.
                _OCDMSource = null;
            }

            this._sleepMonitorEnable = _sleepMonitorEnableBox.IsChecked == true;
            if (_sleepMonitorEnable)
            {
                if (!SourceUi.Any(source => source.SourceTag == "AVR sleep monitor"))
                {
                    //We need to add the source
                    int traceLocation = SourceUi.Any(source => source.SourceTag == "Code Location") ? 1 : 0;

                    // Also inserted at index 1 or 0, ahead of earlier fixed sources: with all four
                    // enabled in check box order the list reads Code Location, AVR sleep monitor,
                    // AVR OCD messaging, Stack Monitor, then the data watches.
                    SourceUi.Insert(traceLocation, new SourceUI()
                    {
                        SourceName = "AVR sleep monitor",
                        Type = EndpointType.UInt32,
                        SourceTag = "AVR sleep monitor"
                    });
                    SinkUi.Insert(traceLocation, null);
                    _SleepSource = SourceUi[traceLocation];
                }
            }
            else
            {
                //We need to remove the endpoint
                int toRemove = -1;
                for (int i = 0; i < SourceUi.Count; ++i)
                {
                    if (SourceUi[i].SourceTag == "AVR sleep monitor")
                    {
                        toRemove = i;
                    }
                }
                if (toRemove != -1)
                {
                    SourceUi.RemoveAt(toRemove);
                    SinkUi.RemoveAt(toRemove);
                }
                // Broadcast skips the sleep buffer while this is null.
                _SleepSource = null;
            }

            // Re-reads each watch row, reparses its address and type, and restarts polling where
            // the address changed. Old address and length are captured first so the previous
            // polling can be stopped.
            lock (_dataWatchList)
            {
                foreach (var data in _dataWatchList)
                {
                    var address = data.Address;
                    var length = data.Length;
                    var source = data.GetSource();
                    var sink = data.GetSink();

                    // A nonzero length marks a watch that was configured by a previous OK; new
                    // watches and ones that failed to parse have length 0 here.
                    bool wasRunning = length != 0;

                    UInt32 tempAddr = 0;
                    UInt32 tempLength = 0;

                    try
                    {
                        string tempString = "";

                        foreach (StackPanel panel in _dataPanel.Children)
                        {
                            if (((TextBox)panel.Children[0]).Tag == data)
                            {
                                tempString = ((TextBox)panel.Children[0]).Text;
                                // Removing and re-adding moves this watch's source and sink to the
                                // end of both lists while keeping them aligned.
                                removeDataWatchEndpoint(data);
                                addDataWatchEndpoint(data);
                                // Throws if no type is selected; the catch then leaves tempAddr
                                // and tempLength at 0.
                                data.SetEndpointType((EndpointType)((ComboBoxItem)((ComboBox)panel.Children[1]).SelectedItem).Tag);
                            }
                        }
                        // "0x100" parses as hex 256, "256" as decimal 256; text such as "abc"
                        // throws and is caught.
                        if (tempString.StartsWith("0x"))
                        {
                            tempAddr = Convert.ToUInt32(tempString.Substring(2), 16);
                        }
                        else
                        {
                            tempAddr = Convert.ToUInt32(tempString);
                        }

                        // Length is set only after a successful parse, so any failure leaves the
                        // watch with address 0 and length 0 below.
                        tempLength = 1;
                    }
                    catch (Exception)
                    {
                        //Do Nothing 
                    }

                    // Only watches configured before this OK are restarted here; new ones are
                    // picked up by the running-state block further down.
                    if (wasRunning)
                    {
                        // A changed address stops the watch and the Studio polling of the old
                        // address and length.
                        if (address != tempAddr)
                        {
                            data.Stop();
                            StudioHelper.StudioStopDataPolling(address, length);
                        }
                        // An address of 0 is treated as no location, so no polling is started for
                        // it; here the return value of the launch is not checked.
                        if (tempAddr != 0 && !data.IsRunning())
                        {
                            StudioHelper.StudioLaunchDataPolling(tempAddr, tempLength);
                            data.Run();
                        }                        
                    }

                    // The parsed values are stored even on failure, so a bad entry resets the
                    // watch to address 0, length 0.
                    data.Address = tempAddr;
                    data.Length = tempLength;                    
                }
            }

            // Launches are only attempted while the subscription runs; otherwise StartPollers
            // launches them when SetRunning(true) arrives.
            if (_isRunning)
            {
                if (_pcEnable)
                {
                    if (!_pcIsRunning)
                    {
                        // For the four fixed pollers a nonzero return marks success, so the
                        // running flag is set only then.
                        int temp = StudioHelper.StudioLaunchPCPolling();
                        if (temp != 0)
                        {
                            _pcIsRunning = true;
                        }
                    }
                }
                if (_spEnable)
                {
                    if (!_spIsRunning)
                    {
                        int temp = StudioHelper.StudioLaunchSPPolling();
                        if (temp != 0)
                        {
                            _spIsRunning = true;
                        }
                    }
                }

                if (_ocdMessageEnable)
                {
                    if (!_ocdMessageIsRunning)
                    {
                        int temp = StudioHelper.StudioLaunchOcdMessagePolling();
                        if (temp != 0)
                        {
                            _ocdMessageIsRunning = true;
                        }
                    }
                }

                if (_sleepMonitorEnable)
                {
                    if (!_sleepMonitorIsRunning)
                    {
                        int temp = StudioHelper.StudioLaunchSleepMonitorPolling();
                        if (temp != 0)
                        {
                            _sleepMonitorIsRunning = true;
                        }
                    }
                }

                lock (_dataWatchList)
                {
                    foreach (var data in _dataWatchList)
                    {
                        if (!data.IsRunning())
                        {
                            // For data polling a return of 0 marks success, the opposite of the
                            // fixed pollers above.
                            var temp = StudioHelper.StudioLaunchDataPolling(data.Address, data.Length);
                            if (temp == 0)
                            {
                                data.Run();
                            }
                        }
                    }
                }
            }

            // Invoked without a null check, so a listener must have been registered via
            // RegisterEndpointListener before OK is pressed.
            _endpointUpdate();
            CustomConfigWindow.Close();
            CustomConfigWindow = null;
        }

        /// <summary>
        /// Handles the cancel button click and closes the config window
        /// </summary>
        /// <param name="sender">The box clicked</param>
        /// <param name="e">Event Arguments</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Discards the check box states; watches added or deleted while the window was open
            // stay as they are.
            CustomConfigWindow.Close();
            CustomConfigWindow = null;
        }

        /// <summary>
        /// Get the number of channels
        /// </summary>
        /// <returns>the count</returns>
        public override int GetCount() { return 0; }

        /// <summary>
        /// Set the info callback function to use this function during data analysis
        /// </summary>
        /// <param name="infoCall">the hook</param>
        public override void SetInfoCallback(InfoDelegate infoCall) { }

        // *** FUNCTIONALITY *** //
        /// <summary>
        /// Does this subscription support timestamps. Probably
        /// </summary>
        /// <returns>true if supported</returns>
        public override bool TimestampSupport() { return true; }

        /// <summary>
        /// Does this subscription support standalone decoding
        /// If it does you should use these few funcitons
        /// </summary>
        /// <returns>true if supported</returns>
        public override bool StandaloneSupport() { return false; }

        /// <summary>
        /// If this Subscription Supports Configuration Options.
        /// Return as follows:
        ///     Outer: Tuple
        ///         [Enemurated][Configuration display name][Type]
        ///     Inner: List of Tuple
        ///         [Value][Value display name][Supported] 
        /// </summary>
        /// <returns>Configurations</returns>
        public override List<Tuple<int, string, ConfigType, List<Tuple<uint, string, bool>>>> GetConfigurations() { return null; }

        /// <summary>
        /// sets the configuration
        /// </summary>
        /// <param name="index">index in the configurations</param>
        /// <param name="value">new value</param>
        public override void SetConfiguration(int index, uint value) { }

        // *** CONFIGURATION *** //
        /// <summary>
        /// Set the Subscription Buffer Size.
        /// If your system has multiple read/write register types.
        /// This will control the combined size
        /// </summary>
        /// <param name="size">Buffer size in registers</param>
        public override void SetBufferSize(int size) { }

        /// <summary>
        /// Forces timestamp configuration if supported
        /// </summary>
        /// <param name="timestamp">Should timestamps be enabled</param>
        public override void SetTimestamping(bool timestamp) { }

        /// <summary>
        /// returns configuration if supported
        /// </summary>
        /// <returns>true if timestamping, false otherwise</returns>
        public override bool GetTimestamping() { return true; }

        /// <summary>
        /// set run state of this subscription
        /// </summary>
        /// <param name="running">is running or not</param>
        public override void SetRunning(bool running)
        {
            // Pollers start only on a false-to-true transition after Start. If running is set
            // before Start, the cached flag makes Start launch them instead.
            if(running && !_isRunning && _isStarted)
            {
                StartPollers();
            }

            // Setting false only updates the cache; pollers are stopped in Stop.
            _isRunning = running;
        }

        /// <summary>
        /// Starts a session and launches the enabled pollers
        /// </summary>
        private void StartPollers()
        {
            // The Studio helper is reset and a new session opened before any poller is launched.
            StudioHelper.Reset();
            StudioHelper.StartSession();

            // Each enabled stream is launched in turn; the running flags record which launches
            // succeeded so OK and StopPollers know what is active.
            if (_pcEnable)
            {
                int temp = StudioHelper.StudioLaunchPCPolling();
                if (temp != 0)
                {
                    _pcIsRunning = true;
                }
            }
            if (_spEnable)
            {
                int temp = StudioHelper.StudioLaunchSPPolling();
                if (temp != 0)
                {
                    _spIsRunning = true;
                }
            }

            if (_sleepMonitorEnable)
            {
                int temp = StudioHelper.StudioLaunchSleepMonitorPolling();
                if (temp != 0)
                {
                    _sleepMonitorIsRunning = true;
                }
            }

            if (_ocdMessageEnable)
            {
                int temp = StudioHelper.StudioLaunchOcdMessagePolling();
                if (temp != 0)
                {
                    _ocdMessageIsRunning = true;
                }
            }

            // Data polling is launched only when at least one watch exists, and a watch is marked
            // running only when the launch returns 0.
            if (_dataEnable)
            {
                lock (_dataWatchList)
                {
                    foreach (var data in _dataWatchList)
                    {
                        var temp = StudioHelper.StudioLaunchDataPolling(data.Address, data.Length);
                        if (temp == 0)
                        {
                            data.Run();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Simply a shared function for cleaner code
        /// </summary>
        private void StopPollers()
        {
            // Stops PC polling and each running data watch, then ends the Studio session.
            if (_pcIsRunning)
            {
                StudioHelper.StudioStopPCPolling();
                _pcIsRunning = false;
            }

            // Each running watch's polling is stopped with the address and length it was launched
            // with.
            lock (_dataWatchList)
            {
                foreach (var data in _dataWatchList)
                {
                    if (data.IsRunning())
                    {
                        StudioHelper.StudioStopDataPolling(data.Address, data.Length);
                        data.Stop();
                    }
                }
            }

            StudioHelper.StopSession();
        }



        // *** STARTUP *** //
        /// <summary>
        /// Enables the DGI Subscription using settings configured
        /// </summary>
        public override void Start()
        {
            // Repeated calls are ignored once started, so buffers are not reallocated.
            if (!_isStarted)
            {
                // create the data buffers
                _PCBuffer = new List<Packet>();
                // One packet list per fixed stream; Parse appends to them and Broadcast drains
                // them.
                _SPBuffer = new List<Packet>();
                _OCDMBuffer = new List<Packet>();
                _SleepBuffer = new List<Packet>();

                // start the device
                DGI.enable_debug(_dgiHndl);
                
                //Create the byte ID triplets and fetch the debug addresses
                int bufferSize = 0;
                // The address buffer is filled by get_debug_addresses, with bufferSize updated by
                // reference.
                var addressBuffer = new byte[4096];
                // 1024 * 10240 = 10,485,760 entries each; the UInt64 time buffer alone is about 80
                // MB. poll_time_debug fills both in one call.
                _byteBuf = new byte[1024 * 10240];
                _timeBuf = new UInt64[1024 * 10240];
                DGI.get_debug_addresses(_dgiHndl, addressBuffer, ref bufferSize);

                // we're alive
                _isStarted = true;

                // _isStarted is set before this point, so Send accepts writes from pollers
                // launched here.
                if (_isRunning)
                {
                    StartPollers();
                }                
            }
        }

        /// <summary>
        /// Disables the subscription on DGI
        /// </summary>
        public override void Stop()
        {
            // No started check here, so Stop stops pollers and disables debug even if Start never
            // ran.
            StopPollers();

            // power down the device
            DGI.disable_debug(_dgiHndl);

            // no more
            _isStarted = false;

            // remove the buffers
            _PCBuffer = null;
            // Poll and Broadcast check _isStarted before touching these buffers, so clearing them
            // after the flag is reset keeps those paths from using them.
            _SPBuffer = null;
            _OCDMBuffer = null;
            _SleepBuffer = null;
            _byteBuf = null;
            _timeBuf = null;
        }



        // *** POLLING *** //
        /// <summary>
        /// Adds data to the buffers of a register match found
        /// </summary>
        /// <param name="time">TimeSpan Object describing when event happened</param>
        /// <param name="id">The ID with relation to various SubDebugIds</param>
        /// <param name="value">The Data</param>
        private void Parse(TimeSpan time, UInt32 id, UInt32 value)
        {
            //Special configuration time
            if (id == 0xFF)
            {
                // The top byte of the value is the configuration id; for value 0x07000000 it is 7.
                byte configId = (byte)((value >> 24) & 0xFF);
                // Up to 500 configuration entries are read; interface_get_configuration fills ids,
                // addresses and the count.
                var configIds = new int[500];
                var configAddresses = new int[500];
                int configCount = 0;
                // Each configuration entry pairs an id with an address; the matching entry's
                // address identifies which watch receives that id.
                DGI.interface_get_configuration(_dgiHndl, SubscriptionId, configIds, configAddresses, ref configCount);
                // The first entry whose id matches is used; the method returns whether or not a
                // watch with that address exists.
                for (int i = 0; i < configCount; i++)
                {
                    if (configId == configIds[i])
                    {
                        lock (_dataWatchList)
                        {
                            foreach (var x in _dataWatchList)
                            {
                                // The watch whose Address equals the entry's address takes the id,
                                // so later records with that id are routed to it by the final
                                // branch.
                                if (x.Address == configAddresses[i])
                                {
                                    x.Id = configId;
                                    return;
                                }
                            }
                        }
                        return;
                    }
                }
            }
            else if(id == (byte)DGIDebugID.PC)
            {
                // A PC value of 0xFFFFFFFF is dropped and not buffered.
                if(value != 0xFFFFFFFF)
                {
                    lock (_PCBuffer)
                        _PCBuffer.Add(new Packet(time, value));
                }
            }
            else if(id == (byte)DGIDebugID.SP)
            {
                // Each buffer is locked with itself so Broadcast cannot send and clear it while a
                // packet is being added.
                lock (_SPBuffer)
                    _SPBuffer.Add(new Packet(time, value));
            }
            else if (id == (byte)DGIDebugID.PRINTF)
            {
                lock (_OCDMBuffer)
                    _OCDMBuffer.Add(new Packet(time, value));
            }
            else if (id == (byte)DGIDebugID.SLEEP)
            {
                lock (_SleepBuffer)
                    _SleepBuffer.Add(new Packet(time, value));
            }
            else
            {
                // Any other id goes to every watch whose Id matches; if none match, the record is
                // discarded.
                lock (_dataWatchList)
                {
                    foreach (var x in _dataWatchList)
                    {
                        if (x.Id == id)
                        {
                            x.AddValue(time, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Polls the device for data and time stamps, decodes it.
        /// Format is: {byte id 4 byte data} * n
        /// </summary>
        /// <returns>true if no error occured</returns>
        public override bool Poll()
        {
            // Returns false before Start, as on a device error.
            if (!_isStarted)
            {
                return false;
            }
            // grab the latest
            if (DGI.poll_time_debug(_dgiHndl, _byteBuf, _timeBuf, ref _size) != 0)
            {
                // A nonzero return from poll_time_debug is treated as a failed poll.
                return false;
            }

            // _size counts bytes in _byteBuf, so it is a multiple of the five-byte record length
            // when records are complete.
            if (_size > 0)
            {
                // Each record is five bytes: an id byte followed by a big-endian 32-bit value; the
                // time is read from _timeBuf at the record's first byte index.
                for (int i = 0; i < _size; i += 5)
                {
                    // TimeSpan ticks are 100 ns, so multiplying by 10,000,000 turns seconds into
                    // ticks. With _timestampTick 1e-6 and a raw time of 2,000,000 the offset is 2
                    // s, 20,000,000 ticks, scaled by _timeScaling.
                    var time = _timestamp_start + new TimeSpan((long)(_timestampTick * _timeBuf[i] * 10000000 * _timeScaling));
                    int dataType = _byteBuf[i + 0];
                    // Bytes 05 00 00 00 41 give id 5 and value 0x41 = 65, which Parse puts in the
                    // OCD message buffer.
                    UInt32 data = (uint)(_byteBuf[i + 1] << 24)
                                | (uint)(_byteBuf[i + 2] << 16)
                                | (uint)(_byteBuf[i + 3] << 8)
                                | (uint)(_byteBuf[i + 4] << 0);
                    Parse(time, (uint)dataType, data);
                }

                // pair the timescales
                if (TimeMachine.GetNow() - _timestamp_start > TimeSpan.FromSeconds(5000))
                {
                    // After 5000 s of session time the scaling becomes wall time over device time,
                    // using the time entry at _size - 1. For example 5010 s wall against 5000 s
                    // device gives 1.002, applied from the next poll.
                    _timeScaling = (double)(TimeMachine.GetNow() - _timestamp_start).Ticks / (double)(new TimeSpan((long)(_timestampTick * _timeBuf[_size - 1] * 10000000))).Ticks;
                }
                else
                {
                    // Within the first 5000 s device timestamps are used unscaled.
                    _timeScaling = 1;
                }
            }
            // done
            return true;
        }

        /// <summary>
        /// Send out the current buffer
        /// </summary>
        public override void Broadcast()
        {
            // Before Start the buffers do not exist, so nothing is sent.
            if (!_isStarted)
            {
                return;
            }
            // Each buffer is sent and cleared under its lock so Parse cannot add packets between
            // the send and the clear. A stream whose source is null is skipped and its buffer left
            // as is.
            lock (_PCBuffer)
            {
                if(_PCSource != null)
                {
                    _PCSource.Broadcast(_PCBuffer);
                    _PCBuffer.Clear();
                }
            }
            lock (_SPBuffer)
            {
                if(_SPSource != null)
                {
                    _SPSource.Broadcast(_SPBuffer);
                    _SPBuffer.Clear();
                }                
            }
            lock (_OCDMBuffer)
            {
                if(_OCDMSource != null)
                {
                    _OCDMSource.Broadcast(_OCDMBuffer);
                    _OCDMBuffer.Clear();
                }
            }
            lock (_SleepBuffer)
            {
                if (_SleepSource != null)
                {
                    _SleepSource.Broadcast(_SleepBuffer);
                    _SleepBuffer.Clear();
                }
            }
            // Each watch broadcasts its own collected values through its own source.
            lock (_dataWatchList)
            {
                foreach (var x in _dataWatchList)
                {
                    x.Broadcast();
                }
            }
        }

        /// <summary>
        /// Send data from a sink
        /// </summary>
        /// <param name="sender">The sink sending</param>
        /// <param name="packet">The collection of packets to send</param>
        public override void Send(SinkUI sender, List<Packet> packet) { }
    }
}
