using System;
using System.IO;

namespace ConnectivitySender.Ssdp
{
    /// <summary>
    /// Finds the receiver installed on this computer, so that the list leaves it out.
    /// </summary>
    public static class LocalReceiverFinder
    {
        /// <summary>
        /// The uuid that a receiver installed for this user keeps in ConnectivityReceiver/uuid under
        /// the local application data folder; null when there is none.
        /// </summary>
        public static string GetLocalReceiverUuid()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConnectivityReceiver", "uuid");
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
