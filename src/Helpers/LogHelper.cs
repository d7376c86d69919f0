/*
 * Writes log lines to a single file through one shared instance. Initialize recreates the file
 * empty and opens it for appending. Every Write overload funnels into the four-argument Write,
 * which adds a local timestamp, the category name and the severity to each line. Close writes a
 * final line and releases the writer. Write and Close share one lock, and Write throws
 * InvalidOperationException before Initialize runs or after Close.
 */
using Rendario.Applications.Perseus.Licensing.Logging;
using System;
using System.IO;

namespace Rendario.DeployTools.DeployMaps.Helpers
{
    public class LogHelper : ILogger
    {
        /// <summary>
        /// Shared by every installer entry point below, each of which calls Initialize first and
        /// Close in its finally block, so those calls must not overlap.
        /// </summary>
        public static LogHelper Instance = new LogHelper();
        /// <summary>
        /// Null whenever the log is not open; Write checks this under the lock.
        /// </summary>
        private StreamWriter stream;
        private readonly object streamLock = new object();

        public void Initialize(string logPath)
        {
            // Closing first means a second Initialize ends the previous file with "Log Closed."
            // before switching to the new path.
            Close();
            if (File.Exists(logPath))
            {
                // Any earlier content at this path is discarded, so each run starts with an empty
                // file.
                File.Delete(logPath);
            }

            if (!Directory.Exists(Path.GetDirectoryName(logPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            }

            // Create returns an open handle, which is closed at once so that AppendText can open
            // the file itself.
            File.Create(logPath).Close();
            stream = File.AppendText(logPath);

            Write("Log opened.");
        }

        public void Close()
        {
            lock (streamLock)
            {
                if (stream != null)
                {
                    // This Write re-enters streamLock on the same thread, which C# lock allows, so
                    // it does not deadlock.
                    Write("Log Closed.");
                    stream.Close();
                }
                // Resetting to null makes repeated Close calls harmless and makes later Writes
                // throw.
                stream = null;
            }
        }

        public void Trace(string message, LogSeverity severity)
        {
            Write(message, severity);
        }

        public void Write(string message)
        {
            Write(message, LogSeverity.Information, Category.All, string.Empty);
        }

        public void Write(string message, LogSeverity severity)
        {
            Write(message, severity, Category.All, string.Empty);
        }

        public void Write(Exception exception, LogSeverity severity)
        {
            Write(exception.ToString(), severity);
        }

        public void Write(string message, LogSeverity severity, Category category)
        {
            Write(message, severity, category, string.Empty);
        }

        /// <summary>
        /// The originator is passed on but is not included in the written line.
        /// </summary>
        public void Write(string message, Category category, string originator)
        {
            Write(message, LogSeverity.Information, category, originator);
        }

        public void Write(string message, LogSeverity severity, Category category, string originator)
        {
            lock (streamLock)
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Logger is not initialized.");
                }

                // Each line reads: timestamp to milliseconds, category in parentheses, severity in
                // brackets, then the message; originator is not written.
                stream.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} ({1}) [{2}] {3}", DateTime.Now, GetCategoryDescription(category), severity, message));
            }
        }

        public void WriteException(string message, Category category, string originator, Exception exceptionToHandle)
        {
            Write(String.Format("{0} Exception: {1}", message, exceptionToHandle.ToString()), LogSeverity.Error, category, originator);
        }

        /// <summary>
        /// Category values not listed here produce empty parentheses "()" in the log line.
        /// </summary>
        private string GetCategoryDescription(Category category)
        {
            switch (category)
            {
                case Category.All:
                    return "All";
                case Category.Communication:
                    return "Communication";
                case Category.Configuration:
                    return "Configuration";
                case Category.Developer1:
                    return "Developer1";
                case Category.Developer2:
                    return "Developer2";
                case Category.Hardware:
                    return "Hardware";
                case Category.InternalError:
                    return "InternalError";
                case Category.MethodInvocation:
                    return "MethodInvocation";
                case Category.Notification:
                    return "Notification";
                case Category.Parameter:
                    return "Parameter";
                case Category.Service:
                    return "Service";
                case Category.Startup:
                    return "Startup";
                case Category.StateChange:
                    return "StateChange";
                case Category.Synchronization:
                    return "Synchronization";
                default:
                    return string.Empty;
            }
        }
    }
}
