// Stand-in for the Rssdp library (not served by any package registry here): finds devices from
// SSDP search answers and NOTIFY messages received through an ISsdpCommunicationsServer.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Rssdp.Infrastructure;

namespace Rssdp
{
    /// <summary>
    /// Raises DeviceAvailable for every search answer and ssdp:alive notification, so that a
    /// caller can tell that a device is still there, and DeviceUnavailable for the ssdp:byebye of a
    /// device it has seen.
    /// </summary>
    public sealed class SsdpDeviceLocator : IDisposable
    {
        private const int SearchWaitSeconds = 3;

        private readonly ISsdpCommunicationsServer server;
        private readonly HashSet<string> knownUsns = new HashSet<string>();
        private volatile bool isSearching;

        public event EventHandler<DeviceAvailableEventArgs> DeviceAvailable;

        public event EventHandler<DeviceUnavailableEventArgs> DeviceUnavailable;

        public SsdpDeviceLocator(ISsdpCommunicationsServer server)
        {
            this.server = server;
            server.MessageReceived += Server_MessageReceived;
        }

        /// <summary>
        /// True from SearchAsync until the MX seconds of the search have passed.
        /// </summary>
        public bool IsSearching { get { return isSearching; } }

        public void StartListeningForNotifications()
        {
            server.BeginListeningForBroadcasts();
        }

        public void StopListeningForNotifications()
        {
            server.StopListeningForBroadcasts();
        }

        /// <summary>
        /// Sends an M-SEARCH for all devices; a failed send ends the search early.
        /// </summary>
        public async Task SearchAsync()
        {
            isSearching = true;
            try
            {
                server.SendMulticastMessage("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: "
                    + SearchWaitSeconds + "\r\nST: ssdp:all\r\n\r\n");
                await Task.Delay(TimeSpan.FromSeconds(SearchWaitSeconds)).ConfigureAwait(false);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                isSearching = false;
            }
        }

        public void Dispose()
        {
            server.MessageReceived -= Server_MessageReceived;
            server.Dispose();
        }

        private void Server_MessageReceived(object sender, SsdpMessageEventArgs e)
        {
            string[] lines = e.Message.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            string usn, location, nts;
            if (!headers.TryGetValue("USN", out usn))
            {
                return;
            }
            headers.TryGetValue("LOCATION", out location);
            headers.TryGetValue("NTS", out nts);

            bool isAnswer = lines[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) && lines[0].Contains(" 200");
            bool isNotify = lines[0].StartsWith("NOTIFY", StringComparison.OrdinalIgnoreCase);
            if (isNotify && string.Equals(nts, "ssdp:byebye", StringComparison.OrdinalIgnoreCase))
            {
                bool known;
                lock (knownUsns)
                {
                    known = knownUsns.Remove(usn);
                }
                if (known)
                {
                    DeviceUnavailable?.Invoke(this, new DeviceUnavailableEventArgs(new DiscoveredSsdpDevice(usn, null)));
                }
            }
            else if ((isAnswer || (isNotify && string.Equals(nts, "ssdp:alive", StringComparison.OrdinalIgnoreCase)))
                && Uri.IsWellFormedUriString(location, UriKind.Absolute))
            {
                lock (knownUsns)
                {
                    knownUsns.Add(usn);
                }
                DeviceAvailable?.Invoke(this, new DeviceAvailableEventArgs(new DiscoveredSsdpDevice(usn, new Uri(location))));
            }
        }
    }

    /// <summary>
    /// A device as an SSDP message names it: its USN and where its description is.
    /// </summary>
    public sealed class DiscoveredSsdpDevice
    {
        public DiscoveredSsdpDevice(string usn, Uri descriptionLocation)
        {
            Usn = usn;
            DescriptionLocation = descriptionLocation;
        }

        public string Usn { get; }

        public Uri DescriptionLocation { get; }

        /// <summary>
        /// Fetches the description document over HTTP and parses it.
        /// </summary>
        public async Task<SsdpDevice> GetDeviceInfo()
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return new SsdpDevice(await client.DownloadStringTaskAsync(DescriptionLocation).ConfigureAwait(false));
            }
        }
    }

    public sealed class DeviceAvailableEventArgs : EventArgs
    {
        public DeviceAvailableEventArgs(DiscoveredSsdpDevice discoveredDevice)
        {
            DiscoveredDevice = discoveredDevice;
        }

        public DiscoveredSsdpDevice DiscoveredDevice { get; }
    }

    public sealed class DeviceUnavailableEventArgs : EventArgs
    {
        public DeviceUnavailableEventArgs(DiscoveredSsdpDevice discoveredDevice)
        {
            DiscoveredDevice = discoveredDevice;
        }

        public DiscoveredSsdpDevice DiscoveredDevice { get; }
    }
}
