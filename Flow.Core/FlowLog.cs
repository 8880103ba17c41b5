using System;
using System.Collections.Generic;
using System.IO;

namespace Flow.Core
{
    public enum Severity { DIAG, ERR }

    /// <summary>
    /// Keeps log lines in memory; SaveOnExit appends them to AppFollower.log in the temp folder.
    /// </summary>
    public static class FlowLog
    {
        private static readonly List<string> lines = new List<string>();

        public static void Log(string source, Severity severity, string message)
        {
            lock (lines)
            {
                lines.Add(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, severity, source, message));
            }
        }

        public static void Log(string source, Severity severity, Exception ex)
        {
            Log(source, severity, ex.ToString());
        }

        public static void Log(string source, Severity severity, string message, Exception ex)
        {
            Log(source, severity, message + " " + ex);
        }

        public static void SaveOnExit()
        {
            lock (lines)
            {
                File.AppendAllLines(Path.Combine(Path.GetTempPath(), "AppFollower.log"), lines);
                lines.Clear();
            }
        }
    }
}
