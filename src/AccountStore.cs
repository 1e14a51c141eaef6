/*
 * Keeps one Windows user's signed-in accounts in memory, keyed by trimmed upper-cased name, and
 * mirrors them to a file sealed with ProtectedData for the current user. Every public method works
 * under one lock, and each change ends in Save. Save writes, through a temporary file, only the
 * entries that have a device token or a remembered session. If the file could not be read at
 * construction, Save first merges it under the in-memory entries, guided by the revoked and
 * forgotten sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DaldaRia
{
    // Same-device account list kept per Windows user. A token may still expire, be
    // revoked, or disappear with Windows profile loss; callers then ask for the normal
    // credentials and replace the matching account only after success.
    internal sealed class AccountStore
    {
        public const string FileName = "contas.dat";
        private readonly string path;

        /// <summary>
        /// Passed to both Protect and Unprotect. A file sealed with other bytes fails to open, so
        /// ReadFile reports Invalid and Load deletes it.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DaldaRia/contas/1");

        private readonly object gate = new object();
        /// <summary>
        /// Becomes false only when the file existed but could not be read at construction. While it
        /// is false, Save first calls Reconcile so the file's rows are merged rather than
        /// overwritten unseen, and Forget records names even when they are not in memory.
        /// </summary>
        private bool loaded = true;
        private readonly Dictionary<string, StoredAccount> accounts = new Dictionary<string, StoredAccount>();
        /// <summary>
        /// Names whose device token was cleared on purpose, so a merge from the file must not bring
        /// the old token back. A new token in SignedIn, or Forget, lifts the mark.
        /// </summary>
        private readonly HashSet<string> revoked = new HashSet<string>();
        /// <summary>
        /// Names removed with Forget. Later merges skip their file rows until SignedIn uses the
        /// name again.
        /// </summary>
        private readonly HashSet<string> forgotten = new HashSet<string>();

        public static string DefaultFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanveBex"); }
        }

        public AccountStore(string folder) { path = Path.Combine(folder, FileName); Load(); }

        /// <summary>
        /// Null becomes empty and " alice " becomes "ALICE", so lookups ignore case and outer
        /// spaces. The stored Account keeps its own spelling.
        /// </summary>
        private static string Key(string account) { return (account ?? "").Trim().ToUpperInvariant(); }

        public List<StoredAccount> All()
        {
            lock (gate)
                return accounts.Values.Select(Copy).OrderBy(item => Key(item.Account), StringComparer.Ordinal).ToList();
        }

        public StoredAccount Find(string account)
        {
            StoredAccount item;
            lock (gate)
                return accounts.TryGetValue(Key(account), out item) ? Copy(item) : null;
        }

        private static StoredAccount Copy(StoredAccount item)
        {
            return new StoredAccount
            {
                Account = item.Account, EmailMasked = item.EmailMasked,
                DeviceToken = item.DeviceToken, Session = item.Session,
                Remember = item.Remember, LastUsed = item.LastUsed,
            };
        }

        // Wall time alone can repeat or move backwards across resume and clock sync.
        // Keep the millisecond scale, but require a later use than every known account.
        private long NextUse()
        {
            long wall = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10000;
            long latest = accounts.Count == 0 ? 0 : accounts.Values.Max(item => item.LastUsed);
            // The wall value is milliseconds since the Unix epoch. With wall 900 and a latest use
            // of 1000 after the clock moved back, the result is 1001; with wall 5000 it stays
            // 5000.
            return Math.Max(wall, latest + 1);
        }

        public void Touch(string account)
        {
            StoredAccount found;
            lock (gate)
            {
                if (!accounts.TryGetValue(Key(account), out found)) return;
                found.LastUsed = NextUse();
                Save();
            }
        }

        public void SignedIn(string account, string emailMasked, string session, string deviceToken, bool remember)
        {
            lock (gate)
            {
                string key = Key(account);
                // A new sign-in undoes an earlier Forget, so file rows under this name may merge
                // in again.
                forgotten.Remove(key);
                StoredAccount item;
                if (!accounts.TryGetValue(key, out item))
                {
                    accounts[key] = item = new StoredAccount { Account = key };
                }
                if (!String.IsNullOrWhiteSpace(account)) item.Account = account.Trim();
                bool wasRemembered = item.Remember;
                if (!String.IsNullOrEmpty(emailMasked)) item.EmailMasked = emailMasked;
                // An empty token keeps the one already held, and a new token ends any revocation.
                if (!String.IsNullOrEmpty(deviceToken))
                {
                    item.DeviceToken = deviceToken;
                    revoked.Remove(key);
                }
                item.Session = session ?? "";
                // Remember without a session is stored as false: remember true with a null session
                // gives Session "" and Remember false.
                item.Remember = remember && item.Session.Length > 0;
                item.LastUsed = NextUse();
                // When the write fails and nothing is to be remembered, the file is deleted if it
                // may still hold a session for this name. That is the case when one was remembered
                // before or the file was never read. Deleting drops every account's row.
                if (!Save())
                    if (!item.Remember) { if (wasRemembered || !loaded) try { File.Delete(path); } catch (Exception) { } }
            }
        }

        // Drop the refresh proof locally. The device token remains for normal password catch-up.
        public void RemoveSession(string account)
        {
            StoredAccount item;
            lock (gate)
            {
                if (!accounts.TryGetValue(Key(account), out item)) return;
                item.Session = ""; item.Remember = false;
                // A failed write would leave the old session on disk, so the whole file is deleted
                // instead.
                if (!Save()) { try { File.Delete(path); } catch (Exception) { } }
            }
        }

        // An expired session is different from a removed device trust. The account entry
        // survives so it can still be offered, but this computer may not skip
        // verification until a new proof is issued.
        public void RemoveDeviceToken(string account)
        {
            StoredAccount item;
            lock (gate)
            {
                if (!accounts.TryGetValue(Key(account), out item)) return;
                item.DeviceToken = "";
                // Marking the name keeps a later merge from a file read from restoring the token.
                // Save's result is not checked, so memory reflects the removal even when the write
                // fails.
                revoked.Add(Key(account));
                Save();
            }
        }

        public void Forget(string account)
        {
            lock (gate)
            {
                string key = Key(account);
                bool had = accounts.Remove(key);
                revoked.Remove(key);
                // An unknown name needs nothing more once the file was read. While it was not, the
                // file may still hold a row for it, so the name is recorded in forgotten anyway.
                if (!had && loaded) return;
                forgotten.Add(key); // hide even a present unreadable file row
                if (!Save()) { try { File.Delete(path); } catch (Exception) { } }
            }
        }

        /// <summary>
        /// Missing: no file. Loaded: parsed and merged. Busy: present but not readable now.
        /// Invalid: read but could not be unsealed or parsed.
        /// </summary>
        private enum Read { Missing, Loaded, Busy, Invalid }

        private void Load()
        {
            switch (ReadFile(accounts))
            {
            case Read.Loaded: break;
            case Read.Missing: break;
            // The file is kept and loaded turns false, so the next Save retries the read before
            // writing.
            case Read.Busy: loaded = false; break;
            default: DiscardFile(); break; // only a readable but invalid file may be removed
            }
        }

        private Read ReadFile(Dictionary<string, StoredAccount> into)
        {
            if (!File.Exists(path)) return Read.Missing;
            byte[] sealedValue;
            try { sealedValue = File.ReadAllBytes(path); }
            // A concurrent delete/replace is not proof of corruption.
            catch (FileNotFoundException) { return Read.Missing; }
            catch (DirectoryNotFoundException) { return Read.Missing; }
            catch (IOException) { return Read.Busy; }
            catch (UnauthorizedAccessException) { return Read.Busy; }
            try
            {
                // Unsealing uses the same entropy and current-user scope as Save. A file from
                // another user or a lost profile throws here and ends as Invalid.
                byte[] json = ProtectedData.Unprotect(sealedValue, Entropy, DataProtectionScope.CurrentUser);
                var serializer = new JavaScriptSerializer();
                var root = serializer.DeserializeObject(new UTF8Encoding(false, true).GetString(json)) as Dictionary<string, object>;
                var rows = root != null && root.ContainsKey("accounts") ? root["accounts"] as System.Collections.IEnumerable : null;
                // A missing or non-list accounts member makes the whole file Invalid, while single
                // bad rows below are only skipped.
                if (rows == null) return Read.Invalid;
                var parsed = new Dictionary<string, StoredAccount>();
                foreach (object value in rows)
                {
                    var data = value as Dictionary<string, object>;
                    if (data == null) continue;
                    string account = Text(data, "account").Trim();
                    string key = Key(account);
                    if (key.Length == 0) continue;
                    var item = new StoredAccount
                    {
                        Account = account, EmailMasked = Text(data, "email_masked"),
                        DeviceToken = Text(data, "device_token"), Session = Text(data, "session"),
                        LastUsed = Number(data, "last_used"),
                    };
                    // Save writes a session only for remembered entries, so a stored session means
                    // it was remembered.
                    item.Remember = item.Session.Length > 0;
                    parsed[key] = item;
                }
                foreach (var pair in parsed)
                {
                    if (forgotten.Contains(pair.Key)) continue;
                    StoredAccount current;
                    if (!into.TryGetValue(pair.Key, out current)) into[pair.Key] = pair.Value;
                    else
                    {  // a deliberate later sign-in/revocation already owns this name
                        if (current.DeviceToken.Length == 0 && !revoked.Contains(pair.Key))
                            current.DeviceToken = pair.Value.DeviceToken;
                        if (current.EmailMasked.Length == 0) current.EmailMasked = pair.Value.EmailMasked;
                        // Taking the larger LastUsed keeps NextUse above every time read from the
                        // file.
                        current.LastUsed = Math.Max(current.LastUsed, pair.Value.LastUsed);
                    }
                }
                return Read.Loaded;
            }
            catch (Exception) { return Read.Invalid; }
        }

        private void DiscardFile()
        {
            try { File.Delete(path); } catch (Exception) { }
        }

        private bool Reconcile()
        {
            if (loaded) return true;
            switch (ReadFile(accounts))
            {
            // While the file is still busy, Save gives up without writing and the next Save tries
            // again.
            case Read.Busy: return false;
            case Read.Invalid: DiscardFile(); break;
            }
            // Missing, Loaded and Invalid (after deletion) all end the retries, so the file is
            // merged at most once.
            loaded = true;
            return true;
        }

        private static string Text(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) && value is string ? (string)value : "";
        }

        private static long Number(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || value == null) return 0;
            long parsed = 0;
            // The serializer gives int, long or decimal for numbers. A decimal outside the long
            // range becomes 0, a fraction is cut (1700.9 gives 1700), other types give 0, and
            // negatives are raised to 0.
            if (value is int) parsed = (int)value;
            else if (value is long) parsed = (long)value;
            else if (value is decimal) { try { parsed = (long)(decimal)value; } catch (OverflowException) { parsed = 0; } }
            return Math.Max(0, parsed);
        }

        private bool Save()
        {
            string temp = path + ".tmp";
            try
            {
                // No write happens while the file is still unread, so its rows are not lost.
                if (!Reconcile()) return false;
                // && binds tighter than ||, so an entry is written when it has a device token or a
                // remembered session. Other entries stay in memory only and are gone at the next
                // start.
                var keep = accounts.Values.Where(item => item.DeviceToken.Length > 0 || item.Remember && item.Session.Length > 0).ToList();
                if (keep.Count == 0)
                {
                    if (File.Exists(path)) File.Delete(path);
                    return true;
                }
                var rows = keep.OrderBy(item => Key(item.Account), StringComparer.Ordinal).Select(item =>
                    {
                        var data = new Dictionary<string, object>();
                        data["account"] = item.Account;
                        data["email_masked"] = item.EmailMasked;
                        data["device_token"] = item.DeviceToken;
                        if (item.Remember && item.Session.Length > 0) data["session"] = item.Session;
                        if (item.LastUsed > 0) data["last_used"] = item.LastUsed;
                        return data;
                    }).ToList();
                var manifest = new Dictionary<string, object>();
                manifest["version"] = 1;
                manifest["accounts"] = rows;
                byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
                byte[] sealedValue = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing beside the file and then replacing or moving it means a reader sees the
                // old or the new content, never a half-written file.
                File.WriteAllBytes(temp, sealedValue);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            }
            catch (Exception)
            {
                // Any failure removes the temporary file and reports false. Callers decide whether
                // to delete the main file.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
                return false;
            }
        }
    }
}
