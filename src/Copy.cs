/*
 * Restores a read-only database on this PC from the newest finished .bak in the chosen backup
 * folder, and schedules that refresh daily. Refresh makes its checks in order: copy mode, a name
 * that passes SafeName, a finished backup from NewestBackup, a SQL Server on this same machine,
 * and no unapproved other user databases. Only after all of them does it copy the file locally and
 * run the restore. OtherDatabases runs the same database query so the window can ask about the
 * list beforehand, and Refresh refuses when the list differs from the stored OtherDatabasesOk.
 * Problems surface as exceptions whose messages go to the log.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BrimeTix
{
    // Makes the copy: a database on this PC, restored from HVMS's own .bak file.
    internal static class Copy
    {
        public const string LocalFolder = @"C:\NORVOTEC_Copy";

        /// <summary>HVMS writes each night's backup to its own folder; take the newest .bak file that looks finished.</summary>
        public static FileInfo NewestBackup(string folder, DateTime now)
        {
            // A blank or missing folder gives null, which Refresh reports as having no finished
            // backup.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            var files = new List<FileInfo>();
            var here = new DirectoryInfo(folder);
            files.AddRange(here.GetFiles("*.bak"));
            // Only one level of subfolders is searched.
            foreach (var sub in here.GetDirectories())      // some sites put each night in a dated folder
            {
                // A subfolder that cannot be read is skipped instead of stopping the search.
                try { files.AddRange(sub.GetFiles("*.bak")); } catch { }
            }
            // Empty files and files written in the last 30 minutes are skipped as possibly
            // unfinished: at 05:00 a file last written at 04:45 is skipped, while one from 04:20
            // qualifies.
            return files
                .Where(f => f.Length > 0 && (now - f.LastWriteTime).TotalMinutes >= 30)
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();
        }

        /// <summary>A copy's name: letters, digits or _ only, and it must contain COPY.</summary>
        public static bool SafeName(string name)
        {
            // "HVMS_COPY" passes; "HVMS" fails for lacking COPY and "my copy" fails on the space.
            // This rule matters because the name is later pasted into bracketed ALTER DATABASE
            // text.
            return !string.IsNullOrEmpty(name)
                && Regex.IsMatch(name, @"^[A-Za-z0-9_]{1,100}$")
                && name.IndexOf("COPY", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Restore (or restore over) the copy from the newest backup file. Throws with an honest message on any problem.</summary>
        public static void Refresh(Settings s, Action<string> log)
        {
            if (s.Mode != "copy") throw new InvalidOperationException("Refresh is only for a copy on this PC.");
            string name = s.Database.Trim();
            if (!SafeName(name)) throw new InvalidOperationException("The copy's name must be letters, digits or _ and contain COPY (HVMS_COPY).");
            FileInfo bak = NewestBackup(s.BackupFolder, DateTime.Now);
            if (bak == null) throw new InvalidOperationException("No finished backup file (.bak, untouched for 30 minutes) in " + (string.IsNullOrWhiteSpace(s.BackupFolder) ? "(no folder chosen)" : s.BackupFolder) + ".");
            log("Newest backup: " + bak.FullName + " (" + (bak.Length / 1048576.0).ToString("N0", CultureInfo.InvariantCulture) + " MB, " + bak.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ").");

            // Connects to master because the copy may not exist yet and is replaced during the
            // restore.
            using (var connection = new SqlConnection(DatabaseConnections.ConnectionString(s, "master", false)))
            {
                connection.Open();
                string machine = Scalar(connection, "SELECT CAST(SERVERPROPERTY('MachineName') AS nvarchar(128))");
                // Scalar returns "" for a null result, so an unknown machine name also fails this
                // comparison and stops the refresh.
                if (!string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("This SQL Server is on " + machine + ", not on this PC. The copy is only ever made in this PC's own SQL Server.");

                // Other user databases on this instance: on the HVMS server they'd mean we may be ON the HVMS server.
                var others = new List<string>();
                using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name", connection))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string n = r.GetString(0);
                        // Databases whose names contain COPY in any case are left out, so earlier
                        // copies do not count as other databases.
                        if (n.IndexOf("COPY", StringComparison.OrdinalIgnoreCase) < 0) others.Add(n);
                    }
                string othersKey = string.Join(",", others.ToArray());
                // The same comma-joined key the window stores, so a list approved there passes
                // here.
                if (others.Count > 0 && othersKey != s.OtherDatabasesOk)
                    throw new InvalidOperationException("This SQL Server also holds " + string.Join(", ", others.ToArray()) + ". If this PC is the HVMS server, stop: the copy must be made on another PC. If these are yours, press Refresh in the window once and answer the question.");

                Directory.CreateDirectory(LocalFolder);
                string local = Path.Combine(LocalFolder, bak.Name);
                // Copy only when the local file's size or date differ from the backup file's.
                if (!File.Exists(local) || new FileInfo(local).Length != bak.Length || File.GetLastWriteTime(local) != bak.LastWriteTime)
                {
                    log("Copying the backup file to " + local + " …");
                    File.Copy(bak.FullName, local, overwrite: true);
                    // Copying the backup's write time onto the local file makes the next run's
                    // comparison match.
                    File.SetLastWriteTime(local, bak.LastWriteTime);
                }
                // Removes other .bak files left in the local folder, so only the current one is
                // kept; files that cannot be deleted are left in place.
                foreach (string old in Directory.GetFiles(LocalFolder, "*.bak"))
                    if (!string.Equals(old, local, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(old); } catch { }

                string dataFolder = Scalar(connection, "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(400))");
                // When the instance reports no default data path, master's first file's folder is
                // used instead.
                if (string.IsNullOrEmpty(dataFolder)) dataFolder = Path.GetDirectoryName(Scalar(connection, "SELECT physical_name FROM sys.master_files WHERE database_id = 1 AND file_id = 1"));

                // Restore each of HVMS's files, moving it into this PC's SQL Server's own data folder.
                var files = new List<string[]>();
                using (var cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @p", connection))
                {
                    cmd.Parameters.AddWithValue("@p", local);
                    cmd.CommandTimeout = 600;
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) files.Add(new[] { Convert.ToString(r["LogicalName"]), Convert.ToString(r["Type"]) });
                }
                if (files.Count == 0) throw new InvalidOperationException("The backup file lists no database files.");

                var sql = new System.Text.StringBuilder();
                // Setting single user with immediate rollback drops other connections to an
                // existing copy so REPLACE can overwrite it; the name goes through EXEC because
                // ALTER DATABASE takes it as written text, not as a parameter.
                sql.Append("IF DB_ID(@db) IS NOT NULL EXEC('ALTER DATABASE [" + name + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE'); ");
                sql.Append("RESTORE DATABASE @db FROM DISK = @p WITH REPLACE, RECOVERY");
                var restore = new SqlCommand("", connection);
                restore.Parameters.AddWithValue("@db", name);
                restore.Parameters.AddWithValue("@p", local);
                for (int i = 0; i < files.Count; i++)
                {
                    // For a list of a data file then a log, the targets become HVMS_COPY_0.mdf and
                    // HVMS_COPY_1.ldf; later data files get .ndf.
                    string ext = files[i][1] == "L" ? ".ldf" : (i == 0 ? ".mdf" : ".ndf");
                    sql.Append(", MOVE @l" + i + " TO @f" + i);
                    restore.Parameters.AddWithValue("@l" + i, files[i][0]);
                    restore.Parameters.AddWithValue("@f" + i, Path.Combine(dataFolder, name + "_" + i + ext));
                }
                // After the restore the database is reopened to all users and then made read-only.
                sql.Append("; ALTER DATABASE [" + name + "] SET MULTI_USER; ALTER DATABASE [" + name + "] SET READ_ONLY WITH ROLLBACK IMMEDIATE;");
                restore.CommandText = sql.ToString();
                // A timeout of 0 lets the restore run as long as it needs.
                restore.CommandTimeout = 0;
                log("Restoring into " + name + " on this PC (this can take a while)…");
                var watch = Stopwatch.StartNew();
                try { restore.ExecuteNonQuery(); }
                catch (SqlException ex)
                {
                    // Only these error numbers, or an access-denied message, are turned into the
                    // explanations shown; any other SqlException is rethrown unchanged.
                    if (ex.Number == 1827 || ex.Number == 1105)
                        throw new InvalidOperationException("The copy is bigger than SQL Server Express takes (10 GB). Ask HVMS support or IT about a larger SQL Server edition on this PC. (" + ex.Message + ")");
                    if (ex.Number == 3201 || ex.Message.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0)
                        throw new InvalidOperationException("SQL Server on this PC could not read " + local + ". Give its service (NT Service\\MSSQL$SQLEXPRESS) read access to " + LocalFolder + ". (" + ex.Message + ")");
                    if (ex.Number == 3169) throw new InvalidOperationException("The backup comes from a newer SQL Server than the one on this PC. Install the same version or newer. (" + ex.Message + ")");
                    throw;
                }
                finally { restore.Dispose(); }
                // Minutes are rounded to one decimal, so 12.34 minutes is logged as 12.3.
                log("Copy refreshed from " + bak.Name + " in " + Math.Round(watch.Elapsed.TotalMinutes, 1).ToString(CultureInfo.InvariantCulture) + " min. It is read-only.");
            }
        }

        private static string Scalar(SqlConnection c, string sql)
        {
            using (var cmd = new SqlCommand(sql, c))
            { object o = cmd.ExecuteScalar(); return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        }

        /// <summary>Other user databases already on this SQL Server instance, ignoring the copies.</summary>
        public static List<string> OtherDatabases(Settings s)
        {
            var rows = new List<string>();
            using (var connection = new SqlConnection(DatabaseConnections.ConnectionString(s, "master", false)))
            {
                connection.Open();
                // Database ids above 4 leave out SQL Server's system databases.
                using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name", connection))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string n = r.GetString(0);
                        if (n.IndexOf("COPY", StringComparison.OrdinalIgnoreCase) < 0) rows.Add(n);
                    }
            }
            return rows;
        }

        /// <summary>Make the restore run by itself every morning at 5:00 by scheduling this program.</summary>
        public static void ScheduleDaily(Action<string> log)
        {
            string exe = Application.ExecutablePath;
            var info = new ProcessStartInfo("schtasks.exe",
                "/Create /F /SC DAILY /ST 05:00 /TN \"NORVOTEC Bridge - refresh the copy\" /TR \"\\\"" + exe + "\\\" /refresh\"");
            info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
            // Standard output and then error are read to the end before waiting for exit, and
            // their combined text is logged only when schtasks returns a nonzero exit code.
            using (var p = Process.Start(info)) { string outp = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit(); log(p.ExitCode == 0 ? "Windows will refresh the copy every day at 5:00 (while this PC is on and you are signed in)." : "Could not make the Windows task: " + outp.Trim()); }
        }
    }
}
