/*
 * Starts the launcher. It first seeds a default game settings file when a client install sits one
 * folder above, then hands off to an updater executable if one is present, and otherwise runs the
 * launcher form under a session-wide single-instance mutex. The BootGuard rollback check runs only
 * once that mutex is owned, and after the form is shown a ten-second timer reports a healthy boot
 * to BootGuard.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace MivaBex
{
    static class Program
    {
        private static void EnsureSettingsDefault()
        {
            try
            {
                // Write defaults only when the settings file is genuinely absent.
                string clientRoot = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
                string settingsDir = System.IO.Path.Combine(clientRoot, "Data", "Custom", "SettingsV2");
                // Nothing is created if the settings folder or main.exe in the parent folder is
                // missing, so the file is only ever written into an existing client install.
                if (!System.IO.Directory.Exists(settingsDir) ||
                    !System.IO.File.Exists(System.IO.Path.Combine(clientRoot, "main.exe"))) return;
                string settingsFile = System.IO.Path.Combine(settingsDir, "Settings.ini");
                if (System.IO.File.Exists(settingsFile)) return;
                string eol = Environment.NewLine;
                System.IO.File.WriteAllText(settingsFile,
                    "[Control]" + eol +
                    "Complete=MU_SETTINGS_V1" + eol +
                    "DiagnosticOnly=0" + eol +
                    "MouseProbe=0" + eol +
                    "NativeResizeExperimental=1" + eol +
                    "NeutralTest=0" + eol +
                    "VSync=0" + eol + eol +
                    "[Image]" + eol +
                    "Bloom=0" + eol +
                    "Brightness=100" + eol +
                    "Clarity=0" + eol +
                    "Contrast=100" + eol +
                    "Enabled=1" + eol +
                    "ProtectUI=0" + eol +
                    "Saturation=100" + eol +
                    "Sharpness=0" + eol +
                    "Vibrance=0" + eol +
                    "Vignette=0" + eol + eol +
                    "[Rendering]" + eol +
                    "Profile=High (Original)" + eol +
                    "TextureDivisor=1" + eol +
                    "TextureFilter=0" + eol +
                    "TextureLimit=0" + eol);
            }
            catch { }
        }

        [STAThread]
        static void Main()
        {
            EnsureSettingsDefault();
            // Hand off to a present updater unless this process is its child.
            if (Environment.GetEnvironmentVariable("MU_BEYOND_UPDATE_CHILD") != "1") {
                string updater = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MuBeyondLauncherUpdate.exe");
                if (System.IO.File.Exists(updater)) {
                    try {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updater) {
                            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
                        // Exiting here leaves the update to the started updater; if starting it
                        // throws, control falls through to a normal launch.
                        return;
                    } catch { /* a damaged updater must not brick the launcher */ }
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Passing true requests initial ownership, and ownsInstance reports whether this call
            // got it, which fails when another launcher in the same session already holds the
            // Local name.
            using (var mutex = new Mutex(true, @"Local\MivaBexPlayerLauncher", out bool ownsInstance))
            {
                // During a rollback the child follows immediately and briefly races the
                // old process's mutex release. Wait for it instead of silently exiting.
                if (!ownsInstance && Environment.GetEnvironmentVariable("MU_BEYOND_ROLLBACK") == "1") {
                    // An abandoned mutex means the previous owner exited without releasing it, and
                    // the wait still grants ownership, so it counts as owned.
                    try { ownsInstance = mutex.WaitOne(5000); } catch (AbandonedMutexException) { ownsInstance = true; }
                }
                if (!ownsInstance) {
                    Launcher.BringExistingToFront();
                    MessageBox.Show("MU Beyond launcher is already open.", "MU Beyond", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Now we own the instance, so a rollback cannot race a sibling launcher.
                if (BootGuard.TryRollback()) return;
                var launcher = new Launcher();
                var healthy = new System.Windows.Forms.Timer { Interval = 10000 };
                // Stopping first makes the health mark fire only once.
                healthy.Tick += delegate { healthy.Stop(); BootGuard.MarkHealthy(); };
                launcher.Shown += delegate { healthy.Start(); };
                // Run blocks until the form closes, so the mutex stays held for the launcher's
                // whole lifetime.
                Application.Run(launcher);
            }
        }
    }
}
