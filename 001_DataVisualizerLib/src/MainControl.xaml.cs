/*
 * Hosts the main view of the data visualizer: a tree of view types, a panel that stacks the opened
 * views, and a toolbar for theme, help, demo mode, scroll pause and window sync. Double-clicking a
 * tree leaf creates an instance of the Type in its Tag, passing this control to its constructor,
 * and AddView stacks it. Demo-mode and theme changes reach other code through multicast delegates
 * that views subscribe to. The minimized state of the connection panels and the chosen theme are
 * read from the registry at construction and written back in Close, which also cleans up every
 * open view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using Arction.Wpf.Charting;
using DataVisualizerLib.Devices.UI;
using DataVisualizerLib.Views;
using DataVisualizerLib.Views.ADP;
using DataVisualizerLib.Views.Converters.Data_Streamer;
using DataVisualizerLib.Views.Dashboard;
using DataVisualizerLib.Views.Graph;
using DataVisualizerLib.Views.Logging;
using DataVisualizerLib.Utils;
using System.Collections.Generic;

namespace DataVisualizerLib
{
	public partial class MainControl
	{
		/// <summary>
		/// Registry module and value names; the panel-minimized values are read in the constructor
		/// and written in Close.
		/// </summary>
		private const string RegistryModuleName = "DataVisualizer";
		private const string RegistryTheme = "Theme";
		private const string RegistryEdbgControlPanelMinimized = "EdbgControlPanelMinimized";
		private const string RegistrySerialPortControlPanelMinimized = "SerialPortControlPanelMinimized";

		public delegate void LoggingModeChanged(bool val);
		public delegate void SetDemoModeDelegate(bool enable);
		public delegate void ThemeChangedDelegate();

		/// <summary>
		/// Refreshes the time label every 50 ms for as long as the control exists.
		/// </summary>
		private readonly DispatcherTimer _pollTimestamp;
		public bool IsExtension = false;
		public bool IsAS7Extension = false;
		/// <summary>
		/// Set by the first AddView, which clears the panel's initial contents once.
		/// </summary>
		bool _hasInstructionViewBeenRemoved = false;
		public bool LoggingEnabled {
			get { return _loggingEnabled; }
			// Each assignment notifies LogModeChanged, even when the value is unchanged.
			set {
				_loggingEnabled = value;
				if (LogModeChanged != null)
				{
					LogModeChanged.Invoke(_loggingEnabled);
				}
			}
		}
		private bool _isDemo;

		public bool AutoCheckEnabled { get; set; }
		private SetDemoModeDelegate _setDemoMode;
		public LoggingModeChanged LogModeChanged;
		private ThemeChangedDelegate _themeChanged;
		private bool _loggingEnabled;
		/// <summary>
		/// True for the "Executive" theme; UseLightTheme returns this value.
		/// </summary>
		private bool _executiveMode;

		private SerialPortControlPanel _serialPanel;
		private DispatcherTimer _serialPanelMinimizeTimer;

		private EDBGControlPanel _edbgPanel;
		private DispatcherTimer _edbgPanelMinimizeTimer;

		public MainControl()
		{
			// Runs before InitializeComponent so the charting library has its key before any chart
			// in the XAML is built.
			LightningChartUltimate.SetDeploymentKey("LIGHTNINGCHART_DEPLOYMENT_KEY");
			InitializeComponent();
			PopulateViewTree();
			_edbgPanel = new EDBGControlPanel(this);
            AddView(_edbgPanel);
			_serialPanel = new SerialPortControlPanel(this);
			AddView(_serialPanel);

			bool spMinimized = RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistrySerialPortControlPanelMinimized, true);
			if (spMinimized)
			{
				_serialPanelMinimizeTimer = new DispatcherTimer();
				_serialPanelMinimizeTimer.Tick += MinimizeSerialPanel;
				// A zero interval makes the tick run on a later dispatcher pass, after the
				// constructor returns, so the newly added panel is minimized only once it is in
				// the UI.
				_serialPanelMinimizeTimer.Interval = new TimeSpan(0, 0, 0, 0, 0);
				_serialPanelMinimizeTimer.Start();
			}

			bool edbgMinimized = RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistryEdbgControlPanelMinimized, true);
			// The DGI panel is minimized only when the serial panel is not, so at most one of them
			// starts minimized.
			if (edbgMinimized && !spMinimized)
			{
				_edbgPanelMinimizeTimer = new DispatcherTimer();
				_edbgPanelMinimizeTimer.Tick += MinimizeEdbgPanel;
				_edbgPanelMinimizeTimer.Interval = new TimeSpan(0, 0, 0, 0, 0);
				_edbgPanelMinimizeTimer.Start();
			}

			_pollTimestamp = new DispatcherTimer();
			_pollTimestamp.Tick += PollTimestamp;
			_pollTimestamp.Interval = new TimeSpan(0, 0, 0, 0, 50);
			_pollTimestamp.Start();
			
			string[] args = Environment.GetCommandLineArgs();
			if (args.Length > 1)
			{
				// args[0] is the program path, so "-cedbg <target>" needs exactly three entries;
				// any other shape is ignored.
				if(args[1].Equals("-cedbg") && args.Length == 3)
				{
					_edbgPanel.Connect(args[2],true);
				}
			}

			Panic.RegisterPanicAction(ApplicationPanic);

			// A stored 1 selects the Executive theme, and any other value selects Default. The
			// drop-down is closed here, so the selection handler does not write the value back to
			// the registry.
			_executiveMode = RegistrySettings.GetRegistrySetting(RegistryModuleName, RegistryTheme, 0) == 1;
			ThemeBox.SelectedIndex = _executiveMode ? 1 : 0;
		}

		/// <summary>
		/// Runs once: the deferred timer is stopped and dropped after its first tick.
		/// </summary>
		void MinimizeSerialPanel(object sender, EventArgs e)
		{
			_serialPanel.Window.Minimize();

			if (_serialPanelMinimizeTimer != null)
			{
				_serialPanelMinimizeTimer.Stop();
				_serialPanelMinimizeTimer = null;
			}
		}

		void MinimizeEdbgPanel(object sender, EventArgs e)
		{
			_edbgPanel.Window.Minimize();

			if (_edbgPanelMinimizeTimer != null)
			{
				_edbgPanelMinimizeTimer.Stop();
				_edbgPanelMinimizeTimer = null;
			}
		}

		public bool UseLightTheme()
		{
			return _executiveMode;
		}

		/// <summary>
		/// Windows are gathered first and closed in a second loop. That way the loop over Children
		/// is not disturbed if closing a window changes that collection.
		/// </summary>
		public void ApplicationPanic(string msg)
		{
			List<SimpleWindow> simpleWindows = new List<SimpleWindow>();
			// Prepare views for clean up.
			foreach (var child in stackPanel1.Children)
			{
				UserControl userControl = child as UserControl;
				SimpleWindow window = null;
				if (userControl != null) window = userControl.Content as SimpleWindow;
				if (window != null) { simpleWindows.Add(window); }
			}

			// Close all views.
			foreach (var window in simpleWindows)
			{
				window.Close_Click(this, null);
			}

			MessageBox.Show("An unrecoverable error occured. \nAll connections are shut down and all windows are closed. \nMessage is: " + msg, "Critical error");
		}

		/// <summary>
		/// A null service means standalone use. The studio variant also needs PC-sample capability,
		/// and only that variant shows the help button in place of About.
		/// </summary>
		public void SetStudioService(IStudioService service)
		{
			IsExtension = service != null;
			IsAS7Extension = service != null ? service.HasPCSampleCapability() : false;
			StudioHelper.SetStudioService(service);
			if (service != null)
			{
				service.RegisterHelp(HelpMe);
			}

			if (IsAS7Extension)
			{
				AboutButton.Visibility = Visibility.Collapsed;
				HelpMeButton.Visibility = Visibility.Visible;
			}
			else
			{
				AboutButton.Visibility = Visibility.Visible;
			}
		}
		/// <summary>
		/// Saves the panel states, cleans up every view, then empties the panel. A hidden DGI panel
		/// is saved as minimized, and a hidden serial panel as not minimized.
		/// </summary>
		public void Close()
		{
			if (_edbgPanel != null && _edbgPanel.IsVisible)
			{
				RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryEdbgControlPanelMinimized, _edbgPanel.Window.IsMinimized());
			}
			else
			{
				RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryEdbgControlPanelMinimized, true);
			}

			if (_serialPanel != null && _serialPanel.IsVisible)
			{
				RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistrySerialPortControlPanelMinimized, !_serialPanel.Window.IsExpanded());
			}
			else
			{
				RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistrySerialPortControlPanelMinimized, false);
			}

			var edbg = from element in stackPanel1.Children.OfType<EDBGControlPanel>() select element;
			// ToList takes a snapshot, so a CleanUp that changes Children cannot break the loop.
			foreach (EDBGControlPanel edbgControlPanel  in edbg.ToList())
			{
				edbgControlPanel.CleanUp();
			}
			var tcpServers = from element in stackPanel1.Children.OfType<TCPServer>() select element;
			foreach (TCPServer tcpServer in tcpServers.ToList())
			{
				tcpServer.CleanUp();
			}
			 
			foreach (UIElement element in stackPanel1.Children)
			{
				(element as Graph)?.CleanUp();
				(element as DashboardPanel)?.CleanUp();
				(element as Oscilloscope)?.CleanUp();
				(element as Power)?.CleanUp();
			}

			stackPanel1.Children.Clear();
		}

		/// <summary>
		/// The new handler is called at once with the current mode so it starts in sync.
		/// </summary>
		public void AddDemoModeHandler(SetDemoModeDelegate setDemoModeDelegate)
		{
			_setDemoMode += setDemoModeDelegate;
			setDemoModeDelegate.Invoke(_isDemo);
		}

		public void RemoveDemoModeHandler(SetDemoModeDelegate setDemoModeDelegate)
		{
			if (_setDemoMode != null)
			{
				_setDemoMode -= setDemoModeDelegate;
			}
		}

		/// <summary>
		/// Demo mode hides the configuration panel, then informs every subscribed handler.
		/// </summary>
		public void SetDemoMode(bool mode)
		{
			ConfigPanel.Visibility = mode ? Visibility.Collapsed : Visibility.Visible;
			
			_isDemo = mode;
			if (_setDemoMode != null)
			{
				_setDemoMode.Invoke(mode);
			}
		}

		public void StatusMessage(string msg)
		{
			// Appends one line per message, for example "14:03:07.215: connected".
			statusBox.Text = statusBox.Text + DateTime.Now.ToString("HH:mm:ss.fff") + ": " + msg + "\n";
			statusBox.ScrollToEnd();
		}

		/// <summary>
		/// While the clock runs, it shows the current time. Once no views remain, it shows zero and
		/// the clock is reset and stopped.
		/// </summary>
		private void PollTimestamp(object sender, EventArgs e)
		{
			if (TimeMachine.Started())
			{
				if (stackPanel1.Children.Count == 0)
				{
					TimeLbl.Content = "00:00:00.000000";
					TimeMachine.ResetAndStop();
				}
				else
				{
					TimeLbl.Content = TimeMachine.GetNow().ToString();
				}
			}
		}

		private void DemoModeCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			_isDemo = true;
			if (_setDemoMode != null)
			{
				_setDemoMode.Invoke(true);
			}
		}

		private void DemoModeCheckBox_UnChecked(object sender, RoutedEventArgs e)
		{
			_isDemo = false;
			if (_setDemoMode != null)
			{
				_setDemoMode.Invoke(false);
			}
		}

		//Dragging and dropping of views
		private void StackPanel1_OnDragOver(object sender, DragEventArgs e)
		{
			//Scroll up/down
			Point pos = e.GetPosition(ScrollViewer1);
			if (ScrollViewer1.ComputedVerticalScrollBarVisibility == Visibility.Visible)
			{
				// Scroll zones are 30 px at each edge, or half the viewport if that is smaller.
				// For a 400 px viewport, Y below 30 scrolls up and Y above 370 scrolls down. For
				// 40 px the margin is 20, so every position scrolls one way or the other.
				double margin = Math.Min(30, ScrollViewer1.ViewportHeight / 2);
				if (pos.Y < margin)
				{
					ScrollViewer1.LineUp();
				}
				else if (pos.Y > ScrollViewer1.ViewportHeight - margin)
				{
					ScrollViewer1.LineDown();
				}
			}
		}

		private void AboutButton_Click(object sender, RoutedEventArgs e)
		{
			// find parent window if any
			DependencyObject obj = VisualTreeHelper.GetParent(this);
			// Walks up the visual tree to the hosting Window, which becomes the dialog owner. If
			// no Window is found the owner is null.
			while (obj != null && !(obj is Window))
				obj = VisualTreeHelper.GetParent(obj);

			var aboutBox = new AboutBox(obj as Window);
			aboutBox.ShowDialog();
		}


		private void CollectGarbage(object sender, EventArgs e)
		{
		}

		private void MainControl_OnUnloaded(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Category nodes carry a string Tag; leaves carry the Type that a double-click creates.
		/// Uid names the standalone help page opened by F1.
		/// </summary>
		private void PopulateViewTree()
		{
			var connections = new TreeViewItem { Header = "External Connection", Tag = "EXTERNALCONNECTION", Uid = "GUID-977A1C62-4E25-4D69-82A8-49B8DE721299" };
			connections.Items.Add(new TreeViewItem { Header = "Data Gateway Interface (DGI)", Tag = typeof(EDBGControlPanel), Uid = "GUID-1106DC87-9E9B-4331-991E-0B712AF7A037" });
			connections.Items.Add(new TreeViewItem { Header = "Serial Port", Tag = typeof(SerialPortControlPanel), Uid = "GUID-809F8335-EF2C-40A1-9422-1C44F20EEE54" });
			connections.Items.Add(new TreeViewItem { Header = "TCP Server", Tag = typeof(TCPServer) });
			ViewTree.Items.Add(connections);

			var visualization = new TreeViewItem { Header = "Visualization", Tag = "VISUALIZATION", Uid = "GUID-0140C4D8-A60C-458B-A982-3D3C9AB61C37" };
			visualization.Items.Add(new TreeViewItem { Header = "Terminal", Tag = typeof(Terminal), Uid = "GUID-9684102D-73C7-4A6D-8D8B-069A6E0381DE" });
			visualization.Items.Add(new TreeViewItem { Header = "Graph", Tag = typeof(Graph), Uid = "GUID-CA4816CE-3BE2-4733-BDDC-326BA3EC2117" });
			visualization.Items.Add(new TreeViewItem { Header = "Oscilloscope", Tag = typeof(Oscilloscope), Uid = "GUID-2DA3296B-A21A-4617-8397-AEC7B60ACECF" });
			visualization.Items.Add(new TreeViewItem { Header = "Power Debugging", Tag = typeof(Power), Uid = "GUID-621F7868-3D72-4DB0-85C0-F57B10429717" });
			visualization.Items.Add(new TreeViewItem { Header = "Custom Dashboard", Tag = typeof(DashboardPanel), Uid = "GUID-E69F4C9B-0B33-4A0E-B522-59C763C91065" });

			ViewTree.Items.Add(visualization);

			var utilities = new TreeViewItem { Header = "Utilities", Tag = "UTILITIES", Uid = "GUID-B85EE524-F224-44B7-B0FB-CCBD1AE47257" };
			utilities.Items.Add(new TreeViewItem { Header = "Samplerate Counter", Tag = typeof(Statistics), Uid = "GUID-58633B50-87DC-4821-93C4-9890A76A17F2" });
			utilities.Items.Add(new TreeViewItem { Header = "File Logger", Tag = typeof(LogFile), Uid = "GUID-48388757-2BAB-411C-81E1-4385643F6F58" });
			ViewTree.Items.Add(utilities);

			var protocols = new TreeViewItem { Header = "Protocols", Tag = "PROTOCOLS", Uid = "GUID-836171EC-CF99-4238-8834-1CCB16024822" };
			protocols.Items.Add(new TreeViewItem { Header = "Data Streamer", Tag = typeof(HawkeyeConverter), Uid = "GUID-A6CB54F0-041D-4B12-A3E1-97602C36ED7B" });
			protocols.Items.Add(new TreeViewItem { Header = "Teltarex Data Protocol", Tag = typeof(Adp), Uid = "GUID-477A2070-3316-4E56-BEA7-293CCCFB3EBA" });
			ViewTree.Items.Add(protocols);
			ViewTree.KeyDown += ViewTree_KeyDown;
		}

		private void OnTreeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Every item on the route, the category too, raises its own double-click; each opens
			// only its own Tag.
			var element = sender as TreeViewItem;
			Mouse.OverrideCursor = Cursors.Wait;
			if (element != null)
			{
				if (element.Tag != null)
				{
					Type type = element.Tag as Type;
					if (type != null)
					{
						// Each Type in the tree must have a public constructor that takes this
						// MainControl. Category nodes have string Tags, so they fail the Type cast
						// and open nothing.
						var insertElement = Activator.CreateInstance(type, this) as UIElement;
						if (insertElement != null)
						{
							AddView(insertElement);
						}
					}
				}
			}
			Mouse.OverrideCursor = null;
		}

		/// <summary>
		/// The first call clears whatever the panel held before views were added.
		/// </summary>
		void AddView(UIElement element)
		{
			if (!_hasInstructionViewBeenRemoved)
			{
				stackPanel1.Children.Clear();
				_hasInstructionViewBeenRemoved = true;
			}
			stackPanel1.Children.Add(element);
		}

		void ViewTree_KeyDown(object sender, KeyEventArgs e)
		{
			// F1 help from the tree works only standalone; as an extension, help goes through
			// HelpMe.
			if (e.Key == Key.F1 && !IsExtension)
			{
				var element = ViewTree.SelectedItem as TreeViewItem;
				if (element != null)
				{
					string guid = element.Uid;
					LaunchContextAwareHelpStandalone(guid);
				}
			}
		}

		/// <summary>
		/// Registered with the studio service; it returns true only when the help request was
		/// handled here.
		/// </summary>
		private bool HelpMe()
		{
			if (IsAS7Extension)
			{
				LaunchContextAwareHelp(null);
				return true;
			}
			return false;
		}

		public void LaunchContextAwareHelp(string tag)
		{
			if (tag == null)
			{
				var element = ViewTree.SelectedItem as TreeViewItem;
				if (element != null)
				{
					// A Type tag gives its full name, so "DataVisualizerLib.Views.Graph.Graph"
					// becomes "DATAVISUALIZER.GRAPH". A category tag such as "UTILITIES" has no
					// dot and is used whole.
					string s = element.Tag.ToString().ToUpper();
					StudioHelper.OpenHelp("DATAVISUALIZER." + s.Split('.')[s.Split('.').Length - 1]);
				}
				else
				{
					StudioHelper.OpenHelp("DATAVISUALIZER");
				}
				return;
			}
			StudioHelper.OpenHelp("DATAVISUALIZER." + tag);
		}

		public void LaunchContextAwareHelpStandalone(string guid)
		{
			try
			{
				// Opens Help/<guid>.html next to the assembly through the shell; any failure, such
				// as a missing page, is silently ignored.
				Process.Start(new ProcessStartInfo(Path.Combine(GetHelpPath(), guid + ".html")));
			}
			catch
			{
			}
		}

		private void HelpMeButton_Click(object sender, RoutedEventArgs e)
		{
			if (IsAS7Extension)
			{
				LaunchContextAwareHelp("OVERVIEW");
			}
			else if (!IsExtension)
			{
				LaunchContextAwareHelpStandalone("GUID-3C08B4B9-9FF9-46F9-BBAD-C6111F328A9C");
			}
		}

		private static string GetHelpPath()
		{
			var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
			// CodeBase is a file URI whose path stays escaped, so unescaping restores characters
			// such as spaces before the directory is taken.
			return Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path)), "Help");
		}

		public void RegisterThemeListener(ThemeChangedDelegate themeChanged)
		{
			_themeChanged += themeChanged;
		}

		public void UnregisterThemeListener(ThemeChangedDelegate themeChanged)
		{
			if (_themeChanged != null)
			{
				_themeChanged -= themeChanged;
			}
		}

		/// <summary>
		/// The registry is written only while the drop-down is open, that is, for a choice the user
		/// made; setting SelectedIndex from code just changes the mode. Listeners are notified even
		/// when nothing is selected.
		/// </summary>
		private void ThemeBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (ThemeBox.SelectedItem != null)
			{
				switch (ThemeBox.SelectedIndex)
				{
					case 0: //"Default"
						_executiveMode = false;
						if (ThemeBox.IsDropDownOpen)
						{
							RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryTheme, 0);
						}
						break;
					case 1: //"Executive"
						_executiveMode = true;
						if (ThemeBox.IsDropDownOpen)
						{
							RegistrySettings.SetRegistrySetting(RegistryModuleName, RegistryTheme, 1);
						}
						break;
				}
			}

			//Close the dropdown box
			ThemeBox.IsDropDownOpen = false;

			if (_themeChanged != null)
			{
				_themeChanged.Invoke();
			}
		}

		private void PauseScrollingButton_Click(object sender, RoutedEventArgs e)
		{
			// A checked button means paused, so auto-scroll is turned off.
			TimeMachine.SetGlobalAutoScroll(PauseScrollingButton.IsChecked != true);
		}

		private void SyncButton_Click(object sender, RoutedEventArgs e)
		{
			TimeMachine.SetWindowSynchronization(SyncButton.IsChecked == true);
		}

		private void UserControl_KeyDown(object sender, KeyEventArgs e)
		{
			// Modifiers must be exactly Control; Ctrl+Shift+Space falls through to the Space
			// branch and toggles pause. Each branch flips the button first, then runs its click
			// handler so the time machine sees the new state.
			if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Space)
			{
				SyncButton.IsChecked = SyncButton.IsChecked != true;
				SyncButton_Click(sender, new RoutedEventArgs());
				return;
			}
			if (e.Key == Key.Space)
			{
				PauseScrollingButton.IsChecked = PauseScrollingButton.IsChecked != true;
				PauseScrollingButton_Click(sender, new RoutedEventArgs());
			}
		}
	}
}
