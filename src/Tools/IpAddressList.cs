/*
 * Keeps a process-wide snapshot of this machine's IPv4 unicast addresses and reports whether it
 * changed. UpdateIpAddressList scans the interfaces that are up, compares the result with the
 * stored list by count and then by address, and swaps in the new list only on a difference.
 * GetIpAddressList returns that stored list object itself, which is empty until the first update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ConnectivitySender.Tools
{
	/// <summary>
	/// IP アドレス一覧を保持する
	/// </summary>
	sealed class IpAddressList
	{
		private static List<UnicastIPAddressInformation> list = new List<UnicastIPAddressInformation>();


		/// <summary>
		/// 更新して変更があるかどうか
		/// </summary>
		/// <returns>True if updated</returns>
		public static bool UpdateIpAddressList()
		{
			var newList = GetIPAddrList();

			bool updated = false;
			if(newList.Count != list.Count)
				updated = true;
			else {
				foreach(var newIp in newList) {
					var exist = list.Exists(x => x.Address.Equals(newIp.Address));
					if(!exist) { updated = true; break; }
				}
			}

			if(updated)
				list = newList;

			return updated;
		}


		/// <summary>
		/// IP アドレスリストを取得する
		/// </summary>
		/// <returns>A List of IPs to bind</returns>
		public static List<UnicastIPAddressInformation> GetIpAddressList()
		{
			return list;
		}

		/// <summary>
		/// IPv4 のアドレスのみを取得
		/// </summary>
		/// <returns>IPv4 のアドレスのリスト</returns>
		private static List<UnicastIPAddressInformation> GetIPAddrList()
		{
			List<UnicastIPAddressInformation> ipList = new List<UnicastIPAddressInformation>();

			foreach(NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
				//動作していないインターフェイスは調べない
				if(ni.OperationalStatus != OperationalStatus.Up)
					continue;

				//インターフェイスに割り当てられたIPアドレスの情報
				foreach(UnicastIPAddressInformation address in ni.GetIPProperties().UnicastAddresses) {
					//IPv4アドレス以外、ループバックアドレス、重複は除外
					if(address.Address.AddressFamily != AddressFamily.InterNetwork ||
						IPAddress.IsLoopback(address.Address) || ipList.Any(a => address.Address.Equals(a.Address)))
						continue;

					// An address bound to two interfaces is kept once, with the information from
					// whichever interface was enumerated first.
					ipList.Add(address);
				}
			}

			return ipList;
		}
	}
}
