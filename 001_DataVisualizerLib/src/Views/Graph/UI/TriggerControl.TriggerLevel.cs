/*
 * Declares TriggerLevel as a double WPF dependency property with no metadata, so that it can be
 * bound and its changes can be observed through the property system.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataVisualizerLib.Views.Graph.UI
{
	public partial class TriggerControl
	{

		/// <summary>Dependency property</summary>
		public static DependencyProperty TriggerLevelProperty =
			DependencyProperty.Register("TriggerLevel", typeof(double), typeof(TriggerControl), null);

		/// <summary>Dependency property</summary>
		public double TriggerLevel
		{
			get { return (double)GetValue(TriggerLevelProperty); }
			set { SetValue(TriggerLevelProperty, value); }
		}
	}
}
