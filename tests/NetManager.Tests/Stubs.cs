/*
 * Points the process at the stub executables before any NetManager code runs them. It prepends
 * stubs/bin to PATH and names a per-run log file in NETSTUB_RECORD; tests then Clear that log and
 * read it back with Recorded.
 */
using System;
using System.IO;

namespace NetManager.Tests
{
    /// <summary>Puts stubs/bin (netsh.exe, ipconfig.exe, powershell.exe) on PATH and reads what they record.</summary>
    internal static class Stubs
    {
        /// <summary>
        /// A fresh GUID per test run keeps parallel or repeated runs from sharing a log file.
        /// </summary>
        public static readonly string Record = Path.Combine(Path.GetTempPath(), "netstub-tests-" + Guid.NewGuid().ToString("N") + ".log");

        static Stubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary's folder until one contains stubs/bin. TrimEnd('/')
            // stops a trailing slash from making GetDirectoryName return the same folder again.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "bin")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            // The ':' separator and the prepend make these stubs win over any real netsh or
            // ipconfig further along PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NETSTUB_RECORD", Record);
        }

        /// <summary>Empties the record.</summary>
        public static void Clear()
        {
            File.WriteAllText(Record, "");
        }

        public static string[] Recorded()
        {
            // One element per recorded line, in the order the stubs wrote them.
            return File.ReadAllLines(Record);
        }
    }
}
