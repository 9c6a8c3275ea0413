/*
 * Shared test support. TempDir gives each test its own folder. Publisher writes signed feeds,
 * content-named objects, the revision probe and deltas in a patch/ layout. FolderHandler serves
 * that folder to an HttpClient without any network. TestHost records what the engine reports. Rig
 * wires them together: the publisher under server, a client root and a local state folder, and an
 * UpdateEngine pointed at FolderHandler.Origin with the publisher's public key. Anything a test
 * publishes is then reachable by the engine through the handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MivaBex.Tests
{
    /// <summary>A fresh folder per test, removed afterwards.</summary>
    public sealed class TempDir : IDisposable
    {
        /// <summary>
        /// The GUID in N form has no dashes, so each instance gets its own folder name.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mbl-" + Guid.NewGuid().ToString("N"));
        public TempDir() { Directory.CreateDirectory(Path); }
        /// <summary>
        /// CreateDirectory also makes missing parents, so a nested name such as
        /// "client/Data/Custom/SettingsV2" works in one call.
        /// </summary>
        public string Sub(string name) { string p = System.IO.Path.Combine(Path, name); Directory.CreateDirectory(p); return p; }
        /// <summary>
        /// Delete errors are swallowed so a file still held open cannot fail a test during cleanup.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
    }

    /// <summary>Serves a published folder to the engine's HttpClient, as a static file host would.</summary>
    public sealed class FolderHandler : HttpMessageHandler
    {
        /// <summary>
        /// Only the request path is used, so this host never has to resolve.
        /// </summary>
        public const string Origin = "http://patch.test/";
        readonly string folder;
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public FolderHandler(string folder) { this.folder = folder; }
        public int Count(string prefix) { return Requests.Count(r => r.StartsWith(prefix, StringComparison.Ordinal)); }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string relative = Uri.UnescapeDataString(request.RequestUri.AbsolutePath.TrimStart('/'));
            Requests.Enqueue(relative);
            string file = System.IO.Path.Combine(folder, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
            // A missing file becomes a 404 carrying its request, as a real response would.
            if (!File.Exists(file)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(file)), RequestMessage = request });
        }
    }

    /// <summary>Publishes signed feeds, objects and the revision probe with a test key pair.</summary>
    public sealed class Publisher
    {
        public readonly string Folder;
        /// <summary>
        /// Every Publisher makes a new 2048-bit key, so each Rig signs with its own key pair.
        /// </summary>
        public readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// Exports only the public part, as XML, which is the form the engine is given.
        /// </summary>
        public string PublicKey { get { return Key.ToXmlString(false); } }
        public Publisher(string folder) { Folder = folder; Directory.CreateDirectory(System.IO.Path.Combine(folder, "patch", "objects")); }

        public static string Sha(byte[] data)
        {
            // Lowercase hex SHA-256 without dashes. It names the objects and fills every hash
            // field in feeds and probes.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A client of 100 small data files plus the two executables; extra files override.</summary>
        public static Dictionary<string, byte[]> Client(string tag, IDictionary<string, string> extra = null)
        {
            var files = new Dictionary<string, byte[]>();
            // i / 10 spreads the files ten per folder, so i = 37 gives Data/Item3/file37.bmd. Only
            // main.exe depends on tag, so two tags differ in that file alone.
            for (int i = 0; i < 100; i++) files["Data/Item" + (i / 10) + "/file" + i + ".bmd"] = Encoding.UTF8.GetBytes("item " + i);
            files["main.exe"] = Encoding.UTF8.GetBytes("main " + tag);
            files["1 - Start Game.exe"] = Encoding.UTF8.GetBytes("start");
            // An extra entry replaces a file with the same path or adds a new one.
            if (extra != null) foreach (var kv in extra) files[kv.Key] = Encoding.UTF8.GetBytes(kv.Value);
            return files;
        }

        public byte[] Envelope(string payloadJson, RSACryptoServiceProvider signer = null)
        {
            byte[] payload = Encoding.UTF8.GetBytes(payloadJson);
            // The optional signer lets a test sign with a key other than the published one. The
            // payload is carried as base64, so the signature covers exactly these bytes.
            byte[] signature = (signer ?? Key).SignData(payload, "SHA256");
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) }));
        }

        public static string FeedJson(long revision, Dictionary<string, byte[]> files)
        {
            // Format 1 and Policy 2 are fixed. Each file is listed with its path, hash and size in
            // the dictionary's enumeration order.
            return new JavaScriptSerializer().Serialize(new
            {
                Format = 1, Policy = 2, Revision = revision,
                Files = files.Select(kv => new { Path = kv.Key, Hash = Sha(kv.Value), Size = (long)kv.Value.Length }).ToArray()
            });
        }

        /// <summary>Writes the objects, patch/&lt;name&gt;.json and, for latest, patch/revision.json.</summary>
        public byte[] Publish(long revision, Dictionary<string, byte[]> files, string name = "latest", RSACryptoServiceProvider signer = null, object probeExtra = null)
        {
            // Objects are named by content hash, so files with identical content share one object.
            foreach (var data in files.Values) File.WriteAllBytes(Path("patch/objects/" + Sha(data) + ".bin"), data);
            byte[] envelope = Envelope(FeedJson(revision, files), signer);
            File.WriteAllBytes(Path("patch/" + name + ".json"), envelope);
            // Only the latest feed gets a probe, which records the hash of the whole signed
            // envelope as its manifest and no delta index.
            if (name == "latest") WriteProbe(revision, Sha(envelope), null);
            return envelope;
        }

        public void WriteProbe(long revision, string manifest, string deltaIndex)
        {
            File.WriteAllText(Path("patch/revision.json"), new JavaScriptSerializer().Serialize(new { Revision = revision, ManifestSha256 = manifest, Feed = "latest", DeltaIndex = deltaIndex }));
        }

        /// <summary>A delta index and one payload from one revision to the next, signed like the feed.</summary>
        public void PublishDelta(long from, byte[] fromFeed, long to, byte[] toFeed, Dictionary<string, byte[]> changed)
        {
            // SignedBy is the hash of the public modulus, tying the delta to this key.
            string signedBy = Sha(Key.ExportParameters(false).Modulus);
            var json = new JavaScriptSerializer();
            // The manifest hashes are those of the whole signed feed envelopes, and nothing is
            // removed between the two revisions.
            byte[] payload = Envelope(json.Serialize(new
            {
                Format = 1, SignedBy = signedBy, Feed = "latest", From = from, To = to, FromManifest = Sha(fromFeed), ToManifest = Sha(toFeed),
                Changed = changed.Select(kv => new { Path = kv.Key, Hash = Sha(kv.Value), Size = (long)kv.Value.Length }).ToArray(), Removed = new string[0]
            }));
            // The name is "from-to.json", so revision 7 to 8 gives 7-8.json.
            string name = from + "-" + to + ".json";
            File.WriteAllBytes(Path("patch/deltas/" + name), payload);
            // The index lists this single delta with the hash and size of its signed payload
            // bytes.
            File.WriteAllBytes(Path("patch/deltas/index.json"), Envelope(json.Serialize(new
            {
                SignedBy = signedBy,
                From = new { Feed = "latest", Revision = from, ManifestSha256 = Sha(fromFeed) },
                To = new { Feed = "latest", Revision = to, ManifestSha256 = Sha(toFeed) },
                Deltas = new[] { new { From = from, To = to, FromManifestSha256 = Sha(fromFeed), ToManifestSha256 = Sha(toFeed), Path = name, Sha256 = Sha(payload), Size = (long)payload.Length } }
            })));
            // The probe is rewritten to the new revision and now points at the delta index.
            WriteProbe(to, Sha(toFeed), "patch/deltas/index.json");
        }

        public string Path(string relative)
        {
            // Slashes become the platform separator, and the parent folder is created so the
            // caller's write cannot fail on a missing folder.
            string p = System.IO.Path.Combine(Folder, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
            return p;
        }
    }

    /// <summary>The engine's host as a test sees it: records reports and traces, plays a running game on request.</summary>
    public sealed class TestHost : IUpdateHost
    {
        /// <summary>
        /// volatile because a test sets it while the engine may read it through GameRunning from
        /// another thread.
        /// </summary>
        public volatile bool Running;
        public bool Dev;
        public long Shared;
        /// <summary>
        /// -1 means nothing has been saved yet, and Rig.Check then passes 0.
        /// </summary>
        public long Saved = -1;
        public readonly ConcurrentQueue<string> Traces = new ConcurrentQueue<string>();
        public void Report(string title, string detail, int progress, bool canPlay) { }
        public void Trace(string message) { Traces.Enqueue(message); }
        public bool GameRunning() { return Running; }
        public bool Developer { get { return Dev; } }
        public long SharedInstalledRevision() { return Shared; }
        /// <summary>
        /// Ready once the shared revision has reached the feed's revision, as the launcher test
        /// expects of the window.
        /// </summary>
        public Task<bool> HandleDeveloper(Feed feed) { return Task.FromResult(Shared >= feed.Revision); }
        public void SaveRevision(long revision) { Saved = revision; }
        /// <summary>
        /// Case-insensitive substring match over every trace recorded so far.
        /// </summary>
        public bool Traced(string part) { return Traces.Any(t => t.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0); }
    }

    /// <summary>An engine over a temp client root and a published folder.</summary>
    public sealed class Rig : IDisposable
    {
        public readonly TempDir Dir = new TempDir();
        public readonly Publisher Pub;
        public readonly FolderHandler Handler;
        public readonly TestHost Host = new TestHost();
        public readonly string Root, Local;
        public UpdateEngine Engine;

        public Rig()
        {
            Root = Dir.Sub("client");
            Local = Dir.Sub("local");
            Pub = new Publisher(Dir.Sub("server"));
            Handler = new FolderHandler(Pub.Folder);
            // The backoffs are static, so shortening them to 1 ms keeps retries fast for every
            // engine in the process.
            UpdateEngine.RetryBackoffMs = new[] { 1, 1, 1 };
            UpdateEngine.DownloadBackoffMs = new[] { 1, 1, 1 };
            Engine = NewEngine();
        }

        public UpdateEngine NewEngine(string key = null)
        {
            return new UpdateEngine(Host, Local, Root, FolderHandler.Origin, key ?? Pub.PublicKey, new HttpClient(Handler), new[] { "main.exe", "1 - Start Game.exe" });
        }

        /// <summary>
        /// Goes through ClientPaths.Resolve, so a test path that would leave the root throws
        /// instead of touching other files.
        /// </summary>
        public string File(string relative) { return ClientPaths.Resolve(Root, relative); }
        public string Read(string relative) { return System.IO.File.ReadAllText(File(relative)); }
        /// <summary>
        /// Passes the last saved revision, or 0 when nothing has been saved.
        /// </summary>
        public Task<UpdateResult> Check(bool force = false) { return Engine.KickedAsync(force, Host.Saved < 0 ? 0 : Host.Saved); }
        public void Dispose() { Dir.Dispose(); }
    }
}
