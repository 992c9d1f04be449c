/*
 * Builds the speed tab: a toolbar, a host panel and a status line. On first selection it lazily
 * creates an embedded WebView2 browser and navigates it to a fixed speed-test page. After the
 * first successful load, it injects MeasureJs to press the page's measure button. OnSelected
 * depends on Wv2.Init having already succeeded and passes control to Ensure. Ensure attaches the
 * navigation, new-window and permission handlers, which then drive the status text. The starting
 * flag prevents overlapping initialisation, and autoRan limits the automatic click to one.
 * SetStatus marshals every status update onto the label's UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NorvaNex
{
    /// <summary>
    /// Вкладка «Скорость» — встроенный браузер Microsoft Edge WebView2 прямо в окне программы.
    /// Открывается страница замера скорости от Яндекса; окно браузера НЕ открывается.
    /// </summary>
    internal class SpeedTab
    {
        /// <summary>
        /// Used both for the embedded navigation and for OpenExternal.
        /// </summary>
        private const string PageUrl = "https://yandex.ru/internet";

        private static readonly Color ColBg = Color.FromArgb(245, 247, 250);
        private static readonly Color ColPanel = Color.White;
        private static readonly Color ColAccent = Color.FromArgb(46, 125, 50);
        private static readonly Color ColBlue = Color.FromArgb(33, 115, 185);
        private static readonly Color ColGray = Color.FromArgb(120, 130, 140);
        private static readonly Color ColTextLight = Color.FromArgb(108, 117, 125);
        private static readonly Font FontBold = new Font("Segoe UI", 9, FontStyle.Bold);
        private static readonly Font FontSmall = new Font("Segoe UI", 8, FontStyle.Regular);

        private TabPage page;
        private Panel host;
        private WebView2 web;
        private Label lblStatus;
        private Button btnRun, btnRefresh, btnOpen;
        /// <summary>
        /// starting is true only while Ensure is between its first await and its finally block;
        /// autoRan becomes true once the first successful navigation has triggered the automatic
        /// measurement.
        /// </summary>
        private bool starting;
        private bool autoRan;

        public TabPage Page { get { return page; } }

        public SpeedTab()
        {
            page = new TabPage("Скорость");
            page.BackColor = ColPanel;
            page.Padding = new Padding(0);

            // The Fill panel is added before the bottom label and top bar, so it receives only the
            // space those docked controls leave.
            host = new Panel();
            host.Dock = DockStyle.Fill;
            host.BackColor = ColPanel;
            page.Controls.Add(host);

            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Bottom;
            lblStatus.Height = 26;
            lblStatus.BackColor = ColBg;
            lblStatus.ForeColor = ColTextLight;
            lblStatus.Font = FontSmall;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.Padding = new Padding(10, 0, 10, 0);
            lblStatus.Text = "Замер скорости Яндекса — встроенный браузер, окно браузера не открывается.";
            page.Controls.Add(lblStatus);

            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = 44;
            bar.BackColor = ColBg;
            page.Controls.Add(bar);

            btnRun = MakeButton("Измерить", ColAccent, 10, 8, 120, 28, bar);
            btnRun.Click += delegate { RunMeasure(); };
            btnRefresh = MakeButton("Обновить", ColBlue, 140, 8, 110, 28, bar);
            btnRefresh.Click += delegate { Reload(); };
            btnOpen = MakeButton("Открыть в браузере", ColGray, 260, 8, 180, 28, bar);
            btnOpen.Click += delegate { OpenExternal(); };

            // Run and Refresh stay disabled until Ensure has a working browser; Open stays enabled
            // so the page can always be opened outside the program.
            btnRun.Enabled = false;
            btnRefresh.Enabled = false;
        }

        public void OnSelected()
        {
            // Ready becomes true only after an earlier Wv2.Init call succeeds, so without that
            // call this branch stops here and shows Wv2.Error or a generic reason.
            if (!Wv2.Ready)
            {
                SetStatus("Встроенный браузер недоступен: " +
                          (Wv2.Error.Length > 0 ? Wv2.Error : "не удалось подготовить файлы"));
                btnOpen.Enabled = true;
                return;
            }
            Ensure();
        }

        /// <summary>Создаёт браузер (если его ещё нет) и открывает страницу.</summary>
        private async void Ensure()
        {
            // Because an async void method returns to its caller at the first await, repeated tab
            // selections or button clicks can re-enter while the first call is still waiting;
            // these two checks make those calls no-ops.
            if (web != null && web.CoreWebView2 != null) return;
            if (starting) return;
            starting = true;
            try
            {
                // Init runs its work once and caches the result, so this call returns the stored
                // outcome when OnSelected already triggered it.
                if (!Wv2.Init())
                {
                    Fail("встроенный браузер недоступен: " + Wv2.Error);
                    return;
                }
                // The control is reused when a previous attempt created it but failed to
                // initialise its core, so a retry does not add a second browser to the panel.
                if (web == null)
                {
                    web = new WebView2();
                    web.Dock = DockStyle.Fill;
                    web.BackColor = ColPanel;
                    host.Controls.Add(web);
                }
                SetStatus("Готовлю встроенный браузер…");

                // Профиль данных браузера — в своей папке в LocalAppData.
                string userData = Path.Combine(Environment.GetFolderPath(
                                      Environment.SpecialFolder.LocalApplicationData), "JalreLix", "EBWebView");
                // Passing null as the browser folder uses the installed WebView2 runtime; userData
                // keeps this program's cookies and cache in its own LocalAppData folder.
                var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                await web.EnsureCoreWebView2Async(env);
                // Handlers are attached only after the core exists, and the early return at the
                // top of Ensure keeps them from being attached twice.
                web.CoreWebView2.NavigationCompleted += OnNavCompleted;
                web.CoreWebView2.NewWindowRequested += OnNewWindow;
                web.CoreWebView2.PermissionRequested += OnPermission;

                btnRun.Enabled = true;
                btnRefresh.Enabled = true;
                SetStatus("Открываю yandex.ru/internet…");
                web.CoreWebView2.Navigate(PageUrl);
            }
            catch (Exception e)
            {
                Fail(Describe(e));
            }
            finally
            {
                // Clearing the flag in finally lets a later selection or button press retry after
                // a failure.
                starting = false;
            }
        }

        /// <summary>
        /// Fires after every navigation, including reloads and links followed inside the page.
        /// Exceptions are caught here because an async void handler cannot report them to its
        /// caller.
        /// </summary>
        private async void OnNavCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                if (!e.IsSuccess)
                {
                    SetStatus("Не удалось загрузить страницу (" + e.WebErrorStatus + ") — проверьте подключение к интернету.");
                    return;
                }
                if (autoRan)
                {
                    SetStatus("Готово. Нажмите «Измерить», чтобы проверить скорость.");
                    return;
                }
                // The flag is set before the await so that a second navigation finishing during
                // the script call does not click the button again.
                autoRan = true;
                string r = await web.CoreWebView2.ExecuteScriptAsync(MeasureJs);
                // r приходит JSON-строкой ("\"ok\"" или "\"not-found\"").
                // Any other result, including "not-found" or an "err:" text from the script,
                // leaves the measurement to the user.
                if (r == "\"ok\"")
                    SetStatus("Замер скорости запущен — результат появится на странице.");
                else
                    SetStatus("Страница открыта. Нажмите «Измерить», чтобы проверить скорость.");
            }
            catch (Exception ex)
            {
                SetStatus(Describe(ex));
            }
        }

        /// <summary>
        /// Setting Handled suppresses the popup window, and e.Uri is loaded in the existing view
        /// instead; failures are ignored.
        /// </summary>
        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Ссылки, открывающие новое окно, уходят в тот же встроенный браузер,
            // а не в отдельное окно.
            try { e.Handled = true; web.CoreWebView2.Navigate(e.Uri); } catch { }
        }

        /// <summary>
        /// Only clipboard reading is allowed; every other request, such as camera or location, is
        /// answered with Deny.
        /// </summary>
        private void OnPermission(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            try
            {
                // Разрешаем только чтение буфера обмена, остальное запрещаем.
                if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                    e.State = CoreWebView2PermissionState.Allow;
                else
                    e.State = CoreWebView2PermissionState.Deny;
            }
            catch { }
        }

        /// <summary>
        /// Runs the same MeasureJs as the first-load path. The script first looks for a button or
        /// link whose whole text matches the exact pattern. If none matches, it takes the first
        /// element under 40 characters that matches the looser pattern. ExecuteScriptAsync returns
        /// the script's result JSON-encoded, so success arrives as the quoted string compared here.
        /// </summary>
        private async void RunMeasure()
        {
            // If the browser is not ready yet, this triggers initialisation instead of measuring;
            // the user has to press the button again once the page has loaded.
            if (web == null || web.CoreWebView2 == null) { SetStatus("Страница ещё не открыта — подождите…"); Ensure(); return; }
            try
            {
                SetStatus("Запускаю замер…");
                string r = await web.CoreWebView2.ExecuteScriptAsync(MeasureJs);
                if (r == "\"ok\"")
                    SetStatus("Замер скорости запущен — смотрите результат на странице.");
                else
                    SetStatus("Кнопка измерения не найдена — нажмите «Измерить» прямо на странице.");
            }
            catch (Exception e)
            {
                SetStatus(Describe(e));
            }
        }

        private void Reload()
        {
            // Reload also falls back to Ensure when there is no browser yet; a successful reload
            // raises OnNavCompleted, which now only shows the hint because autoRan is set.
            if (web == null || web.CoreWebView2 == null) { Ensure(); return; }
            try { web.CoreWebView2.Reload(); }
            catch (Exception e) { SetStatus(Describe(e)); }
        }

        /// <summary>
        /// The address is handed to the operating system; any failure is shown in the status line
        /// instead of being thrown.
        /// </summary>
        private void OpenExternal()
        {
            try { Process.Start(PageUrl); }
            catch (Exception e) { SetStatus("Не открылось: " + e.Message); }
        }

        /// <summary>
        /// Leaves only the external-open button active, since Run and Refresh need a working
        /// embedded browser.
        /// </summary>
        private void Fail(string msg)
        {
            SetStatus("Ошибка: " + msg + "  ·  страницу можно открыть во внешнем браузере");
            btnOpen.Enabled = true;
            btnRun.Enabled = false;
            btnRefresh.Enabled = false;
        }

        /// <summary>
        /// Searches the full exception text, including inner exceptions and the stack trace, for
        /// the two file-not-found and path-not-found codes, with or without the 0x prefix.
        /// Otherwise it returns the innermost exception's message, which is usually the most
        /// specific.
        /// </summary>
        private static string Describe(Exception ex)
        {
            string s = ex.ToString();
            // 0x80070002 / 0x80070003 — не найден файл/путь: в системе не
            // установлен компонент Microsoft Edge WebView2 Runtime.
            if (s.IndexOf("0x80070002") >= 0 || s.IndexOf("0x80070003") >= 0 ||
                s.IndexOf("80070002") >= 0 || s.IndexOf("80070003") >= 0)
                return "не установлен компонент Microsoft Edge WebView2 Runtime";
            Exception x = ex;
            while (x.InnerException != null) x = x.InnerException;
            return x.Message;
        }

        /// <summary>
        /// Can be reached from non-UI threads; in that case it posts itself back through
        /// BeginInvoke and returns. The disposed check and the empty catch keep late updates during
        /// shutdown from throwing.
        /// </summary>
        private void SetStatus(string text)
        {
            try
            {
                if (lblStatus.IsDisposed) return;
                if (lblStatus.InvokeRequired) { lblStatus.BeginInvoke((MethodInvoker)delegate { SetStatus(text); }); return; }
                lblStatus.Text = text;
            }
            catch { }
        }

        /// <summary>
        /// Creates a flat, borderless button at the given absolute position inside parent; the
        /// hover and pressed colours are the base colour darkened by 10% and 20%.
        /// </summary>
        private Button MakeButton(string text, Color bg, int x, int y, int w, int h, Control parent)
        {
            Button b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = bg;
            b.ForeColor = Color.White;
            b.Font = FontBold;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Dark(bg, 0.10f);
            b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(bg, 0.20f);
            parent.Controls.Add(b);
            return b;
        }

        // Код для страницы: находит кнопку замера и нажимает её, как при ручном «Измерить».
        internal const string MeasureJs =
            "(function(){ try{" +
            "  var list=document.querySelectorAll('button,a,[role=button]');" +
            "  var exact=/^(измерить|начать проверку|проверить|начать)$/i;" +
            "  var loose=/измер|провер/i;" +
            "  var i,t,best=null;" +
            "  for(i=0;i<list.length;i++){t=(list[i].textContent||'').replace(/\\s+/g,' ').trim();if(exact.test(t)){best=list[i];break;}}" +
            "  if(!best){for(i=0;i<list.length;i++){t=(list[i].textContent||'').replace(/\\s+/g,' ').trim();if(t.length<40&&loose.test(t)){best=list[i];break;}}}" +
            "  if(best){best.click();return 'ok';}" +
            "  return 'not-found'; }" +
            "catch(e){return 'err:'+(e&&e.message?e.message:e);}})()";
    }
}
