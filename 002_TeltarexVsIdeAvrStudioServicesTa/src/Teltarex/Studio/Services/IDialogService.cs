namespace Teltarex.Studio.Services
{
	/// <summary>
	/// The IDE's message boxes.
	/// </summary>
	public interface IDialogService
	{
		/// <summary>
		/// Shows a message box and returns the button pressed (such as <see cref="DialogButton.Yes"/>),
		/// or null when it was closed. Null buttons show the box without a choice.
		/// </summary>
		object ShowDialog(object owner, string text, string caption, DialogButtonSet? buttons, DialogIcon icon);

		/// <summary>
		/// Shows a message of the given group with one button per option and returns the option
		/// chosen (the very object passed in), or null.
		/// </summary>
		object ShowDialogGrouped(object owner, string text, string group, string caption, object[] options);
	}
}
