/*
 * Opens the main window, checks its six tab titles in order, and calls PrepareShutdown before the
 * using block disposes it. It shares the "config files" collection with SettingsTests, so the two
 * never run at the same time.
 */
using System.Linq;
using System.Windows.Forms;
using NetManager;
using Xunit;

namespace NetManager.Tests
{
    [Collection("config files")]
    public class WindowTests
    {
        [Fact]
        public void MainFormShowsSixTabsAndShutsDown()
        {
            using (var f = new MainForm())
            {
                f.Show();
                // Processes the messages queued by Show so the form is fully laid out before its
                // controls are inspected.
                Application.DoEvents();
                TabControl tabs = f.Controls.OfType<TabControl>().Single();
                Assert.Equal(new[] { "Профили", "MTR", "Wi-Fi", "Мониторинг", "Параметры", "Журнал" },
                    tabs.TabPages.Cast<TabPage>().Select(p => p.Text).ToArray());
                // PrepareShutdown runs before Dispose, as the test name requires a clean shutdown.
                f.PrepareShutdown();
            }
        }
    }
}
