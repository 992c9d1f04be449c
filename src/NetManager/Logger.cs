using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NetManager
{
    /// <summary>
    /// Журнал программы: log.txt в папке настроек (%APPDATA%\NetManager), последние 500 записей.
    /// </summary>
    internal static class Logger
    {
        private const int MaxEntries = 500;
        private static readonly object Sync = new object();

        /// <summary>Новая строка журнала; вызывается в потоке, который писал.</summary>
        public static event Action<string> EntryAdded;

        public static string FilePath
        {
            get { return Path.Combine(AppSettings.DirectoryPath, "log.txt"); }
        }

        public static void Write(string text)
        {
            // Одна запись — одна строка файла.
            string line = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  " + text.Replace("\r", "").Replace("\n", " ");
            lock (Sync)
            {
                try
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : new string[0]);
                    lines.Add(line);
                    if (lines.Count > MaxEntries) lines.RemoveRange(0, lines.Count - MaxEntries);
                    File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
                }
                catch { }
            }
            Action<string> h = EntryAdded;
            if (h != null) h(line);
        }

        /// <summary>Последние n строк файла (пустой список, если файла нет).</summary>
        public static List<string> ReadTail(int n)
        {
            lock (Sync)
            {
                try
                {
                    if (!File.Exists(FilePath)) return new List<string>();
                    string[] all = File.ReadAllLines(FilePath, Encoding.UTF8);
                    int from = Math.Max(0, all.Length - n);
                    return new List<string>(new ArraySegment<string>(all, from, all.Length - from));
                }
                catch { return new List<string>(); }
            }
        }

        public static void ClearFile()
        {
            lock (Sync)
            {
                try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
            }
        }
    }
}
