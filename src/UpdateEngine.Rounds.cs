/*
 * Updates client files in rounds and repairs them until they verify. RunFiles calls RunRound in a
 * loop and then runs PostVerify on a worker thread over that round's work. Any paths that still
 * mismatch are forced into another round, until verification comes back empty or MaxRepairRounds
 * is reached, and then they are deferred. Each RunRound scans entries against cached stamps in
 * Verified and file hashes, downloads each distinct hash once through an eight-slot gate, rechecks
 * changes and writes a journal, then applies them with backups, restoring the journal if the apply
 * fails. The scope objects carry state shared between the resumable MoveNext methods and the
 * delegates they hand to worker threads. The deferred dictionary and the SyncOutcome accumulate
 * across all rounds, and a running game makes a round stop and report waiting instead of failing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MivaBex
{
    public sealed partial class UpdateEngine
    {
        private partial struct RunFilesMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Resumes by state. State 0 continues after the RunRound await and state 1 after the
            /// verify await. Any other value (-1 at start) builds the scopes and enters the loop.
            /// An await that is not already complete saves its awaiter, sets state, registers this
            /// machine as the continuation, and returns with runFinally false, so finally blocks do
            /// not run while suspended.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                Entry entry;
                // runFinally is true while the method runs and false just before a suspension, so
                // the enumerator finally blocks only dispose on a real exit.
                bool runFinally;
                SyncOutcome result;
                try
                {
                    runFinally = true;
                    switch (state)
                    {
                        case 0: goto L1;
                        case 1: goto L3;
                    }

                    // FilesScope holds the run's settings in a heap object so
                    // RepairScope.VerifyWork, running on a worker thread, sees the current work
                    // list and force flag.
                    files = new UpdateEngine.FilesScope();
                    files.entries = entries;
                    files.force = force;
                    files.fullVerify = fullVerify;
                    files.engine = engine;
                    outcome = new SyncOutcome();
                    // deferred maps a client path to its PendingFile without regard to case. Scan
                    // skips any path already in it, and its values become outcome.Pending at the
                    // end.
                    files.deferred = new Dictionary<string, PendingFile>(StringComparer.OrdinalIgnoreCase);
                    // The first round works on the full entry list with the caller's force flag;
                    // later rounds replace work with only the mismatched entries.
                    files.work = files.entries;
                    HashSet<string> seed = forced;
                    if (seed == null)
                    {
                        seed = new HashSet<string>();
                    }

                    // forcedPaths is a private, case-insensitive copy, so adding repair paths
                    // never changes the caller's set; a null argument starts it empty.
                    forcedPaths = new HashSet<string>(seed, StringComparer.OrdinalIgnoreCase);
                    verifyWork = null;
                    repair = new UpdateEngine.RepairScope();
                    repair.files = files;
                    // Rounds are numbered from 1; outcome.Rounds is set to the current number at
                    // the top of each loop pass.
                    repair.round = 1;
                    // Jumps to L9, whose only step goes to L0, the top of the round loop.
                    goto L9;
                    L0:
                    outcome.Rounds = repair.round;
                    // RunRound completes with true only when the round stopped to wait for the
                    // game to close.
                    System.Runtime.CompilerServices.TaskAwaiter<bool> roundAwaiter = engine.RunRound(files.work, files.force, forcedPaths, files.deferred, outcome).GetAwaiter();
                    if (roundAwaiter.IsCompleted)
                    {
                        goto L2;
                    }

                    // State 0 tells the next MoveNext to resume at L1 with the saved round
                    // awaiter.
                    state = 0;
                    pendingRound = roundAwaiter;
                    builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<bool>, UpdateEngine.RunFilesMachine>(ref roundAwaiter, ref this);
                    runFinally = false;
                    return;
                    L1:
                    roundAwaiter = pendingRound;
                    pendingRound = default(System.Runtime.CompilerServices.TaskAwaiter<bool>);
                    state = -1;
                    L2:
                    finished = roundAwaiter.GetResult();
                    roundAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<bool>);
                    // A waiting round ends the run at once: there is no verification, and
                    // outcome.Pending is not filled from deferred.
                    if (finished)
                    {
                        result = outcome;
                        goto L11;
                    }

                    // The delegate is created once and reused; it reads repair.files on every
                    // call, so each verification sees the work and force of the round just run.
                    if (verifyWork == null) verifyWork = new Func<List<Entry>>(repair.VerifyWork);
                    // Verification runs on a worker thread and yields the entries whose files
                    // still differ from the manifest.
                    System.Runtime.CompilerServices.TaskAwaiter<List<Entry>> checkAwaiter = Task.Run(verifyWork).GetAwaiter();
                    if (checkAwaiter.IsCompleted)
                    {
                        goto L4;
                    }

                    state = 1;
                    pendingCheck = checkAwaiter;
                    builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<List<Entry>>, UpdateEngine.RunFilesMachine>(ref checkAwaiter, ref this);
                    runFinally = false;
                    return;
                    L3:
                    checkAwaiter = pendingCheck;
                    pendingCheck = default(System.Runtime.CompilerServices.TaskAwaiter<List<Entry>>);
                    state = -1;
                    L4:
                    mismatched = checkAwaiter.GetResult();
                    checkAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<List<Entry>>);
                    // An empty mismatch list means the round verified cleanly, and the run
                    // finishes at L10.
                    if (mismatched.Count == 0) goto L10;
                    List<Entry>.Enumerator enumerator;
                    // At the cap each mismatched entry not already deferred is pended with the
                    // round count in its reason; an existing deferral keeps its earlier reason.
                    // For example, with round 3 at a cap of 3, the reason reads "still changing
                    // after 3 repair rounds".
                    if (repair.round >= UpdateEngine.MaxRepairRounds)
                    {
                        enumerator = mismatched.GetEnumerator();
                        try
                        {
                            while (enumerator.MoveNext())
                            {
                                entry = enumerator.Current;
                                if (!files.deferred.ContainsKey(entry.Path)) files.deferred[entry.Path] = engine.Pend(entry, "still changing after " + repair.round + " repair rounds");
                            }
                        }
                        finally
                        {
                            if (runFinally) enumerator.Dispose();
                        }

                        engine.Trace("H5 repair rounds exhausted; pending=" + mismatched.Count);
                        goto L10;
                    }

                    // The trace names the count, the number of the round about to start and at
                    // most five paths; for seven mismatches after round 1 it reads "...found 7
                    // mismatching file(s); repair round 2: " followed by the first five paths.
                    object[] parts = new object[6];
                    parts[0] = "H5 post-install verification found ";
                    parts[1] = mismatched.Count;
                    parts[2] = " mismatching file(s); repair round ";
                    parts[3] = (repair.round + 1);
                    parts[4] = ": ";
                    // The path selector is cached in a static field on first use and reused by
                    // later calls.
                    if (UpdateEngine.entryPath == null) UpdateEngine.entryPath = new Func<Entry, string>((Entry x) => x.Path);
                    parts[5] = string.Join(", ", System.Linq.Enumerable.Select<Entry, string>(System.Linq.Enumerable.Take<Entry>(mismatched, 5), UpdateEngine.entryPath));
                    engine.Trace(string.Concat(parts));
                    enumerator = mismatched.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            entry = enumerator.Current;
                            // Dropping the Verified stamp and adding the path to forcedPaths makes
                            // the next Scan hash this file from disk instead of trusting the
                            // cached stamp.
                            engine.Verified.Remove(engine.Target(entry.Path));
                            forcedPaths.Add(entry.Path);
                        }
                    }
                    finally
                    {
                        if (runFinally) enumerator.Dispose();
                    }

                    // The next round covers only the mismatched entries with force off;
                    // forcedPaths still makes those paths be hashed.
                    files.work = mismatched;
                    files.force = false;
                    repair.round++;
                    L9: goto L0;
                    L10:
                    outcome.Pending = Enumerable.ToList(files.deferred.Values);
                    result = outcome;
                }
                catch (Exception ex)
                {
                    // Any exception from a round, the verification or the bookkeeping faults the
                    // returned task; state -2 marks the machine finished.
                    state = -2;
                    builder.SetException(ex);
                    return;
                }

                L11: ;
                state = -2;
                builder.SetResult(result);
            }

            /// <summary>
            /// Forwards to the builder, as the async pattern requires.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private partial struct RunFilesMachine
        {
            /// <summary>
            /// -1 while running or before start, 0 or 1 while suspended at the round or verify
            /// await, -2 once finished.
            /// </summary>
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<SyncOutcome> builder;
            public UpdateEngine engine;
            public IList<Entry> entries;
            public bool force;
            public bool fullVerify;
            public HashSet<string> forced;
            public SyncOutcome outcome;
            /// <summary>
            /// One set shared by every RunRound of this run; it only grows as repair rounds add
            /// paths.
            /// </summary>
            public HashSet<string> forcedPaths;
            /// <summary>
            /// Result of the latest RunRound; true means the round stopped to wait for the game.
            /// </summary>
            public bool finished;
            /// <summary>
            /// Entries from the latest verification, reused as the next round's work when repairs
            /// continue.
            /// </summary>
            public List<Entry> mismatched;
            public Func<List<Entry>> verifyWork;
            public UpdateEngine.RepairScope repair;
            public UpdateEngine.FilesScope files;
            /// <summary>
            /// Awaiters kept across a suspension and reset to default after resuming.
            /// </summary>
            private System.Runtime.CompilerServices.TaskAwaiter<bool> pendingRound;
            private System.Runtime.CompilerServices.TaskAwaiter<List<Entry>> pendingCheck;
        }

        /// <summary>
        /// Heap state for one RunFiles call; work and force change between rounds and are read by
        /// VerifyWork on a worker thread.
        /// </summary>
        private sealed class FilesScope
        {
            public UpdateEngine engine;
            public Dictionary<string, PendingFile> deferred;
            public IList<Entry> entries;
            public bool force;
            public bool fullVerify;
            public IList<Entry> work;

            public FilesScope()
            {
            }
        }

        /// <summary>
        /// Ties the current round number to the shared FilesScope so verification reads the live
        /// work list.
        /// </summary>
        private sealed class RepairScope
        {
            public UpdateEngine.FilesScope files;
            public int round;

            public RepairScope()
            {
            }

            // The check after a round covers only that round's work, with the round's force.
            public List<Entry> VerifyWork() => files.engine.PostVerify(files.work, files.force, files.deferred);
        }

        /// <summary>
        /// Shared path selector used for the mismatch trace line; assigned lazily by RunFiles.
        /// </summary>
        private static Func<Entry, string> entryPath;

        /// <summary>
        /// Starts the machine on the calling thread, where it runs until its first incomplete
        /// await, and returns the task that completes with the SyncOutcome.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(UpdateEngine.RunFilesMachine))]
        private Task<SyncOutcome> RunFiles(IList<Entry> entries, bool force, bool fullVerify, HashSet<string> forced)
        {
            UpdateEngine.RunFilesMachine machine = default;
            machine.engine = this;
            machine.entries = entries;
            machine.force = force;
            machine.fullVerify = fullVerify;
            machine.forced = forced;
            machine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<SyncOutcome>.Create();
            machine.state = -1;
            machine.builder.Start<RunFilesMachine>(ref machine);
            return machine.builder.Task;
        }

        /// <summary>
        /// Per-round download state: the gate limits concurrency, install receives the completion
        /// count, and round supplies the engine.
        /// </summary>
        private sealed class DownloadScope
        {
            public UpdateEngine.InstallScope install;
            public UpdateEngine.RoundScope round;
            public SemaphoreSlim gate;
            public DownloadScope()
            {
            }

            /// <summary>
            /// Waits for a gate slot, awaits DownloadFile, counts the file in install.done on
            /// success and releases the slot afterwards; a failing download faults the returned
            /// task.
            /// </summary>
            [System.Diagnostics.DebuggerStepThrough]
            [System.Runtime.CompilerServices.AsyncStateMachine(typeof(UpdateEngine.DownloadScope.DownloadMachine))]
            public Task Download(Entry entry)
            {
                UpdateEngine.DownloadScope.DownloadMachine machine = default;
                machine.scope = this;
                machine.entry = entry;
                machine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                machine.state = -1;
                machine.builder.Start<DownloadMachine>(ref machine);
                return machine.builder.Task;
            }

            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
            internal struct DownloadMachine : System.Runtime.CompilerServices.IAsyncStateMachine
            {
                public int state;
                public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;
                public UpdateEngine.DownloadScope scope;
                public Entry entry;
                private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;
                private object boxed;
                /// <summary>
                /// State 0 resumes after the gate wait by falling out of the switch; state 1
                /// resumes inside the try after the download await.
                /// </summary>
                void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
                {
                    try
                    {
                        bool runFinally = true;
                        System.Runtime.CompilerServices.TaskAwaiter awaiter;
                        switch (state)
                        {
                            case 0: break;
                            case 1: goto L1;
                            default:
                                // The slot is awaited outside the try, so Release only runs once a
                                // slot has been acquired.
                                awaiter = scope.gate.WaitAsync().GetAwaiter();
                                if (awaiter.IsCompleted)
                                {
                                    goto L0;
                                }

                                state = 0;
                                pendingAwaiter = awaiter;
                                builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, UpdateEngine.DownloadScope.DownloadMachine>(ref awaiter, ref this);
                                runFinally = false;
                                return;
                        }

                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = -1;
                        L0:
                        awaiter.GetResult();
                        awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        L1:
                        try
                        {
                            // Resuming from the download await re-enters the try, so the finally
                            // still releases the slot for the whole download.
                            if (state == 1) goto L2;
                            awaiter = scope.round.engine.DownloadFile(entry).GetAwaiter();
                            if (awaiter.IsCompleted)
                            {
                                goto L3;
                            }

                            state = 1;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, UpdateEngine.DownloadScope.DownloadMachine>(ref awaiter, ref this);
                            runFinally = false;
                            return;
                            L2:
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            state = -1;
                            L3:
                            awaiter.GetResult();
                            awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            // Only completed downloads are counted; ReportDownload reads this
                            // counter from the timer thread.
                            Interlocked.Increment(ref scope.install.done);
                        }
                        finally
                        {
                            if (runFinally)
                            {
                                // The slot is released whether DownloadFile finished or threw, but
                                // not on suspension, while the download still holds it.
                                scope.gate.Release();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        state = -2;
                        builder.SetException(ex);
                        return;
                    }

                    state = -2;
                    builder.SetResult();
                }

                [System.Diagnostics.DebuggerHidden]
                void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private partial struct RunRoundMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool> builder;
            public UpdateEngine engine;
            public IList<Entry> entries;
            public bool force;
            public HashSet<string> forced;
            public Dictionary<string, PendingFile> deferred;
            public SyncOutcome outcome;
            public HashSet<string> seenHashes;
            public Timer reporter;
            public Task[] downloads;
            public Func<Entry, Task> download;
            public UpdateEngine.DownloadScope downloadScope;
            /// <summary>
            /// Exception from ApplyChanges or RestoreJournal; null when the apply succeeded.
            /// </summary>
            public Exception failure;
            /// <summary>
            /// Result of the round: true only when a running game stopped it.
            /// </summary>
            public bool waiting;
            public TimerCallback reportTick;
            public Action scan;
            public UpdateEngine.InstallScope install;
            public Journal journal;
            public Action recheck;
            public UpdateEngine.RoundScope round;
            private System.Runtime.CompilerServices.TaskAwaiter pendingAwaiter;
            private object boxed;
        }

        private partial struct RunRoundMachine
        {
            /// <summary>
            /// State 0 resumes after the scan. States 1 to 4 jump to L2 inside the outer try and
            /// from there to the matching inner label, so the finally that drops an empty backup
            /// folder covers every step from download to restore.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                try
                {
                    bool runFinally = true;
                    System.Runtime.CompilerServices.TaskAwaiter awaiter;
                    string partial;
                    long resumed;
                    switch (state)
                    {
                        case 0: goto L0;
                        case 1:
                        case 2:
                        case 3:
                        case 4: goto L2;
                    }

                    // waiting stays false unless a game check or a game-start failure sets it.
                    waiting = false;
                    round = new UpdateEngine.RoundScope();
                    round.engine = engine;
                    round.entries = entries;
                    round.force = force;
                    round.forced = forced;
                    round.deferred = deferred;
                    round.outcome = outcome;
                    // changes collects entries that need new content, and snapshots records the
                    // before and after hashes for each of them.
                    round.changes = new List<Entry>();
                    // Snapshots are keyed without regard to case, like the deferred and forced sets.
                    round.snapshots = new Dictionary<string, Change>(StringComparer.OrdinalIgnoreCase);
                    // The scan reads and hashes files, so it runs on a worker thread.
                    scan = new Action(round.Scan);
                    // Scan touches disk and hashes files; the machine awaits it without blocking
                    // its caller.
                    awaiter = Task.Run(scan).GetAwaiter();
                    if (awaiter.IsCompleted)
                    {
                        goto L1;
                    }

                    state = 0;
                    pendingAwaiter = awaiter;
                    builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, UpdateEngine.RunRoundMachine>(ref awaiter, ref this);
                    runFinally = false;
                    return;
                    L0:
                    awaiter = pendingAwaiter;
                    pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                    state = -1;
                    L1:
                    awaiter.GetResult();
                    awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                    // Nothing to change ends the round, and the caller verifies.
                    if (round.changes.Count == 0) goto L20;
                    // Changes are counted before the game check, so they appear in the outcome
                    // even when the round ends waiting.
                    outcome.Changes += round.changes.Count;
                    if (engine.host.GameRunning())
                    {
                        // Files of a live client are never rewritten: the update waits for the
                        // game to close.
                        outcome.WaitingForGame = true;
                        waiting = true;
                        goto L20;
                    }

                    // The free-space check covers every change and runs before the backup folder
                    // is created.
                    round.CheckFreeSpace();
                    // The backup folder sits under the client root and is named with a
                    // yyyyMMdd-HHmmss UTC stamp, a dash and the first eight hex digits of a new
                    // Guid, so two rounds in the same second get distinct folders.
                    round.folder = Path.Combine(engine.root, ".mivabex-player", "backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    ClientPaths.NoLinks(round.folder);
                    Directory.CreateDirectory(round.folder);
                    // The journal records root, backup folder and a fresh Id; ProgressWriter tags
                    // its records with the same Id.
                    journal = new Journal();
                    journal.Root = engine.root;
                    journal.Folder = round.folder;
                    journal.Id = Guid.NewGuid().ToString("N");
                    round.journal = journal;
                    L2:
                    try
                    {
                        // Resumption inside the outer try: 1 is the downloads, 2 the recheck, 3
                        // the apply and 4 the restore.
                        switch (state)
                        {
                            case 1: goto L3;
                            case 2: goto L6;
                            case 3: goto L8;
                            case 4: goto L11;
                        }

                        install = new UpdateEngine.InstallScope();
                        install.round = round;
                        // unique holds the first entry for each hash; toApply is filled by Recheck
                        // and consumed by ApplyChanges.
                        install.unique = new List<Entry>();
                        install.toApply = new List<Entry>();
                        // Each distinct remote object downloads once; the first entry with a hash
                        // stands for every path that shares it.
                        seenHashes = new HashSet<string>(StringComparer.Ordinal);
                        foreach (Entry candidate in round.changes)
                        {
                            // For example, three changes where two paths share hash H give two
                            // unique entries, so H downloads once.
                            if (seenHashes.Add(candidate.Hash)) install.unique.Add(candidate);
                        }

                        // The byte counters restart for each round; the total is the sum of unique
                        // sizes, not of all changed paths.
                        Interlocked.Exchange(ref engine.bytesDone, 0L);
                        long totalBytes = 0L;
                        foreach (Entry item in install.unique) totalBytes += item.Size;
                        Interlocked.Exchange(ref engine.bytesTotal, totalBytes);
                        foreach (Entry item in install.unique)
                        {
                            // Bytes of a download left over from an earlier run count toward
                            // progress. A leftover longer than the file is not counted, and an
                            // error while probing it is ignored.
                            try
                            {
                                partial = engine.PartPath(item);
                                if (File.Exists(partial))
                                {
                                    resumed = new FileInfo(partial).Length;
                                    // For example, a 40-byte part for a 100-byte object adds 40 to
                                    // bytesDone; a 150-byte part adds nothing.
                                    if (resumed <= item.Size) Interlocked.Add(ref engine.bytesDone, resumed);
                                }
                            }
                            catch
                            {
                            }
                        }

                        // speedClock measures this round's download time for SpeedLine.
                        engine.speedClock.Restart();
                        // ReportDownload reports every 500 ms, starting 500 ms in.
                        reportTick = new TimerCallback(install.ReportDownload);
                        reporter = new Timer(reportTick, null, 500, 500);
                        downloadScope = new UpdateEngine.DownloadScope();
                        downloadScope.install = install;
                        downloadScope.round = round;
                        // At most eight downloads run at once.
                        downloadScope.gate = new SemaphoreSlim(8);
                        L3:
                        try
                        {
                            if (state == 1) goto L4;
                            download = new Func<Entry, Task>(downloadScope.Download);
                            // ToArray starts every Download at once, and the gate holds all but
                            // eight waiting; WhenAll completes after all have finished and faults
                            // if any failed.
                            downloads = Enumerable.ToArray(Enumerable.Select(install.unique, download));
                            awaiter = Task.WhenAll(downloads).GetAwaiter();
                            if (awaiter.IsCompleted)
                            {
                                goto L5;
                            }

                            state = 1;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, UpdateEngine.RunRoundMachine>(ref awaiter, ref this);
                            runFinally = false;
                            return;
                            L4:
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            state = -1;
                            L5:
                            awaiter.GetResult();
                            awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        }
                        finally
                        {
                            if (runFinally)
                            {
                                // The timer and gate are disposed after all downloads have ended,
                                // successfully or not, but not during suspension.
                                reporter.Dispose();
                                downloadScope.gate.Dispose();
                            }
                        }

                        engine.speedClock.Stop();
                        engine.Trace("Downloaded " + install.unique.Count + " object(s): " + engine.SpeedLine());
                        // A game started while the objects were downloading waits; the parts stay
                        // for a later run.
                        if (engine.host.GameRunning())
                        {
                            outcome.WaitingForGame = true;
                            waiting = true;
                            goto L20;
                        }

                        // Developer mode aborts the round before any file is rewritten; the
                        // finally drops the empty backup folder and the task faults.
                        if (engine.host.Developer) throw new Exception("Developer sync was enabled. Updates are now owned by Shared Client Launcher.");
                        // Downloads fill the bar up to 85; the recheck and the apply use the range
                        // from 85 up.
                        engine.Report("Preparing game update", "Rechecking changed files before installation. Your account remains available.", 85, false);
                        // Recheck checks every change again and writes the journal, on a worker thread.
                        recheck = new Action(install.Recheck);
                        awaiter = Task.Run(recheck).GetAwaiter();
                        if (awaiter.IsCompleted)
                        {
                            goto L7;
                        }

                        state = 2;
                        pendingAwaiter = awaiter;
                        builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, UpdateEngine.RunRoundMachine>(ref awaiter, ref this);
                        runFinally = false;
                        return;
                        L6:
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = -1;
                        L7:
                        awaiter.GetResult();
                        awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        // When nothing passed the recheck, nothing is applied.
                        if (install.toApply.Count == 0) goto L20;
                        failure = null;
                        L8:
                        try
                        {
                            if (state == 3) goto L9;
                            // ApplyChanges writes files synchronously, so it runs on a worker
                            // thread.
                            awaiter = Task.Run(new Action(install.ApplyChanges)).GetAwaiter();
                            if (awaiter.IsCompleted)
                            {
                                goto L10;
                            }

                            state = 3;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, UpdateEngine.RunRoundMachine>(ref awaiter, ref this);
                            runFinally = false;
                            return;
                            L9:
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            state = -1;
                            L10:
                            awaiter.GetResult();
                            awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        }
                        catch (GameStartedException ex)
                        {
                            failure = ex;
                            // A game start is recorded but not traced as an error; after the
                            // restore it turns the round into waiting.
                            engine.Trace("Apply stopped: " + ex.Message);
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                            // Any other apply failure is kept and rethrown after the previous
                            // files are restored.
                            engine.Trace("Apply failed: " + ex.GetType().Name + ": " + ex.Message);
                        }

                        // Only a completed apply prunes backups; after a failure the current
                        // backups remain for the restore.
                        if (failure == null)
                        {
                            // The apply finished: older rollback sets are pruned.
                            engine.PruneBackups();
                            goto L20;
                        }

                        L11:
                        try
                        {
                            if (state == 4) goto L12;
                            // The previous files are restored before anything else, since a game may
                            // be about to start on the half-updated client.
                            awaiter = Task.Run(new Action(engine.RestoreJournal)).GetAwaiter();
                            if (awaiter.IsCompleted)
                            {
                                goto L13;
                            }

                            state = 4;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, UpdateEngine.RunRoundMachine>(ref awaiter, ref this);
                            runFinally = false;
                            return;
                            L12:
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                            state = -1;
                            L13:
                            awaiter.GetResult();
                            awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        }
                        catch (GameStartedException ex)
                        {
                            // RestoreJournal refuses while a game runs; the journal stays and the
                            // next check restores it once the game has closed.
                            failure = ex;
                            engine.Trace("Restore postponed: " + ex.Message);
                        }

                        if (failure is GameStartedException)
                        {
                            // A live client is never overwritten: the update waits, it is not
                            // reported as a failure.
                            outcome.WaitingForGame = true;
                            waiting = true;
                            goto L20;
                        }

                        // The original stack trace is kept when the failure is rethrown after the
                        // restore.
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                    }
                    finally
                    {
                        // Empty rollback folders must not accumulate.
                        if (runFinally) engine.DropIfNoBackups(round.folder);
                    }
                }
                catch (Exception ex)
                {
                    state = -2;
                    builder.SetException(ex);
                    return;
                }

                // Normal completions (no changes, nothing to apply, a successful apply) return
                // false; the game cases return true.
                L20: ;
                state = -2;
                builder.SetResult(waiting);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) => builder.SetStateMachine(stateMachine);
        }

        /// <summary>
        /// Starts the round machine on the calling thread and returns a task that is true when the
        /// round stopped for the game and faults on any other failure.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(UpdateEngine.RunRoundMachine))]
        private Task<bool> RunRound(IList<Entry> entries, bool force, HashSet<string> forced, Dictionary<string, PendingFile> deferred, SyncOutcome outcome)
        {
            UpdateEngine.RunRoundMachine machine = default;
            machine.engine = this;
            machine.entries = entries;
            machine.force = force;
            machine.forced = forced;
            machine.deferred = deferred;
            machine.outcome = outcome;
            machine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
            machine.state = -1;
            machine.builder.Start<RunRoundMachine>(ref machine);
            return machine.builder.Task;
        }

        /// <summary>
        /// Round data shared between RunRoundMachine and the worker-thread Scan, Recheck and
        /// ApplyChanges; snapshots and journal must be filled before ApplyChanges runs.
        /// </summary>
        private sealed class RoundScope
        {
            public List<Entry> changes;
            /// <summary>
            /// Keyed by entry path; Recheck indexes it by each changed path, so every entry added
            /// to changes needs a snapshot.
            /// </summary>
            public Dictionary<string, Change> snapshots;
            public string folder;
            public Journal journal;
            public UpdateEngine engine;
            public IList<Entry> entries;
            public bool force;
            public HashSet<string> forced;
            public Dictionary<string, PendingFile> deferred;
            public SyncOutcome outcome;

            public RoundScope()
            {
            }

            /// <summary>
            /// Makes two passes. The first classifies each entry as trusted from its cached stamp,
            /// changed without hashing, or queued for hashing. The second hashes the queue in
            /// parallel, refreshes Verified and adds entries whose content differs. Transient hash
            /// errors defer a path, and any other error ends the scan.
            /// </summary>
            public void Scan()
            {
                int scanned, reused, hashed, touched, stale;
                Stopwatch clock;
                List<Entry> toHash;
                Entry entry;
                string target;
                FileStamp stamp;
                bool isForced;
                FileInfo info;
                RoundScope.HashScope hashing = new RoundScope.HashScope();
                hashing.owner = this;
                scanned = 0;
                reused = 0;
                hashed = 0;
                touched = 0;
                stale = 0;
                clock = Stopwatch.StartNew();
                toHash = new List<Entry>();
                foreach (Entry item in entries)
                {
                    entry = item;
                    scanned++;
                    // User-local paths and paths deferred earlier in the run are counted as
                    // scanned but never checked or changed.
                    if (!ClientPaths.IsUserLocalPath(entry.Path) && !deferred.ContainsKey(entry.Path))
                    {
                        target = engine.ScanTarget(entry.Path);
                        isForced = forced.Contains(entry.Path);
                        // Fast path: with no force and no forcing for this path, a cached stamp
                        // with a valid hash matching the entry's hash and size is trusted without
                        // touching the disk, and no snapshot is made.
                        if (!force && !isForced && engine.Verified.TryGetValue(target, out stamp) && stamp != null && ClientPaths.ValidHash(stamp.Hash) && stamp.Hash == entry.Hash && stamp.Size == entry.Size)
                        {
                            reused++;
                            // Trusted entries report at most every 250 ms and always on the last
                            // entry; progress is capped at 99, so 500 of 1000 shows 50.
                            if (clock.ElapsedMilliseconds >= 250L || scanned == entries.Count)
                            {
                                engine.Report("Checking update", reused.ToString("N0") + " trusted · " + changes.Count.ToString("N0") + " to update · CHECK FILES = full repair", Math.Min(99, (int)(100L * scanned / Math.Max(1, entries.Count))), false);
                                clock.Restart();
                            }
                        }
                        else
                        {
                            touched++;
                            // A missing target is a change with Existed false and no before-hash.
                            if (!File.Exists(target))
                            {
                                snapshots[entry.Path] = new Change { Path = entry.Path, Existed = false, Before = null, After = entry.Hash };
                                changes.Add(entry);
                            }
                            else if (force || isForced)
                            {
                                // Forced and forced-path files are always hashed, whatever the
                                // cached stamp says.
                                toHash.Add(entry);
                            }
                            else if (engine.Verified.TryGetValue(target, out stamp) && stamp != null && ClientPaths.ValidHash(stamp.Hash))
                            {
                                info = new FileInfo(target);
                                // The cached stamp stands for the file only while the length and
                                // write-time ticks both still match the disk.
                                if (info.Length == stamp.Size && info.LastWriteTimeUtc.Ticks == stamp.Modified)
                                {
                                    snapshots[entry.Path] = new Change { Path = entry.Path, Existed = true, Before = stamp.Hash, After = entry.Hash };
                                    if (stamp.Hash != entry.Hash || stamp.Size != entry.Size) changes.Add(entry); else toHash.Add(entry);
                                }
                                else
                                {
                                    // A stale stamp is dropped and counted as healed, and the file
                                    // is hashed again.
                                    stale++;
                                    engine.Verified.Remove(target);
                                    toHash.Add(entry);
                                }
                            }
                            else
                            {
                                info = new FileInfo(target);
                                // Without a usable stamp, a size difference alone marks a change;
                                // Before stays null because the old content was not hashed.
                                if (info.Length != entry.Size)
                                {
                                    snapshots[entry.Path] = new Change { Path = entry.Path, Existed = true, Before = null, After = entry.Hash };
                                    changes.Add(entry);
                                }
                                else toHash.Add(entry);
                            }
                            // Disk checks report at most every 200 ms; a forced check shows
                            // "scanned / total", for example "1,200 / 5,000".
                            if (clock.ElapsedMilliseconds >= 200L || scanned == entries.Count)
                            {
                                engine.Report(force ? "Checking game files" : "Checking update", force ? scanned.ToString("N0") + " / " + entries.Count.ToString("N0") : touched.ToString("N0") + " checked · " + changes.Count.ToString("N0") + " to update · " + reused.ToString("N0") + " trusted", (int)(100L * scanned / Math.Max(1, entries.Count)), false);
                                clock.Restart();
                            }
                        }
                    }
                }
                // Concurrent maps let HashOne run on many threads; each path lands in either the
                // results or the deferrals.
                hashing.hashResults = new ConcurrentDictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
                hashing.hashDeferred = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                hashing.hashErrors = new ConcurrentQueue<Exception>();
                ParallelOptions options = new ParallelOptions();
                // At least two workers, otherwise one per processor.
                options.MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount);
                Parallel.ForEach(toHash, options, new Action<Entry>(hashing.HashOne));
                // Only the first queued error is rethrown, after all hashing has finished;
                // Verified and changes are then left without this pass's results.
                if (hashing.hashErrors.TryDequeue(out var error)) throw error;
                foreach (Entry item in toHash)
                {
                    entry = item;
                    if (hashing.hashDeferred.TryGetValue(entry.Path, out string reason))
                    {
                        // A file busy while hashing is deferred for the rest of the run with the
                        // error message as its reason.
                        deferred[entry.Path] = engine.Pend(entry, "busy while checking: " + reason);
                    }
                    else
                    {
                        // Every queued path not deferred must have a hash result, otherwise the
                        // scan throws.
                        if (!hashing.hashResults.TryGetValue(entry.Path, out FileStamp fresh)) throw new Exception("Hash result missing: " + entry.Path);
                        // The fresh stamp is cached under the scan target, so the next scan can
                        // take the fast path.
                        engine.Verified[engine.ScanTarget(entry.Path)] = fresh;
                        hashed++;
                        // The snapshot's Before is the hash just read from disk; matching files
                        // get a snapshot but are not added to changes.
                        snapshots[entry.Path] = new Change { Path = entry.Path, Existed = true, Before = fresh.Hash, After = entry.Hash };
                        if (fresh.Size != entry.Size || fresh.Hash != entry.Hash) changes.Add(entry);
                    }
                }
                // The counts add to the outcome, so repair rounds accumulate onto the first
                // round's totals.
                outcome.Scanned += scanned;
                outcome.DiskTouches += touched;
                outcome.Hashed += hashed;
                outcome.Healed += stale;
                engine.Trace("Client check scanned=" + scanned + " reused=" + reused + " disk=" + touched + " hashed=" + hashed + " changes=" + changes.Count + " staleStamps=" + stale + " force=" + force);
            }

            /// <summary>
            /// Free space is checked against all changed paths, not only the unique downloads.
            /// </summary>
            public void CheckFreeSpace() => engine.CheckFreeSpace(changes);

            /// <summary>
            /// Shared by the Parallel.ForEach workers; all its collections are concurrent.
            /// </summary>
            internal sealed class HashScope
            {
                public RoundScope owner;
                public ConcurrentDictionary<string, FileStamp> hashResults;
                public ConcurrentDictionary<string, string> hashDeferred;
                public ConcurrentQueue<Exception> hashErrors;

                public HashScope()
                {
                }

                /// <summary>
                /// Each entry is stamped through WithRetry; a transient failure records its message
                /// in hashDeferred, and any other failure is queued for Scan to rethrow.
                /// </summary>
                public void HashOne(Entry entry)
                {
                    HashItem item = new HashItem();
                    item.scope = this;
                    item.owner = owner;
                    item.entry = entry;
                    try
                    {
                        hashResults[item.entry.Path] = owner.engine.WithRetry<FileStamp>(new Func<FileStamp>(item.Stamp), item.entry.Path);
                    }
                    catch (Exception ex)
                    {
                        if (ClientPaths.IsTransient(ex)) hashDeferred[item.entry.Path] = ex.Message;
                        else hashErrors.Enqueue(ex);
                    }
                }

                /// <summary>
                /// Binds one entry so WithRetry can call Stamp without arguments.
                /// </summary>
                internal sealed class HashItem
                {
                    public HashScope scope;
                    public RoundScope owner;
                    public Entry entry;

                    public HashItem()
                    {
                    }

                    /// <summary>
                    /// Stamps the same scan target that the first pass checked.
                    /// </summary>
                    public FileStamp Stamp() => UpdateEngine.StableStamp(owner.engine.ScanTarget(entry.Path));
                }
            }
        }

        private sealed class InstallScope
        {
            /// <summary>
            /// Owning round; ReportDownload reads the engine's byte counters through it.
            /// </summary>
            public RoundScope round;
            public List<Entry> unique;
            /// <summary>
            /// Completed downloads, incremented by Download with Interlocked and read with
            /// Volatile.
            /// </summary>
            public int done;
            public List<Entry> toApply;

            public InstallScope()
            {
            }

            /// <summary>
            /// Runs on the timer thread. The text shows min(total, done)*100/total capped at 100,
            /// and the bar maps the same ratio to 0..85; for 50 of 200 MB the text shows 25% and
            /// the bar 21.
            /// </summary>
            public void ReportDownload(object state)
            {
                long total = Interlocked.Read(ref round.engine.bytesTotal);
                round.engine.Report("Downloading " + Volatile.Read(ref done) + " / " + unique.Count + " (" + (int)Math.Min(100L, Math.Min(total, round.engine.BytesDone) * 100L / Math.Max(1L, total)) + "%)", round.engine.SpeedLine(), (int)(Math.Min(total, round.engine.BytesDone) * 85L / Math.Max(1L, total)), false);
            }

            /// <summary>
            /// Reconciles each change against the disk. AlreadyCurrent only counts; Deferred pends
            /// the path; any other state appends the snapshot to the journal and the entry to
            /// toApply in the same order.
            /// </summary>
            public void Recheck()
            {
                Change change;
                string reason;
                ReconcileState state;
                foreach (Entry entry in round.changes)
                {
                    if (!ClientPaths.IsUserLocalPath(entry.Path))
                    {
                        // The indexer throws if Scan made no snapshot for a changed path.
                        change = round.snapshots[entry.Path];
                        state = round.engine.Reconcile(entry, change, out reason);
                        if (state == UpdateEngine.ReconcileState.AlreadyCurrent)
                        {
                            round.outcome.AlreadyCurrent++;
                        }
                        else if (state == UpdateEngine.ReconcileState.Deferred)
                        {
                            round.deferred[entry.Path] = round.engine.Pend(entry, reason);
                        }
                        else
                        {
                            // Healed entries are counted and then applied like any other.
                            if (state == UpdateEngine.ReconcileState.Healed) round.outcome.Healed++;
                            round.journal.Changes.Add(change);
                            toApply.Add(entry);
                        }
                    }
                }

                // The journal is written only when something will be applied; old progress records
                // are deleted first, then the journal is written atomically to ActiveJournal.
                if (toApply.Count > 0)
                {
                    round.engine.DeleteProgress();
                    ClientPaths.AtomicText(round.engine.ActiveJournal, round.engine.json.Serialize(round.journal));
                }
            }

            /// <summary>
            /// Installs toApply in order. Each file is checked for drift, copied from its part to a
            /// temp file and hash-checked, then swapped in with File.Replace (keeping a backup) or
            /// moved in when new. Progress is recorded so RestoreJournal can undo it. Any exception
            /// goes to RunRound, which restores; on success the journal, progress records and part
            /// files are removed.
            /// </summary>
            public void ApplyChanges()
            {
                int applied = 0;
                long totalBytes = 0L;
                int sizeIndex;
                // Negative sizes count as zero in the byte total.
                for (sizeIndex = 0; sizeIndex < toApply.Count; sizeIndex++) totalBytes += Math.Max(0L, toApply[sizeIndex].Size);
                long appliedBytes = 0L;
                int index;
                Entry entry;
                Change change;
                string target, backup;
                bool drifted;
                string reason;
                ReconcileState state;
                string temp, part, lockError;
                int attempt;
                string backupHash, partPath;
                // The writer records per-index progress under the journal's Id and is disposed
                // before the journal is deleted.
                using (UpdateEngine.ProgressWriter progress = new UpdateEngine.ProgressWriter(round.engine.ProgressJournal, round.journal.Id))
                {
                    for (index = 0; index < toApply.Count; index++)
                    {
                        entry = toApply[index];
                        // Journal.Changes lines up by index with toApply because Recheck appends to
                        // both in the same order. Progress records therefore use the same index.
                        change = round.journal.Changes[index];
                        // Bytes are counted even for entries skipped later, so the bar still
                        // reaches its end.
                        appliedBytes += Math.Max(0L, entry.Size);
                        // The game and developer checks run before each file, so a start stops the
                        // apply between files.
                        if (round.engine.host.GameRunning()) throw new GameStartedException("Game started during update. Restoring previous files.");
                        if (round.engine.host.Developer) throw new Exception("Developer sync was enabled during update. Restoring previous files.");
                        target = round.engine.Target(entry.Path);
                        // The backup mirrors the entry path under the folder's "original"
                        // directory, with slashes turned into backslashes.
                        backup = Path.Combine(round.folder, "original", entry.Path.Replace('/', '\\'));
                        ClientPaths.NoLinks(backup);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Drift means the disk no longer matches the snapshot: an existing file is
                        // gone or hashes differently from Before, or a new file now exists.
                        drifted = change.Existed ? !File.Exists(target) || ClientPaths.Hash(target) != change.Before : File.Exists(target);
                        if (drifted)
                        {
                            // A drifted file is reconciled again, and the possibly updated change
                            // is recorded before any skip.
                            state = round.engine.Reconcile(entry, change, out reason);
                            progress.Record(index, change);
                            if (state == UpdateEngine.ReconcileState.AlreadyCurrent)
                            {
                                round.outcome.AlreadyCurrent++;
                                continue;
                            }

                            if (state == UpdateEngine.ReconcileState.Deferred)
                            {
                                round.deferred[entry.Path] = round.engine.Pend(entry, reason);
                                continue;
                            }

                            // Any other state is counted as healed and the file is still
                            // installed.
                            round.outcome.Healed += 1;
                        }

                        // The temp sits beside the target with a unique suffix, so the replace or
                        // move stays within one folder.
                        temp = string.Concat(target, ".mivabex-new-", Guid.NewGuid().ToString("N"));
                        try
                        {
                            part = round.engine.PartPath(entry);
                            // A missing part fails the whole apply, and RunRound then restores the
                            // files changed so far.
                            if (!File.Exists(part)) throw new Exception("Downloaded file missing, it will be downloaded again: " + entry.Path);
                            File.Copy(part, temp);
                            // A part whose copy has the wrong hash is deleted so a later run
                            // downloads it afresh; deletion errors are ignored.
                            if (ClientPaths.Hash(temp) != entry.Hash)
                            {
                                try
                                {
                                    File.Delete(part);
                                }
                                catch
                                {
                                }

                                throw new Exception("Downloaded file integrity mismatch: " + entry.Path);
                            }

                            // Attempted is recorded before the target is touched, so a restore
                            // knows this file may have changed.
                            change.Attempted = true;
                            progress.Record(index, change);
                            if (change.Existed)
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                                lockError = null;
                                attempt = 0;
                                while (true)
                                {
                                    try
                                    {
                                        // File.Replace puts temp in place of target and moves the
                                        // old target to backup.
                                        File.Replace(temp, target, backup);
                                        lockError = null;
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Non-transient errors rethrow at once. A transient error
                                        // is retried only while target and temp both exist, no
                                        // backup exists and the target still hashes to Before;
                                        // otherwise it rethrows.
                                        if (!ClientPaths.IsTransient(ex)) throw;
                                        if (!File.Exists(target) || !File.Exists(temp) || File.Exists(backup) || ClientPaths.Hash(target) != change.Before) throw;
                                        lockError = ex.Message;
                                        // After RetryAttempts tries the loop gives up with
                                        // lockError set.
                                        if (attempt + 1 >= UpdateEngine.RetryAttempts)
                                        {
                                            break;
                                        }

                                        // The backoff index stops at the table's last item; with
                                        // three items, attempts 0, 1, 2 and 3 sleep items 0, 1, 2
                                        // and 2.
                                        Thread.Sleep(UpdateEngine.RetryBackoffMs[Math.Min(attempt, UpdateEngine.RetryBackoffMs.Length - 1)]);
                                    }

                                    attempt++;
                                }

                                // A file still locked is unmarked, deferred for the run and
                                // skipped; the finally deletes its temp.
                                if (lockError != null)
                                {
                                    change.Attempted = false;
                                    progress.Record(index, change);
                                    round.deferred[entry.Path] = round.engine.Pend(entry, "in use by another process: " + lockError);
                                    object[] parts = new object[7];
                                    parts[0] = "H3 deferred locked file after ";
                                    parts[1] = UpdateEngine.RetryAttempts;
                                    parts[2] = " attempts: ";
                                    parts[3] = entry.Path;
                                    parts[4] = " (";
                                    parts[5] = lockError;
                                    parts[6] = ")";
                                    round.engine.Trace(string.Concat(parts));
                                    continue;
                                }

                                backupHash = ClientPaths.Hash(backup);
                                // If the file changed between the check and the replace, Before
                                // takes the hash actually saved in the backup, so a restore puts
                                // back the file that was really there.
                                if (backupHash != change.Before)
                                {
                                    round.engine.Trace("H2 backup hash refreshed for " + entry.Path + " (file changed between check and replace; original preserved in backup)");
                                    change.Before = backupHash;
                                    progress.Record(index, change);
                                    round.outcome.Healed += 1;
                                }
                            }
                            else File.Move(temp, target);
                            // The stamp is dropped so the next scan hashes the new content.
                            round.engine.Verified.Remove(target);
                            applied++;
                            round.outcome.Applied++;
                        }
                        finally
                        {
                            // The temp is removed on every path; after a successful replace or
                            // move it no longer exists.
                            if (File.Exists(temp)) File.Delete(temp);
                        }

                        // Progress is reported for every file in applies under 200 files,
                        // otherwise every tenth applied file and the last; half of the bytes gives
                        // a bar of 85 + 7 = 92.
                        if (toApply.Count < 200 || applied % 10 == 0 || index == toApply.Count - 1)
                        {
                            object[] parts = new object[11];
                            parts[0] = "Applying ";
                            parts[1] = (index + 1);
                            parts[2] = " / ";
                            parts[3] = toApply.Count;
                            parts[4] = " - ";
                            parts[5] = (Math.Min(appliedBytes, totalBytes) / 1048576L);
                            parts[6] = " / ";
                            parts[7] = (totalBytes / 1048576L);
                            parts[8] = " MB (";
                            parts[9] = Math.Min(100L, appliedBytes * 100L / Math.Max(1L, totalBytes));
                            parts[10] = "%)";
                            round.engine.Report(string.Concat(parts), entry.Path, 85 + (int)Math.Min(14L, appliedBytes * 14L / Math.Max(1L, totalBytes)), false);
                        }

                        // At each checkpoint the progress records are synced, then the journal is
                        // rewritten with the updated Before and Attempted values.
                        if (progress.CheckpointDue)
                        {
                            progress.Sync();
                            ClientPaths.AtomicText(round.engine.ActiveJournal, round.engine.json.Serialize(round.journal));
                            progress.CheckpointDone();
                        }
                    }
                }

                // A finished apply needs no restore, so the journal and progress records are
                // deleted; the parts are then removed, ignoring errors.
                File.Delete(round.engine.ActiveJournal);
                round.engine.DeleteProgress();
                foreach (Entry leftover in toApply)
                {
                    try
                    {
                        partPath = round.engine.PartPath(leftover);
                        if (File.Exists(partPath)) File.Delete(partPath);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
