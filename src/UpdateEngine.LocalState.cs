/*
 * Persists and checks the updater's local state. That state includes a full-verify receipt and a
 * ready ticket, which lets a check skip full work while the envelope digest and critical-file
 * hashes still match. It also covers an install record of file stamps, a content-addressed feed
 * cache and integrity pins for product executables and libraries. Readers cap file sizes, refuse
 * links through ClientPaths.NoLinks and reject records for another root, turning any failure into
 * null or "due", so damaged state falls back to slower work. Pin reads and writes run under
 * pinLock. Backup pruning keeps the open journal's folder, and a free-space check guards
 * downloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MivaBex
{
    public sealed partial class UpdateEngine
    {
        /// <summary>
        /// Any doubt about the receipt answers true, so a full verification is the fallback
        /// whenever the receipt is missing, unreadable, for another root or unparsable.
        /// </summary>
        public bool FullVerifyDue()
        {
            // Example: FullVerifyDays of 0 becomes 1 and 90 becomes 30, so the interval always
            // lies between 1 and 30 days.
            int days = Math.Max(1, Math.Min(30, FullVerifyDays));
            try
            {
                if (!File.Exists(FullVerifyPath)) return true;
                FullVerifyRecord rec = json.Deserialize<FullVerifyRecord>(File.ReadAllText(FullVerifyPath));
                DateTime last;
                // RoundtripKind keeps the UTC marker written by SaveFullVerify's "o" format, so
                // ToUniversalTime below does not shift the stored instant.
                if (rec == null || !string.Equals(rec.Root, root, StringComparison.OrdinalIgnoreCase)
                    || !DateTime.TryParse(rec.LastFullVerifyUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out last)) return true;
                // Example: with days = 7, a receipt 6.5 days old is not due and one 7 days old is.
                // A timestamp more than an hour ahead of now counts as due, since its elapsed time
                // would be negative.
                return (DateTime.UtcNow - last.ToUniversalTime()).TotalDays >= days
                    || last.ToUniversalTime() > DateTime.UtcNow.AddHours(1); // future clock: distrust
            }
            catch { return true; }
        }

        /// <summary>
        /// Writes the receipt read by FullVerifyDue. A failed write is only traced and leaves any
        /// earlier receipt in place.
        /// </summary>
        private void SaveFullVerify(long revision)
        {
            try { ClientPaths.AtomicText(FullVerifyPath, json.Serialize(new FullVerifyRecord
            {
                Root = root, LastFullVerifyUtc = DateTime.UtcNow.ToString("o"), Revision = revision
            })); }
            catch (Exception ex) { Trace("Full verify receipt unavailable: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Returns the ticket only when it matches current state. It must have the same number of
        /// critical entries, a positive revision equal to stateRevision, the same developer flag
        /// and root, and a manifest in dashed digest form; anything else, including read errors,
        /// gives null.
        /// </summary>
        private ReadyTicket ReadReadyTicket()
        {
            try
            {
                string ticketPath = ReadyTicketPath;
                ClientPaths.NoLinks(ticketPath);
                // The 4096-byte cap means an oversized ticket file is rejected before it is read
                // or parsed.
                if (!File.Exists(ticketPath) || new FileInfo(ticketPath).Length > 4096) return null;
                ReadyTicket ticket = json.Deserialize<ReadyTicket>(File.ReadAllText(ticketPath));
                // The pattern accepts exactly 32 dash-separated hex pairs, the form
                // BitConverter.ToString gives for a SHA-256 digest.
                return ticket != null && ticket.Critical != null && ticket.Critical.Count == critical.Length
                    && ticket.Revision > 0 && ticket.Revision == stateRevision
                    && ticket.Developer == host.Developer
                    && string.Equals(ticket.Root, root, StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(ticket.Manifest ?? "", "^[A-Fa-f0-9]{2}(-[A-Fa-f0-9]{2}){31}$")
                    ? ticket : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Skips writing unless Current is at stateRevision and VerifiedEnvelopeHash has the dashed
        /// digest form. Every critical file is hashed first, and one missing file returns without
        /// writing, so no ticket ever lists a partial set.
        /// </summary>
        private void SaveReadyTicket()
        {
            try
            {
                if (Current == null || Current.Revision != stateRevision
                    || !Regex.IsMatch(VerifiedEnvelopeHash ?? "", "^[A-Fa-f0-9]{2}(-[A-Fa-f0-9]{2}){31}$")) return;
                Dictionary<string, string> files =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string relative in critical)
                {
                    string full = Target(relative);
                    ClientPaths.NoLinks(full);
                    if (!File.Exists(full)) return;
                    files[relative] = ClientPaths.Hash(full);
                }
                ClientPaths.AtomicText(ReadyTicketPath, json.Serialize(new ReadyTicket
                {
                    Root = root, Manifest = VerifiedEnvelopeHash, Revision = stateRevision,
                    Developer = host.Developer, Critical = files
                }));
            }
            catch (Exception ex) { Trace("Fast ready receipt unavailable: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Best effort: errors are swallowed, and a ticket that could not be deleted is still
        /// screened by ReadReadyTicket's revision and root checks.
        /// </summary>
        private void DeleteReadyTicket()
        {
            try { if (File.Exists(ReadyTicketPath)) File.Delete(ReadyTicketPath); } catch { }
        }

        /// <summary>
        /// Each critical path must have an entry in the ticket holding a valid hash, and the live
        /// file must hash to that exact string (ordinal comparison). In developer mode the shared
        /// installed revision must also have reached the ticket's revision. Exceptions from NoLinks
        /// or hashing are left to the callers, which treat them as no match.
        /// </summary>
        private bool CriticalMatch(ReadyTicket ticket)
        {
            foreach (string relative in critical)
            {
                string expected;
                if (!ticket.Critical.TryGetValue(relative, out expected)) return false;
                if (!ClientPaths.ValidHash(expected)) return false;
                string full = Target(relative);
                ClientPaths.NoLinks(full);
                if (!File.Exists(full) || !string.Equals(ClientPaths.Hash(full), expected, StringComparison.Ordinal)) return false;
            }
            if (host.Developer && host.SharedInstalledRevision() < ticket.Revision) return false;
            return true;
        }

        private bool TryReadyTicket(byte[] envelope, bool force)
        {
            // A forced check or an existing active journal always goes the full way.
            if (force || File.Exists(ActiveJournal)) return false;
            ReadyTicket ticket = ReadReadyTicket();
            if (ticket == null) return false;
            string actual;
            // The digest is in BitConverter's dashed uppercase form, and the comparison ignores
            // case, matching the form SaveReadyTicket stored.
            using (SHA256 sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(envelope));
            if (!string.Equals(actual, ticket.Manifest, StringComparison.OrdinalIgnoreCase)) return false;
            try { if (!CriticalMatch(ticket)) return false; } catch { return false; }
            VerifiedEnvelopeHash = actual;
            // Current carries only the revision, with an empty Files array: this path proves the
            // envelope and the critical files, not a file list.
            Current = new Feed { Format = 1, Policy = 2,
                Revision = ticket.Revision, Files = new Entry[0] };
            return true;
        }

        /// <summary>
        /// The probe path accepts a ticket without the envelope bytes: revision and manifest digest
        /// must both match, with both digests passed through NormalizeHex before comparing. It has
        /// no force flag, but it refuses while an active journal exists.
        /// </summary>
        private bool TryFastReadyFromProbe(RevisionProbe probe)
        {
            if (probe == null || File.Exists(ActiveJournal)) return false;
            ReadyTicket ticket = ReadReadyTicket();
            if (ticket == null) return false;
            if (ticket.Revision != probe.Revision) return false;
            if (!string.Equals(ClientPaths.NormalizeHex(ticket.Manifest), ClientPaths.NormalizeHex(probe.ManifestSha256), StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                if (!CriticalMatch(ticket)) return false;
            }
            catch { return false; }
            // The ticket's own digest is stored here, while TryReadyTicket stores the one it
            // computed; both forms pass the ticket regex.
            VerifiedEnvelopeHash = ticket.Manifest;
            Current = new Feed { Format = 1, Policy = 2, Revision = ticket.Revision, Files = new Entry[0] };
            return true;
        }

        private FastInstallRecord ReadInstallRecord()
        {
            try
            {
                ClientPaths.NoLinks(FastRecordPath);
                // The file is capped at 64L << 20 = 67,108,864 bytes. Text longer than the
                // serializer's 32 << 20 = 33,554,432 characters makes Deserialize throw, which the
                // catch turns into null.
                if (!File.Exists(FastRecordPath) || new FileInfo(FastRecordPath).Length > 64L << 20) return null;
                JavaScriptSerializer big = new JavaScriptSerializer { MaxJsonLength = 32 << 20 };
                FastInstallRecord rec = big.Deserialize<FastInstallRecord>(File.ReadAllText(FastRecordPath));
                // Limits the record to 100,000 stamps and to the current root.
                return rec != null && rec.Stamps != null && rec.Stamps.Count <= 100000
                    && string.Equals(rec.Root, root, StringComparison.OrdinalIgnoreCase) ? rec : null;
            }
            catch { return null; }
        }

        private void SaveInstallRecord(long revision)
        {
            // Verified is copied into a new case-insensitive dictionary at this moment and
            // serialized with the same 32 MiB limit the reader uses. Unlike the other savers,
            // errors here reach the caller.
            FastInstallRecord rec = new FastInstallRecord
            {
                Root = root, Manifest = VerifiedEnvelopeHash, Revision = revision,
                ActiveFeed = "latest",
                Stamps = new Dictionary<string, FileStamp>(Verified, StringComparer.OrdinalIgnoreCase)
            };
            ClientPaths.AtomicText(FastRecordPath, new JavaScriptSerializer { MaxJsonLength = 32 << 20 }.Serialize(rec));
        }

        /// <summary>
        /// Serves cached feed bytes only when the file's content hashes back to its own name. A
        /// wrong or oversized file gives null, and a mismatch is deleted.
        /// </summary>
        public byte[] CachedFeed(string sha)
        {
            try
            {
                sha = ClientPaths.NormalizeHex(sha);   // bytes come from untrusted meta: canonical digits or nothing
                if (!ClientPaths.ValidHash(sha)) return null;
                string p = Path.Combine(FeedCacheDir, sha + ".json");
                ClientPaths.NoLinks(p);
                if (!File.Exists(p) || new FileInfo(p).Length > ManifestMaxBytes) return null;
                byte[] b = File.ReadAllBytes(p);
                // Ordinal comparison against Sha256Hex's lowercase, undashed 64-character output.
                if (Sha256Hex(b) == sha) return b;
                try { File.Delete(p); } catch { } // corrupted: drop, never serve
                return null;
            }
            catch { return null; }
        }

        private FeedCacheMeta ReadMeta(string name)
        {
            try
            {
                string m = Path.Combine(FeedCacheDir, name + ".meta.json");
                // A sidecar is capped at 4096 bytes and kept only when its Sha passes ValidHash.
                if (!File.Exists(m) || new FileInfo(m).Length > 4096) return null;
                FeedCacheMeta d = json.Deserialize<FeedCacheMeta>(File.ReadAllText(m));
                return d != null && ClientPaths.ValidHash(d.Sha) ? d : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Stores the bytes under their SHA-256 name and points the logical name's sidecar at that
        /// hash, with the response ETag and Last-Modified when given. It then collects old entries,
        /// and any failure is only traced.
        /// </summary>
        public void StoreFeed(string name, byte[] data, FetchResult from)
        {
            try
            {
                Directory.CreateDirectory(FeedCacheDir);
                ClientPaths.NoLinks(FeedCacheDir);
                string sha = Sha256Hex(data);
                string path = Path.Combine(FeedCacheDir, sha + ".json");
                // New content goes to a unique temp file and is moved into place. Existing content
                // only gets its write time refreshed, so the cleanup below treats it as recent.
                if (!File.Exists(path))
                {
                    string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(tmp, data);
                    if (File.Exists(path)) File.Delete(tmp);   // concurrent writer won; same name = same bytes
                    else File.Move(tmp, path);
                }
                else File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                // The sidecar is rewritten atomically, so a name always maps to one hash and older
                // content for that name loses its reference.
                ClientPaths.AtomicText(Path.Combine(FeedCacheDir, name + ".meta.json"), json.Serialize(new FeedCacheMeta
                {
                    Sha = sha,
                    ETag = from == null ? null : from.ETag,
                    LastModified = from == null ? null : from.LastModified
                }));
                // GC: referenced entries + the newest FeedCacheKeep not referenced
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every hash named by a readable sidecar is kept whatever its age.
                foreach (var m in Directory.GetFiles(FeedCacheDir, "*.meta.json"))
                {
                    FeedCacheMeta d = ReadMeta(Path.GetFileName(m).Replace(".meta.json", ""));
                    if (d != null) keep.Add(d.Sha + ".json");
                }
                // "*.json" also matches sidecars, hence the filter. Example: with FeedCacheKeep =
                // 3 and six content files, the three newest by write time stay, and of the other
                // three only those named by a sidecar survive.
                foreach (var b in new DirectoryInfo(FeedCacheDir).GetFiles("*.json")
                    .Where(f => !f.Name.EndsWith(".meta.json", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.LastWriteTimeUtc).Skip(FeedCacheKeep))
                    if (!keep.Contains(b.Name)) { try { b.Delete(); } catch { } }
            }
            catch (Exception ex) { Trace("Feed cache unavailable: " + ex.GetType().Name); } // cache failure never blocks
        }

        /// <summary>
        /// The cache lives under the local directory, outside the install root.
        /// </summary>
        private string FeedCacheDir { get { return Path.Combine(local, "feedcache"); } }

        private static string Sha256Hex(byte[] data)
        {
            // Lowercase hex without dashes, unlike the dashed uppercase digests used for tickets.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // =====================================================================
        // Integrity pins.
        // =====================================================================
        public static bool IsPinnedPath(string relative)
        {
            // A path is pinned only when it is not user-local and is either listed in PinnedRoot
            // or is an .exe or .dll under Data/Custom/, ignoring case. Example:
            // "data/custom/tools/x.DLL" is pinned, "Data/Custom/readme.txt" is not.
            if (string.IsNullOrEmpty(relative)) return false;
            if (ClientPaths.IsUserLocalPath(relative)) return false;
            if (PinnedRoot.Contains(relative)) return true;
            return relative.StartsWith("Data/Custom/", StringComparison.OrdinalIgnoreCase)
                   && (relative.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                       || relative.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// One pin file per root, named with RootKey().
        /// </summary>
        public string PinsPath { get { return Path.Combine(local, "pins-" + RootKey() + ".json"); } }

        private PinRecord ReadPins()
        {
            try
            {
                ClientPaths.NoLinks(PinsPath);   // a pin at a hostile path would steer which files count as verified
                // The cap is 4L << 20 = 4,194,304 bytes.
                if (!File.Exists(PinsPath) || new FileInfo(PinsPath).Length > 4L << 20) return null;
                PinRecord p = json.Deserialize<PinRecord>(File.ReadAllText(PinsPath));
                // Pins for another root, without a file list or with more than 20,000 entries read
                // as absent.
                return p == null || p.Files == null || !string.Equals(p.Root, root, StringComparison.OrdinalIgnoreCase) || p.Files.Count > 20000 ? null : p;
            }
            catch { return null; }
        }

        private void WritePins(PinRecord p)
        {
            // Best effort: a failed write is traced, and later readers then see the older pins or
            // none.
            try { ClientPaths.AtomicText(PinsPath, json.Serialize(p)); }
            catch (Exception ex) { Trace("Integrity pins unavailable: " + ex.GetType().Name); }
        }

        public bool PinsCurrent(long revision)
        {
            // Outside developer mode, pins count as current only when they exist and carry exactly
            // the given positive revision.
            if (host.Developer) return true; // local files are author territory
            PinRecord p = ReadPins();
            return p != null && revision > 0 && p.Revision == revision;
        }

        private FileStamp KnownStamp(string relative)
        {
            try
            {
                FileStamp s;
                // Looks up the last verified stamp under ScanTarget's key. Any failure yields
                // null, so the pin simply carries no stamp.
                return Verified.TryGetValue(ScanTarget(relative), out s) ? s : null;
            }
            catch { return null; }
        }

        private void SavePins(long revision, string manifest, IEnumerable<Entry> files)
        {
            // Only entries passing IsPinnedPath are kept, each with whatever stamp Verified
            // already holds.
            var pinned = files.Where(e => IsPinnedPath(e.Path))
                .Select(e => new PinEntry { Path = e.Path, Hash = e.Hash, Size = e.Size, Stamp = KnownStamp(e.Path) }).ToList();
            lock (pinLock)
                WritePins(new PinRecord { Root = root, Manifest = manifest, Revision = revision, Files = pinned });
            Trace("Integrity pins saved: revision=" + revision + " files=" + pinned.Count);
        }

        // Pins of the previous revision + the pending payload chain ==>
        // pin snapshot of the new revision, no extra network.
        private void UpdatePinsFromDelta(long from, long to, string manifest, List<DeltaPayload> chain)
        {
            PinRecord p = ReadPins();
            // Pins from any revision other than `from` can't be carried forward, so the file is
            // removed and a later full read rebuilds them.
            if (p == null || p.Revision != from)
            {
                try { if (File.Exists(PinsPath)) File.Delete(PinsPath); } catch { } // unproven pins must never masquerade as revision N
                Trace("Integrity pins dropped (no pins for revision " + from + "); the next check reads the signed feed");
                return;
            }
            // Paths that repeat when case is ignored make ToDictionary throw, and that exception
            // leaves this method.
            var map = p.Files.ToDictionary(e => e.Path, e => e, StringComparer.OrdinalIgnoreCase);
            // Payloads apply in chain order and, within one payload, removals follow changes.
            // Example: a file changed in the first payload and removed in the second ends removed.
            foreach (var pay in chain)
            {
                // A changed entry starts without a stamp; the pass below may attach one.
                foreach (var e in pay.Changed) if (IsPinnedPath(e.Path)) map[e.Path] = new PinEntry { Path = e.Path, Hash = e.Hash, Size = e.Size };
                if (pay.Removed != null) foreach (string r in pay.Removed) map.Remove(r);
            }
            // An old stamp is kept when none is known. CheckCritical trusts a stamp only if its
            // Hash and Size equal the pin's, so a stale stamp just causes a re-hash.
            foreach (var e in map.Values) e.Stamp = KnownStamp(e.Path) ?? e.Stamp;
            lock (pinLock)
                WritePins(new PinRecord { Root = root, Manifest = manifest, Revision = to, Files = map.Values.ToList() });
        }

        // Revalidation of pinned critical files: no network, no cache; live
        // stat + per-file stamp.
        public IntegrityResult CheckCritical(long installedRevision)
        {
            // Elapsed time goes into r.Ms on both exits.
            var sw = Stopwatch.StartNew();
            var r = new IntegrityResult();
            PinRecord p;
            lock (pinLock) p = ReadPins();
            // Known stays false when pins are missing, for another revision or empty, and Reason
            // says which.
            if (p == null || p.Revision != installedRevision || p.Files.Count == 0)
            {
                r.Reason = p == null ? "no pins" : "pins for revision " + p.Revision + ", installed " + installedRevision;
                r.Ms = sw.ElapsedMilliseconds;
                return r;
            }
            r.Known = true;
            bool touched = false;
            // Files queued by LoadPending are skipped.
            var pending = new HashSet<string>(LoadPending().Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var e in p.Files)
            {
                if (pending.Contains(e.Path)) continue; // staged bytes: a pending apply replaces it
                if (ClientPaths.IsUserLocalPath(e.Path)) continue; // user data, not a product file to verify
                r.Checked++;
                string full;
                // A path that fails to resolve is reported as a mismatch instead of aborting the
                // check.
                try { full = ClientPaths.Resolve(root, e.Path); } catch { r.Mismatched.Add(e.Path + " (invalid path)"); continue; }
                var info = new FileInfo(full);
                if (!info.Exists) { r.Mismatched.Add(e.Path + " (missing)"); continue; }
                FileStamp live = e.Stamp;
                // The shortcut needs a stamp agreeing with the pin's hash and size, plus a live
                // length and LastWriteTimeUtc tick count equal to the stamp's; otherwise the file
                // is hashed.
                if (live != null && live.Hash == e.Hash && live.Size == e.Size
                    && info.Length == live.Size && info.LastWriteTimeUtc.Ticks == live.Modified)
                    continue; // known good at this exact stat
                // A size difference is reported without reading the content.
                if (info.Length != e.Size) { r.Mismatched.Add(e.Path + " (size)"); continue; }
                FileStamp now;
                try { now = StableStamp(full); }
                catch (Exception ex) { if (ClientPaths.IsTransient(ex)) { r.Mismatched.Add(e.Path + " (busy)"); continue; } throw; }
                r.Hashed++;
                if (now.Hash != e.Hash) { r.Mismatched.Add(e.Path + " (content)"); continue; }
                // The fresh stamp lets the next pass skip hashing this file while its size and
                // write time stay the same.
                e.Stamp = now;
                touched = true;
            }
            if (touched)
            {
                // A newer transaction may have replaced the ledger while this
                // check read an old snapshot. Never write stale memory over it.
                lock (pinLock)
                {
                    PinRecord current = ReadPins();
                    if (current != null && current.Revision == p.Revision) WritePins(p); // learned stamps speed the next pass, never the answer
                }
            }
            r.Ms = sw.ElapsedMilliseconds;
            return r;
        }
        /// <summary>
        /// Interlocked.Read returns the whole 64-bit counter even in a 32-bit process while another
        /// thread updates bytesDone.
        /// </summary>
        public long BytesDone { get { return Interlocked.Read(ref bytesDone); } }

        private string BackupsRoot { get { return Path.Combine(root, ".mivabex-player", "backups"); } }

        // The journaled transaction's backup folder is never pruned (rollback source)
        private string OpenJournalFolder()
        {
            // The folder is normalized with GetFullPath and a trimmed trailing backslash, the same
            // form PrunePlan and DropIfNoBackups compare against. Read or parse errors reach the
            // callers, which then skip deleting.
            if (!File.Exists(ActiveJournal)) return null;
            Journal j = new JavaScriptSerializer { MaxJsonLength = 64 << 20 }.Deserialize<Journal>(File.ReadAllText(ActiveJournal));
            return j != null && !string.IsNullOrEmpty(j.Folder) ? Path.GetFullPath(j.Folder).TrimEnd('\\') : null;
        }

        private static bool HasFiles(string dir)
        {
            // Searches all subfolders; a folder that does not exist has no files.
            try { return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any(); }
            catch { return true; } // unreadable: assume it holds rollback material
        }

        // Recursive delete that never crosses a reparse point
        private static void DeleteTree(string dir)
        {
            // A reparse point is removed as the link itself, never entered. Files get Normal
            // attributes first so read-only ones can be deleted, and single failures are ignored.
            var d = new DirectoryInfo(dir);
            if (!d.Exists) return;
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) { d.Delete(); return; }
            foreach (var f in d.GetFiles()) { try { f.Attributes = FileAttributes.Normal; f.Delete(); } catch { } }
            foreach (var sub in d.GetDirectories()) DeleteTree(sub.FullName);
            try { d.Delete(); } catch { }
        }

        // Backups: staged copies of every set, empty folders, and all but the
        // newest `keep` sets holding originals (by folder name) are dropped;
        // the open transaction's folder and reparse points are excluded.
        internal static List<string> PrunePlan(string backupsRoot, string openFolder, int keep,
            out List<string> stagedToDrop)
        {
            // Example: keep = 2 with folders A, B and C holding originals drops A and keeps B and
            // C. A negative keep counts as 0, so every candidate is dropped.
            stagedToDrop = new List<string>();
            List<string> folders = new List<string>();
            if (!Directory.Exists(backupsRoot)) return folders;
            var candidates = new List<string>();
            foreach (string d in Directory.GetDirectories(backupsRoot))
            {
                string full = Path.GetFullPath(d).TrimEnd('\\');
                if (openFolder != null && string.Equals(full, openFolder, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Reparse points are neither pruned nor searched for staged copies.
                if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                // Staged copies are listed for every examined folder, including the ones that are
                // kept.
                if (Directory.Exists(Path.Combine(d, "staged")))
                    stagedToDrop.Add(Path.Combine(d, "staged"));
                if (HasFiles(Path.Combine(d, "original"))) candidates.Add(full);
                else folders.Add(full); // empty orphan: always drop
            }
            // Ordinal name order stands for age: the greatest names are kept as the newest sets.
            candidates.Sort(StringComparer.Ordinal);
            for (int i = 0; i < candidates.Count - Math.Max(0, keep); i++) folders.Add(candidates[i]);
            return folders;
        }

        private void PruneBackups()
        {
            try
            {
                string open;
                // Without a readable journal the open folder is unknown, so pruning stops
                // entirely.
                try { open = OpenJournalFolder(); }
                catch (Exception ex) { Trace("Backup prune skipped (transaction unreadable: " + ex.Message + ")"); return; }
                List<string> staged;
                List<string> removed = PrunePlan(BackupsRoot, open, KeepBackupSets, out staged);
                long freed = 0;
                foreach (string d in staged)
                {
                    // A staged folder whose parent is being removed is skipped so its bytes are
                    // not counted twice.
                    if (removed.Contains(Path.GetDirectoryName(d))) continue; // deleted with its folder
                    freed += DirBytes(d);
                    DeleteTree(d);
                }
                foreach (string d in removed)
                {
                    freed += DirBytes(d);
                    DeleteTree(d);
                }
                // Example: freed = 3,000,000 bytes reports 2 MB under integer division by
                // 1,048,576.
                if (removed.Count > 0 || staged.Count > 0)
                    Trace("Backup prune: removed " + removed.Count + " folder(s) and " + staged.Count
                        + " staged copy(ies), freed " + (freed / 1048576) + " MB; kept the "
                        + KeepBackupSets + " newest rollback set(s)" + (open != null ? " + the open transaction" : ""));
            }
            catch (Exception ex) { Trace("Backup prune failed: " + ex.Message); } // space cleanup never breaks an otherwise-good update
        }

        private static long DirBytes(string dir)
        {
            try
            {
                return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                    .Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
            }
            catch { return 0L; }
        }

        // Fast path when a set is discarded: only delete while it still looks like
        // an abandoned set (no original\), and never the open transaction's folder.
        private void DropIfNoBackups(string folder)
        {
            try
            {
                // Deletes only when the folder has no files under original and is not the open
                // transaction's folder; an unreadable journal leaves it alone.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                string open = null;
                try { open = OpenJournalFolder(); }
                catch { return; } // unreadable journal: stay out
                if (open != null && string.Equals(Path.GetFullPath(folder).TrimEnd('\\'), open, StringComparison.OrdinalIgnoreCase)) return;
                if (!HasFiles(Path.Combine(folder, "original"))) DeleteTree(folder);
            }
            catch { } // best-effort; PruneBackups covers later
        }

        // =====================================================================
        // Free-space check: counts the full size of every change and the bytes
        // not yet cached in .part files, plus FreeSpaceMarginBytes.
        // =====================================================================
        private void CheckFreeSpace(IList<Entry> changes)
        {
            var dedup = new Dictionary<string, long>(StringComparer.Ordinal);
            // Entries with the same hash download once; the last size seen per hash is used.
            foreach (var e in changes) dedup[e.Hash] = e.Size;
            long uncached = 0;
            foreach (var kv in dedup)
            {
                long cached = 0;
                // Bytes already in a .part file count as cached, up to the entry's size.
                try { string pp = Path.Combine(local, "parts", kv.Key + ".part"); if (File.Exists(pp)) cached = Math.Min(kv.Value, new FileInfo(pp).Length); } catch { }
                uncached += kv.Value - cached;
            }
            // net sums every change without deduplication, and maxFile adds room for one extra
            // copy of the largest file.
            long net = changes.Sum(x => x.Size), maxFile = changes.Count == 0 ? 0 : changes.Max(x => x.Size);
            long margin = FreeSpaceMarginBytes;
            var appDrive = new DriveInfo(Path.GetPathRoot(root));
            var localDrive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(local)));
            bool sameDrive = string.Equals(appDrive.Name, localDrive.Name, StringComparison.OrdinalIgnoreCase);
            // Example: changes of 2 GB and 1 GB with distinct hashes, nothing cached and a 0.5 GB
            // margin. On one drive needApp = 3 + 2 + 0.5 + 3 = 8.5 GB; on separate drives the app
            // drive needs 5.5 GB and the local drive 3.5 GB.
            long needApp = net + maxFile + margin + (sameDrive ? uncached : 0);
            long needLocal = sameDrive ? 0 : uncached + margin;
            // One decimal in invariant culture, e.g. 1,610,612,736 bytes shows as "1.5 GB".
            Func<long, string> gb = b => (b / (1024.0 * 1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";
            if (appDrive.AvailableFreeSpace < needApp)
                throw new IOException("Not enough disk space on " + appDrive.Name.TrimEnd('\\') + " (need " + gb(needApp) + ", free " + gb(appDrive.AvailableFreeSpace) + "). Free some space, then press CHECK FILES.");
            if (!sameDrive && localDrive.AvailableFreeSpace < needLocal)
                throw new IOException("Not enough disk space on " + localDrive.Name.TrimEnd('\\') + " for the download cache (need " + gb(needLocal) + ", free " + gb(localDrive.AvailableFreeSpace) + ").");
        }

        private string PartPath(Entry entry)
        {
            // Entries sharing a hash share one .part file, the same name CheckFreeSpace measures.
            // The folder is created on demand.
            string dir = Path.Combine(local, "parts");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, entry.Hash + ".part");  // content-keyed
        }
    }
}
