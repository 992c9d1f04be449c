/*
 * Runs an MTR-style trace to one host on a background thread and keeps per-TTL statistics that
 * other threads read through copies. Start resets state and launches Worker. Worker resolves the
 * target, then repeats rounds that send one ICMP echo per TTL from 1 upward until the target
 * answers or the limit is hit. Each result goes into an MtrHop, and TargetSample and RoundComplete
 * are raised after each round. Hop list growth and statistics updates take _sync, which Snapshot,
 * ResetStats and the thread-pool reverse-DNS lookups also take. Stop, called directly or through
 * Start or Dispose, ends the worker.
 */
namespace NetManager
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;

    // Одна строка MTR: результаты по одному TTL.
    internal sealed class MtrHop
    {
        public int Ttl;
        public string Address = "";
        public string Name = "";
        public int Sent;
        public int Recv;
        /// <summary>
        /// Holds -1 after a lost probe as well as before any probe, which LastText shows as "*".
        /// </summary>
        public double Last = -1;
        public double Avg;
        /// <summary>
        /// -1 until the first answer, which Record treats as no best yet.
        /// </summary>
        public double Best = -1;
        public double Worst;   // максимум среди RTT (0 = ещё не было ответов)
        /// <summary>
        /// Integer total of answered RTTs, kept so Avg is recomputed as Sum / Recv instead of as a
        /// running mean.
        /// </summary>
        public long Sum;

        /// <summary>
        /// Every recorded probe counts as sent, so unanswered ones add to loss. It is 0 with
        /// nothing sent, and LossText is then empty.
        /// </summary>
        public double LossPct { get { return Sent > 0 ? (Sent - Recv) * 100.0 / Sent : 0; } }
        public string LossText { get { return Sent > 0 ? LossPct.ToString("0.0") + "%" : ""; } }
        public string LastText { get { return Last < 0 ? "*" : Last.ToString("0.0"); } }
        public string AvgText { get { return Recv > 0 ? Avg.ToString("0.0") : "*"; } }
        public string BestText { get { return Best < 0 ? "*" : Best.ToString("0.0"); } }
        public string WorstText { get { return Recv > 0 ? Worst.ToString("0.0") : "*"; } }

        /// <summary>
        /// Adds one probe result, where a negative rtt means no answer and only raises Sent. For
        /// example, 10, -1, 20 gives Sent 3, Recv 2, Avg 15, Best 10, Worst 20 and loss 33.3%. The
        /// engine calls it under _sync.
        /// </summary>
        public void Record(double rtt)
        {
            Sent++;
            Last = rtt;
            if (rtt >= 0)
            {
                Recv++;
                Sum += (long)rtt;
                Avg = (double)Sum / Recv;
                if (Best < 0 || rtt < Best) Best = rtt;
                if (rtt > Worst) Worst = rtt;
            }
        }
    }

    // Движок режима MTR для одного хоста: раунды ICMP по TTL 1..N с накоплением статистики,
    // определением цели, обратным DNS для хопов и сбросом статистики.
    internal sealed class MtrEngine : IDisposable
    {
        /// <summary>
        /// Guards _hops and the hop statistics against the worker, the reverse-DNS callbacks,
        /// Snapshot and ResetStats.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Index i holds TTL i+1. GetOrCreateHop is the only place that grows it, and Start is the
        /// only place that clears it.
        /// </summary>
        private readonly List<MtrHop> _hops = new List<MtrHop>();

        /// <summary>
        /// The current worker, compared with Thread.CurrentThread so that a replaced worker can
        /// tell it no longer owns the run.
        /// </summary>
        private volatile Thread _thread;
        private volatile bool _stop;
        private int _timeoutMs = 1000;
        private int _intervalMs = 500;
        private string _target = "";
        private IPAddress _targetAddr;
        /// <summary>
        /// Set once the target answers in any round, and cleared only by Start.
        /// </summary>
        private bool _targetReached;

        public const int MaxHopsLimit = 30;

        /// <summary>
        /// Raised on the worker thread after each round, and once if the target cannot be resolved.
        /// </summary>
        public event Action RoundComplete;            // поток фонового опроса
        public event Action<double> TargetSample;     // RTT цели; -1 если недостижима

        public bool Running { get { return _thread != null && _thread.IsAlive; } }
        // A worker also stops once Stop has let go of it, even if a later Start runs another one.
        private bool Stopped { get { return _stop || _thread != Thread.CurrentThread; } }
        public bool TargetReached { get { return _targetReached; } }
        public string TargetAddress { get { return _targetAddr != null ? _targetAddr.ToString() : ""; } }

        /// <summary>
        /// Stops any old worker first. It then clamps the timeout to at least 200 ms and the
        /// interval to at least 100 ms, and drops all hops before the new thread begins.
        /// </summary>
        public void Start(string target, int timeoutMs, int intervalMs)
        {
            Stop();
            _target = target;
            _timeoutMs = timeoutMs < 200 ? 200 : timeoutMs;
            _intervalMs = intervalMs < 100 ? 100 : intervalMs;
            _stop = false;
            lock (_sync) _hops.Clear();
            _targetReached = false;
            _thread = new Thread(Worker);
            _thread.IsBackground = true;
            _thread.Name = "MtrEngine";
            _thread.Start();
        }

        public void Stop()
        {
            // Waits at most 3 s for the worker. A probe in flight can hold the worker for up to
            // the timeout; a worker still running then ends at its next check, and once a later
            // Start has replaced it, it raises no more events.
            _stop = true;
            Thread t = _thread;
            if (t != null && t.IsAlive)
            {
                try { t.Join(3000); } catch { }
            }
            _thread = null;
        }

        // Обнулить накопленную статистику всех хопов, сохранив список хопов.
        public void ResetStats()
        {
            lock (_sync)
            {
                for (int i = 0; i < _hops.Count; i++)
                {
                    MtrHop h = _hops[i];
                    // Address, Name and Ttl are kept, so the rows and their labels survive the
                    // reset.
                    h.Sent = 0; h.Recv = 0; h.Last = -1; h.Avg = 0; h.Best = -1; h.Worst = 0; h.Sum = 0;
                }
            }
        }

        /// <summary>
        /// Copies each hop field by field under _sync, so callers get values from one moment and
        /// can read them without locking.
        /// </summary>
        public List<MtrHop> Snapshot()
        {
            lock (_sync)
            {
                List<MtrHop> copy = new List<MtrHop>(_hops.Count);
                for (int i = 0; i < _hops.Count; i++)
                {
                    MtrHop h = _hops[i];
                    MtrHop c = new MtrHop();
                    c.Ttl = h.Ttl; c.Address = h.Address; c.Name = h.Name;
                    c.Sent = h.Sent; c.Recv = h.Recv; c.Last = h.Last;
                    c.Avg = h.Avg; c.Best = h.Best; c.Worst = h.Worst; c.Sum = h.Sum;
                    copy.Add(c);
                }
                return copy;
            }
        }

        public void Dispose() { Stop(); }

        /// <summary>
        /// Resolves the target once, then loops rounds until Stopped. A failed resolution leaves
        /// TargetAddress empty and ends after one RoundComplete.
        /// </summary>
        private void Worker()
        {
            // Определяем цель: IP или DNS
            IPAddress target = null;
            try
            {
                IPAddress parsed;
                if (IPAddress.TryParse(_target, out parsed))
                {
                    target = parsed;
                }
                else
                {
                    // A host name uses its first IPv4 address and falls back to the first address
                    // of any family. A lookup that throws or returns nothing leaves the target
                    // null.
                    IPAddress[] a = Dns.GetHostAddresses(_target);
                    for (int i = 0; i < a.Length; i++)
                        if (a[i].AddressFamily == AddressFamily.InterNetwork) { target = a[i]; break; }
                    if (target == null && a.Length > 0) target = a[0];
                }
            }
            catch { target = null; }
            // A worker that a later Start replaced during a slow lookup leaves the new run alone.
            if (_thread != Thread.CurrentThread) return;
            _targetAddr = target;

            if (_targetAddr == null)
            {
                Action done = RoundComplete;
                if (done != null) done();
                return;
            }

            using (Ping ping = new Ping())
            {
                // One random 32-byte payload is reused for every probe in this run.
                byte[] payload = new byte[32];
                Random r = new Random();
                for (int i = 0; i < payload.Length; i++) payload[i] = (byte)r.Next(256);

                // Each pass is one round. The pause afterward runs in 50 ms steps, so the gap
                // rounds up to a multiple of 50 ms; for example, 120 ms sleeps 150 ms.
                while (!Stopped)
                {
                    bool reached = false;
                    double reachedRtt = -1;

                    // Hops beyond the one where a round stops are not removed, so they keep the
                    // counts from earlier, longer rounds.
                    for (int ttl = 1; ttl <= MaxHopsLimit && !Stopped; ttl++)
                    {
                        MtrHop hop = GetOrCreateHop(ttl);
                        PingReply reply = null;
                        // Started before Send so that a TtlExpired reply can be timed here.
                        Stopwatch sw = Stopwatch.StartNew();
                        try
                        {
                            // Don't-fragment is set. A hop that answers TtlExpired supplies its
                            // own address; its RTT is timed here, as the reply holds 0 for it.
                            PingOptions opt = new PingOptions(ttl, true);
                            reply = ping.Send(_targetAddr, _timeoutMs, payload, opt);
                        }
                        catch { reply = null; }

                        double rtt = -1;
                        string hopAddr = "";
                        if (reply != null)
                        {
                            if (reply.Status == IPStatus.Success)
                            {
                                rtt = reply.RoundtripTime;
                                hopAddr = reply.Address != null ? reply.Address.ToString() : _targetAddr.ToString();
                                // A success counts as reaching the target when it comes from the
                                // target address, carries no address, or arrives at the last TTL,
                                // and the round ends there.
                                if (ttl == MaxHopsLimit || reply.Address == null || reply.Address.Equals(_targetAddr))
                                {
                                    reached = true;
                                    reachedRtt = rtt;
                                    _targetReached = true;
                                }
                            }
                            else if (reply.Status == IPStatus.TtlExpired)
                            {
                                rtt = sw.ElapsedMilliseconds;
                                hopAddr = reply.Address != null ? reply.Address.ToString() : "";
                            }
                        }

                        // A reply with any other status keeps rtt at -1 and is recorded as lost.
                        lock (_sync) hop.Record(rtt);

                        // Обратный DNS — только при смене адреса и в фоне
                        if (hopAddr.Length > 0 && hop.Address != hopAddr)
                        {
                            hop.Address = hopAddr;
                            StartReverseLookup(hop, hopAddr);
                        }

                        if (reached) break;
                    }

                    // A worker replaced during the round raises no events for it.
                    if (_thread != Thread.CurrentThread) break;
                    // The sample is the target's RTT, or -1 when no TTL up to the limit reached
                    // it.
                    Action<double> sample = TargetSample;
                    if (sample != null) sample(reached ? reachedRtt : -1);
                    Action done = RoundComplete;
                    if (done != null) done();

                    // Интервал между раундами, с проверкой флага остановки
                    for (int waited = 0; !Stopped && waited < _intervalMs; waited += 50)
                        Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Returns the hop for ttl, first appending numbered hops so that index ttl-1 exists. The
        /// round loop asks for TTLs in order, so usually at most one is added.
        /// </summary>
        private MtrHop GetOrCreateHop(int ttl)
        {
            lock (_sync)
            {
                while (_hops.Count < ttl)
                {
                    MtrHop h = new MtrHop();
                    h.Ttl = _hops.Count + 1;
                    _hops.Add(h);
                }
                return _hops[ttl - 1];
            }
        }

        /// <summary>
        /// Resolves the name on the thread pool so the probe loop does not wait. The name is
        /// written only if the hop still shows the address it was looked up for, so a lookup that
        /// finishes after an address change is dropped. Failures and empty names change nothing.
        /// </summary>
        private void StartReverseLookup(MtrHop hop, string addr)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string name = "";
                try
                {
                    IPHostEntry e = Dns.GetHostEntry(addr);
                    if (e != null && !string.IsNullOrEmpty(e.HostName)) name = e.HostName;
                }
                catch { }
                if (name.Length > 0)
                {
                    lock (_sync) { if (hop.Address == addr) hop.Name = name; }
                }
            });
        }
    }
}
