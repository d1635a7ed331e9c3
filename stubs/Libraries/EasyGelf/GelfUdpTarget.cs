// Stand-in for EasyGelf.NLog (not served by any package registry here): an NLog target that sends
// each log event to a Graylog server as one GELF 1.1 message in a UDP datagram.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace EasyGelf.NLog
{
    public abstract class GelfTargetBase : TargetWithLayout
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        protected GelfTargetBase()
        {
            Parameters = new List<GelfParameterInfo>();
        }

        public string Facility { get; set; }

        /// <summary>
        /// Each parameter becomes an additional field "_Name" of the message.
        /// </summary>
        [ArrayParameter(typeof(GelfParameterInfo), "parameter")]
        public IList<GelfParameterInfo> Parameters { get; private set; }

        /// <summary>
        /// The GELF 1.1 JSON of one event; short_message is the rendered Layout.
        /// </summary>
        protected string RenderGelfMessage(LogEventInfo logEvent)
        {
            var message = new Dictionary<string, object>
            {
                { "version", "1.1" },
                { "host", Environment.MachineName },
                { "short_message", RenderLogEvent(Layout, logEvent) },
                { "timestamp", Math.Round((logEvent.TimeStamp.ToUniversalTime() - Epoch).TotalSeconds, 3) },
                { "level", ToSyslogSeverity(logEvent.Level) },
                { "_facility", Facility },
            };
            foreach (GelfParameterInfo parameter in Parameters)
            {
                message["_" + parameter.Name] = RenderLogEvent(parameter.Layout, logEvent);
            }
            return DefaultJsonSerializer.Instance.SerializeObject(message);
        }

        private static int ToSyslogSeverity(LogLevel level)
        {
            if (level == LogLevel.Fatal) return 2;
            if (level == LogLevel.Error) return 3;
            if (level == LogLevel.Warn) return 4;
            if (level == LogLevel.Info) return 6;
            return 7;
        }

        [NLogConfigurationItem]
        public sealed class GelfParameterInfo
        {
            public string Name { get; set; }

            public Layout Layout { get; set; }
        }
    }

    [Target("GelfUdp")]
    public sealed class GelfUdpTarget : GelfTargetBase
    {
        private UdpClient client;

        public string RemoteAddress { get; set; }

        public int RemotePort { get; set; }

        protected override void InitializeTarget()
        {
            base.InitializeTarget();
            client = new UdpClient();
        }

        protected override void CloseTarget()
        {
            client.Close();
            base.CloseTarget();
        }

        protected override void Write(LogEventInfo logEvent)
        {
            byte[] datagram = Encoding.UTF8.GetBytes(RenderGelfMessage(logEvent));
            client.Send(datagram, datagram.Length, RemoteAddress, RemotePort);
        }
    }
}
