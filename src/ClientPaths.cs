using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MivaBex
{
    /// <summary>
    /// Paths and files of the client install: relative feed paths ('/' separated) are resolved
    /// under the root only, links are refused, hashes are SHA-256 as 64 lowercase hex digits.
    /// </summary>
    public static class ClientPaths
    {
        public const string MupackRebaseMarker = ".mupack-rebase";
        const string UserLocalFolder = "Data/Custom/SettingsV2/";

        public static string Resolve(string root, string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.Length > 1024) throw new IOException("Invalid client path.");
            // Rooted, drive or stream syntax (':'), backslashes and empty, "." or ".." segments are refused.
            if (relative[0] == '/' || relative.IndexOf('\\') >= 0 || relative.IndexOf(':') >= 0 || relative.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                throw new IOException("Invalid client path: " + relative);
            foreach (string segment in relative.Split('/'))
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.Trim().Length == 0)
                    throw new IOException("Invalid client path: " + relative);
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            string top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(top, StringComparison.OrdinalIgnoreCase)) throw new IOException("Client path leaves the client folder: " + relative);
            return full;
        }

        public static string Check(string root, string relative) { return Resolve(root, relative); }

        /// <summary>Every folder on the way to each path is a real folder inside the root, never a link.</summary>
        public static void VerifyTree(string root, IEnumerable<string> relatives)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string relative in relatives)
            {
                string dir = Path.GetDirectoryName(Resolve(root, relative));
                if (seen.Add(dir)) NoLinks(dir);
            }
        }

        /// <summary>Throws where the path or one of its existing ancestors is a reparse point.</summary>
        public static void NoLinks(string path)
        {
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked paths (junctions/symlinks) are not allowed: " + current);
            }
        }

        public static bool ValidHash(string hash) { return hash != null && Regex.IsMatch(hash, "^[0-9a-f]{64}$"); }

        public static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Writes a temp file beside the target and swaps it in, so a reader sees the old or the whole new text.</summary>
        public static void AtomicText(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>Sharing and lock violations, and a file that changed while hashed, are worth a retry.</summary>
        public static bool IsTransient(Exception ex)
        {
            if (ex is UnstableFileException) return true;
            int code = ex.HResult & 0xFFFF;
            return ex is IOException && (code == 32 || code == 33);
        }

        /// <summary>Hex digits only, lowercase; dashes and blanks dropped. Null stays null.</summary>
        public static string NormalizeHex(string hex)
        {
            if (hex == null) return null;
            return new string(hex.Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        }

        /// <summary>The BitConverter.ToString form: upper-case byte pairs joined by dashes.</summary>
        public static string DashedUpper(string hex)
        {
            string plain = NormalizeHex(hex);
            if (plain == null) return null;
            var pairs = new List<string>();
            for (int i = 0; i < plain.Length; i += 2) pairs.Add(plain.Substring(i, Math.Min(2, plain.Length - i)).ToUpperInvariant());
            return string.Join("-", pairs);
        }

        /// <summary>Files the player owns (the game's settings) are never updated or verified.</summary>
        public static bool IsUserLocalPath(string relative)
        {
            return relative != null && relative.Replace('\\', '/').StartsWith(UserLocalFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A relative path on the patch server made of plain segments, else null.</summary>
        public static string SafeRelative(string path)
        {
            return path != null && Regex.IsMatch(path, "^[A-Za-z0-9_-][A-Za-z0-9._-]*(/[A-Za-z0-9_-][A-Za-z0-9._-]*)*$") ? path : null;
        }
    }

    /// <summary>Parses the envelope {"Payload":base64,"Signature":base64}; null when it is not one.</summary>
    public static class FastEnvelopeParser
    {
        public static Envelope Parse(string text)
        {
            try
            {
                var map = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text) as IDictionary<string, object>;
                if (map == null) return null;
                object payload, signature;
                map.TryGetValue("Payload", out payload);
                map.TryGetValue("Signature", out signature);
                if (!(payload is string) || !(signature is string)) return null;
                return new Envelope { Payload = (string)payload, Signature = (string)signature };
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
    }

    /// <summary>Parses the feed {"Format","Policy","Revision","Files":[{"Path","Hash","Size"}]}; throws on anything else.</summary>
    public static class FastFeedParser
    {
        public static Feed Parse(string text)
        {
            var map = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 8 }.DeserializeObject(text) as IDictionary<string, object>;
            if (map == null) throw new FormatException("The feed is not a JSON object.");
            var files = Field(map, "Files") as object[];
            if (files == null) throw new FormatException("The feed has no file list.");
            var entries = new Entry[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                var file = files[i] as IDictionary<string, object>;
                if (file == null) throw new FormatException("A feed file is not an object.");
                entries[i] = new Entry { Path = Field(file, "Path") as string, Hash = Field(file, "Hash") as string, Size = Number(file, "Size") };
                if (entries[i].Path == null || entries[i].Hash == null) throw new FormatException("A feed file lacks its path or hash.");
            }
            return new Feed { Format = (int)Number(map, "Format"), Policy = (int)Number(map, "Policy"), Revision = Number(map, "Revision"), Files = entries };
        }

        static object Field(IDictionary<string, object> map, string name)
        {
            object value;
            if (!map.TryGetValue(name, out value)) throw new FormatException("The feed lacks " + name + ".");
            return value;
        }

        static long Number(IDictionary<string, object> map, string name)
        {
            object value = Field(map, name);
            if (value is int) return (int)value;
            if (value is long) return (long)value;
            throw new FormatException("The feed's " + name + " is not a whole number.");
        }
    }
}
