// Stand-in for SQL Server, not the real server: speaks TDS 7.4 to SqlClient and hands every
// statement to PostgreSQL 15. This file: the T-SQL -> PostgreSQL translation, token by token.
// It covers only the T-SQL the project sends: NOLOCK hints, TOP, ISNULL, DATEDIFF(dd, ..), the
// T-SQL type names of sql/schema.sql, and statements split as SQL Server splits a batch.
static class Translator
{
    public static string Up(string t) => t.ToUpperInvariant();

    // Tokens without whitespace or comments; a string literal stays one token with its quotes.
    public static List<string> Lex(string s)
    {
        var r = new List<string>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            int st = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
            if (c == '\'')
            {
                for (i++; i < n; i++)
                    if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') i++; else break; }
                i = Math.Min(i + 1, n);
            }
            else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                while (i < n && (char.IsLetterOrDigit(s[i]) || "_@#$.".Contains(s[i]))) i++;
            else if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < n && (s[i] == 'e' || s[i] == 'E')) { i++; if (i < n && (s[i] == '+' || s[i] == '-')) i++; while (i < n && char.IsDigit(s[i])) i++; }
            }
            else i += i + 1 < n && new[] { "<>", ">=", "<=", "!=", "::", "||" }.Contains(s.Substring(i, 2)) ? 2 : 1;
            r.Add(s[st..i]);
        }
        return r;
    }

    // Statements of a batch: at ";" and where a new statement starts without one, as T-SQL allows.
    // A CREATE PROCEDURE batch is one statement.
    public static List<List<string>> Split(List<string> t)
    {
        var all = new List<List<string>>(); var cur = new List<string>();
        bool whole = t.Count > 2 && Up(t[0]) == "CREATE" && Up(t[1]).StartsWith("PROC");
        int depth = 0;
        foreach (var x in t)
        {
            if (x == "(") depth++;
            if (x == ")") depth--;
            if (!whole && depth == 0 && cur.Count > 0 && (x == ";" || Starts(Up(x), Up(cur[0]), Up(cur[^1])))) { all.Add(cur); cur = new(); }
            if (x != ";" || whole) cur.Add(x);
        }
        if (cur.Count > 0) all.Add(cur);
        return all;
    }

    static bool Starts(string u, string first, string prev)
    {
        if (prev is "UNION" or "ALL") return false;
        return u switch
        {
            "SELECT" => first is not ("INSERT" or "CREATE"),
            "INSERT" or "UPDATE" or "DELETE" or "CREATE" => true,
            _ => false
        };
    }

    public static string Translate(List<string> t)
    {
        t = new List<string>(t);
        var o = new List<string>();
        var limits = new Dictionary<int, string>(); // TOP n of the SELECT at each paren depth
        int depth = 0;
        string At(int k) => k < t.Count ? Up(t[k]) : "";
        for (int i = 0; i < t.Count; i++)
        {
            string x = t[i], u = Up(x);
            if (x == "(" && At(i + 1) == "NOLOCK" && At(i + 2) == ")")
            {
                if (o.Count > 0 && Up(o[^1]) == "WITH") o.RemoveAt(o.Count - 1);
                i += 2; continue;
            }
            if (x == "(") depth++;
            if (x == ")") { if (limits.Remove(depth, out var l)) o.Add("LIMIT " + l); depth--; }
            if (u == "TOP" && o.Count > 0 && Up(o[^1]) is "SELECT" or "DISTINCT")
            {
                if (At(i + 1) == "(") { limits[depth] = t[i + 2]; i += 3; } else limits[depth] = t[++i];
                continue;
            }
            switch (u)
            {
                case "ISNULL": x = "COALESCE"; break;
                case "DATEDIFF" when At(i + 1) == "(": t[i + 2] = "'" + t[i + 2] + "'"; break;
                case "BIT": x = "smallint"; break;
                case "TINYINT": case "SMALLINT": x = "integer"; break;
                case "DATETIME": x = "timestamp(3)"; break;
                case "NVARCHAR":
                    if (At(i + 1) == "(" && At(i + 2) == "MAX") { x = "text"; i += 3; }
                    else x = "varchar";
                    break;
            }
            o.Add(x);
        }
        if (limits.TryGetValue(0, out var top)) o.Add("LIMIT " + top);
        return string.Join(" ", o);
    }
}
