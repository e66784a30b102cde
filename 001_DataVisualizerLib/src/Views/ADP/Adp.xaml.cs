/*
 * A user control that acts as a control panel for one device. Its constructors connect a ParserV1
 * between the panel's DataSourceUI and DataSinkUI, and register with the host MainControl for
 * demo-mode and log-mode changes. Widgets it places into the host's stackPanel1 are tracked in a
 * private list, so Reset and ClearSandbox remove only its own entries. Closing the window undoes
 * the registrations, decouples the endpoints and removes the control from its parent panel.
 * Dispose drops the log-mode subscription, the host reference and the parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.ADP.CmdHandlers;
using static DataVisualizerLib.Views.ADP.CmdHandlers.ProtocolV1;

namespace DataVisualizerLib.Views.ADP
{
    public partial class Adp : UserControl, IDisposable
    {
        /// <summary>
        /// Elements this panel added to the host's shared stackPanel1. The sandbox methods never
        /// touch other children of that panel.
        /// </summary>
        private List<UIElement> _elements = new List<UIElement>();
        private MainControl _app;
        private IParser _parser;
        /// <summary>
        /// Set only through ActivateDemoMode, so closing switches the host out of demo mode only if
        /// this panel turned it on.
        /// </summary>
        private bool _demoModeSet;

        public bool LoggingEnabled { get; set; }

        public string DeviceId { get; private set; }

        public Adp(MainControl app)
        {
            InitializeComponent();
            _app = app;
            // The parser registers as a reader of DataSinkUI and replies through DataSourceUI, so
            // it is created only after InitializeComponent has built those controls.
            _parser = new ParserV1(this, DataSourceUI, DataSinkUI);
            Initialize();
        }

        public Adp(MainControl app, string deviceId)
        {
            InitializeComponent();
            _app = app;
            DeviceId = deviceId;
            _parser = new ParserV1(this, DataSourceUI, DataSinkUI);
            Initialize();
        }

        private void Initialize()
        {
            DataSourceUI.Type = EndpointType.UInt8;
            _app.AddDemoModeHandler(SetDemoMode);
            // Starts from the host's current setting. Later changes arrive through
            // AdpLogModeChanged.
            LoggingEnabled = _app.LoggingEnabled;
            if (_app != null)
                _app.LogModeChanged += AdpLogModeChanged;
        }

        public MainControl GetApp()
        {
            return _app;
        }

        private void SetDemoMode(bool enable)
        {
            // Demo mode hides the endpoint panel, and leaving it shows the panel again.
            EndpointPanel.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
        }

        public void ActivateDemoMode(bool mode)
        {
            _demoModeSet = mode;
            _app.SetDemoMode(mode);
        }

        public void SetAppStrings(string name, string description)
        {
            AppName.Text = name;
            AppDesc.Text = description;
            // The same header text prefixes every status message sent by SendMessageToStatusBox.
            _window.Header = "ADP Control Panel - " + name;
        }

        public void SendDebugDataToStatusBox(string msg)
        {
        }

        public void SendMessageToStatusBox(string msg)
        {
            _app.StatusMessage(_window.Header + "\r\n\t" + msg);
        }

        public void Reset()
        {
            StreamPanel.Children.Clear();
            ClearSandbox();
        }

        public void AddElementToSandbox(UIElement obj)
        {
            _app.stackPanel1.Children.Add(obj);
            _elements.Add(obj);
        }

        public void ClearSandbox()
        {
            // ToList takes a snapshot, so removing children does not change the collection being
            // enumerated.
            foreach (var element in _app.stackPanel1.Children.Cast<UIElement>().Where(element => _elements.Contains(element)).ToList())
            {
                _app.stackPanel1.Children.Remove(element);
            }
            _elements.Clear();
        }

        public void RemoveElementFromSandbox(UIElement obj)
        {
            _app.stackPanel1.Children.Remove(obj);
            _elements.Remove(obj);
        }

        /// <summary>
        /// Undoes what Initialize and ActivateDemoMode registered and disconnects both endpoints
        /// before the control removes itself from its parent StackPanel.
        /// </summary>
        private void Window_OnClose(object sender, EventArgs e)
        {
            if (_demoModeSet)
                _app.SetDemoMode(false);
            DataSourceUI.DecoupleAllSinks();
            DataSinkUI.DisconnectSource();
            if (_app != null)
                _app.LogModeChanged -= AdpLogModeChanged;
            _app.RemoveDemoModeHandler(SetDemoMode);
            ((StackPanel)Parent).Children.Remove(this);
        }

        public void AddData(List<Packet> packet)
        {
        }

        public void AddGpio(SinkUI sender, List<Packet> packet)
        {
        }

        public void AdpLogModeChanged(bool val)
        {
            LoggingEnabled = val;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The finalizer calls this with false, in which case nothing is released.
            if (!disposing) return;
            if (_app != null)
                _app.LogModeChanged -= AdpLogModeChanged;
            _app = null;
            (_parser as IDisposable)?.Dispose();
            _elements.Clear();
            _elements = null;
        }

        ~Adp()
        {
            Dispose(false);
        }
    }
}
