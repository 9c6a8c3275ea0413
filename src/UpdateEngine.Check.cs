/*
 * Runs one update check and commits its result. KickedAsync goes through a fixed order: it first
 * handles an interrupted journal. Then it tries cheap exits, in turn the revision probe, a cached
 * ready ticket and the committed install record. Only after these does it take the delta path or
 * download the signed feed and sync files through RunFiles. Finish then saves the outcome. Both
 * methods share stateRevision, Current and VerifiedEnvelopeHash. waitingManifest holds the
 * manifest id seen while a game runs, so later polls return a wait without downloading anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
namespace MivaBex
{
    public sealed partial class UpdateEngine
    {
        /// <summary>
        /// force asks for a full repair scan. revision becomes stateRevision first, so
        /// PinsCurrent(stateRevision) compares against the caller's value until a commit path
        /// overwrites it.
        /// </summary>
        internal async Task<UpdateResult> KickedAsync(bool force, long revision)
        {
            stateRevision = revision;
            Stopwatch total = Stopwatch.StartNew();
            // An existing journal means an earlier apply stopped partway. Recovery runs off the UI
            // thread before pending files or pins are read. Only the two deferred outcomes end the
            // check here; any other outcome continues.
            if (File.Exists(ActiveJournal))
            {
                RecoveryResult recovery = await Task.Run(RecoverOrClean);
                if (recovery == RecoveryResult.DeferredGameRunning)
                    return Done(UpdateStatus.WaitingForGame, "recovery-wait", total, "Close all game clients to finish restoring the interrupted update. It continues automatically.");
                if (recovery == RecoveryResult.DeferredLocked)
                    return Done(UpdateStatus.Retry, "recovery-locked", total, "A game file is in use by another program. The update retries automatically; PLAY stays available.");
            }
            PendingRecord staged = LoadPending();
            bool stagedDue = PendingDue(staged);
            // HealNext is read and reset at once, so a self-heal affects only this run. Clearing
            // Verified drops every cached stamp, so files are rehashed.
            bool healCheck = HealNext;
            HealNext = false;
            if (healCheck)
            {
                Trace("Self-heal check: cached stamps ignored for this run (repeated identical failure)");
                Verified.Clear();
            }
            // Any of these three reasons blocks the probe, ticket and install-record shortcuts
            // below.
            bool fullVerifyDue = force || healCheck || FullVerifyDue();

            Report("Checking for updates", "Checking for the latest client version.", 0, false);
            RevisionProbe probe = await ProbeRevisionAsync();
            // While any client is running only the revision probe decides here;
            // a newer revision is not downloaded until every client closes.
            bool gameRunning = host.GameRunning();
            // Clearing the id once no game runs lets the next game-running poll record a fresh
            // waiting revision.
            if (!gameRunning) waitingManifest = null;
            // A published revision other than the one last installed means an
            // update exists. While waiting for the game to close nothing is
            // downloaded. The repair can also wait here while a game runs.
            if (!force && !stagedDue && (!fullVerifyDue || gameRunning)
                && (PinsCurrent(probe == null ? -1 : probe.Revision) || gameRunning)
                && TryFastReadyFromProbe(probe))
            {
                Trace("Fast probe check completed in " + total.ElapsedMilliseconds + " ms (no manifest download)");
                return Ready("Fast probe verified unchanged (no manifest download)", probe.Revision, Current, total, "Latest published update unchanged. CHECK FILES performs a full repair scan.", 0);
            }

            // manifestId is the normalized probe hash. CachedFeed returns the locally stored feed
            // bytes for that id, or null if none are stored.
            string manifestId = probe == null ? null : ClientPaths.NormalizeHex(probe.ManifestSha256);
            byte[] feedData = manifestId == null ? null : CachedFeed(manifestId);
            if (gameRunning)
            {
                // Only a forced check goes on without a probe while a game runs.
                if (probe == null && !force)
                    return Done(UpdateStatus.Retry, "probe-unavailable", total, "The update server could not be reached. It retries automatically; PLAY stays available.");
                // While the currently-waiting probed revision is pending, repeated
                // polls do not re-download - the single wait state holds until
                // the game closes.
                if (manifestId != null && manifestId == waitingManifest)
                    return Done(UpdateStatus.WaitingForGame, "probe-wait", total, "A client update is waiting. Close all game clients to install it; it continues automatically.");
                // With cached feed bytes and a game running, the check goes on from here. Delta is
                // then skipped and RunFiles may report WaitingForGame later.
                if (feedData == null)
                {
                    // First sighting: record the waiting revision and keep off
                    // the network (feed and manifest alike) until the game stops.
                    waitingManifest = manifestId;
                    Trace("L1: game running; feed download postponed, only revision.json is polled until every game client closes");
                    return Done(UpdateStatus.WaitingForGame, "probe-wait", total, "A client update is waiting. Close all game clients to install it; it continues automatically.");
                }
            }
            string deltaFallback = null;
            // Delta is tried only for a plain background check with a probe, no running game and
            // no cached feed. A non-null Item1 ends the check. Item2 is the fallback reason, which
            // is later appended to the mode text.
            if (!force && !fullVerifyDue && !DisableDelta && !host.Developer && probe != null && !gameRunning && feedData == null)
            {
                Tuple<UpdateResult, string> delta = await TryDelta(probe, staged, total);
                if (delta.Item1 != null) return delta.Item1;
                deltaFallback = delta.Item2;
                if (deltaFallback != null) Trace("Delta path not used: " + deltaFallback + "; full scan");
            }
            else if (fullVerifyDue && !force)
                Trace("Periodic full verify due (every " + FullVerifyDays + " day(s) / new install); full scan");
            Stopwatch manifestTime = Stopwatch.StartNew();
            if (feedData != null)
                Trace("L1: signed feed reused from the local cache (manifest " + manifestId.Substring(0, 12) + "); no download");
            FetchResult downloaded = null;
            // The game state is read again because the awaits since the first check give a client
            // time to start.
            if (feedData == null)
            {
                // Never download a feed while a game runs.
                if (host.GameRunning())
                {
                    Trace("L1: game started; feed download postponed");
                    return Done(UpdateStatus.WaitingForGame, "probe-wait", total, "A client update is waiting. Close all game clients to install it; it continues automatically.");
                }
                // The feed is fetched by the "latest" key with a ManifestMaxBytes limit.
                // downloaded.Data is used even when the response reports NotModified.
                downloaded = await FetchFeed("patch/latest.json", "latest", ManifestMaxBytes, false);
                feedData = downloaded.Data;
            }
            // The ready-ticket shortcut needs the pins to match stateRevision, the revision passed
            // in, and not the probe's revision.
            if (!stagedDue && !fullVerifyDue && PinsCurrent(stateRevision) && TryReadyTicket(feedData, force))
            {
                if (downloaded != null && !downloaded.NotModified) StoreFeed("latest", feedData, downloaded);
                Trace("Fast update check completed in " + total.ElapsedMilliseconds + " ms");
                return Ready("Fast verified unchanged", Current.Revision, Current, total, "Latest published update unchanged. CHECK FILES performs a full repair scan.", 0);
            }
            Feed feed = await Task.Run(() => ReadVerifiedFeed(feedData));
            // The feed is stored only after ReadVerifiedFeed returns, so bytes that fail to parse are
            // never cached; a 304 (NotModified) response leaves the stored copy as it was.
            if (downloaded != null && !downloaded.NotModified) StoreFeed("latest", feedData, downloaded);   // keep the bytes that produced this verdict
            Trace("Update manifest checked in " + manifestTime.ElapsedMilliseconds + " ms; files=" + feed.Files.Length);
            // Forced and self-heal runs get no install record, so they can never take the
            // committed-record shortcut.
            FastInstallRecord active = force || healCheck ? null : await Task.Run(ReadInstallRecord); // disk read/parse off the UI thread
            // Files left pending by an earlier update lose their cached stamps
            // and are repaired in this run.
            HashSet<string> forced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each staged file loses its stamp and is added to forced, so RunFiles handles it
            // again. An exception for one path is swallowed so the remaining files still get
            // queued.
            foreach (PendingFile file in staged.Files)
            {
                try
                {
                    Verified.Remove(Target(file.Path));
                    forced.Add(file.Path);
                }
                catch
                {
                }
            }
            // When the signed revision and manifest both match the committed
            // install record and the client executables are present, a normal
            // background check finishes without the verification scan. CHECK
            // FILES still hashes every file.
            if (!force && !fullVerifyDue && !stagedDue && !healCheck && !host.Developer && active != null
                && active.Revision == feed.Revision && active.Manifest == VerifiedEnvelopeHash
                && File.Exists(Target("main.exe")) && File.Exists(Target("1 - Start Game.exe")))
            {
                // No install record is written here because the existing one already matches this
                // revision and envelope hash.
                host.SaveRevision(feed.Revision);
                stateRevision = feed.Revision;
                Current = feed;
                SaveReadyTicket();
                await Task.Run(() => SavePins(feed.Revision, VerifiedEnvelopeHash, feed.Files));
                return Ready("Published update unchanged", feed.Revision, feed, total, "Latest client update installed. CHECK FILES performs a full repair scan.", 0);
            }
            // HandleDeveloper decides whether the shared client counts as current. A false result
            // returns NotReady without saving the revision. Pins are not saved on this path.
            if (host.Developer)
            {
                Report("Developer client", "Automatic updates are disabled in developer mode.", 100, false);
                if (!await host.HandleDeveloper(feed))
                    return Done(UpdateStatus.NotReady, "developer", total);
                host.SaveRevision(feed.Revision);
                stateRevision = feed.Revision;
                Current = feed;
                SaveReadyTicket();
                return Ready("Shared client current", feed.Revision, feed, total, "Latest client update installed; local development edits preserved.", 0);
            }
            Report("Checking game files", force ? "Full repair scan of the installed client." : "Checking update against the last verified install.", 0, false);
            // The forced set carries the previously pending paths, so RunFiles repairs them even
            // when cached stamps would skip them.
            SyncOutcome outcome = await RunFiles(feed.Files, force, true, forced);
            if (outcome.WaitingForGame)
            {
                // Remember the revision so repeated ticks wait without
                // re-downloading while a client still runs.
                if (host.GameRunning()) waitingManifest = ClientPaths.NormalizeHex(VerifiedEnvelopeHash);
                return Done(UpdateStatus.WaitingForGame, "full-wait", total, "Close all game clients to install the required update. It continues automatically.");
            }
            // Mode text: force gives full repair, a delta fallback reason is added in parentheses,
            // and otherwise it is plain "Ready to play".
            return await Finish(feed.Revision, feed, VerifiedEnvelopeHash, outcome, true, force ? "Ready to play (full repair)" : deltaFallback != null ? "Ready to play (full scan; " + deltaFallback + ")" : "Ready to play", total);
        }

        /// <summary>
        /// Commits a sync outcome. The host revision and in-memory state change first. The install
        /// record, pending list and pins are then written on a worker thread, with pins only when
        /// the feed lists files. full also records the full-verify time. Callers in this file pass
        /// true.
        /// </summary>
        private async Task<UpdateResult> Finish(long revision, Feed feed, string envelopeHash, SyncOutcome outcome, bool full, string mode, Stopwatch clock)
        {
            host.SaveRevision(revision);
            stateRevision = revision; Current = feed;
            VerifiedEnvelopeHash = envelopeHash;
            await Task.Run(() =>
            {
                SaveInstallRecord(revision);
                SavePending(revision, outcome.Pending);
                if (feed != null && feed.Files != null && feed.Files.Length > 0) SavePins(revision, envelopeHash, feed.Files);
            });
            if (full) SaveFullVerify(revision);
            string note;
            // A ready ticket is kept only when nothing is pending. Otherwise it is deleted, so no
            // ticket outlives a partial install.
            if (outcome.Pending.Count == 0)
            {
                SaveReadyTicket();
                note = "Your client is up to date. PLAY opens a new client each time.";
            }
            else
            {
                DeleteReadyTicket();
                // The text names at most two paths. Example: pending a, b and c give "3 file(s)
                // pending (in use: a, b, ...)".
                note = "Update completed with " + outcome.Pending.Count + " file(s) pending (in use: " + string.Join(", ", outcome.Pending.Take(2).Select(p => p.Path).ToArray()) + (outcome.Pending.Count > 2 ? ", ..." : "") + "). They finish automatically on the next start.";
            }
            // Any pending file that is locked or failed to write turns the status from Ready into
            // Retry. The detail then lists every such file, not just two, and replaces the note.
            bool lockBlocked = outcome.Pending.Any(p => LockedOrWriteFailed(p));
            UpdateResult result = Ready(mode, revision, feed, clock, note, outcome.Pending.Count);
            result.Changed = outcome.Changes; result.Healed = outcome.Healed;
            if (lockBlocked)
            {
                result.Status = UpdateStatus.Retry;
                result.Detail = "A required game file is in use (" + string.Join(", ", outcome.Pending.Where(p => LockedOrWriteFailed(p)).Select(p => p.Path).ToArray()) + "). Close the program using it; the update retries automatically.";
            }
            // One summary line per commit, with the counters from RunFiles and the total elapsed
            // time.
            Trace("Sync result mode=" + mode + " revision=" + revision + " changes=" + outcome.Changes + " applied=" + outcome.Applied + " healed=" + outcome.Healed + " alreadyCurrent=" + outcome.AlreadyCurrent + " pending=" + outcome.Pending.Count + " rounds=" + outcome.Rounds + " ms=" + clock.ElapsedMilliseconds);
            return result;
        }
    }
}
