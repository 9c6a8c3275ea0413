/*
 * Tests the client path helpers and the feed decoding of UpdateEngine. ClientPaths.Resolve must
 * throw an IOException for every relative path that could leave the client root or is otherwise
 * malformed, and must keep a plain nested path under the root. AtomicText must replace a file
 * without leaving anything beside it. IsTransient must put lock and instability failures on the
 * retry side and a missing file on the other. The feed tests decode through a Rig, so each
 * envelope is checked against the key of that Rig's own Publisher.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace MivaBex.Tests
{
    public class ClientPathsTests
    {
        /// <summary>
        /// Each input breaks the path rules in a different way: an absolute path, a parent step, an
        /// empty or dot segment, a drive letter, a colon stream, a backslash and the empty string.
        /// ThrowsAny also accepts any subclass of IOException.
        /// </summary>
        [Theory]
        [InlineData("/etc/passwd")]
        [InlineData("../outside.txt")]
        [InlineData("Data/../../outside.txt")]
        [InlineData("Data//file.bmd")]
        [InlineData("Data/./file.bmd")]
        [InlineData("C:/Windows/win.ini")]
        [InlineData("main.exe:stream")]
        [InlineData("Data\\..\\..\\x")]
        [InlineData("")]
        public void ResolveRefusesEveryEscapingForm(string relative)
        {
            using (var dir = new TempDir())
                Assert.ThrowsAny<IOException>(() => ClientPaths.Resolve(dir.Path, relative));
        }

        [Fact]
        public void ResolveKeepsANestedPathUnderTheRoot()
        {
            // The expected path is built with Path.Combine, so the slash-separated input must come
            // back with the platform's separator, joined under the root.
            using (var dir = new TempDir())
                Assert.Equal(Path.Combine(dir.Path, "Data", "Custom", "x.dll"), ClientPaths.Resolve(dir.Path, "Data/Custom/x.dll"));
        }

        [Fact]
        public void AtomicTextReplacesAnExistingFileAndLeavesNoTemp()
        {
            using (var dir = new TempDir())
            {
                string file = Path.Combine(dir.Path, "record.json");
                File.WriteAllText(file, "old");
                ClientPaths.AtomicText(file, "new");
                Assert.Equal("new", File.ReadAllText(file));
                // Exactly one file in the folder shows that whatever temporary file the replace
                // used is gone and did not land beside the target.
                Assert.Single(Directory.GetFiles(dir.Path));
            }
        }

        [Fact]
        public void LockedAndUnstableFilesAreTransientOtherErrorsAreNot()
        {
            using (var dir = new TempDir())
            {
                string file = Path.Combine(dir.Path, "held.bin");
                File.WriteAllText(file, "x");
                // FileShare.None holds the file exclusively, so Hash must fail on sharing.
                // Record.Exception returns what was thrown, or null, and the ?. keeps a null
                // result from throwing while the assert message is built.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    var locked = Record.Exception(() => ClientPaths.Hash(file));
                    Assert.True(ClientPaths.IsTransient(locked), locked?.ToString());
                }
                Assert.True(ClientPaths.IsTransient(new UnstableFileException("changed")));
                // A file that is gone will not come back on retry, so it must not count as
                // transient.
                Assert.False(ClientPaths.IsTransient(new FileNotFoundException("gone")));
            }
        }

        [Fact]
        public void PlayerSettingsAreUserLocalAndNeverPinned()
        {
            // The player's own Settings.ini counts as user-local and is not pinned, while a plugin
            // under the same Data/Custom folder is the opposite, so the two helpers must agree on
            // both paths.
            Assert.True(ClientPaths.IsUserLocalPath("Data/Custom/SettingsV2/Settings.ini"));
            Assert.False(ClientPaths.IsUserLocalPath("Data/Custom/Plugin.dll"));
            Assert.False(UpdateEngine.IsPinnedPath("Data/Custom/SettingsV2/Settings.ini"));
            Assert.True(UpdateEngine.IsPinnedPath("Data/Custom/Plugin.dll"));
        }
    }

    public class FeedTests
    {
        [Fact]
        public void DecodeFeedAcceptsAFeedSignedWithTheKey()
        {
            using (var rig = new Rig())
            {
                // Client("a") holds 100 data files plus two executables, which gives the 102
                // entries.
                var feed = rig.Engine.DecodeFeed(rig.Pub.Envelope(Publisher.FeedJson(7, Publisher.Client("a"))));
                Assert.Equal(7, feed.Revision);
                Assert.Equal(102, feed.Files.Length);
            }
        }

        [Fact]
        public void DecodeFeedRefusesATamperedPayload()
        {
            using (var rig = new Rig())
            {
                string good = Publisher.FeedJson(7, Publisher.Client("a"));
                // The signature covers the original JSON, and only the payload is changed
                // afterwards. The envelope is then built by hand in the same shape Envelope
                // produces, so the bytes no longer match the signature and the error must mention
                // it.
                byte[] signature = rig.Pub.Key.SignData(Encoding.UTF8.GetBytes(good), "SHA256");
                string tampered = good.Replace("\"Revision\":7", "\"Revision\":8");
                byte[] envelope = Encoding.UTF8.GetBytes("{\"Payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(tampered)) + "\",\"Signature\":\"" + Convert.ToBase64String(signature) + "\"}");
                Assert.Contains("signature", Assert.ThrowsAny<Exception>(() => rig.Engine.DecodeFeed(envelope)).Message);
            }
        }

        [Fact]
        public void DecodeFeedRefusesASmallFeedAndAFileThatIsAlsoAFolder()
        {
            using (var rig = new Rig())
            {
                var small = Publisher.Client("a");
                // Removing three of the 100 data files leaves 99 + 2 = 101 entries. The decoder
                // must refuse this smaller feed with a message naming the manifest.
                small.Remove("Data/Item0/file0.bmd");
                small.Remove("Data/Item0/file1.bmd");
                small.Remove("Data/Item0/file2.bmd");
                Assert.Contains("manifest", Assert.ThrowsAny<Exception>(() => rig.Engine.DecodeFeed(rig.Pub.Envelope(Publisher.FeedJson(7, small)))).Message);
                // "Data/Item0" as a file clashes with the folder that already holds
                // Data/Item0/file0.bmd and the others. The extra entry raises the count to 103, so
                // only the clash can explain the refusal.
                var clash = Publisher.Client("a", new System.Collections.Generic.Dictionary<string, string> { { "Data/Item0", "a file named like a folder" } });
                Assert.Contains("conflicts", Assert.ThrowsAny<Exception>(() => rig.Engine.DecodeFeed(rig.Pub.Envelope(Publisher.FeedJson(7, clash)))).Message);
            }
        }
    }
}
