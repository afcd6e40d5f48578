// Stand-in for SQL Server, which cannot run on Linux: a small TDS 7.4 server on 127.0.0.1 for the
// program's own SqlClient. It answers the statements the bridge sends from the files in its data
// folder, and holds names only (databases, files, tables, columns), never a row of data.
// Start: mono SqlServer.exe DATAFOLDER [PORT]. PORT is 1433 unless given; UDP 1434 answers the
// instance lookup (.\SQLEXPRESS) with PORT, for the stand-in that took it first.
// In the data folder:
//   logins.txt     a line a login: NAME PASSWORD ROLE... (sysadmin db_owner db_datawriter db_ddladmin db_datareader)
//   databases.txt  a line a user database, split by tabs: NAME, READ_WRITE or READ_ONLY, then a field
//                  a file: LOGICAL|D or L|PATH (in the data folder unless rooted)
// A database's first D file, and a .bak, hold a line a database file and a line a table:
//   file LOGICAL D|L
//   table SCHEMA.TABLE COLUMN:TYPE COLUMN:TYPE ...
// RESTORE writes the .bak to the first D file's MOVE target, and its own line to each other file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Expr = System.Func<System.Collections.Generic.Dictionary<string, object>, object>;
using Row = System.Collections.Generic.Dictionary<string, object>;
using Test = System.Func<System.Collections.Generic.Dictionary<string, object>, bool>;

namespace BrimeTix
{
    internal class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    internal class Db
    {
        public string Name, Update = "READ_WRITE";
        public List<string[]> Files = new List<string[]>();
    }

    internal class SqlServer
    {
        private static string data;
        private static readonly object gate = new object();
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex Tokens = new Regex(@"N?'(?:[^']|'')*'|\[[^\]]*\]|[\w@#.$]+|\S");
        // What each role may do in a database.
        private static readonly Dictionary<string, string> Grants = new Dictionary<string, string>
            { { "sysadmin", "INSERT UPDATE DELETE ALTER SELECT" }, { "db_owner", "INSERT UPDATE DELETE ALTER SELECT" },
              { "db_datawriter", "INSERT UPDATE DELETE" }, { "db_ddladmin", "ALTER" }, { "db_datareader", "SELECT" } };

        private string login, db;
        private string[] roles;
        private BinaryWriter w;
        private byte more;
        private List<string> toks;
        private int at;
        private Dictionary<string, string> pars;

        private static void Main(string[] args)
        {
            data = Path.GetFullPath(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            Directory.CreateDirectory(data);
            if (!File.Exists(In("master.mdf"))) File.WriteAllText(In("master.mdf"), "file master D\n");
            var tcp = new TcpListener(IPAddress.Loopback, port);
            tcp.Start();
            try { var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434)); new Thread(() => Browser(udp, port)) { IsBackground = true }.Start(); }
            catch (SocketException) { Console.WriteLine("UDP 1434 is taken: connect to 127.0.0.1," + port + "."); }
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port + ", data in " + data);
            while (true)
            {
                TcpClient c = tcp.AcceptTcpClient();
                new Thread(() => new SqlServer().Serve(c)) { IsBackground = true }.Start();
            }
        }

        private static string In(string path) => Path.Combine(data, path);
        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        private static string[] Words(string line) => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        // The SQL Server Browser's answer to CLNT_UCAST_INST (0x04): the TCP port.
        private static void Browser(UdpClient udp, int port)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] ask = udp.Receive(ref from);
                if (ask.Length < 2 || ask[0] != 4) continue;
                // The Browser reply echoes whatever instance name was asked for and always gives
                // version 15.0.2000.5 and this one port; SQL Server Browser answers only for
                // instances that exist and gives each one's own port.
                byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + Encoding.ASCII.GetString(ask, 1, ask.Length - 1).TrimEnd('\0')
                    + ";IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
                byte[] reply = new byte[] { 5, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();
                udp.Send(reply, reply.Length, from);
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream net = client.GetStream())
                try
                {
                    int type;
                    byte[] m;
                    while ((m = Receive(net, out type)) != null)
                    {
                        var reply = new MemoryStream();
                        w = new BinaryWriter(reply, Encoding.Unicode);
                        // PRELOGIN: VERSION 15.0.2000, ENCRYPTION NOT_SUP (so LOGIN7 comes in clear), INSTOPT 0, MARS 0.
                        if (type == 0x12) w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 });
                        else if (type == 1 || type == 3) Request(type, m);
                        else if (type == 6) Done(0xFD, 0x20, 0);
                        else if (type != 0x10) return;
                        // A failed login is answered, then the connection is closed.
                        bool open = type != 0x10 || Login(m);
                        Send(net, reply.ToArray());
                        if (!open) return;
                    }
                }
                catch (Exception e) { if (!(e is IOException)) Console.WriteLine(e); }
        }

        private static byte[] Receive(Stream s, out int type)
        {
            var m = new MemoryStream();
            var head = new byte[8];
            type = 0;
            do
            {
                if (!Fill(s, head)) return null;
                var body = new byte[(head[2] << 8 | head[3]) - 8];
                if (!Fill(s, body)) return null;
                m.Write(body, 0, body.Length);
                type = head[0];
            } while ((head[1] & 1) == 0);
            return m.ToArray();
        }

        private static bool Fill(Stream s, byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r)
                if ((r = s.Read(b, n, b.Length - n)) <= 0) return false;
            return true;
        }

        private static void Send(Stream s, byte[] body)
        {
            for (int from = 0, id = 1; ; id++)
            {
                int n = Math.Min(4088, body.Length - from);
                bool last = from + n == body.Length;
                s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 }, 0, 8);
                s.Write(body, from, n);
                from += n;
                if (last) return;
            }
        }

        // A LOGIN7 text field; the password is scrambled: each byte's nibbles swapped, then XOR 0xA5.
        private static string Field(byte[] m, int at, bool password)
        {
            int from = m[at] | m[at + 1] << 8;
            byte[] b = m.Skip(from).Take((m[at + 2] | m[at + 3] << 8) * 2).Select(x => password ? (byte)((x ^ 0xA5) << 4 | (x ^ 0xA5) >> 4) : x).ToArray();
            return Encoding.Unicode.GetString(b);
        }

        private bool Login(byte[] m)
        {
            string user = Field(m, 40, false), password = Field(m, 44, true), database = Field(m, 68, false);
            db = database == "" ? "master" : database;
            try
            {
                lock (gate)
                {
                    // Logins are checked in plain text against logins.txt, with the name matched
                    // without regard to case; there are no server logins, database users or
                    // explicit GRANTs, so what a login may do comes only from the role words on
                    // its line.
                    string[] found = File.ReadAllLines(In("logins.txt")).Select(Words).FirstOrDefault(f => f.Length >= 2 && Same(f[0], user) && f[1] == password);
                    if (found == null) throw new SqlError(18456, "Login failed for user '" + user + "'.");
                    if (Find(db) == null) throw new SqlError(4060, "Cannot open database \"" + db + "\" requested by the login. The login failed.");
                    login = found[0];
                    roles = found.Skip(2).ToArray();
                }
            }
            catch (SqlError e) { Error(e); Done(0xFD, 2, 0); return false; }
            Token(0xE3, () => { w.Write((byte)1); Text(db, false); Text("master", false); });
            Token(0xE3, () => { w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0); });
            Token(0xAD, () => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); Text("Microsoft SQL Server", false); w.Write(new byte[] { 15, 0, 7, 0xD0 }); });
            Done(0xFD, 0, 0);
            return true;
        }

        // A SQL batch, or an RPC of sp_executesql (procedure 10) with nvarchar parameters.
        private void Request(int type, byte[] m)
        {
            int p = BitConverter.ToInt32(m, 0);
            more = (byte)(type == 1 ? 0xFD : 0xFF);
            try
            {
                if (type == 1) { Run(Encoding.Unicode.GetString(m, p, m.Length - p), new Dictionary<string, string>()); Done(0xFD, 0, 0); return; }
                // Only sp_executesql is run, and the parameter declaration string is skipped
                // unread; SQL Server runs any stored procedure sent as an RPC and checks the
                // declared parameter types.
                if (BitConverter.ToUInt32(m, p) != 0x000AFFFF) throw new SqlError(2812, "Only sp_executesql is known here.");
                var values = new List<KeyValuePair<string, string>>();
                for (p += 6; p < m.Length;)
                {
                    string key = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                    p += m[p] * 2 + 2;
                    // Parameters must be nvarchar of at most 4000 characters; SQL Server accepts
                    // any parameter type, including nvarchar(max).
                    if (m[p] != 0xE7 || BitConverter.ToUInt16(m, p + 1) == 0xFFFF) throw new SqlError(8016, "Parameter " + key + " must be nvarchar(4000) or shorter.");
                    int length = BitConverter.ToUInt16(m, p + 8);
                    values.Add(new KeyValuePair<string, string>(key, length == 0xFFFF ? null : Encoding.Unicode.GetString(m, p + 10, length)));
                    p += 10 + (length == 0xFFFF ? 0 : length);
                }
                Run(values[0].Value, values.Skip(2).ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase));
                w.Write((byte)0x79); w.Write(0);
                Done(0xFE, 0, 0);
            }
            catch (Exception e) { Error(e as SqlError ?? new SqlError(50000, e.Message)); Done((byte)(type == 1 ? 0xFD : 0xFE), 2, 0); }
        }

        private void Token(byte token, Action body)
        {
            var outer = w;
            var inner = new MemoryStream();
            w = new BinaryWriter(inner, Encoding.Unicode);
            body();
            w = outer;
            w.Write(token); w.Write((ushort)inner.Length); w.Write(inner.ToArray());
        }

        private void Text(string s, bool wide)
        {
            if (wide) w.Write((ushort)s.Length); else w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private void Done(byte token, int status, long rows) { w.Write(token); w.Write((ushort)status); w.Write((ushort)0xC1); w.Write(rows); }

        private void Error(SqlError e)
        {
            Token(0xAA, () =>
            {
                w.Write(e.Number); w.Write((byte)1); w.Write((byte)(e.Number == 18456 ? 14 : e.Number == 4060 ? 11 : 16));
                Text(e.Message, true); Text(Environment.MachineName, false); Text("", false); w.Write(1);
            });
        }

        // ---- the statements: each is parsed into an action, and the batch runs once all parse ----

        private void Run(string sql, Dictionary<string, string> parameters)
        {
            var batch = new List<Action>();
            lock (gate)
            {
                toks = Tokens.Matches(sql).Cast<Match>().Select(t => t.Value).ToList();
                at = 0;
                pars = parameters;
                while (at < toks.Count) { batch.Add(Statement()); while (Is(";")) { } }
                foreach (Action a in batch) a();
            }
        }

        private string Peek => at < toks.Count ? toks[at] : "";
        private string Next() { if (at >= toks.Count) throw Syntax(); return toks[at++]; }
        private bool Is(string word) { if (!Same(Peek, word)) return false; at++; return true; }
        private void Want(params string[] words) { foreach (string word in words) if (!Is(word)) throw Syntax(); }
        private SqlError Syntax() => new SqlError(102, "Incorrect syntax near '" + (Peek == "" ? "the end" : Peek) + "'.");
        private string Name() => Next().Trim('[', ']');

        private Action Statement()
        {
            if (Is("SELECT")) return Select();
            if (Is("IF")) { Test test = Condition(); Action then = Statement(); return () => { if (test(null)) then(); }; }
            if (Is("EXEC")) { Want("("); Expr text = Expression(); Want(")"); return () => Run((string)text(null), new Dictionary<string, string>()); }
            if (Is("ALTER")) return Alter();
            if (Is("RESTORE")) return Restore();
            throw Syntax();
        }

        private Action Select()
        {
            var columns = new List<Expr>();
            var names = new List<string>();
            do
            {
                int start = at;
                columns.Add(Expression());
                // A plain column keeps its name; anything else has none unless AS gives it one.
                names.Add(Is("AS") ? Name() : at == start + 1 && Regex.IsMatch(toks[start], @"^[A-Za-z_]\w*$") ? toks[start] : "");
            } while (Is(","));
            string table = null;
            Test where = r => true;
            var order = new List<Expr>();
            // A SELECT reads at most one table, and WHERE takes only comparisons joined by AND,
            // with no OR, NOT, joins, grouping or TOP, unlike SQL Server.
            if (Is("FROM")) { table = Name(); if (Is("WHERE")) where = Condition(); }
            if (Is("ORDER")) { Want("BY"); do order.Add(Expression()); while (Is(",")); }
            return () =>
            {
                IEnumerable<Row> rows = (table == null ? new[] { new Row() } : Table(table)).Where(where).ToList();
                foreach (Expr key in Enumerable.Reverse(order)) rows = rows.OrderBy(key, Comparer<object>.Create(Compare)).ToList();
                Result(names, rows.Select(r => columns.Select(c => c(r)).ToArray()).ToList());
            };
        }

        private static int Compare(object a, object b) =>
            a is int && b is int ? ((int)a).CompareTo((int)b) : string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.OrdinalIgnoreCase);

        private Test Condition()
        {
            Expr left = Expression();
            Test test;
            if (Is("IS")) { bool not = Is("NOT"); Want("NULL"); test = r => (left(r) == null) != not; }
            else
            {
                string op = Next();
                Expr right = Expression();
                // Only the one-character operators <, = and > are known, and strings compare
                // ordinally without regard to case; SQL Server also has <=, >=, <> and != and
                // compares by the column's collation.
                int sign = "<=>".IndexOf(op) - 1;
                if (op.Length != 1 || sign < -1) throw new SqlError(102, "Incorrect syntax near '" + op + "'.");
                test = r => left(r) != null && right(r) != null && Math.Sign(Compare(left(r), right(r))) == sign;
            }
            if (!Is("AND")) return test;
            Test rest = Condition();
            return r => test(r) && rest(r);
        }

        private Expr Expression()
        {
            string t = Next();
            int quote = t.IndexOf('\'');
            if (quote == 0 || (quote == 1 && t[0] == 'N')) { string s = t.Substring(quote + 1, t.Length - quote - 2).Replace("''", "'"); return r => s; }
            if (Regex.IsMatch(t, @"^\d+$")) { int n = int.Parse(t); return r => n; }
            if (Same(t, "NULL")) return r => null;
            if (t.StartsWith("@"))
            {
                var given = pars;
                return r => { if (!given.ContainsKey(t)) throw new SqlError(137, "Must declare the scalar variable \"" + t + "\"."); return given[t]; };
            }
            if (!Is("("))
            {
                string column = t.Trim('[', ']');
                return r => { if (r == null || !r.ContainsKey(column)) throw new SqlError(207, "Invalid column name '" + column + "'."); return r[column]; };
            }
            string function = t.ToUpperInvariant();
            if (function == "CAST")
            {
                Expr value = Expression();
                Want("AS");
                string type = Next().ToUpperInvariant();
                if (Is("(")) { Next(); Want(")"); }
                Want(")");
                if (!type.Contains("CHAR") && type != "INT") throw new SqlError(243, "Type " + type + " is not a defined system type.");
                return r => { object v = value(r); return v == null ? null : type == "INT" ? (object)Convert.ToInt32(v) : Convert.ToString(v); };
            }
            var args = new List<Expr>();
            if (!Is(")")) { do args.Add(Expression()); while (Is(",")); Want(")"); }
            return r => Call(function, args.Select(a => Convert.ToString(a(r))).ToArray());
        }

        private object Call(string function, string[] a)
        {
            List<Db> all = All();
            int id = all.FindIndex(d => Same(d.Name, a.Length > 0 ? a[0] : db));
            string grant;
            switch (function)
            {
                case "SUSER_SNAME": return login;
                case "DB_NAME": return db;
                case "DB_ID": return id < 0 ? null : (object)(id + 1);
                case "IS_SRVROLEMEMBER":
                case "IS_ROLEMEMBER": return roles.Contains(a[0]) ? 1 : 0;
                // Only the database named in the first argument is looked up, and the answer comes
                // from the login's fixed roles alone; SQL Server also counts permissions granted
                // to the user directly.
                case "HAS_PERMS_BY_NAME": return id < 0 ? null : (object)(roles.Any(x => Grants.TryGetValue(x, out grant) && Words(grant).Contains(a[2].ToUpperInvariant())) ? 1 : 0);
                // Only Updateability gives a value here; any other property gives null, where SQL
                // Server answers many of them.
                case "DATABASEPROPERTYEX": return id >= 0 && Same(a[1], "Updateability") ? all[id].Update : null;
                case "SERVERPROPERTY":
                    if (Same(a[0], "MachineName")) return Environment.MachineName;
                    if (Same(a[0], "InstanceDefaultDataPath")) return data + Path.DirectorySeparatorChar;
                    throw new SqlError(8116, "SERVERPROPERTY('" + a[0] + "') is not known here.");
            }
            throw new SqlError(195, "'" + function + "' is not a recognized built-in function name.");
        }

        // ---- the state: the files in the data folder ----

        private static List<Db> All()
        {
            var all = new[] { "master", "tempdb", "model", "msdb" }.Select(n => new Db { Name = n }).ToList();
            all[0].Files.Add(new[] { "master", "D", "master.mdf" });
            if (File.Exists(In("databases.txt")))
                foreach (string[] f in File.ReadAllLines(In("databases.txt")).Where(l => l.Trim() != "").Select(l => l.Split('\t')))
                    all.Add(new Db { Name = f[0], Update = f[1], Files = f.Skip(2).Select(x => x.Split('|')).ToList() });
            return all;
        }

        private static void Keep(List<Db> all) =>
            File.WriteAllLines(In("databases.txt"), all.Skip(4).Select(d => string.Join("\t", new[] { d.Name, d.Update }.Concat(d.Files.Select(f => string.Join("|", f))))));

        private static Db Find(string name) => All().FirstOrDefault(d => Same(d.Name, name));

        private static IEnumerable<Row> Rows(params object[] pairs)
        {
            var r = new Row(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pairs.Length; i += 2) r[(string)pairs[i]] = pairs[i + 1];
            yield return r;
        }

        private IEnumerable<Row> Table(string name)
        {
            List<Db> all = All();
            if (Same(name, "sys.databases"))
                return all.SelectMany((d, i) => Rows("name", d.Name, "database_id", i + 1, "is_read_only", d.Update == "READ_ONLY" ? 1 : 0));
            if (Same(name, "sys.master_files"))
                return all.SelectMany((d, i) => d.Files.SelectMany((f, k) => Rows("database_id", i + 1, "file_id", k + 1, "name", f[0], "type_desc", f[1] == "L" ? "LOG" : "ROWS", "physical_name", In(f[2]))));
            if (!Same(name, "INFORMATION_SCHEMA.COLUMNS")) throw new SqlError(208, "Invalid object name '" + name + "'.");
            string[] primary = all.First(d => Same(d.Name, db)).Files.First(f => f[1] == "D");
            return File.ReadAllLines(In(primary[2])).Select(Words).Where(f => f.Length > 2 && f[0] == "table").SelectMany(f => f.Skip(2).SelectMany((c, k) =>
                Rows("TABLE_SCHEMA", f[1].Contains('.') ? f[1].Split('.')[0] : "dbo", "TABLE_NAME", f[1].Split('.').Last(),
                    "COLUMN_NAME", c.Split(':')[0], "ORDINAL_POSITION", k + 1, "DATA_TYPE", c.Contains(':') ? c.Split(':')[1] : "nvarchar")));
        }

        private Action Alter()
        {
            Want("DATABASE");
            string name = Name();
            Want("SET");
            string option = Next().ToUpperInvariant();
            if (!new[] { "SINGLE_USER", "MULTI_USER", "READ_ONLY", "READ_WRITE" }.Contains(option)) throw Syntax();
            if (Is("WITH")) Want("ROLLBACK", "IMMEDIATE");
            return () =>
            {
                List<Db> all = All();
                Db d = all.Skip(4).FirstOrDefault(x => Same(x.Name, name));
                // Only a sysadmin may run this, where SQL Server also lets a login with ALTER
                // permission on the database, such as its db_owner, change these options; system
                // databases cannot be altered here at all.
                if (d == null || !roles.Contains("sysadmin"))
                    throw new SqlError(5011, "User does not have permission to alter database '" + name + "', the database does not exist, or the database is not in a state that allows access checks.");
                // The stand-in keeps no user access, so SINGLE_USER and MULTI_USER change nothing.
                if (option.StartsWith("READ")) d.Update = option;
                Keep(all);
            };
        }

        private static List<string[]> Backup(string path)
        {
            List<string[]> lines;
            try { lines = File.ReadAllLines(path).Where(l => l.Trim() != "").Select(Words).ToList(); }
            catch (Exception e) { throw new SqlError(3201, "Cannot open backup device '" + path + "'. Operating system error: " + e.Message); }
            if (!lines.Any(f => f[0] == "file" && f.Length == 3 && f[2] == "D") || lines.Any(f => f[0] != "table" && !(f[0] == "file" && f.Length == 3 && (f[2] == "D" || f[2] == "L"))))
                throw new SqlError(3241, "The media family on device '" + path + "' is incorrectly formed.");
            return lines;
        }

        private Action Restore()
        {
            if (Is("FILELISTONLY"))
            {
                Want("FROM", "DISK", "=");
                Expr disk = Expression();
                return () => Result(new List<string> { "LogicalName", "Type" }, Backup((string)disk(null)).Where(f => f[0] == "file").Select(f => new object[] { f[1], f[2] }).ToList());
            }
            Want("DATABASE");
            Expr target = Expression();
            Want("FROM", "DISK", "=");
            Expr from = Expression();
            var moves = new List<Expr[]>();
            if (Is("WITH"))
                do
                    if (Is("MOVE")) { Expr logical = Expression(); Want("TO"); moves.Add(new[] { logical, Expression() }); }
                    else if (!Is("REPLACE") && !Is("RECOVERY")) throw Syntax();
                while (Is(","));
            return () =>
            {
                string name = (string)target(null), path = (string)from(null);
                // Only sysadmin may restore, while SQL Server also allows members of dbcreator
                // and, for an existing database, its owner.
                if (!roles.Contains("sysadmin")) throw new SqlError(3110, "User does not have permission to RESTORE database '" + name + "'.");
                var to = moves.ToDictionary(m => (string)m[0](null), m => (string)m[1](null), StringComparer.OrdinalIgnoreCase);
                var restored = new Db { Name = name };
                foreach (string[] f in Backup(path).Where(x => x[0] == "file"))
                {
                    // Every file in the backup must be given a MOVE target, while SQL Server
                    // restores a file without MOVE to the path recorded in the backup when that
                    // path is usable.
                    if (!to.ContainsKey(f[1])) throw new SqlError(3156, "File '" + f[1] + "' cannot be restored to its own path. Use WITH MOVE to identify a valid location for the file.");
                    restored.Files.Add(new[] { f[1], f[2], to[f[1]] });
                }
                string[] primary = restored.Files.First(f => f[1] == "D");
                foreach (string[] f in restored.Files) File.WriteAllText(In(f[2]), f == primary ? File.ReadAllText(path) : "file " + f[0] + " " + f[1] + "\n");
                List<Db> all = All();
                int old = all.FindIndex(d => Same(d.Name, name));
                // An existing database is replaced whether or not WITH REPLACE was given; SQL
                // Server refuses to overwrite a different existing database unless REPLACE is
                // given.
                if (old >= 0) all[old] = restored; else all.Add(restored);
                Keep(all);
            };
        }

        // A result set: int columns as INTN, everything else as NVARCHAR.
        private void Result(List<string> names, List<object[]> rows)
        {
            w.Write((byte)0x81); w.Write((ushort)names.Count);
            // A column is sent as int only when some row holds an int there, so a result with no
            // rows sends every column as nvarchar, unlike SQL Server, where each column's type
            // comes from the query and not from the data.
            bool[] whole = names.Select((n, c) => rows.Any(r => r[c] is int)).ToArray();
            for (int c = 0; c < names.Count; c++)
            {
                w.Write(0); w.Write((ushort)1);
                if (whole[c]) w.Write(new byte[] { 0x26, 4 });
                else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
                Text(names[c], false);
            }
            foreach (object[] r in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < names.Count; c++)
                    if (whole[c]) { if (r[c] == null) w.Write((byte)0); else { w.Write((byte)4); w.Write((int)r[c]); } }
                    else if (r[c] == null) w.Write((ushort)0xFFFF);
                    else { byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(r[c])); w.Write((ushort)b.Length); w.Write(b); }
            }
            Done(more, 0x11, rows.Count);
        }
    }
}
