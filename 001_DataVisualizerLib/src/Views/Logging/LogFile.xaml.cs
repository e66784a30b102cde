/*
 * Logs packets from a connected source to a file in the format picked by the CSV, BIN, ASCII or
 * HEX checkboxes; BIN is used when none of them is checked. The file button only picks a path, and
 * Start_Click then creates the matching FileLogger and locks the format and file controls. AddData
 * passes packets to that logger only while started. Stopping, or closing the window, closes the
 * logger. The format checkboxes also show, hide or relabel the timestamp option.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using Microsoft.Win32;
using System.IO;

namespace DataVisualizerLib.Views.Logging
{
    /// <summary>
    /// Interaction logic for LogFile.xaml
    /// </summary>
    public partial class LogFile
    {
        private delegate void LogDelegate(List<Packet> packet);
        /// <summary>
        /// Created anew on each successful Start and never cleared afterwards; _isStarted, not this
        /// reference, says whether logging is active.
        /// </summary>
        private FileLogger filelogger;
        /// <summary>
        /// Shared by all instances so each gets its own number: the first is "LogToFile0 input",
        /// the second "LogToFile1 input".
        /// </summary>
        private static int _logCount;
        private readonly int _logId;
        private bool _isStarted;

        public LogFile(MainControl app)
        {
            InitializeComponent();
            _logId = _logCount++;
            SinkUi.SinkName = "LogToFile" + _logId + " input";
            // Accepts any endpoint type at connection time; Start_Click later checks that the
            // source type is one FileLogger supports.
            SinkUi.Type = EndpointType.All;
            SinkUi.RegisterReader(AddData);
        }

        public void AddData(SinkUI sender, List<Packet> packet)
        {
            // While stopped, or for empty lists, packets are dropped. When started, filelogger was
            // assigned before _isStarted was set, so it is non-null here.
            if (!_isStarted || packet.Count == 0)
            {
                return;
            }
            filelogger.log(packet);
        }

        /// <summary>
        /// Disconnects the source first so no more packets arrive. It closes the logger only if
        /// logging is running, then removes the panel from its StackPanel parent.
        /// </summary>
        private void Window_OnClose(object sender, EventArgs e)
        {
            SinkUi.DisconnectSource();
            if (_isStarted && filelogger != null)
            {
                _isStarted = false;
                filelogger.Close();
            }
            ((StackPanel)Parent).Children.Remove(this);
        }

        /// <summary>
        /// Only fills the file name box with the chosen path; no file is opened until Start. The
        /// default extension follows the checked format, with .txt when none is checked.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fd = new SaveFileDialog();
            fd.FileName = "log";
            fd.Filter = "All files|*.*";
            
            if (CSV_box.IsChecked == true)
            {
                fd.DefaultExt = ".csv";
            }
            else if (BIN_box.IsChecked == true)
            {
                fd.DefaultExt = ".bin";
            }
            else if (ASCII_box.IsChecked == true)
            {
                fd.DefaultExt = ".txt";
            }else if (HEX_box.IsChecked == true)
            {
                fd.DefaultExt = ".hex";
            }
            else
            {
                fd.DefaultExt = ".txt";
            }
            
            if (fd.ShowDialog() == true)
            {
                string path = fd.FileName;
                FileNameTextBox.Text = fd.FileName;
            }
        }

        /// <summary>
        /// Toggles between Start and Stop. Without a connected source of a type the loggers support
        /// the click does nothing and shows no message.
        /// </summary>
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            if (!_isStarted)
            {
                // With no source, or an unsupported source type, the click has no effect and the
                // panel stays stopped.
                if (SinkUi.GetSource() != null && FileLogger.IsSupportedType(SinkUi.GetSource().Type))
                {
                    try
                    {
                        // An empty name shows a message instead of creating a logger.
                        if (FileNameTextBox.Text.Length > 0)
                        {
                            if (CSV_box.IsChecked == true)
                            {
                                filelogger = new CsvFileLogger(SinkUi.GetSource().Type, SinkUi.GetSource().SourceName, FileNameTextBox.Text, true, false);
                            }
                            else if (BIN_box.IsChecked == true)
                            {
                                filelogger = new BinFileLogger(SinkUi.GetSource().Type, SinkUi.GetSource().SourceName, FileNameTextBox.Text);
                            }
                            else if (ASCII_box.IsChecked == true)
                            {
                                filelogger = new AsciiFileLogger(SinkUi.GetSource().Type, SinkUi.GetSource().SourceName, FileNameTextBox.Text);
                            }
                            else if (HEX_box.IsChecked == true)
                            {
                                filelogger = new DataVisualizer.HexFileLogger(SinkUi.GetSource().Type, SinkUi.GetSource().SourceName, FileNameTextBox.Text);
                                filelogger.TimeIsChecked = Time_box.IsChecked==true;
                            }
                            else
                            {
                                // Reached when RAW or no format is checked, so those cases log in
                                // the binary format.
                                filelogger = new BinFileLogger(SinkUi.GetSource().Type, SinkUi.GetSource().SourceName, FileNameTextBox.Text);
                            }
                            
                            // Tell the filelogger if the timestamp is checked
                            if (filelogger!=null) filelogger.TimeIsChecked = Time_box.IsChecked == true;

                            //Disable changes to sink and format
                            CSV_box.IsEnabled = false;
                            BIN_box.IsEnabled = false;
                            ASCII_box.IsEnabled = false;
                            HEX_box.IsEnabled = false;
                            RAW_box.IsEnabled = false;
                            Time_box.IsEnabled = false;
                            StartButton.Content = "Stop";
                            FileButton.IsEnabled = false;
                            FileNameTextBox.IsEnabled = false;
                            _isStarted = true;
                        }
                        else
                        {
                            MessageBox.Show("No file name specified", "Failed to open file", MessageBoxButton.OK);
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        MessageBox.Show("UnauthorizedAccessException", "Failed to open file", MessageBoxButton.OK);
                    }
                    catch (FileNotFoundException)
                    {
                        MessageBox.Show("FileNotFoundException ", "Failed to open file", MessageBoxButton.OK);
                    }
                    catch (IOException)
                    {
                        MessageBox.Show("IOException ", "Failed to open file", MessageBoxButton.OK);
                    }
                }
            }
            else
            {
                if (filelogger != null)
                {
                    filelogger.Close();
                }
                // Enable changes to sink and format
                CSV_box.IsEnabled = true;
                BIN_box.IsEnabled = true;
                ASCII_box.IsEnabled = true;
                HEX_box.IsEnabled = true;
                RAW_box.IsEnabled = true;
                // The timestamp box is re-enabled only for HEX and CSV, matching the checked
                // handlers that hide it for BIN, ASCII and RAW.
                if (HEX_box.IsChecked == true || CSV_box.IsChecked == true)
                {
                    Time_box.IsEnabled = true;
                }
                StartButton.Content = "Start";
                FileButton.IsEnabled = true;
                FileNameTextBox.IsEnabled = true;
                _isStarted = false;
            }
        }

        /// <summary>
        /// HEX labels the option "Timestamp" and clears it. The null checks cover this handler
        /// firing while InitializeComponent is still creating Time_box or SinkUi.
        /// </summary>
        private void HEX_box_Checked(object sender, RoutedEventArgs e)
        {
            if (Time_box != null)
            {
                Time_box.Content = "Timestamp";
                Time_box.IsEnabled = true;
                Time_box.Visibility = Visibility.Visible;
                Time_box.IsChecked = false;
            }
            if (SinkUi != null)
            {
                SinkUi.IsEnabled = true;
            }
        }

        private void CSV_box_Checked(object sender, RoutedEventArgs e)
        {
            if (Time_box != null)
            {
                Time_box.Content = "Relative timestamps";
                Time_box.IsEnabled = true;
                Time_box.Visibility = Visibility.Visible;
                // CSV turns relative timestamps on by default, unlike HEX.
                Time_box.IsChecked = true;
            }
            if (SinkUi != null)
            {
                SinkUi.IsEnabled = true;
            }
        }

        private void BIN_box_Checked(object sender, RoutedEventArgs e)
        {
            if (Time_box != null)
            {
                Time_box.IsEnabled = false;
                Time_box.Visibility = Visibility.Collapsed;
            }
            if (SinkUi != null)
            {
                SinkUi.IsEnabled = true;
            }
        }

        private void ASCII_box_Checked(object sender, RoutedEventArgs e)
        {
            if (Time_box != null)
            {
                Time_box.IsEnabled = false;
                Time_box.Visibility = Visibility.Collapsed;
            }
            if (SinkUi != null)
            {
                SinkUi.IsEnabled = true;
            }
        }

        /// <summary>
        /// RAW hides the timestamp option and also disables the sink selector.
        /// </summary>
        private void RAW_box_Checked(object sender, RoutedEventArgs e)
        {
            if (Time_box != null)
            {
                Time_box.IsEnabled = false;
                Time_box.Visibility = Visibility.Collapsed;
            }
            if (SinkUi != null)
            {
                SinkUi.IsEnabled = false;
            }
        }

        /// <summary>
        /// Passes the box state to the current logger if one exists. With no logger yet, the state
        /// is read again at the next Start.
        /// </summary>
        private void Time_box_Checked(object sender, RoutedEventArgs e)
        {
            if (filelogger!=null) filelogger.TimeIsChecked = Time_box.IsChecked == true;
        }

        private void SinkUi_Loaded(object sender, RoutedEventArgs e)
        {
            SinkUi.IsEnabled = true;
        }

        private void Time_box_Unchecked(object sender, RoutedEventArgs e)
        {
            if (filelogger != null) filelogger.TimeIsChecked = Time_box.IsChecked == true;
        }
    }
}
