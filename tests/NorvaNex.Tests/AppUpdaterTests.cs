/*
 * Tests the self-updater: argument checks for the apply step, the download sanity checks, the
 * pending-version marker, and a full fetch of version.json plus the program it points to. All
 * network calls go to the CabinetSiteFixture site. Files are placed in its Updates folder and
 * served under /netdiag/.
 */
using System;
using System.IO;
using Xunit;

namespace NorvaNex.Tests
{
    public class AppUpdaterTests : IClassFixture<CabinetSiteFixture>
    {
        private readonly CabinetSiteFixture _site;

        public AppUpdaterTests(CabinetSiteFixture site) { _site = site; }

        [Fact]
        public void ApplyUpdateRefusesMissingOrBadArguments()
        {
            // Exit code 1 covers no arguments after the flag, a non-numeric first argument "x",
            // and a blank path.
            Assert.Equal(1, AppUpdater.RunApplyUpdate(new[] { "--apply-update" }));
            Assert.Equal(1, AppUpdater.RunApplyUpdate(new[] { "--apply-update", "x", "/tmp/a.exe" }));
            Assert.Equal(1, AppUpdater.RunApplyUpdate(new[] { "--apply-update", "1", " " }));
        }

        [Fact]
        public void DownloadRefusesSmallOrNonProgramFiles()
        {
            // A 4-byte file with the MZ signature is refused as too small ("маленький"). A 200 KB
            // file of zeros is large enough but refused as "не программа" (not a program).
            File.WriteAllBytes(Path.Combine(_site.Updates, "small.exe"), new byte[] { (byte)'M', (byte)'Z', 0, 0 });
            File.WriteAllBytes(Path.Combine(_site.Updates, "big.exe"), new byte[200 * 1024]);
            string dest = Path.Combine(Path.GetTempPath(), "norvanex-dl-" + Guid.NewGuid().ToString("N") + ".exe");
            Exception e = Assert.ThrowsAny<Exception>(() => AppUpdater.DownloadExe(_site.Site + "/netdiag/small.exe", dest));
            Assert.Contains("маленький", e.Message);
            e = Assert.ThrowsAny<Exception>(() => AppUpdater.DownloadExe(_site.Site + "/netdiag/big.exe", dest));
            Assert.Contains("не программа", e.Message);
            // After either refusal, neither the destination nor its .part file may remain.
            Assert.False(File.Exists(dest) || File.Exists(dest + ".part"));
        }

        [Fact]
        public void PendingVersionWrittenReadCleared()
        {
            AppUpdater.WritePending("9.9.9");
            Assert.Equal("9.9.9", AppUpdater.ReadPending());
            AppUpdater.ClearPending();
            // After ClearPending, ReadPending returns an empty string, not null.
            Assert.Equal("", AppUpdater.ReadPending());
        }

        [Fact]
        public void UpdateFetchedFromSite()
        {
            // The stub program is served as new.exe so the download is a real program of known
            // size.
            File.Copy(Stubs.Exe, Path.Combine(_site.Updates, "new.exe"), true);
            File.WriteAllText(Path.Combine(_site.Updates, "version.json"),
                "{\"version\":\"9.0.0\",\"url\":\"" + _site.Site + "/netdiag/new.exe\",\"changelog\":\"fixes\"}");
            // FetchRemote parses version, url and changelog from the JSON; the url is then used
            // for the download itself.
            AppUpdater.RemoteInfo ri = AppUpdater.FetchRemote(_site.Site + "/netdiag/version.json");
            Assert.Equal("9.0.0", ri.Version);
            Assert.Equal("fixes", ri.Changelog);
            string dest = Path.Combine(Path.GetTempPath(), "norvanex-dl-" + Guid.NewGuid().ToString("N") + ".exe");
            AppUpdater.DownloadExe(ri.Url, dest);
            // Equal lengths show the whole file arrived and was kept.
            Assert.Equal(new FileInfo(Stubs.Exe).Length, new FileInfo(dest).Length);
            File.Delete(dest);
        }
    }
}
