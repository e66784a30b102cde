/*
 * Shows the latest value that reaches this dashboard element's sink endpoint as a WPF progress
 * bar. AddData receives each packet batch and keeps only its last packet, under a lock. A 25 ms
 * dispatcher timer reads that packet on the UI thread, turns its numeric or boolean payload into a
 * double and writes it to the bar. The minimum, maximum, value and color fields are gathered into
 * an ElementConfig whose callbacks write straight to the bar, and placement comes back through
 * SetLocation. Saving and parsing go to that ElementConfig, and CleanUp stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using DataVisualizerLib.Endpoints;
using DataVisualizerLib.UI;
using DataVisualizerLib.Views.Dashboard.Config;

namespace DataVisualizerLib.Views.Dashboard
{
   public partial class ProgressControl : UserControl, IDashboardElement
   {
      /// <summary>
      /// Config fields in the order they are added; their count also decides when Parsing is
      /// finished.
      /// </summary>
      private readonly List<IConfField> _configuration;
      private readonly DispatcherTimer _updateTimer;
      private readonly DashboardPanel _dashboard;
      private readonly ElementConfig _conf;
      private readonly ConfInt _minConf;
      private readonly ConfColor _colorConf;
      /// <summary>
      /// Holds at most one packet, the newest, and is shared between AddData's caller and the timer
      /// tick, with locks taken on the list itself.
      /// </summary>
      private readonly List<Packet> pack = new List<Packet>(); 
      /// <summary>
      /// Starting bar color from the XAML foreground; it stays default(Color) when that brush is
      /// not a SolidColorBrush.
      /// </summary>
      private readonly Color _color;

      /// <summary>
      /// Progress counter carried across successive Parsing calls and reset to zero once every part
      /// has been read.
      /// </summary>
      private int _configCount;

      //Startup of everything

      public ProgressControl(DashboardPanel dashboard, uint elementId, string dashboardId)
      {
         InitializeComponent();
         _dashboard = dashboard;
         // AddData becomes the reader for packets arriving at this element's sink, and the sink
         // stays collapsed until EndpointVisible shows it.
         SinkUi.RegisterReader(AddData);
         SinkUi.Visibility = Visibility.Collapsed;
         _updateTimer = new DispatcherTimer();
         _updateTimer.Tick += UpdateValue;
         // TimeSpan(days, hours, minutes, seconds, ms) gives 25 ms, so the bar refreshes up to 40
         // times a second however often packets arrive.
         _updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 25);
         _updateTimer.Start();
         if (progress.Foreground is SolidColorBrush)
         {
            _color = ((SolidColorBrush) progress.Foreground).Color;
         }
         //Generate the config panel
         _configuration = new List<IConfField>();
         // Each integer field's callback writes straight to the progress bar, and the defaults
         // give a range of 0 to 10 with value 0. The same field is reassigned for all three, so
         // after construction it holds the Value field.
         _minConf = new ConfInt("Minimum", 0, 0, int.MaxValue, ConfInt.Size.Word, SetMin);
         _configuration.Add(_minConf);
         _minConf = new ConfInt("Maximum", 10, 0, int.MaxValue, ConfInt.Size.Word, SetMax);
         _configuration.Add(_minConf);
         _minConf = new ConfInt("Value", 0, 0, int.MaxValue, ConfInt.Size.Word, SetVal);
         _configuration.Add(_minConf);
         _colorConf = new ConfColor("Color", _color, false, SetColor);
         _configuration.Add(_colorConf);
         // Default placement is z-index 0 at left 0, top 0, with a size of 75 by 25.
         _conf = new ElementConfig(0, 0, 0, 75, 25, SetLocation, _configuration, dashboardId, elementId, "DB_TYPE_PROGRESS");
      }

      public uint GetId()
      {
         return _conf.GetId();
      }

      //Interface to get SourceUI attached to the UI
      public SourceUI GetSourceUI()
      {
         return null;
      }

      //Interface to get SinkUI attached to the UI
      public SinkUI GetSinkUI()
      {
         return SinkUi;
      }

      // Function to add endpoints to the element
      public bool ConnectSource(SourceUI source, Dictionary<string, uint> parameters = null)
      {
         var sink = GetSinkUI();
         // Coupling needs both ends, and this element has a sink only, since GetSourceUI returns
         // null.
         if (source == null || sink == null)
         {
            return false;
         }
         Coupler.Couple(source, sink);
         return true;
      }

      //Called if an endpoint is created/deleted to update Size in edit fields
      public void UpdateEditBoxes()
      {
         // The config panel is rebuilt only while this element is selected, but the resize handles
         // are refreshed in every case.
         if (_dashboard.GetSelected() != null && _dashboard.GetSelected().Equals(this))
         {
            _dashboard.ConfigSelect(this);
         }
         _dashboard.UpdateResize(this);
      }

      //Function to update the generic element parameter content
      public void UpdateStdConfig()
      {
         // Copies the live layout back into the config, with position and size truncated to whole
         // numbers.
         _conf.Zindex = Panel.GetZIndex(this);
         _conf.Left = (uint) Canvas.GetLeft(this);
         _conf.Top = (uint) Canvas.GetTop(this);
         _conf.Width = (uint) canvas.Width;
         _conf.Height = (uint) canvas.Height;
      }

      //Function to get the config panel from the object
      public UIElement GetConfig()
      {
         return _conf.GetPanel();
      }

      //Function to hide and show sinkUI 
      public void EndpointVisible(bool visible)
      {
         SinkUi.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
      }

      //Configuration Callback functions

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
         // Zero or negative sizes are ignored, and the canvas and bar are always given the same
         // size.
         if (px > 0)
         {
            canvas.Width = px;
            progress.Width = px;
         }
      }

      public void SetHeight(double px)
      {
         if (px > 0)
         {
            canvas.Height = px;
            progress.Height = px;
         }
      }

      public double GetWidth()
      {
         return canvas.Width;
      }

      public double GetHeight()
      {
         return canvas.Height;
      }

      //Updates the comman paramaters and special parameters
      public void UpdateParams(List<byte> generalParameters, List<byte> specificParameters)
      {
         _conf.UpdateParams(generalParameters, specificParameters);
      }

      //Save the element
      public string Save()
      {
         return _conf.Save();
      }

      //Parses the element
      public bool Parsing(string data, DashboardPanel dashboard)
      {
         //The parsing is done in smaller parts and builds on a conter to see if we are done
         _configCount = _conf.Parsing(data, _configCount);
         // Parsing is complete when the counter reaches the field count plus 5. With the four
         // fields here that is 9, and anything less returns false so the caller feeds more data.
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

      //Called to set the element position
      public void SetLocation(int zindex, uint left, uint top, uint width, uint height)
      {
         Panel.SetZIndex(this, zindex);
         Canvas.SetLeft(this, left);
         Canvas.SetTop(this, top);
         // A width or height of 0 keeps the current size, while the position and z-index are
         // always applied.
         if (width > 0)
         {
            canvas.Width = width;
            progress.Width = width;
         }
         if (height > 0)
         {
            canvas.Height = height;
            progress.Height = height;
         }
         UpdateEditBoxes();
      }

      public void AddData(SinkUI sender, List<Packet> packet)
      {
         // An empty batch leaves the previously shown value in place.
         if (packet.Count == 0)
         {
            return;
         }
         lock (pack)
         {
            // Earlier packets in the batch are dropped because only the most recent value is
            // displayed.
            pack.Clear();
            pack.Add(packet.Last());
         }
      }

      public void UpdateValue(object sender, EventArgs e)
      {
         double value = 0;
         // The tick runs on the UI thread, and the lock stops AddData from replacing the packet
         // while it is being read.
         lock (pack)
         {
            if (pack.Count > 0)
            { 
               // For example, an int payload of 7 becomes 7.0, and a bool true maps to
               // progress.Maximum while false maps to progress.Minimum. Any other payload type
               // leaves value at 0.
               if (pack.Last().Data is byte)
               {
                  value = (byte)pack.Last().Data;
               }
               else if (pack.Last().Data is sbyte)
               {
                  value = (sbyte)pack.Last().Data;
               }
               else if (pack.Last().Data is ushort)
               {
                  value = (ushort)pack.Last().Data;
               }
               else if (pack.Last().Data is short)
               {
                  value = (short)pack.Last().Data;
               }
               else if (pack.Last().Data is uint)
               {
                  value = (uint)pack.Last().Data;
               }
               else if (pack.Last().Data is int)
               {
                  value = (int)pack.Last().Data;
               }
               else if (pack.Last().Data is float)
               {
                  value = (float)pack.Last().Data;
               }
               else if (pack.Last().Data is double)
               {
                  value = (double)pack.Last().Data;
               }
               else if (pack.Last().Data is bool)
               { 
                  value = (bool)pack.Last().Data ? progress.Maximum : progress.Minimum;
               }
               // The packet is not removed, so each tick writes the same value again until a newer
               // packet arrives.
               progress.Value = value;
            }
         }
      }

      public void SetMin(int min)
      {          
         // The Minimum config field calls this, as SetMax and SetVal are called by the Maximum and
         // Value fields.
         progress.Minimum = min;
      }

      public double GetMin()
      {
         return progress.Minimum;
      }

      public void SetMax(int max)
      {    
         progress.Maximum = max;
      }

      public double GetMax()
      {    
         return progress.Maximum;
      }

      public void SetVal(int val)
      {    
         progress.Value = val;
      }

      public double GetVal()
      {    
         return progress.Value;
      }

      public void SetZIndex(int zindex)
      {
         Panel.SetZIndex(this, zindex);
      }

      public void SetColor(Color color)
      {   
         // The Color config field calls this and replaces the bar's brush with a new solid brush.
         progress.Foreground = new SolidColorBrush(color);
      }

      public Color GetColor()
      {   
         return ((SolidColorBrush) progress.Foreground).Color;
      }
      //Called when the element is deleted to clean up
      public void CleanUp()
      {   
         // Stopping the timer and detaching the handler ends the periodic reads, so the timer no
         // longer calls into this control.
         _updateTimer.Stop();
         _updateTimer.Tick -= UpdateValue;
      }
   }
}
