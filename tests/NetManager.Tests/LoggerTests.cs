/*
 * Tests the log writer on log.txt in the redirected config folder. The shared "config files"
 * collection keeps these tests from running in parallel with others that use the same files, and
 * the constructor deletes the file so each test starts empty.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace NetManager.Tests
{
    [Collection("config files")]
    public class LoggerTests
    {
        readonly string _path;
        public LoggerTests(ConfigDir dir) { _path = dir.FilePath("log.txt"); File.Delete(_path); }

        [Fact]
        public void WriteAppendsAndRaisesEntry()
        {
            string got = null;
            System.Action<string> h = l => got = l;
            Logger.EntryAdded += h;
            try { Logger.Write("hello"); } finally { Logger.EntryAdded -= h; }
            Assert.EndsWith("  hello", got);
            Assert.Equal(new[] { got }, Logger.ReadTail(1));
        }

        [Fact]
        public void KeepsLast500_ReadTail_Clear()
        {
            // With a cap of 500 lines, 510 writes drop the oldest ten (#0 to #9), so the file
            // starts at #10 and ReadTail(1000) returns only the 500 that exist.
            for (int i = 0; i < 510; i++) Logger.Write("#" + i);
            var lines = File.ReadAllLines(_path);
            Assert.Equal(500, lines.Length);
            Assert.EndsWith("#10", lines[0]);
            Assert.Equal(new[] { "#507", "#508", "#509" }, Logger.ReadTail(3).Select(l => l.Substring(l.LastIndexOf('#'))));
            Assert.Equal(500, Logger.ReadTail(1000).Count);

            Logger.ClearFile();
            Assert.False(File.Exists(_path));
            Assert.Empty(Logger.ReadTail(5));
        }
    }
}
