/*
 * Lets the user set up an oscilloscope trigger: the edge direction, the source channel, Normal or
 * Auto mode, and a level. The level is kept in step across three places: the TriggerLevel
 * property, the source channel's trigger line on the chart, and the TriggerModule. Initialize must
 * run before any handler that uses Trigger, Osc or ActiveTriggerLine. Until then
 * TriggerControlInitialized stays false.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;
using DataVisualizerLib.Views.Graph.Plots;

namespace DataVisualizerLib.Views.Graph.UI
{
	public partial class TriggerControl : UserControl
    {
		#region Constructors

		/// <summary>
		/// Default class constructor
		/// </summary>
		public TriggerControl()
		{
			InitializeComponent();
			// Starts false so that ModeToggleButton_Checked does nothing until Initialize has
			// supplied a TriggerModule.
			TriggerControlInitialized = false;
		}

    #endregion

		#region Publics Members

		/// <summary>Trigger level lines, one per channel</summary>
		public ConstantLine[] TriggerLines = new ConstantLine[4];

		/// <summary>Trigger level line of the current source channel</summary>
		public ConstantLine ActiveTriggerLine { get; set; }

		/// <summary>Connects the control to the oscilloscope, the trigger settings and the trigger level lines</summary>
		public void Initialize(Oscilloscope oscilloscope, TriggerModule trigger, ConstantLine t1, ConstantLine t2, ConstantLine t3, ConstantLine t4)
		{
			Osc = oscilloscope;
			Trigger = trigger;
			TriggerLines[0] = t1;
			TriggerLines[1] = t2;
			TriggerLines[2] = t3;
			TriggerLines[3] = t4;
			// When the user drags a line and releases it, the line's value is copied back into
			// TriggerLevel and into the module.
			TriggerLines[0].MouseUp += TriggerLineOnMouseUp;
			TriggerLines[1].MouseUp += TriggerLineOnMouseUp;
			TriggerLines[2].MouseUp += TriggerLineOnMouseUp;
			TriggerLines[3].MouseUp += TriggerLineOnMouseUp;
			// Channel 0 is the first source, which matches TriggerSource's default of 0. Only its
			// line is made visible here.
			ActiveTriggerLine = t1;
			Trigger.TriggerLevel = TriggerLevel = t1.Value;
			ActiveTriggerLine.Visible = true;
			// Starts in Normal mode, which means no trigger timeout.
			Trigger.TriggerTimeoutMode = false;
			TriggerControlInitialized = true;
		}

		#endregion

		#region Private/Protected Members

		private Oscilloscope Osc;

		protected bool TriggerControlInitialized { get; set; }

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Change notification is attached when the control loads. From then on, every change
			// to TriggerLevel, for example from a binding, is pushed to the active line and to the
			// module.
			DependencyPropertyDescriptor descriptor = DependencyPropertyDescriptor.FromProperty(TriggerLevelProperty, typeof(TriggerControl));
			if (descriptor != null)
			{
				descriptor.AddValueChanged(this, TriggerLevelChanged);
			}
		}

		private void TriggerLevelChanged(object sender, EventArgs e)
		{
			ActiveTriggerLine.Value = TriggerLevel;
			Trigger.TriggerLevel = TriggerLevel;
		}

		private void PosEdgeToggleButton_OnChecked(object sender, RoutedEventArgs e)
		{
			if (Trigger != null)
			{
				Trigger.TriggerMode = TriggerModule.TriggerModes.PosEdge;
			}
		}

		private void NegEdgeToggleButton_OnChecked(object sender, RoutedEventArgs e)
		{
			if (Trigger != null)
			{
				Trigger.TriggerMode = TriggerModule.TriggerModes.NegEdge;
			}
		}

		private void SourceRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			FrameworkElement element = sender as FrameworkElement;
			// The Tag holds the channel index and is used to index TriggerLines, so it must be an
			// int from 0 to 3.
			if (element != null && element.Tag is int)
			{
				TriggerSource = (int)element.Tag;
				Trigger.TriggerChannel = TriggerSource;
				ActiveTriggerLine = TriggerLines[TriggerSource];
				// The level is read from the new source's line, so each channel keeps its own
				// level when the source changes.
				Trigger.TriggerLevel = TriggerLevel = ActiveTriggerLine.Value;
				// Shows only the source channel's line and hides the other three.
				for (int i = 0; i < 4; i++)
				{
					TriggerLines[i].Visible = i == TriggerSource;
				}
			}
		}

		private void ModeToggleButton_Checked(object sender, RoutedEventArgs e)
		{
			RadioButton button = sender as RadioButton;
			// Chooses the mode by the button's displayed text. Content other than Normal or Auto
			// leaves the mode unchanged.
			if (button != null && TriggerControlInitialized)
			{
				if (button.Content.ToString() == "Normal")
				{
					Trigger.TriggerTimeoutMode = false;
				}
				else if (button.Content.ToString() == "Auto")
				{
					Trigger.TriggerTimeoutMode = true;
				}
			}
		}

		/// <summary>
		/// Raises the level by one fifth of the source channel's amplitude, then writes the new
		/// level to the active line and the module.
		/// </summary>
		private void UpDownTextBox_StepUp(object sender, EventArgs e)
		{
			TriggerLevel += GetAmplitudeFraction();
			ActiveTriggerLine.Value = TriggerLevel;
			Trigger.TriggerLevel = TriggerLevel;
		}

		private void UpDownTextBox_OnStepDown(object sender, EventArgs e)
		{
			TriggerLevel -= GetAmplitudeFraction();
			ActiveTriggerLine.Value = TriggerLevel;
			Trigger.TriggerLevel = TriggerLevel;
		}

		/// <summary>
		/// The step is the channel amplitude divided by five, so an amplitude of 10 gives a step of
		/// 2. A source index outside 0 to 3 gives 0, and the level does not move.
		/// </summary>
		private double GetAmplitudeFraction()
		{
			if (TriggerSource >= 0 && TriggerSource < 4)
			{
				return Osc.Channels.GetChannelAmplitude(TriggerSource) / 5d;
			}
			return 0d;
		}

		private void TriggerLineOnMouseUp(object sender, System.Windows.Input.MouseEventArgs mouseEventArgs)
		{
			// Copies the line's value into TriggerLevel and the module, the reverse direction of
			// the stepping handlers.
			Trigger.TriggerLevel = TriggerLevel = ActiveTriggerLine.Value;
		}

		#endregion
	}
}
