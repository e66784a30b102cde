/*
 * Provides a dashboard slider element that sends its value, as a timestamped double packet, to
 * whatever is connected to its output endpoint. An ElementConfig holds the element's position,
 * size and z-order together with three integer fields: minimum, maximum and value. Each field's
 * setter is a callback that pushes its number into the slider. Parsing reads the saved config
 * across several calls and finishes once enough pieces have arrived, then hands the element to the
 * dashboard. Moving the slider writes the value back into the config field and broadcasts it. The
 * element has no input endpoint, so it only ever acts as a source.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Utils;
using DataVisualizerLib.Views.Dashboard.Config;

namespace DataVisualizerLib.Views.Dashboard
{
    /// <summary>
    ///     Interaction logic for SliderControl.xaml
    /// </summary>
        public partial class SliderControl : IDashboardElement
        {
            /// <summary>
            /// Holds layout and the field list; it is built last in the constructor because it
            /// needs the finished list.
            /// </summary>
            private readonly ElementConfig _conf;
            private readonly List<IConfField> _configuration;
            private readonly DashboardPanel _dashboard;
            private readonly ConfInt _maxConf;
            private readonly ConfInt _minConf;
            private readonly ConfInt _valueConf;
            /// <summary>
            /// Running count of config pieces read over successive Parsing calls; it goes back to
            /// zero when an element is complete.
            /// </summary>
            private int _configCount;
            /// <summary>
            /// One reused buffer for broadcasting; it is cleared before each send so only the
            /// newest packet goes out.
            /// </summary>
            private readonly List<Packet> _pack = new List<Packet>();

            //konstruktor
            public SliderControl(DashboardPanel dashboard, uint elementId, string dashboardId)
            {
                InitializeComponent();

                // The endpoint is typed Double to match the slider's Value and starts hidden until
                // EndpointVisible(true) is called.
                SourceUi.SourceName = "Slider output";
                SourceUi.Type = EndpointType.Double;
                SourceUi.Visibility = Visibility.Collapsed;

                _dashboard = dashboard;

                _configuration = new List<IConfField>();

                // Each field gets a label, a default, the range -int.MaxValue to int.MaxValue and
                // a setter callback; the defaults here are minimum 0, maximum 10, value 0.
                _minConf = new ConfInt("Minimum", 0, -int.MaxValue, int.MaxValue, ConfInt.Size.Word, SetMin);
                _configuration.Add(_minConf);
                _maxConf = new ConfInt("Maximum", 10, -int.MaxValue, int.MaxValue, ConfInt.Size.Word, SetMax);
                _configuration.Add(_maxConf);
                _valueConf = new ConfInt("Value", 0, -int.MaxValue, int.MaxValue, ConfInt.Size.Word, SetVal);
                _configuration.Add(_valueConf);

                //benutzen nachdem das config feld fertig gestellt
                _conf = new ElementConfig(0, 0, 0, 100, 25, SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_SLIDER");
            }
            //benötigt um den Slider vom anderen zu unterscheiden
            public uint GetId()
            {
                return _conf.GetId();
            }
            //gibt den Wert aus
            public SourceUI GetSourceUI()
            {
                return SourceUi;
            }
            //gibt den Wert ein
            public SinkUI GetSinkUI()
            {
                // There is no input side, so this always returns null.
                return null;
            }
            //verbindet die Systeme
            public bool ConnectSource(SourceUI source, Dictionary<string, uint> parameters = null)
            {
                // Because the sink is always null, the check below fails and every call returns
                // false.
                var sink = GetSinkUI();

                if (source != null && sink != null)
                {
                    Coupler.Couple(source, sink);
                    return true;
                }
                return false;
            }
            //aktualisier das Config feld
            public void UpdateStdConfig()
            {
                // Copies the current on-screen layout into the config so Save writes it; the casts
                // to uint drop any fractional pixels.
                _conf.Zindex = Panel.GetZIndex(this);
                _conf.Width = (uint) canvas.Width;
                _conf.Height = (uint) canvas.Height;
                _conf.Left = (uint) Canvas.GetLeft(this);
                _conf.Top = (uint) Canvas.GetTop(this);
            }
            //aktualisert die größen feld
            public void UpdateEditBoxes()
            {
                // The config panel is refreshed only when this element is the selected one; the
                // resize handles are updated in every case.
                if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
                {
                    _dashboard.ConfigSelect(this);
                }
                _dashboard.UpdateResize(this);
            }
            //holt seine config informationen
            public UIElement GetConfig()
            {
                return _conf.GetPanel();
            }
            //unsichtbar erscheinen lassen
            public void EndpointVisible(bool visible)
            {
                SourceUi.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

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

            public void SetWidth(double px)
            {
                // Zero or negative widths are ignored; the canvas and the slider are always kept
                // the same size.
                if (px > 0)
                {
                    canvas.Width = px;
                    Slide.Width = px;
                }
            }
        //die größe regueln
            public void SetHeight(double px)
            {
                if (px > 0)
                {
                    canvas.Height = px;
                    Slide.Height = px;
                }
            }
        //die größe bekommen
            public double GetWidth()
            {
                return canvas.Width;
            }
        //die größe bekommen
            public double GetHeight()
            {
                return canvas.Height;
            }
        //Sie aktualisieren ihre parameter
            public void UpdateParams(List<byte> generalParameters, List<byte> specificParameters)
            {
                _conf.UpdateParams(generalParameters, specificParameters);
            }

            //speichern aq config datei
            public string Save()
            {
                return _conf.Save();
            }
            //einlesen aus der config datei
            public bool Parsing(string data, DashboardPanel dashboard)
            {
                // The config parses the next piece and returns the new count; with three fields
                // the element is complete when the count reaches 3 + 5 = 8.
                _configCount = _conf.Parsing(data, _configCount);
                if (_configCount == _configuration.Count + 5)
                {
                    _configCount = 0;
                    dashboard.AddElementResizeWidth(this);
                    IsEnabled = false;
                    IsEnabled = true;
                    return true;
                }
                return false;
            }
            //die position regueln
            public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
            {
                // This is the layout callback given to ElementConfig; a width or height of 0
                // leaves that dimension unchanged, and the edit boxes are refreshed afterwards.
                SetZIndex(zindex);
                Canvas.SetLeft(this, left);
                Canvas.SetTop(this, top);

                if (width > 0)
                {
                    canvas.Width = width;
                    Slide.Width = width;
                }

                if (height > 0)
                {
                    canvas.Height = height;
                    Slide.Height = height;
                }
                UpdateEditBoxes();
            }
            //Z INDEX (wo ist es im Bilderprogram)
            public void SetZIndex(int zindex)
            {
                Panel.SetZIndex(this, zindex);
            }
            //Min feld
            public void SetMin(int min)
            {
                // A WPF Slider pulls Value into the new range, so a minimum above the current
                // value also moves the value and raises ValueChanged.
                Slide.Minimum = min;
            }
            //die Untergrenze
            public double GetMin()
            {
                return Slide.Minimum;
            }
            //max feld
            public void SetMax(int max)
            {
                // A maximum below the current value also moves the value down and raises
                // ValueChanged.
                Slide.Maximum = max;
            }
            //die Obergrenze
            public double GetMax()
            {
                return Slide.Maximum;
            }
            //den startwert verändern
            public void SetVal(int val)
            {
                Slide.Value = val;
            }
            //holt den Wert
            public double GetVal()
            {
                return Slide.Value;
            }
            //wert hat sich verändert
            private void Slide_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                // The value is truncated when stored, so 3.7 is saved as 3.
                _valueConf.Value = (int) Slide.Value;

                _pack.Clear();
                // Sends a single packet with the current time and the full double value.
                _pack.Add(new Packet(TimeMachine.GetNow(), Slide.Value));
                SourceUi.Broadcast(_pack);
            }
            //schließt die verbindung wenn das Element geschlossen wird
            public void CleanUp()
            {
                //no CleanUp needed
            }
        }
}
