using System.Runtime.InteropServices;

namespace ConnectivitySender.Tools
{
	/// <summary>
	/// スリープ抑制
	/// </summary>
	static class WakeUpTool
	{
		private const uint ES_SYSTEM_REQUIRED = 0x00000001;
		private const uint ES_DISPLAY_REQUIRED = 0x00000002;
		private const uint ES_CONTINUOUS = 0x80000000;

		[DllImport("kernel32.dll")]
		private static extern uint SetThreadExecutionState(uint esFlags);

		/// <summary>
		/// Resets the system and display idle timers; called again every 30 s while sending.
		/// </summary>
		public static void PreventSleep()
		{
			SetThreadExecutionState(ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
		}

		public static void EnableSleep()
		{
			SetThreadExecutionState(ES_CONTINUOUS);
		}
	}
}
