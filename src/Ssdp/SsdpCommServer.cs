using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Rssdp.Infrastructure;

namespace ConnectivitySender.Ssdp
{
    /// <summary>
    /// SSDP over UDP for one local IPv4 address: a socket bound to that address sends the M-SEARCH
    /// out of its interface and gets the unicast answers, and a socket on port 1900 joined to the
    /// SSDP group on that interface gets the NOTIFY messages.
    /// </summary>
    public class SsdpCommServer : ISsdpCommunicationsServer
    {
        private static readonly IPEndPoint MulticastEndPoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        private readonly IPAddress localAddress;
        private UdpClient unicastClient;
        private UdpClient multicastClient;

        public event EventHandler<SsdpMessageEventArgs> MessageReceived;

        public SsdpCommServer(UnicastIPAddressInformation info)
        {
            localAddress = info.Address;
        }

        public void BeginListeningForBroadcasts()
        {
            try
            {
                unicastClient = new UdpClient(new IPEndPoint(localAddress, 0));
                unicastClient.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localAddress.GetAddressBytes());

                // Bound to any address, since Linux delivers multicast only to sockets bound to
                // the group or to any address.
                multicastClient = new UdpClient();
                multicastClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                multicastClient.Client.Bind(new IPEndPoint(IPAddress.Any, MulticastEndPoint.Port));
                multicastClient.JoinMulticastGroup(MulticastEndPoint.Address, localAddress);
            }
            catch (Exception)
            {
                StopListeningForBroadcasts();
                throw;
            }

            ReceiveLoop(unicastClient);
            ReceiveLoop(multicastClient);
        }

        public void StopListeningForBroadcasts()
        {
            unicastClient?.Close();
            multicastClient?.Close();
            unicastClient = null;
            multicastClient = null;
        }

        public void SendMulticastMessage(string message)
        {
            byte[] datagram = Encoding.UTF8.GetBytes(message);
            unicastClient.Send(datagram, datagram.Length, MulticastEndPoint);
        }

        public void Dispose()
        {
            StopListeningForBroadcasts();
        }

        private async void ReceiveLoop(UdpClient client)
        {
            try
            {
                while (true)
                {
                    UdpReceiveResult result = await client.ReceiveAsync();
                    MessageReceived?.Invoke(this, new SsdpMessageEventArgs(Encoding.UTF8.GetString(result.Buffer), result.RemoteEndPoint));
                }
            }
            catch (ObjectDisposedException)
            {
                // StopListeningForBroadcasts closed the socket.
            }
            catch (SocketException)
            {
                // The socket was closed or its interface went away.
            }
        }
    }
}
