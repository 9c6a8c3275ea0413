/*
 * Exercises the client update engine end to end against a throwaway Rig that bundles a fake
 * publisher, a counting request handler, a fake host and a client folder. Each test publishes one
 * or more signed revisions through Rig.Pub, runs Rig.Check or a lower-level engine call, and then
 * inspects files on disk, the host's recorded state and how often the feed was requested. Together
 * they cover first install, the fast path, forced repair, delta chains with a full-scan fallback,
 * signature refusal, waiting for a running game, deferred locked files, restoring an interrupted
 * apply, pre-download and developer mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace MivaBex.Tests
{
    public class UpdateEngineTests
    {
        [Fact]
        public async Task FirstCheckInstallsSecondTakesTheFastPathCheckFilesRepairs()
        {
            // The Rig is disposed at the end of every test, so each one starts from an empty
            // client and publisher.
            using (var rig = new Rig())
            {
                rig.Pub.Publish(1, Publisher.Client("a"));
                var first = await rig.Check();
                Assert.Equal(UpdateStatus.Ready, first.Status);
                Assert.Equal("main a", rig.Read("main.exe"));
                Assert.Equal("item 42", rig.Read("Data/Item4/file42.bmd"));
                // A successful first install records revision 1 on the host; the signature test
                // expects -1 when nothing is installed.
                Assert.Equal(1, rig.Host.Saved);
                Assert.True(File.Exists(rig.Engine.PinsPath) && File.Exists(rig.Engine.ReadyTicketPath) && File.Exists(rig.Engine.FastRecordPath));

                // The number of feed requests so far is recorded so the test can show that the
                // second check never fetches latest.json again.
                int feeds = rig.Handler.Count("patch/latest.json");
                var second = await rig.Check();
                Assert.Equal(UpdateStatus.Ready, second.Status);
                Assert.Equal(feeds, rig.Handler.Count("patch/latest.json"));

                File.WriteAllText(rig.File("Data/Item4/file42.bmd"), "damaged");
                // The unforced fast path is not relied on to notice the damaged file, so force
                // makes the engine re-verify file contents and restore the published bytes.
                var repair = await rig.Check(force: true);
                Assert.Equal(UpdateStatus.Ready, repair.Status);
                Assert.Equal("item 42", rig.Read("Data/Item4/file42.bmd"));
            }
        }

        [Fact]
        public async Task ANewerRevisionInstallsThroughTheDeltaChainOrTheFullFeedWhenItIsBroken()
        {
            using (var rig = new Rig())
            {
                byte[] one = rig.Pub.Publish(1, Publisher.Client("a"));
                await rig.Check();
                var changed = new Dictionary<string, string> { { "main.exe", "main b" }, { "Data/Item5/file50.bmd", "new 50" } };
                var two = Publisher.Client("a", changed);
                byte[] second = rig.Pub.Publish(2, two);
                // The delta from revision 1 to 2 carries only the changed paths, and their bytes
                // are taken from revision two's client.
                rig.Pub.PublishDelta(1, one, 2, second, changed.ToDictionary(kv => kv.Key, kv => two[kv.Key]));
                int feeds = rig.Handler.Count("patch/latest.json");
                var delta = await rig.Check();
                Assert.Contains("delta 1->2", delta.Mode);
                // An unchanged request count for latest.json shows the delta chain was followed
                // without the full feed.
                Assert.Equal(feeds, rig.Handler.Count("patch/latest.json"));
                Assert.Equal("main b", rig.Read("main.exe"));
                Assert.Equal("new 50", rig.Read("Data/Item5/file50.bmd"));

                var three = Publisher.Client("c", new Dictionary<string, string> { { "Data/Item5/file50.bmd", "new 50" } });
                byte[] third = rig.Pub.Publish(3, three);
                rig.Pub.PublishDelta(2, second, 3, third, new Dictionary<string, byte[]> { { "main.exe", three["main.exe"] } });
                // Overwriting the 2-to-3 delta with an empty object leaves it unusable, so the
                // check must fall back to a full scan and still end Ready with main c.
                File.WriteAllText(rig.Pub.Path("patch/deltas/2-3.json"), "{}");
                var full = await rig.Check();
                Assert.Contains("full scan", full.Mode);
                Assert.Equal(UpdateStatus.Ready, full.Status);
                Assert.Equal("main c", rig.Read("main.exe"));
            }
        }

        [Fact]
        public async Task AFeedSignedWithAnotherKeyIsRefusedAndChangesNothing()
        {
            using (var rig = new Rig())
            using (var stranger = new RSACryptoServiceProvider(2048))
            {
                // The feed is signed with a freshly generated key instead of the publisher's, so
                // verification must fail before any file is written.
                rig.Pub.Publish(1, Publisher.Client("a"), signer: stranger);
                await Assert.ThrowsAnyAsync<Exception>(() => rig.Check());
                Assert.False(File.Exists(Path.Combine(rig.Root, "main.exe")));
                // Saved stays at -1, showing that no revision was recorded on the host.
                Assert.Equal(-1, rig.Host.Saved);
            }
        }

        [Fact]
        public async Task ARunningGameWaitsAndChangesNoFile()
        {
            using (var rig = new Rig())
            {
                rig.Pub.Publish(1, Publisher.Client("a"));
                await rig.Check();
                rig.Pub.Publish(2, Publisher.Client("b"));
                // While the host reports the game as running, the check returns WaitingForGame and
                // every client file keeps its old content, as the next assertion shows.
                rig.Host.Running = true;
                var waiting = await rig.Check();
                Assert.Equal(UpdateStatus.WaitingForGame, waiting.Status);
                Assert.Equal("main a", rig.Read("main.exe"));
                rig.Host.Running = false;
                Assert.Equal(UpdateStatus.Ready, (await rig.Check()).Status);
                Assert.Equal("main b", rig.Read("main.exe"));
            }
        }

        [Fact]
        public async Task ALockedFileIsDeferredToThePendingRecordAndFinishedNextTime()
        {
            using (var rig = new Rig())
            {
                rig.Pub.Publish(1, Publisher.Client("a"));
                await rig.Check();
                rig.Pub.Publish(2, Publisher.Client("a", new Dictionary<string, string> { { "Data/Item1/file12.bmd", "new 12" } }));
                UpdateResult held;
                // FileShare.None holds an exclusive lock on file12 for the whole check, so the
                // engine cannot replace it and must count it as pending.
                using (new FileStream(rig.File("Data/Item1/file12.bmd"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    held = await rig.Check();
                Assert.Equal(1, held.Pending);
                Assert.Contains("Data/Item1/file12.bmd", File.ReadAllText(rig.Engine.PendingPath));
                Assert.Equal("item 12", rig.Read("Data/Item1/file12.bmd"));
                // PendingRetryMinutes is static and shared by every test. Setting it to zero lets
                // the next check retry at once, and the finally block puts back 5 so other tests
                // are not affected.
                UpdateEngine.PendingRetryMinutes = 0;
                try { Assert.Equal(0, (await rig.Check()).Pending); }
                finally { UpdateEngine.PendingRetryMinutes = 5; }
                Assert.Equal("new 12", rig.Read("Data/Item1/file12.bmd"));
            }
        }

        // Leaves behind what an apply killed half-way leaves: the new bytes on disk, the journal
        // snapshot and a progress line saying the change was attempted.
        static void Interrupt(Rig rig, string relative, string newText, string folderName)
        {
            // The hash is taken before the file is overwritten so the journal's Before value
            // matches the original bytes saved in the backup folder.
            string target = rig.File(relative);
            string before = ClientPaths.Hash(target);
            // The folder's position under .mivabex-player decides the outcome: callers pass a path
            // under backups for a restorable journal, or elsewhere to have it quarantined.
            string folder = Path.Combine(rig.Root, ".mivabex-player", folderName);
            string backup = ClientPaths.Resolve(Path.Combine(folder, "original"), relative);
            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            File.Copy(target, backup);
            File.WriteAllText(target, newText);
            // The journal lists a single change with Existed set and Before and After hashes,
            // which is what the engine compares against the disk when it recovers.
            var journal = new Journal { Id = Guid.NewGuid().ToString("N"), Root = rig.Root, Folder = folder, Changes = new List<Change> { new Change { Path = relative, Existed = true, Before = before, After = ClientPaths.Hash(target) } } };
            File.WriteAllText(rig.Engine.ActiveJournal, new JavaScriptSerializer().Serialize(journal));
            string body = "0\t1\t" + before + "\t1";
            // The progress line is the tab-separated body followed by the value ProgressCheck
            // computes from the journal id and that body, so it matches what the engine expects
            // for this journal.
            File.WriteAllText(rig.Engine.ProgressJournal, body + "\t" + UpdateEngine.ProgressCheck(journal.Id, body) + "\n");
        }

        [Fact]
        public async Task AnInterruptedApplyIsRestoredByTheNextCheck()
        {
            using (var rig = new Rig())
            {
                rig.Pub.Publish(1, Publisher.Client("a"));
                await rig.Check();
                Interrupt(rig, "Data/Item2/file20.bmd", "half-applied", Path.Combine("backups", "20260101-000000-test"));
                Assert.Equal(UpdateStatus.Ready, (await rig.Check()).Status);
                // The trace message, together with the restored content and the deleted journal,
                // shows that recovery ran instead of an ordinary update.
                Assert.True(rig.Host.Traced("Interrupted update restored"));
                Assert.Equal("item 20", rig.Read("Data/Item2/file20.bmd"));
                Assert.False(File.Exists(rig.Engine.ActiveJournal));
            }
        }

        [Fact]
        public async Task AJournalWithABackupFolderOutsideTheBackupsIsQuarantinedAndItsFilesReverified()
        {
            using (var rig = new Rig())
            {
                rig.Pub.Publish(1, Publisher.Client("a"));
                await rig.Check();
                // The backup folder named elsewhere lies outside backups, so the engine sets the
                // journal aside instead of restoring from it, and the file is repaired by
                // re-verifying it against the feed.
                Interrupt(rig, "Data/Item2/file21.bmd", "half-applied", "elsewhere");
                var result = await rig.Check();
                Assert.True(rig.Host.Traced("quarantined"));
                Assert.False(File.Exists(rig.Engine.ActiveJournal));
                Assert.Equal(UpdateStatus.Ready, result.Status);
                Assert.Equal("item 21", rig.Read("Data/Item2/file21.bmd"));
            }
        }

        [Fact]
        public async Task PreDownloadFetchesTheNextRevisionsNewObjectsIntoParts()
        {
            using (var rig = new Rig())
            {
                rig.Pub.Publish(1, Publisher.Client("a"));
                await rig.Check();
                var next = Publisher.Client("a", new Dictionary<string, string> { { "Data/Item3/file30.bmd", "next 30" } });
                // The second revision is published under the name next, so PreDownload is expected
                // to find exactly one new object, file30, and store it without installing it.
                rig.Pub.Publish(2, next, name: "next");
                Assert.Equal(1, await rig.Engine.PreDownload());
                // Downloaded objects are stored under parts, named by the SHA of their content
                // with a .part extension.
                Assert.True(File.Exists(Path.Combine(rig.Local, "parts", Publisher.Sha(next["Data/Item3/file30.bmd"]) + ".part")));
            }
        }

        [Fact]
        public async Task SyncAsyncInstallsTwoChangedPathsThatShareOneObject()
        {
            using (var rig = new Rig())
            {
                // Both entries point at the same content hash, which checks that one fetched
                // object can fill two different paths.
                var entries = new List<Entry>();
                foreach (string path in new[] { "Data/Item0/same0.bmd", "Data/Item1/same1.bmd" })
                {
                    File.WriteAllText(rig.Pub.Path(path), "same");
                    entries.Add(new Entry { Path = path, Hash = Publisher.Sha(Encoding.UTF8.GetBytes("same")), Size = 4 });
                }
                // SyncAsync is called directly with no pending files and a fresh outcome, which
                // skips the feed and the signature step entirely.
                await rig.Engine.SyncAsync(entries, false, null, new Dictionary<string, PendingFile>(), new SyncOutcome());
                Assert.Equal("same", rig.Read("Data/Item0/same0.bmd"));
                Assert.Equal("same", rig.Read("Data/Item1/same1.bmd"));
            }
        }

        [Fact]
        public async Task DeveloperModeLetsTheSharedClientDecideReadiness()
        {
            using (var rig = new Rig())
            {
                // In developer mode, readiness depends on the revision the host reports as shared,
                // not on the published feed alone.
                rig.Host.Dev = true;
                rig.Pub.Publish(3, Publisher.Client("a"));
                Assert.Equal(UpdateStatus.NotReady, (await rig.Check()).Status);
                Assert.False(File.Exists(Path.Combine(rig.Root, "main.exe")));
                // Once the shared revision matches the published revision 3, the same check
                // returns Ready.
                rig.Host.Shared = 3;
                Assert.Equal(UpdateStatus.Ready, (await rig.Check()).Status);
            }
        }
    }
}
