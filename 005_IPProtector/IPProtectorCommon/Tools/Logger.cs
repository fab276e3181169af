/*
 * Provides one shared, process-wide logger that writes INFO, ERROR and FATAL lines to a file.
 * Callers set LogFileFullName once and then log through the ILogger interface; the application
 * registers this instance in its container, and the updater uses it directly. Every level goes
 * through one private write path that creates the folder as needed and appends a line made of the
 * local time, the level in brackets and the message.
 */
using System;
using System.IO;

namespace IPProtectorCommon.Tools
{
    public interface ILogger
    {
        void LogInfo(string message);

        void LogError(string message);

        void LogFatal(string message);
    }

    /// <summary>
    /// Appends time-stamped lines to LogFileFullName. Nothing is written until a file is named.
    /// </summary>
    public class Logger : ILogger
    {
        private static Logger instance;
        private readonly object fileLock = new object();

        public static Logger Instance
        {
            get
            {
                if (instance == null)
                    instance = new Logger();
                return instance;
            }
        }

        public string LogFileFullName { get; set; }

        private Logger() { }

        public void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public void LogError(string message)
        {
            Write("ERROR", message);
        }

        public void LogFatal(string message)
        {
            Write("FATAL", message);
        }

        private void Write(string level, string message)
        {
            // Calls made before a file name is set are dropped, not buffered.
            if (string.IsNullOrEmpty(LogFileFullName))
                return;

            // The lock keeps lines from two threads of this process from interleaving or clashing
            // on the file.
            lock (fileLock)
            {
                try
                {
                    // Creating an existing folder does nothing, so this runs on every call without
                    // a separate check.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFileFullName));
                    File.AppendAllText(LogFileFullName, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
