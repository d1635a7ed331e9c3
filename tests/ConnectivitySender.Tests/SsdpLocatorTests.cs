using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ConnectivitySender.Tools;
using Xunit;

namespace ConnectivitySender.Tests
{
    /// <summary>
    /// The address list as MainWindow.Window_Loaded fills it: once, before any locator starts.
    /// </summary>
    public class AddressListFixture
    {
        public AddressListFixture()
        {
            // Called twice in a row, so the second call sees an unchanged set of addresses; the
            // test expects true from the first call and false from the second.
            FirstUpdate = IpAddressList.UpdateIpAddressList();
            SecondUpdate = IpAddressList.UpdateIpAddressList();
            Addresses = IpAddressList.GetIpAddressList();
        }

        public bool FirstUpdate { get; }

        public bool SecondUpdate { get; }

        public List<UnicastIPAddressInformation> Addresses { get; }
    }

    /// <summary>
    /// Runs inside the test network namespace, where 10.77.0.1 is the only address besides
    /// loopback; stand-in receivers serve on it.
    /// </summary>
    public class SsdpLocatorTests : IClassFixture<AddressListFixture>
    {
        private static readonly IPAddress TestAddress = IPAddress.Parse("10.77.0.1");
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly AddressListFixture addressList;
        /// <summary>
        /// Filled from the locator's callback threads, so each add, lookup and assertion takes a
        /// lock on the list itself.
        /// </summary>
        private readonly List<SsdpReceiverDev> added = new List<SsdpReceiverDev>();
        private readonly List<string> removed = new List<string>();

        public SsdpLocatorTests(AddressListFixture addressList)
        {
            this.addressList = addressList;
        }

        [Fact]
        public void FindsAReceiverAndLosesItWhenItStops()
        {
            var receiver = new ReceiverStandIn.ReceiverStandIn { Name = "Meeting Room", Address = TestAddress, Port = 9501, Pin = "1234" };
            receiver.Start();
            SsdpLocator locator = StartLocator();
            try
            {
                SsdpReceiverDev dev = WaitFor(added, d => d.Uuid == receiver.Uuid);
                Assert.Equal("Meeting Room", dev.Name);
                Assert.Equal("conntcp://10.77.0.1:9501", dev.Url);
                Assert.True(dev.RequirePin);

                receiver.Stop();
                WaitFor(removed, uuid => uuid == receiver.Uuid);
            }
            finally
            {
                locator.Stop();
            }
        }

        [Fact]
        public void UsesTheSecureUrlLeavesOutTheLocalReceiverAndListsNoLoopback()
        {
            Assert.True(addressList.FirstUpdate);
            // False here means the second update found nothing new after the first.
            Assert.False(addressList.SecondUpdate);
            Assert.Contains(addressList.Addresses, a => a.Address.Equals(TestAddress));
            Assert.DoesNotContain(addressList.Addresses, a => IPAddress.IsLoopback(a.Address));

            var secure = new ReceiverStandIn.ReceiverStandIn { Name = "Secure", Address = TestAddress, Port = 9502, SecureUrl = "conntcps://10.77.0.1:9602" };
            var local = new ReceiverStandIn.ReceiverStandIn { Name = "This Computer", Address = TestAddress, Port = 9503 };
            string uuidFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConnectivityReceiver", "uuid");
            Directory.CreateDirectory(Path.GetDirectoryName(uuidFile));
            File.WriteAllText(uuidFile, local.Uuid + Environment.NewLine);
            SsdpLocator locator = StartLocator();
            try
            {
                // A USN whose uuid is too short is ignored, alive and byebye, and the locator
                // goes on to find the receivers that announce themselves after it.
                SendNotify("ssdp:alive", "urn:biz-quarilio:device:ConnectivityReceiver:1::uuid:1234");
                SendNotify("ssdp:byebye", "urn:biz-quarilio:device:ConnectivityReceiver:1::uuid:1234");
                local.Start();
                secure.Start();
                SsdpReceiverDev dev = WaitFor(added, d => d.Uuid == secure.Uuid);
                Assert.Equal("conntcps://10.77.0.1:9602", dev.Url);
                Assert.False(dev.RequirePin);

                // The local one announced itself first and would have come in with the other.
                Thread.Sleep(500);
                lock (added)
                {
                    Assert.DoesNotContain(added, d => d.Uuid == local.Uuid);
                }
            }
            finally
            {
                locator.Stop();
                secure.Stop();
                local.Stop();
                // Deleted even on failure, so a later test does not see a stale local uuid.
                File.Delete(uuidFile);
            }
        }

        /// <summary>
        /// Joins a locator as MainWindow.StartSsdpLocator does.
        /// </summary>
        private SsdpLocator StartLocator()
        {
            var locator = new SsdpLocator();
            locator.OnAdd = new SsdpLocatorAddEventHandler((sender, dev) => { lock (added) added.Add(dev); });
            locator.OnRemove = new SsdpLocatorRemoveEventHandler((sender, uuid) => { lock (removed) removed.Add(uuid); });
            // Start has to succeed before SearchDevice, or the search would go out with nothing
            // listening for replies.
            Assert.True(locator.Start());
            locator.SearchDevice();
            return locator;
        }

        private static void SendNotify(string nts, string usn)
        {
            // Binding to the test address with port 0 lets the system pick a free port and makes
            // the datagram leave from 10.77.0.1.
            using (var client = new UdpClient(new IPEndPoint(TestAddress, 0)))
            {
                byte[] datagram = Encoding.UTF8.GetBytes("NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nLOCATION: http://10.77.0.1:1/description.xml\r\nNTS: "
                    + nts + "\r\nUSN: " + usn + "\r\n\r\n");
                client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
            }
        }

        private static T WaitFor<T>(List<T> reported, Func<T, bool> match)
        {
            // The deadline is fixed once, and the loop sleeps 50 ms after each miss, so a 10
            // second timeout allows about 200 checks.
            for (DateTime end = DateTime.Now + Timeout; DateTime.Now < end; Thread.Sleep(50))
            {
                lock (reported)
                {
                    // Searching under the lock keeps the list from changing while a callback
                    // thread appends to it.
                    T item = reported.FirstOrDefault(match);
                    if (item != null)
                    {
                        return item;
                    }
                }
            }
            // Thrown only after the deadline passes with no matching item, which fails the test.
            throw new TimeoutException("Not reported within " + Timeout);
        }
    }
}
