using System;
using System.Reflection;

namespace ConnectivitySender.Tools
{
	/// <summary>
	/// バージョン情報
	/// </summary>
	static class VersionTool
	{
		/// <summary>
		/// The assembly's version as Major.Minor.Build.
		/// </summary>
		public static string GetVersionString()
		{
			Version version = Assembly.GetExecutingAssembly().GetName().Version;
			return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
		}
	}
}
