// Stand-in for SQL Server: speaks TDS to System.Data.SqlClient and hands the SQL to SQLite. Not part of the program.
// Usage: dotnet SqlServerStandIn.dll <port> <folder> [script.sql ...]   (port 0 picks a free one)
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class Col { public string Name; public char T; public int Len; } // T: i int, l bigint, s smallint, r real, f float, d datetime, n nvarchar
class Res { public List<Col> Cols = new(); public List<object[]> Rows = new(); }

static class StandIn {
    static readonly object Gate = new();
    static readonly Dictionary<string, SqliteConnection> Dbs = new(StringComparer.OrdinalIgnoreCase);
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    static readonly DateTime Base = new(1900, 1, 1);
    static readonly byte[] Coll = { 9, 4, 0xD0, 0, 0x34 };
    const string Fmt = "yyyy-MM-dd HH:mm:ss.fff";
    const string Lead = @"^(?:\s|--[^\n]*)*"; // leading blanks and comments
    const RegexOptions IS = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    static string folder;
    static string[] scripts;

    static void Main(string[] a) {
        folder = a[1]; scripts = a[2..]; Directory.CreateDirectory(folder);
        var l = new TcpListener(IPAddress.Loopback, int.Parse(a[0])); l.Start();
        Console.WriteLine("Listening on 127.0.0.1," + ((IPEndPoint)l.LocalEndpoint).Port); Console.Out.Flush();
        while (true) { var c = l.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); }
    }

    static void Serve(TcpClient tc) {
        SqliteConnection db = null; string bulk = null;
        try {
            using var s = tc.GetStream();
            while (true) {
                var (type, m) = Receive(s); if (m == null) return;
                var o = new MemoryStream(); var w = new BinaryWriter(o);
                // Every request from every connection runs under this one lock, so clients are
                // served one at a time, unlike SQL Server, which runs sessions side by side. A
                // request that throws has any output it already wrote dropped, so the client gets
                // only the error and a done token.
                lock (Gate) try {
                    switch (type) {
                        case 0x12: w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 7, 0xD0, 0, 0, 2, 0, 0 }); break;
                        case 0x10: db = Login(m, w); break;
                        case 0x01: Batch(db, Encoding.Unicode.GetString(m, H(m), m.Length - H(m)), w, ref bulk); break;
                        case 0x03: Rpc(db, m, w); break;
                        case 0x07: Done(w, 0x10, 0, BulkLoad(db, bulk ?? throw new Exception("No insert bulk"), m)); break;
                        case 0x06: Done(w, 0x20, 0, 0); break;
                    }
                } catch (Exception e) { o.SetLength(0); Error(w, e.Message); Done(w, 2, 0, 0); }
                Send(s, o.ToArray());
            }
        } catch (Exception e) { Console.Error.WriteLine(e.Message); } finally { tc.Close(); }
    }

    static (int, byte[]) Receive(Stream s) {
        var m = new MemoryStream(); var h = new byte[8];
        do {
            if (!Fill(s, h)) return (0, null);
            var p = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(s, p)) return (0, null);
            m.Write(p);
        } while ((h[1] & 1) == 0);
        return (h[0], m.ToArray());
    }

    static bool Fill(Stream s, byte[] b) { try { s.ReadExactly(b); return true; } catch (IOException) { return false; } }

    static void Send(Stream s, byte[] d) {
        int i = 0, id = 1;
        do {
            int n = Math.Min(4088, d.Length - i); var p = new byte[n + 8];
            p[0] = 4; p[1] = (byte)(i + n == d.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = (byte)id++;
            Array.Copy(d, i, p, 8, n); s.Write(p); i += n;
        } while (i < d.Length);
    }

    static int H(byte[] m) => BitConverter.ToInt32(m, 0); // ALL_HEADERS length
    static int U16(byte[] m, int o) => m[o] | m[o + 1] << 8;
    static byte[] BV(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
    static string BStr(BinaryReader r) => Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
    static string Name(string s) => Regex.Replace(s.Trim(), @"[\[\]""]", "").Split('.')[^1];
    static Col C(string n, char t, int len = 8000) => new() { Name = n, T = t, Len = len };
    static int W(char t) => t switch { 's' => 2, 'i' or 'r' => 4, _ => 8 };

    static void Tok(BinaryWriter w, byte t, Action<BinaryWriter> f) {
        var m = new MemoryStream(); f(new BinaryWriter(m)); w.Write(t); w.Write((ushort)m.Length); w.Write(m.ToArray());
    }
    static void Env(BinaryWriter w, byte t, byte[] n, byte[] o) => Tok(w, 0xE3, x => { x.Write(t); x.Write(n); x.Write(o); });
    static void Done(BinaryWriter w, int st, int cmd, long n) { w.Write((byte)0xFD); w.Write((ushort)st); w.Write((ushort)cmd); w.Write(n); }
    /// <summary>
    /// Every error is sent as number 50000 with severity 16 and state 1, whatever went wrong, while
    /// SQL Server sends the error's own number, such as 208 for an invalid object name.
    /// </summary>
    static void Error(BinaryWriter w, string msg) => Tok(w, 0xAA, x => {
        x.Write(50000); x.Write((byte)1); x.Write((byte)16); x.Write((ushort)msg.Length); x.Write(Encoding.Unicode.GetBytes(msg));
        x.Write(BV("SqlServerStandIn")); x.Write((byte)0); x.Write(1);
    });

    /// <summary>
    /// No user name or password is checked, unlike SQL Server, and a database name with no file yet
    /// gets a new database built from the scripts instead of the login being refused.
    /// </summary>
    static SqliteConnection Login(byte[] m, BinaryWriter w) {
        var name = Encoding.Unicode.GetString(m, U16(m, 68), U16(m, 70) * 2);
        if (name == "") name = "master";
        var db = Open(name);
        Env(w, 1, BV(name), BV("master"));
        Env(w, 7, new byte[] { 5 }.Concat(Coll).ToArray(), new byte[] { 0 });
        Tok(w, 0xAD, x => { x.Write((byte)1); x.Write(new byte[] { 0x74, 0, 0, 4 }); x.Write(BV("SqlServerStandIn")); x.Write(new byte[] { 16, 0, 0, 1 }); });
        Env(w, 4, BV("4096"), BV("4096"));
        Done(w, 0, 0, 0);
        return db;
    }

    static SqliteConnection Open(string name) {
        if (Dbs.TryGetValue(name, out var db)) return db;
        var path = Path.Combine(folder, name + ".db"); bool fresh = !File.Exists(path);
        db = new SqliteConnection("Pooling=False;Data Source=" + path); db.Open();
        // Only the second datepart is supported here; any other, such as minute or day, throws
        // NotSupportedException, whereas SQL Server's DATEDIFF takes all of them.
        db.CreateFunction<string, object, object, object>("DATEDIFF", (p, a, b) => p.ToLowerInvariant() != "second"
            ? throw new NotSupportedException("DATEDIFF " + p) : a is string x && b is string y ? (object)(Secs(y) - Secs(x)) : null);
        try {
            Run(db, "CREATE TABLE IF NOT EXISTS StandInProcedures (Name TEXT PRIMARY KEY, Params TEXT, Body TEXT)", null, out _);
            if (fresh) foreach (var f in scripts.Prepend(Path.Combine(AppContext.BaseDirectory, "LoadTestSchema.sql")))
                foreach (var b in Regex.Split(File.ReadAllText(f), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (b.Trim() != "") Run(db, b, null, out _);
        } catch { db.Dispose(); if (fresh) File.Delete(path); throw; }
        return Dbs[name] = db;
    }

    static long Secs(string s) => DateTime.Parse(s, IC).Ticks / TimeSpan.TicksPerSecond;

    static void Batch(SqliteConnection db, string sql, BinaryWriter w, ref string bulk) {
        var f = Regex.Match(sql, @"SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF", IS);
        var b = Regex.Match(sql, @"^\s*insert\s+bulk\s+(\S+)", IS);
        if (f.Success) { // SqlBulkCopy asks for the table's columns and their collations
            var meta = Run(db, $"SELECT * FROM \"{Name(f.Groups[1].Value)}\" LIMIT 0", null, out _)[0];
            var coll = new Res { Cols = { C("colid", 'i'), C("name", 'n'), C("tds_collation", 'n'), C("collation_name", 'n') } };
            for (int i = 0; i < meta.Cols.Count; i++) coll.Rows.Add(new object[] { i + 1L, meta.Cols[i].Name, null, null });
            Write(w, new() { new Res { Cols = { C("", 'i') }, Rows = { new object[] { 0L } } }, meta, coll }, -1);
        } else if (b.Success) { bulk = Name(b.Groups[1].Value); Done(w, 0, 0, 0); }
        else Write(w, Run(db, sql, null, out int n), n);
    }

    static void Rpc(SqliteConnection db, byte[] m, BinaryWriter w) {
        var r = new BinaryReader(new MemoryStream(m, H(m), m.Length - H(m)));
        int nl = r.ReadUInt16();
        var proc = nl != 0xFFFF ? Encoding.Unicode.GetString(r.ReadBytes(nl * 2))
            : r.ReadUInt16() == 10 ? null : throw new NotSupportedException("RPC procedure id");
        r.ReadUInt16();
        var ps = new List<(string, object)>();
        while (r.BaseStream.Position < r.BaseStream.Length) { var pn = BStr(r); r.ReadByte(); ps.Add((pn == "" ? null : pn, Val(r, Type(r)))); }
        var d = ps.Skip(2).ToDictionary(p => p.Item1, p => p.Item2);
        Write(w, proc == null ? Run(db, (string)ps[0].Item2, d, out int n) : Exec(db, proc, ps, out n), n);
    }

    static long BulkLoad(SqliteConnection db, string table, byte[] m) {
        var r = new BinaryReader(new MemoryStream(m)); r.ReadByte();
        var cols = new List<(string, byte)>();
        for (int i = r.ReadUInt16(); i > 0; i--) { r.ReadBytes(6); var t = Type(r); cols.Add((BStr(r), t)); }
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand(); c.Transaction = tx;
        c.CommandText = $"INSERT INTO \"{table}\" ({string.Join(",", cols.Select(x => $"\"{x.Item1}\""))}) VALUES ({string.Join(",", cols.Select((_, i) => "@p" + i))})";
        long n = 0;
        while (r.BaseStream.Position < m.Length && r.ReadByte() == 0xD1) {
            c.Parameters.Clear();
            for (int i = 0; i < cols.Count; i++) c.Parameters.AddWithValue("@p" + i, Val(r, cols[i].Item2) ?? DBNull.Value);
            n += c.ExecuteNonQuery();
        }
        tx.Commit();
        return n;
    }

    /// <summary>
    /// A type byte other than the five checked here throws NotSupportedException, so parameters or
    /// bulk columns of other SQL Server types, which the server itself accepts, fail.
    /// </summary>
    static byte Type(BinaryReader r) { // TYPE_INFO of a parameter or bulk column
        byte t = r.ReadByte();
        if (t is 0x26 or 0x6D or 0x6F or 0x68) r.ReadByte();
        else if (t == 0xE7) r.ReadBytes(7);
        else throw new NotSupportedException($"TDS type 0x{t:X2}");
        return t;
    }

    static object Val(BinaryReader r, byte t) {
        int n = t == 0xE7 ? r.ReadUInt16() : r.ReadByte();
        if (n == 0xFFFF || n == 0 && t != 0xE7) return null;
        var b = r.ReadBytes(n);
        return t switch {
            0xE7 => Encoding.Unicode.GetString(b),
            0x6D => n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
            0x6F => Base.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3)).ToString(Fmt, IC),
            _ => n switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) }
        };
    }

    static string Translate(string s) {
        s = Regex.Replace(s, @"'(\d{4}-\d\d-\d\d)[ T](\d\d:\d\d:\d\d)(?:\.(\d{1,3}))?'", m => $"'{m.Groups[1]} {m.Groups[2]}.{m.Groups[3].Value.PadRight(3, '0')}'");
        s = Regex.Replace(s, @"\bDATEDIFF\s*\(\s*(\w+)\s*,", "DATEDIFF('$1',", RegexOptions.IgnoreCase);
        var t = Regex.Match(s, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase);
        return t.Success ? (s[..t.Index] + "SELECT " + s[(t.Index + t.Length)..]).TrimEnd().TrimEnd(';') + " LIMIT " + t.Groups[1].Value : s;
    }

    static List<Res> Run(SqliteConnection db, string sql, Dictionary<string, object> ps, out int n) {
        sql = Translate(sql); n = -1;
        // A procedure's body is kept as text and later run by SQLite after Translate, so it works
        // only where that text is SQL that SQLite accepts, not T-SQL such as IF or DECLARE.
        var m = Regex.Match(sql, Lead + @"CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+)(.*?)(?<![@\w])AS\b(.*)$", IS);
        if (m.Success) {
            Run(db, "INSERT OR REPLACE INTO StandInProcedures VALUES (@n, @p, @b)", new() { ["@n"] = Name(m.Groups[1].Value),
                ["@p"] = string.Join(",", Regex.Matches(m.Groups[2].Value, @"@\w+")), ["@b"] = m.Groups[3].Value }, out _);
            return new();
        }
        m = Regex.Match(sql, Lead + @"EXEC(?:UTE)?\s+([\w.\[\]]+)(.*)$", IS);
        if (m.Success) return Exec(db, m.Groups[1].Value, Regex.Matches(m.Groups[2].Value, @"(?:(@\w+)\s*=\s*)?(N?'(?:[^']|'')*'|[^\s,;]+)")
            .Select(a => (a.Groups[1].Success ? a.Groups[1].Value : null, Lit(a.Groups[2].Value))).ToList(), out n);
        using var c = db.CreateCommand(); c.CommandText = sql;
        foreach (var p in ps ?? new()) c.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
        var res = new List<Res>();
        using var r = c.ExecuteReader();
        do {
            if (r.FieldCount == 0) continue;
            var x = new Res(); var st = r.GetSchemaTable();
            while (r.Read()) { var row = new object[r.FieldCount]; for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i); x.Rows.Add(row); }
            for (int i = 0; i < r.FieldCount; i++) {
                using var q = db.CreateCommand(); q.CommandText = "SELECT type FROM pragma_table_info($t) WHERE name = $c";
                q.Parameters.AddWithValue("$t", st.Rows[i]["BaseTableName"]); q.Parameters.AddWithValue("$c", st.Rows[i]["BaseColumnName"]);
                x.Cols.Add(ColOf(r.GetName(i), (q.ExecuteScalar() as string ?? "").ToLowerInvariant(), x.Rows.Select(z => z[i]).FirstOrDefault(v => v != null)));
            }
            res.Add(x);
        } while (r.NextResult());
        n = r.RecordsAffected;
        return res;
    }

    static List<Res> Exec(SqliteConnection db, string name, List<(string, object)> args, out int n) {
        var p = Run(db, "SELECT Params, Body FROM StandInProcedures WHERE Name = @n COLLATE NOCASE", new() { ["@n"] = Name(name) }, out _)[0].Rows;
        if (p.Count == 0) throw new Exception($"Could not find stored procedure '{name}'.");
        var names = ((string)p[0][0]).Split(',', StringSplitOptions.RemoveEmptyEntries);
        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); int k = 0;
        foreach (var (an, v) in args) d[an ?? names[k++]] = v;
        return Run(db, (string)p[0][1], d, out n);
    }

    static object Lit(string s) => s.EndsWith('\'') ? s[(s.IndexOf('\'') + 1)..^1].Replace("''", "'")
        : s.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : long.TryParse(s, out var l) ? (object)l : double.Parse(s, IC);

    static Col ColOf(string name, string decl, object v) {
        var m = Regex.Match(decl, @"^(\w+)\s*(?:\(\s*(\d+))?");
        switch (m.Groups[1].Value) {
            case "int": return C(name, 'i');
            case "bigint": return C(name, 'l');
            case "smallint": return C(name, 's');
            case "real": return C(name, 'r');
            case "float": return C(name, 'f');
            case "datetime": return C(name, 'd');
            case "nvarchar": return C(name, 'n', m.Groups[2].Success ? 2 * int.Parse(m.Groups[2].Value) : 8000);
        }
        return v switch {
            long l => C(name, l is >= int.MinValue and <= int.MaxValue ? 'i' : 'l'),
            double => C(name, 'f'),
            string s when Regex.IsMatch(s, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$") => C(name, 'd'),
            _ => C(name, 'n')
        };
    }

    static void Write(BinaryWriter w, List<Res> rs, int n) {
        foreach (var r in rs) {
            w.Write((byte)0x81); w.Write((ushort)r.Cols.Count);
            foreach (var c in r.Cols) {
                w.Write(0); w.Write((ushort)5); // user type; flags nullable, read/write
                if (c.T == 'n') { w.Write((byte)0xE7); w.Write((ushort)c.Len); w.Write(Coll); }
                else { w.Write((byte)(c.T == 'd' ? 0x6F : c.T is 'r' or 'f' ? 0x6D : 0x26)); w.Write((byte)W(c.T)); }
                w.Write(BV(c.Name));
            }
            foreach (var row in r.Rows) { w.Write((byte)0xD1); for (int i = 0; i < row.Length; i++) Put(w, r.Cols[i], row[i]); }
            Done(w, 0x11, 0xC1, r.Rows.Count);
        }
        Done(w, n >= 0 ? 0x10 : 0, 0, Math.Max(n, 0));
    }

    static void Put(BinaryWriter w, Col c, object v) {
        if (c.T == 'n') {
            var b = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, IC));
            w.Write((ushort)(b?.Length ?? 0xFFFF)); if (b != null) w.Write(b);
            return;
        }
        w.Write((byte)(v == null ? 0 : W(c.T)));
        if (v == null) return;
        if (c.T == 'r') w.Write(Convert.ToSingle(v, IC));
        else if (c.T == 'f') w.Write(Convert.ToDouble(v, IC));
        else if (c.T == 'd') { var d = DateTime.Parse((string)v, IC); w.Write((d.Date - Base).Days); w.Write((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)); }
        else w.Write(BitConverter.GetBytes(Convert.ToInt64(v, IC)), 0, W(c.T));
    }
}
