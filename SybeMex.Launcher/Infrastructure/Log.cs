/*
 * Appends timestamped INFO and ERROR lines to launcher.log under SettingsStore.DataDirectory. One
 * lock serializes the size check and the write within the process, and every failure is swallowed,
 * so logging never throws to its caller.
 */
using System;
using System.IO;
using System.Text;

namespace SybeMex.Launcher.Infrastructure
{
    internal static class Log
    {
        private static readonly object Sync = new();
        private static readonly string PathName = Path.Combine(SettingsStore.DataDirectory, "launcher.log");

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                Directory.CreateDirectory(SettingsStore.DataDirectory);
                lock (Sync)
                {
                    if (File.Exists(PathName))
                    {
                        FileInfo info = new(PathName);
                        // Past 2 MiB (2,097,152 bytes) the file is copied to launcher.log.old,
                        // replacing any earlier copy, then deleted, so at most two files remain;
                        // the check runs before appending, so a file can end slightly above the
                        // cap.
                        if (info.Length > 2 * 1024 * 1024)
                        {
                            File.Copy(PathName, PathName + ".old", true);
                            File.Delete(PathName);
                        }
                    }

                    // Local time to the millisecond, then level and message, separated by single
                    // spaces.
                    StringBuilder line = new StringBuilder()
                        .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                        .Append(' ')
                        .Append(level)
                        .Append(' ')
                        .Append(message);

                    if (exception != null)
                    {
                        line.Append(Environment.NewLine).Append(exception);
                    }

                    File.AppendAllText(PathName, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
