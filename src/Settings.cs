using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrimeTix
{
    // What the window shows, kept as name=value lines in Folder.Root so the next start and the
    // scheduled /refresh use the same values.
    internal class Settings
    {
        public string Mode = "", Server = "", Database = "", Auth = "", User = "", BackupFolder = "", OtherDatabasesOk = "";

        // The password is kept only in DPAPI-protected form (this Windows user), never in plain text.
        private string protectedPassword = "";

        private static string FilePath { get { return Path.Combine(Folder.Root, "settings.txt"); } }

        /// <summary>No file yet (the first start) gives empty settings.</summary>
        public static Settings Load()
        {
            var s = new Settings();
            if (!File.Exists(FilePath)) return s;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string name = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (name == "ProtectedPassword") { s.protectedPassword = value; continue; }
                var field = typeof(Settings).GetField(name);
                if (field != null) field.SetValue(s, value);
            }
            return s;
        }

        public void Save()
        {
            var lines = typeof(Settings).GetFields().Select(f => f.Name + "=" + f.GetValue(this)).ToList();
            lines.Add("ProtectedPassword=" + protectedPassword);
            Directory.CreateDirectory(Folder.Root);
            File.WriteAllLines(FilePath, lines);
        }

        public string Password()
        {
            if (protectedPassword == "") return "";
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.CurrentUser));
        }

        public void SetPassword(string password)
        {
            protectedPassword = string.IsNullOrEmpty(password) ? ""
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }
    }
}
