// Stand-in for SQL Server, not the real server: speaks TDS 7.4 to SqlClient and hands every
// statement to PostgreSQL 15. This file: one client connection's work — RPC parameters, running
// each statement on PostgreSQL and sending its results back as SQL Server's tokens.
using System.Globalization;
using System.Numerics;
using System.Text;
using Npgsql;
using static Translator;

class Session : IDisposable
{
    readonly NpgsqlConnection pg = new(Program.PgConn);
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public Session() => pg.Open();
    public void Dispose() => pg.Dispose();

    // RPC: sp_executesql (ProcID 10 or by name) or a stored procedure kept in standin_procs.
    public void Rpc(R r, W w)
    {
        int n = r.U16();
        string proc = n == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.Take(2 * n));
        r.U16();
        var names = new List<string>(); var lits = new List<string>(); var raw = new List<object>();
        try
        {
            while (r.P < r.B.Length && r.B[r.P] != 0xFF && r.B[r.P] != 0x80)
            {
                names.Add(Encoding.Unicode.GetString(r.Take(2 * r.U8())).ToLowerInvariant());
                r.U8();
                object v = Value(r, out string cast);
                raw.Add(v); lits.Add(Lit(v, cast));
            }
            proc = proc[(proc.LastIndexOf('.') + 1)..].Trim('[', ']').ToLowerInvariant();
            var ps = new Dictionary<string, string>();
            string sql;
            if (proc == "sp_executesql")
            {
                sql = (string)raw[0];
                for (int i = 2; i < names.Count; i++) ps[names[i]] = lits[i];
            }
            else
            {
                using var c = new NpgsqlCommand("SELECT params, body FROM standin_procs WHERE name = $1", pg);
                c.Parameters.AddWithValue(proc);
                using var rd = c.ExecuteReader();
                if (!rd.Read()) throw new Exception($"Could not find stored procedure '{proc}'.");
                var declared = rd.GetString(0).Split(',', StringSplitOptions.RemoveEmptyEntries);
                sql = rd.GetString(1);
                for (int i = 0; i < declared.Length; i++)
                {
                    int k = names.IndexOf(declared[i]);
                    ps[declared[i]] = k >= 0 ? lits[k] : i < names.Count && names[i] == "" ? lits[i] : "NULL";
                }
            }
            Run(sql, ps, w, true);
        }
        catch (Exception e) { w.Error(e.Message); w.Done(0xFE, 2, 0, 0); }
    }

    // Runs one T-SQL batch; returns the error text (also sent as an ERROR token) or null.
    public string Run(string tsql, Dictionary<string, string> ps, W w, bool rpc)
    {
        int done = rpc ? 0xFF : 0xFD;
        string sql = null;
        try
        {
            var toks = Lex(tsql);
            if (ps != null)
                for (int i = 0; i < toks.Count; i++)
                    if (toks[i][0] == '@' && ps.TryGetValue(toks[i].ToLowerInvariant(), out var v)) toks[i] = v;
            foreach (var s in Split(toks))
            {
                string f = Up(s[0]);
                if (f == "CREATE" && IsProc(s)) { SaveProc(s); w.Done(done, 1, 0, 0); continue; }
                sql = Translate(s);
                Statement(sql, s, f, w, done);
            }
            if (rpc) { w.B(0x79); w.I32(0); w.Done(0xFE, 0, 0, 0); }
            else w.Done(0xFD, 0, 0, 0);
            return null;
        }
        catch (Exception e)
        {
            string msg = e is PostgresException pe ? pe.MessageText : e.Message;
            if (sql != null) Console.Error.WriteLine($"error: {msg}\n  in: {sql}");
            w.Error(msg); w.Done(rpc ? 0xFE : 0xFD, 2, 0, 0);
            return msg;
        }
    }

    // One statement: rows are buffered, so numeric columns get a precision and scale that fit.
    void Statement(string sql, List<string> orig, string first, W w, int done)
    {
        using var c = new NpgsqlCommand(sql, pg) { CommandTimeout = 0 };
        using var rd = c.ExecuteReader();
        int nc = rd.FieldCount;
        if (nc == 0)
        {
            rd.Close();
            int cmd = first switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
            w.Done(done, cmd != 0 ? 0x11 : 1, cmd, Math.Max(0, rd.RecordsAffected));
            return;
        }
        var rows = new List<object[]>();
        while (rd.Read()) { var a = new object[nc]; rd.GetValues(a); rows.Add(a); }
        // PostgreSQL folds names to lower case: give back the spelling the statement used.
        var spell = new Dictionary<string, string>();
        foreach (var t in orig)
            if (char.IsLetter(t[0]) || t[0] == '_') spell.TryAdd(t[(t.LastIndexOf('.') + 1)..].ToLowerInvariant(), t[(t.LastIndexOf('.') + 1)..]);
        var kind = new char[nc]; var prec = new int[nc]; var scale = new int[nc];
        w.B(0x81); w.U16(nc);
        for (int i = 0; i < nc; i++)
        {
            var ft = rd.GetFieldType(i);
            w.I32(0); w.U16(1);
            // Both int and bigint columns are sent as 4-byte INTN, and smallint columns are sent
            // as bit, whereas SQL Server sends bigint as 8 bytes and smallint as a 2-byte integer.
            if (ft == typeof(int) || ft == typeof(long)) { kind[i] = 'i'; w.B(0x26); w.B(4); }
            else if (ft == typeof(short) || ft == typeof(bool)) { kind[i] = 'b'; w.B(0x68); w.B(1); }
            else if (ft == typeof(DateTime)) { kind[i] = 'd'; w.B(0x6F); w.B(8); }
            else if (ft == typeof(decimal))
            {
                kind[i] = 'n'; int ip = 1; scale[i] = 0;
                foreach (var row in rows)
                    if (row[i] is decimal d)
                    {
                        scale[i] = Math.Max(scale[i], d.Scale);
                        ip = Math.Max(ip, Math.Truncate(Math.Abs(d)).ToString(Inv).Length);
                    }
                // Precision and scale are derived from the widest buffered values, whereas SQL
                // Server reports the column's declared precision and scale. For example, values
                // 12.5 and 3.125 give scale 3, integer digits 2 and precision 5.
                prec[i] = Math.Min(38, ip + scale[i]);
                w.B(0x6C); w.B(17); w.B(prec[i]); w.B(scale[i]);
            }
            else
            {
                // Every other column is reported as nvarchar(4000), or nvarchar(max) when some
                // value exceeds 4000 characters, whereas SQL Server reports each column's declared
                // type.
                kind[i] = rows.Any(x => x[i] is not DBNull && Convert.ToString(x[i], Inv).Length > 4000) ? 'L' : 's';
                w.B(0xE7); w.U16(kind[i] == 'L' ? 0xFFFF : 8000); w.Raw(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
            }
            string name = rd.GetName(i);
            w.BStr(name == "?column?" ? "" : spell.TryGetValue(name, out var sp) ? sp : name);
        }
        foreach (var row in rows)
        {
            w.B(0xD1);
            for (int i = 0; i < nc; i++)
            {
                object v = row[i];
                if (v is DBNull) { if (kind[i] == 's') w.U16(0xFFFF); else if (kind[i] == 'L') w.I64(-1); else w.B(0); continue; }
                switch (kind[i])
                {
                    case 'i': w.B(4); w.I32((int)Convert.ToInt64(v)); break;
                    case 'b': w.B(1); w.B(Convert.ToInt32(v) != 0 ? 1 : 0); break;
                    case 'd':
                        var t = (DateTime)v;
                        w.B(8); w.I32((t.Date - new DateTime(1900, 1, 1)).Days);
                        w.I32((int)Math.Min(25919999, Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3))); break;
                    case 'n':
                        var d = (decimal)v;
                        var m = BigInteger.Parse(Math.Abs(d).ToString("F" + scale[i], Inv).Replace(".", "")).ToByteArray();
                        Array.Resize(ref m, 16);
                        w.B(17); w.B(d < 0 ? 0 : 1); w.Raw(m); break;
                    default:
                        var b = Encoding.Unicode.GetBytes(Convert.ToString(v, Inv));
                        if (kind[i] == 's') { w.U16(b.Length); w.Raw(b); break; }
                        w.I64(b.Length); if (b.Length > 0) { w.I32(b.Length); w.Raw(b); } w.I32(0); break;
                }
            }
        }
        w.Done(done, 0x11, 0xC1, rows.Count);
    }

    // CREATE PROC[EDURE] name @p type, ... AS body: kept in PostgreSQL, run on each call.
    static bool IsProc(List<string> s) => s.Count > 2 && Up(s[1]).StartsWith("PROC");

    void SaveProc(List<string> s)
    {
        int i = 3, depth = 0;
        string name = s[2].ToLowerInvariant();
        var ps = new List<string>();
        for (; i < s.Count; i++)
        {
            if (s[i] == "(") depth++;
            else if (s[i] == ")") depth--;
            else if (depth == 0 && Up(s[i]) == "AS") break;
            else if (s[i][0] == '@') ps.Add(s[i].ToLowerInvariant());
        }
        var body = s.Skip(i + 1).ToList();
        if (body.Count > 1 && Up(body[0]) == "BEGIN" && Up(body[^1]) == "END") body = body.GetRange(1, body.Count - 2);
        // An existing procedure of the same name is silently replaced, whereas SQL Server's CREATE
        // PROCEDURE fails when the name is already taken.
        using var c = new NpgsqlCommand("INSERT INTO standin_procs VALUES ($1, $2, $3) ON CONFLICT (name) DO UPDATE SET params = excluded.params, body = excluded.body", pg);
        c.Parameters.AddWithValue(name); c.Parameters.AddWithValue(string.Join(",", ps)); c.Parameters.AddWithValue(string.Join(" ", body));
        c.ExecuteNonQuery();
    }

    // One RPC parameter value (TYPE_INFO, then the value); cast types a NULL for PostgreSQL.
    static object Value(R r, out string cast)
    {
        int t = r.U8(); cast = "";
        switch (t)
        {
            case 0x26: case 0x68: case 0x6F:
                {
                    r.U8(); int n = r.U8();
                    cast = t switch { 0x26 => "::int", 0x68 => "::smallint", _ => "::timestamp" };
                    if (n == 0) return null;
                    var b = r.Take(n);
                    if (t == 0x26) return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b) : n == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
                    if (t == 0x68) return b[0] != 0 ? 1 : 0;
                    var day = new DateTime(1900, 1, 1);
                    return n == 4 ? day.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : day.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                }
            case 0x6C:
                {
                    r.U8(); r.U8(); int sc = r.U8(), n = r.U8(); cast = "::numeric";
                    if (n == 0) return null;
                    var b = r.Take(n); Array.Resize(ref b, 17);
                    return new decimal(BitConverter.ToInt32(b, 1), BitConverter.ToInt32(b, 5), BitConverter.ToInt32(b, 9), b[0] == 0, (byte)sc);
                }
            case 0xE7: case 0x63:
                {
                    var enc = Encoding.Unicode;
                    int max = t == 0x63 ? r.I32() : r.U16(); r.Take(5);
                    if (t == 0x63) { int n = r.I32(); return n < 0 ? null : enc.GetString(r.Take(n)); }
                    if (max != 0xFFFF) { int n = r.U16(); return n == 0xFFFF ? null : enc.GetString(r.Take(n)); }
                    if (r.I64() == -1) return null;
                    var m = new MemoryStream();
                    for (int n; (n = r.I32()) > 0;) m.Write(r.Take(n));
                    return enc.GetString(m.ToArray());
                }
        }
        throw new NotSupportedException($"parameter type 0x{t:X2} is not supported by the stand-in");
    }

    // A parameter as a SQL literal: strings untyped so PostgreSQL coerces them like SQL Server does.
    static string Lit(object v, string cast) => v switch
    {
        null => "NULL" + cast,
        string s => "'" + s.Replace("'", "''") + "'",
        DateTime d => "'" + d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv) + "'::timestamp",
        IFormattable f => f.ToString(null, Inv) is var x && x.StartsWith('-') ? "(" + x + ")" : x,
        _ => throw new NotSupportedException(v.GetType().Name)
    };
}
