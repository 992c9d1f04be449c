using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NorvaNex.Tests
{
    public class AppSettingsTests : IDisposable
    {
        // Mono reads XDG_CONFIG_HOME for ApplicationData on every call: the real settings stay untouched.
        private readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "norvanex-settings-" + Guid.NewGuid().ToString("N"));

        public AppSettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _temp);
            Assert.StartsWith(_temp, AppSettings.SettingsPath());
        }

        public void Dispose()
        {
            File.Delete(AppSettings.PythonConfigPath());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
            try { Directory.Delete(_temp, true); } catch { }
        }

        [Fact]
        public void SavedAndLoadedBack()
        {
            Assert.Empty(AppSettings.Load());
            AppSettings.Save(new Dictionary<string, string> { { "ip", "33" }, { "password", "a=b" }, { "warndays", "5" } });
            Dictionary<string, string> s = AppSettings.Load();
            Assert.Equal("33", s["ip"]);
            Assert.Equal("a=b", s["password"]);
            Assert.Equal("5", s["warndays"]);
        }

        [Fact]
        public void PythonConfigImportedOnceAndNotOverOwnValues()
        {
            File.WriteAllText(AppSettings.PythonConfigPath(), "{\"ip\": \"10.130.6.33\", \"password\": \"old\", \"warn_days\": 7}");
            var s = new Dictionary<string, string> { { "password", "mine" } };
            AppSettings.ImportPythonConfigOnce(s);
            Assert.Equal("10.130.6.33", s["ip"]);
            Assert.Equal("mine", s["password"]);
            Assert.Equal("7", s["warndays"]);

            File.WriteAllText(AppSettings.PythonConfigPath(), "{\"ip\": \"44\", \"password\": \"new\", \"warn_days\": 2}");
            s = AppSettings.Load();
            s.Remove("ip");
            AppSettings.ImportPythonConfigOnce(s);
            Assert.False(s.ContainsKey("ip"));
            Assert.Equal("mine", s["password"]);
        }
    }
}
