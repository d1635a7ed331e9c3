using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;

namespace ConnectivitySender.Tools
{
	/// <summary>
	/// ネットワーク情報
	/// </summary>
	static class NetInfoTool
	{
		/// <summary>
		/// Shows the name of the network interface that holds the address, and the address, as the
		/// tray icon's tool text.
		/// </summary>
		public static void ShowNetworkInterfaceInfo(string localAddr)
		{
			var mainWindow = Application.Current.MainWindow as MainWindow;
			if(mainWindow == null)
				return;

			var ni = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(
				n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == localAddr));
			mainWindow.TbIcon.ToolTipText = (ni != null ? ni.Name + Environment.NewLine : "") + localAddr;
		}
	}
}
