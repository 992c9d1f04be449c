/*
 * Builds and runs the main window of a Windows network tool with six tabs: IPv4/DNS settings and
 * saved profiles per interface, an MTR route view with a latency graph, Wi-Fi scanning and
 * connection, periodic ping monitoring, program options and an activity log. Settings are loaded
 * once in the constructor into _settings, which every tab reads and writes back with Save after
 * each user change. Slow network calls run on thread-pool workers and report back through
 * BeginInvoke. MtrEngine, PingMonitor and Logger raise events from their own threads, and these
 * are marshalled to the UI thread the same way. Two WinForms timers rebuild the status line every
 * 2 s and rescan Wi-Fi every 6 s while scanning is on. Closing either hides the form to the tray
 * or goes through PrepareShutdown, which stops the timers, disposes the engines and saves
 * settings.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace NetManager
{
    /// <summary>
    /// Owns the engines, timers and tray icon it creates, and keeps every tab's controls in fields
    /// so handlers on one tab can reach objects created later in the constructor; PrepareShutdown
    /// is where they are released.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Loaded in the constructor before BuildUi because the options tab reads it while being
        /// built; saved after each user change and once more on shutdown.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Set only by ExitApplication, so that OnFormClosing lets the close go through instead of
        /// hiding the window to the tray.
        /// </summary>
        private bool _reallyExit;
        /// <summary>
        /// Read by SetVisibleCore to keep the form hidden on its first show request.
        /// </summary>
        private bool _startInTray;
        private bool _trayStartHandled; // /tray: первый SetVisibleCore скрыт — прятать только первый раз
        private bool _embedded;         // запущено внутри хост-окна (пульта управления)
        private Icon _appIcon;          // иконка приложения для форм и трея
        /// <summary>
        /// Created only when the form is not embedded; SetStatus, the monitor balloon handlers and
        /// PrepareShutdown all cope with it being null.
        /// </summary>
        private NotifyIcon _tray;
        private ToolTip _tip;

        // профили
        private ComboBox _cmbIface;
        private RadioButton _radDhcp;
        private RadioButton _radStatic;
        private RadioButton _radDnsAuto;
        private RadioButton _radDnsManual;
        private TextBox _txtCurIp;
        private TextBox _txtCurMask;
        private TextBox _txtCurGw;
        private TextBox _txtCurDns1;
        private TextBox _txtCurDns2;
        private Label[] _capsIp;
        private Label[] _capsDns;
        private Button _btnApplyCur;
        private ListBox _lstProfiles;
        /// <summary>
        /// The interface the Profiles tab and the status line act on; null when no interfaces are
        /// listed, which makes UpdateEditState disable all editing controls.
        /// </summary>
        private IfaceInfo _curIface;
        /// <summary>
        /// True while RefreshInterfaces rebuilds the combo box, so OnIfaceChanged ignores the
        /// selection events raised by Clear and Add.
        /// </summary>
        private bool _loadingIface;

        // MTR
        private TextBox _txtMtrHost;
        private Button _btnMtrStart;
        private Button _btnMtrStop;
        private LatencyGraph _graph;
        private ListView _lstHops;
        private Label _lblMtrInfo;
        private MtrEngine _mtr;

        // Wi-Fi
        private ToggleSwitch _tglScan;
        private Label _lblScan;
        private Button _btnWifiRefresh;
        private Button _btnWifiRadio;
        private WifiList _lstWifi;
        private ComboBox _cmbWifiBand;
        private ComboBox _cmbWifiSort;
        private TextBox _txtWifiSearch;
        private Button _btnSearchClear;
        private CheckBox _chkWifiHidden;
        /// <summary>
        /// The last full scan result; ApplyWifiFilter derives the visible list from it, so changing
        /// a filter never starts a new scan.
        /// </summary>
        private List<WifiNetwork> _wifiAll = new List<WifiNetwork>();
        /// <summary>
        /// Taken from the first wlanapi interface, or from a disabled adapter found through
        /// NetUtil.ListWirelessAdapters, and copied into a local before each worker call.
        /// </summary>
        private Guid _wifiIface;
        /// <summary>
        /// Gates the Wi-Fi actions; false when no wireless adapter is found at all.
        /// </summary>
        private bool _wifiPresent;
        /// <summary>
        /// Starts true and is later set from WifiApi.GetRadioOn; ScanWifi does nothing while it is
        /// false.
        /// </summary>
        private bool _radioOn = true;
        // адаптер числится отключённым — пробуем включить сами один раз на сессию,
        // чтобы пользователю не пришлось идти в диспетчер устройств
        private int _wifiWakeupTries;

        // мониторинг
        private MonList _lstMon;
        private TextBox _txtMonHost;
        private ComboBox _cmbInterval;
        private Button _btnMonAdd;
        private Button _btnMonRemove;
        private PingMonitor _mon;

        // параметры
        private CheckBox _chkAutostart;
        private CheckBox _chkTray;
        private CheckBox _chkNotifyLoss;
        private CheckBox _chkNotifyRecover;
        private ComboBox _cmbThreshold;
        private Button _btnOpenSettings;

        // журнал
        private ListBox _lstLog;
        private Button _btnLogClear;
        private Button _btnLogSave;
        private Button _btnLogOpen;

        // нижняя панель
        private Label _statusLabel;
        private LinkLabel _footer;
        private Panel _header;
        private Timer _pollTimer;
        private Timer _wifiTimer;
        /// <summary>
        /// Set while a scan worker runs so that overlapping timer ticks and button clicks return at
        /// once; cleared in the UI callback, or on the worker thread when BeginInvoke fails.
        /// </summary>
        private bool _wifiScanBusy;

        /// <summary>
        /// A normal window: no About box, not started in the tray, not embedded.
        /// </summary>
        public MainForm() : this(false, false) { }

        public MainForm(bool showAbout) : this(showAbout, false) { }

        public MainForm(bool showAbout, bool startInTray)
            : this(showAbout, startInTray, false)
        {
        }

        /// <summary>
        /// The order matters: settings before BuildUi, controls before engine events are wired,
        /// hosts synced before the monitor starts, and the interface list loaded before the startup
        /// log line, which names the selected interface.
        /// </summary>
        public MainForm(bool showAbout, bool startInTray, bool embedded)
        {
            _startInTray = startInTray;
            _embedded = embedded;
            _settings = AppSettings.Load();
            // The About box waits for the first Shown event, so it opens as a modal dialog over a
            // main window that is already visible.
            if (showAbout) Shown += delegate { ShowAbout(); };
            Text = "Сетевой менеджер";
            ClientSize = new Size(560, 740);
            _appIcon = GetAppIcon();
            Icon = _appIcon;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);
            BuildUi();
            _mtr = new MtrEngine();
            _mtr.RoundComplete += OnMtrRound;
            _mtr.TargetSample += OnMtrSample;
            _mon = new PingMonitor();
            _mon.Threshold = _settings.LossThreshold;
            _mon.HostDown += OnMonDown;
            _mon.HostUp += OnMonUp;
            SyncMonitorHosts();
            _mon.Start();
            // Rewrites the Run registry value from the saved flag on each normal start; an
            // embedded instance leaves the registry alone here.
            if (!embedded) RestoreAutostart(_settings.Autostart);
            RefreshInterfaces();
            RefreshProfiles();
            RefreshWifiIfaces();
            UpdateStatus();
            Logger.Write("Программа запущена. Интерфейс: " + (_curIface != null ? _curIface.Name : "не выбран") + ".");
            // Subscribed after the startup entry is written; from here on each Logger entry is
            // appended to the log tab through OnLogEntry.
            Logger.EntryAdded += OnLogEntry;
            _pollTimer = new Timer();
            _pollTimer.Interval = 2000;
            // Every 2 s the status line is rebuilt and the monitor list redrawn from the
            // PingMonitor snapshot.
            _pollTimer.Tick += delegate { UpdateStatus(); };
            _pollTimer.Start();
            _wifiTimer = new Timer();
            _wifiTimer.Interval = 6000;
            // Ticks every 6 s but scans only while the scan toggle is on; ScanWifi also skips on
            // its own when busy, without an adapter or with the radio off.
            _wifiTimer.Tick += delegate { if (_tglScan.Checked) ScanWifi(); };
            _wifiTimer.Start();
        }

        /// <summary>
        /// Lays out the header, the tab control with its six pages, the status label and the footer
        /// at fixed pixel positions inside the 560×740 client area, then the tray icon and its
        /// menu.
        /// </summary>
        private void BuildUi()
        {
            _tip = new ToolTip();
            _header = new Panel();
            _header.Location = new Point(10, 8);
            _header.Size = new Size(540, 46);
            _header.Paint += PaintHeader;
            Controls.Add(_header);
            var tabs = new TabControl();
            tabs.Location = new Point(10, 60);
            tabs.Size = new Size(540, 590);
            tabs.Padding = new Point(14, 4);
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabs.DrawItem += PaintTab;
            Controls.Add(tabs);
            // Pages are built in display order; each builder stores its controls in fields that
            // the refresh methods called later from the constructor rely on.
            tabs.TabPages.Add(BuildProfilesTab());
            tabs.TabPages.Add(BuildMtrTab());
            tabs.TabPages.Add(BuildWifiTab());
            tabs.TabPages.Add(BuildMonitorTab());
            tabs.TabPages.Add(BuildParamsTab());
            tabs.TabPages.Add(BuildLogTab());
            _statusLabel = new Label();
            _statusLabel.Location = new Point(10, 658);
            _statusLabel.Size = new Size(540, 54);
            _statusLabel.ForeColor = Color.FromArgb(60, 60, 60);
            Controls.Add(_statusLabel);
            _footer = new LinkLabel();
            _footer.Location = new Point(10, 716);
            _footer.Size = new Size(540, 20);
            _footer.TextAlign = ContentAlignment.MiddleCenter;
            _footer.Text = "О программе · Автор проекта — Студия Пример · author.example";
            _footer.LinkArea = new LinkArea(0, _footer.Text.Length);
            _footer.LinkClicked += delegate { ShowAbout(); };
            Controls.Add(_footer);

            // An embedded form gets no tray icon or tray menu, so _tray stays null for its whole
            // life.
            if (!_embedded)
            {
            var menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem("Открыть", null, delegate { ShowFromTray(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Выход", null, delegate { ExitApplication(); }));
            _tray = new NotifyIcon();
            _tray.Icon = _appIcon;
            _tray.Text = "Сетевой менеджер";
            _tray.ContextMenuStrip = menu;
            _tray.Visible = true;
            _tray.DoubleClick += delegate { ShowFromTray(); };
            }
        }

        /// <summary>
        /// Paints the header as a rounded rectangle of radius 10 filled with a horizontal gradient
        /// from Theme.Accent to Theme.AccentDark, with a bold 13 pt title and a subtitle in the
        /// form's font.
        /// </summary>
        private void PaintHeader(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = _header.ClientRectangle;
            using (GraphicsPath p = ToggleSwitch.RoundedRect(r, 10f))
            using (LinearGradientBrush br = new LinearGradientBrush(r, Theme.Accent, Theme.AccentDark, LinearGradientMode.Horizontal))
                g.FillPath(br, p);
            using (Font f = new Font("Segoe UI", 13f, FontStyle.Bold))
            using (SolidBrush b = new SolidBrush(Color.White))
                g.DrawString("Сетевой менеджер", f, b, 16f, 5f);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(205, 225, 255)))
                g.DrawString("Профили · MTR · Wi-Fi · мониторинг пинга", Font, b, 18f, 27f);
        }

        /// <summary>
        /// Owner-draws each tab header: the selected tab gets an accent fill with white text, the
        /// others Theme.TabIdle with dark accent text, both centred in e.Bounds.
        /// </summary>
        private void PaintTab(object sender, DrawItemEventArgs e)
        {
            var tabs = (TabControl)sender;
            // DrawItem can arrive with a negative index, and there is no page to draw then.
            if (e.Index < 0) return;
            bool sel = tabs.SelectedIndex == e.Index;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = e.Bounds;
            Color bg = sel ? Theme.Accent : Theme.TabIdle;
            using (GraphicsPath p = ToggleSwitch.RoundedRect(r, 6f))
            using (SolidBrush b = new SolidBrush(bg))
                g.FillPath(b, p);
            string text = tabs.TabPages[e.Index].Text;
            using (SolidBrush b = new SolidBrush(sel ? Color.White : Theme.AccentDark))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                g.DrawString(text, tabs.Font, b, r, sf);
            }
        }

        /// <summary>
        /// Draws an interface entry with a green dot when Up and a red one otherwise, plus an "off"
        /// suffix for down interfaces; items that are not IfaceInfo are skipped.
        /// </summary>
        private void PaintIfaceItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            var cmb = (ComboBox)sender;
            var it = cmb.Items[e.Index] as IfaceInfo;
            if (it == null) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = e.Bounds;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            Color bg = selected ? Color.FromArgb(219, 233, 251) : Color.White;
            using (SolidBrush b = new SolidBrush(bg))
                g.FillRectangle(b, r);
            Color dot = it.Up ? Theme.Success : Theme.Danger;
            // An 8×8 dot, centred vertically and 6 px from the left; the text starts at 20 px so
            // it clears the dot.
            Rectangle dr = new Rectangle(r.X + 6, r.Y + (r.Height - 8) / 2, 8, 8);
            using (SolidBrush b = new SolidBrush(dot))
                g.FillEllipse(b, dr);
            using (SolidBrush b = new SolidBrush(Theme.TextDark))
            using (StringFormat sf = new StringFormat())
            {
                sf.LineAlignment = StringAlignment.Center;
                // NoWrap keeps long adapter names on one line inside the fixed item height.
                sf.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                g.DrawString(it.Name + (it.Up ? "" : "  (откл.)"), Font, b,
                    new RectangleF(r.X + 20, r.Y, r.Width - 24, r.Height), sf);
            }
        }

        // ЖУРНАЛ
        private TabPage BuildLogTab()
        {
            // Builds the log tab and fills the list with the last 500 lines from Logger.ReadTail,
            // the same cap that OnLogEntry enforces later, then scrolls to the newest line.
            var page = new TabPage("Журнал");
            var lbl = new Label();
            lbl.Location = new Point(12, 12);
            lbl.AutoSize = true;
            lbl.Text = "Все действия программы (что и когда делалось):";
            page.Controls.Add(lbl);
            _lstLog = new ListBox();
            _lstLog.Location = new Point(12, 32);
            _lstLog.Size = new Size(500, 440);
            _lstLog.IntegralHeight = false;
            _lstLog.Font = new Font("Consolas", 8.5f);
            _lstLog.BackColor = Color.White;
            _lstLog.BorderStyle = BorderStyle.FixedSingle;
            _lstLog.ScrollAlwaysVisible = true;
            _lstLog.HorizontalScrollbar = true;
            // MultiExtended allows Shift and Ctrl selection, which is what CopyLogLines(true)
            // copies.
            _lstLog.SelectionMode = SelectionMode.MultiExtended;
            page.Controls.Add(_lstLog);
            AttachLogContextMenu(_lstLog);
            _btnLogClear = Theme.MakeButton("Очистить журнал", ButtonKind.Danger, 12, 480, 140, 27);
            _btnLogClear.Click += delegate
            {
                // Clears both the log file and the list; the context menu's clear item does
                // exactly the same.
                Logger.ClearFile();
                _lstLog.Items.Clear();
                SetStatus("Журнал очищен.", Color.FromArgb(90, 90, 90));
            };
            page.Controls.Add(_btnLogClear);
            _btnLogSave = Theme.MakeButton("Сохранить как…", ButtonKind.Neutral, 158, 480, 130, 27);
            _btnLogSave.Click += delegate { SaveLogAs(); };
            page.Controls.Add(_btnLogSave);
            _btnLogOpen = Theme.MakeButton("Открыть папку журнала", ButtonKind.Primary, 294, 480, 180, 27);
            _btnLogOpen.Click += delegate
            {
                // Hands Logger.FilePath to the shell, which opens it with whatever program is
                // associated with it; a failure only shows in the status line.
                try { Process.Start(Logger.FilePath); } catch (Exception ex) { SetStatus("Не удалось открыть: " + ex.Message, Color.Red); }
            };
            page.Controls.Add(_btnLogOpen);
            var note = new Label();
            note.Location = new Point(12, 518);
            note.Size = new Size(500, 60);
            note.ForeColor = Theme.TextFaint;
            note.Text = "Журнал пишется в log.txt в папке настроек и запоминает последних 500 событий. Удобно, чтобы разобраться, почему что-то не сработало.";
            page.Controls.Add(note);
            List<string> tail = Logger.ReadTail(500);
            _lstLog.BeginUpdate();
            for (int i = 0; i < tail.Count; i++) _lstLog.Items.Add(tail[i]);
            _lstLog.EndUpdate();
            // Setting TopIndex to the last index scrolls the list to its end.
            if (_lstLog.Items.Count > 0) _lstLog.TopIndex = _lstLog.Items.Count - 1;
            return page;
        }

        // вызывается из любого потока — отдаём в UI
        private void OnLogEntry(string line)
        {
            // After disposal BeginInvoke would throw, so the call is skipped; the catch covers a
            // handle that is not yet created or is destroyed in between.
            if (IsDisposed) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (_lstLog == null || _lstLog.IsDisposed) return;
                    _lstLog.Items.Add(line);
                    while (_lstLog.Items.Count > 500) _lstLog.Items.RemoveAt(0);
                    _lstLog.TopIndex = _lstLog.Items.Count - 1;
                });
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Adds the copy, select-all and clear menu items and the Ctrl+C / Ctrl+A shortcuts;
        /// selection works on lb, while CopyLogLines always reads _lstLog, the list this is
        /// attached to.
        /// </summary>
        private void AttachLogContextMenu(ListBox lb)
        {
            var ctx = new ContextMenuStrip();
            var miCopyLine = new ToolStripMenuItem("Копировать строку", null, delegate { CopyLogLines(false); });
            miCopyLine.ShortcutKeyDisplayString = "Ctrl+C";
            ctx.Items.Add(miCopyLine);
            ctx.Items.Add(new ToolStripMenuItem("Копировать выделенное", null, delegate { CopyLogLines(true); }));
            ctx.Items.Add(new ToolStripMenuItem("Копировать всё", null, delegate { CopyLogLines(null); }));
            ctx.Items.Add(new ToolStripSeparator());
            ctx.Items.Add(new ToolStripMenuItem("Выделить всё", null, delegate { SelectAllLog(lb); }));
            ctx.Items.Add(new ToolStripMenuItem("Очистить журнал", null, delegate
            {
                Logger.ClearFile();
                lb.Items.Clear();
                SetStatus("Журнал очищен.", Color.FromArgb(90, 90, 90));
            }));
            lb.ContextMenuStrip = ctx;
            lb.KeyDown += delegate(object s, KeyEventArgs ke)
            {
                if (ke.Control && ke.KeyCode == Keys.C)
                {
                    // Ctrl+C copies every selected line when more than one is selected, otherwise
                    // just the current line; SuppressKeyPress keeps the key from reaching the list
                    // box itself.
                    CopyLogLines(lb.SelectedIndices.Count > 1);
                    ke.Handled = true;
                    ke.SuppressKeyPress = true;
                }
                else if (ke.Control && ke.KeyCode == Keys.A)
                {
                    SelectAllLog(lb);
                    ke.Handled = true;
                    ke.SuppressKeyPress = true;
                }
            };
        }

        /// <summary>
        /// Selects every line inside BeginUpdate/EndUpdate, so a long log is repainted once rather
        /// than once per item.
        /// </summary>
        private static void SelectAllLog(ListBox lb)
        {
            lb.ClearSelected();
            lb.BeginUpdate();
            for (int i = 0; i < lb.Items.Count; i++) lb.SetSelected(i, true);
            lb.EndUpdate();
        }

        // mode: false — только текущая строка; true — выделенные; null — всё
        private void CopyLogLines(bool? mode)
        {
            // Collects lines in list order and joins them with Environment.NewLine; when nothing
            // is collected the clipboard is left untouched.
            var lines = new List<string>();
            if (mode == null)
            {
                for (int i = 0; i < _lstLog.Items.Count; i++) lines.Add((string)_lstLog.Items[i]);
            }
            else if (mode == true)
            {
                for (int i = 0; i < _lstLog.SelectedIndices.Count; i++)
                    lines.Add((string)_lstLog.Items[_lstLog.SelectedIndices[i]]);
            }
            else
            {
                // With no selection the last line is copied: a three-line log with nothing
                // selected copies the third line, and an empty log copies nothing.
                int idx = _lstLog.SelectedIndex;
                if (idx >= 0) lines.Add((string)_lstLog.Items[idx]);
                else if (_lstLog.Items.Count > 0) lines.Add((string)_lstLog.Items[_lstLog.Items.Count - 1]);
            }
            if (lines.Count == 0) return;
            try
            {
                // Clipboard access can fail, for example while another program holds the clipboard
                // open, so any error goes to the status line instead.
                Clipboard.SetText(string.Join(Environment.NewLine, lines.ToArray()));
                SetStatus("Скопировано строк: " + lines.Count + ".", Color.FromArgb(20, 130, 60));
            }
            catch (Exception ex) { SetStatus("Не удалось скопировать: " + ex.Message, Color.Red); }
        }

        /// <summary>
        /// Saves what the list shows, at most 500 lines, rather than the log file itself;
        /// cancelling the dialog does nothing.
        /// </summary>
        private void SaveLogAs()
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "Текстовый файл (*.txt)|*.txt|Все файлы (*.*)|*.*";
                sfd.FileName = "netmanager-log.txt";
                sfd.DefaultExt = "txt";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var lines = new List<string>();
                    for (int i = 0; i < _lstLog.Items.Count; i++) lines.Add((string)_lstLog.Items[i]);
                    File.WriteAllLines(sfd.FileName, lines.ToArray());
                    SetStatus("Журнал сохранён: " + sfd.FileName, Color.FromArgb(20, 130, 60));
                }
                catch (Exception ex) { SetStatus("Ошибка сохранения: " + ex.Message, Color.Red); }
            }
        }

        // ПРОФИЛИ
        private TabPage BuildProfilesTab()
        {
            // Builds the interface picker, the editable IP/DNS group with its radios and captions,
            // and the saved-profile list with its action buttons.
            var page = new TabPage("Профили");
            var lblIf = new Label();
            lblIf.Location = new Point(12, 17); lblIf.AutoSize = true; lblIf.Text = "Интерфейс:";
            page.Controls.Add(lblIf);
            _cmbIface = new ComboBox();
            _cmbIface.Location = new Point(104, 12); _cmbIface.Size = new Size(236, 25);
            _cmbIface.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbIface.DrawMode = DrawMode.OwnerDrawFixed;
            _cmbIface.DrawItem += PaintIfaceItem;
            // A selection change loads the chosen interface's live configuration through
            // OnIfaceChanged.
            _cmbIface.SelectedIndexChanged += OnIfaceChanged;
            page.Controls.Add(_cmbIface);
            _tip.SetToolTip(_cmbIface, "Сетевой интерфейс (зелёный — активен, красный — выключен)");
            var btnRef = Theme.MakeButton("Обновить", ButtonKind.Primary, 348, 11, 90, 27);
            // Refresh reloads both the interface list and the profile list from _settings.
            btnRef.Click += delegate { RefreshInterfaces(); RefreshProfiles(); };
            page.Controls.Add(btnRef);

            // Текущая конфигурация — те же поля активны, можно менять
            var curGrp = new GroupBox();
            curGrp.Location = new Point(12, 46); curGrp.Size = new Size(500, 258);
            curGrp.Text = "Настройки IP и DNS (можно изменить)";
            page.Controls.Add(curGrp);

            // панели режимов получают явный цвет фона — иначе на глубоком ресайзе
            // у кнопок-переключателей в углу остаются пятна со старым фоном формы
            var ipMode = new Panel();
            ipMode.Location = new Point(0, 16); ipMode.Size = new Size(480, 40);
            ipMode.BorderStyle = BorderStyle.None;
            ipMode.BackColor = curGrp.BackColor;
            curGrp.Controls.Add(ipMode);
            var dnsMode = new Panel();
            dnsMode.Location = new Point(0, 128); dnsMode.Size = new Size(480, 42);
            dnsMode.BorderStyle = BorderStyle.None;
            dnsMode.BackColor = curGrp.BackColor;
            curGrp.Controls.Add(dnsMode);

            _radDhcp = MakeRadio(ipMode, 2, "Получать IP-адрес автоматически (DHCP)");
            _radStatic = MakeRadio(ipMode, 22, "Использовать следующий IP-адрес:");
            _radDnsAuto = MakeRadio(dnsMode, 4, "Получать адрес DNS-сервера автоматически");
            _radDnsManual = MakeRadio(dnsMode, 24, "Использовать следующие адреса DNS-серверов:");

            // подписи обобщаем под подключения и ставим в столбик — длинные русские
            // названия («Предпочтительный DNS-сервер») не вмещались в одну строку
            _capsIp = new Label[3];
            _capsIp[0] = MakeCurCaption(curGrp, "IP-адрес:", 58);
            _capsIp[1] = MakeCurCaption(curGrp, "Маска подсети:", 82);
            _capsIp[2] = MakeCurCaption(curGrp, "Основной шлюз:", 106);
            _capsDns = new Label[2];
            _capsDns[0] = MakeCurCaption(curGrp, "Предпочтительный DNS:", 174);
            _capsDns[1] = MakeCurCaption(curGrp, "Альтернативный DNS:", 198);

            // Defaults are set before the CheckedChanged handlers are attached, so UpdateEditState
            // is not called while the text boxes are still missing.
            _radDhcp.Checked = true;
            _radDnsAuto.Checked = true;
            _radDhcp.CheckedChanged += delegate { UpdateEditState(); };
            _radStatic.CheckedChanged += delegate { UpdateEditState(); };
            _radDnsAuto.CheckedChanged += delegate { UpdateEditState(); };
            _radDnsManual.CheckedChanged += delegate { UpdateEditState(); };
            // The two DNS boxes share one row: preferred at x 170 and alternate at x 328.
            _txtCurIp = MakeCurBox(curGrp, 170, 56, 314);
            _txtCurMask = MakeCurBox(curGrp, 170, 80, 314);
            _txtCurGw = MakeCurBox(curGrp, 170, 104, 314);
            _txtCurDns1 = MakeCurBox(curGrp, 170, 172, 150);
            _txtCurDns2 = MakeCurBox(curGrp, 328, 172, 156);
            _tip.SetToolTip(_txtCurIp, "IPv4-адрес — доступно при выбранном «Использовать следующий IP-адрес»");
            _tip.SetToolTip(_txtCurMask, "Маска подсети, например 255.255.255.0");
            _tip.SetToolTip(_txtCurGw, "Основной шлюз (можно оставить пустым)");
            _tip.SetToolTip(_txtCurDns1, "Предпочтительный DNS — доступно при ручной настройке DNS");
            _tip.SetToolTip(_txtCurDns2, "Альтернативный DNS (необязательно)");
            _btnApplyCur = Theme.MakeButton("Применить изменения", ButtonKind.Success, 326, 224, 158, 26);
            _btnApplyCur.Click += delegate { ApplyCurrentConfig(); };
            curGrp.Controls.Add(_btnApplyCur);
            _tip.SetToolTip(_btnApplyCur, "Применить выбранные настройки IP/DNS к интерфейсу");
            // Enter in any of the five boxes applies the whole group, the same as the Apply
            // button.
            AttachEnterApply(_txtCurIp);
            AttachEnterApply(_txtCurMask);
            AttachEnterApply(_txtCurGw);
            AttachEnterApply(_txtCurDns1);
            AttachEnterApply(_txtCurDns2);

            var lblPr = new Label();
            lblPr.Location = new Point(12, 312); lblPr.AutoSize = true; lblPr.Text = "Сохранённые профили:";
            page.Controls.Add(lblPr);
            _lstProfiles = new ListBox();
            _lstProfiles.Location = new Point(12, 332); _lstProfiles.Size = new Size(500, 92);
            _lstProfiles.IntegralHeight = false; _lstProfiles.BorderStyle = BorderStyle.FixedSingle;
            // Double-click and the Apply button both go through ApplySelectedProfile.
            _lstProfiles.DoubleClick += delegate { ApplySelectedProfile(); };
            page.Controls.Add(_lstProfiles);
            _tip.SetToolTip(_lstProfiles, "Двойной клик — применить профиль. Профили: IP, маска, шлюз, DNS.");
            var btnApply = Theme.MakeButton("Применить", ButtonKind.Success, 12, 430, 100, 27);
            btnApply.Click += delegate { ApplySelectedProfile(); };
            page.Controls.Add(btnApply);
            var btnSaveCur = Theme.MakeButton("Сохранить текущие…", ButtonKind.Primary, 118, 430, 150, 27);
            btnSaveCur.Click += delegate { SaveCurrentProfile(); };
            page.Controls.Add(btnSaveCur);
            _tip.SetToolTip(btnSaveCur, "Записать текущие настройки интерфейса как профиль");
            var btnEdit = Theme.MakeButton("Изменить…", ButtonKind.Neutral, 274, 430, 110, 27);
            btnEdit.Click += delegate { EditSelectedProfile(); };
            page.Controls.Add(btnEdit);
            var btnDel = Theme.MakeButton("Удалить", ButtonKind.Danger, 390, 430, 122, 27);
            btnDel.Click += delegate { DeleteSelectedProfile(); };
            page.Controls.Add(btnDel);
            var btnDhcp = Theme.MakeButton("DHCP (автоматически)", ButtonKind.Success, 12, 464, 160, 27);
            btnDhcp.Click += delegate { ApplyDhcpNow(); };
            page.Controls.Add(btnDhcp);
            _tip.SetToolTip(btnDhcp, "Получать адрес, маску, шлюз и DNS автоматически");
            var btnNcpa = Theme.MakeButton("Сетевые подключения", ButtonKind.Neutral, 178, 464, 200, 27);
            btnNcpa.Click += delegate { Launch("ncpa.cpl", "сетевые подключения"); };
            page.Controls.Add(btnNcpa);
            var btnRenew = Theme.MakeButton("Обновить IP", ButtonKind.Primary, 384, 464, 128, 27);
            btnRenew.Click += delegate { RenewLease(); };
            page.Controls.Add(btnRenew);
            _tip.SetToolTip(btnRenew, "ipconfig /release + /renew для интерфейса");
            var note1 = new Label();
            note1.Location = new Point(12, 498); note1.Size = new Size(500, 70);
            note1.ForeColor = Color.FromArgb(90, 90, 90);
            note1.Text = "Профили позволяют быстро переключаться между разными настройками сети — например, «Дом» (статический адрес) и «Работа» (DHCP). Двойной клик по профилю применяет его. Все профили хранятся локально в настройках программы.";
            page.Controls.Add(note1);
            return page;
        }

        /// <summary>
        /// Rebuilds the interface combo box while keeping the previous choice by name, falling back
        /// to the name saved in settings and then to the first entry.
        /// </summary>
        private void RefreshInterfaces()
        {
            _loadingIface = true;
            // On first run _curIface is null, so the interface name stored in settings picks the
            // initial item.
            string prevName = _curIface != null ? _curIface.Name : _settings.Interface;
            _cmbIface.Items.Clear();
            List<IfaceInfo> list = NetUtil.ListInterfaces(false);
            int keepIdx = 0;
            for (int i = 0; i < list.Count; i++)
            {
                _cmbIface.Items.Add(list[i]);
                // If that name is not in the new list keepIdx stays 0; for example a removed
                // adapter leads to the first remaining interface being selected.
                if (list[i].Name == prevName) keepIdx = i;
            }
            _loadingIface = false;
            if (_cmbIface.Items.Count > 0)
            {
                // Items.Clear reset the selection to -1, so this assignment raises
                // SelectedIndexChanged and OnIfaceChanged reloads the configuration.
                _cmbIface.SelectedIndex = keepIdx;
            }
            else
            {
                // With no interfaces the fields show dashes, both radios are set to automatic and
                // UpdateEditState disables everything.
                _curIface = null;
                SetCurrentValues("—", "—", "—", "—", "—");
                SetRadioState(true, true);
                UpdateEditState();
            }
        }

        /// <summary>
        /// Stores the selected interface, persists its name so the next start selects it again, and
        /// reloads its live configuration into the fields.
        /// </summary>
        private void OnIfaceChanged(object sender, EventArgs e)
        {
            // Ignores the events raised while RefreshInterfaces is adding items.
            if (_loadingIface) return;
            _curIface = _cmbIface.SelectedItem as IfaceInfo;
            if (_curIface != null)
            {
                _settings.Interface = _curIface.Name;
                _settings.Save();
            }
            UpdateCurrentConfigLabel();
        }

        /// <summary>
        /// Places a text box of width w in the group; the height is fixed at 23.
        /// </summary>
        private static TextBox MakeCurBox(GroupBox grp, int x, int y, int w)
        {
            var tb = new TextBox();
            tb.Location = new Point(x, y);
            tb.Size = new Size(w, 23);
            grp.Controls.Add(tb);
            return tb;
        }

        /// <summary>
        /// Adds a radio button at x 14 inside the given panel; the panel defines which buttons it
        /// is grouped with.
        /// </summary>
        private static RadioButton MakeRadio(Control parent, int y, string text)
        {
            var r = new RadioButton();
            r.Location = new Point(14, y);
            r.Size = new Size(466, 18);
            r.Text = text;
            parent.Controls.Add(r);
            return r;
        }

        /// <summary>
        /// Captions are separate labels so UpdateEditState can grey them out together with their
        /// boxes.
        /// </summary>
        private static Label MakeCurCaption(GroupBox grp, string text, int y)
        {
            var l = new Label();
            l.Location = new Point(36, y); l.Size = new Size(130, 18);
            l.ForeColor = Color.FromArgb(110, 116, 126);
            l.Text = text;
            grp.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Reads the interface's live settings with NetUtil.GetCurrentConfig and shows them in the
        /// fields and radios; called after every successful apply.
        /// </summary>
        private void UpdateCurrentConfigLabel()
        {
            if (_curIface == null)
            {
                SetCurrentValues("—", "—", "—", "—", "—");
                SetRadioState(true, true);
                UpdateEditState();
                return;
            }
            IpConfig cfg = NetUtil.GetCurrentConfig(_curIface.Name);
            SetCurrentValues(cfg.Ip, cfg.Mask, cfg.Gateway, cfg.Dns1, cfg.Dns2);
            // DNS counts as automatic whenever the configuration does not report static DNS
            // servers.
            SetRadioState(cfg.Dhcp, !cfg.DnsStatic);
            UpdateEditState();
        }

        /// <summary>
        /// Sets both buttons of each pair explicitly; each change raises CheckedChanged and
        /// therefore UpdateEditState.
        /// </summary>
        private void SetRadioState(bool dhcpAddr, bool dhcpDns)
        {
            _radDhcp.Checked = dhcpAddr;
            _radStatic.Checked = !dhcpAddr;
            _radDnsAuto.Checked = dhcpDns;
            _radDnsManual.Checked = !dhcpDns;
        }

        private void SetCurrentValues(string ip, string mask, string gw, string dns1, string dns2)
        {
            _txtCurIp.Text = ip;
            _txtCurMask.Text = mask;
            _txtCurGw.Text = gw;
            _txtCurDns1.Text = dns1;
            _txtCurDns2.Text = dns2;
        }

        // поля активны только в ручном режиме — по умолчанию выключены
        private void UpdateEditState()
        {
            // Radios need a selected interface; the address boxes also need the static radio and
            // the DNS boxes the manual DNS radio. For example DHCP address with manual DNS enables
            // only the two DNS boxes and their captions.
            bool hasIface = _curIface != null;
            _radDhcp.Enabled = hasIface;
            _radStatic.Enabled = hasIface;
            _radDnsAuto.Enabled = hasIface;
            _radDnsManual.Enabled = hasIface;
            bool staticAddr = hasIface && _radStatic.Checked;
            _txtCurIp.Enabled = staticAddr;
            _txtCurMask.Enabled = staticAddr;
            _txtCurGw.Enabled = staticAddr;
            // Null checks let this run before the caption arrays have been created.
            if (_capsIp != null) for (int i = 0; i < _capsIp.Length; i++) _capsIp[i].Enabled = staticAddr;
            bool manualDns = hasIface && _radDnsManual.Checked;
            _txtCurDns1.Enabled = manualDns;
            _txtCurDns2.Enabled = manualDns;
            if (_capsDns != null) for (int i = 0; i < _capsDns.Length; i++) _capsDns[i].Enabled = manualDns;
            // Apply stays enabled in DHCP mode too, because switching an interface to automatic is
            // also applied through it.
            _btnApplyCur.Enabled = hasIface;
        }

        /// <summary>
        /// Lists the profiles in _settings order; the items are the NetProfile objects themselves,
        /// so the list shows their ToString text and selections refer to the stored instances.
        /// </summary>
        private void RefreshProfiles()
        {
            _lstProfiles.BeginUpdate();
            _lstProfiles.Items.Clear();
            for (int i = 0; i < _settings.Profiles.Count; i++) _lstProfiles.Items.Add(_settings.Profiles[i]);
            _lstProfiles.EndUpdate();
        }

        private NetProfile SelectedProfile()
        {
            return _lstProfiles.SelectedItem as NetProfile;
        }

        /// <summary>
        /// Applies the selected profile to the interface chosen now, not necessarily the one it was
        /// saved from.
        /// </summary>
        private void ApplySelectedProfile()
        {
            NetProfile p = SelectedProfile();
            if (p == null) { SetStatus("Выберите профиль в списке.", Color.FromArgb(150, 100, 0)); return; }
            // The profile is rebound to the current interface and saved before applying, so a
            // profile saved on one adapter can be reused on another.
            if (_curIface != null && p.Interface != _curIface.Name)
            {
                p.Interface = _curIface.Name;
                _settings.Save();
            }
            SetStatus("Применяю профиль «" + p.Name + "»…", Color.FromArgb(0, 92, 190));
            // NetUtil.ApplyProfile runs on a pool thread so the window stays responsive; the
            // outcome is logged and shown on the UI thread, and the fields are reloaded on
            // success.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                // This runs off the UI thread. The result comes back through BeginInvoke, which
                // needs the form's handle; a form closed meanwhile drops it.
                bool ok = NetUtil.ApplyProfile(p, out err);
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                {
                    if (ok)
                    {
                        Logger.Write("Профиль «" + p.Name + "» применён к интерфейсу " + p.Interface + ".");
                        SetStatus("Профиль «" + p.Name + "» применён.", Color.FromArgb(20, 130, 60));
                        UpdateCurrentConfigLabel();
                    }
                    else
                    {
                        Logger.Write("Ошибка применения профиля «" + p.Name + "»: " + err);
                        SetStatus("Ошибка: " + err, Color.Red);
                    }
                });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Switches the current interface to automatic address and DNS; the interface name is
        /// copied first so a later selection change cannot alter what the worker applies to.
        /// </summary>
        private void ApplyDhcpNow()
        {
            if (_curIface == null) { SetStatus("Интерфейс не выбран.", Color.Red); return; }
            string iface = _curIface.Name;
            SetStatus("Переключаю на DHCP…", Color.FromArgb(0, 92, 190));
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                bool ok = NetUtil.ApplyDhcp(iface, out err);
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                {
                    if (ok)
                    {
                        Logger.Write("Интерфейс " + iface + " переведён на DHCP.");
                        SetStatus("Интерфейс переведён в режим DHCP.", Color.FromArgb(20, 130, 60));
                        UpdateCurrentConfigLabel();
                    }
                    else
                    {
                        Logger.Write("Ошибка DHCP (" + iface + "): " + err);
                        SetStatus("Ошибка: " + err, Color.Red);
                    }
                });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Runs the release/renew through NetUtil.RenewLease on a pool thread and reloads the
        /// fields on success.
        /// </summary>
        private void RenewLease()
        {
            if (_curIface == null) { SetStatus("Интерфейс не выбран.", Color.Red); return; }
            string iface = _curIface.Name;
            SetStatus("Обновляю адрес (ipconfig /renew)…", Color.FromArgb(0, 92, 190));
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                bool ok = NetUtil.RenewLease(iface, out err);
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                {
                    if (ok)
                    {
                        Logger.Write("Адрес обновлён на интерфейсе " + iface + " (ipconfig /renew).");
                        SetStatus("Адрес обновлён.", Color.FromArgb(20, 130, 60));
                        UpdateCurrentConfigLabel();
                    }
                    else
                    {
                        Logger.Write("Ошибка обновления адреса (" + iface + "): " + err);
                        SetStatus("Ошибка: " + err, Color.Red);
                    }
                });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Reads the radios and trimmed field texts on the UI thread, validates them, then applies
        /// them in the background; controls are never touched from the worker.
        /// </summary>
        private void ApplyCurrentConfig()
        {
            if (_curIface == null) { SetStatus("Интерфейс не выбран.", Color.Red); return; }
            bool dhcpAddr = _radDhcp.Checked;
            bool dhcpDns = _radDnsAuto.Checked;
            string ip = _txtCurIp.Text.Trim();
            string mask = _txtCurMask.Text.Trim();
            string gw = _txtCurGw.Text.Trim();
            string d1 = _txtCurDns1.Text.Trim();
            string d2 = _txtCurDns2.Text.Trim();
            // Validation runs before any work is queued, so invalid input only produces a red
            // status message.
            string verr = ValidateConfig(dhcpAddr, ip, mask, gw, dhcpDns, d1, d2);
            if (verr != null) { SetStatus(verr, Color.Red); return; }
            string iface = _curIface.Name;
            SetStatus("Применяю настройки к " + iface + "…", Color.FromArgb(0, 92, 190));
            // Disabled while the worker runs to block a second apply; UpdateEditState in the
            // callback enables it again whether or not the apply succeeded.
            _btnApplyCur.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                bool ok = NetUtil.ApplyConfig(iface, dhcpAddr, ip, mask, gw, dhcpDns, d1, d2, out err);
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                {
                    UpdateEditState();
                    if (ok)
                    {
                        Logger.Write("Настройки применены к интерфейсу " + iface + ": " +
                            ConfigSummary(dhcpAddr, ip, mask, gw, dhcpDns, d1, d2) + ".");
                        SetStatus("Настройки применены к " + iface + ".", Color.FromArgb(20, 130, 60));
                        UpdateCurrentConfigLabel();
                    }
                    else
                    {
                        Logger.Write("Ошибка применения настроек (" + iface + "): " + err);
                        SetStatus("Ошибка: " + err, Color.Red);
                    }
                });
                }
                catch (InvalidOperationException) { }
            });
        }

        // null — всё в порядке, иначе описание первой найденной ошибки
        private static string ValidateConfig(bool dhcpAddr, string ip, string mask, string gw, bool dhcpDns, string d1, string d2)
        {
            // Address fields are checked only in static mode and DNS fields only in manual mode,
            // in the order IP, mask, gateway, DNS 1, DNS 2, and the first problem is returned;
            // gateway and the second DNS may be empty. For example a static address with an empty
            // mask returns the mask message even if DNS is also wrong.
            if (!dhcpAddr)
            {
                if (ip.Length == 0) return "Введите IPv4-адрес.";
                if (!NetUtil.IsValidIp(ip)) return "Некорректный IP-адрес: " + ip;
                if (mask.Length == 0) return "Введите маску подсети.";
                if (!NetUtil.IsValidMask(mask)) return "Некорректная маска: " + mask;
                if (gw.Length > 0 && !NetUtil.IsValidIp(gw)) return "Некорректный шлюз: " + gw;
            }
            if (!dhcpDns)
            {
                if (d1.Length == 0) return "Введите предпочтительный DNS-сервер.";
                if (!NetUtil.IsValidIp(d1)) return "Некорректный DNS: " + d1;
                if (d2.Length > 0 && !NetUtil.IsValidIp(d2)) return "Некорректный альтернативный DNS: " + d2;
            }
            return null;
        }

        private static string ConfigSummary(bool dhcpAddr, string ip, string mask, string gw, bool dhcpDns, string d1, string d2)
        {
            string s = dhcpAddr ? "DHCP (адрес автоматически)" : ip + " / " + mask + (gw.Length > 0 ? " → " + gw : "");
            s += dhcpDns ? ", DNS автоматически" : ", DNS " + d1 + (d2.Length > 0 ? " + " + d2 : "");
            return s;
        }

        /// <summary>
        /// Treats Enter in the field as Apply; SuppressKeyPress keeps the key from reaching the
        /// text box.
        /// </summary>
        private void AttachEnterApply(Control c)
        {
            c.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                e.Handled = true;
                e.SuppressKeyPress = true;
                ApplyCurrentConfig();
            };
        }

        /// <summary>
        /// Copies the interface's live configuration into a new profile, asks for a name that
        /// defaults to the interface name, then adds, saves and selects it.
        /// </summary>
        private void SaveCurrentProfile()
        {
            if (_curIface == null) { SetStatus("Интерфейс не выбран.", Color.Red); return; }
            IpConfig cfg = NetUtil.GetCurrentConfig(_curIface.Name);
            // Nothing is saved when the interface has no IPv4 address and is not on DHCP; a DHCP
            // interface is saved even without an address.
            if (cfg.Ip.Length == 0 && !cfg.Dhcp) { SetStatus("У интерфейса нет IPv4-адреса — сохранять нечего.", Color.Red); return; }
            var p = new NetProfile();
            p.Interface = _curIface.Name;
            p.Dhcp = cfg.Dhcp;
            p.Ip = cfg.Ip;
            p.Mask = cfg.Mask;
            p.Gateway = cfg.Gateway;
            p.Dns1 = cfg.Dns1;
            p.Dns2 = cfg.Dns2;
            string name = Prompt("Сохранить профиль", "Имя профиля:", _curIface.Name);
            // Cancel returns null and nothing is stored; a blank or whitespace name becomes the
            // default profile name.
            if (name == null) return;
            p.Name = name.Trim().Length > 0 ? name.Trim() : "Профиль";
            _settings.Profiles.Add(p);
            _settings.Save();
            RefreshProfiles();
            // Selects the new object by reference, which works because RefreshProfiles adds the
            // same instances that _settings holds.
            _lstProfiles.SelectedItem = p;
            Logger.Write("Сохранён профиль «" + p.Name + "» (" + p.Summary + ").");
            SetStatus("Профиль «" + p.Name + "» сохранён.", Color.FromArgb(20, 130, 60));
        }

        /// <summary>
        /// Edits name, address, mask, gateway and both DNS servers in a modal dialog; the DHCP flag
        /// and the interface are left as they were.
        /// </summary>
        private void EditSelectedProfile()
        {
            NetProfile p = SelectedProfile();
            if (p == null) { SetStatus("Выберите профиль для изменения.", Color.FromArgb(150, 100, 0)); return; }
            using (var dlg = ProfileDialog(p))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The boxes are found by the Name keys that ProfileDialog assigns; both lists
                    // of names must stay in step for these casts to find their controls.
                    p.Name = ((TextBox)dlg.Controls["txtName"]).Text.Trim();
                    p.Ip = ((TextBox)dlg.Controls["txtIp"]).Text.Trim();
                    p.Mask = ((TextBox)dlg.Controls["txtMask"]).Text.Trim();
                    p.Gateway = ((TextBox)dlg.Controls["txtGw"]).Text.Trim();
                    p.Dns1 = ((TextBox)dlg.Controls["txtDns1"]).Text.Trim();
                    p.Dns2 = ((TextBox)dlg.Controls["txtDns2"]).Text.Trim();
                    if (p.Name.Length == 0) p.Name = "Профиль";
                    _settings.Save();
                    RefreshProfiles();
                    _lstProfiles.SelectedItem = p;
                    Logger.Write("Профиль «" + p.Name + "» изменён (" + p.Summary + ").");
                    SetStatus("Профиль «" + p.Name + "» обновлён.", Color.FromArgb(20, 130, 60));
                }
            }
        }

        /// <summary>
        /// Builds but does not show the edit dialog: six label and text box rows 34 px apart,
        /// filled from p, with Save as the accept button and Cancel as the cancel button. The
        /// caller shows and disposes the form.
        /// </summary>
        private Form ProfileDialog(NetProfile p)
        {
            var f = new Form();
            f.Text = "Профиль сети";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(340, 260);
            f.Font = Font;
            if (_appIcon != null) f.Icon = _appIcon;
            string[] labels = { "Имя:", "IP-адрес:", "Маска:", "Шлюз:", "DNS 1:", "DNS 2:" };
            string[] texts = { p.Name, p.Ip, p.Mask, p.Gateway, p.Dns1, p.Dns2 };
            string[] names = { "txtName", "txtIp", "txtMask", "txtGw", "txtDns1", "txtDns2" };
            for (int i = 0; i < labels.Length; i++)
            {
                var l = new Label();
                l.Location = new Point(16, 14 + i * 34); l.AutoSize = true; l.Text = labels[i];
                f.Controls.Add(l);
                var tb = new TextBox();
                tb.Name = names[i];
                tb.Location = new Point(110, 10 + i * 34); tb.Size = new Size(210, 23);
                tb.Text = texts[i];
                f.Controls.Add(tb);
            }
            var ok = new Button(); ok.Text = "Сохранить"; ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(144, 218); ok.Size = new Size(90, 28);
            f.Controls.Add(ok);
            var cancel = new Button(); cancel.Text = "Отмена"; cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(240, 218); cancel.Size = new Size(80, 28);
            f.Controls.Add(cancel);
            f.AcceptButton = ok;
            f.CancelButton = cancel;
            return f;
        }

        private void DeleteSelectedProfile()
        {
            NetProfile p = SelectedProfile();
            if (p == null) { SetStatus("Выберите профиль для удаления.", Color.FromArgb(150, 100, 0)); return; }
            if (MessageBox.Show("Удалить профиль «" + p.Name + "»?", "Сетевой менеджер",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Removes by reference and then rewrites the list; the log line can still name the
            // profile because p is held locally.
            _settings.Profiles.Remove(p);
            _settings.Save();
            RefreshProfiles();
            Logger.Write("Профиль «" + p.Name + "» удалён.");
            SetStatus("Профиль удалён.", Color.FromArgb(90, 90, 90));
        }

        // MTR
        private TabPage BuildMtrTab()
        {
            var page = new TabPage("MTR");
            var lbl = new Label();
            lbl.Location = new Point(12, 16); lbl.AutoSize = true; lbl.Text = "Узел:";
            page.Controls.Add(lbl);
            _txtMtrHost = new TextBox();
            _txtMtrHost.Location = new Point(56, 12); _txtMtrHost.Size = new Size(230, 25);
            _txtMtrHost.Text = "8.8.8.8";
            _txtMtrHost.KeyDown += delegate(object s, KeyEventArgs ke)
            {
                // Enter in the target box starts a run, just like the Start button.
                if (ke.KeyCode == Keys.Return) { StartMtr(); ke.Handled = true; }
            };
            page.Controls.Add(_txtMtrHost);
            _tip.SetToolTip(_txtMtrHost, "IP-адрес или имя домена (например, 8.8.8.8 или google.com)");
            _btnMtrStart = Theme.MakeButton("Старт", ButtonKind.Success, 294, 11, 90, 27);
            _btnMtrStart.Click += delegate { StartMtr(); };
            page.Controls.Add(_btnMtrStart);
            _btnMtrStop = Theme.MakeButton("Стоп", ButtonKind.Danger, 390, 11, 90, 27);
            _btnMtrStop.Enabled = false;
            _btnMtrStop.Click += delegate { StopMtr(); };
            page.Controls.Add(_btnMtrStop);

            _graph = new LatencyGraph();
            _graph.Location = new Point(12, 46); _graph.Size = new Size(500, 140);
            page.Controls.Add(_graph);
            _tip.SetToolTip(_graph, "График задержки до узла. Красные засечки внизу — потери пинга.");

            _lstHops = new ListView();
            _lstHops.Location = new Point(12, 194); _lstHops.Size = new Size(500, 300);
            _lstHops.View = View.Details;
            _lstHops.FullRowSelect = true;
            _lstHops.GridLines = false;
            StyleHopList();
            _lstHops.Columns.Add("№", 34, HorizontalAlignment.Left);
            _lstHops.Columns.Add("Адрес", 140, HorizontalAlignment.Left);
            _lstHops.Columns.Add("Имя хоста", 130, HorizontalAlignment.Left);
            _lstHops.Columns.Add("Потеря", 60, HorizontalAlignment.Right);
            _lstHops.Columns.Add("Посл.", 48, HorizontalAlignment.Right);
            _lstHops.Columns.Add("Сред.", 48, HorizontalAlignment.Right);
            _lstHops.Columns.Add("Мин.", 48, HorizontalAlignment.Right);
            _lstHops.Columns.Add("Макс.", 48, HorizontalAlignment.Right);
            page.Controls.Add(_lstHops);
            _tip.SetToolTip(_lstHops, "Хопы маршрута: потери и задержки (мс) по каждому роутеру");
            _lblMtrInfo = new Label();
            _lblMtrInfo.Location = new Point(12, 502); _lblMtrInfo.Size = new Size(500, 80);
            _lblMtrInfo.ForeColor = Color.FromArgb(90, 90, 90);
            _lblMtrInfo.Text = "MTR совмещает traceroute и ping: программа последовательно пингует каждый хоп маршрута, считая потери и задержки. Нажмите «Старт», чтобы начать анализ.";
            page.Controls.Add(_lblMtrInfo);
            return page;
        }

        private void StyleHopList()
        {
            _lstHops.BorderStyle = BorderStyle.FixedSingle;
            _lstHops.HideSelection = false;
        }

        /// <summary>
        /// Clears the graph and hop list, starts the engine on the trimmed target, and locks the
        /// target box and Start button until Stop.
        /// </summary>
        private void StartMtr()
        {
            string target = _txtMtrHost.Text.Trim();
            if (target.Length == 0) { SetStatus("Введите узел для MTR.", Color.FromArgb(150, 100, 0)); return; }
            _graph.Clear();
            _lstHops.Items.Clear();
            _mtr.Start(target, 1200, 600);
            _btnMtrStart.Enabled = false;
            _btnMtrStop.Enabled = true;
            _txtMtrHost.Enabled = false;
            Logger.Write("MTR запущен: " + target + ".");
            SetStatus("MTR запущен: " + target + "…", Color.FromArgb(0, 92, 190));
        }

        private void StopMtr()
        {
            _mtr.Stop();
            _btnMtrStart.Enabled = true;
            _btnMtrStop.Enabled = false;
            _txtMtrHost.Enabled = true;
            Logger.Write("MTR остановлен.");
            SetStatus("MTR остановлен.", Color.FromArgb(90, 90, 90));
        }

        /// <summary>
        /// RoundComplete comes from the engine's thread; the hop list is redrawn on the UI thread,
        /// and a form that is closing drops the update.
        /// </summary>
        private void OnMtrRound()
        {
            if (IsDisposed) return;
            try { BeginInvoke((MethodInvoker)delegate { RefreshMtrList(); }); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Each reply time from the target is converted to float and added to the graph on the UI
        /// thread.
        /// </summary>
        private void OnMtrSample(double rtt)
        {
            if (IsDisposed) return;
            float value = (float)rtt;
            try { BeginInvoke((MethodInvoker)delegate { _graph.AddSample(value); }); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Rebuilds every row from a fresh _mtr.Snapshot each round rather than updating rows in
        /// place.
        /// </summary>
        private void RefreshMtrList()
        {
            List<MtrHop> hops = _mtr.Snapshot();
            _lstHops.BeginUpdate();
            _lstHops.Items.Clear();
            for (int i = 0; i < hops.Count; i++)
            {
                MtrHop h = hops[i];
                var item = new ListViewItem(h.Ttl.ToString());
                // Hops without an address show an asterisk; long host names are cut to 22
                // characters by Shorten.
                item.SubItems.Add(h.Address.Length > 0 ? h.Address : "*");
                item.SubItems.Add(h.Name.Length > 0 ? Shorten(h.Name, 22) : "");
                item.SubItems.Add(h.LossText);
                item.SubItems.Add(h.LastText);
                item.SubItems.Add(h.AvgText);
                item.SubItems.Add(h.BestText);
                item.SubItems.Add(h.WorstText);
                // Rows with at least half the probes lost are drawn red, for example 5 lost of 10
                // sent; hops with nothing sent yet keep the default colour.
                if (h.Sent > 0 && h.LossPct >= 50) item.ForeColor = Color.FromArgb(200, 50, 45);
                _lstHops.Items.Add(item);
            }
            _lstHops.EndUpdate();
            // Once the engine reports the target reached, the info label's help text is replaced
            // with the target address and the hop count.
            if (_mtr.TargetReached)
                _lblMtrInfo.Text = "Цель достигнута: " + _mtr.TargetAddress + ". Хопов в маршруте: " + hops.Count + ".";
        }

        /// <summary>
        /// Cuts to max characters including the ellipsis: a 30-character name with max 22 becomes
        /// its first 21 characters plus the ellipsis; null and short strings are returned
        /// unchanged.
        /// </summary>
        private static string Shorten(string s, int max)
        {
            if (s == null || s.Length <= max) return s;
            return s.Substring(0, max - 1) + "…";
        }

        // WI-FI
        private TabPage BuildWifiTab()
        {
            // Builds the Wi-Fi tab: scan toggle, refresh and radio buttons,
            // band/sort/search/hidden filters over a WifiList, and the connect, auto-connect,
            // forget and disconnect actions.
            var page = new TabPage("Wi-Fi");
            _tglScan = new ToggleSwitch();
            _tglScan.Location = new Point(12, 10);
            _tglScan.CheckedChanged += OnScanToggled;
            page.Controls.Add(_tglScan);
            _lblScan = new Label();
            _lblScan.Location = new Point(76, 15); _lblScan.AutoSize = true;
            _lblScan.Font = new Font(Font, FontStyle.Bold);
            _lblScan.Text = "Сканирование сетей";
            page.Controls.Add(_lblScan);
            _tip.SetToolTip(_tglScan, "Периодически обновлять список Wi-Fi сетей (каждые 6 секунд)");
            _btnWifiRefresh = Theme.MakeButton("Обновить", ButtonKind.Primary, 248, 11, 110, 27);
            _btnWifiRefresh.Click += delegate { ScanWifi(); };
            page.Controls.Add(_btnWifiRefresh);
            _btnWifiRadio = Theme.MakeButton("Wi-Fi выкл.", ButtonKind.Warning, 366, 11, 146, 27);
            _btnWifiRadio.Click += delegate { ToggleRadio(); };
            page.Controls.Add(_btnWifiRadio);
            _tip.SetToolTip(_btnWifiRadio, "Включить/выключить радио Wi-Fi адаптера");
            _lstWifi = new WifiList();
            _lstWifi.Location = new Point(12, 108); _lstWifi.Size = new Size(500, 220);
            page.Controls.Add(_lstWifi);
            _tip.SetToolTip(_lstWifi, "Доступные Wi-Fi сети: столбики — уровень сигнала, замочек — есть пароль");

            // фильтры списка (частота / сортировка)
            var lblBand = new Label();
            lblBand.Location = new Point(12, 51); lblBand.AutoSize = true; lblBand.Text = "Частота:";
            page.Controls.Add(lblBand);
            _cmbWifiBand = new ComboBox();
            _cmbWifiBand.Location = new Point(72, 47); _cmbWifiBand.Size = new Size(110, 25);
            _cmbWifiBand.DropDownStyle = ComboBoxStyle.DropDownList;
            // Item order matters: ApplyWifiFilter maps index 1, 2 and 3 to these band labels and
            // index 0 to no band filter.
            _cmbWifiBand.Items.AddRange(new object[] { "Все", "2.4 ГГц", "5 ГГц", "6 ГГц" });
            _cmbWifiBand.SelectedIndex = 0;
            _cmbWifiBand.SelectedIndexChanged += delegate { ApplyWifiFilter(); };
            page.Controls.Add(_cmbWifiBand);
            _tip.SetToolTip(_cmbWifiBand, "Показывать сети только выбранной полосы");
            var lblSort = new Label();
            lblSort.Location = new Point(196, 51); lblSort.AutoSize = true; lblSort.Text = "Сортировка:";
            page.Controls.Add(lblSort);
            _cmbWifiSort = new ComboBox();
            _cmbWifiSort.Location = new Point(284, 47); _cmbWifiSort.Size = new Size(150, 25);
            _cmbWifiSort.DropDownStyle = ComboBoxStyle.DropDownList;
            // Index 1 sorts by frequency and index 2 by name; index 0 applies no sort at all.
            _cmbWifiSort.Items.AddRange(new object[] { "По сигналу", "По частоте", "По имени" });
            _cmbWifiSort.SelectedIndex = 0;
            _cmbWifiSort.SelectedIndexChanged += delegate { ApplyWifiFilter(); };
            page.Controls.Add(_cmbWifiSort);
            _tip.SetToolTip(_cmbWifiSort, "Порядок сетей в списке");

            var lblSrch = new Label();
            lblSrch.Location = new Point(12, 82); lblSrch.AutoSize = true; lblSrch.Text = "Поиск:";
            page.Controls.Add(lblSrch);
            _txtWifiSearch = new TextBox();
            _txtWifiSearch.Location = new Point(72, 78); _txtWifiSearch.Size = new Size(170, 25);
            // Each keystroke repaints the clear button and refilters the cached list; no scan is
            // started.
            _txtWifiSearch.TextChanged += delegate { UpdateSearchClear(); ApplyWifiFilter(); };
            page.Controls.Add(_txtWifiSearch);
            _tip.SetToolTip(_txtWifiSearch, "Фильтр списка по имени сети (SSID)");
            // рисованная кнопка ✕ без border/shadow (стандартный ✕ в WinForms
            // визуально стоит не на месте — смещена вправо, даже с отступом)
            _btnSearchClear = new Button();
            _btnSearchClear.FlatStyle = FlatStyle.Flat;
            _btnSearchClear.FlatAppearance.BorderSize = 0;
            _btnSearchClear.BackColor = Color.White;
            _btnSearchClear.FlatAppearance.MouseOverBackColor = Color.FromArgb(230, 234, 240);
            _btnSearchClear.Cursor = Cursors.Hand;
            // Placed over the right end of the search box and brought to the front so it appears
            // inside the box.
            _btnSearchClear.Location = new Point(218, 79);
            _btnSearchClear.Size = new Size(22, 23);
            _btnSearchClear.TabStop = false;
            _btnSearchClear.Paint += delegate(object sender, PaintEventArgs pe)
            {
                // The cross is dark when there is text to clear and light grey otherwise.
                bool active = _txtWifiSearch.Text.Length > 0;
                Color xc = active ? Color.FromArgb(90, 96, 106) : Color.FromArgb(200, 204, 210);
                pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Two round-capped strokes reaching 3.5 px from the centre of the painted area
                // form the cross.
                float cx = pe.ClipRectangle.Width / 2f, cy = pe.ClipRectangle.Height / 2f, s = 3.5f;
                using (var pen = new Pen(xc, 1.6f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pe.Graphics.DrawLine(pen, cx - s, cy - s, cx + s, cy + s);
                    pe.Graphics.DrawLine(pen, cx + s, cy - s, cx - s, cy + s);
                }
            };
            _btnSearchClear.Click += delegate
            {
                // Setting Text to empty raises TextChanged, which refilters the list and repaints
                // this button.
                if (_txtWifiSearch.Text.Length > 0) _txtWifiSearch.Text = "";
                _txtWifiSearch.Focus();
            };
            page.Controls.Add(_btnSearchClear);
            _btnSearchClear.BringToFront();
            _tip.SetToolTip(_btnSearchClear, "Очистить поиск");
            UpdateSearchClear();
            _chkWifiHidden = new CheckBox();
            _chkWifiHidden.Location = new Point(260, 81); _chkWifiHidden.AutoSize = true;
            _chkWifiHidden.Text = "Показывать скрытые сети";
            _chkWifiHidden.CheckedChanged += delegate { ApplyWifiFilter(); };
            page.Controls.Add(_chkWifiHidden);
            _tip.SetToolTip(_chkWifiHidden, "Сети, которые не показывают своё имя (SSID), но есть сохранённый профиль");

            var btnCon = Theme.MakeButton("Подключить", ButtonKind.Success, 12, 336, 120, 27);
            btnCon.Click += delegate { ConnectSelectedWifi(); };
            page.Controls.Add(btnCon);
            _tip.SetToolTip(btnCon, "Если сеть с паролем и профиля нет — спросит пароль");
            var btnAuto = Theme.MakeButton("Авто-подключение", ButtonKind.Primary, 138, 336, 170, 27);
            btnAuto.Click += delegate { ToggleAutoConnect(); };
            page.Controls.Add(btnAuto);
            _tip.SetToolTip(btnAuto, "Включить/выключить автоподключение выбранной сети (профиля)");
            var btnForget = Theme.MakeButton("Забыть", ButtonKind.Danger, 314, 336, 98, 27);
            btnForget.Click += delegate { ForgetSelectedWifi(); };
            page.Controls.Add(btnForget);
            _tip.SetToolTip(btnForget, "Удалить сохранённый профиль сети");
            var btnDisc = Theme.MakeButton("Отключить", ButtonKind.Danger, 418, 336, 94, 27);
            btnDisc.Click += delegate { DisconnectWifi(); };
            page.Controls.Add(btnDisc);
            var note = new Label();
            note.Location = new Point(12, 374); note.Size = new Size(500, 120);
            note.ForeColor = Color.FromArgb(90, 90, 90);
            note.Text = "«Сканирование сетей» — периодический автообновляемый список сетей. «Авто-подключение» делает сеть автоподключаемой в Windows. «Забыть» удаляет профиль (сеть исчезнет из списка сохранённых, пароль стирается). Тумблер «Wi-Fi выкл./вкл.» управляет радио адаптера.";
            page.Controls.Add(note);
            return page;
        }

        /// <summary>
        /// Colours the label green when scanning is on and red when off; turning it on scans at
        /// once instead of waiting for the next 6 s tick.
        /// </summary>
        private void OnScanToggled(object sender, EventArgs e)
        {
            _lblScan.ForeColor = _tglScan.Checked ? Color.FromArgb(20, 130, 60) : Color.FromArgb(170, 60, 55);
            if (_tglScan.Checked) ScanWifi();
        }

        /// <summary>
        /// Settles the Wi-Fi state in three steps: interfaces seen by wlanapi enable everything and
        /// start a scan; otherwise a disabled adapter found by NetUtil.ListWirelessAdapters enables
        /// only the radio button; otherwise an enabled but unlisted adapter is retried every 2 s up
        /// to 10 times, after which Wi-Fi is shown as missing.
        /// </summary>
        private void RefreshWifiIfaces()
        {
            string err;
            List<WifiIface> list = WifiApi.EnumInterfaces(out err);
            if (list.Count > 0)
            {
                _wifiWakeupTries = 0;
                _wifiPresent = true;
                // When several interfaces are present only the first one is used.
                _wifiIface = list[0].Id;
                _btnWifiRadio.Enabled = true;
                _btnWifiRefresh.Enabled = true;
                _tglScan.Enabled = true;
                bool? on = WifiApi.GetRadioOn(_wifiIface);
                // A null radio state is treated as on.
                _radioOn = on ?? true;
                UpdateRadioButtonText();
                ScanWifi();
                return;
            }

            // wlansvc запущена, но интерфейсы wlanapi не видны — возможно, адаптер выключен (dot11_power_setting).
            // Диагностика: проверяем WMI/реестр, чтобы отличить «выключен» от «не установлен».
            var adapters = NetUtil.ListWirelessAdapters();
            for (int i = 0; i < adapters.Count; i++)
            {
                var ap = adapters[i];
                Logger.Write("Найден Wi-Fi адаптер через WMI/реестр: " + ap.Name + " (" + ap.Desc +
                    "), включён: " + (ap.Enabled ? "да" : "нет") + ".");
                // The first disabled adapter ends the search; its Id becomes the target of the
                // radio button, and refresh and scanning stay disabled until it is switched on.
                if (!ap.Enabled)
                {
                    _wifiWakeupTries = 0;
                    _wifiPresent = true;
                    _wifiIface = ap.Id;
                    _radioOn = false;
                    _btnWifiRadio.Enabled = true;
                    _btnWifiRefresh.Enabled = false;
                    _tglScan.Enabled = false;
                    _wifiAll.Clear();
                    _lstWifi.Items.Clear();
                    UpdateRadioButtonText();
                    _lblScan.Text = "Wi-Fi адаптер «" + ap.Name + "» отключён — нажмите «Wi-Fi вкл.»";
                    _lblScan.ForeColor = Color.FromArgb(200, 110, 0);
                    return;
                }
            }

            // Ten tries 2 s apart give the service about 20 s before the adapter is reported
            // missing.
            if (adapters.Count > 0 && _wifiWakeupTries < 10)
            {
                // адаптер уже включён в диспетчере, но wlansvc поднимает интерфейс с задержкой —
                // перечитываем список через 2 с, пока сервис не отдаст интерфейсы (до 10 попыток)
                _wifiWakeupTries++;
                Logger.Write("Адаптер включён, но ещё не виден wlanapi — повтор " + _wifiWakeupTries + " через 2 с.");
                _lblScan.Text = "Wi-Fi адаптер запускается… (попытка " + _wifiWakeupTries + " из 10)";
                _lblScan.ForeColor = Color.FromArgb(0, 92, 190);
                var t = new Timer { Interval = 2000 };
                // One-shot timer: on its first tick it stops and disposes itself, and does nothing
                // more if the form is already disposed.
                t.Tick += delegate { t.Stop(); t.Dispose(); if (!IsDisposed) RefreshWifiIfaces(); };
                t.Start();
                return;
            }

            // Reached with no adapters at all or after the tenth retry; the counter is reset so a
            // later refresh starts counting from zero.
            _wifiWakeupTries = 0;
            _wifiPresent = false;
            _btnWifiRadio.Enabled = false;
            _btnWifiRefresh.Enabled = false;
            _tglScan.Enabled = false;
            _wifiAll.Clear();
            _lstWifi.Items.Clear();
            _lblScan.Text = "Wi-Fi не найден (нет адаптера/службы WLAN)";
            _lblScan.ForeColor = Color.FromArgb(150, 155, 165);
        }

        private void UpdateRadioButtonText()
        {
            _btnWifiRadio.Text = _radioOn ? "Wi-Fi выкл." : "Wi-Fi вкл.";
        }

        /// <summary>
        /// Asks WifiApi to flip the radio on a pool thread; the button stays disabled until the
        /// answer arrives, and _radioOn changes only on success.
        /// </summary>
        private void ToggleRadio()
        {
            if (!_wifiPresent) return;
            bool target = !_radioOn;
            Logger.Write("Запрос: Wi-Fi радио " + (target ? "включить" : "выключить") + ".");
            SetStatus(target ? "Включаю Wi-Fi адаптер…" : "Выключаю Wi-Fi адаптер…", Color.FromArgb(0, 92, 190));
            _btnWifiRadio.Enabled = false;
            Guid iface = _wifiIface;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                bool ok = WifiApi.SetRadioOn(iface, target, out err);
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                {
                    if (IsDisposed) return;
                    _btnWifiRadio.Enabled = true;
                    if (ok)
                    {
                        _radioOn = target;
                        UpdateRadioButtonText();
                        Logger.Write("Wi-Fi радио " + (target ? "включено" : "выключено") + ".");
                        SetStatus(target ? "Wi-Fi включён." : "Wi-Fi выключен.", Color.FromArgb(20, 130, 60));
                        // After a successful switch-on the interface list is reread on a 3 s
                        // one-shot timer; after a switch-off the list is cleared and scanning
                        // disabled straight away.
                        if (target)
                        {
                            // дать адаптеру/сервису время инициализироваться, затем обновить список сетей
                            var t = new Timer { Interval = 3000 };
                            t.Tick += delegate { t.Stop(); t.Dispose(); if (!IsDisposed) RefreshWifiIfaces(); };
                            t.Start();
                        }
                        else
                        {
                            _wifiAll.Clear();
                            _lstWifi.Items.Clear();
                            _btnWifiRefresh.Enabled = false;
                            _tglScan.Enabled = false;
                            _lblScan.Text = "Wi-Fi выключен";
                            _lblScan.ForeColor = Color.FromArgb(170, 60, 55);
                        }
                    }
                    else
                    {
                        Logger.Write("Ошибка переключения Wi-Fi радио: " + err);
                        SetStatus("Ошибка: " + err, Color.Red);
                    }
                });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Triggers a scan, waits 1.2 s, reads the networks on a pool thread and hands them to
        /// ApplyWifiFilter; skipped while a scan is running, without an adapter or with the radio
        /// off.
        /// </summary>
        private void ScanWifi()
        {
            if (!_wifiPresent || _wifiScanBusy) return;
            if (!_radioOn) return;
            _wifiScanBusy = true;
            Guid iface = _wifiIface;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                WifiApi.TriggerScan(iface);
                Thread.Sleep(1200);
                List<WifiNetwork> nets = WifiApi.GetNetworks(iface, out err);
                try
                {
                    if (IsDisposed) return;
                    BeginInvoke((MethodInvoker)delegate
                {
                    _wifiScanBusy = false;
                    // An empty result that comes with an error keeps the previous list and shows
                    // the error; an empty result with no error clears the list.
                    if (nets.Count == 0 && err.Length > 0)
                    {
                        SetStatus("Wi-Fi: " + err, Color.Red);
                        return;
                    }
                    _wifiAll = nets;
                    ApplyWifiFilter();
                });
                }
                catch (InvalidOperationException) { _wifiScanBusy = false; }
            });
        }

        // фильтры: частота (полоса), сортировка, поиск по имени — все на клиенте
        private void UpdateSearchClear()
        {
            // Returns when called before both controls exist.
            if (_btnSearchClear == null || _txtWifiSearch == null) return;
            _btnSearchClear.Invalidate();
        }

        /// <summary>
        /// Builds the visible list from _wifiAll: drops hidden networks unless they are shown,
        /// networks outside the chosen band, and SSIDs not containing the search text ignoring
        /// case; then sorts, refills WifiList and reselects the network that was selected before.
        /// </summary>
        private void ApplyWifiFilter()
        {
            // The filter controls are created one after another and their events can fire during
            // setup, so nothing runs until the sort box exists.
            if (_lstWifi == null || _cmbWifiSort == null) return;
            int bi = _cmbWifiBand.SelectedIndex;
            string band = bi <= 0 ? "" : (bi == 1 ? "2.4 ГГц" : (bi == 2 ? "5 ГГц" : "6 ГГц"));
            bool showHidden = _chkWifiHidden.Checked;
            string s = _txtWifiSearch.Text.Trim().ToLower();
            string selKey = null;
            WifiNetwork curSel = SelectedWifi();
            // The selection is remembered by profile name, or by SSID when there is no profile,
            // because each scan replaces the WifiNetwork objects.
            if (curSel != null)
                selKey = curSel.ProfileName.Length > 0 ? curSel.ProfileName : curSel.Ssid;

            var list = new List<WifiNetwork>();
            for (int i = 0; i < _wifiAll.Count; i++)
            {
                WifiNetwork n = _wifiAll[i];
                if (n.Hidden && !showHidden) continue;
                if (band.Length > 0 && n.BandLabel != band) continue;
                // Search is a substring match on lower-cased text, so "home" matches "MyHome_5G".
                if (s.Length > 0 && n.Ssid.ToLower().IndexOf(s) < 0) continue;
                list.Add(n);
            }
            int si = _cmbWifiSort.SelectedIndex;
            if (si == 1) // по частоте
                list.Sort(delegate(WifiNetwork a, WifiNetwork b) {
                    // Frequency ascending, then the stronger signal first among networks on the
                    // same frequency.
                    int c = a.Frequency.CompareTo(b.Frequency);
                    return c != 0 ? c : b.Signal.CompareTo(a.Signal);
                });
            else if (si == 2) // по имени
                list.Sort(delegate(WifiNetwork a, WifiNetwork b) { return string.Compare(a.Ssid, b.Ssid, true); });

            _lstWifi.BeginUpdate();
            _lstWifi.Items.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                _lstWifi.Items.Add(list[i]);
                if (selKey != null)
                {
                    WifiNetwork n = list[i];
                    string key = n.ProfileName.Length > 0 ? n.ProfileName : n.Ssid;
                    // If several networks share the key, the last of them in the list ends up
                    // selected.
                    if (key == selKey) _lstWifi.SelectedIndex = i;
                }
            }
            _lstWifi.EndUpdate();
        }

        private WifiNetwork SelectedWifi()
        {
            return _lstWifi.SelectedItem as WifiNetwork;
        }

        /// <summary>
        /// Three paths: a saved profile connects by profile name; otherwise a secured network asks
        /// for a password and an open one uses an empty password to create the profile.
        /// </summary>
        private void ConnectSelectedWifi()
        {
            WifiNetwork net = SelectedWifi();
            if (net == null) { SetStatus("Выберите сеть в списке.", Color.FromArgb(150, 100, 0)); return; }
            if (!_wifiPresent) return;
            Guid iface = _wifiIface;
            // Networks marked as not connectable are refused before any worker starts.
            if (!net.Connectable)
            {
                SetStatus("Сеть «" + net.Ssid + "» недоступна для подключения.", Color.Red);
                return;
            }
            if (net.HasProfile)
            {
                SetStatus("Подключаюсь к «" + net.Ssid + "»…", Color.FromArgb(0, 92, 190));
                ThreadPool.QueueUserWorkItem(delegate
                {
                    string err;
                    bool ok = WifiApi.Connect(iface, net.ProfileName, out err);
                    try
                    {
                        BeginInvoke((MethodInvoker)delegate
                    {
                        Logger.Write(ok ? "Подключение к «" + net.Ssid + "» запущено." : "Ошибка подключения к «" + net.Ssid + "»: " + err);
                        SetStatus(ok ? "Подключение к «" + net.Ssid + "» запущено." : "Ошибка: " + err, ok ? Color.FromArgb(0, 92, 190) : Color.Red);
                        // Rescans after the attempt so the list reflects the new connection state.
                        ScanWifi();
                    });
                    }
                    catch (InvalidOperationException) { }
                });
                return;
            }
            string password = "";
            if (net.Secured)
            {
                password = Prompt("Подключение к «" + net.Ssid + "»", "Пароль сети (не менее 8 символов):", "", true);
                // Cancelling the password prompt aborts without creating a profile.
                if (password == null) return;
            }
            SetStatus("Создаю профиль и подключаюсь к «" + net.Ssid + "»…", Color.FromArgb(0, 92, 190));
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                bool ok = WifiApi.ConnectWithPassword(iface, net.Ssid, password, false, out err);
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                {
                    Logger.Write(ok ? "Создан профиль и подключение к «" + net.Ssid + "» запущено." : "Ошибка подключения к «" + net.Ssid + "»: " + err);
                    SetStatus(ok ? "Подключение к «" + net.Ssid + "» запущено." : "Ошибка: " + err, ok ? Color.FromArgb(0, 92, 190) : Color.Red);
                    ScanWifi();
                });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Reads the profile's current auto-connect flag and writes the opposite, synchronously on
        /// the UI thread; a saved profile is required.
        /// </summary>
        private void ToggleAutoConnect()
        {
            WifiNetwork net = SelectedWifi();
            if (net == null) { SetStatus("Выберите сеть в списке.", Color.FromArgb(150, 100, 0)); return; }
            if (!net.HasProfile) { SetStatus("У сети нет сохранённого профиля — сначала подключитесь.", Color.FromArgb(150, 100, 0)); return; }
            bool cur = WifiApi.IsAutoConnect(_wifiIface, net.ProfileName);
            string err;
            if (WifiApi.SetAutoConnect(_wifiIface, net.ProfileName, !cur, out err))
            {
                Logger.Write("Автоподключение «" + net.Ssid + "»: " + (!cur ? "включено" : "выключено") + ".");
                SetStatus("Автоподключение «" + net.Ssid + "»: " + (!cur ? "включено" : "выключено") + ".", Color.FromArgb(20, 130, 60));
            }
            else
            {
                Logger.Write("Ошибка автоподключения «" + net.Ssid + "»: " + err);
                SetStatus("Ошибка: " + err, Color.Red);
            }
        }

        /// <summary>
        /// Deletes the selected network's saved profile after a Yes confirmation, then rescans so
        /// the list updates.
        /// </summary>
        private void ForgetSelectedWifi()
        {
            WifiNetwork net = SelectedWifi();
            if (net == null) { SetStatus("Выберите сеть в списке.", Color.FromArgb(150, 100, 0)); return; }
            if (!net.HasProfile) { SetStatus("У сети нет сохранённого профиля.", Color.FromArgb(150, 100, 0)); return; }
            if (MessageBox.Show("Забыть сеть «" + net.Ssid + "»? Профиль и пароль будут удалены.",
                "Сетевой менеджер", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            string err;
            if (WifiApi.Forget(_wifiIface, net.ProfileName, out err))
            {
                Logger.Write("Сеть «" + net.Ssid + "» удалена из сохранённых (профиль забыт).");
                SetStatus("Сеть «" + net.Ssid + "» удалена из сохранённых.", Color.FromArgb(20, 130, 60));
                ScanWifi();
            }
            else
            {
                Logger.Write("Ошибка удаления профиля «" + net.Ssid + "»: " + err);
                SetStatus("Ошибка: " + err, Color.Red);
            }
        }

        /// <summary>
        /// Disconnects the Wi-Fi interface synchronously; the status says disconnecting because the
        /// code does not wait for the disconnect to finish.
        /// </summary>
        private void DisconnectWifi()
        {
            if (!_wifiPresent) return;
            string err;
            if (WifiApi.Disconnect(_wifiIface, out err))
            {
                Logger.Write("Отключение от Wi-Fi…");
                SetStatus("Отключение от Wi-Fi…", Color.FromArgb(90, 90, 90));
                ScanWifi();
            }
            else
            {
                Logger.Write("Ошибка отключения от Wi-Fi: " + err);
                SetStatus("Ошибка: " + err, Color.Red);
            }
        }

        // МОНИТОРИНГ
        private TabPage BuildMonitorTab()
        {
            // Builds the monitoring tab: the host list, a new-host box, the interval choice and
            // the add, remove and ping-now buttons.
            var page = new TabPage("Мониторинг");
            var lbl = new Label();
            lbl.Location = new Point(12, 14); lbl.AutoSize = true; lbl.Text = "Узлы для пинга:";
            page.Controls.Add(lbl);
            _lstMon = new MonList();
            _lstMon.Location = new Point(12, 36); _lstMon.Size = new Size(330, 320);
            page.Controls.Add(_lstMon);
            _tip.SetToolTip(_lstMon, "Зелёная точка — связь есть, красная — пропал пинг. Данные обновляются в реальном времени.");
            var lblHost = new Label();
            lblHost.Location = new Point(354, 38); lblHost.AutoSize = true; lblHost.Text = "Новый узел:";
            page.Controls.Add(lblHost);
            _txtMonHost = new TextBox();
            _txtMonHost.Location = new Point(354, 58); _txtMonHost.Size = new Size(158, 25);
            _txtMonHost.KeyDown += delegate(object s, KeyEventArgs ke)
            {
                if (ke.KeyCode == Keys.Return) { AddMonitorHost(); ke.Handled = true; }
            };
            page.Controls.Add(_txtMonHost);
            _tip.SetToolTip(_txtMonHost, "IP или домен, например 192.168.1.1 или google.com");
            var lblInt = new Label();
            lblInt.Location = new Point(354, 92); lblInt.AutoSize = true; lblInt.Text = "Интервал, с:";
            page.Controls.Add(lblInt);
            _cmbInterval = new ComboBox();
            _cmbInterval.Location = new Point(354, 112); _cmbInterval.Size = new Size(100, 25);
            _cmbInterval.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbInterval.Items.AddRange(new object[] { "2", "5", "10", "30", "60" });
            // Index 1 selects the 5-second interval as the default.
            _cmbInterval.SelectedIndex = 1;
            page.Controls.Add(_cmbInterval);
            _btnMonAdd = Theme.MakeButton("Добавить", ButtonKind.Success, 354, 148, 158, 27);
            _btnMonAdd.Click += delegate { AddMonitorHost(); };
            page.Controls.Add(_btnMonAdd);
            _btnMonRemove = Theme.MakeButton("Удалить выбранный", ButtonKind.Danger, 354, 182, 158, 27);
            _btnMonRemove.Click += delegate { RemoveMonitorHost(); };
            page.Controls.Add(_btnMonRemove);
            var btnPing = Theme.MakeButton("Пинговать сейчас", ButtonKind.Primary, 354, 216, 158, 27);
            btnPing.Click += delegate { PingSelectedNow(); };
            page.Controls.Add(btnPing);
            var note = new Label();
            note.Location = new Point(12, 370); note.Size = new Size(500, 140);
            note.ForeColor = Color.FromArgb(90, 90, 90);
            note.Text = "Программа периодически пингует добавленные узлы. Если пинг пропадает подряд столько раз, как задано в «Параметрах», узел помечается красным и (опционально) показывается уведомление в трее. Добавляйте, например, свой роутер 192.168.1.1 и проверочный узел 8.8.8.8 — так сразу видно, где пропала связь: дома или у провайдера.";
            page.Controls.Add(note);
            return page;
        }

        /// <summary>
        /// Adds a host to _settings.Hosts with the chosen interval, saves, pushes the list to
        /// PingMonitor and redraws the monitor list.
        /// </summary>
        private void AddMonitorHost()
        {
            string host = _txtMonHost.Text.Trim();
            if (host.Length == 0) { SetStatus("Введите адрес узла.", Color.FromArgb(150, 100, 0)); return; }
            // Duplicates are found by exact, case-sensitive comparison, so "Router" and "router"
            // are both accepted.
            for (int i = 0; i < _settings.Hosts.Count; i++)
                if (_settings.Hosts[i].Host == host)
                {
                    SetStatus("Узел «" + host + "» уже в списке.", Color.FromArgb(150, 100, 0));
                    return;
                }
            int itv;
            // A missing or unparsable choice falls back to 5 seconds.
            int.TryParse(_cmbInterval.SelectedItem != null ? _cmbInterval.SelectedItem.ToString() : "5", out itv);
            if (itv <= 0) itv = 5;
            var h = new MonitorHost();
            h.Host = host;
            h.IntervalSec = itv;
            _settings.Hosts.Add(h);
            _settings.Save();
            _txtMonHost.Clear();
            SyncMonitorHosts();
            RefreshMonList();
            Logger.Write("Узел «" + host + "» добавлен в мониторинг (каждые " + itv + " с).");
            SetStatus("Узел «" + host + "» добавлен в мониторинг.", Color.FromArgb(20, 130, 60));
        }

        /// <summary>
        /// Removes by row index, which relies on the monitor list rows being in _settings.Hosts
        /// order.
        /// </summary>
        private void RemoveMonitorHost()
        {
            int idx = _lstMon.SelectedIndex;
            if (idx < 0 || idx >= _settings.Hosts.Count)
            {
                SetStatus("Выберите узел для удаления.", Color.FromArgb(150, 100, 0));
                return;
            }
            string name = _settings.Hosts[idx].Host;
            _settings.Hosts.RemoveAt(idx);
            _settings.Save();
            SyncMonitorHosts();
            RefreshMonList();
            Logger.Write("Узел «" + name + "» удалён из мониторинга.");
            SetStatus("Узел «" + name + "» удалён.", Color.FromArgb(90, 90, 90));
        }

        /// <summary>
        /// Sends one ping with a 3 s timeout on a pool thread and reports the round-trip time; any
        /// exception counts as no reply.
        /// </summary>
        private void PingSelectedNow()
        {
            int idx = _lstMon.SelectedIndex;
            if (idx < 0 || idx >= _settings.Hosts.Count)
            {
                SetStatus("Выберите узел.", Color.FromArgb(150, 100, 0));
                return;
            }
            string host = _settings.Hosts[idx].Host;
            SetStatus("Пингую " + host + "…", Color.FromArgb(0, 92, 190));
            ThreadPool.QueueUserWorkItem(delegate
            {
                double ms = -1;
                try
                {
                    using (var p = new Ping())
                    {
                        PingReply r = p.Send(host, 3000);
                        // Only a Success reply sets ms; timeouts and other statuses leave it at
                        // -1.
                        if (r != null && r.Status == IPStatus.Success) ms = r.RoundtripTime;
                    }
                }
                catch { }
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                {
                    if (ms >= 0)
                        SetStatus(host + ": " + ms.ToString("0") + " мс — ответ получен.", Color.FromArgb(20, 130, 60));
                    else
                        SetStatus(host + ": нет ответа (тайм-аут или недоступен).", Color.Red);
                });
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Hands the current host list and loss threshold to PingMonitor; called after every change
        /// to the hosts.
        /// </summary>
        private void SyncMonitorHosts()
        {
            _mon.SetHosts(_settings.Hosts);
            _mon.Threshold = _settings.LossThreshold;
        }

        /// <summary>
        /// Redraws the monitor list from _mon.Snapshot and restores the selected row by position if
        /// that row still exists.
        /// </summary>
        private void RefreshMonList()
        {
            List<PingMonitor.MonState> st = _mon.Snapshot();
            int sel = _lstMon.SelectedIndex;
            _lstMon.BeginUpdate();
            _lstMon.Items.Clear();
            for (int i = 0; i < st.Count; i++)
            {
                PingMonitor.MonState s = st[i];
                var it = new MonItem();
                it.Cfg = s.Host;
                it.Up = s.Up;
                it.Sent = s.Sent;
                it.Recv = s.Recv;
                it.Last = s.Last;
                _lstMon.Items.Add(it);
            }
            if (sel >= 0 && sel < _lstMon.Items.Count) _lstMon.SelectedIndex = sel;
            _lstMon.EndUpdate();
        }

        /// <summary>
        /// Raised off the UI thread when a host crosses the failure threshold; shows a warning
        /// balloon if enabled and a tray icon exists, logs the loss and updates the status and
        /// list.
        /// </summary>
        private void OnMonDown(MonitorHost h)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (_settings.NotifyOnLoss && _tray != null)
                        _tray.ShowBalloonTip(5000, "Пропал пинг", "Нет ответа от " + h.Host, ToolTipIcon.Warning);
                    Logger.Write("ПРОПАЛ ПИНГ: " + h.Host + " не отвечает.");
                    SetStatus("Нет связи с " + h.Host + "!", Color.Red);
                    RefreshMonList();
                });
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Counterpart for recovery, gated by NotifyOnRecover instead of NotifyOnLoss.
        /// </summary>
        private void OnMonUp(MonitorHost h)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (_settings.NotifyOnRecover && _tray != null)
                        _tray.ShowBalloonTip(5000, "Связь восстановлена", h.Host + " снова отвечает", ToolTipIcon.Info);
                    Logger.Write("Связь восстановлена: " + h.Host + " снова отвечает.");
                    SetStatus("Связь с " + h.Host + " восстановлена.", Color.FromArgb(20, 130, 60));
                    RefreshMonList();
                });
            }
            catch (InvalidOperationException) { }
        }

        // ПАРАМЕТРЫ
        private TabPage BuildParamsTab()
        {
            // Builds the options tab; each control writes its value to _settings and saves at
            // once.
            var page = new TabPage("Параметры");
            _chkAutostart = new CheckBox();
            _chkAutostart.Location = new Point(16, 20); _chkAutostart.AutoSize = true;
            _chkAutostart.Text = "Запускать при входе в Windows";
            // Initial values are set before the handlers are attached, so building the tab saves
            // nothing and does not touch the registry.
            _chkAutostart.Checked = _settings.Autostart;
            _chkAutostart.CheckedChanged += delegate
            {
                _settings.Autostart = _chkAutostart.Checked;
                _settings.Save();
                RestoreAutostart(_settings.Autostart);
            };
            page.Controls.Add(_chkAutostart);
            _chkTray = new CheckBox();
            _chkTray.Location = new Point(16, 48); _chkTray.AutoSize = true;
            _chkTray.Text = "Сворачивать в трей (не закрывать окно)";
            _chkTray.Checked = _settings.MinimizeToTray;
            _chkTray.CheckedChanged += delegate
            {
                _settings.MinimizeToTray = _chkTray.Checked;
                _settings.Save();
            };
            page.Controls.Add(_chkTray);
            var grp = new GroupBox();
            grp.Location = new Point(12, 88); grp.Size = new Size(500, 120);
            grp.Text = "Уведомления о мониторинге";
            page.Controls.Add(grp);
            _chkNotifyLoss = new CheckBox();
            _chkNotifyLoss.Location = new Point(16, 24); _chkNotifyLoss.AutoSize = true;
            _chkNotifyLoss.Text = "Уведомлять о пропаже пинга";
            _chkNotifyLoss.Checked = _settings.NotifyOnLoss;
            _chkNotifyLoss.CheckedChanged += delegate
            {
                _settings.NotifyOnLoss = _chkNotifyLoss.Checked;
                _settings.Save();
            };
            grp.Controls.Add(_chkNotifyLoss);
            _chkNotifyRecover = new CheckBox();
            _chkNotifyRecover.Location = new Point(16, 52); _chkNotifyRecover.AutoSize = true;
            _chkNotifyRecover.Text = "Уведомлять о восстановлении связи";
            _chkNotifyRecover.Checked = _settings.NotifyOnRecover;
            _chkNotifyRecover.CheckedChanged += delegate
            {
                _settings.NotifyOnRecover = _chkNotifyRecover.Checked;
                _settings.Save();
            };
            grp.Controls.Add(_chkNotifyRecover);
            var lblTh = new Label();
            lblTh.Location = new Point(16, 84); lblTh.AutoSize = true;
            lblTh.Text = "Считать узел недоступным после:";
            grp.Controls.Add(lblTh);
            _cmbThreshold = new ComboBox();
            _cmbThreshold.Location = new Point(210, 80); _cmbThreshold.Size = new Size(90, 25);
            _cmbThreshold.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbThreshold.Items.AddRange(new object[] { "1", "2", "3", "5", "10" });
            // If the saved threshold is not one of the listed values, the box shows 3 (index 2)
            // while the setting keeps its value until the user picks one.
            int tIdx = 2;
            for (int i = 0; i < _cmbThreshold.Items.Count; i++)
                if (int.Parse((string)_cmbThreshold.Items[i]) == _settings.LossThreshold) tIdx = i;
            _cmbThreshold.SelectedIndex = tIdx;
            _cmbThreshold.SelectedIndexChanged += delegate
            {
                // The new threshold goes to the running monitor as well as to the settings file.
                _settings.LossThreshold = int.Parse((string)_cmbThreshold.Items[_cmbThreshold.SelectedIndex]);
                _settings.Save();
                _mon.Threshold = _settings.LossThreshold;
            };
            grp.Controls.Add(_cmbThreshold);
            var lblTh2 = new Label();
            lblTh2.Location = new Point(306, 84); lblTh2.AutoSize = true;
            lblTh2.Text = "неудачных пингов подряд";
            grp.Controls.Add(lblTh2);
            _btnOpenSettings = Theme.MakeButton("Папка настроек", ButtonKind.Neutral, 12, 220, 180, 27);
            _btnOpenSettings.Click += delegate
            {
                try
                {
                    string dir = AppSettings.DirectoryPath;
                    // Creates the settings folder first so it can be opened even before anything
                    // was saved.
                    Directory.CreateDirectory(dir);
                    Process.Start(dir);
                }
                catch (Exception ex) { SetStatus("Не удалось открыть: " + ex.Message, Color.Red); }
            };
            page.Controls.Add(_btnOpenSettings);
            _tip.SetToolTip(_btnOpenSettings, "Открыть папку с settings.xml (профили и список узлов)");
            var note = new Label();
            note.Location = new Point(12, 262); note.Size = new Size(500, 120);
            note.ForeColor = Color.FromArgb(90, 90, 90);
            note.Text = "Уведомления появляются в трее возле часов. Порог определяет, сколько неудачных пингов подряд нужно, чтобы считать узел недоступным — это защищает от ложных срабатываний из-за одиночной потери пакета.";
            page.Controls.Add(note);
            return page;
        }

        /// <summary>
        /// Shows the text in the status label and as the tray tooltip, cut to 60 characters plus an
        /// ellipsis to stay within the length NotifyIcon.Text accepts; the empty catch also covers
        /// embedded mode, where _tray is null.
        /// </summary>
        private void SetStatus(string text, Color color)
        {
            _statusLabel.ForeColor = color;
            _statusLabel.Text = text;
            try
            {
                _tray.Text = text.Length > 60 ? text.Substring(0, 60) + "…" : text;
            }
            catch { }
        }

        /// <summary>
        /// Every 2 s: shows the selected interface's address and mode, the connected SSID when
        /// Wi-Fi is on, and the host count with the number of enabled hosts that are down, in red
        /// when any are. Without an interface the label keeps its last message.
        /// </summary>
        private void UpdateStatus()
        {
            if (_curIface != null)
            {
                IpConfig cfg = NetUtil.GetCurrentConfig(_curIface.Name);
                string info = _curIface.Name + ": " + (cfg.Ip.Length > 0 ? cfg.Ip : "нет адреса") +
                    (cfg.Dhcp ? " (DHCP)" : " (статика)");
                if (_wifiPresent && _radioOn)
                {
                    string ssid = WifiApi.GetConnectedSsid(_wifiIface);
                    info += "\r\nWi-Fi: " + (ssid != null ? ssid : "не подключено");
                }
                int bad = 0;
                List<PingMonitor.MonState> st = _mon.Snapshot();
                // Disabled hosts count in the total but never as unavailable.
                for (int i = 0; i < st.Count; i++) if (st[i].Host.Enabled && !st[i].Up) bad++;
                info += "    Мониторинг: " + st.Count + " узл(ов)";
                if (bad > 0) info += ", недоступно: " + bad;
                _statusLabel.ForeColor = bad > 0 ? Color.FromArgb(170, 60, 55) : Color.FromArgb(60, 60, 60);
                _statusLabel.Text = info;
            }
            RefreshMonList();
        }

        private static string Prompt(string title, string label, string initial)
        {
            return Prompt(title, label, initial, false);
        }

        /// <summary>
        /// Modal single-line input box; returns the text on OK and null on Cancel or close, so
        /// callers can tell an empty answer from cancelling; password masks the input.
        /// </summary>
        private static string Prompt(string title, string label, string initial, bool password)
        {
            using (var f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(340, 120);
                f.Font = new Font("Segoe UI", 9f);
                var lbl = new Label();
                lbl.Location = new Point(14, 12); lbl.Size = new Size(312, 34); lbl.Text = label;
                f.Controls.Add(lbl);
                var tb = new TextBox();
                tb.Location = new Point(14, 48); tb.Size = new Size(312, 25);
                tb.Text = initial;
                tb.UseSystemPasswordChar = password;
                f.Controls.Add(tb);
                var ok = new Button(); ok.Text = "OK"; ok.DialogResult = DialogResult.OK;
                ok.Location = new Point(150, 84); ok.Size = new Size(80, 28);
                f.Controls.Add(ok);
                var cancel = new Button(); cancel.Text = "Отмена"; cancel.DialogResult = DialogResult.Cancel;
                cancel.Location = new Point(236, 84); cancel.Size = new Size(90, 28);
                f.Controls.Add(cancel);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
            }
        }

        /// <summary>
        /// Starts a program or control panel item through the shell and reports a failure in a
        /// warning box.
        /// </summary>
        private static void Launch(string exe, string friendly)
        {
            try { Process.Start(exe); }
            catch (Exception ex) { MessageBox.Show("Не удалось открыть " + friendly + ": " + ex.Message, "Сетевой менеджер", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Uses the icon embedded in the executable, falling back to the generic application icon
        /// when extraction fails or returns nothing.
        /// </summary>
        private static Icon GetAppIcon()
        {
            try
            {
                Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null) return icon;
            }
            catch { }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Modal About dialog owned by this form.
        /// </summary>
        private void ShowAbout()
        {
            using (var f = new Form())
            {
                f.Text = "О программе";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(400, 236);
                f.Font = Font;
                if (_appIcon != null) f.Icon = _appIcon;
                var title = new Label();
                title.Text = "Сетевой менеджер";
                title.Font = new Font(Font.FontFamily, 13f, FontStyle.Bold);
                title.Location = new Point(16, 14); title.AutoSize = true;
                f.Controls.Add(title);
                var ver = new Label();
                ver.Text = "Профили сети, MTR, Wi-Fi, мониторинг · версия 1.0";
                ver.Location = new Point(17, 48); ver.AutoSize = true;
                ver.ForeColor = Color.FromArgb(90, 90, 90);
                f.Controls.Add(ver);
                var desc = new Label();
                desc.Location = new Point(16, 76); desc.Size = new Size(368, 58);
                desc.Text = "Управление настройками сети Windows без выхода из программы: быстрая смена профилей IP/DNS, встроенный MTR с графиком, управление Wi-Fi сетями и пинг-мониторинг узлов с уведомлениями.";
                f.Controls.Add(desc);
                var author = new Label();
                author.Text = "Автор проекта: Студия Пример";
                author.Location = new Point(16, 142); author.AutoSize = true;
                f.Controls.Add(author);
                var link = new LinkLabel();
                link.Text = "https://author.example";
                link.Location = new Point(16, 166); link.AutoSize = true;
                link.LinkArea = new LinkArea(0, link.Text.Length);
                link.LinkClicked += delegate { try { Process.Start("https://author.example"); } catch { } };
                f.Controls.Add(link);
                var ok = new Button(); ok.Text = "Закрыть"; ok.DialogResult = DialogResult.OK;
                ok.Location = new Point(304, 192); ok.Size = new Size(80, 28);
                f.Controls.Add(ok);
                f.AcceptButton = ok;
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Brings the window back from the tray: show it, restore it from minimised and bring it to
        /// the front.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// With the tray option the first request to become visible only creates the window handle,
        /// so BeginInvoke from workers and engine events works while the form stays hidden; every
        /// later call behaves normally.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // /tray: первый «Visible=true» заменён на CreateHandle (форма создаётся скрытой).
            if (_startInTray && !_trayStartHandled)
            {
                _trayStartHandled = true;
                if (value) { CreateHandle(); return; }
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// The only path that really closes the window when minimise-to-tray is on.
        /// </summary>
        private void ExitApplication()
        {
            _reallyExit = true;
            Close();
        }

        /// <summary>
        /// A user close with minimise-to-tray on is cancelled and the window hidden;
        /// ExitApplication and other close reasons release resources and let the form close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_reallyExit && _settings.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            PrepareShutdown();
            base.OnFormClosing(e);
        }

        // Освобождение ресурсов вынесено отдельно: вызывается из OnFormClosing
        // и может быть вызвано извне.
        public void PrepareShutdown()
        {
            // Each step has its own try so one failure does not skip the rest: timers first so no
            // tick reaches disposed engines, then the engines, the tray icon, the icon and a final
            // save.
            try { if (_pollTimer != null) _pollTimer.Stop(); } catch { }
            try { if (_wifiTimer != null) _wifiTimer.Stop(); } catch { }
            try { if (_mtr != null) _mtr.Dispose(); } catch { }
            try { if (_mon != null) _mon.Dispose(); } catch { }
            try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; } } catch { }
            if (_appIcon != null) { _appIcon.Dispose(); _appIcon = null; }
            try { _settings.Save(); } catch { }
        }

        /// <summary>
        /// Writes or removes the per-user Run value that starts the quoted executable path at
        /// logon; a missing key or any registry error is ignored.
        /// </summary>
        private static void RestoreAutostart(bool enable)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (key == null) return;
                    // DeleteValue with false does not throw when the value is already absent.
                    if (enable)
                        key.SetValue("NetManager", "\"" + Application.ExecutablePath + "\"");
                    else
                        key.DeleteValue("NetManager", false);
                }
            }
            catch { }
        }
    }
}
