// Stand-in for a screen receiver, another device or program that is not rebuilt. It lets the
// sender's code run: it answers SSDP searches and announces itself, serves a UPnP description
// with its conntcp address, and accepts the SenderEngine stand-in's connection (HELLO, PIN, file
// transfer, input reports). It shows no screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ReceiverStandIn
{
    public sealed class ReceiverStandIn
    {
        public const string DeviceType = "urn:biz-quarilio:device:ConnectivityReceiver:1";
        private const int OfferedFileId = 1;
        private static readonly IPEndPoint SsdpGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        private UdpClient ssdpClient;
        private TcpListener descriptionListener;
        private TcpListener connectionListener;
        private readonly List<SenderConnection> senders = new List<SenderConnection>();

        public string Name { get; set; } = "Receiver Stand-in";

        /// <summary>
        /// The local IPv4 address it serves on.
        /// </summary>
        public IPAddress Address { get; set; }

        /// <summary>
        /// Its conntcp port.
        /// </summary>
        public int Port { get; set; } = 9500;

        /// <summary>
        /// The PIN a sender must give; null when none is asked for. A 4-digit PIN is asked for in
        /// legacy mode.
        /// </summary>
        public string Pin { get; set; }

        public string SecureUrl { get; set; }

        public string Uuid { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// A file offered to each sender for download; null for none.
        /// </summary>
        public string OfferFile { get; set; }

        /// <summary>
        /// Where uploaded files are saved.
        /// </summary>
        public string SaveFolder { get; set; } = Directory.GetCurrentDirectory();

        public Action<string> Log { get; set; } = text => { };

        private string Usn { get { return "uuid:" + Uuid + "::" + DeviceType; } }

        public void Start()
        {
            descriptionListener = new TcpListener(Address, 0);
            descriptionListener.Start();
            new Thread(ServeDescriptions) { IsBackground = true }.Start();

            connectionListener = new TcpListener(Address, Port);
            connectionListener.Start();
            new Thread(AcceptSenders) { IsBackground = true }.Start();

            ssdpClient = new UdpClient();
            ssdpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            ssdpClient.Client.Bind(new IPEndPoint(IPAddress.Any, SsdpGroup.Port));
            ssdpClient.JoinMulticastGroup(SsdpGroup.Address, Address);
            ssdpClient.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, Address.GetAddressBytes());
            new Thread(AnswerSearches) { IsBackground = true }.Start();

            SendNotify("ssdp:alive");
            Log(string.Format("'{0}' ({1}) serves on conntcp://{2}:{3}", Name, Uuid, Address, Port));
        }

        public void Stop()
        {
            SendNotify("ssdp:byebye");
            ssdpClient.Close();
            descriptionListener.Stop();
            connectionListener.Stop();
            lock (senders)
            {
                senders.ForEach(s => s.Client.Close());
            }
        }

        /// <summary>
        /// Sends one input report, as hex, to every connected sender.
        /// </summary>
        public void SendHid(string hex)
        {
            SendToAll("HID " + hex);
        }

        /// <summary>
        /// Sends one line to every connected sender.
        /// </summary>
        private void SendToAll(string line)
        {
            lock (senders)
            {
                foreach (SenderConnection sender in senders)
                {
                    try
                    {
                        sender.WriteLine(line);
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {
                        // That sender is going away; its own thread forgets it.
                    }
                }
            }
        }

        private void SendNotify(string nts)
        {
            string message = "NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: "
                + DescriptionUrl + "\r\nNT: " + DeviceType + "\r\nNTS: " + nts + "\r\nUSN: " + Usn + "\r\n\r\n";
            byte[] datagram = Encoding.UTF8.GetBytes(message);
            ssdpClient.Send(datagram, datagram.Length, SsdpGroup);
        }

        private string DescriptionUrl
        {
            get { return string.Format("http://{0}:{1}/description.xml", Address, ((IPEndPoint)descriptionListener.LocalEndpoint).Port); }
        }

        private void AnswerSearches()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    string[] lines = Encoding.UTF8.GetString(ssdpClient.Receive(ref from)).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string st = lines.Where(l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(3).Trim()).FirstOrDefault();
                    if (!lines[0].StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase)
                        || !new[] { "ssdp:all", "upnp:rootdevice", DeviceType, "uuid:" + Uuid }.Contains(st))
                    {
                        continue;
                    }
                    byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: "
                        + DescriptionUrl + "\r\nST: " + st + "\r\nUSN: " + Usn + "\r\n\r\n");
                    ssdpClient.Send(answer, answer.Length, from);
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // Stop closed the socket.
            }
        }

        private void ServeDescriptions()
        {
            XNamespace ns = "urn:schemas-upnp-org:device-1-0";
            var device = new XElement(ns + "device",
                new XElement(ns + "deviceType", DeviceType),
                new XElement(ns + "friendlyName", Name),
                new XElement(ns + "UDN", "uuid:" + Uuid),
                new XElement(ns + "presentationURL", string.Format("conntcp://{0}:{1}", Address, Port)),
                new XElement(ns + "RequirePin", Pin != null ? "true" : "false"));
            if (SecureUrl != null)
            {
                device.Add(new XElement(ns + "SecureUrl", SecureUrl));
            }
            byte[] body = Encoding.UTF8.GetBytes(new XDocument(new XElement(ns + "root", device)).ToString());
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: "
                + body.Length + "\r\nConnection: close\r\n\r\n");
            try
            {
                while (true)
                {
                    using (TcpClient client = descriptionListener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        // Whatever is asked for, the description is the answer.
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        while (!string.IsNullOrEmpty(reader.ReadLine()))
                        {
                        }
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is IOException)
            {
                // Stop ended the listener.
            }
        }

        private void AcceptSenders()
        {
            try
            {
                while (true)
                {
                    var sender = new SenderConnection(connectionListener.AcceptTcpClient());
                    new Thread(() => Serve(sender)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // Stop ended the listener.
            }
        }

        private void Serve(SenderConnection sender)
        {
            try
            {
                string hello = sender.ReadLine();
                if (hello == null || !hello.StartsWith("HELLO "))
                {
                    return;
                }
                if (Pin != null)
                {
                    sender.WriteLine(string.Format("PIN {0} {1}", Pin.Length, Pin.Length == 4 && Pin.All(char.IsDigit) ? 1 : 0));
                    string answer;
                    while ((answer = sender.ReadLine()) != "PIN " + Pin)
                    {
                        if (answer == null)
                        {
                            return;
                        }
                        sender.WriteLine("RETRY");
                    }
                }
                // Every connected sender learns the new count, when one joins or leaves.
                lock (senders)
                {
                    senders.Add(sender);
                    SendToAll("OK " + senders.Count);
                }
                Log(hello.Substring(6) + " connected");
                if (OfferFile != null)
                {
                    sender.WriteLine(string.Format("FILE {0} {1} {2}", OfferedFileId, new FileInfo(OfferFile).Length, Path.GetFileName(OfferFile)));
                }

                string line;
                while ((line = sender.ReadLine()) != null && line != "BYE")
                {
                    string[] words = line.Split(new[] { ' ' }, 3);
                    if (words[0] == "PUT" && words.Length == 3)
                    {
                        Receive(sender, long.Parse(words[1]), Path.Combine(SaveFolder, Path.GetFileName(words[2])));
                    }
                    else if (words[0] == "GET" && words.Length == 2)
                    {
                        Offer(sender, words[1]);
                    }
                }
                Log(hello.Substring(6) + " disconnected");
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The sender went away or Stop closed the connection.
            }
            finally
            {
                lock (senders)
                {
                    if (senders.Remove(sender))
                    {
                        SendToAll("OK " + senders.Count);
                    }
                }
                sender.Client.Close();
            }
        }

        private void Receive(SenderConnection sender, long size, string path)
        {
            long received = 0;
            using (var file = File.Create(path))
            {
                while (received < size)
                {
                    string frame = sender.ReadLine();
                    if (frame == null || !frame.StartsWith("CHUNK "))
                    {
                        break;
                    }
                    byte[] chunk = sender.ReadBytes(int.Parse(frame.Substring(6)));
                    file.Write(chunk, 0, chunk.Length);
                    received += chunk.Length;
                }
            }
            if (received < size)
            {
                File.Delete(path);
                Log("Upload of " + path + " was aborted");
                return;
            }
            Log("Saved " + path);
        }

        private void Offer(SenderConnection sender, string fileId)
        {
            if (OfferFile == null || fileId != OfferedFileId.ToString())
            {
                sender.WriteLine("FAIL " + fileId);
                return;
            }
            using (var file = File.OpenRead(OfferFile))
            {
                var chunk = new byte[64 * 1024];
                int count;
                while ((count = file.Read(chunk, 0, chunk.Length)) > 0)
                {
                    sender.WriteChunk(chunk, count);
                }
            }
            Log("Sent " + OfferFile);
        }

        /// <summary>
        /// One engine's connection: text lines, and CHUNK frames of raw bytes.
        /// </summary>
        private sealed class SenderConnection
        {
            private readonly Stream input;
            private readonly Stream output;

            public SenderConnection(TcpClient client)
            {
                Client = client;
                output = client.GetStream();
                input = new BufferedStream(output);
            }

            public TcpClient Client { get; }

            /// <summary>
            /// The next line without its end; null at the end of the connection.
            /// </summary>
            public string ReadLine()
            {
                var line = new List<byte>();
                int b;
                while ((b = input.ReadByte()) != '\n')
                {
                    if (b < 0)
                    {
                        return null;
                    }
                    line.Add((byte)b);
                }
                return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
            }

            public byte[] ReadBytes(int count)
            {
                var bytes = new byte[count];
                for (int read = 0, n; read < count; read += n)
                {
                    if ((n = input.Read(bytes, read, count - read)) == 0)
                    {
                        throw new EndOfStreamException();
                    }
                }
                return bytes;
            }

            public void WriteLine(string line)
            {
                Write(Encoding.UTF8.GetBytes(line + "\n"), null, 0);
            }

            public void WriteChunk(byte[] bytes, int count)
            {
                Write(Encoding.UTF8.GetBytes("CHUNK " + count + "\n"), bytes, count);
            }

            private void Write(byte[] line, byte[] bytes, int count)
            {
                lock (output)
                {
                    output.Write(line, 0, line.Length);
                    output.Write(bytes ?? line, 0, count);
                }
            }
        }
    }
}
