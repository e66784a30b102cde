namespace Teltarex.Studio.Services
{
	/// <summary>
	/// A button of a message box, as <see cref="IDialogService.ShowDialog"/> returns it; callers
	/// compare the answer with the button object itself.
	/// </summary>
	public sealed class DialogButton
	{
		public static readonly DialogButton Yes = new DialogButton("Yes");

		private readonly string _name;

		private DialogButton(string name)
		{
			_name = name;
		}

		public override string ToString()
		{
			return _name;
		}
	}
}
