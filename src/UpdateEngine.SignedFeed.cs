/*
 * Verifies and decodes signed update manifests, journals per-file progress, and holds the tunables
 * for retries, downloads, backups and part-file pruning. ReadVerifiedFeed hashes the raw bytes and
 * reuses the cached feed when nothing changed; otherwise DecodeFeed calls VerifiedPayload to check
 * the RSA signature, parses the payload, applies structural limits and runs ValidateEntries, which
 * records per-path check results into scanPaths. ProgressWriter appends one checksummed line per
 * change and forces them to disk in batches, with a separate clock that callers poll for
 * checkpoints. PruneParts, Mb and SpeedLine are standalone housekeeping and display helpers.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Imaging;

namespace MivaBex
{
    // ---------------------------------------------------------------
    // Signed, writer-safe update engine
    // ---------------------------------------------------------------
    public sealed partial class UpdateEngine
    {
        public static int RetryAttempts = 3;
        public static int[] RetryBackoffMs = new int[] { 250, 1000, 3000 };
        public static int MaxRepairRounds = 2;
        public static int MaxDeltaHops = 40;
        public static int MaxDeltaEntries = 20000;
        public static int PendingRetryMinutes = 5;
        public static int JournalFsyncEvery = 500;
        public static int JournalFsyncMs = 2000;
        public static int JournalCheckpointMs = 15000;
        public static int FeedCacheKeep = 3;
        /// <summary>
        /// File names compared ignoring case, so "MAIN.EXE" matches "main.exe".
        /// </summary>
        static readonly HashSet<string> PinnedRoot = new HashSet<string>(
            new string[] { "main.exe", "Main.dll", "1 - Start Game.exe", "StartGame.exe", "muplayer.exe" },
            StringComparer.OrdinalIgnoreCase);

        public static string[] Mirrors = new string[0];
        public static int DownloadAttempts = 4;
        public static int[] DownloadBackoffMs = new int[] { 1000, 3000, 7000 };
        public static int KeepBackupSets = 2;
        /// <summary>
        /// 200L &lt;&lt; 20 is 200 MiB; 4L &lt;&lt; 30 below is 4 GiB.
        /// </summary>
        public static long FreeSpaceMarginBytes = 200L << 20;
        public static long PreDownloadMaxBytes = 4L << 30;
        public static int PreDownloadIntervalMinutes = 30;
        public static int PartsMaxAgeDays = 14;

        /// <summary>
        /// Append-only journal that pairs each record with a ProgressCheck value keyed by the
        /// transaction id, so a line cannot pass its check under another transaction's id.
        /// </summary>
        internal sealed class ProgressWriter : IDisposable
        {
            FileStream fs; string id; int sinceSync;
            Stopwatch syncClock = Stopwatch.StartNew();
            Stopwatch checkpointClock = Stopwatch.StartNew();
            public ProgressWriter(string path, string id)
            {
                if (String.IsNullOrEmpty(id)) throw new ArgumentException("transaction id");
                this.id = id; ClientPaths.NoLinks(path);
                // FileMode.Create truncates any older journal at this path; a buffer size of 1
                // hands each write straight to the OS, and FileShare.Read lets other readers open
                // it meanwhile.
                fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1, FileOptions.None);
            }

            public void Record(int index, Change c)
            {
                // Fields are index, existed flag, prior value or "-" when empty, attempted flag;
                // index 7, existed, no Before, attempted gives "7\t1\t-\t1".
                string line = index.ToString(CultureInfo.InvariantCulture) + "\t" + (c.Existed ? "1" : "0")
                    + "\t" + (String.IsNullOrEmpty(c.Before) ? "-" : c.Before) + "\t" + (c.Attempted ? "1" : "0");
                // The check is computed over the line without its newline, then appended as a
                // fifth tab-separated field.
                byte[] b = Encoding.ASCII.GetBytes(line + "\t" + ProgressCheck(id, line) + "\n");
                fs.Write(b, 0, b.Length);
                // batch fsync: every N records or every M ms
                if (++sinceSync >= JournalFsyncEvery || syncClock.ElapsedMilliseconds >= JournalFsyncMs) Sync();
                else fs.Flush(false);
            }

            /// <summary>
            /// Only reports elapsed time; nothing restarts this clock until the caller invokes
            /// CheckpointDone.
            /// </summary>
            public bool CheckpointDue { get { return checkpointClock.ElapsedMilliseconds >= JournalCheckpointMs; } }
            public void CheckpointDone() { checkpointClock.Restart(); }

            /// <summary>
            /// Resetting both the count and the clock starts a fresh batch window after each forced
            /// flush.
            /// </summary>
            public void Sync() { fs.Flush(true); sinceSync = 0; syncClock.Restart(); }

            public void Dispose()
            {
                // Leaving the using block must flush the OS buffer: losing the tail after power
                // loss forces a full restore instead of resuming progress.
                try { fs.Flush(true); } catch { }
                fs.Dispose();
            }
        }

        public sealed class FetchResult
        {
            public byte[] Data;
            public string ETag;
            public string LastModified;
            public bool NotModified;
        }

        public sealed class FeedCacheMeta
        {
            public string Sha;
            public string ETag;
            public string LastModified;
        }

        public sealed class PinEntry
        {
            public string Path;
            public string Hash;
            public long Size;
            public FileStamp Stamp;
        }

        public sealed class PinRecord
        {
            public string Root;
            public string Manifest;
            public long Revision;
            public List<PinEntry> Files;
        }

        public sealed class IntegrityResult
        {
            public bool Known;
            public int Checked;
            public int Hashed;
            public long Ms;
            public string Reason;
            public List<string> Mismatched = new List<string>();
        }

        /// <summary>
        /// Deletes *.part files under local\parts whose last write is older than PartsMaxAgeDays;
        /// every failure is swallowed so pruning never throws to the caller.
        /// </summary>
        void PruneParts()
        {
            try
            {
                string dir = Path.Combine(local, "parts");
                if (!Directory.Exists(dir)) return;
                foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*.part"))
                    if (f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-PartsMaxAgeDays))
                        try { f.Delete(); } catch { }
            }
            catch { }
        }

        static string Mb(long b)
        {
            // 5767168 bytes divides to 5.5 and prints as "5.5 MB" in invariant culture.
            return (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        string SpeedLine()
        {
            // Elapsed time is floored at 0.5 s so the rate stays finite right after the clock
            // starts.
            double seconds = Math.Max(0.5, speedClock.Elapsed.TotalSeconds);
            long done = BytesDone;
            long total = Interlocked.Read(ref bytesTotal);
            double rate = done / seconds;
            long left = Math.Max(0L, total - done);
            string eta = "--:--:--";
            // Below 1 byte/s no ETA is computed and the dashes remain.
            if (rate > 1d)
            {
                // The cap of 359999 s is 99:59:59, keeping hours at two digits; 10 MB left at 2
                // MB/s gives 5 s and "00:00:05".
                TimeSpan t = TimeSpan.FromSeconds(Math.Min(359999d, left / rate));
                // TotalHours is formatted separately because the TimeSpan hour field wraps at 24.
                eta = ((int)t.TotalHours).ToString("00", CultureInfo.InvariantCulture) + t.ToString("\\:mm\\:ss");
            }
            return Mb(done) + " / " + Mb(total) + " · " + (rate / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB/s · ETA " + eta;
        }

        /// <summary>
        /// Returns the decoded payload only after its signature verifies against publicKeyXml as
        /// PKCS#1 v1.5 with SHA-256; a missing field or bad signature throws, with what naming the
        /// document in the message.
        /// </summary>
        byte[] VerifiedPayload(byte[] data, string what)
        {
            Envelope env = FastEnvelopeParser.Parse(Encoding.UTF8.GetString(data));
            if (env == null || String.IsNullOrEmpty(env.Payload) || String.IsNullOrEmpty(env.Signature))
                throw new Exception("Invalid " + what + " envelope.");
            byte[] payload = Convert.FromBase64String(env.Payload);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the machine's persistent key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKeyXml);
                if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(env.Signature)))
                    throw new Exception(what + " signature is invalid.");
            }
            return payload;
        }

        public Feed DecodeFeed(byte[] data)
        {
            Stopwatch sw = Stopwatch.StartNew();
            byte[] payload = VerifiedPayload(data, "Update");
            Trace("DecodeFeed: signature verified in " + sw.ElapsedMilliseconds + " ms");
            sw.Restart();
            Feed feed = FastFeedParser.Parse(Encoding.UTF8.GetString(payload));
            // Accepts format 1, policy 1 or 2, between 100 and 100000 entries, and a revision
            // equal to or above stateRevision.
            if (feed == null || feed.Format != 1 || (feed.Policy != 1 && feed.Policy != 2)
                || feed.Files == null || feed.Files.Length < 100 || feed.Files.Length > 100000
                || feed.Revision < stateRevision)
                throw new Exception("Invalid or older update manifest.");
            ValidateEntries(feed.Files);
            HashSet<string> paths = new HashSet<string>(feed.Files.Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
            // Walks each ancestor prefix at '/' positions: "data/a/b.bin" tests "data/a" then
            // "data"; if either is itself a file entry the feed is rejected.
            foreach (string p in paths)
                for (int i = p.LastIndexOf('/'); i > 0; i = p.LastIndexOf('/', i - 1))
                    if (paths.Contains(p.Substring(0, i)))
                        throw new Exception("A patch file conflicts with a patch folder.");
            Trace("DecodeFeed: feed parsed+validated in " + sw.ElapsedMilliseconds + " ms");
            return feed;
        }

        /// <summary>
        /// Rejects null entries, duplicate paths ignoring case, invalid hashes, sizes outside 0 to
        /// 2147483648 bytes, and any hash listed with two different sizes.
        /// </summary>
        void ValidateEntries(IEnumerable<Entry> files)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, long> sizes = new Dictionary<string, long>(StringComparer.Ordinal);
            List<Entry> list = files.ToList();
            Dictionary<string, string> checkedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry f in list)
            {
                if (f == null) throw new Exception("Invalid file metadata.");
                // Results are collected locally and copied into scanPaths only after every entry
                // and the tree check pass, so a rejected feed leaves scanPaths unchanged.
                checkedPaths[f.Path] = ClientPaths.Check(root, f.Path);
                if (!seen.Add(f.Path) || !ClientPaths.ValidHash(f.Hash) || f.Size < 0L || f.Size > 2147483648L)
                    throw new Exception("Invalid file metadata.");
                long known;
                if (sizes.TryGetValue(f.Hash, out known) && known != f.Size)
                    throw new Exception("Conflicting signed object sizes.");
                sizes[f.Hash] = f.Size;
            }
            ClientPaths.VerifyTree(root, list.Select(e => e.Path));
            foreach (KeyValuePair<string, string> kv in checkedPaths) scanPaths[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Skips re-verification when the bytes hash to the cached value and the cached feed is
        /// still not older than stateRevision, which may have advanced since caching.
        /// </summary>
        Feed ReadVerifiedFeed(byte[] data)
        {
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(data));
            if (hash == VerifiedEnvelopeHash && verifiedFeed != null && verifiedFeed.Revision >= stateRevision)
                return verifiedFeed;
            // DecodeFeed throws before either cache field is assigned, so a failed decode keeps
            // the previous cached feed.
            Feed feed = DecodeFeed(data);
            verifiedFeed = feed;
            VerifiedEnvelopeHash = hash;
            return feed;
        }
    }
}
