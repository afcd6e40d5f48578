using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

// Folder.Root and Copy.LocalFolder are one folder each for all tests, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrimeTix
{
    public class BridgeTests
    {
        /// <summary>
        /// Receives messages from every method that takes a log callback. xUnit builds a new
        /// instance for each test, so each test starts with an empty list.
        /// </summary>
        private readonly List<string> log = new List<string>();

        /// <summary>
        /// Creates the parent folder, writes the text, then backdates the file by minutesAgo. The
        /// time is set last because writing the text would reset it to now.
        /// </summary>
        private static void Bak(string path, int minutesAgo, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesAgo));
        }

        /// <summary>
        /// Builds a fresh temp folder holding monday.bak at the top, 1500 minutes old, and
        /// tuesday.bak one folder down, 60 minutes old. Only tuesday.bak lists dbo.Patients, which
        /// lets tests see which backup was restored.
        /// </summary>
        private static string Backups()
        {
            string dir = StandIn.Temp();
            Bak(Path.Combine(dir, "monday.bak"), 1500, "file HVMS D\nfile HVMS_log L\ntable dbo.Old Id:int\n");
            Bak(Path.Combine(dir, "2026-12-12", "tuesday.bak"), 60, "file HVMS D\nfile HVMS_log L\ntable dbo.Patients Id:int Name:nvarchar\n");
            return dir;
        }

        [Fact]
        public void SettingsComeBackFromANewLoadWithThePasswordProtected()
        {
            var s = new Settings { Mode = "server", Server = "db1", Database = "HVMS", Auth = "sql", User = "reader", BackupFolder = "/b", OtherDatabasesOk = "A,B" };
            s.SetPassword("Pa55word!");
            s.Save();
            Settings back = Settings.Load();
            Assert.Equal(new[] { "server", "db1", "HVMS", "sql", "reader", "/b", "A,B", "Pa55word!" },
                new[] { back.Mode, back.Server, back.Database, back.Auth, back.User, back.BackupFolder, back.OtherDatabasesOk, back.Password() });
            // Reads the raw settings.txt under Folder.Root to show the password is not stored as
            // typed.
            Assert.DoesNotContain("Pa55word!", File.ReadAllText(Path.Combine(Folder.Root, "settings.txt")));
        }

        [Fact]
        public void TheDailyTaskIsMadeWithTheSchedulerStandIn()
        {
            // Climbs four levels from the test output folder to stubs; tasks is an empty temp file
            // that the stub writes through SCHTASKS_FILE.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")), tasks = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("SCHTASKS_FILE", tasks);
            Copy.ScheduleDaily(log.Add);
            Assert.Equal("Windows will refresh the copy every day at 5:00 (while this PC is on and you are signed in).", log.Single());
            // Expects exactly one tab-separated line: the task name, DAILY, 05:00, then a quoted
            // absolute path followed by /refresh.
            Assert.Matches("^NORVOTEC Bridge - refresh the copy\tDAILY\t05:00\t\"/[^\"]+\" /refresh\n$", File.ReadAllText(tasks));
        }

        [Fact]
        public void TheScheduledRefreshEndsNonZeroAndLogsWhyBeforeAnythingIsSetUp()
        {
            // With no settings.txt nothing is configured, so Main returns 1 and the last line of
            // bridge.log carries the reason.
            File.Delete(Path.Combine(Folder.Root, "settings.txt"));
            Assert.Equal(1, Program.Main(new[] { "/refresh" }));
            Assert.EndsWith("Refresh stopped: Refresh is only for a copy on this PC.", File.ReadAllLines(Path.Combine(Folder.Root, "bridge.log")).Last());
        }

        [Fact]
        public void RefreshRestoresTheNewestBackupIntoAReadOnlyCopy()
        {
            // Disposing the StandIn kills the server process at the end of the block.
            using (var sql = new StandIn())
            {
                sql.Database("HVMS", "READ_WRITE", "file HVMS D\n");
                Settings s = sql.Login("sa", "Secret1", "HVMS_COPY");
                s.BackupFolder = Backups();
                // Answers for the HVMS database already on the server; without this, Refresh stops
                // as the next test shows.
                s.OtherDatabasesOk = "HVMS";
                Directory.CreateDirectory(Copy.LocalFolder);
                // A stale local backup placed beforehand; the assertion below shows Refresh leaves
                // only the newly chosen tuesday.bak.
                File.WriteAllText(Path.Combine(Copy.LocalFolder, "sunday.bak"), "file HVMS D\n");
                Copy.Refresh(s, log.Add);
                Assert.Equal(new[] { "tuesday.bak" }, Directory.GetFiles(Copy.LocalFolder, "*.bak").Select(Path.GetFileName));
                Assert.Contains("table dbo.Patients", File.ReadAllText(Path.Combine(sql.Data, "HVMS_COPY_0.mdf")));
                Assert.True(File.Exists(Path.Combine(sql.Data, "HVMS_COPY_1.ldf")));
                SqlLoginInfo info;
                using (Open.Checked(s, log.Add, out info)) Assert.True(info.ReadOnly);
            }
        }

        [Fact]
        public void RefreshStopsWhenTheServerHoldsOtherDatabasesNotAnsweredFor()
        {
            using (var sql = new StandIn())
            {
                sql.Database("HVMS", "READ_WRITE", "file HVMS D\n");
                sql.Database("OLD_COPY", "READ_ONLY", "file OLD D\n");
                Settings s = sql.Login("sa", "Secret1", "HVMS_COPY");
                s.BackupFolder = Backups();
                // Only HVMS is reported; OLD_COPY is not, and with OtherDatabasesOk unset Refresh
                // throws.
                Assert.Equal(new[] { "HVMS" }, Copy.OtherDatabases(s));
                var stop = Assert.Throws<InvalidOperationException>(() => Copy.Refresh(s, log.Add));
                Assert.StartsWith("This SQL Server also holds HVMS.", stop.Message);
            }
        }

        [Fact]
        public void NewestBackupTakesTheNewestFinishedFileHereOrOneLevelDown()
        {
            string dir = Backups();
            // Ten minutes old and newer than tuesday.bak, yet expected to be passed over, as is
            // the empty file one folder down.
            Bak(Path.Combine(dir, "still-writing.bak"), 10, "file HVMS D\n");
            Bak(Path.Combine(dir, "2026-12-12", "empty.bak"), 40, "");
            Assert.Equal("tuesday.bak", Copy.NewestBackup(dir, DateTime.Now).Name);
            // A folder that does not exist yields null rather than an exception.
            Assert.Null(Copy.NewestBackup(Path.Combine(dir, "missing"), DateTime.Now));
        }

        [Fact]
        public void SafeNameTakesOnlyPlainNamesWithCopy()
        {
            // Accepts a mixed-case name containing copy; rejects a name without copy, one with
            // brackets, spaces or dashes, and the empty string.
            Assert.True(Copy.SafeName("HVMS_copy2"));
            Assert.False(Copy.SafeName("HVMS"));
            Assert.False(Copy.SafeName("HVMS_COPY] SET OFFLINE --"));
            Assert.False(Copy.SafeName(""));
        }

        [Fact]
        public void TestTheConnectionOpensTheDatabaseWithAReadOnlyLogin()
        {
            using (var sql = new StandIn())
            {
                sql.Database("HVMS", "READ_WRITE", "file HVMS D\n");
                SqlLoginInfo info;
                // reader holds only db_datareader, so the writable HVMS opens and the log names
                // nothing it could change.
                using (var c = Open.Checked(sql.Login("reader", "Read1", "HVMS"), log.Add, out info))
                    Assert.Equal(System.Data.ConnectionState.Open, c.State);
                Assert.Equal("Signed in to HVMS as reader. The database is writable; the login could change: nothing.", log.Single());
            }
        }

        [Fact]
        public void OpenStopsALoginThatCouldChangeAWritableDatabaseOnly()
        {
            using (var sql = new StandIn())
            {
                sql.Database("HVMS", "READ_WRITE", "file HVMS D\n");
                sql.Database("HVMS_COPY", "READ_ONLY", "file HVMS D\n");
                SqlLoginInfo info;
                // writer on a writable database is refused, with its role and permissions listed.
                // sa on the read-only copy passes because the database itself is read-only.
                var stop = Assert.Throws<InvalidOperationException>(() => Open.Checked(sql.Login("writer", "Write1", "HVMS"), log.Add, out info));
                Assert.StartsWith("The login writer could change HVMS (db_datawriter, INSERT, UPDATE, DELETE).", stop.Message);
                using (Open.Checked(sql.Login("sa", "Secret1", "HVMS_COPY"), log.Add, out info)) Assert.True(info.ReadOnly);
                // An unknown database surfaces the server's own SqlException rather than an
                // InvalidOperationException.
                var missing = Assert.Throws<SqlException>(() => Open.Checked(sql.Login("reader", "Read1", "NOPE"), log.Add, out info));
                Assert.Equal(4060, missing.Number);
                Assert.StartsWith("Cannot open database \"NOPE\" requested by the login.", missing.Message);
            }
        }

        [Fact]
        public void TheMapListsEachTableWithItsColumns()
        {
            using (var sql = new StandIn())
            {
                // Tables are declared Visits first. The expected map lists them by name, Patients
                // first, with columns in declared order; Skip(1) passes over the map's first line.
                sql.Database("HVMS", "READ_WRITE", "file HVMS D\ntable dbo.Visits Id:int Day:date\ntable dbo.Patients Id:int Name:nvarchar\n");
                string path = Map.Make(sql.Login("reader", "Read1", "HVMS"), log.Add);
                Assert.Equal(new[] { "", "dbo.Patients", "    Id  int", "    Name  nvarchar", "", "dbo.Visits", "    Id  int", "    Day  date" }, File.ReadAllLines(path).Skip(1));
                Assert.Equal("The map of 2 tables and 4 columns is in " + path + ".", log.Last());
            }
        }
    }
}
