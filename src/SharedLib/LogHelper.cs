using System;
using System.Diagnostics;
using System.IO;

namespace SourceTreeShared
{
    public static class LogHelper
    {
        /// <summary>
        /// This is 1024 * 1024 bytes. A log larger than this is rolled over when a listener is
        /// built.
        /// </summary>
        const long MaxLogSize = 1048576;
        
        /// <summary>
        /// Get the name of the log file we'll be writing to
        /// </summary>
        public static string LogFileName(string baseName = null)
        {
            return Path.Combine(UserDataHelper.ApplicationDataFolder, baseName ?? "sourcetree.log");
        }
        public static string LogFileName(string basePath, string baseName)
        {
            return Path.Combine(basePath ?? UserDataHelper.ApplicationDataFolder, baseName ?? "sourcetree.log");
        }

        // This is a global function that there should only be one of in an app using this
        public static TraceListener GetLoggingTraceListener(string basePath, string baseName)
        {
            string logpath = LogFileName(basePath, baseName);
            return BuildLoggingTraceListener(logpath);
        }
        public static TraceListener GetLoggingTraceListener(string baseName = null)
        {
            string logpath = LogFileName(baseName);
            return BuildLoggingTraceListener(logpath);
        }

        /// <summary>
        /// Rolling happens only here, when the listener is built, so one long run can grow the log
        /// past the limit. Only one older log, with suffix ".1", is kept.
        /// </summary>
        private static TraceListener BuildLoggingTraceListener(string logpath)
        {
            // Save the log file to disk here, make sure we don't keep leaking indefinitely
            // roll over logs over 1M
            if (File.Exists(logpath))
            {
                try
                {
                    var fi = new FileInfo(logpath);
                    if (fi.Length > MaxLogSize)
                    {
                        string rolledLogPath = logpath + ".1";
                        // delete first to avoid library-level file exists exceptions
                        if (File.Exists(rolledLogPath))
                        {
                            File.Delete(rolledLogPath);
                        }
                        File.Move(logpath, rolledLogPath);
                    }
                }
                catch (Exception)
                {
                    // We can't let logging issues bring down the app, so just suppress exceptions here
                }
            }

            return new LogWriterTraceListener(logpath);
        }
    }

    /// <summary>
    /// Implementation of TextWriterTraceListener (our head-end for saving data to the logfile)
    /// that prepends timestamps to each line written.
    /// </summary>
    public class LogWriterTraceListener : TextWriterTraceListener
    {
        public LogWriterTraceListener(string fileName, string name)
            : base(fileName, name)
        {
        }

        public LogWriterTraceListener(string fileName)
            : base(fileName)
        {
        }

        public LogWriterTraceListener(System.IO.TextWriter writer, string name)
            : base(writer, name)
        {
        }

        public LogWriterTraceListener(System.IO.TextWriter writer)
            : base(writer)
        {
        }

        public LogWriterTraceListener(System.IO.Stream stream, string name)
            : base(stream, name)
        {
        }

        public LogWriterTraceListener(System.IO.Stream stream)
            : base(stream)
        {
        }

        public LogWriterTraceListener()
            : base()
        {
        }

        /// <summary>
        /// Only the WriteLine overloads add the timestamp; Write calls pass through unchanged.
        /// </summary>
        public override void WriteLine(string message)
        {
            // "s" is the sortable pattern yyyy-MM-ddTHH:mm:ss in local time, with no zone.
            base.WriteLine(string.Format("{0:s}: {1}", DateTime.Now, message));
        }

        public override void WriteLine(string message, string category)
        {
            base.WriteLine(string.Format("{0:s}: {1}", DateTime.Now, message), category);
        }

        public override void WriteLine(object o, string category)
        {
            base.WriteLine(string.Format("{0:s}: {1}", DateTime.Now, o), category);
        }
    }
}
