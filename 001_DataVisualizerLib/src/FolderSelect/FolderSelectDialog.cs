using System;
using System.Windows.Forms;

namespace FolderSelect
{
	/// <summary>
	/// Lets the user pick a folder. FileName holds the chosen folder, or "" when the dialog was
	/// cancelled.
	/// </summary>
	public class FolderSelectDialog
	{
		public string InitialDirectory { get; set; }

		public string Title { get; set; }

		public string FileName { get; private set; } = "";

		/// <summary>
		/// Shows the dialog over the window with the given handle (IntPtr.Zero for none) and
		/// returns whether a folder was chosen.
		/// </summary>
		public bool ShowDialog(IntPtr owner)
		{
			using (var dlg = new FolderBrowserDialog { Description = Title, SelectedPath = InitialDirectory })
			{
				bool ok = (owner == IntPtr.Zero ? dlg.ShowDialog() : dlg.ShowDialog(new WindowWrapper(owner))) == DialogResult.OK;
				FileName = ok ? dlg.SelectedPath : "";
				return ok;
			}
		}
	}
}
