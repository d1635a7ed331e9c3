// Stand-in for the Rssdp library (not served by any package registry here): the UDP side that
// SsdpDeviceLocator works through. The program implements it itself (ConnectivitySender.Ssdp.SsdpCommServer).
using System;
using System.Net;

namespace Rssdp.Infrastructure
{
    /// <summary>
    /// Sends SSDP messages and reports each datagram received.
    /// </summary>
    public interface ISsdpCommunicationsServer : IDisposable
    {
        /// <summary>
        /// Raised for each datagram received, unicast answers and multicast notifications alike.
        /// </summary>
        event EventHandler<SsdpMessageEventArgs> MessageReceived;

        void BeginListeningForBroadcasts();

        void StopListeningForBroadcasts();

        /// <summary>
        /// Sends the message to the SSDP group, 239.255.255.250:1900.
        /// </summary>
        void SendMulticastMessage(string message);
    }

    /// <summary>
    /// One datagram: its text and the endpoint that sent it.
    /// </summary>
    public sealed class SsdpMessageEventArgs : EventArgs
    {
        public SsdpMessageEventArgs(string message, IPEndPoint receivedFrom)
        {
            Message = message;
            ReceivedFrom = receivedFrom;
        }

        public string Message { get; }

        public IPEndPoint ReceivedFrom { get; }
    }
}
