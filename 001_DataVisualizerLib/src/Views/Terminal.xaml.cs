/*
 * Shows packets from a data source as text or hex, and sends typed lines out as string packets.
 * AddData, the reader registered on SinkUi, only appends packets to _terminalBuffer under a lock.
 * UpdateTerminal runs every 50 ms on the UI thread through a DispatcherTimer; it formats and
 * drains that buffer and appends the result to the _terminal text box, which it keeps at no more
 * than 10000 characters. On Return, Send_KeyDown unescapes the input box and passes the text as
 * one packet to SourceUi.Broadcast. The constructor registers theme, demo-mode and timer handlers
 * that Window_OnClose removes again. Drag and drop hands a dragged source to Coupler.Couple, and
 * the bottom bar resizes the text box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views;

namespace DataVisualizerLib.Views
{
    public partial class Terminal : UserControl
    {
        /// <summary>
        /// Shared by all instances. Each new terminal takes the next value, starting at 0, as the
        /// number in its header and endpoint names.
        /// </summary>
        private static int _terminalCount;

        /// <summary>
        /// One decoder is kept across ticks because it is stateful. When a multi-byte character
        /// arrives one byte at a time, GetChars returns 0 for the leading bytes and yields the
        /// character once its last byte arrives.
        /// </summary>
        private readonly Decoder _decoder = Encoding.GetEncoding(0).GetDecoder();
        private readonly MainControl _app;
        private readonly int _terminalId;
        /// <summary>
        /// AddData fills this list and UpdateTerminal empties it. Every access happens under a lock
        /// on the list, because the two may run on different threads.
        /// </summary>
        private readonly List<Packet> _terminalBuffer = new List<Packet>();
        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// _dragging is true from a left press on the resize bar until the button is released.
        /// _mouseOver tracks whether the pointer is over the bar. _mouseY holds the last applied
        /// pointer Y, measured relative to _terminal.
        /// </summary>
        private bool _dragging;
        private bool _mouseOver;
        private double _mouseY;

        public string DeviceId { get; private set; }

        /// <summary>
        /// DeviceId is left empty.
        /// </summary>
        public Terminal(MainControl app) : this(app, "") 
        {
        }

        public Terminal(MainControl app, string deviceId)
        {
            InitializeComponent();

            _app = app;
            // Post-increment: the first terminal gets 0 and the counter moves to 1.
            _terminalId = _terminalCount++;
            Window.Header = "Terminal " + _terminalId;

            SinkUi.SinkName = "Terminal" + _terminalId + " input";
            // The input accepts every endpoint type, while the output offers only strings, which
            // is what Send_KeyDown produces.
            SinkUi.Type = EndpointType.All;

            // From here on, packets delivered to the sink arrive in AddData.
            SinkUi.RegisterReader(AddData);

            SourceUi.SourceName = "Terminal" + _terminalId + " output";
            SourceUi.Type = EndpointType.String;

            _updateTimer = new DispatcherTimer();
            _updateTimer.Tick += UpdateTerminal;
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            _updateTimer.Start();

            // Window_OnClose undoes both registrations; otherwise the app would keep calling into
            // a closed terminal.
            app.AddDemoModeHandler(SetDemoMode);
            _app.RegisterThemeListener(SetTheme);

            // Applied once now so the colours match the current theme before any change notice
            // arrives.
            SetTheme();
            DeviceId = deviceId;
        }

        private void SetTheme() {
            if (_app.UseLightTheme())
            {
                _terminal.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
                _terminal.Foreground = new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20));
                Send.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
                Send.Foreground = new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20));
            }
            else {
                _terminal.Background = new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20));
                _terminal.Foreground = Brushes.MediumSeaGreen;
                Send.Background = new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20));
                Send.Foreground = Brushes.MediumSeaGreen;
            }
        }

        public SinkUI GetSinkUi()
        {
            return SinkUi;
        }

        public SourceUI GetSourceUi()
        {
            return SourceUi;
        }

        /// <summary>
        /// Demo mode hides the controls panel and the resize bar; leaving it shows them again.
        /// </summary>
        private void SetDemoMode(bool enable)
        {
            ContentStackPanel.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
            RecCtrl.Visibility = enable ? Visibility.Collapsed : Visibility.Visible;
        }

        public void SetTitle(string title)
        {
            Window.Header = "Terminal - " + title;
        }

        /// <summary>
        /// Copies all four channels, alpha included, into new brushes for the text box, the input
        /// box and the resize bar. SetFgColor leaves the bar alone.
        /// </summary>
        public void SetBgColor(Color color)
        {
            _terminal.Background = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            Send.Background = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            RecCtrl.Fill = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        public void SetFgColor(Color color)
        {
            _terminal.Foreground = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            Send.Foreground = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        /// <summary>
        /// An empty list returns before the lock is taken. Only the list's items are copied in, so
        /// later changes to the list itself do not reach the buffer.
        /// </summary>
        public void AddData(SinkUI sender, List<Packet> packet)
        {
            if (packet.Count == 0)
            {
                return;
            }

            lock (_terminalBuffer)
            {
                _terminalBuffer.AddRange(packet);
            }
        }

        public void UpdateTerminal(object sender, EventArgs e)
        {
            // A quick check, so that ticks with no new data leave the text box untouched. Packets
            // added between this lock and the next one are still picked up there.
            lock (_terminalBuffer)
            {
                if (_terminalBuffer.Count == 0)
                {
                    return;
                }
            }

            var tempBuffer = new StringBuilder();

            lock (_terminalBuffer)
            {
                // When SinkUi.GetSource() is null nothing is formatted, but the buffer is still
                // cleared below, so packets received in that state are dropped.
                if (SinkUi.GetSource() != null)
                {

                    // A null (indeterminate) hex box fails this test and falls to the hex branch.
                    // A null timestamp or auto-scroll box counts as unchecked.
                    if (HexCheckBox.IsChecked != null && (bool)!HexCheckBox.IsChecked)
                    {
                        // Text with timestamps puts each packet on its own line with an "ms: "
                        // prefix and chooses the case by the runtime type of Data. Numbers become
                        // the character with that code; floats and doubles are truncated first, so
                        // 65.9 gives 65 and shows as "A". Convert.ToChar throws OverflowException
                        // for codes below 0 or above 65535.
                        if (TimestampCheckBox.IsChecked != null && (bool)TimestampCheckBox.IsChecked)
                        {
                            foreach (var item in _terminalBuffer)
                            {
                                tempBuffer.Append(item.TimeStamp.TotalMilliseconds + "ms: ");
                                if (item.Data is byte)
                                {
                                    tempBuffer.AppendLine(Convert.ToChar((byte)item.Data).ToString(CultureInfo.InvariantCulture));
                                }
                                else if (item.Data is sbyte)
                                {
                                    tempBuffer.AppendLine(Convert.ToChar((sbyte)item.Data).ToString(CultureInfo.InvariantCulture));
                                }
                                else if (item.Data is ushort)
                                {
                                    tempBuffer.AppendLine(Convert.ToChar((ushort)item.Data).ToString(CultureInfo.InvariantCulture));
                                }
                                else if (item.Data is short)
                                {
                                    tempBuffer.AppendLine(Convert.ToChar((short)item.Data).ToString(CultureInfo.InvariantCulture));
                                }
                                else if (item.Data is uint)
                                {
                                    tempBuffer.AppendLine(Convert.ToChar((uint)item.Data).ToString(CultureInfo.InvariantCulture));
                                }
                                else if (item.Data is int)
                                {
                                    tempBuffer.AppendLine(Convert.ToChar((int)item.Data).ToString(CultureInfo.InvariantCulture));
                                }
                                else if (item.Data is float)
                                {
                                    tempBuffer.AppendLine(Convert.ToChar((int)(float)item.Data).ToString(CultureInfo.InvariantCulture));
                                }
                                else if (item.Data is double)
                                {
                                    tempBuffer.AppendLine(Convert.ToChar((int)(double)item.Data).ToString(CultureInfo.InvariantCulture));
                                }
                                else if (item.Data is bool)
                                {
                                    // Booleans end with a space here, unlike in the untimed
                                    // branch.
                                    tempBuffer.AppendLine((bool)item.Data ? "true " : "false ");
                                }
                                else if (item.Data is string)
                                {
                                    tempBuffer.AppendLine((string)item.Data);
                                }
                            }
                        }
                        else
                        {
                            // Without timestamps, the source's declared type picks the case, not
                            // the runtime type of Data. Only Boolean adds a line break, so strings
                            // and characters run together as one stream.
                            foreach (var item in _terminalBuffer)
                            {
                                switch (SinkUi.GetSource().Type)
                                {
                                    case EndpointType.String:
                                        {
                                            // Appended as it is, without a line break.
                                            tempBuffer.Append(item.Data);
                                            break;
                                        }
                                    case EndpointType.UInt8:
                                    case EndpointType.UInt16:
                                    case EndpointType.UInt32:
                                        {
                                            var chars = new char[1];
                                            // The cast keeps the low 8 bits, so 321 (0x141)
                                            // becomes byte 0x41. The byte goes through the shared
                                            // decoder, and nothing is appended while the decoder
                                            // waits for the rest of a multi-byte sequence.
                                            var bytes = new[] { (byte)Convert.ToUInt32(item.Data) };
                                            if (_decoder.GetChars(bytes, 0, 1, chars, 0) == 1)
                                            {
                                                tempBuffer.Append(chars[0]);
                                            }
                                            break;
                                        }
                                    case EndpointType.Int8:
                                    case EndpointType.Int16:
                                    case EndpointType.Int32:
                                        {
                                            var chars = new char[1];
                                            // Negative values also keep their low byte, so -1
                                            // becomes 0xFF.
                                            var bytes = new[] { (byte)Convert.ToInt32(item.Data) };
                                            if (_decoder.GetChars(bytes, 0, 1, chars, 0) == 1)
                                            {
                                                tempBuffer.Append(chars[0]);
                                            }
                                            break;
                                        }
                                    case EndpointType.Float:
                                        // The unbox needs Data to be a boxed float exactly. The
                                        // value is truncated toward zero and taken as a character
                                        // code.
                                        tempBuffer.Append(Convert.ToChar((char)(int)(float)item.Data));
                                        break;
                                    case EndpointType.Double:
                                        tempBuffer.Append(Convert.ToChar((char)(int)(double)item.Data));
                                        break;
                                    case EndpointType.Boolean:
                                        tempBuffer.AppendLine((bool)item.Data ? "true" : "false");
                                        break;
                                    // Integer and any other type show nothing; those packets are
                                    // only cleared.
                                    case EndpointType.Integer:
                                        {
                                            break;
                                        }
                                    default:
                                        {
                                            break;
                                        }
                                }
                            }
                        }
                    }
                    else {
                        // Hex with timestamps puts one packet on each line. The digits match the
                        // width of the type, in two's complement for signed types: (sbyte)-1 gives
                        // "FF" and (short)-1 gives "FFFF".
                        if (TimestampCheckBox.IsChecked != null && (bool)TimestampCheckBox.IsChecked)
                        {
                            foreach (var item in _terminalBuffer)
                            {
                                tempBuffer.Append(item.TimeStamp.TotalMilliseconds + "ms: ");
                                if (item.Data is byte)
                                {
                                    tempBuffer.AppendLine(((byte)item.Data).ToString("X2"));
                                }
                                else if (item.Data is sbyte)
                                {
                                    tempBuffer.AppendLine(((sbyte)item.Data).ToString("X2"));
                                }
                                else if (item.Data is ushort)
                                {
                                    tempBuffer.AppendLine(((ushort)item.Data).ToString("X4"));
                                }
                                else if (item.Data is short)
                                {
                                    tempBuffer.AppendLine(((short)item.Data).ToString("X4"));
                                }
                                else if (item.Data is uint)
                                {
                                    tempBuffer.AppendLine(((uint)item.Data).ToString("X8"));
                                }
                                else if (item.Data is int)
                                {
                                    tempBuffer.AppendLine(((int)item.Data).ToString("X8"));
                                }
                                else if (item.Data is float)
                                {
                                    // Floats and doubles are truncated to int first, so 3.7 gives
                                    // "00000003".
                                    tempBuffer.AppendLine(((int)(float)item.Data).ToString("X8"));
                                }
                                else if (item.Data is double)
                                {
                                    tempBuffer.AppendLine(((int)(double)item.Data).ToString("X8"));
                                }
                                else if (item.Data is bool)
                                {
                                    // true prints "01" and false prints "00".
                                    tempBuffer.AppendLine(((bool)item.Data ? 1 : 0).ToString("X2"));
                                }
                                else if (item.Data is string)
                                {
                                    var s = (string)item.Data;
                                    foreach (var c in s.ToCharArray())
                                    {
                                        // Each char prints as its code in at least two hex
                                        // digits. 'A' gives "41 ".
                                        tempBuffer.Append(((int)c).ToString("X2") + " ");
                                    }
                                    tempBuffer.AppendLine();
                                }
                            }
                        }
                        else
                        {
                            // Hex without timestamps separates values by spaces and adds no line
                            // breaks, so a byte 10 followed by a ushort 10 gives "0A 000A ".
                            foreach (var item in _terminalBuffer)
                            {
                                if (item.Data is byte)
                                {
                                    tempBuffer.AppendFormat("{0:X2} ", (byte)item.Data);
                                }
                                else if (item.Data is sbyte)
                                {
                                    tempBuffer.AppendFormat("{0:X2} ", (sbyte)item.Data);
                                }
                                else if (item.Data is ushort)
                                {
                                    tempBuffer.AppendFormat("{0:X4} ", (ushort)item.Data);
                                }
                                else if (item.Data is short)
                                {
                                    tempBuffer.AppendFormat("{0:X4} ", (short)item.Data);
                                }
                                else if (item.Data is uint)
                                {
                                    tempBuffer.AppendFormat("{0:X8} ", (uint)item.Data);
                                }
                                else if (item.Data is int)
                                {
                                    tempBuffer.AppendFormat("{0:X8} ", (int)item.Data);
                                }
                                else if (item.Data is double)
                                {
                                    tempBuffer.AppendFormat("{0:X8} ", (int)(double)item.Data);
                                }
                                else if (item.Data is float)
                                {
                                    tempBuffer.AppendFormat("{0:X8} ", (int)(float)item.Data);
                                }
                                else if (item.Data is bool)
                                {
                                    tempBuffer.AppendFormat("{0:X2} ", (bool)item.Data ? 1 : 0);
                                }
                                else if (item.Data is string)
                                {
                                    // Each character prints by its code, as in the timed branch,
                                    // but the string ends without a line break.
                                    var s = (string)item.Data;
                                    for (int i = 0; i < s.Length; i++)
                                    {
                                        char c = s[i];
                                        tempBuffer.AppendFormat("{0:X2} ", (int)c);
                                    }
                                }
                            }
                        }
                    }


                }
                // Emptied under the same lock as the formatting, so no packet can arrive between
                // reading the buffer and clearing it.
                _terminalBuffer.Clear();
            }

            // Keeps the text box at no more than 10000 characters. New text longer than that
            // replaces everything with its own last 10000 characters, so 12000 new characters lose
            // their first 2000.
            if (tempBuffer.Length > 10000)
            {
                _terminal.Text = tempBuffer.Remove(0, tempBuffer.Length - 10000).ToString();
            }
            else if (tempBuffer.Length + _terminal.Text.Length > 10000)
            {
                // Otherwise the oldest existing text is cut so that old plus new comes to exactly
                // 10000. With 9000 shown and 3000 new, 2000 are removed from the front.
                _terminal.Text = _terminal.Text.Remove(0, _terminal.Text.Length - (10000 - tempBuffer.Length));
                _terminal.AppendText(tempBuffer.ToString());
            }
            else
            {
                _terminal.AppendText(tempBuffer.ToString());
            }

            // Scrolls only when auto-scroll is checked; otherwise the view stays where the user
            // left it.
            if (AutoScroll.IsChecked != null && (bool)AutoScroll.IsChecked)
            {
                _terminal.ScrollToEnd();
            }
        }

        #region Drag & Drop

        /// <summary>
        /// Link is offered when the drag carries no "dgiviewer.source" data, or when the event's
        /// source is the sender itself. Otherwise the effects are left as they came.
        /// </summary>
        private void Terminal_DragEnter(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (!e.Data.GetDataPresent("dgiviewer.source") || sender == e.Source)
            {
                e.Effects = DragDropEffects.Link;
            }
        }

        private void Terminal_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            var d = sender as Border;

            // Acts only when the drop lands on a Border and the drag carries a SourceUI under that
            // format. In that case the source and this terminal's SinkUi are passed to
            // Coupler.Couple.
            if (e.Data.GetDataPresent("dgiviewer.source") && d != null)
            {
                var src = e.Data.GetData("dgiviewer.source") as SourceUI;

                if (src != null)
                {
                    Coupler.Couple(src, SinkUi);
                }
            }
        }

        #endregion

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the shown text is cleared. Packets still waiting in _terminalBuffer appear on
            // the next tick.
            _terminal.Text = "";
        }

        private void Window_OnClose(object sender, EventArgs e)
        {
            // Undoes each registration from the constructor and stops the timer so UpdateTerminal
            // no longer runs. It then detaches the terminal from its parent, which must be a
            // StackPanel or the cast throws.
            _app.UnregisterThemeListener(SetTheme);
            _updateTimer.Stop();
            _app.RemoveDemoModeHandler(SetDemoMode);
            SourceUi.DecoupleAllSinks();
            SinkUi.DisconnectSource();
            ((StackPanel) Parent).Children.Remove(this);
        }

        /// <summary>
        /// Sets the AutoFeed box, which makes Send_KeyDown append "\r\n" to each line it sends.
        /// </summary>
        public void SetAutoFeed(bool autofeed)
        {
            AutoFeed.IsChecked = autofeed;
        }

        private void Send_KeyDown(object sender, KeyEventArgs e)
        {
            // Return is always marked handled, but with Ctrl or Shift held nothing is sent.
            if (e.Key == Key.Return)
            {
                e.Handled = true;

                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    try
                    {
                        // Turns escapes into characters, so typing \t sends a tab and \x41 sends
                        // "A". A malformed escape, such as a trailing backslash, throws
                        // ArgumentException; the message is shown in a box and the input is kept.
                        var text = Regex.Unescape(Send.Text);

                        if (AutoFeed.IsChecked != null && (bool)AutoFeed.IsChecked)
                        {
                            // Added after unescaping, so the line ending is sent as it is.
                            text += "\r\n";
                        }

                        // The whole line goes out as one string packet, stamped with
                        // TimeMachine.GetNow().
                        var output = new List<Packet> { new Packet(TimeMachine.GetNow(), text) };
                        SourceUi.Broadcast(output);
                        // The input is cleared only after a successful broadcast.
                        Send.Clear();
                    }
                    catch(ArgumentException ex)
                    {
                        MessageBox.Show(ex.Message, @"Error");
                    }
                }
            }

        }

        #region Resizing

        private void HostBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press starts a drag only while the pointer is over the bar. Capturing the
            // rectangle (so sender must be one) keeps move and release events coming even when the
            // pointer leaves it.
            if (_mouseOver)
            {
                _dragging = true;
                Mouse.Capture((System.Windows.Shapes.Rectangle)sender);
                _mouseY = Mouse.GetPosition(_terminal).Y;
            }
        }

        private void HostBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // Overrides the cursor for the whole application until MouseLeave resets it.
            Mouse.OverrideCursor = Cursors.SizeNS;
            _mouseOver = true;
        }

        private void HostBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
            _mouseOver = false;
        }

        private void HostBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                // The delta is measured against the last applied position. A change that would
                // make the height zero or less is skipped and _mouseY is kept, so the pointer has
                // to come back past that point before resizing resumes.
                var delta = Mouse.GetPosition(_terminal).Y - _mouseY;
                if (_terminal.Height + delta > 0)
                {
                    _mouseY = Mouse.GetPosition(_terminal).Y;
                    _terminal.Height += delta;
                }
            }
        }

        private void HostBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                _dragging = false;
                // Releases the capture taken on the press.
                Mouse.Capture(null);
            }
        }


        #endregion
    }
}
