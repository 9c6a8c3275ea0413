using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MivaBex {
    // Crash-loop guard. Every start of the current version that has not been marked healthy
    // raises a counter in a state file under LocalAppData; after MaxFailedStarts failed starts the
    // last known good copy of the launcher is started instead. MarkHealthy resets the counter and
    // promotes the running file as the new rollback target.
    internal static class BootGuard {
        public const int MaxFailedStarts = 2;
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuBeyond", "bootguard"); } }
        static string StateFile { get { return Path.Combine(Dir, "state.txt"); } }
        static string GoodExe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MuBeyondLauncher.lastgood.exe"); } }
        static string GoodVersionFile { get { return GoodExe + ".version"; } }
        static string Current { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
        static string Self { get { return Assembly.GetExecutingAssembly().Location; } }
        static bool IsRollbackCopy { get { return string.Equals(Path.GetFullPath(Self), Path.GetFullPath(GoodExe), StringComparison.OrdinalIgnoreCase); } }

        public static bool TryRollback() {
            try {
                // The rollback copy never counts its own starts, so it cannot roll back to itself
                // in a loop.
                if (IsRollbackCopy) return false;
                Directory.CreateDirectory(Dir);
                string version = "";
                int failures = 0;
                if (File.Exists(StateFile)) {
                    string[] parts = File.ReadAllText(StateFile).Split('|');
                    // A malformed state file leaves the version empty and the count at 0, which
                    // the version check below then resets.
                    if (parts.Length == 2) { version = parts[0]; int.TryParse(parts[1], out failures); }
                }
                // Failures recorded for another version do not carry over to this one.
                if (version != Current) failures = 0;
                string good = File.Exists(GoodVersionFile) ? File.ReadAllText(GoodVersionFile).Trim() : "";
                // Rolls back only to a different version. If the good copy is this same build,
                // starting it would not help. Example: the first start writes 1, the second writes
                // 2, and the third sees 2 and rolls back.
                if (failures >= MaxFailedStarts && File.Exists(GoodExe) && good.Length > 0 && good != Current) {
                    var psi = new ProcessStartInfo(GoodExe, "--rollback-from " + Current) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
                    // These variables tell the started copy it is a rollback child and where the
                    // install directory is.
                    psi.EnvironmentVariables["MU_BEYOND_UPDATE_CHILD"] = "1";
                    psi.EnvironmentVariables["MU_BEYOND_ROLLBACK"] = "1";
                    psi.EnvironmentVariables["MU_BEYOND_BASEDIR"] = AppDomain.CurrentDomain.BaseDirectory;
                    Process.Start(psi);
                    return true;
                }
                // The counter is raised before the launcher has proved itself. Only MarkHealthy
                // brings it back to 0.
                File.WriteAllText(StateFile, Current + "|" + (failures + 1));
            } catch { }
            return false;
        }
        public static void MarkHealthy() {
            try {
                if (IsRollbackCopy) return;
                Directory.CreateDirectory(Dir);
                // Resetting to 0 keeps the version, so a later failing start of the same build
                // counts from zero.
                File.WriteAllText(StateFile, Current + "|0");
                string good = File.Exists(GoodVersionFile) ? File.ReadAllText(GoodVersionFile).Trim() : "";
                if (good != Current) {
                    // Copying to a temp file first means GoodExe is only ever replaced by a
                    // complete copy.
                    string tmp = GoodExe + ".tmp";
                    File.Copy(Self, tmp, true);
                    if (File.Exists(GoodExe)) File.Delete(GoodExe);
                    File.Move(tmp, GoodExe);
                    // The version file is written last, so it names a copy that is already in
                    // place.
                    File.WriteAllText(GoodVersionFile, Current);
                }
            } catch { }
        }
    }
}
