using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace NorvaNex
{
    /// <summary>
    /// Настройки программы: строки key=value в %APPDATA%\JalreLix\settings.txt
    /// (ip, password, warndays, startmin, tray, autostart, lastnotify, site, nodes).
    /// </summary>
    internal static class AppSettings
    {
        public static string SettingsPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalreLix");
            return Path.Combine(dir, "settings.txt");
        }

        public static Dictionary<string, string> Load()
        {
            var s = new Dictionary<string, string>();
            try
            {
                string path = SettingsPath();
                if (!File.Exists(path)) return s;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) s[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                }
            }
            catch { }
            return s;
        }

        public static bool Save(Dictionary<string, string> s)
        {
            try
            {
                string path = SettingsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in s)
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Путь к config.json прежней утилиты на Python: лежал рядом с программой.
        /// </summary>
        public static string PythonConfigPath()
        {
            return Path.Combine(NetDiag.ExeDir(), "config.json");
        }

        /// <summary>
        /// Однократно берёт ip, password и warn_days из config.json прежней утилиты,
        /// если файл есть, а своё значение ещё пусто; отмечает импорт записью pyimported=1.
        /// </summary>
        public static void ImportPythonConfigOnce(Dictionary<string, string> s)
        {
            if (s.ContainsKey("pyimported")) return;
            try
            {
                string path = PythonConfigPath();
                if (!File.Exists(path)) return;
                string json = File.ReadAllText(path, Encoding.UTF8);
                ImportValue(s, "ip", json, "ip");
                ImportValue(s, "password", json, "password");
                ImportValue(s, "warndays", json, "warn_days");
                s["pyimported"] = "1";
                Save(s);
            }
            catch { }
        }

        private static void ImportValue(Dictionary<string, string> s, string key, string json, string pyKey)
        {
            string cur;
            if (s.TryGetValue(key, out cur) && cur.Length > 0) return;
            Match m = Regex.Match(json, "\"" + pyKey + "\"\\s*:\\s*(\"([^\"]*)\"|(\\d+))");
            if (m.Success) s[key] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        }
    }
}
