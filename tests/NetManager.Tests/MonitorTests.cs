/*
 * Runs PingMonitor against loopback and against an address whose pings fail at once, polling the
 * host state it keeps. The tests check three things: HostDown fires once and HostUp fires once on
 * recovery; Stop then Start leaves one worker while a handler holds the old one; and SetHosts
 * keeps the state of hosts whose settings stay the same.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace NetManager.Tests
{
    public class MonitorTests
    {
        // 255.255.255.255: the kernel refuses the send (EACCES), so the ping fails at once and no
        // packet leaves the machine. A name like "x.invalid" would go to the DNS server.
        const string Dead = "255.255.255.255";

        /// <summary>
        /// Polls every 20 ms and fails with the given text after ms milliseconds, so a monitor that
        /// never reaches the state fails the test instead of hanging it.
        /// </summary>
        static void WaitUntil(Func<bool> cond, int ms, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!cond()) { Assert.True(sw.ElapsedMilliseconds < ms, "timed out: " + what); Thread.Sleep(20); }
        }

        [Fact]
        public void LoopbackStaysUp_DeadHostDownOnceThenUp()
        {
            var live = new MonitorHost { Host = "127.0.0.1", IntervalSec = 0 };
            var dead = new MonitorHost { Host = Dead, IntervalSec = 0 };
            var downs = new List<string>();
            var ups = new List<string>();
            using (var mon = new PingMonitor())
            {
                mon.Threshold = 2;
                mon.HostDown += h => { lock (downs) downs.Add(h.Host); };
                mon.HostUp += h => { lock (ups) ups.Add(h.Host); };
                mon.SetHosts(new List<MonitorHost> { live, dead });
                mon.Start();
                // The waits below read ds and ls again and again, so the test relies on Snapshot
                // handing back the objects the worker keeps updating.
                var st = mon.Snapshot();
                var ls = st[0]; var ds = st[1];

                // Waiting for four failures, twice the threshold, shows that HostDown is not
                // raised again after the second.
                WaitUntil(() => ds.Fails >= 4, 6000, "four failures");
                Assert.False(ds.Up);
                lock (downs) Assert.Equal(new[] { Dead }, downs);   // once, at the threshold
                Assert.True(ls.Up && ls.Fails == 0 && ls.Recv > 0 && ls.Last >= 0);

                // The same MonitorHost object now points at loopback, so recovery should set Up
                // and reset Fails to 0.
                dead.Host = "127.0.0.1";   // the same host starts answering
                WaitUntil(() => ds.Up, 3000, "HostUp");
                lock (ups) Assert.Equal(new[] { "127.0.0.1" }, ups);
                Assert.Equal(0, ds.Fails);
            }
        }

        [Fact]
        public void StopThenStartWhileOldWorkerIsHeldLeavesOneWorker()
        {
            Thread first = null;
            var held = new ManualResetEventSlim();
            using (var mon = new PingMonitor())
            {
                mon.Threshold = 1;
                // the first loss's handler holds its worker past Stop's 3 s wait
                mon.HostDown += h => { if (first == null) { first = Thread.CurrentThread; held.Set(); Thread.Sleep(3500); } };
                mon.SetHosts(new List<MonitorHost> { new MonitorHost { Host = Dead, IntervalSec = 0 } });
                mon.Start();
                Assert.True(held.Wait(5000), "first loss");
                mon.Stop();
                // A Start right after Stop must not leave the held worker looping: once its sleep
                // ends, it should exit within the 2 s Join.
                mon.Start();
                Assert.True(first.Join(2000), "the replaced worker still runs");
            }
        }

        [Fact]
        public void SetHostsKeepsStateOfHostsThatStay()
        {
            var mon = new PingMonitor();
            mon.SetHosts(new List<MonitorHost> { new MonitorHost { Host = "a" }, new MonitorHost { Host = "b" } });
            var old = mon.Snapshot();
            old[0].Up = false; old[0].Fails = 7;

            mon.SetHosts(new List<MonitorHost> {
                new MonitorHost { Host = "c" }, new MonitorHost { Host = "a" },
                new MonitorHost { Host = "b", IntervalSec = 9 } });
            var now = mon.Snapshot();
            // Host a moves from index 0 to index 1 but keeps its state object, with Up false and
            // Fails 7, while new entries start up.
            Assert.Same(old[0], now[1]);
            Assert.False(now[1].Up);
            Assert.Equal(7, now[1].Fails);
            Assert.NotSame(old[1], now[2]);           // other interval: a new host
            Assert.True(now[0].Up && now[2].Up);
        }
    }
}
