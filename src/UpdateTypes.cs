using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace MivaBex
{
    // Data of the update feed, the journal and the local records. Plain classes with public
    // fields, read and written by JavaScriptSerializer.

    /// <summary>The signed feed: {"Format","Policy","Revision","Files":[{"Path","Hash","Size"}]}.</summary>
    public sealed class Feed
    {
        public int Format;
        public int Policy;
        public long Revision;
        public Entry[] Files;
    }

    /// <summary>One published file: a relative path with '/', its SHA-256 (64 lowercase hex digits) and size.</summary>
    public sealed class Entry
    {
        public string Path;
        public string Hash;
        public long Size;
        public bool CaseSensitive;
        public string Pack;
    }

    /// <summary>One file of a transaction: its state before (Existed, Before) and the published hash (After).</summary>
    public sealed class Change
    {
        public string Path;
        public bool Existed;
        public string Before;
        public string After;
        public bool Attempted;
        public long Size;
        public bool CaseSensitive;
        public string Pack;
    }

    /// <summary>The recovery journal of an apply: the backups folder and every change in order.</summary>
    public sealed partial class Journal
    {
        public string Id;
        public string Root;
        public string Folder;
        public List<Change> Changes = new List<Change>();
    }

    public sealed class FileStamp
    {
        public long Size;
        public long Modified;
        public string Hash;
    }

    public sealed class PendingFile
    {
        public string Path;
        public string Hash;
        public long Size;
        public string Reason;
        public string SinceUtc;
        public int Attempts;
    }

    public sealed class PendingRecord
    {
        public string Root;
        public long Revision;
        public string LastAttemptUtc;
        public List<PendingFile> Files = new List<PendingFile>();
    }

    public sealed class FastInstallRecord
    {
        public string Root;
        public string Manifest;
        public long Revision;
        public string ActiveFeed;
        public Dictionary<string, FileStamp> Stamps;
    }

    public sealed class ReadyTicket
    {
        public string Root;
        public string Manifest;
        public long Revision;
        public bool Developer;
        public Dictionary<string, string> Critical;
    }

    public sealed class FullVerifyRecord
    {
        public string Root;
        public string LastFullVerifyUtc;
        public long Revision;
    }

    /// <summary>patch/revision.json: the published revision, the SHA-256 of its signed feed, and an optional delta index.</summary>
    public sealed class RevisionProbe
    {
        public long Revision;
        public string ManifestSha256;
        public string Feed;
        public string DeltaIndex;
        /// <summary>The delta index path when it is a plain relative path on the patch server, else null.</summary>
        [ScriptIgnore]
        public string DeltaIndexSafe { get { return ClientPaths.SafeRelative(DeltaIndex); } }
    }

    public sealed class UpdateResult
    {
        public UpdateStatus Status;
        public string Mode;
        public string Detail;
        public long Revision;
        public Feed Feed;
        public int Pending;
        public long ElapsedMs;
        public int Changed;
        public int Healed;
    }

    /// <summary>Counters of one file sync, shared by its rounds.</summary>
    public sealed class SyncOutcome
    {
        public int Changes;
        public int Applied;
        public int Healed;
        public int AlreadyCurrent;
        public int Rounds;
        public int Scanned;
        public int DiskTouches;
        public int Hashed;
        public bool WaitingForGame;
        public List<PendingFile> Pending = new List<PendingFile>();
    }

    /// <summary>A signed envelope: {"Payload":base64,"Signature":base64}.</summary>
    public sealed class Envelope
    {
        public string Payload;
        public string Signature;
    }

    public sealed class DeltaIndex
    {
        public string SignedBy;
        public DeltaIndexEnd From;
        public DeltaIndexEnd To;
        public List<DeltaRef> Deltas;
    }

    public sealed class DeltaIndexEnd
    {
        public string Feed;
        public long Revision;
        public string ManifestSha256;
    }

    public sealed class DeltaRef
    {
        public long From;
        public long To;
        public string FromManifestSha256;
        public string ToManifestSha256;
        public string Path;
        public string Sha256;
        public long Size;
        /// <summary>The payload path when it is a plain relative path on the patch server, else null.</summary>
        [ScriptIgnore]
        public string PathSafe { get { return ClientPaths.SafeRelative(Path); } }
    }

    public sealed class DeltaPayload
    {
        public int Format;
        public string SignedBy;
        public string Feed;
        public long From;
        public long To;
        public string FromManifest;
        public string ToManifest;
        public List<Entry> Changed;
        public List<string> Removed;
    }

    public sealed partial class UpdateEngine
    {
        public enum ReconcileState { Ready, Healed, AlreadyCurrent, Deferred }
    }

    /// <summary>A game client started while files were being replaced.</summary>
    public sealed class GameStartedException : Exception
    {
        public GameStartedException(string message) : base(message) { }
    }

    /// <summary>A file changed while it was hashed; like a locked file it is retried and deferred.</summary>
    public sealed class UnstableFileException : IOException
    {
        public UnstableFileException(string message) : base(message) { }
    }
}
