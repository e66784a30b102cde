/*
 * Runs a three-state run/single/stop machine behind two buttons, stored in the RunMode dependency
 * property and forwarded to a TriggerModule. From Stopped, Run/Stop starts running and Single
 * selects single mode. From Single, only Run/Stop acts and returns to Stopped. From Running,
 * either button leaves that state. Initialize must supply the trigger before any button is
 * clicked, because every click writes to it. Button backgrounds follow the mode through the
 * property setter.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DataVisualizerLib.Views.Graph.UI
{
	/// <summary>
	/// Interaction logic for RunControl.xaml
	/// </summary>
	public partial class RunControl : UserControl
	{
		public enum RunModes { Stopped, Single, Running }
		
		public RunControl()
		{
			InitializeComponent();
			// This colors the buttons for the initial mode, which is Stopped because the property
			// has no metadata and so defaults to the first enum member.
			UpdateButtonColors();
		}

		/// <summary>
		/// This stays null until Initialize is called.
		/// </summary>
		TriggerModule Trigger;

		public static DependencyProperty RunStateProperty = DependencyProperty.Register("RunMode", typeof(RunModes),
			typeof(RunControl), null);

		public RunModes RunMode
		{
			get { return (RunModes)GetValue(RunStateProperty); }
			set
			{
				// Only writes made through this setter recolor the buttons. Calling SetValue
				// directly on the property skips that step.
				SetValue(RunStateProperty, value);
				UpdateButtonColors();
			}
		}

		public void Initialize(TriggerModule trigger)
		{
			Trigger = trigger;
		}
		
		private void RunStopButton_Click(object sender, RoutedEventArgs e)
		{
			ChangeState(sender as Button);
		}

		private void SingleButton_Click(object sender, RoutedEventArgs e)
		{
			ChangeState(sender as Button);
		}

		private void ChangeState(Button sender)
		{
			// The state starts as the current mode, so a press with no transition, such as Single
			// while in Single, leaves the mode unchanged.
			RunModes state = RunMode;
			if (RunMode == RunModes.Stopped)
			{
				if (sender == RunStopButton)
				{
					state = RunModes.Running;
				}
				else if (sender == SingleButton)
				{
					state = RunModes.Single;
				}
			}
			else if (RunMode == RunModes.Single)
			{
				if (sender == RunStopButton)
				{
					state = RunModes.Stopped;
				}
			}
			else if (RunMode == RunModes.Running)
			{
				if (sender == SingleButton)
				{
					state = RunModes.Single;
				}
				else if (sender == RunStopButton)
				{
					state = RunModes.Stopped;
				}
			}

			RunMode = state;
			// The mode is forwarded to the trigger even when it did not change.
			UpdateTriggerModule();
		}

		private void UpdateTriggerModule()
		{
			switch (RunMode)
			{
				case RunModes.Stopped:
					Trigger.RunMode = TriggerModule.RunModes.Stop;
					break;
				case RunModes.Single:
					Trigger.RunMode = TriggerModule.RunModes.Single;
					break;
				case RunModes.Running:
					Trigger.RunMode = TriggerModule.RunModes.Run;
					break;
				default:
					break;
			}
		}

		private void UpdateButtonColors()
		{
			// Each brush is looked up from the control's Resources. If the stored resource is a
			// different brush type, the cast gives null.
			if (RunMode == RunModes.Stopped)
			{
				RunStopButton.Background = Resources["StopColorBrush"] as SolidColorBrush;
				SingleButton.Background = Resources["ButtonNormalBackground"] as LinearGradientBrush;
			}
			else if (RunMode == RunModes.Single)
			{
				RunStopButton.Background = Resources["ButtonNormalBackground"] as LinearGradientBrush;
				SingleButton.Background = Resources["SingleColorBrush"] as SolidColorBrush;
			}
			else if (RunMode == RunModes.Running)
			{
				RunStopButton.Background = Resources["RunColorBrush"] as SolidColorBrush;
				SingleButton.Background = Resources["ButtonNormalBackground"] as LinearGradientBrush;
			}
		}
	}
}
