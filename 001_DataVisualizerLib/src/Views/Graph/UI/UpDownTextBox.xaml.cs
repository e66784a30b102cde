/*
 * Provides a text box with up and down repeat buttons and mouse-wheel stepping that do not change
 * any value themselves. Instead they raise StepUp or StepDown for the host to handle. Pressing
 * Enter copies the typed text into the Value property and raises ValueSet.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataVisualizerLib.Views.Graph.UI
{
	public partial class UpDownTextBox
	{
		#region Constructors

		/// <summary>
		/// Default class constructor
		/// </summary>
		public UpDownTextBox()
		{
			InitializeComponent();
		}

		#endregion

		#region Publics Members

		public static DependencyProperty ValueProperty =
			DependencyProperty.Register("Value", typeof(string), typeof(UpDownTextBox), null);

		/// <summary>Class property</summary>
		public string Value
		{
			get { return (string)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

        /// <summary>Class event handler</summary>
		public event EventHandler StepUp;

		/// <summary>Class event handler</summary>
		public event EventHandler StepDown;

		/// <summary>Class event handler</summary>
		public event EventHandler ValueSet;
		#endregion

		#region Private/Protected Members

		private void TextBox_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			// A positive wheel delta raises StepUp when it has handlers. Every other case falls
			// through to StepDown, including a zero delta.
			if (e.Delta > 0 && StepUp != null)
			{
				StepUp(this, new EventArgs());
			}
			else if (StepDown != null)
			{
				StepDown(this, new EventArgs());
			}
		}

    private void UpRepeatButton_Click(object sender, RoutedEventArgs e)
		{
			if (StepUp != null) StepUp(this, new EventArgs());
		}

		private void DownRepeatButton_Click(object sender, RoutedEventArgs e)
		{
			if (StepDown != null) StepDown(this, new EventArgs());
		}

		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Marks Enter as handled so it is not processed further. Value is updated only
				// here, not on each keystroke.
				e.Handled = true;
				Value = TextBox.Text;
				if (ValueSet != null) ValueSet(this, new EventArgs());
			}
		}

		#endregion
	}
}
