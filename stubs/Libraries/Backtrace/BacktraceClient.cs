// Stand-in for the Backtrace crash-report library (not served by any package registry here). The
// crash-report server is a service that is not rebuilt: reports stay in the local database folder,
// as they do when the server cannot be reached.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Backtrace.Model;
using Backtrace.Model.Database;

namespace Backtrace
{
    /// <summary>
    /// Keeps each report as a folder of the database: report.txt and a copy of each attachment.
    /// </summary>
    public sealed class BacktraceDatabase
    {
        private readonly BacktraceDatabaseSettings settings;

        public BacktraceDatabase(BacktraceDatabaseSettings settings)
        {
            this.settings = settings;
        }

        internal void Add(Exception exception, BacktraceReport report)
        {
            string folder = Path.Combine(settings.DatabasePath, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            var text = new StringBuilder();
            text.AppendLine("Time: " + DateTime.Now.ToString("o"));
            text.AppendLine("Exception: " + exception.GetType().FullName);
            text.AppendLine("Message: " + exception.Message);
            foreach (var attribute in report.Attributes)
            {
                text.AppendLine("Attribute: " + attribute.Key + "=" + attribute.Value);
            }
            text.AppendLine("Stack trace:");
            text.AppendLine(exception.ToString());
            File.WriteAllText(Path.Combine(folder, "report.txt"), text.ToString());

            foreach (string path in report.AttachmentPaths.Where(File.Exists))
            {
                try
                {
                    // The log is still open for writing, so it is read with write sharing.
                    using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var copy = File.Create(Path.Combine(folder, Path.GetFileName(path))))
                    {
                        source.CopyTo(copy);
                    }
                }
                catch (IOException)
                {
                }
            }

            RemoveOldestOverLimit();
        }

        private void RemoveOldestOverLimit()
        {
            if (settings.MaxDatabaseSize <= 0)
            {
                return;
            }
            var reports = new DirectoryInfo(settings.DatabasePath).GetDirectories().OrderBy(d => d.Name).ToList();
            long size = reports.Sum(d => d.GetFiles().Sum(f => f.Length));
            // The newest report always stays, even when it alone is over the limit.
            while (size > settings.MaxDatabaseSize * 1024 * 1024 && reports.Count > 1)
            {
                size -= reports[0].GetFiles().Sum(f => f.Length);
                reports[0].Delete(true);
                reports.RemoveAt(0);
            }
        }
    }

    public sealed class BacktraceClient
    {
        private readonly BacktraceClientConfiguration configuration;
        private readonly BacktraceDatabase database;
        private readonly Queue<DateTime> recentReports = new Queue<DateTime>();

        public BacktraceClient(BacktraceClientConfiguration configuration, BacktraceDatabase database)
        {
            this.configuration = configuration;
            this.database = database;
        }

        /// <summary>
        /// When set, each inner exception of an AggregateException is a report of its own.
        /// </summary>
        public bool UnpackAggregateExcetpion { get; set; }

        public void Send(BacktraceReport report)
        {
            var aggregate = report.Exception as AggregateException;
            IEnumerable<Exception> exceptions = (UnpackAggregateExcetpion && aggregate != null) ? (IEnumerable<Exception>)aggregate.InnerExceptions : new[] { report.Exception };
            lock (recentReports)
            {
                foreach (Exception exception in exceptions)
                {
                    DateTime now = DateTime.UtcNow;
                    while (recentReports.Count > 0 && now - recentReports.Peek() >= TimeSpan.FromMinutes(1))
                    {
                        recentReports.Dequeue();
                    }
                    if (configuration.ReportPerMin > 0 && recentReports.Count >= configuration.ReportPerMin)
                    {
                        return;
                    }
                    recentReports.Enqueue(now);
                    database.Add(exception, report);
                }
            }
        }
    }
}
