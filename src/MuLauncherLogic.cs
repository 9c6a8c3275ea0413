using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace MivaBex
{
    public enum PlayDecision { Start, Queue, Reject }

    /// <summary>
    /// Backoff for the background feed check: a base cadence of once a
    /// minute, backing off exponentially when consecutive checks fail, with
    /// +/-20s jitter so a whole player base does not poll on the same second.
    /// The result is clamped between 40 seconds and 15 minutes. A successful
    /// check resets the failure count, restoring the 60s cadence.
    /// </summary>
    public static class PollSchedule
    {
        public const int BaseMs = 60000;
        public const int JitterMs = 20000;
        public const int MaxMs = 15 * 60000;
        /// <summary>
        /// 40000 ms is the lowest delay base plus jitter can reach, and it serves as the floor for
        /// every result.
        /// </summary>
        public const int MinMs = BaseMs - JitterMs;

        // Random is not thread-safe; serialize access so the type stays safe
        // to reuse.
        private static readonly Random random = new Random();
        private static readonly object gate = new object();
        /// <summary>
        /// The upper bound of Random.Next is exclusive, so the +1 makes +20000 reachable and the
        /// range symmetric.
        /// </summary>
        public static int Jitter() { lock (gate) { return random.Next(-JitterMs, JitterMs + 1); } }

        public static int Next(int failures) { return Next(failures, Jitter()); }
        public static int Next(int failures, int jitter)
        {
            // Caller-supplied jitter is clamped to the same +/-20s range that Jitter() produces,
            // so tests that pass fixed values stay within the documented bounds.
            if (jitter < -JitterMs) jitter = -JitterMs;
            if (jitter > JitterMs) jitter = JitterMs;
            // Example: failures 3 gives 60000 << 2 = 240000 ms before jitter. The shift is capped
            // at 10 and the product is worked out in long, so any failure count stays bounded and
            // cannot overflow. MaxMs then clamps the result to 900000.
            long doubled = failures <= 0 ? BaseMs : Math.Min(MaxMs, (long)BaseMs << Math.Min(failures - 1, 10));
            long delay = doubled + jitter;
            // The final clamp keeps the delay between 40 s and 15 min. At failures 0 with jitter
            // -20000 the delay is exactly MinMs. At the cap, positive jitter is cut back to MaxMs.
            return (int)Math.Max(MinMs, Math.Min(MaxMs, delay));
        }
    }

    /// <summary>
    /// Registers the current game folder as a Windows Defender exclusion.
    /// The path is validated by both C# and PowerShell and then passed
    /// base64-encoded, so it is never interpolated into the elevated script.
    /// </summary>
    public static class DefenderExclusion
    {
        public static string PowerShellPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"); }
        }

        public static string ValidateClientRoot(string requested, string launcherClientRoot)
        {
            if (string.IsNullOrWhiteSpace(requested) || string.IsNullOrWhiteSpace(launcherClientRoot)) throw new Exception("No game client folder is selected.");
            // Wildcards, quotes, redirection characters and control characters are rejected before
            // GetFullPath. That call would otherwise throw a less clear exception or accept them.
            foreach (char c in requested) if (char.IsControl(c) || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|') throw new Exception("The game folder path contains characters that are not allowed.");
            string path = Path.GetFullPath(requested).TrimEnd('\\');
            string launcherRoot = Path.GetFullPath(launcherClientRoot).TrimEnd('\\');
            // Exclude only the launcher's own install folder, never any other path.
            if (!string.Equals(path, launcherRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("Only the launcher's own game client folder can be excluded.");
            if (path.Length < 4 || !char.IsLetter(path[0]) || path[1] != ':' || path[2] != '\\') throw new Exception("The game folder must be on a local drive (for example C:\\Games\\MU Beyond).");
            // Path.Length 3 is a bare root such as "C:\". The Length < 4 check above already
            // rejects it, so this is a second guard.
            if (path.Split('\\').Length < 2 || path.Length == 3) throw new Exception("A whole drive cannot be excluded.");
            if (!Directory.Exists(path)) throw new Exception("The game folder does not exist.");
            // Every ancestor up to the drive root is checked. A junction anywhere in the chain
            // could point the exclusion at a different real location.
            for (string current = path; current != null; current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new Exception("Linked game folders (junctions/symlinks) cannot be excluded.");
            }
            // Requiring main.exe and a Data folder ensures the excluded folder really looks like
            // the game client root.
            if (!File.Exists(Path.Combine(path, "main.exe")) || !Directory.Exists(Path.Combine(path, "Data"))) throw new Exception("This folder is not a MU Beyond client root (main.exe and Data are missing).");
            return path;
        }

        public static string BuildScript(string validatedPath)
        {
            // The path is encoded as UTF-16 base64. The script therefore only ever contains the
            // base64 alphabet inside single quotes, never the raw path text.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(validatedPath));
            return "$ErrorActionPreference='Stop'\n" +
                "try{\n" +
                " $p=[Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('" + encoded + "'))\n" +
                " if(-not [IO.Directory]::Exists($p)){exit 3}\n" +
                " if(([IO.File]::GetAttributes($p) -band [IO.FileAttributes]::ReparsePoint) -ne 0){exit 4}\n" +
                " Add-MpPreference -ExclusionPath $p\n" +
                " exit 0\n" +
                "}catch{exit 1}\n";
        }

        public static string BuildArguments(string validatedPath)
        {
            // -EncodedCommand expects base64 of UTF-16LE script text, which is why
            // Encoding.Unicode is used here as well.
            return "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(BuildScript(validatedPath)));
        }
    }

    /// <summary>
    /// The updater is not self-updating, so the installed copy is replaced
    /// from the launcher's embedded resource: only the exact known 1.3.22.1
    /// hash is replaced, the previous copy is briefly kept as .old backup,
    /// and a failure changes nothing.
    /// </summary>
    internal static class UpdaterRefresh
    {
        private const string OldHash = "2a69501295a8766e9a4d0014ec4270c5db8dbb037e99fffe8ba79612be568da8";
        private const string NewHash = "7d445382cd856a0090a8a5dcb57a4d039f4efba97efdbe2a0b0673558ebbba67";
        private const string Resource = "MuBeyondLauncherUpdate.exe";

        private static string Sha(byte[] data)
        {
            using (var h = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
        private static string Sha(string path)
        {
            using (var h = System.Security.Cryptography.SHA256.Create()) using (var s = File.OpenRead(path)) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        public static void Run(string dir, Action<string> trace)
        {
            try
            {
                string path = Path.Combine(dir, Resource);
                string backup = path + ".old";
                // A .old file left from an earlier run is removed first. If it is still locked,
                // the refresh continues anyway.
                if (File.Exists(backup))
                {
                    try { File.Delete(backup); trace("Updater refresh: removed the previous updater copy"); }
                    catch (Exception ex) { trace("Updater refresh: previous copy still locked (" + ex.Message + ")"); }
                }
                if (!File.Exists(path)) { trace("Updater refresh skipped: no updater next to the launcher"); return; }
                string current = Sha(path);
                // If the updater is already at the new hash, nothing is done and nothing is
                // logged, so repeated launches stay quiet.
                if (current == NewHash) return;
                if (current != OldHash) { trace("Updater refresh skipped: installed updater hash " + current.Substring(0, 12) + " is not the known 1.3.22.1"); return; }
                foreach (var existing in Process.GetProcessesByName("MuBeyondLauncherUpdate")) using (existing)
                {
                    // MainModule can throw for processes of another bitness or another user. In
                    // that case running stays null and the refresh is deferred.
                    string running = null; try { running = existing.MainModule.FileName; } catch { }
                    // Defer when our own updater is running or its path cannot
                    // be read; a same-named process elsewhere does not block.
                    if (running == null || string.Equals(Path.GetFullPath(running), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) { trace("Updater refresh deferred: the updater is running"); return; }
                }
                byte[] fresh;
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
                {
                    if (stream == null) { trace("Updater refresh skipped: embedded updater missing"); return; }
                    using (var buffer = new MemoryStream()) { stream.CopyTo(buffer); fresh = buffer.ToArray(); }
                }
                // The embedded copy is verified before anything is written to disk.
                if (Sha(fresh) != NewHash) { trace("Updater refresh skipped: embedded updater hash mismatch"); return; }
                // A unique temp name in the same folder keeps File.Replace on one volume and
                // prevents clashes with a concurrent run.
                string temp = path + ".new-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.WriteAllBytes(temp, fresh);
                    if (Sha(temp) != NewHash) { trace("Updater refresh skipped: written copy failed verification"); return; }
                    // The installed file is rehashed right before the swap, so a copy that changed
                    // while the new one was being prepared is never overwritten.
                    if (Sha(path) != OldHash) { trace("Updater refresh skipped: updater changed while preparing"); return; }
                    // File.Replace swaps in the new file and keeps the previous copy as the backup
                    // in a single call.
                    File.Replace(temp, path, backup);
                }
                finally
                {
                    // If the replace fails, the temp file is removed and the installed updater
                    // stays untouched.
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
                try { File.Delete(backup); } catch { }
                trace("Updater refreshed 1.3.22.1 -> 1.3.22.2 (sha256 " + NewHash.Substring(0, 12) + ")");
            }
            catch (Exception ex) { trace("Updater refresh failed (nothing changed): " + ex.Message); }
        }
    }

    /// <summary>
    /// Rearranges the options page into DISPLAY / GAME / SYSTEM tabs, each
    /// starting at the RESOLUTION, GAME SOUND and SYSTEM headings. The back
    /// button and title move into a top row, save and status into a bottom
    /// row; other controls before the first heading are discarded.
    /// </summary>
    internal static class CompactOptions
    {
        internal static void Arrange(FlowLayoutPanel layout, Control save, Control status)
        {
            // The controls are snapshotted before Clear, because they are re-parented or disposed
            // while the loop runs.
            var items = layout.Controls.Cast<Control>().ToArray();
            var panel = new Panel { Width = 690, Height = 340, BackColor = layout.BackColor, Margin = new Padding(0, 0, 0, 8) };
            var tabs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, WrapContents = false, BackColor = layout.BackColor };
            var pages = new FlowLayoutPanel[3];
            var buttons = new Button[3];
            string[] names = { "DISPLAY", "GAME", "SYSTEM" };
            for (int i = 0; i < 3; i++)
            {
                // The loop index is copied so each click handler captures its own tab number.
                int index = i;
                pages[i] = new FlowLayoutPanel { Name = names[i], Location = new Point(0, 46), Size = new Size(690, 294), Padding = new Padding(12, 8, 12, 8), FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = layout.BackColor, Visible = i == 0 };
                panel.Controls.Add(pages[i]);
                var button = new Button { Text = names[i], Width = 218, Height = 36, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 227, 154), BackColor = i == 0 ? Color.FromArgb(100, 20, 27) : Color.FromArgb(36, 12, 16), Margin = new Padding(0, 0, 10, 0) };
                button.FlatAppearance.BorderColor = Color.FromArgb(142, 66, 43);
                buttons[i] = button;
                tabs.Controls.Add(button);
                button.Click += (_, __) => { for (int j = 0; j < 3; j++) { pages[j].Visible = j == index; buttons[j].BackColor = j == index ? Color.FromArgb(100, 20, 27) : Color.FromArgb(36, 12, 16); } };
            }
            panel.Controls.Add(tabs);
            layout.SuspendLayout();
            layout.Controls.Clear();
            layout.Padding = new Padding(16);
            layout.Width = 722;
            var top = new FlowLayoutPanel { Width = 690, Height = 40, Margin = new Padding(0, 0, 0, 8), WrapContents = false };
            int current = -1;
            foreach (Control item in items)
            {
                if (item == save || item == status) continue; // re-parented below
                if (item.Text == "BACK TO MAIN") { top.Controls.Add(item); item.Margin = new Padding(0, 0, 22, 0); continue; }
                if (item.Text == "OPTIONS") { item.Font = new Font("Segoe UI", 17f, FontStyle.Bold); item.Margin = new Padding(0); top.Controls.Add(item); continue; }
                if (item.Text == "Your game. Your preferences.") { item.Dispose(); continue; }
                // Headings switch the current page. A heading is added to the page it starts, and
                // each following control joins that page until the next heading.
                if (item.Text == "RESOLUTION") current = 0;
                if (item.Text == "GAME SOUND") current = 1;
                if (item.Text == "SYSTEM") current = 2;
                // Anything before the first heading, other than the items handled above, is
                // disposed and never shown.
                if (current < 0) { item.Dispose(); continue; }
                item.Margin = new Padding(0, 0, 0, 6);
                if (item is Label label) { label.MaximumSize = new Size(640, 0); label.Font = new Font("Segoe UI", 10f, FontStyle.Regular); }
                if (item.Text.StartsWith("Game area in physical pixels.")) item.Text = "Physical game resolution; window borders need additional screen space.";
                pages[current].Controls.Add(item);
            }
            layout.Controls.Add(top);
            layout.Controls.Add(panel);
            var bottom = new FlowLayoutPanel { Width = 690, Height = 66, Margin = Padding.Empty, WrapContents = false };
            save.Margin = new Padding(0, 0, 16, 0);
            bottom.Controls.Add(save);
            status.MaximumSize = new Size(480, 0);
            status.Font = new Font("Segoe UI", 10f);
            status.Margin = new Padding(0, 5, 0, 0);
            bottom.Controls.Add(status);
            layout.Controls.Add(bottom);
            layout.ResumeLayout(true);
        }
    }

    /// <summary>
    /// Borderless, topmost, non-activating toast shown in the lower-right
    /// corner of the given area; it closes after seven seconds or on click.
    /// </summary>
    internal sealed class EventToast : Form
    {
        private readonly string category;
        private readonly string title;
        private readonly string detail;
        private readonly Action open;
        private readonly System.Windows.Forms.Timer expiry;

        public EventToast(string category, string title, string detail, Action open, Rectangle area)
        {
            this.category = category; this.title = title; this.detail = detail; this.open = open;
            expiry = new System.Windows.Forms.Timer { Interval = 7000 };
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96); ClientSize = new Size(440, 156);
            BackColor = Color.FromArgb(20, 5, 8); DoubleBuffered = true; Cursor = Cursors.Hand;
            AccessibleName = "MU Beyond event: " + title; AccessibleDescription = detail;
            // Placement waits until Shown so that Width and Height reflect DPI scaling. The 7 s
            // expiry starts only once the toast is visible.
            Shown += (_, __) => { Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16); expiry.Start(); };
            expiry.Tick += (_, __) => Close();
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            // The extended styles are WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW, so the toast does not
            // take focus and stays out of Alt+Tab.
            get { var p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00000080; return p; }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // Do not also open the launcher when dismissing the toast.
            bool closeButton = e.X > Width - 44 && e.Y < 42;
            // Close runs before open, so the toast is gone before the launcher is brought forward.
            Close();
            if (!closeButton && open != null) open();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The layout is authored at 440x156; scale it to the form's
            // actual size.
            float sx = Width / 440f, sy = Height / 156f;
            g.ScaleTransform(sx, sy);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var back = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 440, 156), Color.FromArgb(64, 10, 18), Color.FromArgb(13, 5, 8), 90f))
                g.FillRectangle(back, 0, 0, 440, 156);
            using (var border = new Pen(Color.FromArgb(166, 119, 53), 1))
            { g.DrawRectangle(border, 1, 1, 437, 153); g.DrawLine(border, 18, 40, 394, 40); }
            using (var accent = new Pen(Color.FromArgb(227, 49, 39), 3))
                g.DrawLine(accent, 1, 25, 1, 130);
            using (var font = new Font("Segoe UI", 9f, FontStyle.Bold))
                TextRenderer.DrawText(g, "MU BEYOND  /  " + category, font, new Rectangle(18, 12, 370, 24), Color.FromArgb(242, 195, 100), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            using (var titleFont = new Font("Segoe UI", 13f, FontStyle.Bold))
                TextRenderer.DrawText(g, title, titleFont, new Rectangle(18, 51, 400, 54), Color.FromArgb(255, 241, 222), TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            using (var bodyFont = new Font("Segoe UI", 10f))
                TextRenderer.DrawText(g, detail, bodyFont, new Rectangle(18, 118, 400, 25), Color.FromArgb(218, 184, 139), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            using (var close = new Pen(Color.FromArgb(222, 190, 140), 1.5f))
            { g.DrawLine(close, 413, 15, 424, 26); g.DrawLine(close, 424, 15, 413, 26); }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not in a components container, so it has to be disposed here
            // explicitly.
            if (disposing) expiry.Dispose();
            base.Dispose(disposing);
        }
    }
}
