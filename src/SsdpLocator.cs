/*
 * Discovers Connectivity receivers on the local network over SSDP and passes them to the owner
 * through the OnAdd and OnRemove delegates. Start builds one Rssdp SsdpDeviceLocator per unicast
 * address from IpAddressList.GetIpAddressList, hooks its availability events, starts listening and
 * then sends a search. Stop unhooks, stops and disposes those locators, and the finalizer also
 * runs it. A found device is kept only if its USN carries the receiver device type and a UUID, it
 * is not this host's own receiver, and its fetched description has a conntcp presentation URL. It
 * is then reported as an SsdpReceiverDev with a connection URL and PIN flag, while lost devices
 * are reported by UUID only.
 */
using System;
using System.Collections.Generic;
using Rssdp;
using Rssdp.Infrastructure;
using ConnectivitySender.Ssdp;
using ConnectivitySender.Tools;
using System.Net.NetworkInformation;

namespace ConnectivitySender
{
    // 見つかった時のイベント (MainWindow.AddSsdpDevice)
    public delegate void SsdpLocatorAddEventHandler(SsdpLocator sender, SsdpReceiverDev dev);
    // 見つからなくなった時のイベント (MainWindow.RemoveSsdpDevice)
    public delegate void SsdpLocatorRemoveEventHandler(SsdpLocator sender, string uuid);

    /// <summary>
    /// The owner assigns OnAdd and OnRemove, and the fields are read when each event fires. A
    /// handler set after Start therefore still receives later events, and a null one drops them.
    /// </summary>
    public class SsdpLocator
    {
        private SsdpLocatorAddEventHandler addHandler;
        private SsdpLocatorRemoveEventHandler removeHandler;
        // Deviceのuuid:{UDN}::urn:biz-quarilio:device:ConnectivityReceiver:{Version}という形式を
        // 判定するためのキーワード
        private const string SsdpDeviceFilter = "urn:biz-quarilio:device:ConnectivityReceiver";

        // アドレスファミリごとの検索ロケータ
        private List<SsdpDeviceLocator> locatorList;

        // 見つかった時のイベント
        public SsdpLocatorAddEventHandler OnAdd
        {
            get
            {
                return addHandler;
            }
            set
            {
                addHandler = value;
            }
        }
        // 見つからなくなった時のイベント
        public SsdpLocatorRemoveEventHandler OnRemove
        {
            get
            {
                return removeHandler;
            }
            set
            {
                removeHandler = value;
            }
        }

        public SsdpLocator()
        {
        }

        /// <summary>
        /// Runs Stop on the finalizer thread if the owner never did, unhooking and disposing any
        /// locators still held.
        /// </summary>
        ~SsdpLocator()
        {
            Stop();
        }

        // 検索開始
        public bool Start()
        {
            // Stopping first means a second Start replaces the earlier locators instead of leaving
            // them listening and reporting twice.
            Stop();
            locatorList = new List<SsdpDeviceLocator>();
            // There is one locator per unicast address, each bound through its own SsdpCommServer.
            // With no addresses the list stays empty, Start still returns true and the search does
            // nothing.
            foreach (UnicastIPAddressInformation info in IpAddressList.GetIpAddressList())
            {
                SsdpDeviceLocator locator = new SsdpDeviceLocator(new SsdpCommServer(info));
                // Handlers are attached before listening starts, so no notification can arrive
                // unhandled.
                locator.DeviceAvailable += SsdpLocator_DeviceAvailable;
                locator.DeviceUnavailable += SsdpLocator_DeviceUnavailable;
                try
                {
                    locator.StartListeningForNotifications();
                }
                catch (Exception)
                {
                    // The locator that failed is unhooked, disposed and never added to the list.
                    // Locators started before it stay in the list and keep listening until Stop is
                    // called.
                    locator.DeviceAvailable -= SsdpLocator_DeviceAvailable;
                    locator.DeviceUnavailable -= SsdpLocator_DeviceUnavailable;
                    locator.Dispose();
                    return false;
                }
                locatorList.Add(locator);
            }
            // Listening alone only catches receivers that announce themselves later; the search
            // asks receivers already on the network to answer now.
            SearchDevice();
            return true;
        }

        // 検索終了
        public void Stop()
        {
            if (locatorList != null)
            {
                foreach (SsdpDeviceLocator locator in locatorList)
                {
                    locator.DeviceAvailable -= SsdpLocator_DeviceAvailable;
                    locator.DeviceUnavailable -= SsdpLocator_DeviceUnavailable;
                    locator.StopListeningForNotifications();
                    locator.Dispose();
                }
                // Setting the list to null lets Stop run again with no effect. It also makes
                // IsSearching false and SearchDevice a no-op, and makes DeviceAvailable drop
                // descriptions that finish afterwards.
                locatorList = null;
            }
        }

        // 初回デバイス検索
        public void SearchDevice()
        {
            if (locatorList != null)
            {
                foreach (SsdpDeviceLocator locator in locatorList)
                {
                    // Locators already searching are skipped, so repeated calls don't start
                    // overlapping searches. The task from SearchAsync is not awaited, and its
                    // results arrive through DeviceAvailable.
                    if (locator != null && locator.IsSearching == false)
                    {
                        locator.SearchAsync();
                    }
                }
            }
        }

        // 検索中かどうか
        public bool IsSearching
        {
            get
            {
                if (locatorList != null)
                {
                    foreach (SsdpDeviceLocator locator in locatorList)
                    {
                        // True as soon as any one locator is still searching.
                        if (locator.IsSearching)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        // 新しいデバイスを発見
        private async void SsdpLocator_DeviceAvailable(object sender, DeviceAvailableEventArgs e)
        {
            // The USN has the form
            // uuid:{UDN}::urn:biz-quarilio:device:ConnectivityReceiver:{Version}, so any other
            // SSDP device is ignored.
            if (e.DiscoveredDevice.Usn.Contains(SsdpDeviceFilter))
            {
                string uuid = ExtraceUuid(e.DiscoveredDevice.Usn);
                if (uuid != null)
                {
                    // This is an exact, case-sensitive string comparison with the UUID of the
                    // receiver on this host.
                    if (uuid == LocalReceiverFinder.GetLocalReceiverUuid())
                    {
                        // 自ホストプロセス上のレシーバは除外
                        return;
                    }
                    // Any exception from fetching the description or building the device is
                    // swallowed, so an unreachable or malformed receiver is simply not reported.
                    try
                    {
                        // SSDP広告情報からデバイス情報の取得
                        SsdpDevice device = await e.DiscoveredDevice.GetDeviceInfo();
                        SsdpReceiverDev dev = MakeSsdpReceiverDevice(device);
                        // A locator stopped while the description was fetched reports nothing.
                        if (dev != null && addHandler != null && locatorList != null && locatorList.Contains(sender as SsdpDeviceLocator))
                        {
                            addHandler(this, dev);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        // デバイスが検索結果から消えた
        private void SsdpLocator_DeviceUnavailable(object sender, DeviceUnavailableEventArgs e)
        {
            if (e.DiscoveredDevice.Usn.Contains(SsdpDeviceFilter))
            {
                // Removal is reported by the UUID cut from the USN, with no description fetch, so
                // the owner must key its list by that same UUID string.
                string uuid = ExtraceUuid(e.DiscoveredDevice.Usn);
                if (uuid != null && removeHandler != null)
                {
                    removeHandler(this, uuid);
                }
            }
        }

        private SsdpReceiverDev MakeSsdpReceiverDevice(SsdpDevice dev)
        {
            // Devices without a presentation URL give no address to connect to, so null is
            // returned and nothing is reported.
            if (dev == null || dev.PresentationUrl == null)
            {
                return null;
            }

            if (!dev.PresentationUrl.Scheme.Equals("conntcp"))
            {
                return null;
            }
            string secureUrl = null;
            bool requirePin = false;
            if (dev.CustomProperties.Count > 0)
            {
                foreach (SsdpDeviceProperty p in dev.CustomProperties)
                {
                    if (p.Name == "SecureUrl")
                    {
                        secureUrl = p.Value;
                    }
                    else if (p.Name == "RequirePin")
                    {
                        // The match ignores case, so "True" or "TRUE" gives true and any other
                        // text gives false. With duplicate properties, the last one wins.
                        requirePin = p.Value.ToUpper() == "TRUE";
                    }
                }
            }
            String url;
            // A whitespace-only SecureUrl counts as absent.
            if (!String.IsNullOrWhiteSpace(secureUrl))
            {
                url = secureUrl;
            }
            else
            {
                url = String.Format("conntcp://{0}:{1}", dev.PresentationUrl.Host, dev.PresentationUrl.Port);
            }
            // The Uuid here comes from the description, while OnRemove gets the UUID cut from the
            // USN, so an add and a remove line up only when the two agree.
            return new SsdpReceiverDev(
                dev.Uuid,
                dev.FriendlyName,
                url,
                requirePin);
        }

        // USNフォーマットからuuid部を抽出する
        private String ExtraceUuid(String urn)
        {
            if (urn == null)
            {
                return null;
            }
            if (urn.Length <= 0)
            {
                return null;
            }
            // The 5 characters of "uuid:" are skipped and exactly 36 characters are taken, the
            // 8-4-4-4-12 textual UUID form; fewer left fail the length check.
            int start = urn.IndexOf("uuid:");
            if (start < 0)
            {
                return null;
            }
            // For "uuid:ab", start is 0 and the length is Math.Min(36, 7 - 0 - 5) = 2, so the
            // check below returns null. A full USN yields the 36 characters after "uuid:".
            string uuid = urn.Substring(start + 5, Math.Min(36, urn.Length - start - 5));
            if (uuid.Length != 36)
            {
                return null;
            }
            return uuid;
        }

    }
}
