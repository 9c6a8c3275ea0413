/*
 * Hosts the launcher window and drives the update cycle around it. The constructor reads paths and
 * origins from the app config, builds the update engine with this window as its host, and lays out
 * a left rail of web sections, a tab strip and a stack of pages (home, web, options), of which
 * ShowPage keeps exactly one visible. Once the window is shown, Check runs an update check through
 * the engine, reports the outcome through Report, and rearms a one-shot poll timer so that checks
 * repeat. PLAY goes through Decide, which can queue the click behind a running check, refuse it,
 * or let Play reserve a launch slot and start the client. A named pipe keyed to the user name
 * keeps one launcher per user, and a second start brings the first one forward instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MivaBex
{
    /// <summary>
    /// The main window: home page with status, progress, PLAY, CHECK FILES and OPTIONS, the
    /// navigation rail with the web sections, and the host of the update engine.
    /// </summary>
    public sealed class Launcher : Form, IUpdateHost
    {
        // The sync policy value of a file that is always updated, even where the local copy is kept.
        public const string RequiredMarker = "required";

        /// <summary>
        /// One client is shared for the process lifetime and handed to the engine; it is never
        /// disposed here.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Offered in OPTIONS in this order. The first entry is the fallback selection when the
        /// saved Width and Height are unknown, and any other saved size is appended so it can stay
        /// selected.
        /// </summary>
        private static readonly string[] Resolutions = { "1024x768", "1280x720", "1280x800", "1366x768", "1600x900", "1920x1080", "2560x1440" };
        /// <summary>
        /// Each row holds a heading followed by pairs: odd indices from 1 are the paths that become
        /// the button Glyph and are resolved against WebOrigin, and each following even index is
        /// the button label.
        /// </summary>
        private static readonly string[][] RailGroups =
        {
            new[] { "ACCOUNT", "account", "Account", "characters", "Characters", "gameaccounts", "Game Accounts" },
            new[] { "SHOP", "store", "Store", "rewards", "Rewards", "treasure", "Treasure" },
            new[] { "COMMUNITY", "rankings", "Rankings", "donatequests", "Donate Quests", "muunmarket", "Muun Market" }
        };

        /// <summary>
        /// The directory of the running executable; root, the icons folder and UpdaterRefresh all
        /// start from it.
        /// </summary>
        private readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// root is the parent of the launcher folder, where main.exe is started. local is the
        /// per-user folder for the log, the revision file and the web view data. originError stays
        /// null unless PatchOrigin fails validation, and while it is set no update check runs.
        /// </summary>
        private readonly string root, local, logPath, revisionPath, patchOrigin, webOrigin, originError;
        /// <summary>
        /// Serialises Trace, which is called from the pipe listener thread as well as from the UI
        /// thread.
        /// </summary>
        private readonly object traceLock = new object();
        private readonly UpdateEngine engine;
        /// <summary>
        /// Gate for PLAY: Refresh and TryReserve take the current count of main processes and the
        /// time, and a reservation whose start fails is released with Cancel.
        /// </summary>
        private readonly ClientLaunchSlots slots = new ClientLaunchSlots();
        /// <summary>
        /// Null when WebOrigin is not an absolute address; OpenSection then shows a note instead of
        /// a web view.
        /// </summary>
        private readonly RememberedLauncherSession session;
        /// <summary>
        /// One-shot: its Tick stops it before checking, and only the end of Check starts it again
        /// with a new interval.
        /// </summary>
        private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
        /// <summary>
        /// Drives the tab animation every 40 ms; a tab repaints only when Step reports a change and
        /// the tab is visible.
        /// </summary>
        private readonly System.Windows.Forms.Timer tabClock = new System.Windows.Forms.Timer { Interval = 40 };

        private readonly Label statusTitle, statusDetail, webNote;
        private readonly FrostProgress progress = new FrostProgress { Height = 8, Margin = new Padding(0, 6, 0, 14) };
        private readonly FrostButton play, checkFiles, options;
        private readonly FrostRailItems railItems;
        private readonly Panel pages, homePage, webPage;
        private readonly InfernalTab homeTab, webTab;
        /// <summary>
        /// Rebuilt on every OPTIONS click, so it reflects Settings.ini as it is on disk at that
        /// moment.
        /// </summary>
        private FlowLayoutPanel optionsPage;
        /// <summary>
        /// Created lazily by StartWeb for the first section opened and reused for every later
        /// section.
        /// </summary>
        private WebView2 web;
        /// <summary>
        /// webUrl is the last requested section. webError, once set, stops every later attempt to
        /// start the web view while this window lives.
        /// </summary>
        private string webUrl, webError;

        /// <summary>
        /// checking is true while Check awaits the engine and blocks a second check; playQueued
        /// records a PLAY clicked meanwhile.
        /// </summary>
        private bool checking, playQueued;
        /// <summary>
        /// Consecutive checks that ended with a failure text; PollSchedule.Next turns this count
        /// into the next poll delay.
        /// </summary>
        private int failures;
        /// <summary>
        /// Failure text of the previous check, compared to spot the same failure twice in a row.
        /// </summary>
        private string lastFailure;
        /// <summary>
        /// Status of the previous check, so the waiting toast appears only on entering
        /// WaitingForGame, not on every poll.
        /// </summary>
        private UpdateStatus? lastStatus;

        /// <summary>
        /// True only when the Developer setting is exactly "1" after trimming.
        /// </summary>
        public bool Developer { get; }

        public Launcher()
        {
            // The client install is one level above the launcher's own folder.
            root = Path.GetFullPath(Path.Combine(baseDir, ".."));
            local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuBeyond", "player");
            // Created before anything writes the log or the revision file there.
            Directory.CreateDirectory(local);
            logPath = Path.Combine(local, "launcher.log");
            // Missing settings become empty strings, so the checks below always get a string,
            // never null.
            patchOrigin = (ConfigurationManager.AppSettings["PatchOrigin"] ?? "").Trim();
            webOrigin = (ConfigurationManager.AppSettings["WebOrigin"] ?? "").Trim();
            Developer = (ConfigurationManager.AppSettings["Developer"] ?? "").Trim() == "1";
            Uri parsed;
            if (!Uri.TryCreate(patchOrigin, UriKind.Absolute, out parsed) || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
                originError = "PatchOrigin in MuBeyondLauncher.exe.config is " + (patchOrigin.Length == 0 ? "empty" : "not an http(s) address: " + patchOrigin) + ". Updates are off until it is set.";
            else if (!patchOrigin.EndsWith("/")) patchOrigin += "/";
            // The engine gets this window as its host, so its status, trace and revision calls
            // come back into the IUpdateHost methods below. It also gets the per-user folder, the
            // client root, the origin, the key, the shared client and the two executable names in
            // the array.
            engine = new UpdateEngine(this, local, root, patchOrigin, PublicKey.Value, http, new[] { "main.exe", "1 - Start Game.exe" });
            // The file name carries the engine's RootKey, so each key has its own
            // installed-revision file.
            revisionPath = Path.Combine(local, "revision-" + engine.RootKey() + ".txt");
            // The remembered web session exists only for an absolute WebOrigin; unlike
            // PatchOrigin, its scheme is not checked here.
            if (Uri.TryCreate(webOrigin, UriKind.Absolute, out parsed)) session = new RememberedLauncherSession(local, webOrigin);

            Text = "MU Beyond";
            ClientSize = new Size(1200, 640);
            MinimumSize = new Size(900, 520);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(13, 5, 8);
            ForeColor = Color.FromArgb(232, 214, 200);
            DoubleBuffered = true;
            // Navigation buttons load their icons from the icons folder beside the executable.
            FrostNavigationButton.SetIconRoot(Path.Combine(baseDir, "icons"));
            Bitmap art = InfernalArt.Get("background");
            // Without background art the form keeps its flat colour, and no painter is set for the
            // area behind buttons.
            if (art != null)
            {
                BackgroundImage = FrostWideFrame.Compose(art);
                BackgroundImageLayout = ImageLayout.Stretch;
                // Buttons call PaintBehind to draw the matching slice of the window background
                // behind themselves.
                InfernalButtonPainter.BackFill = PaintBehind;
            }

            // Home page: status, progress and the three buttons along the bottom.
            statusTitle = new Label { AutoSize = true, Font = InfernalFonts.Cinzel(20f), ForeColor = Color.FromArgb(255, 227, 154), BackColor = Color.Transparent, Text = "MU Beyond" };
            statusDetail = new Label { AutoSize = true, Font = new Font("Segoe UI", 10f), ForeColor = Color.FromArgb(218, 184, 139), BackColor = Color.Transparent, Margin = new Padding(3, 4, 3, 0) };
            // Disabled at start; only Report enables it, either from canPlay or while a check
            // runs.
            play = new FrostButton { Text = "PLAY", Prominent = true, Size = new Size(220, 58), Font = InfernalFonts.Cinzel(16f), Enabled = false, Margin = new Padding(0, 0, 16, 0) };
            checkFiles = new FrostButton { Text = "CHECK FILES", Size = new Size(180, 46), Margin = new Padding(0, 6, 12, 0) };
            options = new FrostButton { Text = "OPTIONS", Size = new Size(180, 46), Margin = new Padding(0, 6, 12, 0) };
            play.Click += delegate { Play(); };
            // A second CHECK FILES while a check runs only changes the text; otherwise it starts a
            // forced check.
            checkFiles.Click += delegate { if (checking) statusDetail.Text = "A check is already running."; else Check(true); };
            options.Click += delegate { ShowOptions(); };
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
            row.Controls.AddRange(new Control[] { play, checkFiles, options });
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(40, 0, 40, 36) };
            bottom.Controls.AddRange(new Control[] { statusTitle, statusDetail, progress, row });
            homePage = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            homePage.Controls.Add(bottom);
            homePage.Resize += delegate
            {
                // The bar spans the page minus the 40-pixel padding on each side, never narrower
                // than 100, and statusDetail wraps at that width. Example: a 970-wide page gives
                // an 890-wide bar.
                progress.Width = Math.Max(100, homePage.ClientSize.Width - 80);
                statusDetail.MaximumSize = new Size(progress.Width, 0);
            };
            webNote = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11f), ForeColor = Color.FromArgb(218, 184, 139), BackColor = Color.Transparent };
            // Hidden at start; ShowPage makes exactly one page in the stack visible.
            webPage = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(13, 5, 8), Visible = false };
            webPage.Controls.Add(webNote);
            pages = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            pages.Controls.AddRange(new Control[] { homePage, webPage });

            // Tab strip across the top of the content area: home page and the open web section.
            homeTab = new InfernalTab { Text = "HOME", Selected = true, Size = new Size(170, 38), Location = new Point(24, 6) };
            // Hidden until a section is opened; OpenSection sets its text and shows it.
            webTab = new InfernalTab { Size = new Size(220, 38), Location = new Point(200, 6), Visible = false };
            homeTab.Click += delegate { ShowPage(homePage); };
            webTab.Click += delegate { ShowPage(webPage); };
            var strip = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.Transparent };
            strip.Controls.AddRange(new Control[] { homeTab, webTab });
            tabClock.Tick += delegate
            {
                foreach (InfernalTab tab in new[] { homeTab, webTab })
                    if (tab.Step() && tab.Visible) tab.Invalidate();
            };
            var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            content.Controls.Add(pages);
            // In WinForms the control added last is docked first, so the strip takes the top and
            // pages fills what is left below it.
            content.Controls.Add(strip);

            // Rail: headed groups of web sections, fitted to the height.
            railItems = new FrostRailItems { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 8, 0, 8) };
            foreach (string[] group in RailGroups)
            {
                railItems.Controls.Add(new Label { Text = group[0], AutoSize = false, Font = InfernalFonts.Cinzel(9f), ForeColor = Color.FromArgb(242, 195, 100), BackColor = Color.Transparent });
                // Starts at 1 and steps by two over the glyph and label pairs that follow the
                // heading.
                for (int i = 1; i < group.Length; i += 2)
                {
                    var button = new FrostNavigationButton { Glyph = group[i], Text = group[i + 1], Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
                    // The delegate captures the button declared inside this iteration, so each
                    // click opens its own section.
                    button.Click += delegate { OpenSection(button); };
                    railItems.Controls.Add(button);
                }
            }
            // The width fit is redone whenever the rail is resized.
            railItems.Resize += delegate { FitRail(); };
            var rail = new FrostRailPanel { Dock = DockStyle.Left, Width = 230, BackColor = Color.FromArgb(18, 7, 8), Padding = new Padding(10, 10, 10, 10) };
            rail.Controls.Add(railItems);
            Controls.Add(content);
            // Added last, so the rail docks to the left first and content fills the rest.
            Controls.Add(rail);

            // Timed checks are never forced.
            poll.Tick += delegate { poll.Stop(); Check(false); };
        }

        // ---------------------------------------------------------------- start and single instance

        private static string PipeName { get { return "MivaBexPlayerLauncher-" + Environment.UserName; } }

        // Asks a running launcher to come forward; true when one answered.
        public static bool BringExistingToFront(int timeoutMs = 1000)
        {
            // Any failure, including no listener within the timeout, counts as no other launcher.
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Connect waits up to timeoutMs for a listening server; Listen ignores the
                    // value of the byte written.
                    client.Connect(timeoutMs);
                    client.WriteByte(1);
                    client.Flush();
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs on a background thread and serves one connection at a time, then hands ShowSelf to
        /// the UI thread with BeginInvoke because controls must not be touched here. Any exception
        /// ends the loop, and later starts no longer find this window.
        /// </summary>
        private void Listen()
        {
            while (true)
            {
                try
                {
                    // With a maximum of one server instance, a new server is created for each wait
                    // only after the previous one is disposed.
                    using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        server.ReadByte();
                    }
                    Trace("Another start asked this window forward");
                    BeginInvoke((Action)ShowSelf);
                }
                catch (Exception ex) { Trace("Single-instance pipe stopped: " + ex.Message); return; }
            }
        }

        private void ShowSelf()
        {
            // A minimized window is restored first, then shown and activated.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            BringToFront();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Where the start-up mutex is not shared between processes (Mono), the pipe is the
            // only sign of a launcher that is already open.
            if (BringExistingToFront(200))
            {
                // A launcher answered and was asked forward, so this one closes before starting
                // its listener or any check.
                MessageBox.Show("MU Beyond launcher is already open.", "MU Beyond", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }
            // Started only after no other instance answered, so two listeners never compete for
            // the pipe name.
            new Thread(Listen) { IsBackground = true, Name = "single-instance" }.Start();
            Trace("Launcher " + Application.ProductVersion + " started; client root " + root + "; patch origin " + patchOrigin + "; developer=" + Developer);
            // Runs before the first update check, which waits for OnShown.
            UpdaterRefresh.Run(baseDir, Trace);
            // The rail is fitted here as well as on resize, once the window has a handle to create
            // Graphics from.
            FitRail();
            tabClock.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // With no valid PatchOrigin the status shows the reason and no check or poll ever
            // starts; PLAY stays disabled because canPlay is false.
            if (originError != null) { Report("Update server not set", originError, 0, false); Trace(originError); return; }
            Check(false);
        }

        /// <summary>
        /// Draws the whole client-sized background shifted by the control's offset in the window,
        /// so the control shows exactly the part it covers. Example: a button at (40, 500) draws
        /// the image at (-40, -500). Returns false and draws nothing when there is no image or
        /// handle yet.
        /// </summary>
        private bool PaintBehind(Control control, Graphics g)
        {
            if (BackgroundImage == null || !IsHandleCreated) return false;
            Point at = PointToClient(control.PointToScreen(Point.Empty));
            g.DrawImage(BackgroundImage, new Rectangle(-at.X, -at.Y, ClientSize.Width, ClientSize.Height));
            return true;
        }

        private void FitRail()
        {
            // Every rail child gets the inner width, at least 10 pixels. RailFit then works with
            // the DPI scale, where 96 DPI is 1.0 and 144 DPI is 1.5.
            int width = railItems.ClientSize.Width - railItems.Padding.Horizontal;
            foreach (Control c in railItems.Controls) c.Width = Math.Max(10, width);
            using (Graphics g = railItems.CreateGraphics()) RailFit.Apply(railItems, g.DpiX / 96f);
        }

        private void ShowPage(Control page)
        {
            // The home tab also stays selected for the options page, since only the web page
            // selects the web tab.
            foreach (Control c in pages.Controls) c.Visible = c == page;
            homeTab.Selected = page != webPage;
            webTab.Selected = page == webPage;
            homeTab.Invalidate();
            webTab.Invalidate();
        }

        // ---------------------------------------------------------------- IUpdateHost

        public void Report(string title, string detail, int progressValue, bool canPlay)
        {
            // Calls from other threads are re-posted to the UI thread. BeginInvoke throws
            // InvalidOperationException once the window has no handle, and the report is then
            // dropped.
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)(() => Report(title, detail, progressValue, canPlay))); } catch (InvalidOperationException) { }
                return;
            }
            statusTitle.Text = title;
            statusDetail.Text = detail ?? "";
            progress.Value = progressValue;
            // While a check runs PLAY stays open: a click is queued until the check ends ready.
            play.Enabled = canPlay || checking;
        }

        /// <summary>
        /// Appends one timestamped line per call under the lock; a write failure is swallowed, so
        /// logging never throws to the caller.
        /// </summary>
        public void Trace(string message)
        {
            lock (traceLock)
            {
                try { File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ", CultureInfo.InvariantCulture) + message + Environment.NewLine); }
                catch { }
            }
        }

        /// <summary>
        /// Counts processes named main; each Process object is disposed at once because only the
        /// count is used.
        /// </summary>
        private static int RunningClients()
        {
            Process[] found = Process.GetProcessesByName("main");
            foreach (Process p in found) p.Dispose();
            return found.Length;
        }

        public bool GameRunning() { return RunningClients() > 0; }

        /// <summary>
        /// A missing, unreadable or non-numeric revision file gives 0, so the install then counts
        /// as revision 0.
        /// </summary>
        public long SharedInstalledRevision()
        {
            try
            {
                long revision;
                return File.Exists(revisionPath) && long.TryParse(File.ReadAllText(revisionPath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out revision) ? revision : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Written through ClientPaths.AtomicText. A failure is only traced, so the next read sees
        /// the older value or 0.
        /// </summary>
        public void SaveRevision(long revision)
        {
            try { ClientPaths.AtomicText(revisionPath, revision.ToString(CultureInfo.InvariantCulture)); }
            catch (Exception ex) { Trace("Installed revision not saved: " + ex.Message); }
        }

        // Developer mode updates nothing: the client is ready when the shared install has reached
        // the published revision.
        public Task<bool> HandleDeveloper(Feed feed)
        {
            // Example: shared 41 against published 42 leaves ready false and PLAY disabled; 42
            // against 42 is ready.
            long shared = SharedInstalledRevision();
            bool ready = shared >= feed.Revision;
            Report("Developer client", ready
                ? "Shared client at revision " + shared + " (published " + feed.Revision + "). Local edits are kept."
                : "Shared client at revision " + shared + ", published " + feed.Revision + ". Update the shared client to play.", 100, ready);
            return Task.FromResult(ready);
        }

        // ---------------------------------------------------------------- update checks

        private async void Check(bool force)
        {
            // Re-entry guard: Check is async void, so a call made during an await would otherwise
            // start a parallel engine run.
            if (checking) return;
            if (originError != null) { statusDetail.Text = originError; return; }
            checking = true;
            // Stops the poll so a timed check cannot start during this one; the timer is started
            // again at the end.
            poll.Stop();
            UpdateResult r = null;
            string error = null;
            // The engine gets the installed revision as read from the revision file at this
            // moment.
            try { r = await engine.KickedAsync(force, SharedInstalledRevision()); }
            catch (Exception ex) { error = ex.Message; Trace("Update check failed: " + ex); }
            finally { checking = false; }

            // checking is already false here, so Report below enables PLAY only on canPlay. A
            // thrown exception becomes the detail text, and canPlay stays true.
            string title, detail = r != null ? r.Detail : error + " It retries automatically; PLAY stays available.", failure = null;
            // PLAY stays enabled for Ready, Retry and a thrown check; waiting, developer-behind
            // and every other state disable it.
            bool canPlay = true;
            if (r == null) { title = "Update check failed"; failure = error; }
            else if (r.Status == UpdateStatus.Ready) title = "Ready to play";
            else if (r.Status == UpdateStatus.WaitingForGame) { title = "Update waiting"; canPlay = false; }
            else if (r.Status == UpdateStatus.Retry) { title = "Update retrying"; failure = r.Mode + ": " + r.Detail; }
            // The shared client is behind in developer mode: nothing failed, and HandleDeveloper has said why.
            else if (r.Mode == "developer") { title = statusTitle.Text; detail = statusDetail.Text; canPlay = false; }
            else { title = "Client not ready"; canPlay = false; failure = r.Mode + ": " + r.Detail; }
            // Only a thrown check, Retry and the final not-ready branch set failure; Ready,
            // waiting and developer results reset the count.
            if (failure == null) failures = 0;
            else
            {
                failures++;
                // The same failure twice in a row: the next check ignores the cached stamps.
                if (failure == lastFailure) { engine.HealNext = true; Trace("Repeated identical failure; next check is a self-heal check"); }
            }
            // Stored even when null, so a success between two equal failures breaks the repeat.
            lastFailure = failure;
            // The bar shows full only for Ready; every other outcome shows it empty.
            Report(title, detail, r != null && r.Status == UpdateStatus.Ready ? 100 : 0, canPlay);
            if (r != null)
                Trace("Check " + (force ? "(forced) " : "") + "status=" + r.Status + " mode=" + r.Mode + " revision=" + r.Revision + " changed=" + r.Changed + " healed=" + r.Healed + " pending=" + r.Pending + " ms=" + r.ElapsedMs);
            // The install toast appears only when files actually changed.
            if (r != null && r.Status == UpdateStatus.Ready && r.Changed > 0) Toast("Update installed", r.Detail);
            // Compared with the previous status, so a run of waiting results toasts only once.
            if (r != null && r.Status == UpdateStatus.WaitingForGame && lastStatus != UpdateStatus.WaitingForGame) Toast("Update waiting", r.Detail);
            lastStatus = r == null ? (UpdateStatus?)null : r.Status;
            // A PLAY queued during the check starts only on Ready; otherwise it is dropped with a
            // note and never carried to the next check.
            if (playQueued)
            {
                playQueued = false;
                if (r != null && r.Status == UpdateStatus.Ready) Play();
                else statusDetail.Text += " The queued PLAY was dropped.";
            }
            if (r != null && r.Status == UpdateStatus.Ready)
            {
                // Runs after the status is shown; its failure is only traced and leaves the status
                // as it is.
                try { await engine.PreDownload(); }
                catch (Exception ex) { Trace("Pre-download failed: " + ex.Message); }
            }
            // The next timed check is scheduled only here, after any pre-download, so the poll
            // never fires while Check is running.
            poll.Interval = PollSchedule.Next(failures);
            poll.Start();
        }

        private void Toast(string title, string detail)
        {
            // No toast while the launcher is the active window; clicking a toast calls ShowSelf.
            if (ActiveForm == this) return;
            new EventToast("UPDATE", title, detail ?? "", ShowSelf, Screen.FromControl(this).WorkingArea).Show();
        }

        // ---------------------------------------------------------------- PLAY

        private PlayDecision Decide(out string why)
        {
            // Order matters: a running check queues the click before anything else, then the slot
            // count is tested, then critical-file integrity against the installed revision.
            why = null;
            if (checking) { why = "PLAY queued: the game starts when the running check ends ready."; return PlayDecision.Queue; }
            // Refresh reconciles reservations with the count of running main processes at this
            // time; reaching Limit refuses the start.
            if (slots.Refresh(RunningClients(), DateTime.UtcNow) >= ClientLaunchSlots.Limit)
            {
                why = ClientLaunchSlots.Limit + " game clients are already open. Close one to start another.";
                return PlayDecision.Reject;
            }
            UpdateEngine.IntegrityResult integrity = engine.CheckCritical(SharedInstalledRevision());
            // An integrity check that cannot be made is only traced and does not block PLAY.
            if (!integrity.Known) Trace("Critical file check not possible: " + integrity.Reason);
            if (integrity.Mismatched.Count > 0)
            {
                // At most three names are listed. Example: five mismatches show the first three
                // followed by ", ...".
                why = "Changed game file(s): " + string.Join(", ", integrity.Mismatched.Take(3).ToArray()) + (integrity.Mismatched.Count > 3 ? ", ..." : "") + ". CHECK FILES is repairing them.";
                return PlayDecision.Reject;
            }
            return PlayDecision.Start;
        }

        private void Play()
        {
            string why;
            PlayDecision decision = Decide(out why);
            Trace("PLAY: " + decision + (why != null ? " (" + why + ")" : ""));
            // The flag set here is read at the end of Check.
            if (decision == PlayDecision.Queue) { playQueued = true; statusDetail.Text = why; return; }
            if (decision == PlayDecision.Reject)
            {
                statusDetail.Text = why;
                // Only the integrity refusal starts with this prefix, so it alone triggers a
                // forced check; the slot refusal starts none.
                if (why.StartsWith("Changed")) Check(true);
                return;
            }
            Guid slot;
            // The slot test is repeated as a reservation, with the process count taken again just
            // before the start.
            if (!slots.TryReserve(RunningClients(), DateTime.UtcNow, out slot)) { statusDetail.Text = ClientLaunchSlots.Limit + " game clients are already open. Close one to start another."; return; }
            try
            {
                // Started in the client root without the shell. The Process handle is disposed at
                // once, and RunningClients counts the client by name later.
                using (Process.Start(new ProcessStartInfo(Path.Combine(root, "main.exe")) { WorkingDirectory = root, UseShellExecute = false })) { }
                statusDetail.Text = "Game client started. PLAY opens a new client each time (at most " + ClientLaunchSlots.Limit + ").";
            }
            catch (Exception ex)
            {
                // The reservation is released so a failed start does not use up a slot.
                slots.Cancel(slot);
                statusDetail.Text = "The game could not be started: " + ex.Message;
                Trace("PLAY failed: " + ex);
            }
        }

        // ---------------------------------------------------------------- OPTIONS

        private string SettingsPath { get { return Path.Combine(root, "Data", "Custom", "SettingsV2", "Settings.ini"); } }

        /// <summary>
        /// Reads Settings.ini once to fill the controls. Save reads the file again, so lines
        /// changed in the meantime are kept, and only the four managed keys change.
        /// </summary>
        private void ShowOptions()
        {
            // A previous options page is removed and disposed before a new one replaces it.
            if (optionsPage != null) { pages.Controls.Remove(optionsPage); optionsPage.Dispose(); }
            List<string> ini = File.Exists(SettingsPath) ? File.ReadAllLines(SettingsPath).ToList() : new List<string>();
            Color text = Color.FromArgb(232, 214, 200), gold = Color.FromArgb(255, 227, 154);
            Func<string, Label> heading = s => new Label { Text = s, AutoSize = true, ForeColor = gold, BackColor = Color.Transparent };
            var back = new FrostButton { Text = "BACK TO MAIN", Size = new Size(170, 38) };
            var title = new Label { Text = "OPTIONS", AutoSize = true, ForeColor = gold };
            var resolution = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            resolution.Items.AddRange(Resolutions);
            // saved is "x" when both keys are missing. Example: Width=1440 and Height=900 is not
            // in the list, so "1440x900" is appended and selected.
            string saved = IniGet(ini, "Window", "Width") + "x" + IniGet(ini, "Window", "Height");
            if (saved != "x" && !resolution.Items.Contains(saved)) resolution.Items.Add(saved);
            resolution.SelectedItem = resolution.Items.Contains(saved) ? saved : Resolutions[0];
            // Sound and music count as on unless the key is exactly 0, so a missing key means on.
            var sound = new CheckBox { Text = "Sound", AutoSize = true, ForeColor = text, Checked = IniGet(ini, "Sound", "Sound") != "0" };
            var music = new CheckBox { Text = "Music", AutoSize = true, ForeColor = text, Checked = IniGet(ini, "Sound", "Music") != "0" };
            var defender = new FrostButton { Text = "ADD DEFENDER EXCLUSION", Size = new Size(260, 40) };
            var save = new FrostButton { Text = "SAVE", Prominent = true, Size = new Size(170, 44) };
            var status = new Label { AutoSize = true, ForeColor = Color.FromArgb(218, 184, 139) };
            optionsPage = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.FromArgb(20, 7, 9), ForeColor = text };
            optionsPage.Controls.AddRange(new Control[]
            {
                back, title, new Label { Text = "Your game. Your preferences.", AutoSize = true },
                heading("RESOLUTION"), resolution, new Label { Text = "Game area in physical pixels. Window borders need additional screen space.", AutoSize = true },
                heading("GAME SOUND"), sound, music,
                heading("SYSTEM"), defender,
                save, status
            });
            CompactOptions.Arrange(optionsPage, save, status);
            back.Click += delegate { ShowPage(homePage); };
            defender.Click += delegate { AddDefenderExclusion(status); };
            save.Click += delegate
            {
                try
                {
                    List<string> lines = File.Exists(SettingsPath) ? File.ReadAllLines(SettingsPath).ToList() : new List<string>();
                    // The selected text is split at x, so 1920x1080 gives Width 1920 and Height
                    // 1080.
                    string[] size = ((string)resolution.SelectedItem).Split('x');
                    IniSet(lines, "Window", "Width", size[0]);
                    IniSet(lines, "Window", "Height", size[1]);
                    IniSet(lines, "Sound", "Sound", sound.Checked ? "1" : "0");
                    IniSet(lines, "Sound", "Music", music.Checked ? "1" : "0");
                    // Creates the settings folder chain when the client has none yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                    File.WriteAllLines(SettingsPath, lines);
                    status.Text = "Saved. The game uses these settings at its next start.";
                }
                catch (Exception ex) { status.Text = "Not saved: " + ex.Message; }
                // Both the success text and the failure text are traced.
                Trace("Options: " + status.Text);
            };
            // Added as a further page, so ShowPage hides home and web while it is shown.
            pages.Controls.Add(optionsPage);
            ShowPage(optionsPage);
        }

        // Index of the key's line in the section, or -1; end is where a new key of the section
        // goes (-1 when the section is missing).
        private static int IniFind(List<string> lines, string section, string key, out int end)
        {
            // Section names and keys match ignoring case and surrounding spaces. A repeated
            // section header turns matching on again, so end follows the last entry of the last
            // matching section.
            bool inside = false;
            end = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("[") && t.EndsWith("]"))
                {
                    inside = string.Equals(t.Substring(1, t.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inside) end = i + 1;
                    continue;
                }
                if (!inside || t.Length == 0) continue;
                // Blank lines do not move end, so a new key lands right after the last entry
                // rather than after trailing blanks. Example: [Window], Width=800, a blank line,
                // [Sound] with key Height returns -1 and end 2.
                end = i + 1;
                int eq = t.IndexOf('=');
                // eq > 0 skips lines that start with = or have none; only the first = splits the
                // key from the value.
                if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        private static string IniGet(List<string> lines, string section, string key)
        {
            int end, at = IniFind(lines, section, key, out end);
            // The value is everything after the first =, trimmed; a missing key reads as empty.
            return at < 0 ? "" : lines[at].Substring(lines[at].IndexOf('=') + 1).Trim();
        }

        private static void IniSet(List<string> lines, string section, string key, string value)
        {
            int end, at = IniFind(lines, section, key, out end);
            // A found line is rewritten as key=value, which drops its former spacing and any text
            // after the value.
            if (at >= 0) lines[at] = key + "=" + value;
            else if (end >= 0) lines.Insert(end, key + "=" + value);
            else
            {
                // A blank separator line is added before a new section unless the file is empty or
                // already ends with a blank line.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
        }

        /// <summary>
        /// Runs PowerShell elevated through the runas verb, with arguments built by
        /// DefenderExclusion. It waits on a worker task so the window stays responsive, then maps
        /// the exit code to a message.
        /// </summary>
        private async void AddDefenderExclusion(Label status)
        {
            try
            {
                // A validation failure throws and ends in the last catch, with its message shown.
                string path = DefenderExclusion.ValidateClientRoot(root, root);
                var start = new ProcessStartInfo(DefenderExclusion.PowerShellPath, DefenderExclusion.BuildArguments(path))
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                status.Text = "Waiting for administrator permission...";
                // Start and WaitForExit run off the UI thread; the status updates continue on the
                // UI thread after the await.
                int code = await Task.Run(() => { using (Process p = Process.Start(start)) { p.WaitForExit(); return p.ExitCode; } });
                // Exit codes 3 and 4 get the texts given here; every other non-zero code gets the
                // general failure text.
                status.Text = code == 0 ? "Defender exclusion added for " + path + "."
                    : code == 3 ? "Defender exclusion refused: the game folder does not exist (exit code 3)."
                    : code == 4 ? "Defender exclusion refused: the game folder is a link (exit code 4)."
                    : "Defender exclusion failed: PowerShell exit code " + code + " (Defender may be off or managed by your organisation).";
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { status.Text = "Defender exclusion cancelled: administrator permission was refused."; }
            catch (Exception ex) { status.Text = "Defender exclusion refused: " + ex.Message; }
            // The Win32 error filtered above gets the refused-permission text before the general
            // catch; every path ends here and is traced.
            Trace("Defender: " + status.Text);
        }

        // ---------------------------------------------------------------- web sections

        private async void OpenSection(FrostNavigationButton button)
        {
            // Only the clicked navigation button is marked selected; heading labels are skipped.
            foreach (Control c in railItems.Controls)
                if (c is FrostNavigationButton) ((FrostNavigationButton)c).Selected = c == button;
            webTab.Text = button.Text.ToUpperInvariant();
            webTab.Visible = true;
            ShowPage(webPage);
            // Without a session, that is without an absolute WebOrigin, only the note is shown.
            if (session == null) { webNote.Text = "The web sections need WebOrigin in MuBeyondLauncher.exe.config."; return; }
            // The glyph is resolved relative to WebOrigin. An origin path /site/ with rankings
            // gives /site/rankings, while /site without the slash gives /rankings.
            webUrl = new Uri(new Uri(webOrigin), button.Glyph).AbsoluteUri;
            Trace("Web section " + webUrl);
            // After one failed start the web view is never tried again, and the note from that
            // failure stays.
            if (webError != null) return;
            // An existing view navigates at once. If its core is not ready yet, nothing navigates
            // here, and the final Navigate in StartWeb uses whatever webUrl holds when it runs.
            if (web != null) { if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(webUrl); return; }
            webNote.Text = "Starting the web view...";
            try { await StartWeb(); }
            catch (Exception ex)
            {
                // The failed view is removed and disposed; webError keeps later clicks from trying
                // again.
                webError = ex.Message;
                try { if (web != null) { webPage.Controls.Remove(web); web.Dispose(); } } catch { }
                web = null;
                webNote.Text = "This page cannot be shown: the web view (Microsoft Edge WebView2) could not start here." + Environment.NewLine + ex.GetType().Name + ": " + ex.Message;
                Trace("Web view unavailable: " + ex);
            }
        }

        // Created on first use; the remembered launcher cookie goes in before the first page and
        // is saved again after each page load.
        private async Task StartWeb()
        {
            // The view is added and brought in front of webNote before it is initialised, so from
            // then on it covers the note.
            web = new WebView2 { Dock = DockStyle.Fill };
            webPage.Controls.Add(web);
            web.BringToFront();
            // Browser data goes to a webview2 folder under local; no browser executable folder is
            // given, so the installed runtime is used.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(local, "webview2"));
            await web.EnsureCoreWebView2Async(environment);
            CoreWebView2CookieManager cookies = web.CoreWebView2.CookieManager;
            var jar = new CookieContainer();
            // Restore fills the jar from the remembered session, and its cookies for WebOrigin are
            // copied into the view before the first navigation, so the first page already sees
            // them.
            if (session.Restore(jar))
                foreach (Cookie c in jar.GetCookies(new Uri(webOrigin))) cookies.AddOrUpdateCookie(cookies.CreateCookieWithSystemNetCookie(c));
            web.CoreWebView2.NavigationCompleted += async delegate
            {
                try
                {
                    foreach (CoreWebView2Cookie c in await cookies.GetCookiesAsync(webOrigin))
                    {
                        // Only the remembered launcher cookie is saved; all other cookies stay
                        // only in the view's own profile.
                        if (c.Name != RememberedLauncherSession.CookieName) continue;
                        var saved = new CookieContainer();
                        saved.Add(c.ToSystemNetCookie());
                        // Expiry is capped at five hours from now, and a session cookie gets the
                        // cap. Example: a cookie expiring in 30 days is saved to expire in five
                        // hours, while one expiring in two hours keeps its own time.
                        DateTime cap = DateTime.UtcNow.AddHours(5), expiry = c.IsSession ? cap : c.Expires.ToUniversalTime();
                        session.Save(saved, expiry < cap ? expiry : cap);
                    }
                }
                catch (Exception ex) { Trace("Web session not saved: " + ex.Message); }
            };
            // The first navigation comes only after the cookies are set and the handler is
            // attached, so the first page load also saves the cookie.
            web.CoreWebView2.Navigate(webUrl);
        }
    }
}
