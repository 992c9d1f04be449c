/*
 * Stores the program's settings, network profiles and monitored hosts, and persists them as XML in
 * a NetManager folder under the roaming application-data directory. Load reads that file and
 * repairs missing lists or an out-of-range threshold, and returns defaults when the file is absent
 * or cannot be read. Save serializes the current instance to a temporary file and then swaps it
 * in. Both methods swallow every exception, so callers never see I/O or XML errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace NetManager
{
    /// <summary>Сетевой профиль — сохраняемый набор параметров адаптера.</summary>
    public sealed class NetProfile
    {
        public string Name = "";
        public string Interface = "";
        public bool Dhcp;
        public string Ip = "";
        public string Mask = "";
        public string Gateway = "";
        public string Dns1 = "";
        public string Dns2 = "";

        public string Summary
        {
            get
            {
                if (Dhcp) return "DHCP  (автоматически)";
                string s = Ip;
                if (!string.IsNullOrEmpty(Mask)) s += "  /  " + Mask;
                if (!string.IsNullOrEmpty(Gateway)) s += "  →  " + Gateway;
                if (!string.IsNullOrEmpty(Dns1))
                {
                    s += "  ·  DNS " + Dns1;
                    if (!string.IsNullOrEmpty(Dns2)) s += " + " + Dns2;
                }
                return s;
            }
        }

        /// <summary>
        /// Returns only Name, so any display that relies on ToString shows the profile name rather
        /// than its addresses.
        /// </summary>
        public override string ToString() { return Name; }
    }

    /// <summary>Узел мониторинга связи: что пинговать и как часто.</summary>
    public sealed class MonitorHost
    {
        public string Host = "";
        public int IntervalSec = 5;
        public bool Enabled = true;

        public override string ToString() { return Host; }
    }

    /// <summary>
    /// Настройки программы. Сохраняются в
    /// %APPDATA%\NetManager\settings.xml — редактируй вручную,
    /// если так удобнее: секции &lt;Profiles&gt; и &lt;Hosts&gt; читаются при загрузке.
    /// </summary>
    [XmlRoot("settings")]
    public sealed class AppSettings
    {
        public bool Autostart;
        public bool MinimizeToTray = true;
        public bool NotifyOnLoss = true;
        public bool NotifyOnRecover = true;
        /// <summary>
        /// Number of losses before a notification; Load resets any stored value outside 1..20 to
        /// this default of 3.
        /// </summary>
        public int LossThreshold = 3;
        public string Interface = "";
        /// <summary>
        /// Both lists start empty so that a freshly constructed instance never holds null
        /// collections.
        /// </summary>
        public List<NetProfile> Profiles = new List<NetProfile>();
        public List<MonitorHost> Hosts = new List<MonitorHost>();

        internal static string DirectoryPath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "NetManager");
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(DirectoryPath, "settings.xml"); }
        }

        /// <summary>
        /// Any failure, such as a missing file, malformed XML or a locked file, falls through to a
        /// new default instance, so the result is never null.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(AppSettings));
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        AppSettings loaded = ser.Deserialize(fs) as AppSettings;
                        if (loaded != null)
                        {
                            // These guards let callers iterate Profiles and Hosts without null
                            // checks, whatever the file contained.
                            if (loaded.Profiles == null) loaded.Profiles = new List<NetProfile>();
                            if (loaded.Hosts == null) loaded.Hosts = new List<MonitorHost>();
                            // A hand-edited value such as 0 or 25 is replaced by 3 rather than
                            // being rejected.
                            if (loaded.LossThreshold < 1 || loaded.LossThreshold > 20) loaded.LossThreshold = 3;
                            return loaded;
                        }
                    }
                }
            }
            catch { }
            return new AppSettings();
        }

        public void Save()
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, so it is safe to call
                // on every save.
                Directory.CreateDirectory(DirectoryPath);
                XmlSerializer ser = new XmlSerializer(typeof(AppSettings));
                // Writing to a side file first means a serialization failure leaves the existing
                // settings.xml in place, because the old file is deleted only after the temporary
                // file is complete.
                string tmp = FilePath + ".tmp";
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    ser.Serialize(fs, this);
                // File.Move throws when the destination exists, so the old file has to be removed
                // before the rename.
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch { }
        }
    }
}
