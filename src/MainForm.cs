/*
 * Runs the main window and tray icon, and drives a background sync thread built around SyncEngine.
 * The constructor builds the layout and tray menu, and subscribes to Log.Line so logged lines
 * appear in the logs panel. OnShown, which SetVisibleCore calls itself for a hidden start, starts
 * the status timer, a thread that waits on the cross-process show signal, and the sync worker.
 * Each worker run gets its own stop and wake events, so RestartWorker can stop one run and start
 * the next without the old thread seeing the new events. PaintStatus reads engine and settings
 * every 500 ms to fill in the status line, the info rows and the tray tooltip.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TellaRex
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Passed unchanged to the SyncEngine constructor; Program sets it true unless --no-tsm was
        /// given.
        /// </summary>
        private bool tsm;
        private bool startHidden;
        /// <summary>
        /// Once set, Quit does nothing more, the show-waiter loop ends, and OnFormClosing lets the
        /// close go through instead of hiding to the tray.
        /// </summary>
        private bool quitting;
        /// <summary>
        /// Makes the tray balloon appear only on the first hide of each run.
        /// </summary>
        private bool toldTray;
        /// <summary>
        /// OnShown can run twice in a hidden start, once from SetVisibleCore and once when the
        /// window is first really shown, so this keeps its startup work to one pass.
        /// </summary>
        private bool started;
        private Thread worker;
        /// <summary>
        /// Start replaces both events; these fields always hold the current run's pair, which
        /// SyncNow, RestartWorker and Quit signal.
        /// </summary>
        private ManualResetEvent stop = new ManualResetEvent(false);
        private AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Written by the worker thread and read by PaintStatus on the UI thread; it is null
        /// between Start and the new SyncEngine's construction.
        /// </summary>
        private SyncEngine engine;
        private Settings settings = new Settings();

        private readonly NotifyIcon tray;
        private readonly Label status;
        private readonly Label dashboardValue, wowValue, sentValue, pricesValue;
        private readonly Button logsButton;
        private readonly Panel logsPanel;
        private readonly RichTextBox logText;
        private readonly TableLayoutPanel layout;
        private readonly System.Windows.Forms.Timer painter;
        private readonly EventWaitHandle showSignal;
        /// <summary>
        /// When true the tray icon stays hidden, the window shows without taking focus, and OnShown
        /// returns early, so no timer, show-waiter or sync worker starts.
        /// </summary>
        public static bool NoTray;

        public MainForm(bool startHidden, bool tsm, EventWaitHandle showSignal)
        {
            this.startHidden = startHidden;
            this.tsm = tsm;
            this.showSignal = showSignal;
            Text = "TellaRex";
            Icon = Program.AppIcon(32);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            // Sizes are given at 96 DPI and scaled; at 144 DPI scale is 1.5, so the minimum
            // becomes 960×450 and the width 1080.
            float scale = DeviceDpi / 96f;
            MinimumSize = new Size((int)(640 * scale), (int)(300 * scale));
            Width = (int)(720 * scale);

            layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(18, 14, 18, 8), BackColor = Theme.Bg };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(layout);

            TableLayoutPanel header = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            PictureBox mark = new PictureBox { Image = Program.AppIcon(48).ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(48, 48), Margin = new Padding(0, 0, 12, 0) };
            FlowLayoutPanel titles = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            titles.Controls.Add(Theme.MakeLabel("TellaRex", Theme.Title, Theme.Ivory));
            status = Theme.MakeLabel("Starting…", Theme.Bold, Theme.Muted);
            titles.Controls.Add(status);
            header.Controls.Add(mark, 0, 0);
            header.Controls.Add(titles, 1, 0);
            header.Controls.Add(Theme.MakeLabel("v" + Program.Version, Theme.Small, Theme.Muted), 2, 0);
            layout.Controls.Add(header);

            TableLayoutPanel info = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, BackColor = Theme.Panel, Padding = new Padding(12, 8, 12, 8), Margin = new Padding(0, 0, 0, 10) };
            info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            dashboardValue = AddRow(info, "Dashboard");
            wowValue       = AddRow(info, "WoW folder");
            sentValue      = AddRow(info, "Last sent");
            pricesValue    = AddRow(info, "Prices");
            layout.Controls.Add(info);

            // Column 4 is the only percent column and takes the spare width, which pushes Quit in
            // column 5 to the right edge.
            TableLayoutPanel bar = new TableLayoutPanel { ColumnCount = 6, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 10) };
            for (int i = 0; i < 4; i++) bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            logsButton = Theme.MakeButton("Logs ▾", (_, __) => ToggleLogs(null));
            bar.Controls.Add(logsButton, 0, 0);
            bar.Controls.Add(Theme.MakeButton("Sync now", (_, __) => SyncNow(), true), 1, 0);
            bar.Controls.Add(Theme.MakeButton("Open dashboard", (_, __) => OpenDashboard()), 2, 0);
            bar.Controls.Add(Theme.MakeButton("Settings", (_, __) => OpenSettings()), 3, 0);
            Button quit = Theme.MakeButton("Quit", (_, __) => Quit());
            quit.Margin = Padding.Empty;
            bar.Controls.Add(quit, 5, 0);
            layout.Controls.Add(bar);

            logsPanel = new Panel { Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0, 0, 0, 6), BackColor = Theme.Bg };
            logText = new RichTextBox {
                Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(7, 11, 17), ForeColor = Color.FromArgb(207, 216, 227),
                Font = Theme.Mono, DetectUrls = false, WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical
            };
            FlowLayoutPanel logButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 6, 0, 0), BackColor = Theme.Bg };
            logButtons.Controls.Add(Theme.MakeButton("Open log file", (_, __) => OpenLogFile()));
            // Only copies when the box has text, because Clipboard.SetText rejects an empty
            // string.
            logButtons.Controls.Add(Theme.MakeButton("Copy all", (_, __) => { if (logText.TextLength > 0) Clipboard.SetText(logText.Text); }));
            logsPanel.Controls.Add(logText);
            logsPanel.Controls.Add(logButtons);
            layout.Controls.Add(logsPanel);
            // Rows 0 to 2 (header, info, buttons) fit their content; row 3, the logs panel, is the
            // one FitHeight switches between auto size and filling the rest of the window.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Label note = Theme.MakeLabel("Closing this window keeps TellaRex running in the tray. Right-click its icon there to quit.", Theme.Small, Theme.Muted);
            note.Margin = new Padding(0, 2, 0, 0);
            layout.Controls.Add(note);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open TellaRex", null, (_, __) => ShowWindow(false)).Font = new Font(menu.Font, FontStyle.Bold);
            menu.Items.Add("Logs", null, (_, __) => ShowWindow(true));
            menu.Items.Add("Sync now", null, (_, __) => SyncNow());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit", null, (_, __) => Quit());

            tray = new NotifyIcon { Icon = Program.AppIcon(16), Text = "TellaRex", ContextMenuStrip = menu, Visible = !NoTray };
            tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowWindow(false); };

            // Log.Say raises Line on whatever thread logs, so the line is passed to the UI thread;
            // before the handle exists or after disposal it reaches only the log file.
            Log.Line += line => { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => AddLine(line))); };
            painter = new System.Windows.Forms.Timer { Interval = 500 };
            painter.Tick += (_, __) => PaintStatus();
        }

        protected override bool ShowWithoutActivation { get { return NoTray; } }

        // Mono's WinForms has no Control.DeviceDpi; this is the DPI that AutoScaleMode.Dpi scales by.
        private new int DeviceDpi { get { return (int)CurrentAutoScaleDimensions.Width; } }

        /// <summary>
        /// A hidden start happens only when settings are Ready, so a first run still shows the
        /// window. The handle is created so BeginInvoke works, and OnShown is called by hand
        /// because a form that is never shown raises no Shown event, and the worker would not
        /// start.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // Start minimized: create the handle but keep the window hidden until someone opens it.
            if (startHidden && !IsHandleCreated && settings.Ready)
            {
                CreateHandle();
                value = false;
                OnShown(EventArgs.Empty);
            }
            base.SetVisibleCore(value);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FitHeight();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (started || NoTray) return;
            started = true;
            Log.Say("TellaRex " + Program.Version);
            painter.Start();

            // A second launch only asks to be shown.
            Thread waiter = new Thread(delegate()
            {
                // The one-second timeout lets the loop notice quitting within about a second even
                // when no signal comes.
                while (!quitting)
                {
                    if (showSignal.WaitOne(1000) && !quitting) BeginInvoke(new Action(() => ShowWindow(false)));
                }
            });
            waiter.IsBackground = true;
            waiter.Name = "show";
            waiter.Start();

            // Without a url, token and WoW folder nothing can sync, so Settings opens once OnShown
            // has returned.
            if (settings.Ready) Start();
            else BeginInvoke(new Action(OpenSettings));
        }

        private void Start()
        {
            stop = new ManualResetEvent(false);
            wake = new AutoResetEvent(false);
            // The worker keeps its own events, so a later restart's new ones don't reach it.
            ManualResetEvent s = stop;
            AutoResetEvent w = wake;
            // Cleared so PaintStatus does not report the previous run's Offline, LastSent or
            // LastPrices while the new engine is being built.
            engine = null;
            worker = new Thread(delegate() { Work(s, w); });
            worker.IsBackground = true;
            worker.Name = "sync";
            worker.Start();
        }

        private void Work(ManualResetEvent s, AutoResetEvent w)
        {
            try
            {
                // Any exception from building or running the engine ends this worker; PaintStatus
                // then sees the thread not alive and shows Stopped until Sync now or new settings
                // start another.
                SyncEngine e = new SyncEngine(settings, tsm);
                engine = e;
                e.Run(s, w);
                // Quit is sent to the UI thread because this runs on the worker thread.
                if (e.Updated) BeginInvoke(new Action(Quit)); // the new version takes over
            }
            catch (Exception e)
            {
                Log.Say("TellaRex stopped: " + e.GetType().Name + ": " + e.Message + ". Check Settings, then Sync now.");
            }
        }

        /// <summary>
        /// Signals the current run to stop, then either starts a new one at once when no worker is
        /// alive or waits for the old one to end first.
        /// </summary>
        public void RestartWorker()
        {
            Thread old = worker;
            stop.Set();
            if (old == null || !old.IsAlive) { Start(); return; }
            Log.Say("Applying the new settings…");
            // The Join happens off the UI thread, so the window stays responsive while the old
            // worker finishes its current step. A later restart for the same old worker finds
            // worker already replaced and starts no second one.
            Thread finish = new Thread(delegate() { old.Join(); BeginInvoke(new Action(delegate { if (worker == old) Start(); })); });
            finish.IsBackground = true;
            finish.Start();
        }

        private void ShowWindow(bool logs)
        {
            Show();
            // Show alone leaves a minimized window minimized.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            if (logs) ToggleLogs(true);
        }

        private void HideToTray()
        {
            Hide();
            if (toldTray) return;
            toldTray = true;
            // Shown for 4000 ms, only on the first hide of the run.
            tray.ShowBalloonTip(4000, "TellaRex is still running",
                "It keeps sending your WoW saves. Click the BRIBENO icon here to open it.", ToolTipIcon.None);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The X keeps it running. Quit is one right-click away.
            if (!quitting && e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling a user close only hides the window; Application.Exit and Windows
                // shutdown close with another reason and go through.
                e.Cancel = true;
                HideToTray();
            }
            else
            {
                base.OnFormClosing(e);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizing also hides to the tray; the hide is deferred until the current resize
            // handling has returned.
            if (WindowState == FormWindowState.Minimized && Visible) BeginInvoke(new Action(HideToTray));
        }

        /// <summary>
        /// Stops the sync worker and status timer and removes the tray icon before exiting; calling
        /// it twice does nothing more.
        /// </summary>
        public void Quit()
        {
            if (quitting) return;
            quitting = true;
            stop.Set();
            painter.Stop();
            tray.Visible = false;
            tray.Dispose();
            Application.Exit();
        }

        /// <summary>
        /// null flips the panel; true or false force that state, and a request for the current
        /// state changes nothing.
        /// </summary>
        private void ToggleLogs(bool? show)
        {
            bool current = logsPanel.Visible;
            bool wanted = show.HasValue ? show.Value : !current;
            if (wanted == current) return;
            logsPanel.Visible = wanted;
            logsButton.Text = wanted ? "Logs ▴" : "Logs ▾";
            FitHeight();
            if (wanted)
            {
                logText.SelectionStart = logText.TextLength;
                logText.ScrollToCaret();
            }
        }

        /// <summary>
        /// The window height is the layout's preferred height at the current width, plus 300
        /// DPI-scaled pixels of log space when the panel is open (375 at 120 DPI);
        /// SizeFromClientSize adds the border and title bar. It does nothing if row 3 is missing.
        /// </summary>
        private void FitHeight()
        {
            if (layout.RowStyles.Count <= 3) return;
            layout.RowStyles[3] = logsPanel.Visible ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize);
            int preferred = layout.GetPreferredSize(new Size(ClientSize.Width, 0)).Height;
            if (logsPanel.Visible) preferred += (int)(300 * DeviceDpi / 96f);
            Size = SizeFromClientSize(new Size(ClientSize.Width, preferred));
        }

        private void SyncNow()
        {
            // Without complete settings there is nothing to sync, so Settings opens instead.
            if (!settings.Ready) { OpenSettings(); return; }
            Log.Say("Checking now…");
            // A dead or missing worker would never see wake, so a new one is started instead.
            if (worker == null || !worker.IsAlive) { Start(); return; }
            // wake is an AutoResetEvent, so several clicks before the worker waits again count as
            // a single wake-up.
            wake.Set();
        }

        private void OpenDashboard()
        {
            // With no url saved, the dashboard link falls back to SettingsForm.DefaultUrl.
            try { Process.Start(new ProcessStartInfo(settings.Get("url") ?? SettingsForm.DefaultUrl) { UseShellExecute = true }); }
            catch (Exception e) { Log.Say("Couldn't open the browser: " + e.Message); }
        }

        private void OpenLogFile()
        {
            try { if (File.Exists(Log.FilePath)) Process.Start(new ProcessStartInfo(Log.FilePath) { UseShellExecute = true }); }
            catch (Exception e) { Log.Say("Couldn't open the log file: " + e.Message); }
        }

        public void OpenSettings()
        {
            ShowWindow(false);
            using (SettingsForm form = new SettingsForm(settings))
            {
                // Cancelling the dialog leaves the running worker untouched.
                if (form.ShowDialog(this) == DialogResult.OK) RestartWorker();
            }
        }

        private void AddLine(string line)
        {
            Color color = logText.ForeColor;
            // Log.Say stamps lines as "HH:mm:ss" plus two spaces, 10 characters, so "14:05:09
            // Sent x" gives "Sent x" for the prefix checks.
            string what = line.Length > 10 ? line.Substring(10) : line;
            if (what.StartsWith("Couldn't") || what.StartsWith("Can't") || what.StartsWith("TellaRex stopped")
                || what.StartsWith("A new TellaRex")
                || (what.StartsWith("BRIBENO addon") && what.Contains("Automatic"))) color = Theme.Amber;
            else if (what.StartsWith("Sent ") || what.StartsWith("Back online") || what.StartsWith("Updated") || what.StartsWith("Installed")) color = Theme.Green;

            // Once past 3000 lines, the first 500 are deleted in one step, so the box does not
            // grow without limit.
            if (logText.Lines.Length > 3000)
            {
                logText.Select(0, logText.GetFirstCharIndexFromLine(500));
                logText.SelectedText = "";
            }
            // Setting the colour on an empty selection at the end makes the appended text take it;
            // the colour is reset afterwards so later typing defaults back.
            logText.SelectionStart = logText.TextLength;
            logText.SelectionLength = 0;
            logText.SelectionColor = color;
            logText.AppendText(line + "\n");
            logText.SelectionColor = logText.ForeColor;
            if (logsPanel.Visible) logText.ScrollToCaret();
        }

        /// <summary>
        /// Runs every 500 ms from painter. The states are checked in order: not set up, worker not
        /// running, engine offline, otherwise watching.
        /// </summary>
        private void PaintStatus()
        {
            // Read once, because the worker can replace engine while this runs.
            SyncEngine e = engine;
            string headline, tip;
            Color color;
            if (!settings.Ready)
            {
                headline = "Not set up yet: click Settings"; color = Theme.Muted; tip = "TellaRex: not set up";
            }
            else if (worker == null || !worker.IsAlive)
            {
                headline = "Stopped: check Settings, then Sync now"; color = Theme.Red; tip = "TellaRex: stopped";
            }
            else if (e != null && e.Offline)
            {
                headline = "● Can't reach the dashboard: retrying"; color = Theme.Amber; tip = "TellaRex: can't reach the dashboard";
            }
            else
            {
                headline = "● Watching for WoW saves"; color = Theme.Green; tip = "TellaRex: watching for WoW saves";
            }
            status.Text = headline;
            status.ForeColor = color;
            // The tooltip is only assigned when it changed, not on every tick.
            if (tray.Text != tip) tray.Text = tip;

            dashboardValue.Text = settings.Get("url") ?? "—";
            wowValue.Text = settings.Get("wow_dir") ?? "—";
            var sent = e == null ? null : e.LastSent;
            // A "Sent x" message is shown as "HH:mm  x", without the "Sent " prefix.
            sentValue.Text = sent == null ? "Nothing yet this session: log out or /reload in WoW"
                : string.Format("{0:HH:mm}  {1}", sent.Value.Item1, sent.Value.Item2.StartsWith("Sent ") ? sent.Value.Item2.Substring(5) : sent.Value.Item2);
            var prices = e == null ? null : e.LastPrices;
            // The count uses N0, so 12345 shows with a group separator under the current culture,
            // e.g. "12,345".
            pricesValue.Text = prices == null ? "Checked every 30 minutes"
                : string.Format("{0:N0} items at {1:HH:mm}; /reload in WoW to see them", prices.Value.Item2, prices.Value.Item1);
        }

        private Label AddRow(TableLayoutPanel info, string name)
        {
            info.Controls.Add(Theme.MakeLabel(name, Theme.Small, Theme.Muted));
            Label value = Theme.MakeLabel("—", null, null);
            // Width is capped at 540 pixels scaled for DPI, and height 0 leaves it unbounded, so
            // long paths wrap instead of widening the window.
            value.MaximumSize = new Size((int)(540 * DeviceDpi / 96f), 0);
            info.Controls.Add(value);
            return value;
        }
    }
}
