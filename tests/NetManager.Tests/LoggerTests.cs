using NetManager;
using Xunit;

namespace NetManager.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WriteRaisesEntry()
        {
            string got = null;
            System.Action<string> h = l => got = l;
            Logger.EntryAdded += h;
            Logger.Write("hello");
            Logger.EntryAdded -= h;
            Assert.EndsWith("hello", got);
        }
    }
}
