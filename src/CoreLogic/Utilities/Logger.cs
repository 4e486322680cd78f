using System;
using System.IO;

namespace CoreLogic.Utilities
{
    /// <summary>
    /// One timestamped line an entry, appended to agent.log in the program's folder.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Based on BaseDirectory rather than the working directory, so the log sits beside the
        /// program.
        /// </summary>
        public static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent.log");
        private static readonly object Sync = new object();

        public static void LogSystem(string message, string source) => Write("System", source, message);

        public static void LogError(string message, string source, bool notify) => Write("Error", source, message);

        public static void LogException(Exception ex) => LogException(ex, null, null, true);

        public static void LogException(Exception ex, string message, string source, bool notify)
        {
            // ex's ToString, so the type, message and stack trace all go into the line.
            Write("Exception", source, (message == null ? "" : message + ": ") + ex);
        }

        private static void Write(string level, string source, string message)
        {
            // Keeps lines from threads of this process from interleaving; other processes writing
            // the file are not coordinated.
            lock (Sync)
            {
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {(source == null ? "" : source + ": ")}{message}{Environment.NewLine}");
            }
        }
    }
}
