/*
 * Brings an installed client forward by applying signed delta payloads instead of a full feed.
 * TryDelta checks that the install record, pending list and probe agree, then asks LoadDeltaChain
 * for an ordered chain of payloads. LoadDeltaChain verifies the signed index, finds a path of
 * forward edges by breadth-first search and fetches each payload. TryDelta merges that chain with
 * the pending files into one file set, rebuilds the Verified map from the record's stamps, runs
 * the file sync, then updates pins and finishes. A null result with a reason string tells the
 * caller the delta route was declined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MivaBex
{
public sealed partial class UpdateEngine
{
    /// <summary>
    /// Downloads one entry's part file, making at least one attempt even when DownloadAttempts is
    /// zero or negative. Each failed attempt is traced and followed by a backoff delay; attempts
    /// beyond the table's length reuse its last entry. If every attempt fails, the method returns
    /// without throwing.
    /// </summary>
    async Task Prefetch(Entry e)
    {
        string part = PartPath(e);
        for (int attempt = 0; attempt < Math.Max(1, DownloadAttempts); attempt++)
        {
            bool retry = false;
            try { await DownloadOnce(e, part, patchOrigin); }
            catch (Exception ex) { retry = true; Trace("Pre-download retry " + e.Path + ": " + ex.Message); }
            if (!retry) return;
            await Task.Delay(DownloadBackoffMs[Math.Min(attempt, DownloadBackoffMs.Length - 1)]);
        }
    }

    /// <summary>
    /// Returns true only when the part file exists, has the expected size and hashes to e.Hash. A
    /// part whose size does not match returns false but is left on disk; a part whose hash does not
    /// match is deleted.
    /// </summary>
    async Task<bool> VerifyLocalPart(Entry e)
    {
        string part = PartPath(e);
        if (!File.Exists(part) || new FileInfo(part).Length != e.Size) return false;
        bool has;
        // verifiedParts is keyed by content hash, so a hash checked once is not recomputed for
        // another part with the same hash. The lock guards the set because hashing runs
        // off-thread.
        lock (verifiedParts) has = verifiedParts.Contains(e.Hash);
        if (has) return true;
        string got = await Task.Run(delegate { return ClientPaths.Hash(part); });
        if (got == e.Hash) { lock (verifiedParts) verifiedParts.Add(e.Hash); return true; }
        File.Delete(part);
        return false;
    }

    /// <summary>
    /// Item2 holds the reason whenever Item1 is null. On success, or when the sync is waiting for
    /// the game, Item2 is null.
    /// </summary>
    async Task<Tuple<UpdateResult, string>> TryDelta(RevisionProbe probe, PendingRecord pending, Stopwatch clock)
    {
        if (String.IsNullOrEmpty(probe.DeltaIndex)) return Tuple.Create((UpdateResult)null, "feed has no delta index");
        // A pending path without a hash cannot be checked against signed content, so the delta
        // route is declined.
        if (pending.Files.Any(delegate(PendingFile p) { return p.Hash == null; })) return Tuple.Create((UpdateResult)null, "pending re-verify paths without a signed hash");
        FastInstallRecord record = await Task.Run(ReadInstallRecord);
        if (record == null || record.Revision <= 0) return Tuple.Create((UpdateResult)null, "no install record (new install)");
        if (probe.Revision < record.Revision) return Tuple.Create((UpdateResult)null, "feed revision older than installed");
        if (File.Exists(ActiveJournal)) return Tuple.Create((UpdateResult)null, "transaction still open");
        // Pending paths recorded against another revision may not match this record's manifest.
        if (pending.Files.Count > 0 && pending.Revision != record.Revision) return Tuple.Create((UpdateResult)null, "pending list from another revision");

        Stopwatch phase = Stopwatch.StartNew();
        List<DeltaPayload> chain;
        if (probe.Revision == record.Revision)
        {
            // Same revision: 0 hops forward, but pending paths must
            // still get their bytes (same manifest only).
            if (!String.Equals(ClientPaths.NormalizeHex(record.Manifest), ClientPaths.NormalizeHex(probe.ManifestSha256), StringComparison.Ordinal))
                return Tuple.Create((UpdateResult)null, "same revision but different manifest");
            // At the same revision a delta is only useful for re-fetching pending paths; with
            // none, there is nothing to do.
            if (pending.Files.Count == 0) return Tuple.Create((UpdateResult)null, "nothing to apply via delta");
            chain = new List<DeltaPayload>();
        }
        else
        {
            try { chain = await LoadDeltaChain(probe, record); }
            catch (Exception ex) { return Tuple.Create((UpdateResult)null, "delta rejected: " + ex.Message); }
        }
        // A null chain means no forward path of usable edges links the two revisions.
        if (chain == null) return Tuple.Create((UpdateResult)null, "no delta chain from revision " + record.Revision + " to " + probe.Revision);

        // Collapse the whole chain: later entries win, removals drop.
        var files = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // Pending files are seeded first, so a hop that lists the same path replaces the pending
        // entry.
        foreach (PendingFile p in pending.Files)
            files[p.Path] = new Entry { Path = p.Path, Hash = p.Hash, Size = p.Size };
        int removedPaths = 0;
        foreach (DeltaPayload d in chain)
        {
            HashSet<string> changed = new HashSet<string>(d.Changed.Select(delegate(Entry e) { return e.Path; }), StringComparer.OrdinalIgnoreCase);
            foreach (Entry e in d.Changed) files[e.Path] = e;
            if (d.Removed != null) foreach (string path in d.Removed)
            {
                // A path that is both changed and removed in one hop is kept as changed.
                // removedPaths still counts every removal entry, including kept ones.
                if (!changed.Contains(path))
                {
                    files.Remove(path);
                    try { Verified.Remove(Target(path)); } catch { }
                }
                removedPaths++;
            }
        }
        // The check runs after merging, so the limit applies to distinct paths across all hops.
        if (files.Count > MaxDeltaEntries) return Tuple.Create((UpdateResult)null, "delta too large (" + files.Count + " files)");

        await Task.Run(delegate ()
        {
            // Only stamps with a valid hash are copied into Verified; null or malformed stamps are
            // left out.
            foreach (KeyValuePair<string, FileStamp> kv in record.Stamps)
            {
                if (kv.Value != null && ClientPaths.ValidHash(kv.Value.Hash)) Verified[kv.Key] = kv.Value;
            }
        });
        var changedPaths = new HashSet<string>(pending.Files.Select(delegate(PendingFile p) { return p.Path; }), StringComparer.OrdinalIgnoreCase);
        // Pending paths are dropped from Verified so RunFiles cannot skip them on a stale stamp.
        // Failures from Target are ignored.
        foreach (string path in changedPaths)
        {
            try { Verified.Remove(Target(path)); } catch { }
        }
        Trace("Delta chain verified: " + record.Revision + " -> " + probe.Revision + " hops=" + chain.Count + " files=" + files.Count + " removedPaths=" + removedPaths + " in " + phase.ElapsedMilliseconds + " ms");
        Report("Checking update", "Applying " + chain.Count + " signed delta(s): " + files.Count + " file(s) to check.", 0, false);
        SyncOutcome outcome = await RunFiles(files.Values.ToList(), false, false, changedPaths);
        if (outcome.WaitingForGame)
            return Tuple.Create(Done(UpdateStatus.WaitingForGame, "delta-wait", clock, "Close all game clients to install the required update. It continues automatically."), (string)null);
        string toManifest = ClientPaths.DashedUpper(probe.ManifestSha256);
        // Format 1 and Policy 2 are fixed here; the feed carries no entries because the files were
        // already synced above.
        var feed = new Feed { Format = 1, Policy = 2, Revision = probe.Revision, Files = new Entry[0] };
        verifiedFeed = null;
        await Task.Run(delegate ()
        {
            UpdatePinsFromDelta(record.Revision, probe.Revision, toManifest, chain);
        });
        UpdateResult result = await Finish(probe.Revision, feed, toManifest, outcome, false, "Ready to play (delta " + record.Revision + "->" + probe.Revision + ", " + chain.Count + " hop(s))", clock);
        return Tuple.Create(result, (string)null);
    }

    async Task<List<DeltaPayload>> LoadDeltaChain(RevisionProbe probe, FastInstallRecord record)
    {
        // The lane token comes from the installed revision and is used for the index fetch and
        // every payload fetch.
        string token = LaneToken(probe.Feed, record.Revision);
        byte[] raw = await FetchBytes(probe.DeltaIndex, probe.DeltaIndexSafe, token, false, MaxJsonBytes, "delta index", null, null, UpdateEndpoints()[0]);
        var index = JsonSerializer.Deserialize<DeltaIndex>(raw);
        if (index == null || index.From == null || index.Deltas == null) throw new Exception("delta index missing fields");
        CheckTrustedSigner("delta-index", index.SignedBy);
        try { EnsureBootstrap(index.SignedBy, "delta-index", true).Wait(); }
        catch (Exception ex) { throw new Exception("delta-index bootstrap sign: " + ex.Message); }
        // The index must start at this record's manifest and end at exactly the probed revision
        // and manifest, otherwise it is rejected.
        if (!String.Equals(index.From.Feed, probe.Feed, StringComparison.OrdinalIgnoreCase)
            || !String.Equals(ClientPaths.DashedUpper(index.From.ManifestSha256), ClientPaths.DashedUpper(record.Manifest), StringComparison.OrdinalIgnoreCase)
            || index.To == null || index.To.Revision != probe.Revision || !String.Equals(ClientPaths.DashedUpper(index.To.ManifestSha256), ClientPaths.DashedUpper(probe.ManifestSha256), StringComparison.OrdinalIgnoreCase))
            throw new Exception("delta index does not match feed " + record.ActiveFeed + " revision pair");

        var lookup = new Dictionary<long, List<DeltaRef>>();
        // Only edges that move forward inside the installed-to-feed range, carry a valid hash and
        // are at most MaxJsonBytes (64 MiB) are used; every other entry in the index is ignored.
        foreach (DeltaRef d in index.Deltas.Where(delegate(DeltaRef d) {
            return d != null && d.From < d.To && d.From >= record.Revision && d.To <= probe.Revision
                && ClientPaths.ValidHash(d.Sha256) && d.Size > 0 && d.Size <= MaxJsonBytes;
        }))
        {
            List<DeltaRef> list;
            if (!lookup.TryGetValue(d.From, out list)) { list = new List<DeltaRef>(); lookup[d.From] = list; }
            list.Add(d);
        }
        // candidate maps each reachable revision to the edge chosen to arrive there. Example: with
        // edges 10→12, 10→11 and 11→12 from revision 10, 10→12 is stored first; when 11 is
        // dequeued, 11→12 replaces it because its From is larger.
        var candidate = new Dictionary<long, DeltaRef>();
        var queue = new Queue<long>();
        var inQueue = new HashSet<long>();
        queue.Enqueue(record.Revision);
        inQueue.Add(record.Revision);
        while (queue.Count > 0)
        {
            long from = queue.Dequeue();
            inQueue.Remove(from);
            List<DeltaRef> edges;
            if (!lookup.TryGetValue(from, out edges)) continue;
            foreach (DeltaRef d in edges)
            {
                DeltaRef existing;
                if (!candidate.TryGetValue(d.To, out existing) || d.From > existing.From)
                {
                    candidate[d.To] = d;
                    // A revision is queued again whenever its arriving edge changes, unless it is
                    // already waiting in the queue.
                    if (inQueue.Add(d.To)) queue.Enqueue(d.To);
                }
            }
        }
        var chain = new List<DeltaRef>();
        long cursor = probe.Revision;
        // Walks back from the probed revision through the chosen edges; any revision without an
        // edge ends the search with null.
        while (cursor != record.Revision)
        {
            DeltaRef d;
            if (!candidate.TryGetValue(cursor, out d)) return null;
            chain.Add(d);
            cursor = d.From;
            // Throws if the walk has taken more hops than the revision gap plus one.
            if (chain.Count > 1 + (int)(probe.Revision - record.Revision)) throw new Exception("delta chain cycles");
        }
        chain.Reverse();

        var chainList = new List<DeltaPayload>();
        long expectFrom = record.Revision;
        foreach (DeltaRef r in chain)
        {
            byte[] payload = await FetchBytes(ProbeBase(probe) + r.Path, r.PathSafe, token, false, r.Size, "delta " + r.Path, r.Sha256, null, UpdateEndpoints()[0]);
            var payloadObj = JsonSerializer.Deserialize<DeltaPayload>(payload);
            if (payloadObj == null) throw new Exception("delta payload decode");
            CheckTrustedSigner("delta", payloadObj.SignedBy);
            await EnsureBootstrap(payloadObj.SignedBy, "delta");
            // Each payload must repeat its index edge exactly: the same feed, the same From and
            // To, and matching manifests. Changed and Removed must both be present.
            if (payloadObj.Format != 1 || !String.Equals(payloadObj.Feed, probe.Feed, StringComparison.OrdinalIgnoreCase)
                || payloadObj.From != r.From || payloadObj.To != r.To || !String.Equals(ClientPaths.DashedUpper(payloadObj.FromManifest), ClientPaths.DashedUpper(r.FromManifestSha256), StringComparison.OrdinalIgnoreCase)
                || payloadObj.ToManifest == null || !String.Equals(ClientPaths.DashedUpper(payloadObj.ToManifest), ClientPaths.DashedUpper(r.ToManifestSha256), StringComparison.OrdinalIgnoreCase)
                || payloadObj.Changed == null || payloadObj.Removed == null)
                throw new Exception("delta payload fields");
            // Each hop must begin where the previous one ended, starting from the installed
            // revision.
            if (expectFrom != r.From) throw new Exception("delta chain broken at " + expectFrom);
            chainList.Add(payloadObj);
            expectFrom = r.To;
        }
        return chainList;
    }
}
}
