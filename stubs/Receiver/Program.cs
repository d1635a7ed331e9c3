// The receiver stand-in as a console program (under mono here, directly on Windows). A console
// line "hid <hex>" sends one input report to the connected senders; "quit" or the end of input
// stops it.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ReceiverStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var receiver = new ReceiverStandIn { Log = Console.WriteLine };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--name": receiver.Name = value; break;
                    case "--address": receiver.Address = IPAddress.Parse(value); break;
                    case "--port": receiver.Port = int.Parse(value); break;
                    case "--pin": receiver.Pin = value; break;
                    case "--secure-url": receiver.SecureUrl = value; break;
                    case "--uuid": receiver.Uuid = value; break;
                    case "--offer": receiver.OfferFile = value; break;
                    default:
                        Console.Error.WriteLine("Options: --name NAME --address IPV4 --port PORT --pin CODE --secure-url URL --uuid UUID --offer FILE");
                        return 2;
                }
            }
            if (receiver.Address == null)
            {
                receiver.Address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            }

            receiver.Start();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.StartsWith("hid "))
                {
                    receiver.SendHid(line.Substring(4).Trim());
                }
            }
            receiver.Stop();
            return 0;
        }
    }
}
