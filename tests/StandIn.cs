using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace BrimeTix
{
    // Starts the SQL Server stand-in from stubs/ on a free port, with a data folder of the test's own.
    internal sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the folder exists when logins.txt
        /// is written.
        /// </summary>
        public readonly string Data = Temp();
        private readonly int port;
        private readonly Process process;

        public StandIn()
        {
            // One login per line: user, password and role.
            File.WriteAllText(Path.Combine(Data, "logins.txt"), "sa Secret1 sysadmin\nreader Read1 db_datareader\nwriter Write1 db_datawriter\n");
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // Runs from the test output folder, where SqlServer.exe is expected.
            process = Process.Start(new ProcessStartInfo("mono", "SqlServer.exe \"" + Data + "\" " + port)
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            // It prints this line once it listens.
            while (!process.StandardOutput.ReadLine().Contains("stand-in on")) { }
        }

        public static string Temp()
        {
            // Format N gives 32 hex digits without hyphens, so each call makes a new folder.
            string dir = Path.Combine(Path.GetTempPath(), "bridge-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Database(string name, string updateability, string text)
        {
            File.WriteAllText(Path.Combine(Data, name + ".mdf"), text);
            // Each line gives name, updateability, then a file entry of logical name, D and the
            // file name.
            File.AppendAllText(Path.Combine(Data, "databases.txt"), name + "\t" + updateability + "\t" + name + "|D|" + name + ".mdf\n");
        }

        public Settings Login(string user, string password, string database)
        {
            var s = new Settings { Mode = "copy", Server = "127.0.0.1," + port, Database = database, Auth = "sql", User = user };
            s.SetPassword(password);
            return s;
        }

        /// <summary>
        /// Kills the process; the temp data folder is left on disk.
        /// </summary>
        public void Dispose() { process.Kill(); process.Dispose(); }
    }
}
