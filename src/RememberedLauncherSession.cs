/*
 * Keeps one login cookie for a single origin across runs, stored in a file encrypted with Windows
 * DPAPI for the current user plus fixed extra entropy. Save reads the named cookie from a
 * CookieContainer, serializes it as JSON with its origin and expiry, encrypts it, and swaps it
 * into place through a temporary file. Restore reverses this and adds the cookie back only after
 * checking origin, expiry window and value format. Any record that fails a check or cannot be read
 * is deleted through Clear.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MivaBex
{
    public sealed class RememberedLauncherSession
    {
        public const string CookieName = "MuBeyondLauncher5h";

        public sealed class Record
        {
            public string Origin;
            public string Cookie;
            /// <summary>
            /// Expiry is stored as ticks and read back as UTC, so callers pass UTC times to Save.
            /// </summary>
            public long ExpiresTicks;
        }

        private readonly string path;
        private readonly Uri origin;
        /// <summary>
        /// The extra entropy must be identical for Protect and Unprotect; with any other string,
        /// stored records fail to decrypt and are deleted on restore.
        /// </summary>
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("MU Beyond / launcher session / v1");

        public RememberedLauncherSession(string folder, string address)
        {
            path = Path.Combine(folder, "session5h.dpapi");
            origin = new Uri(address);
        }

        // Restores the saved cookie only if the record is intact, belongs to this origin
        // and expires within five hours; any other record is deleted.
        public bool Restore(CookieContainer cookies)
        {
            try
            {
                if (!File.Exists(path)) return false;
                // Files over 8192 bytes are deleted without being decrypted.
                if (new FileInfo(path).Length > 8192) { Clear(); return false; }
                byte[] encrypted = File.ReadAllBytes(path);
                // Unprotect throws for data written by another user or for altered bytes, and the
                // outer catch then deletes the file.
                byte[] plain = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
                try
                {
                    Record item = new JavaScriptSerializer().Deserialize<Record>(Encoding.UTF8.GetString(plain));
                    DateTime expiry = new DateTime(item.ExpiresTicks, DateTimeKind.Utc);
                    // Expiry must lie in the future and at most 5 hours 2 minutes ahead, the same
                    // window Save enforces. The cookie value must be 16 to 128 letters, digits,
                    // commas or hyphens.
                    if (item.Origin != origin.AbsoluteUri
                        || expiry <= DateTime.UtcNow || expiry > DateTime.UtcNow.AddHours(5).AddMinutes(2)
                        || !Regex.IsMatch(item.Cookie ?? "", @"^[A-Za-z0-9,-]{16,128}$"))
                    { Clear(); return false; }
                    // Recreated as a host-only, secure, HTTP-only cookie for path / with the
                    // stored expiry.
                    cookies.Add(origin, new Cookie(CookieName, item.Cookie, "/", origin.Host)
                    { Secure = true, HttpOnly = true, Expires = expiry });
                    return true;
                }
                finally { Array.Clear(plain, 0, plain.Length); }
            }
            catch { Clear(); return false; }
        }

        // A repeated answer may refresh the exact server expiry; every write is
        // capped to five hours, and an invalid expiry deletes the record.
        public void Save(CookieContainer cookies, DateTime expiry)
        {
            if (expiry <= DateTime.UtcNow || expiry > DateTime.UtcNow.AddHours(5).AddMinutes(2)) { Clear(); return; }
            Cookie cookie = cookies.GetCookies(origin)[CookieName];
            // Nothing is saved, and any existing record is kept, when the cookie is missing or
            // lacks the Secure or HttpOnly flag.
            if (cookie == null || !cookie.Secure || !cookie.HttpOnly) return;
            byte[] bytes = null;
            // The unique temporary name sits beside the final file, so the later replace or move
            // stays on one volume.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".writing";
            try
            {
                bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Record
                {
                    Origin = origin.AbsoluteUri, Cookie = cookie.Value, ExpiresTicks = expiry.Ticks
                }));
                byte[] sealed_ = ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser);
                // CreateNew fails on a name clash, and Flush(true) pushes the bytes to disk before
                // the swap.
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { output.Write(sealed_, 0, sealed_.Length); output.Flush(true); }
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch
            {
                // A security record is never partially persisted, even if a platform API
                // throws between creating and replacing the final file.
            }
            finally
            {
                // The plaintext JSON is wiped and any leftover temporary file removed whether or
                // not the write succeeded.
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        public void Clear()
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
