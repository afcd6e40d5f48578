using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

namespace BrimeTix
{
    // The database map: the names of the tables and their columns, so the app's makers can see
    // what there is to read without seeing any data.
    internal static class Map
    {
        public static string Make(Settings s, Action<string> log)
        {
            var lines = new List<string> { "Tables and columns of " + s.Database + " on " + s.Server + " (names only, no data), "
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "." };
            int tables = 0, columns = 0;
            string last = null;
            SqlLoginInfo info;
            using (var c = Open.Checked(s, log, out info))
            using (var cmd = new SqlCommand("SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS ORDER BY TABLE_SCHEMA, TABLE_NAME, ORDINAL_POSITION", c))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string table = r.GetString(0) + "." + r.GetString(1);
                    if (table != last) { lines.Add(""); lines.Add(table); tables++; last = table; }
                    lines.Add("    " + r.GetString(2) + "  " + r.GetString(3));
                    columns++;
                }
            Directory.CreateDirectory(Folder.Root);
            // One file, so a new map replaces the last one.
            string path = Path.GetFullPath(Path.Combine(Folder.Root, "database-map.txt"));
            File.WriteAllLines(path, lines);
            log("The map of " + tables + " tables and " + columns + " columns is in " + path + ".");
            return path;
        }
    }
}
