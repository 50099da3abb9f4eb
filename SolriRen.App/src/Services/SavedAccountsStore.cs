using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LanneRel.Shared;

namespace SolriRen.App.Services
{
    /// <summary>
    /// Local store of the accounts the user marked "remember this login" in the
    /// account manager. DPAPI (CurrentUser) protects both fields, so neither the
    /// mail nor the password sits on disk in plain text. The file lives under the
    /// shared data root (Paths.Data).
    /// </summary>
    public static class SavedAccountsStore
    {
        public readonly record struct SavedAccount(string Email, string Password);

        private static string FilePath => Path.Combine(Paths.Data, "hub", "saved_accounts.dat");

        /// <summary>
        /// Loads the saved accounts; an unreadable or tampered entry is skipped,
        /// never crashes. When the primary file yields nothing, the previous
        /// generation in <c>.bak</c> is tried instead.
        /// </summary>
        public static List<SavedAccount> Load()
        {
            var list = Decode(TryReadLines(FilePath));
            // The backup is read only when the primary yields no entries at all. A primary that is
            // partly readable wins, even if the backup holds more.
            if (list.Count == 0) list = Decode(TryReadLines(FilePath + ".bak"));
            return list;
        }

        /// <summary>Reads all lines, or null when the file does not exist / cannot be read.</summary>
        private static string[]? TryReadLines(string path)
        {
            try { return File.Exists(path) ? File.ReadAllLines(path) : null; }
            catch { return null; }
        }

        private static List<SavedAccount> Decode(string[]? lines)
        {
            var list = new List<SavedAccount>();
            if (lines is not null)
                foreach (var line in lines)
                {
                    // Each line is "base64(mail)|base64(password)". Base64 never contains '|', so
                    // any other part count means a damaged line, which is skipped.
                    var parts = line.Split('|', StringSplitOptions.None);
                    if (parts.Length != 2) continue;
                    // DPAPI CurrentUser data from another Windows user, or altered bytes, throws
                    // here. Only that entry is dropped.
                    try { list.Add(new SavedAccount(Unprotect(parts[0]), Unprotect(parts[1]))); }
                    catch { /* tampered or foreign-user entry: skipped */ }
                }
            return list;
        }

        private static string Unprotect(string b64)
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
