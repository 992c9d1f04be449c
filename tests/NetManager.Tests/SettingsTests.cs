/*
 * Round-trips AppSettings through its settings.xml file in the shared config directory, and checks
 * that unreadable or out-of-range files load as defaults. The "config files" collection makes
 * xUnit run these tests one after another with WindowTests, never in parallel, and hands in the
 * ConfigDir fixture.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NetManager.Tests
{
    [Collection("config files")]
    public class SettingsTests
    {
        readonly string _path;
        /// <summary>
        /// The file is removed before each test so no earlier test's settings leak in. File.Delete
        /// does nothing when the file is absent.
        /// </summary>
        public SettingsTests(ConfigDir dir) { _path = dir.FilePath("settings.xml"); File.Delete(_path); }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            var s = new AppSettings { MinimizeToTray = false, LossThreshold = 5, Interface = "eth0" };
            s.Profiles.Add(new NetProfile { Name = "Office", Ip = "10.0.0.5", Mask = "255.255.255.0", Dns1 = "10.0.0.1" });
            s.Profiles.Add(new NetProfile { Name = "Home", Dhcp = true });
            s.Hosts.Add(new MonitorHost { Host = "127.0.0.1", IntervalSec = 2, Enabled = false });
            s.Save();
            // Save must not leave its .tmp file behind after a successful write.
            Assert.False(File.Exists(_path + ".tmp"));

            var l = AppSettings.Load();
            Assert.False(l.MinimizeToTray);
            Assert.Equal(5, l.LossThreshold);
            Assert.Equal("eth0", l.Interface);
            // Profiles come back in insertion order, Office before Home.
            Assert.Equal(new[] { "Office", "Home" }, l.Profiles.ConvertAll(p => p.Name));
            // Three profile fields are joined into one string so a single assertion compares them
            // together.
            Assert.Equal("10.0.0.5/255.255.255.0/10.0.0.1", l.Profiles[0].Ip + "/" + l.Profiles[0].Mask + "/" + l.Profiles[0].Dns1);
            Assert.True(l.Profiles[1].Dhcp);
            var h = Assert.Single(l.Hosts);
            Assert.Equal("127.0.0.1|2|False", h.Host + "|" + h.IntervalSec + "|" + h.Enabled);
        }

        /// <summary>
        /// One row is truncated XML. The other is well-formed but sets LossThreshold to 50. In both
        /// cases Load must return defaults: threshold 3, minimize to tray on, and no profiles or
        /// hosts.
        /// </summary>
        [Theory]
        [InlineData("<settings><LossThreshold>3</Loss")]                                   // broken
        [InlineData("<settings><LossThreshold>50</LossThreshold><Hosts /></settings>")]   // out of range
        public void BadFileGivesDefaults(string xml)
        {
            File.WriteAllText(_path, xml);
            var l = AppSettings.Load();
            Assert.Equal(3, l.LossThreshold);
            Assert.True(l.MinimizeToTray);
            Assert.Empty(l.Profiles);
            Assert.Empty(l.Hosts);
        }
    }
}
