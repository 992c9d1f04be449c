/*
 * Builds the application's main window: a tabbed form with an account ("cabinet") tab holding the
 * IP/password fields and account state, a ping-and-log tab, a speed tab and an embedded
 * network-manager tab, plus a footer and a tray icon. The constructor builds the controls, loads
 * persisted settings into them, then schedules the background work: a first ping after 5 s and
 * then every 5 minutes, an update check after 30 s and then on a 6-hour timer, and an immediate
 * cabinet refresh. Network and file work runs on pool or background threads and posts UI changes
 * back through BeginInvoke, SetLabel and SetUpd. Settings are a string dictionary from AppSettings
 * that is reloaded, changed and saved on every write. Closing only hides the window to the tray
 * unless forceExit has been set first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorvaNex
{
    /// <summary>
    /// Main window. Every field below is created by BuildUi or BuildTabsFooterAndTray, so the
    /// constructor must call those before anything reads a control.
    /// </summary>
    internal class MainForm : Form
    {
        // ===== Дизайн =====
        static readonly Color ColBg = Color.FromArgb(245, 247, 250);
        static readonly Color ColPanel = Color.White;
        static readonly Color ColAccent = Color.FromArgb(46, 125, 50);       // зелёный (сеть)
        static readonly Color ColAccentDark = Color.FromArgb(30, 100, 35);
        static readonly Color ColBlue = Color.FromArgb(33, 115, 185);        // кабинет
        static readonly Color ColBlueDark = Color.FromArgb(25, 90, 150);
        static readonly Color ColRed = Color.FromArgb(211, 47, 47);
        static readonly Color ColGray = Color.FromArgb(120, 130, 140);
        static readonly Color ColText = Color.FromArgb(33, 37, 41);
        static readonly Color ColTextLight = Color.FromArgb(108, 117, 125);
        /// <summary>
        /// Fonts and colours are static, so all controls share one instance of each.
        /// </summary>
        static readonly Font FontMain = new Font("Segoe UI", 9f, FontStyle.Regular);
        static readonly Font FontBold = new Font("Segoe UI", 9f, FontStyle.Bold);
        static readonly Font FontHeader = new Font("Segoe UI", 11f, FontStyle.Bold);
        static readonly Font FontSmall = new Font("Segoe UI", 8f, FontStyle.Regular);

        // контролы
        TextBox txtIp, txtPass;
        NumericUpDown numWarn;
        CheckBox chkAutostart, chkTray, chkStartMin;
        Label lblName, lblDate, lblLeft, lblInet, lblLastPing;
        TextBox txtLog;
        Label lblUpd;
        /// <summary>
        /// Keyed by the node strings in AppConsts.Nodes. Filled once while the ping card is built,
        /// and read only inside the delegates that OnPingTick posts to the UI thread.
        /// </summary>
        Dictionary<string, Label> pingLabels = new Dictionary<string, Label>();
        Dictionary<string, PictureBox> pingIcons = new Dictionary<string, PictureBox>();

        /// <summary>
        /// The tab order is Cabinet, Ping, Speed, Network, because the speed page and pageNet are
        /// added in BuildTabsFooterAndTray after the first two.
        /// </summary>
        TabControl tabs;
        TabPage pagePing;
        TabPage pageNet;
        SpeedTab speedTab;
        /// <summary>
        /// A second Form hosted as a child control of pageNet. It stays null if BuildNetTab fails,
        /// which is why CenterNetMgr and OnClosing test it.
        /// </summary>
        NetManager.MainForm netMgr;
        /// <summary>
        /// Makes the administrator prompt in CheckElevationHint appear at most once per run,
        /// whatever the user answers.
        /// </summary>
        bool netTabHintShown = false;

        NotifyIcon tray;
        ContextMenuStrip trayMenu;
        System.Windows.Forms.Timer pingTimer, updateTimer;
        /// <summary>
        /// Set by every real exit path before Close or Application.Exit, so that OnClosing stops
        /// turning the close into hide-to-tray.
        /// </summary>
        bool forceExit = false;
        bool trayHintShown = false;
        /// <summary>
        /// Set by CheckForUpdates before it queues its worker. Every exit path of that worker
        /// clears it, and when a prompt is shown it is cleared only after the user closes that
        /// dialog.
        /// </summary>
        bool updateChecking = false;
        /// <summary>
        /// Read by the Shown handler. Application.Run makes the form visible after the
        /// constructor's Hide, so the window has to be hidden again once it is shown.
        /// </summary>
        bool startedMinimized = false;
        /// <summary>
        /// True only if the settings file existed before LoadSettingsState saved any defaults, so a
        /// first run always opens with the window visible.
        /// </summary>
        bool settingsExisted = false;
        /// <summary>
        /// Time of the last update check, in UTC. AppUpdater.UpdateCheckAllowed uses it to decide
        /// whether a non-forced check may run.
        /// </summary>
        DateTime lastUpdateCheckUtc = DateTime.MinValue;

        /// <summary>
        /// minimized comes from the caller. The order matters: controls first, then the settings
        /// that fill them, then the log view, and only then the hide and the background work that
        /// read those controls.
        /// </summary>
        public MainForm(bool minimized)
        {
            this.startedMinimized = minimized;
            BuildUi();
            BuildTabsFooterAndTray();
            LoadSettingsState();
            RefreshLogView();
            // The window starts hidden if the caller asked for it, or if the start-minimized box
            // is ticked, the settings file already existed and Program.ElevRestart is false.
            if (minimized || (chkStartMin.Checked && settingsExisted && !Program.ElevRestart))
            {
                startedMinimized = true;
                HideToTray();
            }
            // Первый пинг — отложенно
            ThreadPool.QueueUserWorkItem(delegate(object st) {
                try { Thread.Sleep(5000); } catch { }
                try { OnPingTick(); } catch { }
            });
            pingTimer = new System.Windows.Forms.Timer();
            // 5 × 60 × 1000 = 300,000 ms. The Tick fires on the UI thread, so the blocking ping
            // and trace work is handed to the thread pool.
            pingTimer.Interval = 5 * 60 * 1000;
            pingTimer.Tick += delegate { ThreadPool.QueueUserWorkItem(delegate(object st) { try { OnPingTick(); } catch { } }); };
            pingTimer.Start();

            // Stamped now, so the deferred first check passes force = true to get past the
            // throttle that this timestamp would otherwise trigger.
            lastUpdateCheckUtc = DateTime.UtcNow;
            ThreadPool.QueueUserWorkItem(delegate(object st) {
                try { Thread.Sleep(30000); } catch { }
                try { CheckForUpdates(true); } catch { }
            });
            updateTimer = new System.Windows.Forms.Timer();
            // 6 × 60 × 60 × 1000 = 21,600,000 ms, which still fits in an int. These ticks pass
            // force = false, so UpdateCheckAllowed can still skip them.
            updateTimer.Interval = 6 * 60 * 60 * 1000;
            updateTimer.Tick += delegate { try { CheckForUpdates(false); } catch { } };
            updateTimer.Start();

            // A background thread, so it never keeps the process alive. RefreshCabinet itself
            // waits up to 10 s for the window handle before it touches any control.
            Thread t = new Thread(delegate() { try { RefreshCabinet(); } catch { } });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Creates a white panel at the given position and size inside parent. A non-empty title
        /// adds a bold label at (12, 8), so callers place their content from about y = 30. An empty
        /// title adds no label.
        /// </summary>
        Panel MakeCard(Control parent, int x, int y, int w, int h, string title)
        {
            Panel p = new Panel();
            p.Location = new Point(x, y);
            p.Size = new Size(w, h);
            p.BackColor = ColPanel;
            p.Padding = new Padding(12, 8, 12, 8);
            parent.Controls.Add(p);

            if (title.Length > 0)
            {
                Label lab = new Label();
                lab.Text = title;
                lab.Font = FontBold;
                lab.ForeColor = ColText;
                lab.Location = new Point(12, 8);
                lab.Size = new Size(w - 24, 20);
                p.Controls.Add(lab);
            }
            return p;
        }

        /// <summary>
        /// Creates a flat, borderless button in parent. Its hover and pressed colours are bg
        /// darkened by 10% and 20%, so any bg colour gets matching feedback.
        /// </summary>
        Button MakeBtn(string text, Color bg, Color fg, int x, int y, int w, int h, Control parent)
        {
            Button b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = bg;
            b.ForeColor = fg;
            b.Font = FontBold;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Dark(bg, 0.1f);
            b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(bg, 0.2f);
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Adds an 18×18 icon at x = 12 and a label at x = 34 on row y. The label is parent.Width −
        /// 46 wide (34 on the left plus a 12-pixel right margin), so the parent's width must
        /// already be set. The label starts as a dash placeholder.
        /// </summary>
        IconRow MakeRow(Control parent, char icon, Color iconColor, int y)
        {
            IconRow r = new IconRow();
            PictureBox pb = new PictureBox();
            pb.Location = new Point(12, y);
            pb.Size = new Size(18, 18);
            pb.SizeMode = PictureBoxSizeMode.CenterImage;
            parent.Controls.Add(pb);
            FaIcons.SetPicture(pb, icon, iconColor, 16);

            Label lbl = new Label();
            lbl.Font = FontMain;
            lbl.ForeColor = ColText;
            lbl.Location = new Point(34, y);
            lbl.Size = new Size(parent.Width - 46, 18);
            lbl.Text = "—";
            parent.Controls.Add(lbl);

            r.Icon = pb;
            r.Text = lbl;
            return r;
        }

        /// <summary>
        /// Builds the header and the first two tabs. The client height of 876 fits the 52-pixel
        /// header, the tabs from y = 58 to 838, and the 30-pixel footer at y = 840.
        /// </summary>
        void BuildUi()
        {
            this.Text = AppConsts.AppTitle + " v" + AppConsts.Version;
            this.ClientSize = new Size(652, 876);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.BackColor = ColBg;
            this.StartPosition = FormStartPosition.CenterScreen;
            // A missing icon only leaves the default form icon in place.
            try { this.Icon = Program.AppIcon(); } catch { }
            this.Font = FontMain;

            // header
            Panel header = new Panel();
            header.Location = new Point(0, 0);
            header.Size = new Size(652, 52);
            header.BackColor = ColAccent;
            this.Controls.Add(header);

            PictureBox hicon = new PictureBox();
            hicon.Location = new Point(12, 10);
            hicon.Size = new Size(32, 32);
            hicon.SizeMode = PictureBoxSizeMode.CenterImage;
            header.Controls.Add(hicon);
            FaIcons.SetPicture(hicon, Fa.Wifi, Color.White, 28);

            Label headerLbl = new Label();
            headerLbl.Text = "bg.alvario.ru — диагностика интернета";
            headerLbl.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            headerLbl.ForeColor = Color.White;
            headerLbl.Location = new Point(48, 12);
            headerLbl.Size = new Size(520, 28);
            header.Controls.Add(headerLbl);

            // Same handler as the tray's check-updates item, so a click always forces a check that
            // skips the time throttle.
            Button updBtn = new Button();
            updBtn.Text = "…";
            updBtn.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            updBtn.ForeColor = Color.White;
            updBtn.BackColor = ColAccent;
            updBtn.FlatStyle = FlatStyle.Flat;
            updBtn.FlatAppearance.BorderSize = 0;
            updBtn.FlatAppearance.MouseOverBackColor = ColAccentDark;
            updBtn.Location = new Point(596, 6);
            updBtn.Size = new Size(44, 40);
            updBtn.Cursor = Cursors.Hand;
            header.Controls.Add(updBtn);
            FaIcons.SetGlyph(updBtn, Fa.Refresh, 13f);
            // OnCheckUpdatesClick forces the check, so a click skips the time throttle but not the
            // updateChecking guard.
            updBtn.Click += this.OnCheckUpdatesClick;

            tabs = new TabControl();
            tabs.Location = new Point(10, 58);
            tabs.Size = new Size(632, 780);
            tabs.Padding = new Point(14, 4);
            this.Controls.Add(tabs);

            TabPage pageMain = new TabPage("Кабинет");
            pageMain.BackColor = ColPanel;

            pagePing = new TabPage("Пинг и лог");
            pagePing.BackColor = ColPanel;

            // Created here but added to the tab control only after the speed tab, in
            // BuildTabsFooterAndTray.
            pageNet = new TabPage("Сеть");
            pageNet.BackColor = ColPanel;
            tabs.TabPages.Add(pageMain);
            tabs.TabPages.Add(pagePing);

            // Horizontal margin and width shared by every card. The 612-pixel cards with a 6-pixel
            // margin fit inside the 632-pixel tab control.
            int mx = 6, mw = 612;

            // --- Кабинет ---
            Panel cabCard = MakeCard(pageMain, mx, 8, mw, 128, "Кабинет");
            Label ipLbl = new Label(); ipLbl.Text = "IP:"; ipLbl.Font = FontBold; ipLbl.ForeColor = ColText;
            ipLbl.Location = new Point(34, 32); ipLbl.Size = new Size(30, 22); cabCard.Controls.Add(ipLbl);
            PictureBox ipIcon = new PictureBox(); ipIcon.Location = new Point(12, 32); ipIcon.Size = new Size(18, 18);
            cabCard.Controls.Add(ipIcon); FaIcons.SetPicture(ipIcon, Fa.Desktop, ColBlue, 16);
            txtIp = new TextBox(); txtIp.Font = FontMain; txtIp.Location = new Point(64, 30); txtIp.Size = new Size(70, 22);
            cabCard.Controls.Add(txtIp);
            PictureBox passIcon = new PictureBox(); passIcon.Location = new Point(144, 32); passIcon.Size = new Size(18, 18);
            cabCard.Controls.Add(passIcon); FaIcons.SetPicture(passIcon, Fa.Lock, ColBlue, 16);
            Label passLbl = new Label(); passLbl.Text = "Пароль:"; passLbl.Font = FontBold; passLbl.ForeColor = ColText;
            passLbl.Location = new Point(166, 32); passLbl.Size = new Size(60, 22); cabCard.Controls.Add(passLbl);
            txtPass = new TextBox(); txtPass.Font = FontMain; txtPass.Location = new Point(226, 30); txtPass.Size = new Size(110, 22);
            // Masks the typed password. The field's text is still read and saved as plain text by
            // SaveSettingsState.
            txtPass.UseSystemPasswordChar = true; cabCard.Controls.Add(txtPass);
            PictureBox warnIcon = new PictureBox(); warnIcon.Location = new Point(346, 32); warnIcon.Size = new Size(18, 18);
            cabCard.Controls.Add(warnIcon); FaIcons.SetPicture(warnIcon, Fa.Bell, ColBlue, 16);
            Label warnLbl = new Label(); warnLbl.Text = "Напомнить за (дн.):"; warnLbl.Font = FontMain;
            warnLbl.ForeColor = ColText; warnLbl.Location = new Point(368, 32); warnLbl.Size = new Size(120, 22); cabCard.Controls.Add(warnLbl);
            // The 1–30 range matches the check in LoadSettingsState, which drops stored values
            // outside it before assigning them here.
            numWarn = new NumericUpDown(); numWarn.Minimum = 1; numWarn.Maximum = 30; numWarn.Value = 3;
            numWarn.Location = new Point(492, 30); numWarn.Size = new Size(50, 22); cabCard.Controls.Add(numWarn);

            Button btnSave = MakeBtn("Сохранить", ColAccent, Color.White, 12, 62, 130, 30, cabCard);
            FaIcons.Set(btnSave, Fa.Save, Color.White, 14);
            btnSave.Click += OnSaveClick;
            Button btnCheck = MakeBtn("Проверить", ColBlue, Color.White, 150, 62, 130, 30, cabCard);
            FaIcons.Set(btnCheck, Fa.Search, Color.White, 14);
            // Refreshes from the values currently typed in the fields, without saving them first.
            btnCheck.Click += delegate { StartCabinetRefresh(); };
            Button btnOpen = MakeBtn("Открыть кабинет", ColBlue, Color.White, 288, 62, 170, 30, cabCard);
            FaIcons.Set(btnOpen, Fa.External, Color.White, 14);
            btnOpen.Click += OnOpenCabinet;

            chkAutostart = new CheckBox(); chkAutostart.Text = "Автозапуск при включении компьютера";
            chkAutostart.Font = FontSmall; chkAutostart.Location = new Point(12, 100); chkAutostart.Size = new Size(230, 18);
            // Hooked here, and detached by LoadSettingsState while it sets the stored value, so
            // loading never triggers a registry write through this handler.
            chkAutostart.CheckedChanged += this.OnAutostartChanged;
            cabCard.Controls.Add(chkAutostart);
            chkTray = new CheckBox(); chkTray.Text = "Сворачивать в трей";
            chkTray.Font = FontSmall; chkTray.Location = new Point(250, 100); chkTray.Size = new Size(140, 18);
            // Defaults to on. LoadSettingsState overrides it from the "tray" setting.
            chkTray.Checked = true; cabCard.Controls.Add(chkTray);
            chkStartMin = new CheckBox(); chkStartMin.Text = "Запускаться свёрнутым";
            chkStartMin.Font = FontSmall; chkStartMin.Location = new Point(398, 100); chkStartMin.Size = new Size(160, 18);
            cabCard.Controls.Add(chkStartMin);

            Panel stateCard = MakeCard(pageMain, mx, 144, mw, 132, "Состояние");
            // Rows sit 22 pixels apart (30, 52, 74, 96). Only the labels are kept in fields; the
            // icons stay fixed in the panel.
            lblName = MakeRow(stateCard, Fa.User, ColAccent, 30).Text;
            lblDate = MakeRow(stateCard, Fa.Calendar, ColBlue, 52).Text;
            lblLeft = MakeRow(stateCard, Fa.Hourglass, ColBlue, 74).Text;
            lblInet = MakeRow(stateCard, Fa.Power, ColGray, 96).Text;

            // --- рекламный блок семейного портала (внизу вкладки Кабинет) ---
            MakePromo(pageMain);
        }

        /// <summary>
        /// Adds a clickable banner pinned to the bottom of parent. Its background is painted by
        /// hand as a rounded gradient card with white tiles, transparent labels sit on top, and a
        /// click on any part opens the same page in the browser.
        /// </summary>
        void MakePromo(Control parent)
        {
            Panel promo = new Panel();
            promo.Size = new Size(612, 72);
            promo.BackColor = parent.BackColor;
            promo.Cursor = Cursors.Hand;
            parent.Controls.Add(promo);
            // Clips the panel to a rounded rectangle with a 14-pixel corner radius. If this fails,
            // the panel stays rectangular.
            try { promo.Region = new Region(RoundRectPath(promo.ClientRectangle, 14)); } catch { }

            Rectangle logoBox = new Rectangle(12, 10, 52, 52);
            Rectangle badgeBox = new Rectangle(194, 12, 58, 16);
            Rectangle btnBox = new Rectangle(512, 22, 88, 28);
            // Captured by both the mouse handlers and the Paint delegate. They are the only state
            // the custom button has.
            bool btnHover = false, btnDown = false;

            // Layers are painted in order, and later ones cover earlier ones: the gradient card,
            // the white logo tile, the light badge pill, and the button pill last.
            promo.Paint += delegate(object s, PaintEventArgs pe)
            {
                try
                {
                    Rectangle r = promo.ClientRectangle;
                    // Below 8 pixels the panel is too small to draw in. Such sizes are skipped,
                    // and so are any drawing errors.
                    if (r.Width < 8 || r.Height < 8) return;
                    pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath card = RoundRectPath(r, 14))
                    using (LinearGradientBrush grad = new LinearGradientBrush(
                        r, Color.FromArgb(249, 115, 22), Color.FromArgb(225, 29, 72), 45f))
                        pe.Graphics.FillPath(grad, card);
                    using (GraphicsPath lg = RoundRectPath(logoBox, 12))
                    using (SolidBrush wb = new SolidBrush(Color.White))
                        pe.Graphics.FillPath(wb, lg);
                    using (GraphicsPath bg = RoundRectPath(badgeBox, 6))
                    using (SolidBrush bb = new SolidBrush(Color.FromArgb(248, 249, 250)))
                        pe.Graphics.FillPath(bb, bg);
                    Color bgc = Color.White;
                    // White when idle, light grey while hovered, darker grey while pressed.
                    // btnDown only matters while btnHover is true.
                    if (btnHover) bgc = btnDown ? Color.FromArgb(206, 212, 218) : Color.FromArgb(233, 236, 239);
                    using (GraphicsPath bp = RoundRectPath(btnBox, 6))
                    using (SolidBrush bb = new SolidBrush(bgc))
                        pe.Graphics.FillPath(bb, bp);
                }
                catch { }
            };

            PictureBox logo = new PictureBox();
            logo.Location = new Point(logoBox.X + 4, logoBox.Y + 4);
            logo.Size = new Size(44, 44);
            logo.SizeMode = PictureBoxSizeMode.StretchImage;
            logo.BackColor = Color.Transparent;
            promo.Controls.Add(logo);
            try
            {
                // Loaded from a resource embedded in the assembly. If the resource is missing, the
                // stream is null and the logo stays empty.
                using (Stream ls = Assembly.GetExecutingAssembly().GetManifestResourceStream("NorvaNex.q74logo.png"))
                    if (ls != null) logo.Image = Image.FromStream(ls);
            }
            catch { }

            Label title = new Label();
            title.Text = "Семейный портал";
            title.Font = FontBold;
            title.ForeColor = Color.White;
            title.BackColor = Color.Transparent;
            title.Location = new Point(76, 11);
            title.Size = new Size(116, 18);
            title.Cursor = Cursors.Hand;
            promo.Controls.Add(title);

            Label badge = new Label();
            badge.Text = "бесплатно";
            badge.Font = new Font("Segoe UI", 7f, FontStyle.Bold);
            badge.ForeColor = Color.FromArgb(220, 53, 69);
            badge.BackColor = Color.Transparent;
            badge.TextAlign = ContentAlignment.MiddleCenter;
            badge.Location = badgeBox.Location;
            badge.Size = badgeBox.Size;
            badge.Cursor = Cursors.Hand;
            promo.Controls.Add(badge);

            Label sub = new Label();
            sub.Text = "Чат, фото, календарь и семейное древо — всё важное под одной крышей.";
            sub.Font = FontSmall;
            // White at alpha 235, so the subtitle is slightly dimmer than the title.
            sub.ForeColor = Color.FromArgb(235, 255, 255, 255);
            sub.BackColor = Color.Transparent;
            sub.Location = new Point(76, 36);
            sub.Size = new Size(424, 18);
            sub.Cursor = Cursors.Hand;
            promo.Controls.Add(sub);

            Label btn = new Label();
            btn.Text = "Открыть →";
            btn.Font = FontBold;
            btn.ForeColor = Color.FromArgb(33, 37, 41);
            btn.BackColor = Color.Transparent;
            btn.TextAlign = ContentAlignment.MiddleCenter;
            btn.Location = btnBox.Location;
            btn.Size = btnBox.Size;
            btn.Cursor = Cursors.Hand;
            promo.Controls.Add(btn);

            // Invalidates the whole panel, because the button pill is drawn by the panel's Paint
            // handler and not by the label.
            MethodInvoker repaint = delegate { try { promo.Invalidate(); } catch { } };
            btn.MouseEnter += delegate { btnHover = true; repaint(); };
            // Leaving the button also clears btnDown, so releasing the mouse outside the label
            // never leaves the pill in its pressed colour.
            btn.MouseLeave += delegate { btnHover = false; btnDown = false; repaint(); };
            btn.MouseDown += delegate { btnDown = true; repaint(); };
            btn.MouseUp += delegate { btnDown = false; repaint(); };

            // Starts the URL through the shell so the default browser opens it. A failure is
            // ignored.
            MethodInvoker open = delegate { try { Process.Start("https://fentevan.ru/"); } catch { } };
            promo.Click += delegate { open(); };
            logo.Click += delegate { open(); };
            title.Click += delegate { open(); };
            badge.Click += delegate { open(); };
            sub.Click += delegate { open(); };
            btn.Click += delegate { open(); };

            // Puts the banner at client height − 72 − 10, but never above y = 288, which is just
            // below the state card that ends at 276. A client height of 750 gives y = 668; a
            // height of 300 gives 288.
            MethodInvoker place = delegate
            {
                promo.Location = new Point(6, Math.Max(288, parent.ClientSize.Height - promo.Height - 10));
            };
            place();
            // Runs again on every layout of the tab, so the banner follows changes to the tab's
            // size.
            parent.Layout += delegate { place(); };
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four quarter arcs drawn clockwise, starting at
        /// 180°, 270°, 0° and 90° from the top-left corner. Each arc sits in a d × d square, with d
        /// = 2 × rad; rad 14 gives 28-pixel corner squares. A radius below 1 gives a plain
        /// rectangle. The caller owns the returned path and must dispose it.
        /// </summary>
        static GraphicsPath RoundRectPath(Rectangle r, int rad)
        {
            GraphicsPath p = new GraphicsPath();
            int d = rad * 2;
            if (d < 2) { p.AddRectangle(r); return p; }
            p.AddArc(r.X, r.Y, d, d, 180f, 90f);
            p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// Builds the ping and log cards, the footer, the speed and network tabs, the tray icon and
        /// menu, and the window event handlers. It must run after BuildUi, which creates tabs and
        /// pagePing.
        /// </summary>
        void BuildTabsFooterAndTray()
        {
            int mx = 6, mw = 612;

            Panel pingCard = MakeCard(pagePing, mx, 8, mw, 140, "Пинг узлов (каждые 5 мин)");
            // Indexed by each node's position, so AppConsts.Nodes may hold at most three entries.
            // The rows at y = 30, 52 and 74 also fit only three before the button at y = 100.
            char[] nodeIcons = new char[] { Fa.Desktop, Fa.Globe, Fa.Globe };
            for (int i = 0; i < AppConsts.Nodes.Length; i++)
            {
                string nid = AppConsts.Nodes[i];
                int ny = 30 + i * 22;
                PictureBox pb = new PictureBox();
                pb.Location = new Point(12, ny);
                pb.Size = new Size(18, 18);
                pingCard.Controls.Add(pb);
                FaIcons.SetPicture(pb, nodeIcons[i], ColBlue, 16);
                // A duplicated node string would replace the earlier row's entry, and only the
                // last row of that node would be updated.
                pingIcons[nid] = pb;
                Label n = new Label();
                n.Text = nid;
                n.Font = FontBold;
                n.ForeColor = ColText;
                n.Location = new Point(34, ny);
                n.Size = new Size(150, 18);
                pingCard.Controls.Add(n);
                Label v = new Label();
                v.Text = "—";
                v.Font = FontMain;
                v.ForeColor = ColTextLight;
                v.Location = new Point(190, ny);
                v.Size = new Size(380, 18);
                pingCard.Controls.Add(v);
                pingLabels[nid] = v;
            }
            // Queues a full OnPingTick at once. It is not coordinated with the timer, so two runs
            // can overlap.
            Button btnPingNow = MakeBtn("Проверить сейчас", ColAccent, Color.White, 12, 100, 170, 30, pingCard);
            FaIcons.Set(btnPingNow, Fa.Bolt, Color.White, 14);
            btnPingNow.Click += delegate
            {
                ThreadPool.QueueUserWorkItem(delegate(object st) { try { OnPingTick(); } catch { } });
            };

            lblLastPing = new Label();
            // The first finished ping replaces this hint with the time of the last check.
            lblLastPing.Text = "Лог: " + AppConsts.PingLogFile + " (Дата-время, узел, мс)";
            lblLastPing.Font = FontSmall;
            lblLastPing.ForeColor = ColTextLight;
            lblLastPing.Location = new Point(300, 106);
            lblLastPing.Size = new Size(290, 18);
            pingCard.Controls.Add(lblLastPing);

            Panel logCard = MakeCard(pagePing, mx, 156, mw, 158, "Лог");
            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Font = new Font("Consolas", 8.5f, FontStyle.Regular);
            txtLog.Location = new Point(12, 30);
            // The box shows only a few lines; RefreshLogView loads up to 80, and the vertical
            // scroll bar reaches the rest.
            txtLog.Size = new Size(mw - 24, 84);
            logCard.Controls.Add(txtLog);

            Button btnRefreshLog = MakeBtn("Обновить лог", ColBlue, Color.White, 12, 120, 130, 28, logCard);
            FaIcons.Set(btnRefreshLog, Fa.Refresh, Color.White, 13);
            btnRefreshLog.Click += delegate { RefreshLogView(); };
            Button btnOpenLogFile = MakeBtn("Открыть файл", ColBlue, Color.White, 150, 120, 130, 28, logCard);
            FaIcons.Set(btnOpenLogFile, Fa.FolderOpen, Color.White, 13);
            btnOpenLogFile.Click += OnOpenLog;
            Button btnClearLog = MakeBtn("Очистить", ColBlue, Color.White, 288, 120, 110, 28, logCard);
            FaIcons.Set(btnClearLog, Fa.Trash, Color.White, 13);
            btnClearLog.Click += OnClearLog;

            Panel footer = new Panel();
            // Placed at y = 840, just below the tab control, which ends at 58 + 780 = 838.
            footer.Location = new Point(0, 840);
            footer.Size = new Size(652, 30);
            footer.BackColor = ColPanel;
            this.Controls.Add(footer);
            LinkLabel sitelink = new LinkLabel();
            sitelink.Text = "bg.alvario.ru";
            sitelink.Font = FontBold;
            sitelink.Location = new Point(14, 6);
            sitelink.Size = new Size(110, 18);
            sitelink.LinkClicked += delegate { try { Process.Start("https://bg.alvario.ru/"); } catch { } };
            footer.Controls.Add(sitelink);
            Label versionLabel = new Label();
            versionLabel.Text = "v" + AppConsts.Version;
            versionLabel.Font = FontSmall;
            versionLabel.ForeColor = ColTextLight;
            versionLabel.Location = new Point(128, 7);
            versionLabel.Size = new Size(60, 16);
            footer.Controls.Add(versionLabel);
            lblUpd = new Label();
            lblUpd.Text = "Проверка обновлений...";
            lblUpd.Font = FontSmall;
            lblUpd.ForeColor = ColTextLight;
            lblUpd.Location = new Point(190, 7);
            lblUpd.Size = new Size(350, 16);
            footer.Controls.Add(lblUpd);

            Button btnExit = new Button();
            btnExit.Text = "Выход";
            btnExit.Font = FontBold;
            btnExit.ForeColor = Color.White;
            btnExit.BackColor = ColRed;
            btnExit.FlatStyle = FlatStyle.Flat;
            btnExit.FlatAppearance.BorderSize = 0;
            btnExit.Location = new Point(560, 2);
            btnExit.Size = new Size(84, 26);
            btnExit.Cursor = Cursors.Hand;
            footer.Controls.Add(btnExit);
            FaIcons.Set(btnExit, Fa.Power, Color.White, 12);
            // forceExit lets OnClosing pass, and the settings are saved first. Application.Exit
            // raises FormClosing, and OnClosing then saves them again.
            btnExit.Click += delegate
            {
                forceExit = true;
                SaveSettingsState();
                Application.Exit();
            };

            // --- вкладка «Скорость» ---
            speedTab = new SpeedTab();
            tabs.TabPages.Add(speedTab.Page);

            // --- вкладка «Сеть» (интеграция NetManager) ---
            tabs.SelectedIndexChanged += delegate
            {
                try { if (speedTab != null) speedTab.OnSelected(); } catch { }
                try { if (tabs.SelectedTab == pageNet) CheckElevationHint(); } catch { }
            };

            tabs.TabPages.Add(pageNet);
            // Built after the page is added. Any failure becomes an error label on the page
            // instead of an exception.
            BuildNetTab(pageNet);

            // --- tray ---
            trayMenu = new ContextMenuStrip();
            ToolStripMenuItem miShow = new ToolStripMenuItem("Показать");
            miShow.Click += delegate { OnTrayShow(); };
            ToolStripMenuItem miUpd = new ToolStripMenuItem("Проверить обновления");
            miUpd.Click += this.OnCheckUpdatesClick;
            ToolStripMenuItem miExit = new ToolStripMenuItem("Выход");
            // Same path as the footer's exit button: set forceExit, save, then exit.
            miExit.Click += delegate
            {
                forceExit = true;
                SaveSettingsState();
                Application.Exit();
            };
            trayMenu.Items.Add(miShow);
            trayMenu.Items.Add(miUpd);
            trayMenu.Items.Add(miExit);

            tray = new NotifyIcon();
            tray.Text = AppConsts.AppTitle;
            // Falls back to the stock application icon so the tray entry is never blank.
            try { tray.Icon = Program.AppIcon(); } catch { tray.Icon = SystemIcons.Application; }
            tray.ContextMenuStrip = trayMenu;
            // The tray icon is visible all the time, not only while the window is hidden.
            // OnClosing hides it so it does not stay in the tray after the process exits.
            tray.Visible = true;
            tray.DoubleClick += delegate { OnTrayShow(); };

            this.Resize += delegate
            {
                try
                {
                    // Minimizing goes to the tray only when the tray option is on. Otherwise the
                    // window stays a normal minimized window.
                    if (this.WindowState == FormWindowState.Minimized && chkTray.Checked)
                        HideToTray();
                }
                catch { }
            };
            this.FormClosing += OnClosing;
            // Shown handlers run in the order they were added: first a cabinet refresh, then the
            // re-hide for a minimized start.
            this.Shown += delegate { StartCabinetRefresh(); };
            this.Shown += delegate
            {
                try { if (startedMinimized) HideToTray(); } catch { }
            };
        }

        /// <summary>
        /// Hosts NetManager.MainForm inside the page. A Form can only be added to another control's
        /// Controls after TopLevel is set to false, and it stays invisible until Show is called.
        /// Any failure while building it shows the exception message on the page instead.
        /// </summary>
        void BuildNetTab(TabPage page)
        {
            try
            {
                netMgr = new NetManager.MainForm(false, false, true);
                netMgr.TopLevel = false;
                netMgr.FormBorderStyle = FormBorderStyle.None;
                netMgr.StartPosition = FormStartPosition.Manual;
                page.Controls.Add(netMgr);
                netMgr.Show();
                // Centred again whenever the page is laid out, for example when the tab is first
                // shown.
                page.Layout += delegate { CenterNetMgr(); };
            }
            catch (Exception ex)
            {
                Label lab = new Label();
                lab.Location = new Point(12, 12);
                lab.Size = new Size(page.Width - 24, 100);
                lab.Text = "Не удалось открыть раздел «Сеть»:\r\n" + ex.Message;
                page.Controls.Add(lab);
            }
        }

        /// <summary>
        /// Centres the embedded form in its parent. Negative offsets are clamped to 0, so an
        /// oversized form stays pinned to the top-left. For example, a 624-pixel-wide page and a
        /// 600-pixel form give x = 12.
        /// </summary>
        void CenterNetMgr()
        {
            if (netMgr == null) return;
            Control par = netMgr.Parent;
            if (par == null) return;
            int x = (par.ClientSize.Width - netMgr.Width) / 2;
            int y = (par.ClientSize.Height - netMgr.Height) / 2;
            if (x < 0) x = 0;
            if (y < 0) y = 0;
            netMgr.Location = new Point(x, y);
        }

        /// <summary>
        /// Asks once per run whether to restart with administrator rights. The flag is set before
        /// the dialog, so switching back to the tab never asks again. An error while reading the
        /// Windows identity counts as already asked, and so does already running as administrator.
        /// </summary>
        void CheckElevationHint()
        {
            if (netTabHintShown) return;
            bool isAdmin = false;
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal p = new WindowsPrincipal(id);
                    isAdmin = p.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { netTabHintShown = true; return; }
            if (isAdmin) { netTabHintShown = true; return; }
            netTabHintShown = true;
            DialogResult dr = MessageBox.Show(this,
                "Раздел «Сеть» применяет настройки IP/DHCP/DNS и Wi-Fi через Windows,\r\n"
                + "для этого нужны права администратора.\r\n\r\n"
                + "Сейчас программа запущена без них — применение профилей будет отклонено.\r\n\r\n"
                + "Перезапустить от имени администратора?",
                AppConsts.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dr == DialogResult.Yes) RestartAsAdmin();
        }

        /// <summary>
        /// Releases the single-instance lock first so the elevated process can take it. The "runas"
        /// verb brings up the UAC prompt. If the user declines, Process.Start throws, the lock is
        /// taken back and this instance keeps running. On success the settings are saved and this
        /// instance exits.
        /// </summary>
        void RestartAsAdmin()
        {
            Program.ReleaseSingleInstance();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath);
                psi.Arguments = "--elevated";
                psi.Verb = "runas";   // UAC
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Program.AcquireSingleInstance();
                MessageBox.Show(this, "Не удалось перезапустить: " + ex.Message,
                    AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            forceExit = true;
            SaveSettingsState();
            Application.Exit();
        }

        /// <summary>
        /// Reads the settings file on every call. A missing or empty "site" value falls back to the
        /// built-in default address.
        /// </summary>
        string CabinetSite()
        {
            string site;
            return AppSettings.Load().TryGetValue("site", out site) && site.Length > 0 ? site : "https://bg.alvario.ru";
        }

        // --- settings ---
        void LoadSettingsState()
        {
            Dictionary<string, string> s = AppSettings.Load();
            try { settingsExisted = File.Exists(AppSettings.SettingsPath()); } catch { settingsExisted = false; }

            // импорт стартовых значений из старого питон-конфига (однократно)
            AppSettings.ImportPythonConfigOnce(s);

            // Автозапуск при включении компьютера — по умолчанию ВКЛ.
            if (!s.ContainsKey("autostart"))
            {
                s["autostart"] = "1";
                AppSettings.Save(s);
                try { SetAutostart(true); } catch { }
            }
            // Start-minimized also defaults to on. On a first run settingsExisted is still false,
            // so the window opens once and later starts are hidden.
            if (!s.ContainsKey("startmin"))
            {
                s["startmin"] = "1";
                AppSettings.Save(s);
            }
            if (s.ContainsKey("ip")) txtIp.Text = s["ip"];
            if (s.ContainsKey("password")) txtPass.Text = s["password"];
            int w;
            // Values outside 1–30, or values that do not parse, are skipped, because
            // NumericUpDown.Value throws outside its Minimum and Maximum.
            if (s.ContainsKey("warndays") && int.TryParse(s["warndays"], out w) && w >= 1 && w <= 30) numWarn.Value = w;
            if (s.ContainsKey("startmin")) chkStartMin.Checked = (s["startmin"] == "1");
            // Any value except "0" means on, and a missing key also means on.
            if (s.ContainsKey("tray")) chkTray.Checked = (s["tray"] != "0");
            else chkTray.Checked = true;
            bool autostartOn = !s.ContainsKey("autostart") || s["autostart"] != "0";
            // The handler is detached so that setting Checked does not run OnAutostartChanged. The
            // call to SetAutostart after it still writes the registry entry on every start, which
            // keeps the stored path equal to the current executable.
            chkAutostart.CheckedChanged -= this.OnAutostartChanged;
            chkAutostart.Checked = autostartOn;
            chkAutostart.CheckedChanged += this.OnAutostartChanged;
            try { SetAutostart(autostartOn); } catch { }
        }

        /// <summary>
        /// Reloads the file and overwrites only the keys this form owns, so other keys such as
        /// "autostart", "site" and "lastnotify" stay as they were. Returns what AppSettings.Save
        /// returns, or false if anything throws.
        /// </summary>
        bool SaveSettingsState()
        {
            try
            {
                Dictionary<string, string> s = AppSettings.Load();
                s["ip"] = txtIp.Text.Trim();
                s["password"] = txtPass.Text;
                s["warndays"] = ((int)numWarn.Value).ToString();
                s["startmin"] = chkStartMin.Checked ? "1" : "0";
                s["tray"] = chkTray.Checked ? "1" : "0";
                return AppSettings.Save(s);
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks the IP and password against the server before saving anything. An empty field
        /// warns and clears the state labels. Otherwise the button is disabled and the two requests
        /// run on a pool thread, and the result is handled on the UI thread. Only when every check
        /// passes are the settings saved and the account refreshed.
        /// </summary>
        void OnSaveClick(object sender, EventArgs e)
        {
            string ip = NetDiag.NormalizeIp(txtIp.Text);
            string pass = txtPass.Text;
            if (ip.Length == 0 || pass.Length == 0)
            {
                MessageBox.Show(this, "Укажите IP и пароль.", AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ClearState();
                return;
            }
            Button btn = sender as Button;
            try { if (btn != null) btn.Enabled = false; } catch { }
            ThreadPool.QueueUserWorkItem(delegate(object st)
            {
                CabinetInfo info = NetDiag.FetchCabinetInfo(CabinetSite(), ip);
                string state = "unknown";
                // A request failure shows up only as a known error prefix on Raw, so the prefix
                // test is how a network error is told apart from an unknown user.
                bool netError = info.Raw.StartsWith("Ошибка запроса");
                bool userOk = !netError && info.To != null && info.To.Length > 0;
                // The password check runs only once the IP is known. Otherwise state stays
                // "unknown" and the unknown-user branch handles it.
                if (userOk)
                    NetDiag.FetchInetStatus(CabinetSite(), ip, pass, out state);

                BeginInvoke((MethodInvoker)delegate
                {
                    try { if (btn != null) btn.Enabled = true; } catch { }
                    // The checks are made in this order: no connection, then unknown IP, then
                    // wrong password, then a failed write. Each shows its message and returns
                    // before the save.
                    if (netError)
                    {
                        MessageBox.Show(this, "Нет связи с сайтом. Данные не сохранены.\n" + info.Raw, AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    if (!userOk)
                    {
                        MessageBox.Show(this, "IP не найден. Данные не сохранены.", AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        ClearState();
                        return;
                    }
                    if (state == "auth_error")
                    {
                        MessageBox.Show(this, "Неверный пароль. Данные не сохранены.", AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        ClearState();
                        return;
                    }
                    if (!SaveSettingsState())
                    {
                        MessageBox.Show(this, "Не удалось записать настройки. Данные не сохранены.\n" + AppSettings.SettingsPath(), AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    MessageBox.Show(this, "IP и пароль сохранены.\nУведомления об отключении включены.", AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The refresh reads the fields again on its own background thread.
                    StartCabinetRefresh();
                });
            });
        }

        /// <summary>
        /// Resets the four state rows to their dash placeholders. It can be called from any thread,
        /// because SetLabel moves the work to the UI thread.
        /// </summary>
        void ClearState()
        {
            SetLabel(lblName, "—");
            SetLabel(lblDate, "Дата отключения: —");
            SetLabel(lblLeft, "Осталось дней: —");
            SetLabel(lblInet, "Статус интернета: —");
        }

        // --- автозапуск ---
        bool IsAutostartOn()
        {
            try
            {
                object v = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run",
                    "BgAlvario", null);
                return v != null;
            }
            catch { return false; }
        }

        void SetAutostart(bool on)
        {
            try
            {
                if (on)
                {
                    // The executable path is quoted so a path with spaces stays one argument. The
                    // minimized argument makes a run at logon start hidden.
                    string cmd = "\"" + Application.ExecutablePath + "\" " + AppConsts.MinimizedArg;
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run",
                        "BgAlvario", cmd);
                }
                else
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        // DeleteValue with false does not throw when the value is already absent,
                        // and a missing Run key skips the delete entirely.
                        if (k != null) { try { k.DeleteValue("BgAlvario", false); } catch { } }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the change to the registry first, then stores "autostart" so the next
        /// LoadSettingsState restores the same choice.
        /// </summary>
        void OnAutostartChanged(object sender, EventArgs e)
        {
            try { SetAutostart(chkAutostart.Checked); } catch { }
            try
            {
                Dictionary<string, string> s = AppSettings.Load();
                s["autostart"] = chkAutostart.Checked ? "1" : "0";
                AppSettings.Save(s);
            }
            catch { }
        }

        // --- пинг ---

        void OnPingTick()
        {
            foreach (string node in AppConsts.Nodes)
            {
                // null means no reply within the timeout. A number is the round-trip time in
                // milliseconds.
                int? ms = NetDiag.PingHost(node, 2000);
                NetDiag.LogPingLine(node, ms);
                if (ms == null)
                {
                    // Диагностика при потере связи: трассировка в лог
                    try
                    {
                        // Traceroute with the fixed arguments shown. It can take a long time,
                        // which is one reason OnPingTick never runs on the UI thread.
                        List<NetDiag.TraceHop> hops = NetDiag.TraceRoute(node, 30, 800, 3);
                        // One timestamp is shared by the header and every hop line, so the whole
                        // block can be grouped in the log.
                        string ts = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine(ts + ", " + node + ", mtr: no reply to ping, trace:");
                        foreach (NetDiag.TraceHop hop in hops)
                            sb.AppendLine(ts + ", " + node + ", mtr " + NetDiag.FormatTraceLine(hop));
                        // Appended as UTF-8 without a byte-order mark, so no BOM lands in the
                        // middle of the existing file.
                        try { File.AppendAllText(NetDiag.LogPath(), sb.ToString(), new UTF8Encoding(false)); }
                        catch { }
                    }
                    catch { }
                }
                try
                {
                    // node and ms belong to this loop iteration, so each posted delegate shows its
                    // own node's result.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (pingLabels.ContainsKey(node))
                        {
                            Label l = pingLabels[node];
                            l.Text = ms.HasValue ? (ms.Value.ToString() + " мс") : "timeout (mtr в логе)";
                            l.ForeColor = ms.HasValue ? ColAccent : ColRed;
                        }
                        if (pingIcons.ContainsKey(node))
                        {
                            FaIcons.SetPicture(pingIcons[node], ms.HasValue ? Fa.Check : Fa.Times,
                                ms.HasValue ? ColAccent : ColRed, 16);
                        }
                        lblLastPing.Text = "Последняя проверка: " + DateTime.Now.ToString("HH:mm:ss");
                    });
                }
                catch { }
            }
            try
            {
                BeginInvoke((MethodInvoker)delegate { RefreshLogView(); });
            }
            catch { }
        }

        /// <summary>
        /// Shows at most the last 80 lines of the log: with 200 lines, start = 120. It touches
        /// txtLog, so it must run on the UI thread, which is why OnPingTick posts it with
        /// BeginInvoke. An empty file shows an "empty" note and a missing file a "not created yet"
        /// note.
        /// </summary>
        void RefreshLogView()
        {
            try
            {
                txtLog.Clear();
                string path = NetDiag.LogPath();
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                    int start = lines.Length > 80 ? lines.Length - 80 : 0;
                    StringBuilder sb = new StringBuilder();
                    for (int i = start; i < lines.Length; i++)
                        sb.AppendLine(lines[i]);
                    txtLog.Text = sb.Length > 0 ? sb.ToString() : "(пусто)";
                }
                else
                {
                    txtLog.Text = "(лог-файл пока не создан)";
                }
            }
            catch { }
        }

        void OnOpenLog(object sender, EventArgs e)
        {
            try
            {
                string path = NetDiag.LogPath();
                // Opens the file in whatever program Windows associates with it.
                if (File.Exists(path)) Process.Start(path);
                else MessageBox.Show(this, "Лог-файл пока пуст. Нажмите «Проверить сейчас».", AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppConsts.AppTitle); }
        }

        void OnClearLog(object sender, EventArgs e)
        {
            try
            {
                // Truncates the log to zero bytes rather than deleting it, and then shows the now
                // empty view.
                File.WriteAllText(NetDiag.LogPath(), "", new UTF8Encoding(false));
                RefreshLogView();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppConsts.AppTitle); }
        }

        // --- кабинет ---
        void StartCabinetRefresh()
        {
            Thread t = new Thread(delegate() { try { RefreshCabinet(); } catch { } });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Uses BeginInvoke from other threads, so the caller does not wait for the UI. Any
        /// exception is ignored, for example a window handle that is missing or already destroyed.
        /// </summary>
        void SetLabel(Label l, string text)
        {
            try
            {
                if (InvokeRequired) BeginInvoke((MethodInvoker)delegate { l.Text = text; });
                else l.Text = text;
            }
            catch { }
        }

        /// <summary>
        /// Warns in two ways: a modal dialog posted to the UI thread and an 8-second tray balloon.
        /// With demo set, both texts get a prefix.
        /// </summary>
        void NotifySoon(int days, string toDate, bool demo)
        {
            string prefix = demo ? "Демо: " : "";
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    MessageBox.Show(this, prefix + "До отключения интернета осталось " + days + " дн. (до " + toDate + ").\nПополните баланс в кабинете.",
                        AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            }
            catch { }
            try
            {
                tray.ShowBalloonTip(8000, AppConsts.AppTitle, prefix + "До отключения осталось " + days + " дн. (до " + toDate + ")", ToolTipIcon.Warning);
            }
            catch { }
        }

        /// <summary>
        /// Refreshes the account: waits for the window handle, copies the fields, checks the
        /// password through the internet-status call, then fetches the account and fills the state
        /// rows. It may send at most one expiry warning per day, and the internet row is written
        /// last.
        /// </summary>
        void RefreshCabinet()
        {
            try
            {
                int w;
                // Waits at most 50 × 200 ms = 10 s for the handle, because Invoke below and
                // SetLabel's BeginInvoke both need it.
                for (w = 0; !IsHandleCreated && w < 50; w++) Thread.Sleep(200);
                if (!IsHandleCreated) return;
            }
            catch { return; }
            string site = CabinetSite();
            string ip = "", pass = "";
            int warn = 3;
            try
            {
                // Invoke is synchronous, so ip, pass and warn are filled in before the code goes
                // on.
                MethodInvoker f = delegate { ip = NetDiag.NormalizeIp(txtIp.Text); pass = txtPass.Text; warn = (int)numWarn.Value; };
                if (InvokeRequired) Invoke(f);
                else f();
            }
            catch { return; }
            if (ip.Length == 0) { ClearState(); SetLabel(lblName, "Укажите IP в настройках."); return; }
            if (pass.Length == 0)
            {
                ClearState();
                SetLabel(lblInet, "Статус интернета: укажите пароль для проверки");
                return;
            }

            SetLabel(lblInet, "Статус интернета: проверка...");

            string inetState;
            string inetText = NetDiag.FetchInetStatus(site, ip, pass, out inetState);
            // A wrong password stops the refresh before the account request is sent.
            if (inetState == "auth_error")
            {
                ClearState();
                SetLabel(lblInet, "Статус интернета: неверный пароль");
                return;
            }

            CabinetInfo info = NetDiag.FetchCabinetInfo(site, ip);
            // Three cases: a request error shown as is, no end date (the server's text or "user
            // not found"), or a found account with its details.
            if (info.Raw.StartsWith("Ошибка запроса"))
            {
                SetLabel(lblName, info.Raw);
            }
            else if (info.To == null || info.To.Length == 0)
            {
                SetLabel(lblName, info.Raw.Length > 0 ? info.Raw : "Пользователь не найден");
                SetLabel(lblDate, "Дата отключения: —");
                SetLabel(lblLeft, "Осталось дней: —");
            }
            else
            {
                SetLabel(lblName, "Абонент: " + (info.Name.Length > 0 ? info.Name : "—"));
                SetLabel(lblDate, "Дата отключения: " + info.To);
                // The "∞" end date means unlimited access. A negative day count means access has
                // already expired, and the row shows 0 together with that date.
                if (info.To == "∞") SetLabel(lblLeft, "Осталось дней: безлимит");
                else if (!info.DaysLeft.HasValue) SetLabel(lblLeft, "Осталось дней: —");
                else if (info.DaysLeft.Value < 0) SetLabel(lblLeft, "Осталось дней: 0 (доступ истёк " + info.To + ")!");
                else SetLabel(lblLeft, "Осталось дней: " + info.DaysLeft.Value);

                // Уведомление об окончании доступа
                if (info.To != "∞" && info.DaysLeft.HasValue && info.DaysLeft.Value >= 0 && info.DaysLeft.Value <= warn)
                {
                    try
                    {
                        Dictionary<string, string> s = AppSettings.Load();
                        // The date is stored in year-month-day form and compared as a string,
                        // which limits the warning to once per calendar day. It is saved before
                        // NotifySoon, so a failing notification is not retried the same day.
                        string today = DateTime.Today.ToString("yyyy-MM-dd");
                        string last = s.ContainsKey("lastnotify") ? s["lastnotify"] : "";
                        if (last != today)
                        {
                            s["lastnotify"] = today;
                            AppSettings.Save(s);
                            NotifySoon(info.DaysLeft.Value, info.To, false);
                        }
                    }
                    catch { }
                }
            }

            // "on" and "off" get fixed texts. Any other state shows the text that FetchInetStatus
            // returned.
            if (inetState == "on") SetLabel(lblInet, "Статус интернета: ВКЛЮЧЁН");
            else if (inetState == "off") SetLabel(lblInet, "Статус интернета: ВЫКЛЮЧЁН");
            else SetLabel(lblInet, "Статус интернета: " + inetText);
        }

        /// <summary>
        /// Saves the fields, then opens the account page. Without credentials it opens the site
        /// root. With them, a login token URL is requested on a pool thread. If the token request
        /// fails, the user is asked whether to open the page without logging in; if only the
        /// browser launch fails, the error is just shown.
        /// </summary>
        void OnOpenCabinet(object sender, EventArgs e)
        {
            SaveSettingsState();
            string site = CabinetSite();
            string ip = NetDiag.NormalizeIp(txtIp.Text);
            string pass = txtPass.Text;
            if (ip.Length == 0 || pass.Length == 0)
            {
                // TrimEnd plus "/" makes sure the address ends in exactly one slash.
                try { Process.Start(site.TrimEnd('/') + "/"); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, AppConsts.AppTitle); }
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate(object st) {
                try
                {
                    string url = RequestCabinetToken(site, ip, pass);
                    try { Process.Start(url); }
                    catch (Exception ex)
                    {
                        BeginInvoke((MethodInvoker)delegate { MessageBox.Show(this, ex.Message, AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); });
                    }
                }
                catch (Exception ex)
                {
                    BeginInvoke((MethodInvoker)delegate {
                        DialogResult dr = MessageBox.Show(this, "Не удалось войти автоматически:\n" + ex.Message + "\n\nОткрыть кабинет без входа?",
                            AppConsts.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (dr == DialogResult.Yes)
                        {
                            try { Process.Start(site.TrimEnd('/') + "/"); } catch { }
                        }
                    });
                }
            });
        }

        /// <summary>
        /// POSTs the form-encoded IP and password to the token endpoint and returns the URL from
        /// the reply. A non-success HTTP status makes GetResponse throw WebException. A reply
        /// without ok throws with the server's message, or with a default text. Both reach the
        /// caller's catch.
        /// </summary>
        static string RequestCabinetToken(string site, string ip, string pass)
        {
            try
            {
                // Replaces the whole protocol set for the process with TLS 1.2 only. Any failure
                // here is ignored.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch { }

            // Both values are escaped, so characters such as & or = in the password cannot split
            // the form fields.
            string body = "user=" + Uri.EscapeDataString(ip) + "&pass=" + Uri.EscapeDataString(pass);
            byte[] data = Encoding.UTF8.GetBytes(body);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(site.TrimEnd('/') + "/cabinet_token.php");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            req.Timeout = 15000;
            using (Stream rs = req.GetRequestStream()) { rs.Write(data, 0, data.Length); }
            string resp;
            using (HttpWebResponse rsp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8))
            { resp = sr.ReadToEnd(); }
            TokenResult res = ParseTokenResponse(resp);
            if (res.Ok) return res.Url;
            throw new Exception(res.Message.Length > 0 ? res.Message : "сервер не выдал токен");
        }

        /// <summary>
        /// All fields have defaults, so callers never see null: a failure is simply Ok false with
        /// empty strings.
        /// </summary>
        public class TokenResult {
            public bool Ok = false;
            public string Url = "";
            public string Message = "";
        }

        /// <summary>
        /// Reads the reply with regular expressions, not a JSON parser. Ok needs both "ok": true
        /// and a "url" string somewhere in the body. The URL only has its escaped slashes undone,
        /// so "a\/b" becomes "a/b". A value that contains an escaped quote is cut at that quote. A
        /// null body counts as empty and gives Ok false with an empty message.
        /// </summary>
        public static TokenResult ParseTokenResponse(string body)
        {
            TokenResult r = new TokenResult();
            try
            {
                if (body == null) body = "";
                Match okm = Regex.Match(body, "\"ok\"\\s*:\\s*true");
                Match urlm = Regex.Match(body, "\"url\"\\s*:\\s*\"([^\"]+)\"");
                if (okm.Success && urlm.Success)
                {
                    r.Ok = true;
                    r.Url = urlm.Groups[1].Value.Replace("\\/", "/");
                    return r;
                }
                // The message is read only when the reply is not a success.
                Match msgm = Regex.Match(body, "\"message\"\\s*:\\s*\"([^\"]+)\"");
                if (msgm.Success) r.Message = msgm.Groups[1].Value;
            }
            catch { }
            return r;
        }

        // --- обновление ---
        void OnCheckUpdatesClick(object sender, EventArgs e)
        {
            // Forced, so a manual check skips the time throttle but not a check that is already
            // running.
            try { CheckForUpdates(true); } catch { }
        }

        /// <summary>
        /// Runs at most one check at a time and obeys the throttle unless forced. The worker first
        /// looks at the pending marker left by the last update, then reads version.json under the
        /// account site and compares versions. A newer version prompts the user on the UI thread.
        /// </summary>
        void CheckForUpdates(bool force)
        {
            if (updateChecking) return;
            if (!AppUpdater.UpdateCheckAllowed(lastUpdateCheckUtc, DateTime.UtcNow, force)) return;
            updateChecking = true;
            // Stamped before the worker starts, so a failed check also counts toward the throttle.
            lastUpdateCheckUtc = DateTime.UtcNow;
            ThreadPool.QueueUserWorkItem(delegate(object st) {
                try
                {
                    SetUpd("Проверка обновлений...");
                    // если прошлое обновление не применилось — сообщаем
                    string pending = AppUpdater.ReadPending();
                    if (pending.Length > 0)
                    {
                        // A pending version equal to the running one means the last update worked,
                        // and the marker is just cleared. Otherwise the user is told it did not
                        // apply, and the marker is cleared so the warning comes only once.
                        if (AppUpdater.CompareVersions(pending, AppConsts.Version) == 0)
                            AppUpdater.ClearPending();
                        else
                        {
                            BeginInvoke((MethodInvoker)delegate {
                                MessageBox.Show(this, "Обновление до " + pending + " не применилось.",
                                    AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            });
                            AppUpdater.ClearPending();
                        }
                    }
                    AppUpdater.RemoteInfo ri = AppUpdater.FetchRemote(CabinetSite().TrimEnd('/') + "/netdiag/version.json");
                    // An empty version means the fetch or the parse failed.
                    if (ri.Version.Length == 0)
                    {
                        SetUpd("Проверка не удалась");
                        updateChecking = false;
                        return;
                    }
                    int cmp = AppUpdater.CompareVersions(ri.Version, AppConsts.Version);
                    // Equal or older versions report up to date, with the current time.
                    if (cmp <= 0)
                    {
                        SetUpd("Версия актуальна (" + AppConsts.Version + "). " + DateTime.Now.ToString("HH:mm"));
                        updateChecking = false;
                        return;
                    }
                    // Uses the download URL from version.json if it has one, otherwise the default
                    // file name under the account site.
                    string exeUrl = ri.Url.Length > 0 ? ri.Url : CabinetSite().TrimEnd('/') + "/netdiag/bg.alvario.ru.exe";
                    string newVer = ri.Version;
                    BeginInvoke((MethodInvoker)delegate {
                        DialogResult dr = MessageBox.Show(this,
                            "Доступна новая версия " + newVer + " (у вас " + AppConsts.Version + ").\n" + ri.Changelog + "\n\nСкачать и обновиться?",
                            "Обновление", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (dr == DialogResult.Yes)
                            DoUpdate(exeUrl, newVer);
                        else
                            SetUpd("Доступно обновление " + newVer + " (пропущено)");
                        // Cleared only after the dialog closes, so a timer tick cannot open a
                        // second prompt while the first is still showing.
                        updateChecking = false;
                    });
                }
                catch
                {
                    try { SetUpd("Проверка не удалась"); } catch { }
                    updateChecking = false;
                }
            });
        }

        /// <summary>
        /// Same marshalling as SetLabel, for the footer's update status label.
        /// </summary>
        void SetUpd(string text)
        {
            try
            {
                if (InvokeRequired) BeginInvoke((MethodInvoker)delegate { lblUpd.Text = text; });
                else lblUpd.Text = text;
            }
            catch { }
        }

        /// <summary>
        /// Downloads the new executable next to the current one and checks the version stored
        /// inside it. It writes the pending marker, hands over to AppUpdater.ApplyUpdate, and
        /// exits. Any failure is reported and leaves the current version running.
        /// </summary>
        void DoUpdate(string exeUrl, string newVer)
        {
            SetUpd("Скачивание обновления...");
            ThreadPool.QueueUserWorkItem(delegate(object st) {
                try
                {
                    string dir = NetDiag.ExeDir();
                    string newFile = Path.Combine(dir, "bg.alvario.ru.new.exe");
                    AppUpdater.DownloadExe(exeUrl, newFile);
                    // повторная защита по версии внутри скачанного файла
                    string got = AppUpdater.TryGetExeVersion(newFile);
                    // An empty result means the version could not be read, and the update goes
                    // ahead. Only a readable version that is not newer cancels it and deletes the
                    // file.
                    if (got.Length > 0 && AppUpdater.CompareVersions(got, AppConsts.Version) <= 0)
                    {
                        try { File.Delete(newFile); } catch { }
                        BeginInvoke((MethodInvoker)delegate {
                            MessageBox.Show(this, "Скачанный файл версии " + got + " — обновление отменено.",
                                AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            SetUpd("Обновление отменено");
                        });
                        return;
                    }
                    // Written before the swap, so on the next start CheckForUpdates can tell
                    // whether the new version took over.
                    AppUpdater.WritePending(newVer);
                    // Passed to ApplyUpdate, so the restarted program comes back hidden if this
                    // one was hidden.
                    bool minimized = (WindowState == FormWindowState.Minimized || !Visible);
                    BeginInvoke((MethodInvoker)delegate {
                        try { tray.ShowBalloonTip(5000, AppConsts.AppTitle, "Скачана версия " + newVer + ". Перезапускаю программу…", ToolTipIcon.Info); } catch { }
                    });
                    AppUpdater.ApplyUpdate(newFile, Application.ExecutablePath, minimized);
                    BeginInvoke((MethodInvoker)delegate {
                        // forceExit stops OnClosing from cancelling the exit, and OnClosing still
                        // saves the settings on the way out.
                        forceExit = true;
                        Application.Exit();
                    });
                }
                catch (Exception ex)
                {
                    BeginInvoke((MethodInvoker)delegate {
                        MessageBox.Show(this, "Не удалось обновиться:\n" + ex.Message,
                            AppConsts.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        SetUpd("Ошибка обновления");
                    });
                }
            });
        }

        // --- свернуть в трей ---
        void HideToTray()
        {
            try
            {
                Hide();
                this.ShowInTaskbar = false;
                if (!trayHintShown)
                {
                    trayHintShown = true;
                    tray.ShowBalloonTip(3000, AppConsts.AppTitle, "Программа продолжает работать в трее (около часов).", ToolTipIcon.Info);
                }
            }
            catch { }
        }

        /// <summary>
        /// Restores the window from the tray: show it, put it back on the taskbar, un-minimize it
        /// and bring it to the front.
        /// </summary>
        public void OnTrayShow()
        {
            try
            {
                base.Show();
                ShowInTaskbar = true;
                WindowState = FormWindowState.Normal;
                Activate();
            }
            catch { }
        }

        /// <summary>
        /// Only a user close with the tray option on, and no forced exit, is cancelled and turned
        /// into a hide. Any other close, such as Application.Exit or a Windows shutdown, saves the
        /// settings, removes the tray icon so it does not linger, and lets the embedded network
        /// manager prepare for shutdown.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (!forceExit && chkTray.Checked && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            try { SaveSettingsState(); } catch { }
            try { if (tray != null) tray.Visible = false; } catch { }
            try { if (netMgr != null) netMgr.PrepareShutdown(); } catch { }
        }

        /// <summary>
        /// Closes for real even when the tray option is on, because forceExit skips the hide in
        /// OnClosing.
        /// </summary>
        public void ForceClose()
        {
            forceExit = true;
            Close();
        }
    }
}
