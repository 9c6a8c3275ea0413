using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MivaBex
{
    public sealed partial class UpdateEngine
    {
        // A file the apply could not replace (deferred by InstallScope.ApplyChanges with this
        // reason), as opposed to one merely deferred while it was checked.
        static bool LockedOrWriteFailed(PendingFile file)
        {
            return file.Reason != null && file.Reason.StartsWith("in use by another process", StringComparison.Ordinal);
        }

        // ---------------------------------------------------------------
        // SyncAsync (the older twin of RunRound)
        // ---------------------------------------------------------------

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const long ManifestMaxBytes = 64L * 1024 * 1024;

        // The install record of the last finished sync on this machine.
        FastInstallRecord SyncContext { get; set; }
        FastInstallRecord LocalSyncContext() { return ReadInstallRecord(); }

        // Every entry whose file on disk differs from the feed, with the state it was observed in.
        List<Change> Diff(IList<Entry> entries, bool force)
        {
            var changes = new List<Change>();
            foreach (Entry entry in entries)
            {
                if (ClientPaths.IsUserLocalPath(entry.Path)) continue;
                FileStamp stamp = Observe(ScanTarget(entry.Path), force);
                if (stamp != null && stamp.Hash == entry.Hash && stamp.Size == entry.Size) continue;
                changes.Add(new Change
                {
                    Path = entry.Path, After = entry.Hash, Size = entry.Size, CaseSensitive = entry.CaseSensitive, Pack = entry.Pack,
                    Existed = stamp != null, Before = stamp == null ? null : stamp.Hash
                });
            }
            return changes;
        }

        static class HostedFeed
        {
            // No feed paths are cached under the client root, so no path is held back.
            internal static HashSet<string> CachedPaths(string root) { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        static class SyncPolicy
        {
            // Every file of the signed feed is required; the player's own settings are not.
            internal static string Effective(Entry entry) { return ClientPaths.IsUserLocalPath(entry.Path) ? "user-local" : Launcher.RequiredMarker; }
        }

        sealed class Registrations { }

        // No mirror copies are kept locally.
        string CachedMirrorPath(string relative) { return null; }

        HashSet<string> RegistrySourceSiblings(string relative)
        {
            string dir = Path.GetDirectoryName(Target(relative));
            return new HashSet<string>(Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName) : Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        // A plain object carries no registrations.
        Registrations TryRegistrations(string part) { return null; }

        // The part is staged as it was downloaded and checked.
        bool RebasePart(string part, Journal journal, HashSet<string> siblings, out Registrations reg)
        {
            reg = TryRegistrations(part);
            return File.Exists(part);
        }

        // SyncAsync deletes each part after staging, so the checked bytes are kept beside it until Apply.
        void AddStaged(List<Entry> toApply, Entry entry, Registrations reg)
        {
            string part = PartPath(entry);
            File.Copy(part, part + ".staged", true);
            toApply.Add(entry);
        }

        // The staged files go through the apply of RunRound (InstallScope.Recheck,
        // InstallScope.ApplyChanges) under the journal.
        void Apply(List<Entry> toApply, Journal journal)
        {
            journal.Engine = this;
            if (journal.Changes == null) journal.Changes = new List<Change>();
            var scope = new RoundScope
            {
                engine = this, folder = journal.Folder, journal = journal, outcome = new SyncOutcome(), changes = new List<Entry>(),
                snapshots = new Dictionary<string, Change>(StringComparer.OrdinalIgnoreCase),
                deferred = new Dictionary<string, PendingFile>(StringComparer.OrdinalIgnoreCase)
            };
            foreach (Entry entry in toApply)
            {
                string part = PartPath(entry);
                if (File.Exists(part + ".staged"))
                {
                    if (File.Exists(part)) File.Delete(part);
                    File.Move(part + ".staged", part);
                }
                scope.changes.Add(entry);
                // Before stays null: Reconcile fills it in from the file on disk.
                scope.snapshots[entry.Path] = new Change { Path = entry.Path, Existed = File.Exists(Target(entry.Path)), After = entry.Hash };
            }
            var apply = new InstallScope { round = scope, toApply = new List<Entry>() };
            apply.Recheck();
            apply.ApplyChanges();
        }

        // ---------------------------------------------------------------
        // Delta path
        // ---------------------------------------------------------------

        const long MaxJsonBytes = 64L * 1024 * 1024;

        static class JsonSerializer
        {
            internal static T Deserialize<T>(byte[] data)
            {
                return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(Encoding.UTF8.GetString(data));
            }
        }

        // The patch origin first, then every https mirror.
        List<string> UpdateEndpoints()
        {
            var endpoints = new List<string> { patchOrigin };
            foreach (string mirror in Mirrors ?? new string[0])
                if (!string.IsNullOrWhiteSpace(mirror) && mirror.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) endpoints.Add(mirror.EndsWith("/") ? mirror : mirror + "/");
            return endpoints;
        }

        // Delta payload paths are relative to the folder of the delta index.
        static string ProbeBase(RevisionProbe probe)
        {
            return probe.DeltaIndex.Substring(0, probe.DeltaIndex.LastIndexOf('/') + 1);
        }

        // Query sent with every delta request: the feed lane and the installed revision.
        static string LaneToken(string feed, long revision)
        {
            return "lane=" + Uri.EscapeDataString(feed ?? "") + "&from=" + revision.ToString(CultureInfo.InvariantCulture);
        }

        // Fetches endpoint + path (safe is the path checked by ClientPaths.SafeRelative, null when
        // it is not plain), at most max bytes, with the expected SHA-256 of the body when given.
        // Unless raw, the body is a signed envelope and its verified payload is returned.
        async Task<byte[]> FetchBytes(string path, string safe, string token, bool raw, long max, string what, string sha256, IProgress<long> progress, string endpoint)
        {
            if (safe == null) throw new Exception(what + ": not a plain relative path");
            string url = endpoint + path + (string.IsNullOrEmpty(token) ? "" : (path.IndexOf('?') >= 0 ? "&" : "?") + token);
            byte[] data;
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
            using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
            {
                response.EnsureSuccessStatusCode();
                data = await ReadBody(response, max, timeout.Token);
            }
            if (progress != null) progress.Report(data.LongLength);
            if (sha256 != null && Sha256Hex(data) != ClientPaths.NormalizeHex(sha256)) throw new Exception(what + ": hash mismatch");
            return raw ? data : VerifiedPayload(data, what);
        }

        // A signer is named by the SHA-256 (64 lowercase hex digits) of its RSA modulus.
        string SignerId()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKeyXml);
                return Sha256Hex(rsa.ExportParameters(false).Modulus);
            }
        }

        static void CheckTrustedSigner(string what, string signedBy)
        {
            if (!ClientPaths.ValidHash(signedBy)) throw new Exception(what + " names no signer");
        }

        // The bootstrap key is the one compiled in (publicKeyXml): the only key this engine
        // trusts, and nothing needs fetching, so the task is complete on return.
        Task EnsureBootstrap(string signedBy, string what, bool synchronous = false)
        {
            if (signedBy != SignerId()) throw new Exception(what + " names a signer other than this launcher's key");
            return Task.CompletedTask;
        }
    }

    public sealed partial class Journal
    {
        // Set by Apply; never serialized (not public).
        internal UpdateEngine Engine;

        // Undoes an apply that failed: the engine's recovery restores the journal, defers while a
        // game runs, or quarantines a journal it cannot trust.
        public void Abort()
        {
            if (Engine != null) Engine.RecoverOrClean();
        }
    }
}
