/*
 * Exercises MtrEngine against loopback and MtrHop's statistics on their own. Loopback should
 * answer at TTL 1 with every probe replied to. A second Start while a round handler holds the
 * worker should end the old worker, and Record should count -1 as a lost probe.
 */
using System.Threading;
using Xunit;

namespace NetManager.Tests
{
    public class MtrTests
    {
        [Fact]
        public void LoopbackIsReachedAtHopOne()
        {
            double sample = -2;
            int rounds = 0;
            var done = new ManualResetEventSlim();
            using (var mtr = new MtrEngine())
            {
                mtr.TargetSample += rtt => sample = rtt;
                mtr.RoundComplete += () => { if (++rounds == 2) done.Set(); };
                mtr.Start("127.0.0.1", 200, 100);
                Assert.True(done.Wait(5000), "two rounds within 5 s");
                mtr.Stop();
                // After Stop, Running is false while the target results stay readable.
                Assert.False(mtr.Running);
                Assert.True(mtr.TargetReached);
                Assert.Equal("127.0.0.1", mtr.TargetAddress);
                Assert.True(sample >= 0, "TargetSample gave " + sample);
                var hops = mtr.Snapshot();
                Assert.Single(hops);
                Assert.Equal(1, hops[0].Ttl);
                Assert.Equal("127.0.0.1", hops[0].Address);
                // Every probe to loopback is answered, so Recv equals Sent and is at least the two
                // finished rounds.
                Assert.True(hops[0].Recv >= 2 && hops[0].Recv == hops[0].Sent);
            }
        }

        [Fact]
        public void RestartWhileOldWorkerIsHeldLeavesOneWorker()
        {
            Thread first = null;
            var held = new ManualResetEventSlim();
            using (var mtr = new MtrEngine())
            {
                // the first round's handler holds its worker past Stop's 3 s wait
                mtr.RoundComplete += () => { if (first == null) { first = Thread.CurrentThread; held.Set(); Thread.Sleep(3500); } };
                mtr.Start("127.0.0.1", 200, 100);
                Assert.True(held.Wait(5000), "first round");
                // A second Start without Stop replaces the worker; the held one must exit soon
                // after its sleep ends, and the engine must still be running.
                mtr.Start("127.0.0.1", 200, 100);
                Assert.True(first.Join(2000), "the replaced worker still runs");
                Assert.True(mtr.Running);
            }
        }

        [Fact]
        public void HopStatsCountRepliesAndLosses()
        {
            var h = new MtrHop();
            // Four samples with one -1 give Recv 3, a loss of 1 in 4 (25%), Avg (10+20+6)/3 = 12,
            // Best 6, Worst 20, and Last 6 from the final sample.
            foreach (double rtt in new double[] { 10, 20, -1, 6 }) h.Record(rtt);
            Assert.Equal(4, h.Sent);
            Assert.Equal(3, h.Recv);
            Assert.Equal(25.0, h.LossPct, 3);
            Assert.Equal(12.0, h.Avg, 3);
            Assert.Equal(6.0, h.Best);
            Assert.Equal(20.0, h.Worst);
            Assert.Equal(6.0, h.Last);
        }
    }
}
