/*
 * Tests NorvaNex settings storage, the one-time import of the older Python JSON config, and the
 * main window's start-minimized and close-to-tray behaviour. Each test gets its own temporary
 * config directory through XDG_CONFIG_HOME; Dispose restores the variable and deletes the
 * directory. The window tests first save loopback settings, then run a real message loop. A
 * BeginInvoke from the Shown handler reads the window state, force-closes the form and exits that
 * loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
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
            // Guards against writing to the real settings: if the path did not follow the
            // variable, the test stops here.
            Assert.StartsWith(_temp, AppSettings.SettingsPath());
        }

        public void Dispose()
        {
            File.Delete(AppSettings.PythonConfigPath());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
            // Deletion errors are swallowed so cleanup never fails a test that already passed.
            try { Directory.Delete(_temp, true); } catch { }
        }

        [Fact]
        public void SavedAndLoadedBack()
        {
            // With no settings file yet, Load returns an empty dictionary, not null.
            Assert.Empty(AppSettings.Load());
            AppSettings.Save(new Dictionary<string, string> { { "ip", "33" }, { "password", "a=b" }, { "warndays", "5" } });
            Dictionary<string, string> s = AppSettings.Load();
            Assert.Equal("33", s["ip"]);
            // A value containing '=' comes back whole, so only the first '=' on a line separates
            // key from value.
            Assert.Equal("a=b", s["password"]);
            Assert.Equal("5", s["warndays"]);
        }

        [Fact]
        public void PythonConfigImportedOnceAndNotOverOwnValues()
        {
            // The JSON key warn_days maps to warndays, and its number 7 becomes the string "7".
            File.WriteAllText(AppSettings.PythonConfigPath(), "{\"ip\": \"10.130.6.33\", \"password\": \"old\", \"warn_days\": 7}");
            var s = new Dictionary<string, string> { { "password", "mine" } };
            AppSettings.ImportPythonConfigOnce(s);
            Assert.Equal("10.130.6.33", s["ip"]);
            // An existing value is kept; import only fills keys that are missing.
            Assert.Equal("mine", s["password"]);
            Assert.Equal("7", s["warndays"]);

            File.WriteAllText(AppSettings.PythonConfigPath(), "{\"ip\": \"44\", \"password\": \"new\", \"warn_days\": 2}");
            // Load returning password "mine" shows the first import saved the settings itself.
            s = AppSettings.Load();
            s.Remove("ip");
            AppSettings.ImportPythonConfigOnce(s);
            // Even with ip missing and a different JSON file on disk, the second call adds
            // nothing, so the import must have recorded that it already ran.
            Assert.False(s.ContainsKey("ip"));
            Assert.Equal("mine", s["password"]);
        }

        private static void SaveLoopbackSettings(string startmin)
        {
            // nodes on this machine; autostart off so the test leaves the Run key alone
            AppSettings.Save(new Dictionary<string, string> { { "site", "http://127.0.0.1:" + Stubs.FreePort() },
                { "nodes", "127.0.0.1,127.0.0.2,127.0.0.3" }, { "autostart", "0" }, { "startmin", startmin } });
            // read at run time: Mono would take AppConsts.Nodes from the settings in place when it compiles this method
            Assert.Equal("127.0.0.1", ((string[])typeof(AppConsts).GetField("Nodes").GetValue(null))[0]);
        }

        [Theory]
        [InlineData("1", false)]
        [InlineData("0", true)]
        public void StartMinimizedSettingKeepsWindowHiddenOnStartByHand(string startmin, bool visible)
        {
            SaveLoopbackSettings(startmin);
            // MainForm(false) is the start-by-hand case the test name refers to.
            var form = new MainForm(false);
            bool? shown = null;
            form.Shown += delegate
            {
                // BeginInvoke defers the check until after Shown has returned, so Visible reflects
                // the settled start state. ExitThread then ends Application.Run. If this never
                // runs, shown stays null and the assertion fails.
                form.BeginInvoke((MethodInvoker)delegate { shown = form.Visible; form.ForceClose(); Application.ExitThread(); });
            };
            Application.Run(form);
            Assert.Equal(visible, shown);
        }

        [Fact]
        public void CloseHidesToTrayButShutdownCloses()
        {
            SaveLoopbackSettings("0");
            var form = new MainForm(false);
            bool? hidden = null, shutdownCancelled = null;
            form.Shown += delegate
            {
                form.BeginInvoke((MethodInvoker)delegate
                {
                    // An ordinary Close must only hide the form: it stays undisposed while
                    // invisible.
                    form.Close();
                    hidden = !form.Visible && !form.IsDisposed;
                    var e = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
                    // OnFormClosing is protected, so it is called by reflection with a shutdown
                    // reason. Cancel must stay false, meaning a system shutdown is not turned into
                    // hide-to-tray.
                    typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { e });
                    shutdownCancelled = e.Cancel;
                    form.ForceClose();
                    Application.ExitThread();
                });
            };
            Application.Run(form);
            Assert.True(hidden);
            Assert.False(shutdownCancelled);
        }
    }
}
