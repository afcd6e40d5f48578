using System.Data.SqlClient;

namespace BrimeTix
{
    internal static class DatabaseConnections
    {
        /// <summary>Windows sign-in unless the settings say "sql". readOnly asks the server for read-only intent.</summary>
        public static string ConnectionString(Settings s, string database, bool readOnly)
        {
            var b = new SqlConnectionStringBuilder { DataSource = s.Server, InitialCatalog = database };
            if (readOnly) b.ApplicationIntent = ApplicationIntent.ReadOnly;
            if (s.Auth == "sql") { b.UserID = s.User; b.Password = s.Password(); }
            else b.IntegratedSecurity = true;
            return b.ConnectionString;
        }
    }
}
