using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views.Dashboard;
using Microsoft.Win32;

namespace DataVisualizerLib.Views.Converters.Data_Streamer
{
	/// <summary>
	/// Interaction logic for HawkeyeConverter.xaml
	/// </summary>
	public partial class HawkeyeConverter : UserControl
	{
		private const int GridXMax = 0x100;
		private const int GridYMax = 0x100;
		private const string RegistryModuleName = "DataVisualizer";
		private const string RegistryFileMruList = "DataStreamConfigurationMruList";

		/// <summary>
		/// Counter that stores the number of created data stream sinks
		/// and is used to generate unique names.
		/// </summary>
		private static int _hawkeyeCount;

		private readonly List<DataStreamerVariable> _variables;	// Dynamic array used to store variables
		/// <summary>
		/// Index into _variables of the variable that takes the next payload byte.
		/// </summary>
		private int _variableCounter;							// Variables counter (for cardinality control)
		private bool _configured;								// Flag signaling if data stream has been parsed from file

		private StreamReader _file;	// Configuration file
		/// <summary>
		/// Counts payload bytes only, without the leading and trailing check bytes; it is the sum
		/// of the sizes of all variables.
		/// </summary>
		private int _rawSize;		// Size of data chunk that is to be expected from TX device

		/// <summary>
		/// Specifies if Data Streamer should configure itself according to
		/// configuration file
		/// </summary>
		public bool IsAutoConfig { get; private set; }

		private readonly List<Packet> _rawBuffer = new List<Packet>();	// Buffer that stores data before parsing it

		ConfigFiles _configFiles;

		private ConfigPath _configPath;

		/// <summary>
		/// Waiting for configuration data packet
		/// </summary>
		private bool _waitForConfigPacket;

		/// <summary>
		/// Constructor that initializes UI
		/// </summary>
		public HawkeyeConverter(MainControl app)
		{
			App = app;
			InitializeComponent();
			IsAutoConfig = false;

			// The static counter gives each instance a distinct sink name within the process.
			int myCount = _hawkeyeCount++;
			SinkUi.SinkName = "Data Stream " + myCount + " input";
			SinkUi.Type = EndpointType.UInt8;
			SinkUi.RegisterReader(AddData);

			_variables = new List<DataStreamerVariable>();
		}

		/// <summary>
		/// Reference to the main application control
		/// </summary>
		public MainControl App { get; private set; }

		/// <summary>
		/// Used for automatically deploying panel with given uid
		/// </summary>
		/// <param name="app"></param>
		/// <param name="config_uid"></param>
		/// <param name="configPath"></param>
		public HawkeyeConverter(MainControl app, string config_uid, ConfigPath configPath)
		{
			App = app;
			InitializeComponent();

			int myCount = _hawkeyeCount++;

			_configPath = configPath;

			IsAutoConfig = true;

			SinkUi.SinkName = "Data Stream " + myCount + " input";
			SinkUi.Type = EndpointType.UInt8;
			SinkUi.RegisterReader(AddData);

			_variables = new List<DataStreamerVariable>();

			// The ds, db and sc files hold the stream layout, the dashboard and the
			// source-to-element connections.
			_configFiles = new ConfigFiles(config_uid, new[] { "ds", "db", "sc" }, _configPath, true);

			if(_configFiles.FoundConfigFiles())
			{
				FileLabel.Text = _configFiles.GetFullConfigFilePath("ds");
				// The stream layout is loaded first because connections look up sources by
				// variable name.
				LoadConfigurationFile(_configFiles.GetStreamReader("ds"));

				DashboardPanel newDashboard = new DashboardPanel(app, "HawkeyeDevice");
				app.stackPanel1.Children.Add(newDashboard);
				newDashboard.LoadConfigFile(_configFiles.GetStreamReader("db"));
				newDashboard.GetElementFromId(0);

				// Runs after the dashboard has loaded, since element ids resolve against it.
				ConnectEndpoints(newDashboard, _configFiles.GetStreamReader("sc"));
				
				newDashboard.CreateLogSink(_variables);

				Window.Minimize();
			}
		}

		/// <summary>
		/// Creates connections between variable sources and Display Elements
		/// </summary>
		/// <param name="dashboard">Dashboard that will be connected</param>
		/// <param name="filename">Path to endpoints connection file</param>
		private void ConnectEndpoints(DashboardPanel dashboard, string filename)
		{
			// A missing connection file is not an error; no connections are made.
			if(!File.Exists(filename))
				return;


			StreamReader ConnectionsFile = null;
			try
			{
				ConnectionsFile = new StreamReader(filename);
				ConnectEndpoints(dashboard, ConnectionsFile);

				if(ConnectionsFile != null)
					ConnectionsFile.Close();
			}
			catch(Exception)
			{
			}


		}

		/// <summary>
		/// Creates connections between variable sources and Display Elements
		/// </summary>
		/// <param name="dashboard">Dashboard that will be connected</param>
		/// <param name="endpointsFile">File containing the Source-Destination associations</param>
		private void ConnectEndpoints(DashboardPanel dashboard, StreamReader endpointsFile)
		{
			// Each line is name,id or name,id(arg:value;...), for example Temp,3(x:1;y:0). Lines
			// without exactly one comma, unknown names and ids that match no element are skipped.
			// Any exception, such as a non-numeric id, silently ends reading of the rest of the
			// file.
			try
			{
				while(!endpointsFile.EndOfStream)
				{
					string line = endpointsFile.ReadLine();

					string[] connectionTerms = line.Split(',');

					if(connectionTerms.Length != 2)
						continue;

					SourceUI sourceUi = null;

					foreach(var variable in _variables)
					{
						// With duplicate names the last matching variable wins.
						if(connectionTerms[0].Equals(variable.Name))
							sourceUi = variable.SourceUi;
					}

					if(sourceUi == null)
						continue;

					string[] endPointTerms = connectionTerms[1].Split('(');

					uint elementId = Convert.ToUInt32(endPointTerms[0]);

					if (endPointTerms.Length > 1)
					{
						//For elements with more the one source (Ex: Axis)
						var arguments = endPointTerms[1].Split(')')[0].Split(';');
						var argumentList = new Dictionary<string, uint>();

						foreach (var argument in arguments)
						{
							var element = argument.Split(':');
							// Argument names are lower-cased, and a value that is not an unsigned
							// number becomes 0.
							string argumentName = element[0].ToLower();

							uint argumentInput;
							if (!uint.TryParse(element[1], out argumentInput))
								argumentInput = 0;

							argumentList[argumentName] = argumentInput;
						}
						dashboard.GetElementFromId(elementId)?.ConnectSource(sourceUi, argumentList);
					}
					else
						dashboard.GetElementFromId(elementId)?.ConnectSource(sourceUi, null);
				}
			}
			catch(Exception ex)
			{}
		}

		/// <summary>
		/// Loads the list of recently used configuration files
		/// </summary>
		private void HawkeyeControl_Loaded(object sender, RoutedEventArgs e)
		{
			// At most 5 recent files are kept.
			FileLabel.DataContext = RegistrySettings.GetRegistryMruList(RegistryModuleName,
				RegistryFileMruList, 5);      
		}

		private void HawkeyeControl_Unloaded(object sender, RoutedEventArgs e)
		{
			// The list is written back when the control unloads.
			RegistrySettings.SetRegistryMruList(RegistryModuleName, RegistryFileMruList, FileLabel.DataContext as MruList);
		}

		/// <summary>
		/// Called when the data stream input receives new data to be parsed
		/// </summary>
		/// <param name="sender">Data stream UI that sent data</param>
		/// <param name="packet">List of packages associated UART data reception</param>
		public void AddData(SinkUI sender, List<Packet> packet)
		{
			if(packet.Count == 0)
				return;

			// Do nothing until data stream is configured
			if(!_configured)
				return;

			//Join received list of packages into the raw buffer
			//Each packet item is converter to byte follow the configured datatype
			foreach(var item in packet)
			{
				// A string item gives one byte per character, and each character must be in 0..255
				// for Convert.ToByte to succeed.
				string str = item.Data as string;
				if(str != null)
				{
					foreach(char ch in str.ToCharArray())
						_rawBuffer.Add(new Packet(item.TimeStamp, Convert.ToByte(ch)));
				}
				else
				{
					_rawBuffer.Add(new Packet(item.TimeStamp, Convert.ToByte(item.Data)));
				}
			}

			// The same lock is taken while a configuration loads, so variables are not replaced in
			// the middle of a frame.
			lock (_variables)
			{
				//Check if there is enough data on buffer
				int currentDataIndex = 0;
				int dataLefted = _rawBuffer.Count;

				while(_rawBuffer.Count > 0)
				{
					//Automatically identifies the configuration command
					if(IsAutoConfig)
					{
						//Iterate buffer until a configuration packet it found
						while(dataLefted > 0 && (byte)_rawBuffer[currentDataIndex].Data == 0x5F)
						{
							//If packet is incomplete and we have reached the end of buffer, await for a new packet on next call
							if(dataLefted < (19))
							{
								// Bytes before the candidate are dropped and the partial packet is
								// kept for the next call.
								_rawBuffer.RemoveRange(0, currentDataIndex);
								return;
							}

							//Check if configuration packet is correct
							if((byte)_rawBuffer[currentDataIndex + 19 - 1].Data == 0xA0)
							{
								currentDataIndex += 19;
								dataLefted -= 19;
								_waitForConfigPacket = false;
							}
							else
							{
								currentDataIndex += 1;
								dataLefted -= 1;
							}
						}

						// After a frame check has failed, bytes are discarded up to the next 0x5F
						// and parsing waits for more data. No frame is read again until a
						// configuration packet is accepted.
						if(_waitForConfigPacket)
						{
							for(; dataLefted > 0 && (byte)_rawBuffer[currentDataIndex].Data != 0x5F; currentDataIndex++, dataLefted--)
								;
							_rawBuffer.RemoveRange(0, currentDataIndex);
							return;
						}
					}

					// An incomplete frame stays in the buffer from its leading byte on until a
					// later call completes it.
					if(dataLefted < _rawSize + 2)
					{
						_rawBuffer.RemoveRange(0, currentDataIndex);
						return;
					}

					//Make sure we have a complete set of variables
					if((byte)_rawBuffer[currentDataIndex].Data == (255 ^ (byte)_rawBuffer[currentDataIndex + _rawSize + 1].Data))
					{
						foreach(var item in _rawBuffer.GetRange(currentDataIndex + 1, _rawSize))
						{
							// SendData is given one byte at a time, and the index moves on only
							// when it returns true, so a multi-byte or grid variable takes several
							// payload bytes. The index wraps to 0 after the last variable and
							// carries over between frames and calls.
							if(_variables[_variableCounter].SendData((byte)item.Data, item.TimeStamp))
							{
								_variableCounter++;
								if(_variableCounter >= _variables.Count)
								{
									_variableCounter = 0;
								}
							}
						}

						currentDataIndex += 2 + _rawSize;
						dataLefted -= 2 + _rawSize;
					}
					else if (IsAutoConfig)	// Keeps buffer untouched until a configuration packet is found
					{
						_waitForConfigPacket = true;
					}
					else
					{
						// Without auto-config, a failed check slides the window one byte to look
						// for the next frame boundary.
						currentDataIndex += 1;
						dataLefted -= 1;
					}
				}

				_rawBuffer.RemoveRange(0, currentDataIndex);
			}
		}

		/// <summary>
		/// Resets variables counter to 0
		/// </summary>
		private void Reset_Click(object sender, RoutedEventArgs e)
		{
			// The next payload byte goes to the first variable, realigning bytes with variables.
			_variableCounter = 0;
		}

		/// <summary>
		/// Loads configuration file keep on label text
		/// </summary>
		private void LoadButton_Click(object s, RoutedEventArgs e)
		{
			LoadConfigurationFile();
		}

		/// <summary>
		/// Loads configuration file keep on label text
		/// </summary>
		private void LoadConfigurationFile()
		{
			string filename = FileLabel.Text;

			//Check if file exists
			if(!File.Exists(filename))
			{
				MessageBox.Show("File does not exist:\r\n" + filename, "Data Streamer");
				return;
			}

			(FileLabel.DataContext as MruList)?.AddToList(filename);

			//Parse file and initializes UI changes
			_file = new StreamReader(filename);

			// The path was already added to the recent list, so it stays there even when parsing
			// fails.
			LoadConfigurationFile(_file);

			_file.Close();
		}

		/// <summary>
		/// Loads configuration data from file
		/// </summary>
		/// <param name="file">Opened stream file</param>
		private void LoadConfigurationFile(StreamReader file)
		{
			// Each line is type,x,y,name with an optional pair of converter arguments as fifth and
			// sixth terms. Line order sets the order in which variables take payload bytes: lines
			// of type B, D and F give _rawSize 1 + 2 + 4 = 7, so frames of 9 bytes.
			lock (_variables)
			{
				//Parse configuration lines
				int lineCount = 0;


				for(int i = 0; i < _variables.Count; i++)
				{
					// Old sources are decoupled before the list is cleared so their sinks stop
					// getting data from variables no longer in use.
					_variables[i].SourceUi.DecoupleAllSinks();
				}

				 _variables.Clear();
				_configured = false;
				_variableCounter = 0;

				// Raw size of package to be expected from device
				_rawSize = 0;

				int maxX = 0;
				int maxY = 0;
				while(!file.EndOfStream)
				{
					string CurrentLine = file.ReadLine();
					lineCount++;

					if (CurrentLine == null)
						continue;
					var terms = CurrentLine.Split(',');
					// Lines with no comma, empty ones included, are skipped but still counted for
					// the line numbers in messages.
					if(terms.Length == 1)
						continue;

					try
					{
						var datatype = EndpointType.All;
						int varXposition, varYposition;
						string sourceName;


						int colspan = 0;
						int rowspan = 0;

						if(terms.Length < 4)
						{
							MessageBox.Show("Wrong parameter count on line "
											+ lineCount + ".",
											"File parsing error");
							return;
						}

						//Parse line
						varXposition = int.Parse(terms[1]);
						varYposition = int.Parse(terms[2]);
						sourceName = terms[3];

						string type = terms[0];

						// Grid types carry their size as <columns x rows>, so GD<4x3> adds 2 * 4 *
						// 3 = 24 bytes to _rawSize.
						if (type.StartsWith("G") || type.StartsWith("-G"))
						{
							string[] grid = terms[0].Split('<');

							// Stays true, and ends loading with an invalid format message, unless
							// both sizes parse and the prefix is a known grid type.
							bool isTypeValid = true;// Type valid for variable group test

							if (grid.Length == 2 && grid[1].EndsWith(">")) {
								string[] cs = grid[1].TrimEnd('>').Split('x');
								if (cs.Length == 2) {
									// A size that is negative or not a number throws here; the
									// exception is swallowed and reported as an invalid format.
									try
									{
										colspan = (int) Convert.ToUInt32(cs[0]);
										rowspan = (int) Convert.ToUInt32(cs[1]);

										switch(grid[0])
										{
											case "GB":
												datatype = EndpointType.Gridu8;
												_rawSize += colspan*rowspan;
												break;
											case "-GB":
												datatype = EndpointType.Grid8;
												_rawSize += colspan * rowspan;
												break;
											case "GD":
												datatype = EndpointType.Gridu16;
												_rawSize += 2 * colspan * rowspan;
												break;
											case "-GD":
												datatype = EndpointType.Grid16;
												_rawSize += 2 * colspan * rowspan;
												break;
											case "GW":
												datatype = EndpointType.Gridu32;
												_rawSize += 4 * colspan * rowspan;
												break;
											case "-GW":
												datatype = EndpointType.Grid32;
												_rawSize += 4 * colspan * rowspan;
												break;
											case "GF":
												datatype = EndpointType.GridFloat;
												_rawSize += 4*colspan*rowspan;
												break;
											case "GDF":
												datatype = EndpointType.GridDouble;
												_rawSize += 8*colspan*rowspan;
												break;
											default:
												MessageBox.Show("Invalid datatype. Line "+lineCount+ ".",
													"File parsing error");
												file.Close();
												return;
										}
										isTypeValid = false;
									}
									catch (Exception ex) {}
								}
							}

							if (isTypeValid) {
								MessageBox.Show("Invalid format. Line " + lineCount + ".",
									"File parsing error");
								return;
							}
						}
						else
						{
							switch(terms[0])
							{
								case "B":
									datatype = EndpointType.UInt8;
									_rawSize += 1;
									break;
								case "-B":
									datatype = EndpointType.Int8;
									_rawSize += 1;
									break;
								case "D":
									datatype = EndpointType.UInt16;
									_rawSize += 2;
									break;
								case "-D":
									datatype = EndpointType.Int16;
									_rawSize += 2;
									break;
								case "W":
									datatype = EndpointType.UInt32;
									_rawSize += 4;
									break;
								case "-W":
									datatype = EndpointType.Int32;
									_rawSize += 4;
									break;
								case "F":
									datatype = EndpointType.Float;
									_rawSize += 4;
									break;
								case "DF":
									datatype = EndpointType.Double;
									_rawSize += 8;
									break;
								default:
									MessageBox.Show("Invalid datatype. Line " + lineCount + ".",
										"File parsing error");
									file.Close();
									return;
							}
						}

						// Positions from 1 up to and including 256 are accepted.
						if(varXposition > GridXMax || varXposition < 1)  //Check for Out of bounds position
						{
							MessageBox.Show("Grid X index must be from 1 to " + GridXMax +
											". Line " + lineCount + ".",
											"File parsing error");
							return;
						}

						if(varYposition > GridYMax || varYposition < 1)  //Check for Out of bounds position
						{
							MessageBox.Show("Grid Y index must be from 1 to " + GridYMax +
											". Line " + lineCount + ".",
											"File parsing error");

							return;
						}

						// The largest positions seen set the number of columns and rows built by
						// UpdateGrid.
						if(varXposition > maxX)
							maxX = varXposition;
						if(varYposition > maxY)
							maxY = varYposition;

						SourceUI sourceUi = new SourceUI {SourceName = sourceName, Type = datatype};
						var newVariable = new DataStreamerVariable(datatype, varXposition, varYposition, sourceName, sourceUi, new Label(), colspan, rowspan);

						// Converter arguments are read only when exactly six terms are present; a
						// fifth term on its own is ignored.
						if(terms.Length == 6)
							newVariable.InitConverter(terms[4], terms[5]);

						_variables.Add(newVariable);
					}
					catch(FormatException ex)
					{
						MessageBox.Show("Invalid grid index. Line " + lineCount + ".",
										"File parsing error");
						return;
					}
					catch(ArgumentException ex)
					{
						MessageBox.Show("Invalid variable name. Line " + lineCount +
										". Try removing all spaces.", "File parsing error");
						return;
					}
				}

				UpdateGrid(maxX, maxY);

				_variableCounter = 0;
			}
		}

		/// <summary>
		/// Initializes UI grid with given grid size
		/// </summary>
		/// <param name="columns">Number of columns defined in the grid</param>
		/// <param name="rows">Number of rows defined in the grid</param>
		private void UpdateGrid(int columns, int rows)
		{
			var nuGrid = new Grid();

			//Creates grid defitions
			for(int i = 1; i <= columns; i++)
			{
				nuGrid.ColumnDefinitions.Add(new ColumnDefinition());
			}

			for(int i = 1; i <= rows; i++)
			{
				nuGrid.RowDefinitions.Add(new RowDefinition());
			}

			//Populate grid UI
			foreach(var item in _variables)
			{
				var varGrid = new Grid();
				varGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) });
				varGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) });
				varGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) });
				varGrid.RowDefinitions.Add(new RowDefinition {  });

				var tempSourceUi = item.SourceUi;
				tempSourceUi.Margin = new Thickness(3);
				Grid.SetRow(tempSourceUi, 0);
				Grid.SetColumn(tempSourceUi, 0);
				varGrid.Children.Add(tempSourceUi);


				var tempLabel = new Label { Content = item.Name };
				Grid.SetRow(tempLabel, 0);
				Grid.SetColumn(tempLabel, 1);
				varGrid.Children.Add(tempLabel);

				Grid.SetRow(item.Label, 0);
				Grid.SetColumn(item.Label, 2);
				varGrid.Children.Add(item.Label);

				// Column and Row are 1-based here; position 1 is the first grid cell.
				Grid.SetColumn(varGrid, item.Column - 1);
				Grid.SetRow(varGrid, item.Row - 1);

				nuGrid.Children.Add(varGrid);
			}


			//Adds grid margin division
			for(int x = 0; x < columns; x++)
			{
				for(int y = 0; y < rows; y++)
				{
					// Every cell gets a top and a left line, while right and bottom lines are
					// added only on the last column and row, so shared edges are drawn once.
					var line = new System.Windows.Shapes.Rectangle
								{
									StrokeThickness = 1,
									Height = 1,
									VerticalAlignment = VerticalAlignment.Top,
									Stroke = new System.Windows.Media.SolidColorBrush(
									System.Windows.Media.Color.FromRgb(0, 0, 0))
								};

					Grid.SetColumn(line, x);
					Grid.SetRow(line, y);
					nuGrid.Children.Add(line);

					line =
						new System.Windows.Shapes.Rectangle
						{
							StrokeThickness = 1,
							Width = 1,
							HorizontalAlignment = HorizontalAlignment.Left,
							Stroke =
								new System.Windows.Media.SolidColorBrush(
								System.Windows.Media.Color.FromRgb(0, 0, 0))
						};

					Grid.SetColumn(line, x);
					Grid.SetRow(line, y);
					nuGrid.Children.Add(line);

					if(x == columns - 1)
					{
						line =
							new System.Windows.Shapes.Rectangle
							{
								StrokeThickness = 1,
								Width = 1,
								HorizontalAlignment = HorizontalAlignment.Right,
								Stroke =
									new System.Windows.Media.SolidColorBrush(
									System.Windows.Media.Color.FromRgb(0, 0, 0))
							};

						Grid.SetColumn(line, x);
						Grid.SetRow(line, y);
						nuGrid.Children.Add(line);
					}

					if(y == rows - 1)
					{
						line =
							new System.Windows.Shapes.Rectangle
							{
								StrokeThickness = 1,
								Height = 1,
								VerticalAlignment = VerticalAlignment.Bottom,
								Stroke =
									new System.Windows.Media.SolidColorBrush(
									System.Windows.Media.Color.FromRgb(0, 0, 0))
							};

						Grid.SetColumn(line, x);
						Grid.SetRow(line, y);
						nuGrid.Children.Add(line);
					}
				}
			}

			GridStack.Children.Clear();
			GridStack.Children.Add(nuGrid);

			// Only from here on does AddData accept data, and the variable index restarts at the
			// first variable.
			_configured = true;
			_variableCounter = 0;

			ResetButton.IsEnabled = true;
		}

		private void Window_OnClose(object sender, EventArgs e)
		{
			// The sink is disconnected before removal so no data reaches a removed control. Parent
			// must be a StackPanel or the cast throws.
			SinkUi.DisconnectSource();
			((StackPanel)Parent).Children.Remove(this);
		}

		private void BrowseButton_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new OpenFileDialog
			{
				Filter = "All files|*.*",
				Title = ("Open Configuration File")
			};

			if(dlg.ShowDialog() == true)
			{
				FileLabel.Text = dlg.FileName;
			}
		}
	}
}
