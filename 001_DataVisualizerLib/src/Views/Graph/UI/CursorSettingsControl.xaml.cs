/*
 * Holds, as bindable dependency properties, which channel each of the two cursors reads and
 * whether cursors are shown. The two combo boxes write their selected index straight into
 * C1SourceIndex and C2SourceIndex.
 */
using System.Windows;
using System.Windows.Controls;

namespace DataVisualizerLib.Views.Graph.UI
{
	/// <summary>
	/// Interaction logic for CursorSettingsControl.xaml
	/// </summary>
	public partial class CursorSettingsControl : UserControl
	{
		public static DependencyProperty C1SourceIndexProperty = DependencyProperty.Register("C1SourceIndex", typeof(int), typeof(CursorSettingsControl));
		public static DependencyProperty C2SourceIndexProperty = DependencyProperty.Register("C2SourceIndex", typeof(int), typeof(CursorSettingsControl));
		public static DependencyProperty ShowCursorsProperty = DependencyProperty.Register("ShowCursors", typeof(bool), typeof(CursorSettingsControl));

		public CursorSettingsControl()
		{
			InitializeComponent();
		}

		public int C1SourceIndex
		{
			get { return (int)GetValue(C1SourceIndexProperty); }
			set { SetValue(C1SourceIndexProperty, value); }
		}

		public int C2SourceIndex
		{
			get { return (int)GetValue(C2SourceIndexProperty); }
			set { SetValue(C2SourceIndexProperty, value); }
		}

		public bool ShowCursors
		{
			get { return (bool)GetValue(ShowCursorsProperty); }
			set { SetValue(ShowCursorsProperty, value); }
		}

		private void C1ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectedIndex is -1 when the combo box has no selection, and that value is stored
			// unchanged.
			var index = (sender as ComboBox).SelectedIndex;
			C1SourceIndex = index;
		}

		private void C2ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var index = (sender as ComboBox).SelectedIndex;
			C2SourceIndex = index;
		}
	}
}
