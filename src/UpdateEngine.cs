/*
 * Keeps a client folder in line with a published feed and rolls back updates that were cut short.
 * An apply in progress is described by a JSON journal plus an append-only progress file whose
 * checksummed lines are folded into the journal when it is loaded. RecoverOrClean validates that
 * journal, then either undoes its attempted changes in reverse order through RestoreJournal or
 * quarantines it and schedules the affected paths in the pending record for re-verify. A file's
 * identity is a FileStamp of size, last-write ticks and hash, cached in Verified so unchanged
 * files need no rehash. The per-root state files carry a key derived from the normalized root
 * path, and pending work is retried once PendingDue allows it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MivaBex
{
    /// <summary>
    /// Design rules making the updater tolerant of the real world:
    /// H2  nothing is taken for granted - the local file is re-observed and
    ///     every decision is re-evaluated against the reality of the moment;
    /// H3  whatever cannot be handled right now is applied at the next start;
    /// H4  the recovery journal cannot poison anything (path/folder validation,
    ///     refuses to operate while the game is running, unrecoverable journals
    ///     are quarantined and their files re-verified).
    /// </summary>
    public sealed partial class UpdateEngine
    {
        /// <summary>
        /// Initial value of the public FullVerifyDays field, which callers may overwrite per
        /// instance.
        /// </summary>
        public const int DefaultFullVerifyDays = 3;

        private readonly IUpdateHost host;
        /// <summary>
        /// local holds the engine's own state files (journals and per-root records); root is the
        /// client folder whose files are checked and replaced, and every relative path is resolved
        /// against it through Target.
        /// </summary>
        private readonly string local, root, patchOrigin, publicKeyXml;
        private readonly HttpClient http;
        private readonly string[] critical;
        /// <summary>
        /// Shared serializer capped at 32 MiB of JSON; LoadJournal builds its own serializer with a
        /// 64 MiB cap.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        /// <summary>
        /// Keyed by resolved absolute path, ignoring case. A stamp here lets Observe and PostVerify
        /// skip rehashing while size and last-write ticks still match. Recovery removes the entry
        /// for any file it touches.
        /// </summary>
        public readonly Dictionary<string, FileStamp> Verified = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
        public Feed Current;
        public int FullVerifyDays = DefaultFullVerifyDays;
        public string VerifiedEnvelopeHash;
        /// <summary>
        /// Maps a relative path to a staged copy that scans should read instead; ScanTarget falls
        /// back to Target when a path has no entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> scanPaths = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object pinLock = new object();
        private readonly Stopwatch speedClock = new Stopwatch();
        private Feed verifiedFeed;
        private long stateRevision;
        /// <summary>
        /// Counts consecutive recoveries postponed because a file was in use. RecoverOrClean resets
        /// it after a restore or a quarantine.
        /// </summary>
        public int RecoveryLockStrikes;
        public bool DisableDelta;
        public bool HealNext;
        private DateTime nextPreDownloadUtc = DateTime.MinValue;
        private long preparedRevision = -1;
        private string waitingManifest;
        private long bytesDone, bytesTotal;
        private readonly HashSet<string> verifiedParts = new HashSet<string>(StringComparer.Ordinal);

        public UpdateEngine(IUpdateHost host, string local, string root, string patchOrigin, string publicKeyXml, HttpClient http, string[] critical)
        {
            this.host = host; this.local = local; this.root = root; this.patchOrigin = patchOrigin;
            this.publicKeyXml = publicKeyXml; this.http = http; this.critical = critical;
        }

        public string Root { get { return root; } }
        public string ActiveJournal { get { return Path.Combine(local, "transaction.json"); } }
        /// <summary>
        /// The progress file sits next to the active journal and is renamed along with it whenever
        /// the journal is archived or quarantined.
        /// </summary>
        public string ProgressJournal { get { return ActiveJournal + ".progress"; } }

        // progress journal: append-only, every line carries its own checksum and is only valid in full.
        internal static string ProgressCheck(string id, string body)
        {
            // The check is the first 8 bytes of SHA-256 over id, tab and body, written as 16
            // lowercase hex characters. Because the journal id is part of it, lines written for
            // another journal fail the check.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id + "\t" + body)), 0, 8).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Each line holds index, existed flag, before-hash or "-", attempted flag and check. Any
        /// line that fails a test is skipped silently, so a torn final line is ignored. A later
        /// line for the same index overwrites an earlier one, so the last record wins. For example,
        /// "3\t1\t-\t1\t&lt;check&gt;" sets Changes[3] to Existed=true, Before=null,
        /// Attempted=true.
        /// </summary>
        internal static int ReplayProgress(Journal journal, string path)
        {
            // If there is nothing to replay into, the method returns 0 without opening the file.
            if (journal == null || journal.Changes == null || string.IsNullOrEmpty(journal.Id) || !File.Exists(path)) return 0;
            ClientPaths.NoLinks(path);
            var fi = new FileInfo(path);
            // The file is read whole, so its size is capped first. When LoadJournal throws from
            // here, RecoverOrClean treats the journal as unreadable and quarantines it.
            if (fi.Length > 64L * 1024 * 1024) throw new IOException("progress journal too large");
            int replayed = 0;
            // Splitting on '\n' leaves an empty final segment, which the field-count test
            // discards.
            foreach (var line in File.ReadAllText(path, Encoding.ASCII).Split('\n'))
            {
                var fields = line.Split('\t');
                if (fields.Length != 5) continue;
                var body = fields[0] + "\t" + fields[1] + "\t" + fields[2] + "\t" + fields[3];
                if (!string.Equals(ProgressCheck(journal.Id, body), fields[4], StringComparison.Ordinal)) continue;
                // NumberStyles.None accepts only plain digits, with no sign, spaces or separators,
                // so "-1" or " 2" never index a change.
                int index; if (!int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out index) || index < 0 || index >= journal.Changes.Count) continue;
                if (fields[1] != "0" && fields[1] != "1" || fields[3] != "0" && fields[3] != "1") continue;
                if (fields[2] != "-" && !ClientPaths.ValidHash(fields[2])) continue;
                var change = journal.Changes[index]; if (change == null) continue;
                change.Existed = fields[1] == "1"; change.Before = fields[2] == "-" ? null : fields[2]; change.Attempted = fields[3] == "1"; replayed++;
            }
            return replayed;
        }
        // the authoritative snapshot, with every later progress record folded in.
        private Journal LoadJournal(bool replay)
        {
            // RecoverOrClean applies the 64 MiB limit before it calls this. A null result passes
            // through unchanged, and ValidateJournal then rejects it.
            var j = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Deserialize<Journal>(File.ReadAllText(ActiveJournal));
            if (replay && j != null)
            {
                int n = ReplayProgress(j, ProgressJournal);
                if (n > 0) Trace("Transaction progress replayed: " + n + " record(s)");
            }
            return j;
        }

        // temporary files of an interrupted apply carry a 32-digit hex token behind the name of a file
        // of the journal; only files of exactly that shape next to a journal file are removed.
        private int CleanApplyTemps(Journal journal)
        {
            int removed = 0;
            // Journal file names are grouped by directory, so each directory is listed only once
            // and a temp is matched only against files that live beside it.
            var seen = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var change in journal.Changes)
            {
                if (change == null) continue;
                // A path that does not resolve is skipped instead of stopping the cleanup.
                string target; try { target = Target(change.Path); } catch { continue; }
                string dir = Path.GetDirectoryName(target); HashSet<string> set;
                if (!seen.TryGetValue(dir, out set)) seen[dir] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                set.Add(Path.GetFileName(target));
            }
            foreach (var entry in seen)
            {
                try
                {
                    if (!Directory.Exists(entry.Key)) continue;
                    ClientPaths.NoLinks(entry.Key);
                    foreach (var file in Directory.EnumerateFiles(entry.Key, "*.mivabex-*"))
                    {
                        string name = Path.GetFileName(file);
                        // at <= 0 rejects a name that begins with the marker, since it has no base
                        // file name to match.
                        int at = name.LastIndexOf(".mivabex-", StringComparison.Ordinal); if (at <= 0) continue;
                        // Adding 9 lands just after ".mivabex", so rest starts with "-"; e.g.
                        // "a.dll.mivabex-new-<32 hex>" gives rest "-new-..."; the prefix tests
                        // below compare against this rest as written.
                        string rest = name.Substring(at + 9), token;
                        if (rest.StartsWith("new-", StringComparison.Ordinal)) token = rest.Substring(4);
                        else if (rest.StartsWith("restore-", StringComparison.Ordinal)) token = rest.Substring(8);
                        else continue;
                        // RestoreJournal names its temps with Guid "N", which is 32 lowercase hex
                        // digits. Example: "data.pak.mivabex-restore-" plus 32 such digits is
                        // removed only if "data.pak" is a journal file in this directory.
                        // Uppercase hex or 31 digits leaves the file alone.
                        if (!(token.Length == 32 && token.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f') && entry.Value.Contains(name.Substring(0, at)))) continue;
                        // A file that cannot be deleted is left behind and not counted.
                        try { File.Delete(file); removed++; } catch { /* still in use: left for a later run */ }
                    }
                }
                catch { /* boundary check, unreadable directory: nothing belongs to us there */ }
            }
            return removed;
        }
        private void DeleteProgress() { if (File.Exists(ProgressJournal)) File.Delete(ProgressJournal); }
        private void MoveProgress(string journalNewName)
        {
            // If the move fails, the progress file keeps the active name. Its lines are tied to
            // the old journal id, so they fail the check under a journal with any other id.
            try { if (File.Exists(ProgressJournal)) File.Move(ProgressJournal, journalNewName + ".progress"); }
            catch (Exception ex) { Trace("Progress journal kept in place: " + ex.Message); }
        }

        /// <summary>
        /// Hashes the full root path with trailing backslashes trimmed and letters lowered, keeping
        /// 24 hex characters. "C:\Game\" and "c:\game" therefore share one key, and with it the
        /// four per-root files below.
        /// </summary>
        public string RootKey()
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\').ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
        }
        public string FastRecordPath { get { return Path.Combine(local, "verified-" + RootKey() + ".json"); } }
        public string ReadyTicketPath { get { return Path.Combine(local, "ready-" + RootKey() + ".json"); } }
        public string PendingPath { get { return Path.Combine(local, "pending-" + RootKey() + ".json"); } }
        public string FullVerifyPath { get { return Path.Combine(local, "fullverify-" + RootKey() + ".json"); } }

        public string Target(string relative) { return ClientPaths.Resolve(root, relative); }
        string ScanTarget(string relative)
        {
            string staged; return scanPaths.TryGetValue(relative, out staged) ? staged : Target(relative);
        }
        void Trace(string message) { host.Trace(message); }
        void Report(string title, string detail, int progress, bool canPlay) { host.Report(title, detail, progress, canPlay); }

        // ---------------------------------------------------------------

        UpdateResult Ready(string mode, long revision, Feed feed, Stopwatch clock, string detail, int pending)
        {
            return new UpdateResult { Status = UpdateStatus.Ready, Mode = mode, Revision = revision, Feed = feed, Detail = detail, Pending = pending, ElapsedMs = clock.ElapsedMilliseconds };
        }
        UpdateResult Done(UpdateStatus status, string mode, Stopwatch clock, string detail = null)
        {
            // Unlike Ready, this reports the engine's stateRevision and leaves Feed and Pending
            // unset.
            return new UpdateResult { Status = status, Mode = mode, Detail = detail, ElapsedMs = clock.ElapsedMilliseconds, Revision = stateRevision };
        }
        PendingFile Pend(Entry entry, string reason)
        {
            return new PendingFile { Path = entry.Path, Hash = entry.Hash, Size = entry.Size, Reason = reason, SinceUtc = DateTime.UtcNow.ToString("o") };
        }

        /// <summary>
        /// Compares the disk with the journal snapshot before the entry is written, updating change
        /// in place. A missing file gives Ready, or Healed if the snapshot said it existed. A file
        /// already matching the published hash and size gives AlreadyCurrent. An existing file with
        /// no Before yet has its hash recorded and gives Ready. Any other mismatch copies the disk
        /// hash into the snapshot and gives Healed. Transient errors are retried RetryAttempts
        /// times, then Deferred with the reason in why.
        /// </summary>
        UpdateEngine.ReconcileState Reconcile(Entry entry, Change change, out string why)
        {
            why = null;
            string target = Target(entry.Path);
            // The loop ends only by return; each attempt looks at the disk again.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (!File.Exists(target))
                    {
                        // H2: the restoration point said the file existed, it does not - install it as a new file
                        if (change.Existed) { Trace("H2 self-heal: " + entry.Path + " disappeared before install; installing as new"); change.Existed = false; change.Before = null; return ReconcileState.Healed; }
                        return ReconcileState.Ready;
                    }
                    var stamp = StableStamp(target);
                    // The fresh stamp is cached even when the file is not the published version.
                    Verified[target] = stamp;
                    if (stamp.Hash == entry.Hash && stamp.Size == entry.Size)
                    {
                        // H2: the file already is the published version - the write is skipped
                        Trace("H2 self-heal: " + entry.Path + " is already the published version; skipped");
                        return ReconcileState.AlreadyCurrent;
                    }
                    if (change.Existed && change.Before == null)
                    {
                        change.Before = stamp.Hash;
                        return ReconcileState.Ready;
                    }
                    // Example: with Existed=false but the file present, the snapshot becomes
                    // Existed=true with the disk hash. RestoreJournal then no longer deletes the
                    // file as if it were newly installed.
                    if (!change.Existed || change.Before != stamp.Hash)
                    {
                        // H2: the local file differs from what the snapshot knows - the snapshot is refreshed
                        Trace("H2 self-heal: local hash for " + entry.Path + " differed from the cached/snapshot value (cached=" + (change.Before == null ? "none" : change.Before.Substring(0, 12)) + " disk=" + stamp.Hash.Substring(0, 12) + "); snapshot refreshed");
                        change.Existed = true; change.Before = stamp.Hash;
                        return ReconcileState.Healed;
                    }
                    return ReconcileState.Ready;
                }
                catch (Exception ex) when (ClientPaths.IsTransient(ex))
                {
                    if (attempt + 1 >= RetryAttempts) { why = "busy: " + ex.Message; Trace("H3 deferred after " + RetryAttempts + " attempts: " + entry.Path + " (" + ex.Message + ")"); return ReconcileState.Deferred; }
                    // The backoff index is clamped, so attempts beyond the table's length reuse
                    // its last delay.
                    Thread.Sleep(RetryBackoffMs[Math.Min(attempt, RetryBackoffMs.Length - 1)]);
                }
            }
        }

        /// <summary>
        /// Only transient exceptions are retried. The last transient one, or any other exception,
        /// propagates to the caller.
        /// </summary>
        T WithRetry<T>(Func<T> action, string what)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return action(); }
                catch (Exception ex) { if (!ClientPaths.IsTransient(ex) || attempt + 1 >= RetryAttempts) throw; Thread.Sleep(RetryBackoffMs[Math.Min(attempt, RetryBackoffMs.Length - 1)]); }
            }
        }
        /// <summary>
        /// Size and ticks are captured, the file is hashed, then its metadata is read again. If the
        /// file vanished or its size or ticks moved, UnstableFileException is thrown, so a hash is
        /// never paired with metadata taken at another moment.
        /// </summary>
        static FileStamp StableStamp(string path)
        {
            var fi = new FileInfo(path);
            long size = fi.Length;
            long ticks = fi.LastWriteTimeUtc.Ticks;
            string hash = ClientPaths.Hash(path);
            fi.Refresh();
            if (!fi.Exists || fi.Length != size || fi.LastWriteTimeUtc.Ticks != ticks)
                throw new UnstableFileException("A local file changed while it was being checked: " + path);
            return new FileStamp { Size = size, Modified = ticks, Hash = hash };
        }
        /// <summary>
        /// Checks entries after an apply and returns those whose disk state differs from the feed.
        /// User-local paths and paths already in deferred are skipped. Busy files are added to
        /// deferred, which the caller sees because the dictionary is mutated in place. Fresh stamps
        /// made here are not written back to Verified.
        /// </summary>
        List<Entry> PostVerify(IList<Entry> entries, bool force, Dictionary<string, PendingFile> deferred)
        {
            var missing = new List<Entry>();
            foreach (var entry in entries)
            {
                if (ClientPaths.IsUserLocalPath(entry.Path) || deferred.ContainsKey(entry.Path)) continue;
                var path = ScanTarget(entry.Path);
                FileStamp stamp;
                if (!force && Verified.TryGetValue(path, out stamp) && stamp != null && stamp.Hash == entry.Hash && stamp.Size == entry.Size && File.Exists(path))
                {
                    // The cached fast path needs both a matching cache entry and current metadata
                    // equal to it; anything else falls through to a full rehash.
                    var fi = new FileInfo(path); if (fi.Length == stamp.Size && fi.LastWriteTimeUtc.Ticks == stamp.Modified) continue;
                }
                try { stamp = WithRetry(() => StableStamp(path), entry.Path); }
                catch (Exception ex) when (ClientPaths.IsTransient(ex)) { deferred[entry.Path] = Pend(entry, "busy during final check: " + ex.Message); continue; }
                if (stamp == null || stamp.Size != entry.Size || stamp.Hash != entry.Hash) missing.Add(entry);
            }
            return missing;
        }

        // ---------------------------------------------------------------

        FileStamp Observe(string path, bool force)
        {
            if (!File.Exists(path)) return null;
            var fi = new FileInfo(path);
            long size = fi.Length, ticks = fi.LastWriteTimeUtc.Ticks;
            FileStamp cached;
            if (!force && Verified.TryGetValue(path, out cached) && cached.Size == size && cached.Modified == ticks) return cached;
            var stamp = StableStamp(path);
            Verified[path] = stamp;
            return stamp;
        }

        /// <summary>
        /// H4: a journal that cannot be parsed or targets other paths or other folders is
        /// quarantined, and every affected file is re-verified against the feed afterwards.
        /// </summary>
        public RecoveryResult RecoverOrClean()
        {
            if (!File.Exists(ActiveJournal)) return RecoveryResult.None;
            // This is checked before the journal is read, so it stays untouched while the game
            // runs and the caller can try again later.
            if (host.GameRunning()) return RecoveryResult.DeferredGameRunning;

            Journal journal = null; string why = null;
            try
            {
                if (new FileInfo(ActiveJournal).Length > 64L * 1024 * 1024) why = "journal too large";
                else journal = LoadJournal(true);
            }
            catch (Exception ex) { why = "unreadable journal (" + ex.GetType().Name + ")"; }
            // Parse failures and validation failures both end in quarantine.
            if (why == null) why = ValidateJournal(journal);
            if (why != null) { Quarantine(journal, why); return RecoveryResult.Cleaned; }

            try
            {
                RestoreJournal();
                RecoveryLockStrikes = 0;
                return RecoveryResult.Restored;
            }
            catch (GameStartedException) { return RecoveryResult.DeferredGameRunning; }
            catch (Exception ex)
            {
                // Strikes go 0→1 and 1→2 with DeferredLocked. At the third, 3 < 3 fails, so the
                // counter resets and the journal is quarantined.
                if (ClientPaths.IsTransient(ex) && ++RecoveryLockStrikes < 3)
                {
                    Trace("H4 recovery postponed (file in use, strike " + RecoveryLockStrikes + "): " + ex.Message);
                    return RecoveryResult.DeferredLocked;
                }
                RecoveryLockStrikes = 0;
                Quarantine(journal, ex.Message);
                return RecoveryResult.Cleaned;
            }
        }

        /// <summary>
        /// Returns a reason string, or null when the journal is usable. The Root comparison ignores
        /// case but does not normalize the path. Each change must have a valid After hash, and a
        /// valid Before hash when Existed is set.
        /// </summary>
        string ValidateJournal(Journal journal)
        {
            if (journal == null || journal.Changes == null || journal.Changes.Count > 100000) return "invalid recovery journal";
            if (!string.Equals(journal.Root, root, StringComparison.OrdinalIgnoreCase)) return "journal belongs to another client (" + journal.Root + ")";
            try
            {
                string backups = Path.GetFullPath(Path.Combine(root, ".mivabex-player", "backups")) + Path.DirectorySeparatorChar;
                // The backup folder must lie under the root's backups directory; the trailing
                // separator stops a sibling such as "backups2" from matching.
                if (string.IsNullOrEmpty(journal.Folder) || !Path.GetFullPath(journal.Folder).StartsWith(backups, StringComparison.OrdinalIgnoreCase)) return "invalid recovery folder";
                // paths.Add returns false on a repeat, so two records for the same path (ignoring
                // case) reject the journal.
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var change in journal.Changes)
                {
                    if (change == null || !paths.Add(change.Path) || !ClientPaths.ValidHash(change.After) || change.Existed && !ClientPaths.ValidHash(change.Before)) return "invalid recovery record";
                    // The resolved path is discarded; the call is made only so an unresolvable
                    // path throws into the catch below.
                    Target(change.Path);
                }
            }
            catch (Exception ex) { return "invalid recovery journal (" + ex.Message + ")"; }
            return null;
        }

        /// <summary>
        /// Renames the journal aside with a ticks suffix and moves its progress file along. For a
        /// parsed journal of this root, each path loses its cache entry and is added to pending
        /// with Hash null and Size -1, unless it is already there. An unparsed journal is only
        /// renamed. Backups are not touched.
        /// </summary>
        void Quarantine(Journal journal, string reason)
        {
            string stale = ActiveJournal + ".stale-" + DateTime.UtcNow.Ticks;
            File.Move(ActiveJournal, stale);
            MoveProgress(stale);
            var pending = LoadPending();
            int scheduled = 0;
            if (journal != null && journal.Changes != null && string.Equals(journal.Root, root, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var change in journal.Changes)
                {
                    if (change == null || string.IsNullOrEmpty(change.Path)) continue;
                    // A path that does not resolve is skipped without being scheduled.
                    try { Verified.Remove(Target(change.Path)); } catch { continue; }
                    if (!pending.Files.Any(file => string.Equals(file.Path, change.Path, StringComparison.OrdinalIgnoreCase)))
                    {
                        pending.Files.Add(new PendingFile { Path = change.Path, Hash = null, Size = -1, Reason = "re-verify after unrecoverable transaction", SinceUtc = DateTime.UtcNow.ToString("o") });
                        scheduled++;
                    }
                }
            }
            pending.Root = root;
            ClientPaths.AtomicText(PendingPath, json.Serialize(pending));
            DeleteReadyTicket();
            Trace("H4 unrecoverable transaction quarantined (" + reason + ") -> " + Path.GetFileName(stale) + "; " + scheduled + " path(s) scheduled for re-verify; backups kept in " + (journal == null ? "(unknown)" : journal.Folder));
        }

        /// <summary>
        /// Changes are undone newest first. Entries never attempted are skipped, and the game is
        /// checked again before each file. A file whose current hash is neither Before nor After
        /// stops recovery by throwing, leaving the journal in place. Once every change is handled,
        /// leftover temps are removed and the journal is archived with a ".recovered-" ticks
        /// suffix.
        /// </summary>
        public void RestoreJournal()
        {
            if (!File.Exists(ActiveJournal)) return;
            if (host.GameRunning()) throw new GameStartedException("Close the game to finish restoring the interrupted update.");
            var journal = LoadJournal(true);
            string why = ValidateJournal(journal);
            if (why != null) throw new Exception(why);
            ClientPaths.NoLinks(journal.Folder);
            foreach (var change in journal.Changes.AsEnumerable().Reverse())
            {
                var target = Target(change.Path);
                // Example: "data/a.pak" maps to Folder\original\data\a.pak.
                string backup = Path.Combine(journal.Folder, "original", change.Path.Replace('/', '\\'));
                if (!change.Attempted) continue;
                if (host.GameRunning()) throw new GameStartedException("Close the game to continue restoring the interrupted update.");
                ClientPaths.NoLinks(backup);
                // before is null when the target does not exist.
                string before = File.Exists(target) ? ClientPaths.Hash(target) : null;
                if (change.Existed)
                {
                    if (before == change.Before) continue;
                    if (!File.Exists(backup)) throw new Exception("An original backup is missing. Recovery was preserved for manual restoration: " + backup);
                    if (ClientPaths.Hash(backup) != change.Before) throw new Exception("Backup integrity check failed. Backup retained: " + backup);
                    if (before != null && before != change.After) throw new Exception("Local changes detected during recovery. Backup retained: " + backup);
                    // The GUID in "N" format supplies the 32-hex token that CleanApplyTemps
                    // recognizes if this copy is left behind.
                    string temp = target + ".mivabex-restore-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(backup, temp);
                        if (ClientPaths.Hash(temp) != change.Before) throw new Exception("Recovery file integrity mismatch.");
                        // File.Replace needs an existing destination, so a missing target is
                        // created with Move instead.
                        if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                else if (before != null)
                {
                    // A new file is deleted only if it still holds exactly the hash the update
                    // wrote.
                    if (before != change.After) throw new Exception("Local changes detected during recovery. No files removed.");
                    File.Delete(target);
                }
                // This is reached after a restore or a delete, and when a new file is already
                // gone. It is not reached when the disk already held Before.
                Verified.Remove(target);
            }
            // Temps are cleaned only after every change has been handled.
            int residue = CleanApplyTemps(journal);
            if (residue > 0) Trace("Removed " + residue + " unfinished temporary file(s) of the interrupted update");
            string archived = ActiveJournal + ".recovered-" + DateTime.UtcNow.Ticks;
            File.Move(ActiveJournal, archived);
            MoveProgress(archived);
            Trace("Interrupted update restored; backup=" + journal.Folder);
        }

        /// <summary>
        /// The stored record is used only if it is under 8 MiB, parses, has a file list of at most
        /// 100000 entries and names this root. Otherwise, or on any error, a fresh empty record is
        /// returned.
        /// </summary>
        public PendingRecord LoadPending()
        {
            try
            {
                if (File.Exists(PendingPath) && new FileInfo(PendingPath).Length < 8L * 1024 * 1024)
                {
                    var record = json.Deserialize<PendingRecord>(File.ReadAllText(PendingPath));
                    if (record != null && record.Files != null && string.Equals(record.Root, root, StringComparison.OrdinalIgnoreCase) && record.Files.Count <= 100000) return record;
                }
            }
            catch { /* unreadable record: start with an empty one */ }
            return new PendingRecord { Root = root, Files = new List<PendingFile>() };
        }

        void SavePending(long revision, List<PendingFile> files)
        {
            // An empty list retires the record by renaming it with a ".done-" ticks suffix,
            // falling back to deleting it.
            if (files == null || files.Count == 0)
            {
                if (File.Exists(PendingPath))
                {
                    try { File.Move(PendingPath, PendingPath + ".done-" + DateTime.UtcNow.Ticks); }
                    catch { try { File.Delete(PendingPath); } catch { } }
                }
                return;
            }
            // Attempts is incremented on the caller's own objects, so it counts how many times
            // each file has been saved as pending.
            foreach (var file in files) file.Attempts++;
            // LastAttemptUtc is written in round-trip "o" format, which PendingDue parses with
            // RoundtripKind.
            ClientPaths.AtomicText(PendingPath, json.Serialize(new PendingRecord { Root = root, Revision = revision, LastAttemptUtc = DateTime.UtcNow.ToString("o"), Files = files }));
            Trace("Pending files for next start: " + string.Join(", ", files.Take(10).Select(file => file.Path + " (" + file.Reason + ")")));
        }

        /// <summary>
        /// A record with files is due when it has no readable last attempt, when
        /// PendingRetryMinutes have passed, or when the last attempt lies more than an hour in the
        /// future. Example: a stamp 90 minutes ahead gives an age of -90 minutes, which is below
        /// -60, so a clock set back cannot block retries.
        /// </summary>
        public static bool PendingDue(PendingRecord p)
        {
            if (p == null || p.Files == null || p.Files.Count == 0) return false;
            DateTime last;
            if (string.IsNullOrEmpty(p.LastAttemptUtc) || !DateTime.TryParse(p.LastAttemptUtc, null, DateTimeStyles.RoundtripKind, out last)) return true;
            var age = DateTime.UtcNow - last.ToUniversalTime();
            return age.TotalMinutes >= PendingRetryMinutes || age.TotalMinutes < -60;
        }
    }
}
