using System;
using System.Data.SqlClient;

namespace BrimeTix
{
    // Opens the database named in the settings, and hands the connection back only when nothing
    // the bridge does through it could change that database.
    internal static class Open
    {
        // In the order of the columns after the first two in the query below.
        private static readonly string[] Rights = { "sysadmin", "db_owner", "db_datawriter", "db_ddladmin", "INSERT", "UPDATE", "DELETE", "ALTER" };

        public static SqlConnection Checked(Settings s, Action<string> log, out SqlLoginInfo info)
        {
            var c = new SqlConnection(DatabaseConnections.ConnectionString(s, s.Database, true));
            try
            {
                c.Open();
                info = new SqlLoginInfo();
                using (var cmd = new SqlCommand("SELECT SUSER_SNAME(), CAST(DATABASEPROPERTYEX(DB_NAME(), 'Updateability') AS nvarchar(20)), "
                    + "IS_SRVROLEMEMBER('sysadmin'), IS_ROLEMEMBER('db_owner'), IS_ROLEMEMBER('db_datawriter'), IS_ROLEMEMBER('db_ddladmin'), "
                    + "HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'INSERT'), HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'UPDATE'), "
                    + "HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'DELETE'), HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'ALTER')", c))
                using (var r = cmd.ExecuteReader())
                {
                    r.Read();
                    info.Login = Convert.ToString(r[0]);
                    info.ReadOnly = Convert.ToString(r[1]) == "READ_ONLY";
                    for (int i = 0; i < Rights.Length; i++)
                        if (Convert.ToString(r[i + 2]) == "1") info.CanChange.Add(Rights[i]);
                }
                string could = info.CanChange.Count == 0 ? "nothing" : string.Join(", ", info.CanChange);
                log("Signed in to " + s.Database + " as " + info.Login + ". The database is " + (info.ReadOnly ? "read-only" : "writable") + "; the login could change: " + could + ".");
                // A read-only database (the copy) cannot be changed whatever the login may do.
                if (!info.ReadOnly && info.CanChange.Count > 0)
                    throw new InvalidOperationException("The login " + info.Login + " could change " + s.Database + " (" + could + "). The bridge never writes: ask HVMS support for a login that can only read (db_datareader) and enter that one.");
                return c;
            }
            catch { c.Dispose(); throw; }
        }
    }
}
