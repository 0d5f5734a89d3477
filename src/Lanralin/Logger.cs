using System;
using System.IO;

namespace Lanralin
{
    /// <summary>
    /// The client log: each write appends one line with the time, the level and the text to
    /// LogFileName. A failure to write is swallowed, so logging never breaks its caller.
    /// </summary>
    public class Logger
    {
        private static readonly object m_Lock = new object();

        public static string LogFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lanralin.log");

        public static void WriteVerbose(string format, params object[] args) { Write("Verbose", format, args); }
        public static void WriteInfo(string format, params object[] args) { Write("Info", format, args); }
        public static void WriteWarning(string format, params object[] args) { Write("Warning", format, args); }
        public static void WriteError(string format, params object[] args) { Write("Error", format, args); }

        public static void WriteCritical(string text)
        {
            Write("Critical", text);
        }

        public static void WriteException(Exception exception, string text)
        {
            Write("Error", text + ": " + exception);
        }

        /// <summary>
        /// Every write is appended at once, so nothing stays buffered.
        /// </summary>
        public static void Flush()
        {
        }

        private static void Write(string level, string format, params object[] args)
        {
            try
            {
                string text = args.Length == 0 ? format : string.Format(format, args);
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, text, Environment.NewLine);
                lock (m_Lock)
                    File.AppendAllText(LogFileName, line);
            }
            catch
            {
            }
        }
    }
}
