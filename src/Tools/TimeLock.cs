using System;

namespace ConnectivitySender.Tools
{
	/// <summary>
	/// 実行可能期間
	/// </summary>
	static class TimeLock
	{
		/// <summary>
		/// The last day of the build's executable period.
		/// </summary>
		private static readonly DateTime LastDay = new DateTime(2027, 12, 31);

		/// <summary>
		/// True once today is past the last day.
		/// </summary>
		public static bool ExecTimeExpired { get { return DateTime.Today > LastDay; } }
	}
}
