// Stand-in for the Backtrace crash-report library (not served by any package registry here): the
// settings and the report that MainWindow.InitializeBacktrace and MakeBacktraceReport build.
using System;
using System.Collections.Generic;

namespace Backtrace.Model
{
    public sealed class BacktraceCredentials
    {
        public BacktraceCredentials(string backtraceHostUrl, string accessToken)
        {
            BacktraceHostUrl = backtraceHostUrl;
            AccessToken = accessToken;
        }

        public string BacktraceHostUrl { get; }

        public string AccessToken { get; }
    }

    public sealed class BacktraceClientConfiguration
    {
        public BacktraceClientConfiguration(BacktraceCredentials credentials)
        {
            Credentials = credentials;
        }

        public BacktraceCredentials Credentials { get; }

        /// <summary>
        /// How many reports a minute are kept at most; 0 means no limit.
        /// </summary>
        public uint ReportPerMin { get; set; }
    }

    /// <summary>
    /// One exception with its attributes and the files to attach. reflectionMethodName is
    /// accepted for the caller's sake: the stack trace is kept as .NET writes it.
    /// </summary>
    public sealed class BacktraceReport
    {
        public BacktraceReport(Exception exception, Dictionary<string, object> attributes, List<string> attachmentPaths, bool reflectionMethodName)
        {
            Exception = exception;
            Attributes = attributes ?? new Dictionary<string, object>();
            AttachmentPaths = attachmentPaths ?? new List<string>();
        }

        public Exception Exception { get; }

        public Dictionary<string, object> Attributes { get; }

        public List<string> AttachmentPaths { get; }
    }
}

namespace Backtrace.Model.Database
{
    public sealed class BacktraceDatabaseSettings
    {
        public BacktraceDatabaseSettings(string databasePath)
        {
            DatabasePath = databasePath;
        }

        public string DatabasePath { get; }

        /// <summary>
        /// The most the database folder may hold, in megabytes; 0 means no limit.
        /// </summary>
        public long MaxDatabaseSize { get; set; }
    }
}
