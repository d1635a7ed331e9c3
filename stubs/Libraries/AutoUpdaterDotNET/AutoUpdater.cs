// Stand-in for AutoUpdater.NET (not served by any package registry here): reads the update XML,
// tells the caller whether a newer version is there, and downloads and starts it on request, then
// ends this process. It has no dialog of its own; the caller shows the answer.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// args is null when the update XML could not be read or parsed.
    /// </summary>
    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public class UpdateInfoEventArgs : EventArgs
    {
        public bool IsUpdateAvailable { get; set; }

        /// <summary>
        /// The version the update XML offers.
        /// </summary>
        public Version CurrentVersion { get; set; }

        /// <summary>
        /// The version of the running program (the entry assembly).
        /// </summary>
        public Version InstalledVersion { get; set; }

        public bool Mandatory { get; set; }

        public string DownloadURL { get; set; }
    }

    public static class AutoUpdater
    {
        private static UpdateInfoEventArgs lastUpdateInfo;

        /// <summary>
        /// Kept for the caller; there is no dialog to show the button on.
        /// </summary>
        public static bool ShowSkipButton = true;

        /// <summary>
        /// Kept for the caller; there is no dialog to show the button on.
        /// </summary>
        public static bool ShowRemindLaterButton = true;

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        /// <summary>
        /// Reads the update XML (&lt;item&gt; with version, url and mandatory) in the background and
        /// raises CheckForUpdateEvent on the synchronization context that called Start.
        /// </summary>
        public static void Start(string appCast)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            Task.Run(() =>
            {
                UpdateInfoEventArgs args = ReadUpdateInfo(appCast);
                if (context != null)
                {
                    context.Post(state => RaiseCheckForUpdate(args), null);
                }
                else
                {
                    RaiseCheckForUpdate(args);
                }
            });
        }

        /// <summary>
        /// Downloads the offered file into the temp folder, starts it and ends this process, which
        /// holds the program's files; a failure throws.
        /// </summary>
        public static void DownloadUpdate()
        {
            var url = new Uri(lastUpdateInfo.DownloadURL);
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
            using (var client = new WebClient())
            {
                client.DownloadFile(url, path);
            }
            Process.Start(path);
            Environment.Exit(0);
        }

        private static void RaiseCheckForUpdate(UpdateInfoEventArgs args)
        {
            lastUpdateInfo = args;
            CheckForUpdateEvent?.Invoke(args);
        }

        private static UpdateInfoEventArgs ReadUpdateInfo(string appCast)
        {
            try
            {
                string xml;
                using (var client = new WebClient())
                {
                    xml = client.DownloadString(appCast);
                }
                XElement item = XDocument.Parse(xml).Root.DescendantsAndSelf("item").First();
                var current = new Version((string)item.Element("version"));
                Version installed = Assembly.GetEntryAssembly().GetName().Version;
                return new UpdateInfoEventArgs
                {
                    IsUpdateAvailable = current > installed,
                    CurrentVersion = current,
                    InstalledVersion = installed,
                    // A missing or empty <mandatory> is not mandatory.
                    Mandatory = !string.IsNullOrWhiteSpace((string)item.Element("mandatory")) && (bool)item.Element("mandatory"),
                    DownloadURL = (string)item.Element("url"),
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
