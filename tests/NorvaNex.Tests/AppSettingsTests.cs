using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NorvaNex.Tests
{
    public class AppSettingsTests : IDisposable
    {
        private readonly string _saved;

        public AppSettingsTests()
        {
            _saved = File.Exists(AppSettings.SettingsPath()) ? File.ReadAllText(AppSettings.SettingsPath()) : null;
            File.Delete(AppSettings.SettingsPath());
        }

        public void Dispose()
        {
            File.Delete(AppSettings.PythonConfigPath());
            if (_saved != null) File.WriteAllText(AppSettings.SettingsPath(), _saved);
            else File.Delete(AppSettings.SettingsPath());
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
