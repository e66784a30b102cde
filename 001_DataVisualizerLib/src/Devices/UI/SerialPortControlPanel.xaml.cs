/*
 * Drives one serial port from a WPF panel. A 50 ms discovery timer keeps the Ports list in step
 * with the COM ports Windows reports, and Connect opens the selected port with the chosen baud
 * rate, parity, stop bits and DTR/RTS lines. Once the port is open, a poll timer reads whatever
 * bytes have arrived and broadcasts them, timestamped, through SourceUi. Data reaching SinkUi is
 * queued in _comBuffer and flushed by a send timer that encodes it according to the connected
 * source's endpoint type. With auto-detect on, a detector timer steps through the bauds list and
 * hands the port to a stream converter or an ADP view once either detector recognises the traffic;
 * Disconnect stops the timers, closes the port and can remove the panels tied to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO.Ports;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using FolderSelect;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views;
using DataVisualizerLib.Views.ADP;
using DataVisualizerLib.Views.Converters.Data_Streamer;
using DataVisualizerLib.Views.Dashboard;

namespace DataVisualizerLib.Devices.UI
{
	/// <summary>
	/// Interaction logic for SerialPortControlPanel.xaml
	/// </summary>
	public partial class SerialPortControlPanel
	{
		/// <summary>
		/// Registry module and value names under which the auto-detect checkbox state and the last
		/// chosen configuration folder are kept between sessions.
		/// </summary>
		private const string RegistryModuleName = "DataVisualizer";
		private const string RegistrySerialPortAutoDetect = "EdbgSerialPortAutoDetect";
		private const string RegistryConfigPreviousFolder = "ConfigPathPreviousFolder";

		/// <summary>
		/// Bound list of the ports currently present, kept up to date by discoverKits_tick; the
		/// device combo box selects from it.
		/// </summary>
		public ObservableCollection<PortInstance> Ports { get; set; } = new ObservableCollection<PortInstance>();

	    /// <summary>
	    /// Shared across all panels so each new panel takes the next number, giving endpoint names
	    /// such as "Com0 input" and "Com1 input".
	    /// </summary>
	    private static int _comCount = 0;

		private readonly MainControl _app;
		/// <summary>
		/// Outgoing batches queued by AddData and drained by SendData; every access is under a lock
		/// on the list itself. The uint in each tuple is always 0 here.
		/// </summary>
		private readonly List<Tuple<uint, List<Packet>>> _comBuffer = new List<Tuple<uint, List<Packet>>>();
		private readonly DispatcherTimer _discoverkitsTimer;
		private readonly DispatcherTimer _pollDeviceTimer;
		private readonly int _comId;
	    private DispatcherTimer _detectorTimer;
	    private Label _protocolSearchLabel;

		/// <summary>
		/// Fixed 1,000,000-byte scratch buffers: one read from the port per poll fills _dataIn, and
		/// each send batch is encoded into _dataOut before a single Write.
		/// </summary>
		private readonly byte[] _dataIn = new byte[1000000];
		private readonly byte[] _dataOut = new byte[1000000];
		private readonly DispatcherTimer _sendTimer;
		/// <summary>
		/// Timestamp given to the last byte broadcast; PollDevice spreads the timestamps of a new
		/// batch evenly between this value and now.
		/// </summary>
		private TimeSpan _prevPoll;
		private SerialPort _serialPort;
		private int _sizeIn;
		private int _sizeOut;
		private Terminal _terminal;
		private ConfigPath _configPath;
		private ADPDetector _ADPdetector;
		private StreamDetector _streamDetector;
		/// <summary>
		/// Counts detector ticks without a detection; the search stops when it reaches 29.
		/// _baudTest indexes bauds for the rate now being tried.
		/// </summary>
		private int _detectorCounter = 0;
		private int _baudTest = 0;
		/// <summary>
		/// Rates tried in ascending order during auto-detection, starting from 9600.
		/// </summary>
		private readonly List<uint> bauds = new List<uint>(){9600, 19200, 38400, 57600, 115200, 230400, 500000, 1000000, 2000000};

		public SerialPortControlPanel(MainControl app)
		{
			InitializeComponent();
			// Bindings in the XAML resolve against this panel, for example the Ports collection.
			DataContext = this;
			_app = app;
			// The post-increment gives this panel the current count and reserves the next number
			// for the following panel.
			_comId = _comCount++;
			SinkUi.SinkName = "Com" + _comId + " input";
			SinkUi.Type = EndpointType.All;
			// AddData is called for every batch the connected source delivers to this panel's
			// input endpoint.
			SinkUi.RegisterReader(AddData);
			SourceUi.SourceName = "Com" + _comId + " output";
			SourceUi.Type = EndpointType.UInt8;

			_discoverkitsTimer = new DispatcherTimer();
			_discoverkitsTimer.Tick += discoverKits_tick;
			_discoverkitsTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
			// Port discovery runs from construction onwards; the poll and send timers below are
			// only started once a port is opened.
			_discoverkitsTimer.Start();

			_pollDeviceTimer = new DispatcherTimer();
			_pollDeviceTimer.Tick += PollDevice;
			_pollDeviceTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);

			_sendTimer = new DispatcherTimer();
			_sendTimer.Tick += SendData;
			_sendTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);

		    _configPath = new ConfigPath("SerialPortConfigPath");
		    Binding b = new Binding();
		    b.Path = new PropertyPath("ConfigPathString");
		    b.Source = _configPath;
		    b.Mode = BindingMode.OneWay;
		    // One-way binding: the text box shows the stored configuration path, and a typed
		    // change is only written back when Connect runs with auto-detect on.
		    ConfigurationPathBox.ConfigPathTextBox.SetBinding(TextBox.TextProperty, b);
		}

		private void Window_OnClose(object sender, EventArgs e)
		{
			// Port and timers are shut down before the endpoints are disconnected, so no poll tick
			// can broadcast through a source whose sinks are being removed.
			CleanUp();
			SourceUi.DecoupleAllSinks();
			SinkUi.DisconnectSource();
			((StackPanel) Parent).Children.Remove(this);
		}

		public void CleanUp()
		{
			// Nothing to release if no connection was ever attempted.
			if (_serialPort != null)
			{
				try
				{
					// DTR is dropped before closing; IOExceptions are swallowed here and on Close
					// because the device may already be gone, and shutdown must still reach the
					// timer stops.
					_serialPort.DtrEnable = false;
				}
                catch (System.IO.IOException)
				{
				}
				_pollDeviceTimer.Stop();
				try
				{
					_serialPort.Close();
				}
                catch (System.IO.IOException)
				{
				}
				_sendTimer.Stop();
			}
		}

		private void PollDevice(object sender, EventArgs e)
		{
			try
			{
				// ReadTimeout is 1 ms, so this either returns at least one byte or throws
				// TimeoutException when nothing has arrived, which keeps the divisor below above
				// zero.
				_sizeIn = _serialPort.Read(_dataIn, 0, 1000000);
				var packet = new List<Packet>();
				// Even spacing per byte, for example previous poll at 1000 ms, now 1050 ms and 5
				// bytes read gives a 10 ms step and timestamps 1010, 1020, 1030, 1040 and 1050 ms;
				// integer division can leave _prevPoll a few ticks short of now.
				var temp = new TimeSpan((TimeMachine.GetNow().Ticks - _prevPoll.Ticks)/_sizeIn);
				for (int i = 0; i < _sizeIn; i++)
				{
					_prevPoll = _prevPoll.Add(temp);
					packet.Add(new Packet(new TimeSpan(_prevPoll.Ticks), _dataIn[i]));
				}
				SourceUi.Broadcast(packet);
			}
			catch (TimeoutException)
			{
				// With no bytes in this interval, the next batch's timestamps start from now
				// instead of spreading back over the idle gap.
				_prevPoll = TimeMachine.GetNow();
				//ignore timeout and read next batch
			}
		}

		/// <summary>
		/// Input endpoint callback: batches are dropped while no port is open, and empty batches
		/// are ignored.
		/// </summary>
		public void AddData(SinkUI sender, List<Packet> packet)
		{
			if (_serialPort != null && _serialPort.IsOpen)
			{
				if (packet.Count == 0)
				{
					return;
				}
				lock (_comBuffer)
				{
					// A copy of the list is queued so the sender can keep reusing its own list
					// after this call returns.
					_comBuffer.Add(new Tuple<uint, List<Packet>>(0, packet.ToList()));
				}
			}
		}

		private void SendData(object sender, EventArgs e)
		{
			// Cheap early exit on ticks with nothing queued; the buffer is then drained in a
			// second locked block, and anything added between the two blocks is simply included.
			lock (_comBuffer)
			{
				if (_comBuffer.Count == 0)
				{
					return;
				}
			}
			var data = new List<Packet>();
			lock (_comBuffer)
			{
				foreach (Tuple<uint, List<Packet>> tuple in _comBuffer)
				{
					data.AddRange(tuple.Item2);
				}
				_comBuffer.Clear();
			}
			// The encoding follows the type of the source connected to SinkUi, not the runtime
			// type of each packet; with no source connected the drained data is discarded.
			if (SinkUi != null && SinkUi.GetSource() != null)
			{
                switch (SinkUi.GetSource().Type)
				{
					// Numeric, generic XY and grid types fall through to break, so batches of
					// these types are drained and nothing is written.
					case EndpointType.Integer:
					case EndpointType.Numeric:
					case EndpointType.XYInteger:
					case EndpointType.XYFloat:
					case EndpointType.XYNumeric:
					case EndpointType.Grid:
					case EndpointType.Grid8:
					case EndpointType.Gridu8:
					case EndpointType.Grid16:
					case EndpointType.Gridu16:
					case EndpointType.Grid32:
					case EndpointType.Gridu32:
					case EndpointType.GridFloat:
					case EndpointType.GridDouble:
						break;
					// Each string is encoded with code page 0, the system's default code page, and
					// the bytes are appended back to back with no separator; flush is false so
					// encoder state is not flushed at the end of each string.
					case EndpointType.String:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							Encoder encoder = Encoding.GetEncoding(0).GetEncoder();
							char[] chars = ((string) p.Data).ToCharArray();
							_sizeOut += encoder.GetBytes(chars, 0, chars.Length,
								_dataOut, _sizeOut, false);
						}
						// A whole batch goes out in one Write; its encoded size is bounded by the
						// 1,000,000-byte _dataOut, and writing past it throws
						// IndexOutOfRangeException.
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.Int8:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							// Two's-complement reinterpretation, so -1 is sent as 0xFF.
							_dataOut[_sizeOut++] = (byte) (sbyte) p.Data;
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.UInt8:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							_dataOut[_sizeOut++] = (byte) p.Data;
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.Int16:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							// Integers are written most significant byte first; for example 0x1234
							// becomes 0x12 then 0x34.
							_dataOut[_sizeOut++] = (byte) ((short) p.Data >> 8);
							_dataOut[_sizeOut++] = (byte) ((short) p.Data);
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.UInt16:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							_dataOut[_sizeOut++] = (byte) ((ushort) p.Data >> 8);
							_dataOut[_sizeOut++] = (byte) ((ushort) p.Data);
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.Int32:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							// Big-endian again: 0x01020304 is sent as 01 02 03 04.
							_dataOut[_sizeOut++] = (byte) ((int) p.Data >> 24);
							_dataOut[_sizeOut++] = (byte) ((int) p.Data >> 16);
							_dataOut[_sizeOut++] = (byte) ((int) p.Data >> 8);
							_dataOut[_sizeOut++] = (byte) ((int) p.Data);
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.UInt32:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							_dataOut[_sizeOut++] = (byte) ((uint) p.Data >> 24);
							_dataOut[_sizeOut++] = (byte) ((uint) p.Data >> 16);
							_dataOut[_sizeOut++] = (byte) ((uint) p.Data >> 8);
							_dataOut[_sizeOut++] = (byte) ((uint) p.Data);
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					// Both types are converted to a 4-byte single before sending, so a double
					// loses precision; BitConverter emits the bytes in the machine's own order,
					// unlike the big-endian integer cases.
					case EndpointType.Float:
					case EndpointType.Double:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							byte[] temp = BitConverter.GetBytes(Convert.ToSingle(p.Data));
							_dataOut[_sizeOut++] = temp[0];
							_dataOut[_sizeOut++] = temp[1];
							_dataOut[_sizeOut++] = temp[2];
							_dataOut[_sizeOut++] = temp[3];
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.Boolean:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							// One byte per value: 1 for true, 0 for false.
							_dataOut[_sizeOut++] = (byte) ((bool) p.Data ? 1 : 0);
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.XY8:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							// X then Y, one byte each, as two's-complement bytes.
							var temp = (Tuple<sbyte, sbyte>) (p.Data);
							_dataOut[_sizeOut++] = (byte) temp.Item1;
							_dataOut[_sizeOut++] = (byte) temp.Item2;
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.XYu8:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							var temp = (Tuple<byte, byte>) (p.Data);
							_dataOut[_sizeOut++] = temp.Item1;
							_dataOut[_sizeOut++] = temp.Item2;
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.XY16:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							var temp = (Tuple<short, short>) (p.Data);
							// X then Y, each 16-bit value big-endian, so four bytes per point.
							_dataOut[_sizeOut++] = (byte) (temp.Item1 >> 8);
							_dataOut[_sizeOut++] = (byte) (temp.Item1);
							_dataOut[_sizeOut++] = (byte) (temp.Item2 >> 8);
							_dataOut[_sizeOut++] = (byte) (temp.Item2);
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.XYu16:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							var temp = (Tuple<ushort, ushort>) (p.Data);
							_dataOut[_sizeOut++] = (byte) (temp.Item1 >> 8);
							_dataOut[_sizeOut++] = (byte) (temp.Item1);
							_dataOut[_sizeOut++] = (byte) (temp.Item2 >> 8);
							_dataOut[_sizeOut++] = (byte) (temp.Item2);
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.XY32:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							var temp = (Tuple<int, int>) (p.Data);
							// X then Y, each 32-bit value big-endian, so eight bytes per point.
							_dataOut[_sizeOut++] = (byte) (temp.Item1 >> 24);
							_dataOut[_sizeOut++] = (byte) (temp.Item1 >> 16);
							_dataOut[_sizeOut++] = (byte) (temp.Item1 >> 8);
							_dataOut[_sizeOut++] = (byte) (temp.Item1);
							_dataOut[_sizeOut++] = (byte) (temp.Item2 >> 24);
							_dataOut[_sizeOut++] = (byte) (temp.Item2 >> 16);
							_dataOut[_sizeOut++] = (byte) (temp.Item2 >> 8);
							_dataOut[_sizeOut++] = (byte) (temp.Item2);
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.XYu32:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							var temp = (Tuple<uint, uint>) (p.Data);
							_dataOut[_sizeOut++] = (byte) (temp.Item1 >> 24);
							_dataOut[_sizeOut++] = (byte) (temp.Item1 >> 16);
							_dataOut[_sizeOut++] = (byte) (temp.Item1 >> 8);
							_dataOut[_sizeOut++] = (byte) (temp.Item1);
							_dataOut[_sizeOut++] = (byte) (temp.Item2 >> 24);
							_dataOut[_sizeOut++] = (byte) (temp.Item2 >> 16);
							_dataOut[_sizeOut++] = (byte) (temp.Item2 >> 8);
							_dataOut[_sizeOut++] = (byte) (temp.Item2);
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.XYDouble:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							// Each coordinate is cast to int before the same big-endian 32-bit
							// layout, so fractional parts are dropped: (3.7, -1.2) goes out as 3
							// and -1.
							var temp = (Tuple<double, double>) (p.Data);
							_dataOut[_sizeOut++] = (byte) ((int) (temp.Item1) >> 24);
							_dataOut[_sizeOut++] = (byte) ((int) (temp.Item1) >> 16);
							_dataOut[_sizeOut++] = (byte) ((int) (temp.Item1) >> 8);
							_dataOut[_sizeOut++] = (byte) ((int) (temp.Item1));
							_dataOut[_sizeOut++] = (byte) ((int) (temp.Item2) >> 24);
							_dataOut[_sizeOut++] = (byte) ((int) (temp.Item2) >> 16);
							_dataOut[_sizeOut++] = (byte) ((int) (temp.Item2) >> 8);
							_dataOut[_sizeOut++] = (byte) ((int) (temp.Item2));
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
					case EndpointType.StringNumeric:
						_sizeOut = 0;
						foreach (Packet p in data)
						{
							// Record layout: the number in a width chosen by its runtime type (1,
							// 2 or 4 bytes, integers big-endian, float and double as a 4-byte
							// single), then the UTF-8 text, then a 0 byte as terminator; a number
							// of any other type contributes no bytes.
							var temp = (Tuple<object, string>) (p.Data);
							if (temp.Item1 is sbyte)
							{
								_dataOut[_sizeOut++] = (byte) ((sbyte) (temp.Item1));
							}
							if (temp.Item1 is byte)
							{
								_dataOut[_sizeOut++] = (byte) temp.Item1;
							}
							if (temp.Item1 is short)
							{
								_dataOut[_sizeOut++] = (byte) ((short) (temp.Item1) >> 8);
								_dataOut[_sizeOut++] = (byte) ((short) (temp.Item1));
							}
							if (temp.Item1 is ushort)
							{
								_dataOut[_sizeOut++] = (byte) ((ushort) (temp.Item1) >> 8);
								_dataOut[_sizeOut++] = (byte) ((ushort) (temp.Item1));
							}
							if (temp.Item1 is int)
							{
								_dataOut[_sizeOut++] = (byte) ((int) (temp.Item1) >> 24);
								_dataOut[_sizeOut++] = (byte) ((int) (temp.Item1) >> 16);
								_dataOut[_sizeOut++] = (byte) ((int) (temp.Item1) >> 8);
								_dataOut[_sizeOut++] = (byte) ((int) (temp.Item1));
							}
							if (temp.Item1 is uint)
							{
								_dataOut[_sizeOut++] = (byte) ((uint) (temp.Item1) >> 24);
								_dataOut[_sizeOut++] = (byte) ((uint) (temp.Item1) >> 16);
								_dataOut[_sizeOut++] = (byte) ((uint) (temp.Item1) >> 8);
								_dataOut[_sizeOut++] = (byte) ((uint) (temp.Item1));
							}
							if (temp.Item1 is double || temp.Item1 is float)
							{
								byte[] num = BitConverter.GetBytes(Convert.ToSingle(temp.Item1));
								_dataOut[_sizeOut++] = (num[0]);
								_dataOut[_sizeOut++] = (num[1]);
								_dataOut[_sizeOut++] = (num[2]);
								_dataOut[_sizeOut++] = (num[3]);
							}
							byte[] str = Encoding.UTF8.GetBytes(temp.Item2.ToCharArray());
							foreach (byte s in str)
							{
								_dataOut[_sizeOut++] = s;
							}
							_dataOut[_sizeOut++] = (byte) '\0';
						}
						_serialPort.Write(_dataOut, 0, _sizeOut);
						break;
				}
			}
		}

		/// <summary>
		/// Runs every 50 ms from construction: compares the names Windows reports with the Ports
		/// list, adds the new ones with a WMI caption, removes the vanished ones and keeps a
		/// selection in the combo box.
		/// </summary>
		private void discoverKits_tick(object sender, EventArgs e)
		{
			string[] availablePorts = SerialPort.GetPortNames();
			// New names are collected before any change so that the additions and removals below
			// do not alter the comparisons.
			List<string> newPorts = availablePorts.Where(com => Ports.All(p => p.Name != com)).ToList();
			var removedPorts = new List<PortInstance>();
			foreach (PortInstance port in Ports)
			{
				if (availablePorts.All(c => c != port.Name))
				{
					removedPorts.Add(port);
				}
			}
			foreach (string s in newPorts)
			{
				Ports.Add(new PortInstance {Name = s, Caption = getPortCaption(s), Serial = getPortSerial(s)});
			}
			foreach (PortInstance port in removedPorts)
			{
				// Removals are applied outside the enumeration of Ports, because an
				// ObservableCollection cannot be modified while it is being enumerated.
				Ports.Remove(port);
			}
			if (newPorts.Any())
			{
				// Sorting is only needed when something was added; removals keep the existing
				// order.
				Ports.Sort();
			}
			// If nothing is selected, for example after the selected port was unplugged, the first
			// remaining port is selected so Connect always has a target when any port exists.
			if (DevicesComboBox.SelectedIndex == -1)
			{
				if (DevicesComboBox.Items.Count == 0)
				{
					return;
				}
				DevicesComboBox.SelectedIndex = 0;
			}
		}

		private String getPortSerial(String s)
		{
			String portName = String.Empty;

			return portName;
		}

		private String getPortCaption(String s)
		{
			try
			{
				// Escapes backslashes and double quotes so the port name can sit inside a
				// double-quoted WQL string literal.
				string escapedName = s.Replace("\\", "\\\\").Replace("\"", "\\\"");
				var searcher =
					new ManagementObjectSearcher("root\\CIMV2",
						string.Format(
							"SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0 AND Caption LIKE \"%({0})%\"",
							escapedName));

				// The first matching caption is returned; WMI or query failures fall through to an
				// empty caption.
				foreach (string p in searcher.Get().Cast<ManagementObject>()
					.Select(queryObj => queryObj["Caption"].ToString()))
				{
					return p;
				}
			}
			catch (Exception)
			{
			}

			return String.Empty;
		}

		/// <summary>
		/// Toggles between connecting and disconnecting, decided by whether a port is currently
		/// open.
		/// </summary>
		private void ConnectButton_Click(object sender, RoutedEventArgs e)
		{
			if (_serialPort == null || _serialPort.IsOpen == false)
			{
				if (DevicesComboBox.SelectedIndex != -1)
				{
					// An unparsable baud rate falls back to 57600; a parsed value outside 600 to
					// 2000000 marks the box red and aborts the connect.
					_baudrate = 57600;
					try
					{
						_baudrate = int.Parse(BaudRate.Text);
					}
					catch (FormatException)
					{
						_baudrate = 57600;
					}
					if (_baudrate < 600 || _baudrate > 2000000)
					{
						BaudRate.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0, 0));
						return;
					}
					BaudRate.BorderBrush = new SolidColorBrush();
					// Parity uses the combo box index directly as the enum value, and the stop
					// bits index maps 0, 1, 2 to One, OnePointFive, Two; ReadTimeout of 1 ms is
					// what lets PollDevice return quickly on an idle port.
					_serialPort = new SerialPort
					{
						PortName = ((PortInstance) DevicesComboBox.SelectedItem).Name,
						BaudRate = _baudrate,
						Parity = (System.IO.Ports.Parity) Parity.SelectedIndex,
						StopBits = new[] { StopBits.One, StopBits.OnePointFive, StopBits.Two }[Stop.SelectedIndex],
                        ReadTimeout = 1,
						DtrEnable = DTRBox.IsChecked == true,
						RtsEnable = RTSBox.IsChecked == true
					};
					try
					{
						// A failed Open shows a message and continues, leaving the port closed, so
						// the IsOpen check below skips all setup.
						_serialPort.Open();
					}
					catch (UnauthorizedAccessException)
					{
						MessageBox.Show("Couldn't connect to " + ((PortInstance) DevicesComboBox.SelectedItem).Caption +
							".\nPlease make sure the port is not held by another application.", "Couldn't connect", MessageBoxButton.OK,
							MessageBoxImage.Hand);
					}
					catch (System.IO.IOException)
					{
						MessageBox.Show("Couldn't connect to " + ((PortInstance) DevicesComboBox.SelectedItem).Caption +
							".\nPlease make sure the port is not held by another application.", "Couldn't connect", MessageBoxButton.OK,
							MessageBoxImage.Hand);
					}
					// Starts the timestamp spread for the first poll batch at connect time.
					_prevPoll = TimeMachine.GetNow();
					if (_serialPort.IsOpen)
					{
						//start terminal
						if (OpenTerminal.IsChecked == true)
						{
							_terminal = new Terminal(_app);
							_app.stackPanel1.Children.Add(_terminal);
							var termSink = _terminal.GetSinkUi();
							// Two-way coupling: received bytes go to the terminal, and what the
							// terminal sends is routed into this panel's input for transmission.
							Coupler.Couple(SourceUi, termSink);
							Coupler.Couple(_terminal.GetSourceUi(), SinkUi);
						}
					    if (AutoDetect.IsChecked == true)
					    {
					        // A path typed into the box is stored only if it differs from the
					        // bound value.
					        if (ConfigurationPathBox.ConfigPathTextBox.Text != _configPath.ConfigPathString)
					        {
					            _configPath.SetConfigPath(ConfigurationPathBox.ConfigPathTextBox.Text);
					        }
                            //start adp detector

					        _baudTest = 0;
						    // Detection starts at the first rate in bauds, replacing the user's
						    // rate; the user's value stays in _baudrate so it can be restored if
						    // nothing is found.
						    try
						    {
						        _serialPort.BaudRate = (int)bauds[_baudTest];
						        BaudRate.Text = ((int)bauds[_baudTest]).ToString();
						    }
						    catch (Exception)
						    {
						    }
						    // Both detectors are fed from SourceUi, so they see the same received
						    // bytes that the poll timer broadcasts.
						    _ADPdetector = new ADPDetector(SourceUi.SourceName, SourceUi);
						    _streamDetector = new StreamDetector(SourceUi.SourceName, SourceUi);
						    _protocolSearchLabel = new Label
						    {
						        Content = "Searching for protocols",
						        FontSize = 48
						    };
						    _app.stackPanel1.Children.Add(_protocolSearchLabel);
						    _detectorCounter = 0;

					        // Checks every 300 ms; DetectorPoll runs until a protocol is found or
					        // its 29-tick limit is reached.
					        _detectorTimer = new DispatcherTimer();
					        _detectorTimer.Tick += new EventHandler(DetectorPoll);
					        _detectorTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
					        _detectorTimer.Start();
					    }
						// Settings are locked while connected; the device combo box stays locked
						// until disconnect.
						BaudRate.IsEnabled = false;
						Parity.IsEnabled = false;
						Stop.IsEnabled = false;
						ConnectButton.Content = "Disconnect";
						DevicesComboBox.IsEnabled = false;
						// Sending and polling start only after the port is confirmed open, since
						// both use _serialPort unguarded.
						_sendTimer.Start();
						_pollDeviceTimer.Start();
					}
				}
			}
			else
			{
				// Disconnect path: controls are re-enabled, DTR is dropped and views created for
				// this connection are removed.
				if (_serialPort != null)
				{
					ConnectButton.Content = "Connect";
					BaudRate.IsEnabled = true;
					Parity.IsEnabled = true;
					Stop.IsEnabled = true;
					try
					{
						_serialPort.DtrEnable = false;
					}
                    catch (System.IO.IOException)
					{
					}
					if (_terminal != null)
					{
						_app.stackPanel1.Children.Remove(_terminal);
						_terminal = null;
					}
					if (ClearDashboard.IsChecked == true)
					{
						// Walks the children backwards because elements are removed during the
						// loop and a forward index would skip the element after each removal.
						for (int i = _app.stackPanel1.Children.Count - 1; i >= 0; i--)
						{
							UIElement element = _app.stackPanel1.Children[i];
							if (element is DashboardPanel)
							{
								// Dashboard panels are removed when they belong to this port or
								// carry the fixed "HawkeyeDevice" id; converters are removed only
								// when they were created by auto-configuration.
								if (_serialPort.PortName == ((DashboardPanel) element).DeviceId ||
								    "HawkeyeDevice" == ((DashboardPanel) element).DeviceId)
								{
									_app.stackPanel1.Children.Remove(element);
									((IDisposable) element).Dispose();
								}
							}
							else if (element is Terminal)
							{
								if (_serialPort.PortName == ((Terminal) element).DeviceId)
								{
									_app.stackPanel1.Children.Remove(element);
								}
							}
							else if (element is Adp)
							{
								if (_serialPort.PortName == ((Adp) element).DeviceId)
								{
									_app.stackPanel1.Children.Remove(element);
									((IDisposable) element).Dispose();
								}
							}
						    else if (element is HawkeyeConverter && ((HawkeyeConverter)element).IsAutoConfig)
						    {
						        _app.stackPanel1.Children.Remove(element);
						    }
						}
					}
					Logger.Cleanup();
					ClearDashboard.Visibility = Visibility.Hidden;
					DevicesComboBox.IsEnabled = true;
					// Also stops a search still running and removes its label; the removal is a
					// no-op if the label was already taken down.
					if (_detectorTimer != null)
					{
						_detectorTimer.Stop();
						_app.stackPanel1.Children.Remove(_protocolSearchLabel);
					}
					// Timers stop before Close so no tick reads from or writes to a closed port.
					_pollDeviceTimer.Stop();
				    try
				    {
				        _serialPort.Close();
				    }
                    catch (System.IO.IOException)
				    {
				    }
                    _sendTimer.Stop();
				}
			}
		}

	    /// <summary>
	    /// Each 300 ms tick checks the stream detector first, then the ADP detector; with neither,
	    /// every third tick moves to the next rate in bauds, so each rate gets about 900 ms.
	    /// </summary>
	    private void DetectorPoll(object sender, EventArgs e)
	    {
            bool bDetected = false;
            if (_streamDetector.StreamDetected())
	        {
	            Window.Minimize();
	            
	            ConnectButton.IsEnabled = true;
	            _detectorTimer.Stop();
	            // The converter is given the detected stream identifier and the configuration path
	            // used for auto-configuration.
	            _dataStreamer = new HawkeyeConverter(_app, _streamDetector.GetStreamUID(), _configPath);
                _app.stackPanel1.Children.Remove(_protocolSearchLabel);
	            // Inserted just before the last child of the main stack panel rather than
	            // appended.
	            _app.stackPanel1.Children.Insert(_app.stackPanel1.Children.Count-1, _dataStreamer);
                _app.StatusMessage("Detected data stream on " + _serialPort.PortName + ".");
                Coupler.Couple(SourceUi, _dataStreamer.SinkUi);
                // One-shot 50 ms timer that minimises the new converter's window once, then stops
                // itself.
                _dataStreamMinimizeTimer = new DispatcherTimer();
                _dataStreamMinimizeTimer.Tick += new EventHandler(MinimizeDataStream);
                _dataStreamMinimizeTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
                _dataStreamMinimizeTimer.Start();
	            ClearDashboard.Visibility = Visibility.Visible;
	            bDetected = true;
	        }
	        else if (_ADPdetector.ADPDetected())
	        {
	            Window.Minimize();
	            
	            ConnectButton.IsEnabled = true;
	            _detectorTimer.Stop();
	            var adp = new Adp(_app, _serialPort.PortName);
                _app.stackPanel1.Children.Remove(_protocolSearchLabel);
                _app.stackPanel1.Children.Add(adp);
                _app.StatusMessage("Detected ADP on " + _serialPort.PortName + ".");
                // Two-way coupling: ADP output goes into this panel's input for sending, and
                // received bytes feed the ADP view.
                Coupler.Couple(adp.DataSourceUI, SinkUi);
                Coupler.Couple(SourceUi, adp.DataSinkUI);
	            ClearDashboard.Visibility = Visibility.Visible;
                bDetected = true;
	        }
	        else
	        {
                // Trace: counter 2, 5, 8 and so on trigger a step, so the index reaches the last
                // rate (index 8) at counter 23 and then stays there.
                if (_detectorCounter%3 == 2)
	            {
                    if (_baudTest < bauds.Count - 1)
                    {
                        _baudTest++;
                    }
                    try
                    {
                        _serialPort.BaudRate = (int)bauds[_baudTest];
                        BaudRate.Text = ((int)bauds[_baudTest]).ToString();
                    }
                    catch (System.IO.IOException)
                    {
                        // If the port refuses the new rate, jumping to 28 makes the increment
                        // below reach 29 and end the search on this tick.
                        _detectorCounter = 28;
                    }
	            }
	        }
	        if (!bDetected)
	        {
	            // The 29th tick without detection ends the search, about 8.7 s, and restores the
	            // rate the user entered if the port is still open.
	            if (++_detectorCounter == 29)
	            {
	                _app.StatusMessage("Protocol not detected on " + _serialPort.PortName + ".");
	                _detectorTimer.Stop();
	                if (_serialPort.IsOpen)
	                {
	                    _serialPort.BaudRate = _baudrate;
	                }
                    _app.stackPanel1.Children.Remove(_protocolSearchLabel);
	            }
	        }
	        if (bDetected)
	        {
	            // Detector inputs are disconnected and the detectors released once a protocol is
	            // found, so they stop receiving data.
	            _ADPdetector.GetSinkUI().DisconnectSource();
	            _streamDetector.GetSinkUI().DisconnectSource();
	            _ADPdetector = null;
                _streamDetector = null;
                    
	        }
	    }

        private void MinimizeDataStream(object sender, EventArgs e)
	    {
	        _dataStreamer.Window.Minimize();
            _dataStreamMinimizeTimer.Stop();
	        _dataStreamMinimizeTimer = null;
	    }

	    /// <summary>
	    /// Terminal and auto-detect are mutually exclusive; checking either clears the other. The
	    /// null check covers events raised while the XAML is still loading, before the other
	    /// control exists.
	    /// </summary>
	    private void OpenTerminal_Checked(object sender, RoutedEventArgs e)
	    {
	        if (AutoDetect != null)
	        {
	            AutoDetect.IsChecked = false;
	        }
	    }

	    private void DTRBox_Checked(object sender, RoutedEventArgs e)
		{
			if (_serialPort != null)
			{
				// Applies the line change immediately to an open or previously created port;
				// before the first connect the checkbox value is used when the port is built.
				_serialPort.DtrEnable = true;
			}
		}

		private void DTRBox_Unchecked(object sender, RoutedEventArgs e)
		{
			if (_serialPort != null)
			{
				_serialPort.DtrEnable = false;
			}
		}

		private void RTSBox_Unchecked(object sender, RoutedEventArgs e)
		{
			if (_serialPort != null)
			{
				_serialPort.RtsEnable = false;
			}
		}

		private void RTSBox_Checked(object sender, RoutedEventArgs e)
		{
			if (_serialPort != null)
			{
				_serialPort.RtsEnable = true;
			}
		}

        private int _baudrate;
        private HawkeyeConverter _dataStreamer;
        private DispatcherTimer _dataStreamMinimizeTimer;

        /// <summary>
        /// Lets the user choose the auto-configuration folder, starting from the last folder stored
        /// in the registry or c:\ by default; a cancelled dialog leaves an empty name and changes
        /// nothing.
        /// </summary>
        private void AutoDetectLink_OnClick(object sender, RoutedEventArgs e)
	    {
	        FolderSelectDialog folderDialog = new FolderSelectDialog();
	        folderDialog.InitialDirectory = RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistryConfigPreviousFolder, @"c:\");
	        folderDialog.Title = "Select path for auto configuration files";
	        // IntPtr.Zero opens the dialog without an owner window.
	        folderDialog.ShowDialog(IntPtr.Zero);
	        if (folderDialog.FileName != "")
	        {
	            _configPath.SetConfigPath(folderDialog.FileName);
                RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryConfigPreviousFolder, folderDialog.FileName);
	        }
	    }

        private void AutoDetect_OnChecked(object sender, RoutedEventArgs e)
	    {
	        // The auto-detect choice is persisted at once so it is restored by UserControl_Loaded
	        // next time.
	        RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistrySerialPortAutoDetect, true);
            if (OpenTerminal != null)
            {
                OpenTerminal.IsChecked = false;
            }
            // The path box is shown only if the user also asked to see it; the null check covers
            // events raised while the XAML is still loading.
            if (ConfigurationPathBox != null)
            {
                ShowConfigPath.Visibility = Visibility.Visible;
                if (ShowConfigPath.IsChecked == true)
                {
                    ConfigurationPathBox.Show();
                }
            }                
	    }

	    private void AutoDetect_OnUnchecked(object sender, RoutedEventArgs e)
	    {
	        RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistrySerialPortAutoDetect, false);
            if (ConfigurationPathBox != null)
            {
                ConfigurationPathBox.Hide();
                ShowConfigPath.Visibility = Visibility.Collapsed;
            }                
	    }

	    private void UserControl_Loaded(object sender, RoutedEventArgs e)
	    {
            #region Load Registry States

            // Auto-detect defaults to on when no registry value is stored, and the path box
            // visibility is then set to match the show-path checkbox.
            AutoDetect.IsChecked = RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistrySerialPortAutoDetect, true);
            if (AutoDetect.IsChecked == true)
            {
                ShowConfigPath.Visibility = Visibility.Visible;
                if (ShowConfigPath.IsChecked == true)
                {
                    ConfigurationPathBox.Show();
                }
                else
                {
                    ConfigurationPathBox.Hide();
                }
            }
            else
            {
                ConfigurationPathBox.Hide();
            }
            #endregion
        }

        private void ShowConfigPath_OnChecked(object sender, RoutedEventArgs e)
        {
            ConfigurationPathBox.Show();
        }

        private void ShowConfigPath_OnUnchecked(object sender, RoutedEventArgs e)
        {
            ConfigurationPathBox.Hide();
        }
    }
}
