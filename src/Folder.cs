using System;
using System.Globalization;
using System.IO;

namespace BrimeTix
{
    // The program's own folder: the settings, the log and the database map, all in one place the user can open.
    internal static class Folder
    {
        public const string Root = @"C:\NORVOTEC_Bridge";

        /// <summary>The window sets this to show each log line; null when there is no window (/refresh).</summary>
        public static Action<string> Echo;

        private static readonly object gate = new object();

        /// <summary>Workers call this from their own threads, so the file is written under a lock.</summary>
        public static void Log(string line)
        {
            string stamped = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line;
            lock (gate)
            {
                Directory.CreateDirectory(Root);
                File.AppendAllText(Path.Combine(Root, "bridge.log"), stamped + Environment.NewLine);
            }
            Action<string> echo = Echo;
            if (echo != null) echo(stamped);
        }
    }
}
