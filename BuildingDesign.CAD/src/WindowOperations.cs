using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BuildingDesign.CAD
{
	/// <summary>
	/// Bringing windows, also those of other programs, to the front.
	/// </summary>
	public static class WindowOperations
	{
		private const int SW_RESTORE = 9;

		/// <summary>
		/// Restores the window if it is minimized and brings it to the front.
		/// </summary>
		public static void ActivateWindow(IntPtr hwnd)
		{
			if (IsIconic(hwnd))
			{
				ShowWindow(hwnd, SW_RESTORE);
			}
			SetForegroundWindow(hwnd);
		}

		public static IntPtr WindowToHwnd(Window window) => new WindowInteropHelper(window).Handle;

		/// <summary>
		/// The handle of the window in front now, so that it can be brought back with
		/// <see cref="SetHwndForegroundWindow"/>.
		/// </summary>
		public static int GetHwndForegroundWindow() => (int)GetForegroundWindow();

		public static void SetHwndForegroundWindow(int hwnd) => ActivateWindow((IntPtr)hwnd);

		[DllImport("user32.dll")]
		private static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);
	}
}
