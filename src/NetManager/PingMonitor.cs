/*
 * Watches a list of hosts with plain ICMP pings on one background thread. Each enabled host is
 * pinged when its own interval comes due; HostDown is raised after a run of failures and HostUp on
 * recovery. SetHosts replaces the list under _sync while keeping the state of entries whose host
 * and interval are unchanged. Worker collects due entries under the lock, pings them one at a time
 * outside it, then updates counters under the lock and raises events after releasing it. Snapshot
 * lets other threads list the current entries.
 */
namespace NetManager
{
    using System;
    using System.Collections.Generic;
    using System.Net.NetworkInformation;
    using System.Threading;

    internal sealed class PingMonitor : IDisposable
    {
        /// <summary>
        /// Per-host counters and schedule, shared between the worker and Snapshot callers.
        /// </summary>
        internal sealed class MonState
        {
            public MonitorHost Host;
            public bool Up = true;    // считаем доступным до фиксации первой потери
            /// <summary>
            /// Consecutive failures; any success resets it to 0.
            /// </summary>
            public int Fails = 0;
            public double Last = -1;
            public int Sent = 0;
            public int Recv = 0;
            public double Avg = 0;
            public long Sum = 0;
            /// <summary>
            /// MinValue makes an entry due at once; SetHosts gives new hosts one second instead.
            /// </summary>
            public DateTime NextDue = DateTime.MinValue;
        }

        private readonly object _sync = new object();
        private readonly List<MonState> _states = new List<MonState>();
        private volatile Thread _thread;
        private volatile bool _stop;
        private int _threshold = 3;  // подряд неудач, чтобы объявить потерю

        public event Action<MonitorHost> HostDown;
        public event Action<MonitorHost> HostUp;

        /// <summary>
        /// Values below 1 become 1. The worker reads the current value on each failure.
        /// </summary>
        public int Threshold { get { return _threshold; } set { _threshold = value < 1 ? 1 : value; } }

        // A worker also stops once Stop has let go of it, even if a later Start runs another one.
        private bool Stopped { get { return _stop || _thread != Thread.CurrentThread; } }

        // При обновлении списка состояние существующих хостов (по хосту и интервалу) сохраняется,
        // добавляем/убираем не перетирая состояние Up/Fails. Новый хост: первый пинг ~1 c.
        public void SetHosts(List<MonitorHost> hosts)
        {
            // Entries are matched by host plus interval, so changing a host's interval starts it
            // with fresh counters. If the new list repeats a key that already existed, both
            // entries share one state object. A repeated key in the old list keeps only the last
            // one.
            lock (_sync)
            {
                Dictionary<string, MonState> old = new Dictionary<string, MonState>();
                for (int i = 0; i < _states.Count; i++)
                {
                    MonState s = _states[i];
                    old[s.Host.Host + "|" + s.Host.IntervalSec] = s;
                }
                _states.Clear();
                DateTime now = DateTime.Now;
                for (int i = 0; i < hosts.Count; i++)
                {
                    MonitorHost h = hosts[i];
                    string key = h.Host + "|" + h.IntervalSec;
                    MonState st = old.ContainsKey(key) ? old[key] : new MonState();
                    if (!old.ContainsKey(key))
                    {
                        st.NextDue = now.AddSeconds(1);
                    }
                    st.Host = h;
                    _states.Add(st);
                }
            }
        }

        /// <summary>
        /// Does nothing while a worker is alive, and unlike Stop it keeps the host list.
        /// </summary>
        public void Start()
        {
            if (_thread != null && _thread.IsAlive) return;
            _stop = false;
            _thread = new Thread(Worker);
            _thread.IsBackground = true;
            _thread.Name = "PingMonitor";
            _thread.Start();
        }

        public void Stop()
        {
            _stop = true;
            Thread t = _thread;
            if (t != null && t.IsAlive)
            {
                try { t.Join(3000); } catch { }
            }
            _thread = null;
        }

        public List<MonState> Snapshot()
        {
            // The list is new, but its MonState objects are the live ones the worker updates.
            lock (_sync) return new List<MonState>(_states);
        }

        public void Dispose() { Stop(); }

        private void Worker()
        {
            using (Ping ping = new Ping())
            {
                while (!Stopped)
                {
                    // Due entries are picked under the lock and pinged outside it, so SetHosts and
                    // Snapshot are not held up by slow pings.
                    List<MonState> due = new List<MonState>();
                    DateTime now = DateTime.Now;
                    lock (_sync)
                    {
                        for (int i = 0; i < _states.Count; i++)
                        {
                            MonState st = _states[i];
                            if (st.Host.Enabled && st.NextDue <= now) due.Add(st);
                        }
                    }

                    for (int i = 0; i < due.Count && !Stopped; i++)
                    {
                        MonState st = due[i];
                        // The timeout is 90% of the interval, clamped to 500–4000 ms. An interval
                        // of 2 s gives 1800 ms, 10 s gives 4000 ms, and 0 s gives 500 ms.
                        int timeout = Math.Min(4000, st.Host.IntervalSec * 900);  // меньше интервала, чтобы не перекрывались
                        if (timeout < 500) timeout = 500;
                        double rtt = -1;
                        try
                        {
                            PingReply r = ping.Send(st.Host.Host, timeout);
                            if (r != null && r.Status == IPStatus.Success) rtt = r.RoundtripTime;
                        }
                        catch { }
                        // A ping that outlasted Stop's wait is not counted.
                        if (_thread != Thread.CurrentThread) break;

                        bool notifyDown = false, notifyUp = false;
                        lock (_sync)
                        {
                            st.Sent++;
                            st.Last = rtt;
                            if (rtt >= 0)
                            {
                                st.Recv++;
                                st.Sum += (long)rtt;
                                st.Avg = (double)st.Sum / st.Recv;
                                st.Fails = 0;
                                if (!st.Up)
                                {
                                    st.Up = true;
                                    notifyUp = true;
                                }
                            }
                            else
                            {
                                st.Fails++;
                                // Down is reported once, when failures reach the threshold while
                                // the host counts as up. With threshold 3, the third miss in a row
                                // raises HostDown and later misses raise nothing. Because Up
                                // starts true, a host that never answers still gets HostDown, and
                                // HostUp only follows an earlier down.
                                if (st.Up && st.Fails >= _threshold)
                                {
                                    st.Up = false;
                                    notifyDown = true;
                                }
                            }
                            // The next ping is timed from after this one finished, so slow replies
                            // push the schedule later.
                            st.NextDue = DateTime.Now.AddSeconds(st.Host.IntervalSec);
                        }
                        // Events are raised on the worker thread after leaving _sync.
                        if (notifyUp) { Action<MonitorHost> up = HostUp; if (up != null) up(st.Host); }
                        if (notifyDown) { Action<MonitorHost> dn = HostDown; if (dn != null) dn(st.Host); }
                    }

                    // пауза ~400 мс шагами по 50 мс, с проверкой флага остановки
                    for (int waited = 0; !Stopped && waited < 400; waited += 50)
                        Thread.Sleep(50);
                }
            }
        }
    }
}
