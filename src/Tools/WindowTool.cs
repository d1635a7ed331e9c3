using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ConnectivitySender.Tools
{
	/// <summary>
	/// ウィンドウ操作
	/// </summary>
	static class WindowTool
	{
		private const int GWL_EXSTYLE = -20;
		private const int WS_EX_TOOLWINDOW = 0x00000080;

		[DllImport("user32.dll")]
		private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll")]
		private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		/// <summary>
		/// Makes the window a tool window, which Alt+Tab and the taskbar leave out.
		/// </summary>
		public static void HideWindowFromAltTab(Window window)
		{
			IntPtr handle = new WindowInteropHelper(window).Handle;
			SetWindowLong(handle, GWL_EXSTYLE, GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_TOOLWINDOW);
		}
	}
}
