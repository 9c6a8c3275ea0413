/*
 * Checks start-up behaviour, either by running the built launcher exe in a child mono process or
 * by calling its start-up classes directly. Install copies the exe and the WebView2 libraries it
 * ships with into a temp folder. Start runs that copy with XDG_DATA_HOME inside the folder and,
 * when asked, MU_BEYOND_UPDATE_CHILD set. Script writes shell scripts that record their start in a
 * marker file, so a test can see that the launcher started them and with what arguments. The other
 * tests call BootGuard, DefenderExclusion, UpdaterRefresh and RememberedLauncherSession in this
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace MivaBex.Tests
{
    /// <summary>Start-up jobs of Program and its guards, run as the program runs them.</summary>
    public class ProgramTests
    {
        static readonly string Launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MuBeyondLauncher.exe");

        // A stand-in executable: a shell script that records that it was started.
        static string Script(string path, string marker)
        {
            // The script writes "started" and its arguments into the marker. The marker path is
            // single-quoted so spaces in it are safe.
            File.WriteAllText(path, "#!/bin/sh\necho started \"$@\" > '" + marker + "'\n");
            // The script must be executable before anything can start it, so the test waits for
            // chmod to finish.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        // The launcher as installed: the exe with the libraries it ships with.
        static string Install(string dir)
        {
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Launcher), "Microsoft.Web.WebView2.*.dll")) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string exe = Path.Combine(dir, "MuBeyondLauncher.exe");
            File.Copy(Launcher, exe);
            return exe;
        }

        static Process Start(string exe, string dir, string child = null)
        {
            // Standard error is redirected so a failing exit code can be reported with the
            // launcher's own error text.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardError = true };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "appdata");
            if (child != null) psi.EnvironmentVariables["MU_BEYOND_UPDATE_CHILD"] = child;
            return Process.Start(psi);
        }

        [Fact]
        public void SettingsDefaultsAreWrittenInsideARealClientAndNeverOverwritten()
        {
            using (var dir = new TempDir())
            {
                // The launcher sits in client/Launcher, so the folder above its exe is the client
                // root the launcher inspects.
                string client = dir.Sub("client"), launcherDir = Path.Combine(client, "Launcher");
                string settings = Path.Combine(dir.Sub("client/Data/Custom/SettingsV2"), "Settings.ini");
                Directory.CreateDirectory(launcherDir);
                string exe = Install(launcherDir);
                Script(Path.Combine(launcherDir, "MuBeyondLauncherUpdate.exe"), Path.Combine(dir.Path, "updater"));

                // Without main.exe the folder is no client: nothing is written.
                using (var p = Start(exe, launcherDir)) Assert.True(p.WaitForExit(60000));
                Assert.False(File.Exists(settings));

                // Any main.exe in the root, whatever its content, turns the folder into a client,
                // and the next run must write defaults carrying the completion marker.
                File.WriteAllText(Path.Combine(client, "main.exe"), "game");
                using (var p = Start(exe, launcherDir)) Assert.True(p.WaitForExit(60000));
                Assert.Contains("Complete=MU_SETTINGS_V1", File.ReadAllText(settings));

                // After the player changes the file, a further run must leave it byte for byte as
                // it is.
                File.WriteAllText(settings, "[Control]\nVSync=1\n");
                using (var p = Start(exe, launcherDir)) Assert.True(p.WaitForExit(60000));
                Assert.Equal("[Control]\nVSync=1\n", File.ReadAllText(settings));
            }
        }

        [Fact]
        public void APresentUpdaterIsStartedAndTheLauncherExits()
        {
            using (var dir = new TempDir())
            {
                string exe = Install(dir.Path), marker = Path.Combine(dir.Path, "updater");
                Script(Path.Combine(dir.Path, "MuBeyondLauncherUpdate.exe"), marker);
                using (var p = Start(exe, dir.Path))
                {
                    Assert.True(p.WaitForExit(60000));
                    // The exit code must be 0, and on failure the message shows what the launcher
                    // wrote to standard error.
                    Assert.True(0 == p.ExitCode, p.StandardError.ReadToEnd());
                }
                // The script can run after the launcher has exited, so the marker is polled for up
                // to 5 seconds in steps of 100 ms.
                for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
                Assert.True(File.Exists(marker));
            }
        }

        [Fact]
        public void BootGuardRollsBackAfterTwoUnhealthyStartsAndHealthySavesTheGoodCopy()
        {
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The last-good copy lies beside the test binaries, which is where the launcher under
            // test runs from.
            string good = Path.Combine(baseDir, "MuBeyondLauncher.lastgood.exe");
            using (var dir = new TempDir())
            {
                try
                {
                    // Pointing XDG_DATA_HOME at the temp folder keeps the guard's per-user state
                    // apart from other runs.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Path);
                    string marker = Path.Combine(dir.Path, "rolled-back");
                    Script(good, marker);
                    File.WriteAllText(good + ".version", "0.0.0.1");
                    // The first two calls must not roll back and the third must. The rollback
                    // starts the last-good exe with --rollback-from among its arguments.
                    Assert.False(BootGuard.TryRollback());
                    Assert.False(BootGuard.TryRollback());
                    Assert.True(BootGuard.TryRollback());
                    for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
                    Assert.Contains("--rollback-from", File.ReadAllText(marker));

                    // Once the start is marked healthy, the last-good copy must equal the running
                    // launcher's bytes, and a further call must not roll back.
                    BootGuard.MarkHealthy();
                    Assert.Equal(File.ReadAllBytes(Launcher), File.ReadAllBytes(good));
                    Assert.False(BootGuard.TryRollback());
                }
                finally
                {
                    // Both last-good files are deleted because they lie beside the shared test
                    // binaries.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
                    File.Delete(good);
                    File.Delete(good + ".version");
                }
            }
        }

        [Fact]
        public void DefenderExclusionRefusesAnotherFolderAndPassesThePathOnlyEncoded()
        {
            using (var dir = new TempDir())
            {
                // A folder other than the client root must be refused, and so must a wildcard
                // root.
                var ex = Assert.ThrowsAny<Exception>(() => DefenderExclusion.ValidateClientRoot(Path.Combine(dir.Path, "other"), dir.Path));
                Assert.Contains("Only the launcher's own game client folder", ex.Message);
                Assert.Contains("not allowed", Assert.ThrowsAny<Exception>(() => DefenderExclusion.ValidateClientRoot("C:\\Games\\*", "C:\\Games")).Message);
            }
            // The path contains a quote and a command, to check they cannot reach the script as
            // text.
            string path = "C:\\Games\\MU'; Remove-Item x";
            string arguments = DefenderExclusion.BuildArguments(path);
            // The last space-separated argument is base64 of a UTF-16LE script. The script may
            // contain the path only as base64 of its UTF-16LE bytes, so the path is encoded twice.
            string script = Encoding.Unicode.GetString(Convert.FromBase64String(arguments.Substring(arguments.LastIndexOf(' ') + 1)));
            Assert.DoesNotContain("Remove-Item", script);
            Assert.Contains(Convert.ToBase64String(Encoding.Unicode.GetBytes(path)), script);
        }

        [Fact]
        public void UpdaterRefreshLeavesAnUnknownUpdaterAlone()
        {
            using (var dir = new TempDir())
            {
                var log = new StringBuilder();
                // An empty folder has no updater, and the log must say so.
                UpdaterRefresh.Run(dir.Path, m => log.AppendLine(m));
                Assert.Contains("no updater next to the launcher", log.ToString());
                string updater = Path.Combine(dir.Path, "MuBeyondLauncherUpdate.exe");
                // An updater with unknown content must be reported and left unchanged.
                File.WriteAllText(updater, "some other build");
                UpdaterRefresh.Run(dir.Path, m => log.AppendLine(m));
                Assert.Contains("is not the known 1.3.22.1", log.ToString());
                Assert.Equal("some other build", File.ReadAllText(updater));
            }
        }

        [Fact]
        public void RememberedSessionSurvivesARestartAndRefusesAnotherOrigin()
        {
            using (var dir = new TempDir())
            {
                var origin = new Uri("https://site.test/");
                var jar = new CookieContainer();
                // The cookie is Secure and HttpOnly and scoped to the origin host, as a site
                // session would be.
                jar.Add(origin, new Cookie(RememberedLauncherSession.CookieName, "abcdef0123456789-xyz", "/", origin.Host) { Secure = true, HttpOnly = true });
                // Saved with an expiry four hours ahead.
                new RememberedLauncherSession(dir.Path, origin.AbsoluteUri).Save(jar, DateTime.UtcNow.AddHours(4));

                var restored = new CookieContainer();
                // A new instance reading the same folder must bring the cookie back, which stands
                // for a restart.
                Assert.True(new RememberedLauncherSession(dir.Path, origin.AbsoluteUri).Restore(restored));
                Assert.Equal("abcdef0123456789-xyz", restored.GetCookies(origin)[RememberedLauncherSession.CookieName].Value);

                // Asking for a different origin must fail, and afterwards no session5h.dpapi file
                // is in the folder.
                Assert.False(new RememberedLauncherSession(dir.Path, "https://other.test/").Restore(new CookieContainer()));
                Assert.False(File.Exists(Path.Combine(dir.Path, "session5h.dpapi")));
            }
        }
    }
}
