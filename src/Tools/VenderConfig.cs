using System.Configuration;

namespace ConnectivitySender.Tools
{
	/// <summary>
	/// ベンダ設定 (App.config の appSettings から読み込む)
	/// </summary>
	static class VenderConfig
	{
		public static string MutexId { get { return Read("MutexId"); } }

		public static bool UseTrayIcon { get { return bool.Parse(Read("UseTrayIcon")); } }

		public static bool UseDotNetCrashReport { get { return bool.Parse(Read("UseDotNetCrashReport")); } }

		public static bool UseNativeCrashReport { get { return bool.Parse(Read("UseNativeCrashReport")); } }

		public static bool SendCrashReportToServer { get { return bool.Parse(Read("SendCrashReportToServer")); } }

		public static bool UseHardwareAcceleration { get { return bool.Parse(Read("UseHardwareAcceleration")); } }

		public static bool UseAutoUpdate { get { return bool.Parse(Read("UseAutoUpdate")); } }

		/// <summary>
		/// The update XML's folder URL, without a trailing slash.
		/// </summary>
		public static string UpdateServer { get { return Read("UpdateServer"); } }

		public static string UpdateVender { get { return Read("UpdateVender"); } }

		/// <summary>
		/// An NLog level name; MainWindow uses the more verbose of this and ExtConfig's graylog level.
		/// </summary>
		public static NLog.LogLevel GraylogLogLevel { get { return NLog.LogLevel.FromString(Read("GraylogLogLevel")); } }

		public static string GraylogFacility { get { return Read("GraylogFacility"); } }

		public static string GraylogHostAddress { get { return Read("GraylogHostAddress"); } }

		private static string Read(string key)
		{
			return ConfigurationManager.AppSettings[key];
		}
	}
}
