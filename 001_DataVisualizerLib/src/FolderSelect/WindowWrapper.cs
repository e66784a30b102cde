/*
 * Wraps a raw window handle as the IWin32Window that WinForms owner-taking APIs expect.
 */
using System;

namespace FolderSelect
{
	public class WindowWrapper : System.Windows.Forms.IWin32Window
	{
		private IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
		{
			_hwnd = handle;
		}
        public IntPtr Handle
		{
			get { return _hwnd; }
		}
	}
}
