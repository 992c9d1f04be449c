/*
 * Entry point of a Windows Forms app. It reads command-line switches and then does one of these:
 * prints version or help, runs a self-test mode that reports through its exit code, runs an
 * update-apply routine, or starts the main window. A normal start enforces one instance per
 * session with a named mutex. A second launch signals a named auto-reset event, tries to bring the
 * other process's window forward, and exits. The first instance creates that event and starts a
 * background thread that waits on it and has the form show itself. The mutex handle is kept in a
 * static field so the two public helpers can release and retake it, and ElevRestart lets a
 * relaunched instance wait for the outgoing one.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace NorvaNex
{
    internal static class Program
    {
        /// <summary>
        /// Both names use the Local\ prefix, so they only clash within the current session; a
        /// --mutexprobe run appends ".probe" to each so it never meets a real instance's mutex or
        /// event.
        /// </summary>
        private const string SingleMutexName = @"Local\BgAlvario_SingleInstance";
        private const string ShowEventName = @"Local\BgAlvario_ShowMe";
        /// <summary>
        /// SetForegroundWindow raises another instance's main window; AttachConsole(-1) attaches to
        /// the parent process's console so Console output from this windowed executable appears in
        /// the terminal that launched it.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Stays null if the mutex constructor threw; both helpers below then do nothing.
        /// </summary>
        private static Mutex singleMutex = null;
        private static EventWaitHandle showEvent = null;

        /// <summary>
        /// Any exception is swallowed, including the one ReleaseMutex throws when the calling
        /// thread does not own the mutex, so an extra call has no effect.
        /// </summary>
        public static void ReleaseSingleInstance()
        {
            try { if (singleMutex != null) singleMutex.ReleaseMutex(); } catch { }
        }

        /// <summary>
        /// WaitOne(0) tries to take ownership without blocking; its result is discarded, so the
        /// caller cannot tell whether ownership was obtained.
        /// </summary>
        public static void AcquireSingleInstance()
        {
            try { if (singleMutex != null) singleMutex.WaitOne(0); } catch { }
        }

        /// <summary>
        /// Set by --elevated or /elevated; in Main it makes a launch that finds the mutex taken
        /// wait up to 15 s for it instead of exiting at once.
        /// </summary>
        public static bool ElevRestart = false;

        /// <summary>
        /// Each --mutexprobe run appends one outcome line here: busy-exit, waited-ok or
        /// owned-fresh.
        /// </summary>
        private static string MutexProbePath()
        {
            return Path.Combine(Path.GetTempPath(), "bg_mutexprobe.txt");
        }

        private static Icon cachedIcon = null;
        /// <summary>
        /// Tries the icon associated with the running executable first, then the stock application
        /// icon. The result is cached, and later calls return that same object. If both attempts
        /// fail the method returns null, and the next call retries.
        /// </summary>
        public static Icon AppIcon()
        {
            if (cachedIcon == null)
            {
                try { cachedIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { cachedIcon = null; }
                if (cachedIcon == null)
                {
                    try { cachedIcon = SystemIcons.Application; }
                    catch { cachedIcon = null; }
                }
            }
            return cachedIcon;
        }

        /// <summary>
        /// Tallies for RunSelfTest; they are never reset.
        /// </summary>
        private static int green = 0, red = 0;
        private static void Check(string name, bool ok)
        {
            if (ok) { green++; Console.WriteLine("PASS " + name); }
            else { red++; Console.WriteLine("FAIL " + name); }
        }

        /// <summary>
        /// Runs quick checks of parsing and helper routines and prints PASS or FAIL for each. It
        /// returns the failure count, which Main turns into exit code 0 or 1. An exception escaping
        /// the outer try counts as one extra failure and skips all remaining checks.
        /// </summary>
        private static int RunSelfTest()
        {
            try
            {
                Check("ver-cmp-newer", AppUpdater.CompareVersions("2.0.0", "1.9.9") == 1);
                Check("ver-cmp-equal", AppUpdater.CompareVersions("2.0.0", "2.0.0") == 0);
                Check("ver-cmp-older", AppUpdater.CompareVersions("1.2.0", "2.0.0") == -1);
                Check("extract-v", AppUpdater.ExtractVersion("v2.0.1\nchangelog") == "2.0.1");
                Check("extract-garbage", AppUpdater.ExtractVersion("<html>error") == "");
                Check("norm-full-ip", NetDiag.NormalizeIp("10.130.6.33") == "33");
                Check("norm-short-ip", NetDiag.NormalizeIp("33") == "33");
                CabinetInfo c = NetDiag.ParseCabinetRaw("Иванов [Ленина 1] 01.09.2026-01.10.2026 ");
                Check("cab-to", c.To == "01.10.2026");
                Check("cab-name", c.Name.Contains("Иванов"));
                CabinetInfo cu = NetDiag.ParseCabinetRaw("Безлимит ∞");
                Check("cab-unlim", cu.To == "∞");
                var vj = AppUpdater.ParseVersionJson("{\"version\":\"2.0.0\",\"url\":\"https://seldelor.alvario.ru/netdiag/seldelor.alvario.ru.exe\",\"changelog\":\"x\"}");
                Check("vjson", vj.Version == "2.0.0" && vj.Url.EndsWith("seldelor.alvario.ru.exe"));
                Check("fa-font", FaFont.Family() != null);
                // The ping and trace checks send real packets to loopback, so they depend on the
                // local network stack rather than on parsing alone.
                var ping = NetDiag.PingHost("127.0.0.1", 2000);
                Check("ping-localhost", ping.HasValue);
                var hops = NetDiag.TraceRoute("127.0.0.1", 5, 1000, 2);
                Check("mtr-localhost", hops.Count > 0 && hops[0].Address == "127.0.0.1" && hops[0].Recv > 0);
                Check("mtr-fmt", NetDiag.FormatTraceLine(hops[0]).Contains("127.0.0.1") && NetDiag.FormatTraceLine(hops[0]).Contains("%"));
                Check("strip-html", NetDiag.StripHtml("<b>включен.</b>") == "включ\u0435н.");
                // These three pin the debounce: force=true is allowed with equal timestamps, a
                // second timestamp 30 s later is refused, and one 61 s later is allowed.
                Check("upd-force", AppUpdater.UpdateCheckAllowed(DateTime.UtcNow, DateTime.UtcNow, true));
                Check("upd-debounce", !AppUpdater.UpdateCheckAllowed(DateTime.UtcNow, DateTime.UtcNow.AddSeconds(30), false));
                Check("upd-debounce-ok", AppUpdater.UpdateCheckAllowed(DateTime.UtcNow, DateTime.UtcNow.AddSeconds(61), false));
                var st1 = NetDiag.ParseInetStatusJson("{\"ok\":false,\"message\":\"Неверный пароль.\"}");
                Check("status-auth-err", st1.State == "auth_error");
                var st2 = NetDiag.ParseInetStatusJson("{\"ok\":true,\"html\":\"<span>Интернет для клиента включен.</span>\"}");
                Check("status-on", st2.State == "on");
                var tr1 = MainForm.ParseTokenResponse("{\"ok\":true,\"url\":\"https:\\/\\/seldelor.alvario.ru\\/?auth_token=abc123\"}");
                Check("token-ok", tr1.Ok && tr1.Url == "https://seldelor.alvario.ru/?auth_token=abc123");
                var tr2 = MainForm.ParseTokenResponse("{\"ok\":false,\"message\":\"Неверный IP\"}");
                Check("token-err", !tr2.Ok && tr2.Message.Contains("Неверный"));
                // 403 JSON error body must NOT be swallowed as network error
                try
                {
                    // A one-shot HTTP server on loopback port 8891. The listener is handed to a
                    // thread-pool item as its state; that item accepts a single connection and
                    // answers it with a canned 403 carrying a JSON body. If the port is already
                    // taken, Start throws and the outer catch records the check as failed.
                    TcpListener tl = new TcpListener(IPAddress.Loopback, 8891);
                    tl.Start();
                    ThreadPool.QueueUserWorkItem(delegate(object o)
                    {
                        try
                        {
                            using (TcpClient cl = ((TcpListener)o).AcceptTcpClient())
                            using (NetworkStream ns = cl.GetStream())
                            {
                                byte[] junk = new byte[4096];
                                // Consumes the request with a single read of up to 4096 bytes,
                                // without parsing it, before replying; read errors are ignored.
                                try { ns.Read(junk, 0, junk.Length); } catch { }
                                string body = "{\"ok\":false,\"message\":\"Неверный пароль.\"}";
                                // Content-Length must count UTF-8 bytes, not characters, because
                                // the body holds Cyrillic text at two bytes per letter; using the
                                // string length would make the client stop reading partway through
                                // the body.
                                string resp = "HTTP/1.1 403 Forbidden\r\nContent-Type: application/json\r\nContent-Length: " +
                                              System.Text.Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body;
                                byte[] rb = System.Text.Encoding.UTF8.GetBytes(resp);
                                ns.Write(rb, 0, rb.Length);
                            }
                        }
                        catch { }
                    }, tl);
                    string err;
                    // Only the out error string is inspected; the return value is ignored.
                    NetDiag.FetchInetStatus("http://127.0.0.1:8891", "6", "0000", out err);
                    // The listener is stopped only after the fetch returns, so the single accept
                    // above has already been served or has failed.
                    try { tl.Stop(); } catch { }
                    Check("status-403-auth", err == "auth_error");
                }
                catch { Check("status-403-auth", false); }
            }
            catch (Exception ex) { red++; Console.WriteLine("FAIL exception: " + ex.Message); }
            Console.WriteLine(green + " passed, " + red + " failed");
            return red;
        }

        /// <summary>
        /// Cleared at the start of each WebView2 test and then appended to line by line; every line
        /// is also echoed to the console.
        /// </summary>
        private static string Wv2TestLog = Path.Combine(Path.GetTempPath(), "bg_wv2test.txt");
        private static void WriteWv2Log(string s)
        {
            try { File.AppendAllText(Wv2TestLog, s + "\r\n", System.Text.Encoding.UTF8); } catch { }
            try { Console.WriteLine(s); } catch { }
        }

        /// <summary>
        /// Exit code 2 if Wv2.Init fails, otherwise the navigation test's code.
        /// </summary>
        private static int Wv2SelfTest()
        {
            try { File.WriteAllText(Wv2TestLog, "", System.Text.Encoding.UTF8); } catch { }
            bool ok = Wv2.Init();
            WriteWv2Log("wv2 init=" + ok + " err=" + Wv2.Error);
            if (!ok) return 2;
            return Wv2NavigationSelfTest();
        }

        /// <summary>
        /// Exit codes: 0 means the measure script returned ok; 2 means environment setup threw; 3
        /// means navigation failed; 4 means the script returned anything else; 5 means the script
        /// threw; 6 means the 60 s watchdog fired; 7 means form setup or the message loop threw. 9
        /// remains only if the loop ends without any handler setting a code.
        /// </summary>
        private static int Wv2NavigationSelfTest()
        {
            int code = 9;
            try
            {
                Form host = new Form();
                host.ShowInTaskbar = false;
                host.StartPosition = FormStartPosition.Manual;
                // Placed far off-screen and kept out of the taskbar so the form gets a real window
                // and raises Shown without being visible.
                host.Location = new Point(-32000, -32000);
                host.Size = new Size(1024, 768);
                Microsoft.Web.WebView2.WinForms.WebView2 wv = new Microsoft.Web.WebView2.WinForms.WebView2();
                wv.Dock = DockStyle.Fill;
                host.Controls.Add(wv);
                // A WinForms timer ticks on the UI thread, so the watchdog can end the message
                // loop safely from there.
                System.Windows.Forms.Timer wd = new System.Windows.Forms.Timer();
                wd.Interval = 60000;
                wd.Tick += delegate
                {
                    WriteWv2Log("wv2 TIMEOUT");
                    code = 6;
                    Application.Exit();
                };
                wd.Start();
                // Work starts from Shown, which runs inside the message loop started by
                // Application.Run; each await returns control to that loop until the result
                // arrives.
                host.Shown += async delegate
                {
                    try
                    {
                        // Uses its own user data folder under LocalApplicationData; the null
                        // browser folder makes CreateAsync use the installed WebView2 runtime.
                        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalreLix", "EBWebView");
                        var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, folder, null);
                        await wv.EnsureCoreWebView2Async(env);
                        WriteWv2Log("wv2 environment OK");
                        // Subscribed before Navigate so the first completion is caught; whatever
                        // its outcome, this handler ends the message loop.
                        wv.CoreWebView2.NavigationCompleted += async delegate(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
                        {
                            WriteWv2Log("wv2 nav ok=" + e.IsSuccess + " status=" + e.WebErrorStatus);
                            if (!e.IsSuccess) { code = 3; Application.Exit(); return; }
                            try
                            {
                                string title = await wv.CoreWebView2.ExecuteScriptAsync("document.title");
                                WriteWv2Log("wv2 title=" + title);
                                // ExecuteScriptAsync returns the result JSON-encoded, so a script
                                // string ok arrives as "\"ok\"" with its quotes, which is what the
                                // comparison expects.
                                string m = await wv.CoreWebView2.ExecuteScriptAsync(SpeedTab.MeasureJs);
                                WriteWv2Log("wv2 measure=" + m);
                                code = (m == "\"ok\"") ? 0 : 4;
                            }
                            catch (Exception jsEx) { WriteWv2Log("wv2 js EX " + jsEx.Message); code = 5; }
                            Application.Exit();
                        };
                        // The target is an external web page, so this test also needs internet
                        // access.
                        wv.CoreWebView2.Navigate("https://yandex.ru/internet");
                    }
                    catch (Exception ex) { WriteWv2Log("wv2 EX " + ex); code = 2; Application.Exit(); }
                };
                Application.Run(host);
                // The watchdog is stopped once the loop has returned, so it cannot set a code
                // afterwards.
                wd.Stop();
            }
            catch (Exception ex) { WriteWv2Log("wv2 outer EX " + ex.Message); code = 7; }
            WriteWv2Log("wv2 test code=" + code);
            return code;
        }

        /// <summary>
        /// Shows the main form off-screen, captures it to a PNG in the temp folder after 4 s, then
        /// closes it. Exit codes: 0 means saved; 13 means the capture threw; 14 means the 30 s
        /// watchdog fired; 15 means setup threw. 12 remains only if the loop ends some other way.
        /// </summary>
        private static int UiSelfTest()
        {
            string outPath = Path.Combine(Path.GetTempPath(), "bg_uitest.png");
            string logPath = Path.Combine(Path.GetTempPath(), "bg_uitest.txt");
            Action<string> log = delegate(string s) { try { File.AppendAllText(logPath, s + "\r\n", System.Text.Encoding.UTF8); } catch { } try { Console.WriteLine(s); } catch { } };
            try { File.WriteAllText(logPath, "", System.Text.Encoding.UTF8); } catch { }
            // Deletes any previous screenshot so a stale file cannot pass for this run's output.
            try { File.Delete(outPath); } catch { }
            int rc = 12;
            try
            {
                // false is the same minimized flag Main passes from /minimized, so the form starts
                // in its normal shown state.
                MainForm f = new MainForm(false);
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-40000, -40000);
                f.Show();
                log("ui: form " + f.Width + "x" + f.Height);
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                t.Interval = 4000;
                t.Tick += delegate
                {
                    // The timer is stopped first so the capture runs only once.
                    t.Stop();
                    try
                    {
                        using (Bitmap bmp = new Bitmap(f.Width, f.Height))
                        {
                            f.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        rc = 0; log("ui: saved " + outPath);
                    }
                    catch (Exception ex) { log("ui: EX " + ex.Message); rc = 13; }
                    // If ForceClose throws, Application.Exit still ends the message loop so the
                    // test returns.
                    try { f.ForceClose(); } catch { Application.Exit(); }
                };
                t.Start();
                System.Windows.Forms.Timer wd = new System.Windows.Forms.Timer();
                wd.Interval = 30000;
                wd.Tick += delegate
                {
                    wd.Stop();
                    log("ui: TIMEOUT");
                    rc = 14;
                    try { f.ForceClose(); } catch { Application.Exit(); }
                };
                wd.Start();
                Application.Run(f);
                t.Stop(); wd.Stop();
            }
            catch (Exception ex) { log("ui: outer EX " + ex); rc = 15; }
            log("ui test code=" + rc);
            return rc;
        }

        /// <summary>
        /// Embeds the network manager form as a child control inside a tab page, as it would sit in
        /// a host window. After 5 s the test calls PrepareShutdown and exits. Exit codes: 0 means
        /// shutdown succeeded; 10 means shutdown threw; 11 means the 30 s watchdog fired; 8 means
        /// setup threw. 9 remains only if the loop ends some other way.
        /// </summary>
        private static int NetSelfTest()
        {
            string logPath = Path.Combine(Path.GetTempPath(), "bg_nettest.txt");
            Action<string> log = delegate(string s) { try { File.AppendAllText(logPath, s + "\r\n", System.Text.Encoding.UTF8); } catch { } try { Console.WriteLine(s); } catch { } };
            try { File.WriteAllText(logPath, "", System.Text.Encoding.UTF8); } catch { }
            try
            {
                Form host = new Form();
                host.ShowInTaskbar = false;
                host.StartPosition = FormStartPosition.Manual;
                host.Location = new Point(-32000, -32000);
                host.Size = new Size(652, 780);
                TabControl tabs = new TabControl();
                tabs.Dock = DockStyle.Fill;
                host.Controls.Add(tabs);
                TabPage tp = new TabPage("Сеть");
                tabs.TabPages.Add(tp);
                NetManager.MainForm nm = new NetManager.MainForm(false, false, true);
                // A Form can be added to another control's Controls collection only when TopLevel
                // is false; adding a top-level form throws ArgumentException.
                nm.TopLevel = false;
                nm.FormBorderStyle = FormBorderStyle.None;
                nm.StartPosition = FormStartPosition.Manual;
                tp.Controls.Add(nm);
                nm.Show();
                log("net-embed: created " + nm.Width + "x" + nm.Height);
                int rc = 9;
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                t.Interval = 5000;
                t.Tick += delegate
                {
                    t.Stop();
                    try { nm.PrepareShutdown(); rc = 0; }
                    catch (Exception ex) { log("net-embed: shutdown EX " + ex.Message); rc = 10; }
                    Application.Exit();
                };
                t.Start();
                System.Windows.Forms.Timer wd = new System.Windows.Forms.Timer();
                wd.Interval = 30000;
                wd.Tick += delegate { wd.Stop(); rc = 11; Application.Exit(); };
                wd.Start();
                Application.Run(host);
                t.Stop(); wd.Stop();
                log("net-embed test code=" + rc);
                return rc;
            }
            catch (Exception ex) { log("net-embed EX " + ex); log("net-embed test code=8"); return 8; }
        }

        /// <summary>
        /// WinForms and the COM-based WebView2 control need the main thread in a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            bool minimized = false;
            bool mutexProbe = false;
            // Switches are trimmed, lowercased and handled in order. The first one that ends the
            // process wins, and anything after it is ignored. Flags such as --elevated or
            // /minimized therefore count only if they come before it. The terminal switches return
            // before the mutex is created, so they run even while another instance is open.
            foreach (var a in args)
            {
                var k = a.Trim().ToLowerInvariant();
                if (k == "--mutexprobe") mutexProbe = true;
                if (k == "--elevated" || k == "/elevated") ElevRestart = true;
                if (k == "--version" || k == "/version" || k == "-v" || k == "--v")
                {
                    AttachConsole(-1);
                    Console.WriteLine("bg.alvario.ru " + AppUpdater.CurrentVersion);
                    return;
                }
                if (k == "--help" || k == "/help" || k == "-h" || k == "/?")
                {
                    AttachConsole(-1);
                    Console.WriteLine("bg.alvario.ru " + AppUpdater.CurrentVersion);
                    Console.WriteLine("Usage: bg.alvario.ru.exe [/minimized] [--version] [--selftest]");
                    return;
                }
                if (k == "--selftest" || k == "/selftest")
                {
                    AttachConsole(-1);
                    int fails = RunSelfTest();
                    // Environment.Exit sets the process exit code and ends the process, so the
                    // return after it is never reached.
                    Environment.Exit(fails == 0 ? 0 : 1);
                    return;
                }
                if (k == "--wv2test" || k == "/wv2test")
                {
                    AttachConsole(-1);
                    int rc = Wv2SelfTest();
                    Environment.Exit(rc);
                    return;
                }
                if (k == "--nettest" || k == "/nettest")
                {
                    AttachConsole(-1);
                    int rc = NetSelfTest();
                    Environment.Exit(rc);
                    return;
                }
                if (k == "--uitest" || k == "/uitest")
                {
                    AttachConsole(-1);
                    int rc = UiSelfTest();
                    Environment.Exit(rc);
                    return;
                }
                // Receives the whole argument list. rc starts at 1 but is replaced by the
                // routine's result, and any exception it throws becomes exit code 4.
                if (k == "--apply-update")
                {
                    int rc = 1;
                    try { rc = AppUpdater.RunApplyUpdate(args); } catch { rc = 4; }
                    Environment.Exit(rc);
                    return;
                }
                if (k == "/minimized" || k == "--minimized" || k == "-minimized" || k == "/min") minimized = true;
            }
            string mutexName = mutexProbe ? @"Local\BgAlvario_SingleInstance.probe" : SingleMutexName;
            string eventName = mutexProbe ? @"Local\BgAlvario_ShowMe.probe" : ShowEventName;
            bool createdNew = true;
            // Requests ownership at creation. createdNew is false when the mutex already existed,
            // and this thread then does not own it. If the constructor throws, startup continues
            // as a first instance with no mutex, so no other launch is blocked this run.
            try { singleMutex = new Mutex(true, mutexName, out createdNew); }
            catch { createdNew = true; singleMutex = null; }
            if (!createdNew)
            {
                // Mutex may still be held for a few seconds by the outgoing instance right
                // after an elevation restart - wait up to 15s instead of silently exiting.
                bool owned = false;
                if (ElevRestart && singleMutex != null)
                {
                    // AbandonedMutexException means the previous owner ended without releasing;
                    // ownership is still granted, so it is counted as owned.
                    try { owned = singleMutex.WaitOne(15000); }
                    catch (AbandonedMutexException) { owned = true; }
                    catch { owned = false; }
                }
                // Still not owned: the other instance is asked to show itself in two ways. The
                // named event is signalled, and SetForegroundWindow is called on every other
                // process with this process name that has a main window.
                if (!owned)
                {
                    if (mutexProbe) { try { File.AppendAllText(MutexProbePath(), "busy-exit\r\n", System.Text.Encoding.UTF8); } catch { } }
                    try
                    {
                        // OpenExisting throws if no instance created the event; that is swallowed
                        // and the window fallback still runs.
                        using (var evh = EventWaitHandle.OpenExisting(eventName))
                        {
                            try { evh.Set(); } catch { }
                        }
                    }
                    catch { }
                    try
                    {
                        using (var me = Process.GetCurrentProcess())
                        {
                            foreach (var p in Process.GetProcessesByName(me.ProcessName))
                            {
                                if (p.Id != me.Id)
                                {
                                    try
                                    {
                                        var h = p.MainWindowHandle;
                                        if (h != IntPtr.Zero) SetForegroundWindow(h);
                                    }
                                    catch { }
                                    try { p.Dispose(); } catch { }
                                }
                            }
                        }
                    }
                    catch { }
                    return;
                }
            }
            // A probe run records its outcome and keeps the mutex for 6 s, during which another
            // probe finds it taken. It then returns without showing any UI.
            if (mutexProbe)
            {
                try { File.AppendAllText(MutexProbePath(), (ElevRestart ? "waited-ok" : "owned-fresh") + "\r\n", System.Text.Encoding.UTF8); } catch { }
                try { Thread.Sleep(6000); } catch { }
                // SingleInstance mutex intentionally kept until exit.
                return;
            }
            bool createdNewEvt;
            // Auto-reset means each Set releases one waiting call and resets, so each second
            // launch causes one show. If creation fails, no listener thread starts and later
            // launches rely only on the SetForegroundWindow fallback.
            try { showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out createdNewEvt); }
            catch { showEvent = null; }

            // With no default proxy, WebRequest-based calls connect directly instead of using the
            // system proxy settings.
            try { WebRequest.DefaultWebProxy = null; } catch { }
            // The result is ignored here, and any exception is swallowed so startup continues.
            try { Wv2.Init(); } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm(minimized);
            if (showEvent != null)
            {
                 // The local copy is what the listener thread captures.
                 EventWaitHandle ev = showEvent;
                (new Thread(delegate()
                {
                    // Loops for the life of the process and ends only if WaitOne throws. As a
                    // background thread it does not keep the process alive once Application.Run
                    // returns.
                    while (true)
                    {
                        try { ev.WaitOne(); } catch { break; }
                        try
                        {
                            // BeginInvoke runs OnTrayShow on the UI thread without blocking this
                            // thread. A failed call, for example before the form has a handle, is
                            // dropped and the loop waits for the next signal.
                            form.BeginInvoke((MethodInvoker)delegate { form.OnTrayShow(); });
                        }
                        catch { }
                    }
                }) { IsBackground = true }).Start();
            }
            // The mutex taken above stays owned by this thread while the form's message loop runs.
            Application.Run(form);
        }
    }
}
