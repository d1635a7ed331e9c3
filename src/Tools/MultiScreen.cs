using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ConnectivitySender.Tools
{
	/// <summary>
	/// ディスプレイ一覧. Rectangles are in WPF units: device pixels divided by MagnificationRatio.
	/// </summary>
	static class MultiScreen
	{
		/// <summary>
		/// Device pixels per WPF unit: the system DPI / 96.
		/// </summary>
		public static double MagnificationRatio {
			get {
				using(var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) {
					return graphics.DpiX / 96.0;
				}
			}
		}

		public static IEnumerable<Screen> AllScreens {
			get {
				double ratio = MagnificationRatio;
				return System.Windows.Forms.Screen.AllScreens.Select(s => ToScreen(s, ratio)).ToList();
			}
		}

		/// <summary>
		/// Null when there is no primary display.
		/// </summary>
		public static Screen PrimaryScreen {
			get {
				var primary = System.Windows.Forms.Screen.PrimaryScreen;
				return primary == null ? null : ToScreen(primary, MagnificationRatio);
			}
		}

		private static Screen ToScreen(System.Windows.Forms.Screen screen, double ratio)
		{
			return new Screen(screen.DeviceName, screen.Primary, ToRect(screen.Bounds, ratio), ToRect(screen.WorkingArea, ratio));
		}

		private static Rect ToRect(System.Drawing.Rectangle rectangle, double ratio)
		{
			return new Rect(rectangle.X / ratio, rectangle.Y / ratio, rectangle.Width / ratio, rectangle.Height / ratio);
		}
	}
}
