/*
 * Drives a real launcher window through its controls to check single-instance forwarding, the
 * client limit, the options page, the rail layout, developer mode and toast clicks.
 * LauncherFixture runs the window on its own STA thread with XDG_DATA_HOME pointed at a temp
 * folder, and Log reads the launcher log from beneath that folder. Every control access is
 * marshalled through Window.Invoke by On, and tests poll the log or a condition with WaitFor
 * because the window works asynchronously. All tests share one window, so each one puts back the
 * files, private fields and pages it changes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MivaBex.Tests
{
    /// <summary>One launcher window on its own UI thread, shared by the tests of this class as a
    /// second window would only be told that the first is open. Its client root is the folder
    /// above the test binaries, as the launcher's is the folder above its exe.</summary>
    public sealed class LauncherFixture : IDisposable
    {
        public readonly TempDir Data = new TempDir();
        public readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        public Launcher Window;
        /// <summary>
        /// The previous value is kept so Dispose can restore it for anything else running in the
        /// same process.
        /// </summary>
        readonly string savedData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly Thread ui;

        public LauncherFixture()
        {
            // Set before the window thread starts, and Log looks for the launcher log beneath this
            // folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data.Path);
            // shown is set both by the Shown event and by a failure, so the wait below always
            // ends. The captured failure is then asserted null, which rethrows a start-up error as
            // a test failure.
            var shown = new ManualResetEventSlim();
            Exception failed = null;
            ui = new Thread(() =>
            {
                try
                {
                    Window = new Launcher();
                    // Mono's Windows Forms context posts through one control, made on the first thread
                    // that made a control, maybe a test's that pumps no messages: this window's awaits
                    // come back through the window itself.
                    typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, Window);
                    Window.Shown += delegate { shown.Set(); };
                    // Application.Run pumps this thread's messages until the window closes. The
                    // thread is a background thread, so a window that never closes cannot keep the
                    // test process alive.
                    Application.Run(Window);
                }
                catch (Exception ex) { failed = ex; shown.Set(); }
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment on the thread that owns the window.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(60000), "the launcher window did not show");
            Assert.Null(failed);
        }

        /// <summary>
        /// Invoke runs the delegate on the window's thread and blocks until it returns, and the
        /// generic form casts the object that comes back.
        /// </summary>
        public T On<T>(Func<T> action) { return (T)Window.Invoke(action); }
        public void On(Action action) { Window.Invoke(action); }

        /// <summary>
        /// Returns the first visible control, in depth-first order, whose text matches exactly, or
        /// null. Hidden controls on inactive pages are skipped because of the Visible check.
        /// </summary>
        public Control Find(string text) { return On(() => All(Window).FirstOrDefault(c => c.Text == text && c.Visible)); }
        public static IEnumerable<Control> All(Control parent)
        {
            // Yields each child and then all of that child's descendants before moving to the next
            // child, so the order is depth-first, parent first.
            foreach (Control c in parent.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
        }
        /// <summary>
        /// PerformClick raises the button's Click event as a user press would, run on the window's
        /// thread.
        /// </summary>
        public void Click(string text) { var button = (Button)Find(text); On(() => button.PerformClick()); }
        // Read with the log open for writing too: under Mono a read that shares only reading
        // makes the launcher's own append of that moment fail, and the line is lost.
        public string Log
        {
            get
            {
                string log = Path.Combine(Data.Path, "MuBeyond", "player", "launcher.log");
                // Returns empty until the launcher first writes the file, so WaitFor simply keeps
                // polling.
                if (!File.Exists(log)) return "";
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))) return reader.ReadToEnd();
            }
        }

        public void WaitFor(Func<bool> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 50 ms and fails with the given reason once 20 seconds have passed.
            while (!condition()) { Assert.True(clock.ElapsedMilliseconds < 20000, "timed out: " + what); Thread.Sleep(50); }
        }

        public void Dispose()
        {
            // Closing the window ends Application.Run on the UI thread. Any failure here is
            // swallowed, so the environment variable and the folder are still restored.
            try { On(() => Window.Close()); ui.Join(10000); } catch { }
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedData);
            Data.Dispose();
        }
    }

    public class LauncherTests : IClassFixture<LauncherFixture>
    {
        readonly LauncherFixture app;
        public LauncherTests(LauncherFixture app) { this.app = app; }

        [Fact]
        public void ASecondStartBringsTheFirstWindowForward()
        {
            // The window is minimised first, so the later return to Normal can only come from the
            // forwarded request.
            app.On(() => app.Window.WindowState = FormWindowState.Minimized);
            // Called from the test thread, this acts as a second start. It must find the open
            // window and report true.
            Assert.True(Launcher.BringExistingToFront());
            app.WaitFor(() => app.Log.Contains("Another start asked this window forward"), "the first window to hear the second start");
            app.WaitFor(() => app.On(() => app.Window.WindowState) == FormWindowState.Normal, "the window to restore");
        }

        [Fact]
        public void PlayStartsAClientEachTimeAndRefusesTheSixth()
        {
            string game = Path.Combine(app.Root, "main.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stub-main"), game, true);
            Environment.SetEnvironmentVariable("MAIN_STUB_SECONDS", "15");
            // Process ids of any main processes already running are recorded first, so only
            // clients started here are counted and killed.
            var before = new HashSet<int>(Process.GetProcessesByName("main").Select(p => p.Id));
            try
            {
                // The window is made playable through the same Report call the engine makes as its
                // host.
                app.On(() => app.Window.Report("Ready to play", "", 100, true));
                for (int i = 0; i < 5; i++) app.Click("PLAY");
                // Starts can lag behind the clicks, so the test waits until exactly five new main
                // processes exist.
                app.WaitFor(() => Process.GetProcessesByName("main").Count(p => !before.Contains(p.Id)) == 5, "five clients");
                app.Click("PLAY");
                // The sixth click must show the refusal text, and the count must still be five
                // afterwards.
                Assert.NotNull(app.Find("5 game clients are already open. Close one to start another."));
                Assert.Equal(5, Process.GetProcessesByName("main").Count(p => !before.Contains(p.Id)));
            }
            finally
            {
                // Kills every main process that was not running before. Errors are ignored because
                // a process may already have exited.
                foreach (Process p in Process.GetProcessesByName("main")) if (!before.Contains(p.Id)) try { p.Kill(); } catch { }
                Environment.SetEnvironmentVariable("MAIN_STUB_SECONDS", null);
                File.Delete(game);
            }
        }

        [Fact]
        public void OptionsAreSavedIntoTheGameSettingsAndShownAgain()
        {
            string settings = Path.Combine(app.Root, "Data", "Custom", "SettingsV2", "Settings.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            // A key already in the file lets the test check that saving keeps existing settings
            // and does not start from scratch.
            File.WriteAllText(settings, "[Control]\nVSync=1\n");
            try
            {
                app.Click("OPTIONS");
                Assert.NotNull(app.Find("DISPLAY"));
                Assert.NotNull(app.Find("GAME"));
                Assert.NotNull(app.Find("SYSTEM"));
                // The options page has a single combo box, so Single() finds it. Setting
                // SelectedItem directly mimics a user's choice.
                app.On(() => ((ComboBox)LauncherFixture.All(app.Window).OfType<ComboBox>().Single()).SelectedItem = "1920x1080");
                app.On(() => ((CheckBox)LauncherFixture.All(app.Window).OfType<CheckBox>().Single(c => c.Text == "Music")).Checked = false);
                app.Click("SAVE");
                string saved = File.ReadAllText(settings);
                Assert.Contains("VSync=1", saved);
                Assert.Contains("Width=1920", saved);
                Assert.Contains("Music=0", saved);

                // Leaving and reopening the page must read the saved values back into the
                // controls.
                app.Click("BACK TO MAIN");
                app.Click("OPTIONS");
                Assert.Equal("1920x1080", app.On(() => (string)LauncherFixture.All(app.Window).OfType<ComboBox>().Single().SelectedItem));
                Assert.False(app.On(() => LauncherFixture.All(app.Window).OfType<CheckBox>().Single(c => c.Text == "Music").Checked));

                app.Click("SYSTEM");
                // In this environment the log is expected to record a refusal from the Defender
                // step.
                app.Click("ADD DEFENDER EXCLUSION");
                app.WaitFor(() => app.Log.Contains("Defender: Defender exclusion refused"), "the Defender refusal");
            }
            finally
            {
                // Removes the whole Data folder under Root, which is the folder above the test
                // binaries. Returning to the main page leaves the shared window where the next
                // test expects it.
                Directory.Delete(Path.Combine(app.Root, "Data"), true);
                app.Click("BACK TO MAIN");
            }
        }

        [Fact]
        public void TheRailFitsItsHeightAndAWebSectionSaysWhyItCannotOpen()
        {
            // The SHOP heading label stands for all headings, and its visibility shows whether the
            // rail still has room for them.
            Func<bool> headings = () => app.On(() => LauncherFixture.All(app.Window).OfType<Label>().Single(l => l.Text == "SHOP").Visible);
            Assert.True(headings());
            // The minimum size is cleared first so the window can be made 200 pixels tall, short
            // enough to force the headings off.
            app.On(() => { app.Window.MinimumSize = Size.Empty; app.Window.ClientSize = new Size(1200, 200); });
            app.WaitFor(() => !headings(), "the headings to drop on a short rail");
            app.On(() => app.Window.ClientSize = new Size(1200, 640));
            app.WaitFor(headings, "the headings to come back");

            // Opening the store page must show its title and, since the web view cannot load here,
            // a label explaining why.
            app.Click("Store");
            Assert.NotNull(app.Find("STORE"));
            app.WaitFor(() => app.On(() => LauncherFixture.All(app.Window).OfType<Label>().Any(l => l.Visible && l.Text.StartsWith("This page cannot be shown"))), "the web page to say why");
            app.Click("HOME");
        }

        [Fact]
        public void DeveloperModeIsReadyOnlyOnceTheSharedClientHasTheRevision()
        {
            Assert.False(app.Window.Developer);
            // A shared revision of 6 against a feed at 7 must not be ready, and saving 7 then
            // makes it ready. .Result is read on the UI thread inside On.
            app.Window.SaveRevision(6);
            Assert.Equal(6, app.Window.SharedInstalledRevision());
            Assert.False(app.On(() => app.Window.HandleDeveloper(new Feed { Revision = 7 }).Result));
            app.Window.SaveRevision(7);
            Assert.True(app.On(() => app.Window.HandleDeveloper(new Feed { Revision = 7 }).Result));

            // Checks while the shared client is behind keep HandleDeveloper's reason and count as no failure.
            using (var rig = new Rig())
            {
                rig.Pub.Publish(4, Publisher.Client("a"));
                // The engine uses the window as its host, so a check sees a published revision of
                // 4 while the shared client is saved at 2.
                var engine = new UpdateEngine(app.Window, rig.Local, rig.Root, FolderHandler.Origin, rig.Pub.PublicKey, new System.Net.Http.HttpClient(rig.Handler), new[] { "main.exe", "1 - Start Game.exe" });
                Func<string, FieldInfo> field = name => typeof(Launcher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                // The private engine and originError fields are kept so the finally block can
                // restore them on the shared window.
                object[] saved = { field("engine").GetValue(app.Window), field("originError").GetValue(app.Window) };
                app.Window.SaveRevision(2);
                field("engine").SetValue(app.Window, engine);
                field("originError").SetValue(app.Window, null);
                // This is the backing field of the Developer property, set directly to turn
                // developer mode on.
                field("<Developer>k__BackingField").SetValue(app.Window, true);
                try
                {
                    // Two identical checks are run so that, had the first counted as a failure,
                    // the second would log a repeated identical failure.
                    for (int i = 1; i <= 2; i++)
                    {
                        app.Click("CHECK FILES");
                        // The i-th check is done once at least i log lines carry mode=developer.
                        app.WaitFor(() => app.Log.Split('\n').Count(l => l.Contains("mode=developer")) >= i, "developer check " + i);
                    }
                    Assert.NotNull(app.Find("Developer client"));
                    Assert.NotNull(app.Find("Shared client at revision 2, published 4. Update the shared client to play."));
                    Control play = app.Find("PLAY");
                    Assert.False(app.On(() => play.Enabled));
                    Assert.DoesNotContain("Repeated identical failure", app.Log);
                }
                finally
                {
                    // The poll timer is stopped before the fields are put back, so the swapped
                    // engine starts no further checks.
                    app.On(() => ((System.Windows.Forms.Timer)field("poll").GetValue(app.Window)).Stop());
                    field("engine").SetValue(app.Window, saved[0]);
                    field("originError").SetValue(app.Window, saved[1]);
                    field("<Developer>k__BackingField").SetValue(app.Window, false);
                }
            }
        }

        [Fact]
        public void AToastClickOpensTheLauncherAndItsCloseMarkDoesNot()
        {
            int opened = 0;
            // Each call makes a fresh toast whose open callback increments opened, placed by a
            // 1400 by 900 rectangle.
            Func<EventToast> toast = () => new EventToast("UPDATE", "Update installed", "Your client is up to date.", () => opened++, new Rectangle(0, 0, 1400, 900));
            // OnMouseUp is called by reflection to simulate a release at a chosen point without
            // real input.
            MethodInfo mouseUp = typeof(EventToast).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance);
            app.On(() =>
            {
                EventToast body = toast(); body.Show();
                // A press at (100, 100) lands on the toast body.
                mouseUp.Invoke(body, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 100, 100, 0) });
                EventToast close = toast(); close.Show();
                // A press 10 pixels in from the right edge, near the top, lands on the close mark.
                mouseUp.Invoke(close, new object[] { new MouseEventArgs(MouseButtons.Left, 1, close.Width - 10, 10, 0) });
                Assert.True(body.IsDisposed && close.IsDisposed);
            });
            // Both toasts closed, but only the body click may call the open callback.
            Assert.Equal(1, opened);
        }
    }
}
