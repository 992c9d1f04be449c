/*
 * Runs the built NorvaNex program through Stubs.RunExe with its self-check switches and checks the
 * exit code and output. It also checks that the updater's version reader agrees with the program's
 * own version constant.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace NorvaNex.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SelfTestPassesAll()
        {
            string output;
            Assert.Equal(0, Stubs.RunExe("--selftest", out output));
            // Multiline lets ^ match the start of any output line, so the summary need not be the
            // first line.
            Assert.Matches(new Regex(@"^\d+ passed, 0 failed", RegexOptions.Multiline), output);
        }

        [Fact]
        public void UiTestSavesScreenshotAndNetTestShutsDownCleanly()
        {
            string png = Path.Combine(Path.GetTempPath(), "bg_uitest.png");
            string output;
            Assert.Equal(0, Stubs.RunExe("--uitest", out output));
            // --uitest must leave a non-empty screenshot in the temp folder.
            Assert.True(new FileInfo(png).Length > 0);
            Assert.Equal(0, Stubs.RunExe("--nettest", out output));
            Assert.Contains("net-embed test code=0", output);
        }

        [Fact]
        public void VersionOutputIsReadBackByUpdater()
        {
            // TryGetExeVersion must return exactly AppConsts.Version for the built program.
            Assert.Equal(AppConsts.Version, AppUpdater.TryGetExeVersion(Stubs.Exe));
        }
    }
}
