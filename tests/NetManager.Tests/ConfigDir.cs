using System;
using System.IO;
using Xunit;

namespace NetManager.Tests
{
    // settings.xml and log.txt live in ApplicationData\NetManager. Under Mono that folder follows
    // XDG_CONFIG_HOME (read on every call), so the tests point it at a temp folder and never
    // touch ~/.config/NetManager, which a running NetManager may be using.
    public sealed class ConfigDir : IDisposable
    {
        readonly string _temp = Path.Combine(Path.GetTempPath(), "nm-tests-" + Guid.NewGuid().ToString("N"));
        readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string _dir;

        public ConfigDir()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _temp);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (appData != _temp) throw new InvalidOperationException("ApplicationData not redirected (" + appData + "); refusing to touch real settings");
            _dir = Path.Combine(appData, "NetManager");
            Directory.CreateDirectory(_dir);
        }

        public string FilePath(string name) { return Path.Combine(_dir, name); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
            try { Directory.Delete(_temp, true); } catch { }
        }
    }

    [CollectionDefinition("config files")]
    public class ConfigFiles : ICollectionFixture<ConfigDir> { }
}
