/*
 * Brings a local game install up to date with a remote manifest: a diff pass finds changed
 * entries, entries covered by a cached feed are dropped, each distinct object is downloaded once
 * with bounded concurrency and retries, and verified part files are then staged and applied under
 * a journal that is aborted on failure. The order is fixed: SyncContext is set before the diff,
 * all downloads finish before staging, the game is checked again before staging, and Apply runs
 * last. The bytesDone and bytesTotal counters and speedClock are shared by the download tasks, the
 * progress timer and SpeedLine. Small helpers fetch a revision probe, size-capped bodies and
 * conditionally cached feeds over one HTTP client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MivaBex
{
    public sealed partial class UpdateEngine
    {
        /// <summary>
        /// Returns true exactly when this call set outcome.WaitingForGame, and false when there was
        /// nothing to do, nothing could be staged, or the apply succeeded; any other failure is
        /// rethrown to the caller.
        /// </summary>
        public async Task<bool> SyncAsync(
            IList<Entry> entries,
            bool force,
            HashSet<string> forced,
            Dictionary<string, PendingFile> deferred,
            SyncOutcome outcome)
        {
            // SyncContext is assigned on a worker thread and awaited before the diff pass below
            // starts.
            await Task.Run(() => SyncContext = LocalSyncContext());

            List<Entry> changes = new List<Entry>();
            // Keyed without regard to case, so a later change whose path differs only in letter
            // case replaces the earlier snapshot.
            Dictionary<string, Change> snapshots = new Dictionary<string, Change>(StringComparer.OrdinalIgnoreCase);
            await Task.Run(() =>
            {
                List<Change> local = Diff(entries, force);
                for (int i = 0; i < local.Count; i++)
                {
                    Change c = local[i];
                    snapshots[c.Path] = c;
                    changes.Add(new Entry
                    {
                        Path = c.Path,
                        Hash = c.After,
                        Size = c.Size,
                        CaseSensitive = c.CaseSensitive,
                        Pack = c.Pack
                    });
                }

                // A caller-supplied forced set takes the place of the hosted feed's cached paths.
                HashSet<string> feed = forced ?? HostedFeed.CachedPaths(root);
                // An entry is dropped only when all three hold: its path is in the feed set, its
                // effective policy is not the launcher's required marker, and it has no deferred
                // pending file. A feed path marked required, or one that is deferred, still syncs.
                changes.RemoveAll(e =>
                    feed.Contains(e.Path) && !string.Equals(SyncPolicy.Effective(e), Launcher.RequiredMarker, StringComparison.OrdinalIgnoreCase) &&
                    !deferred.ContainsKey(e.Path));
            });

            // With no changes left, the outcome is untouched and no backup folder is created.
            if (changes.Count == 0) return false;
            // Counted before deduplication, so two paths with the same hash add 2 here.
            outcome.Changes += changes.Count;
            if (host.GameRunning())
            {
                // Never rewrite files of a live client: the update waits for the game to close.
                outcome.WaitingForGame = true;
                return true;
            }

            // The timestamp plus the first 8 hex digits of a fresh GUID keeps two syncs started
            // within the same second from sharing a folder.
            string folder = Path.Combine(root, ".mivabex-player", "backups",
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            ClientPaths.NoLinks(folder);
            Directory.CreateDirectory(folder);
            // The journal records work under this folder; it is aborted below if Apply fails.
            Journal journal = new Journal { Root = root, Folder = folder, Id = Guid.NewGuid().ToString("N") };
            try
            {
                // Download each distinct remote object once. Identical files carry the
                // same SHA-256 regardless of their path.
                List<Entry> unique = new List<Entry>();
                // Hashes are compared ordinally here, so two hashes that differ only in letter
                // case count as distinct objects.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (Entry entry in changes)
                    if (seen.Add(entry.Hash)) unique.Add(entry);
                int done = 0;
                // The counters are reset before any task starts; bytesTotal counts each object
                // once, so two 10 MB paths with one hash add 10 MB.
                Interlocked.Exchange(ref bytesDone, 0);
                Interlocked.Exchange(ref bytesTotal, unique.Sum(entry => entry.Size));
                foreach (Entry entry in unique)
                {
                    // Bytes of a download left over from an earlier run count toward progress.
                    try
                    {
                        string partial = PartPath(entry);
                        if (File.Exists(partial))
                        {
                            long resumed = new FileInfo(partial).Length;
                            // A leftover larger than the manifest size is not counted, matching
                            // the same test made inside each download task.
                            if (resumed <= entry.Size) Interlocked.Add(ref bytesDone, resumed);
                        }
                    }
                    catch { }
                }
                // SpeedLine reads this clock, so it is restarted just before the transfers begin.
                speedClock.Restart();
                // Fires every 500 ms. Progress runs from 40 to 75 by integer division: 3 of 8
                // files gives 40 + 105 / 8 = 53.
                using (Timer reporter = new Timer(delegate(object state) { Report("Downloading exact files",
                    done + "/" + unique.Count + " files updated. " + SpeedLine() + " You can play while downloads continue; files apply when the game closes.",
                    40 + (unique.Count == 0 ? 0 : done * 35 / unique.Count), false); }, null, 500, 500))
                {
                    // Eight in-flight downloads keep a fast link from idling between files.
                    // The staging pass below still runs in manifest order.
                    using (SemaphoreSlim gate = new SemaphoreSlim(8))
                    await Task.WhenAll(unique.Select(async delegate(Entry entry)
                    {
                        // At most eight tasks pass this gate at once; the finally below releases
                        // the slot even when the entry fails.
                        await gate.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            string partial = PartPath(entry);
                            // Leftover bytes counted at the start are rewritten below, so only the
                            // rest of the size is added once the file is written.
                            FileInfo leftover = new FileInfo(partial);
                            // Using the same test as the start-up pass means leftover plus the
                            // later addition equals the size: a 4 MB leftover of a 10 MB file was
                            // counted as 4, and 6 is added after the write.
                            long counted = leftover.Exists && leftover.Length <= entry.Size ? leftover.Length : 0;
                            // Up to three attempts with a 2 second pause between them; the third
                            // failure escapes, faults Task.WhenAll and ends the sync with that
                            // exception.
                            for (int attempt = 1; ; attempt++)
                            {
                                try
                                {
                                    // bytes stays null only when the first fetch raised a
                                    // WebException for a path under "downloads/", which triggers
                                    // the second fetch below; any other path rethrows.
                                    byte[] bytes = null;
                                    try
                                    {
                                        // The cap leaves ManifestMaxBytes of slack above the
                                        // expected size, and the exact size is enforced just
                                        // below.
                                        bytes = await FetchOrigin(entry.Path, entry.Size + ManifestMaxBytes);
                                    }
                                    catch (WebException)
                                    {
                                        // Mirror unreachable: fall back to the manifest origin.
                                        if (!entry.Path.StartsWith("downloads/", StringComparison.OrdinalIgnoreCase)) throw;
                                        Trace(entry.Path + " — mirror unreachable, using manifest origin.");
                                    }
                                    if (bytes == null) bytes = await FetchOrigin(entry.Path, entry.Size + ManifestMaxBytes);
                                    if (bytes.LongLength != entry.Size)
                                        throw new Exception("Downloaded file size does not match the manifest.");
                                    // Packed entries skip this in-memory hash; their part file is
                                    // hashed again against entry.Hash during staging.
                                    if (entry.Pack == null)
                                    {
                                        string digest = Sha256Hex(bytes);
                                        if (!string.Equals(digest, entry.Hash, StringComparison.OrdinalIgnoreCase))
                                            throw new Exception("Downloaded file hash does not match the manifest.");
                                    }
                                    // FileMode.Create truncates any leftover bytes, which is why
                                    // only the remainder of the size is added to progress
                                    // afterwards.
                                    using (FileStream file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 262144))
                                    {
                                        file.Write(bytes, 0, bytes.Length);
                                    }
                                    // The done count rises only after the bytes are on disk, so
                                    // the timer never reports a file that is still being written.
                                    Interlocked.Add(ref bytesDone, entry.Size - counted);
                                    Interlocked.Increment(ref done);
                                    Trace(entry.Path + " (" + (entry.Size / 1048576.0).ToString("0.0", Inv) + " MB, " + SpeedLine() + ")");
                                    break;
                                }
                                catch (Exception exc)
                                {
                                    Trace(entry.Path + " attempt " + attempt + " exception: " + exc.GetType().FullName + ": " + exc.Message);
                                    if (attempt >= 3) throw;
                                    await Task.Delay(2000);
                                }
                            }
                        }
                        finally { gate.Release(); }
                    }).ToArray());
                }
                // The final trace uses the stopped clock, so its speed covers only the download
                // phase.
                speedClock.Stop();
                Trace("Downloaded " + unique.Count + " object(s): " + SpeedLine());
                // The player may have launched while the objects above were downloading;
                // re-checking before staging avoids writing package bytes beside a running game.
                if (host.GameRunning())
                {
                    outcome.WaitingForGame = true;
                    return true;
                }
                // Shared Client Launcher owns the game during a normal update.
                if (host.Developer)
                    throw new Exception("Developer sync was enabled. Updates are now owned by Shared Client Launcher.");
                // Progress jumps to 85, above the 75 that the download phase can reach.
                Report("Preparing game update", "Rechecking changed files before installation. Your account remains available.", 85, false);
                // Staging reads and writes files in full, so it runs on a worker thread;
                // the UI keeps spinning meanwhile.
                List<Entry> toApply = new List<Entry>();
                await Task.Run(() =>
                {
                    // Maps each path already handled to the effective policy of that entry; a
                    // later entry for the same path is accepted only when its policy matches,
                    // without hashing the part again.
                    Dictionary<string, string> claimed = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Entries that share a hash share one part file; the last of them removes it.
                    Dictionary<string, Entry> lastWithHash = changes.GroupBy(e => e.Hash, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
                    foreach (Entry entry in changes)
                    {
                        string part = PartPath(entry);
                        // Rebasing against registry siblings happens only when the part path
                        // contains the rebase marker and a cached mirror path exists for the
                        // entry.
                        bool needReg = part.IndexOf(ClientPaths.MupackRebaseMarker, StringComparison.OrdinalIgnoreCase) >= 0
                            && CachedMirrorPath(entry.Path) != null;
                        HashSet<string> registrySiblings = needReg ? RegistrySourceSiblings(entry.Path) : null;
                        // Applying partial bytes must never ruin a later backup: rehash them first.
                        bool apply = new FileInfo(part).Length == entry.Size;
                        if (apply)
                        {
                            string acc;
                            apply = claimed.TryGetValue(entry.Path, out acc)
                                ? acc == SyncPolicy.Effective(entry)
                                : string.Equals(ClientPaths.Hash(part), entry.Hash, StringComparison.OrdinalIgnoreCase);
                        }
                        if (apply)
                        {
                            Registrations reg;
                            if (registrySiblings != null)
                            {
                                // RebasePart can still decide against staging; reg is filled
                                // either way.
                                apply = RebasePart(part, journal, registrySiblings, out reg);
                            }
                            else
                            {
                                reg = TryRegistrations(part);
                            }
                            if (apply) AddStaged(toApply, entry, reg);
                            // The path is claimed even when the rebase declined to stage it, so a
                            // later entry for the same path is judged by policy alone.
                            claimed[entry.Path] = SyncPolicy.Effective(entry);
                        }
                        // The part file is removed whether or not it was staged, once no later
                        // entry needs it, and a failed delete is ignored.
                        if (lastWithHash[entry.Hash] == entry) try { File.Delete(part); } catch { }
                    }
                });
                // Returning here still runs the finally, which drops the backup folder if nothing
                // was written to it.
                if (toApply.Count == 0) return false;
                Exception failure = null;
                try
                {
                    // Apply runs on a worker thread and uses the journal so the work can be undone
                    // by Abort.
                    await Task.Run(() => Apply(toApply, journal));
                }
                catch (GameStartedException exc)
                {
                    failure = exc;
                    Trace("Apply stopped: " + exc.Message);
                }
                catch (Exception exc)
                {
                    failure = exc;
                    Trace("Apply failed: " + exc.GetType().Name + ": " + exc.Message);
                }
                if (failure != null)
                {
                    // Undo before anything else: the game may be about to spawn onto the
                    // half-updated tree.
                    await Task.Run(() => journal.Abort());
                    if (failure is GameStartedException)
                    {
                        // A live client is never overwritten: the update is deferred,
                        // not reported as a failure.
                        outcome.WaitingForGame = true;
                        return true;
                    }
                    // Rethrowing through ExceptionDispatchInfo keeps the original stack trace of
                    // the apply failure.
                    ExceptionDispatchInfo.Capture(failure).Throw();
                }
                // Reached only after a successful apply; the caller reads the change count from
                // the outcome.
                return false;
            }
            finally
            {
                // Empty rollback folders must not accumulate.
                DropIfNoBackups(folder);
            }
        }

        /// <summary>Reads the small revision probe; null when it is unreachable or malformed.</summary>
        public async Task<RevisionProbe> ProbeRevisionAsync()
        {
            try
            {
                // The query changes every 30 seconds so intermediate caches cannot serve a stale probe.
                byte[] bytes = await FetchOrigin("patch/revision.json?t=" + DateTime.UtcNow.Ticks / 300000000L, 4096);
                RevisionProbe probe = json.Deserialize<RevisionProbe>(Encoding.UTF8.GetString(bytes));
                // A probe counts as valid only with a positive revision and a manifest hash of
                // exactly 64 hex digits.
                if (probe == null || probe.Revision <= 0 || !Regex.IsMatch(probe.ManifestSha256 ?? "", "^[A-Fa-f0-9]{64}$"))
                    return null;
                return probe;
            }
            catch
            {
                // Network errors, timeouts, oversized bodies and bad JSON all end here as null.
                return null;
            }
        }

        /// <summary>
        /// One two-minute token covers both the response headers and the whole body read; a
        /// non-success status throws before any body is read.
        /// </summary>
        private async Task<byte[]> FetchOrigin(string path, long max)
        {
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
            using (HttpResponseMessage response = await http.GetAsync(patchOrigin + path, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
            {
                response.EnsureSuccessStatusCode();
                return await ReadBody(response, max, timeout.Token);
            }
        }

        private static async Task<byte[]> ReadBody(HttpResponseMessage response, long max, CancellationToken token)
        {
            // An announced Content-Length over the cap fails before any byte is read; the loop
            // below guards bodies sent without a length or longer than announced.
            long? announced = response.Content.Headers.ContentLength;
            if (announced.HasValue && announced.Value > max)
                throw new Exception("Download exceeds expected size.");
            using (Stream stream = await response.Content.ReadAsStreamAsync())
            using (MemoryStream buffer = new MemoryStream())
            {
                byte[] chunk = new byte[65536];
                int read;
                while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, token)) > 0)
                {
                    // The check runs before each write: with a 100 KB cap, 96 KB buffered and a 64
                    // KB chunk arriving, it throws and the chunk is never appended.
                    if (buffer.Length + read > max)
                        throw new Exception("Download exceeds expected size.");
                    buffer.Write(chunk, 0, read);
                }
                // The result is a copy of exactly the bytes read, so its length can be compared
                // against the manifest size.
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Conditional GET for a cached feed: the cached bytes are returned as they are when
        /// the server answers 304, otherwise the new body is read and optionally stored.
        /// </summary>
        private async Task<FetchResult> FetchFeed(string path, string name, long max, bool storeNow)
        {
            // Without metadata or cached bytes, no conditional headers are sent and the request is
            // a plain GET.
            FeedCacheMeta meta = ReadMeta(name);
            byte[] cached = meta == null ? null : CachedFeed(meta.Sha);
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, patchOrigin + path))
            {
                if (cached != null)
                {
                    EntityTagHeaderValue tag;
                    // A stored ETag that does not parse is skipped rather than failing the
                    // request.
                    if (!string.IsNullOrEmpty(meta.ETag) && EntityTagHeaderValue.TryParse(meta.ETag, out tag))
                        request.Headers.IfNoneMatch.Add(tag);
                    DateTimeOffset since;
                    // The stored date is parsed with the invariant culture as UTC, matching the
                    // "r" format it is written in below.
                    if (!string.IsNullOrEmpty(meta.LastModified) &&
                        DateTimeOffset.TryParse(meta.LastModified, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out since))
                        request.Headers.IfModifiedSince = since;
                }
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                {
                    // A 304 with no cached copy falls through to EnsureSuccessStatusCode, which
                    // throws because 304 is outside the success range.
                    if (response.StatusCode == HttpStatusCode.NotModified && cached != null)
                    {
                        return new FetchResult
                        {
                            Data = cached,
                            ETag = meta.ETag,
                            LastModified = meta.LastModified,
                            NotModified = true
                        };
                    }
                    response.EnsureSuccessStatusCode();
                    FetchResult result = new FetchResult();
                    result.Data = await ReadBody(response, max, timeout.Token);
                    // Both validators are saved from the new response so the next call can send
                    // them as conditions.
                    result.ETag = response.Headers.ETag == null ? null : response.Headers.ETag.ToString();
                    result.LastModified = response.Content.Headers.LastModified.HasValue
                        ? response.Content.Headers.LastModified.Value.ToString("r", CultureInfo.InvariantCulture)
                        : null;
                    // When storeNow is false, the fresh body and validators are only returned and
                    // nothing is written to the cache.
                    if (storeNow) StoreFeed(name, result.Data, result);
                    return result;
                }
            }
        }
    }
}
