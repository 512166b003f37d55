// Part of the stand-in for Microsoft SQL Server: rewrites one T-SQL statement into SQLite's SQL.
using System.Globalization;

namespace SqlServerStandIn;

public class Translator(Session session, List<Token> input)
{
    List<Token> t = new(input);
    readonly List<string> parameters = new();
    public HashSet<string> NumericColumns = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Assignments;

    static Token Word(string w) => new(Kind.Word, w);
    static bool Op(Token x, string op) => x.Kind == Kind.Op && x.Text == op;
    static bool IsIdentity(Token x) => x.Kind == Kind.SysVar && x.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase);

    static readonly string[] SelectListEnds = { "FROM", "INTO", "WHERE", "GROUP", "ORDER", "UNION", "LIMIT", "HAVING" };
    static readonly string[] Comparisons = { "=", "<>", "!=", "<", ">", "<=", ">=" };
    readonly List<(string Db, string Table)> tables = new();

    public (string, List<string>) Translate()
    {
        for (int i = 0; i + 1 < t.Count; i++)
            if (t[i].Kind == Kind.Word && t[i].Upper is "FROM" or "JOIN" or "UPDATE" or "INTO" && t[i + 1].Kind is Kind.Word or Kind.Quoted)
            {
                var parts = new List<string> { t[i + 1].Text };
                for (int j = i + 2; j + 1 < t.Count && Op(t[j], "."); j += Op(t[j + 1], ".") ? 1 : 2)
                    parts.Add(Op(t[j + 1], ".") ? "" : t[j + 1].Text);
                tables.Add((parts.Count >= 3 ? parts[0] : null, parts[^1]));
            }
        DefaultValues();
        Output();
        UpdateFrom();
        SelectLists();
        var output = new List<string>();
        for (int i = 0; i < t.Count; i++) output.Add(Rewrite(ref i));
        return (string.Join(" ", output), parameters);
    }

    /// <summary>The index after the clause that starts at i and ends before one of the words at the same depth.</summary>
    int ClauseEnd(int i, params string[] words)
    {
        int depth = 0;
        for (; i < t.Count; i++)
        {
            if (Op(t[i], "(")) depth++;
            else if (Op(t[i], ")")) { if (depth == 0) return i; depth--; }
            else if (depth == 0 && t[i].Kind == Kind.Word && words.Contains(t[i].Upper)) return i;
        }
        return i;
    }

    // INSERT INTO T() VALUES() → INSERT INTO T DEFAULT VALUES
    void DefaultValues()
    {
        for (int i = 0; i + 4 < t.Count; i++)
            if (Op(t[i], "(") && Op(t[i + 1], ")") && t[i + 2].Is("VALUES") && Op(t[i + 3], "(") && Op(t[i + 4], ")"))
            {
                t.RemoveRange(i, 5);
                t.InsertRange(i, new[] { Word("DEFAULT"), Word("VALUES") });
            }
    }

    // DELETE FROM T OUTPUT deleted.ID WHERE … → DELETE FROM T WHERE … RETURNING ID
    void Output()
    {
        int o = t.FindIndex(x => x.Is("OUTPUT"));
        if (o < 0) return;
        int end = ClauseEnd(o + 1, "WHERE", "VALUES", "FROM", "SELECT", "DEFAULT");
        var columns = t.GetRange(o + 1, end - o - 1).Where(x => !x.Is("DELETED") && !x.Is("INSERTED")).ToList();
        columns.RemoveAll(x => Op(x, "."));
        t.RemoveRange(o, end - o);
        t.Add(Word("RETURNING"));
        t.AddRange(columns);
    }

    // UPDATE T SET … FROM T WHERE … → UPDATE T SET … WHERE …
    void UpdateFrom()
    {
        if (!t[0].Is("UPDATE")) return;
        int f = ClauseEnd(1, "FROM");
        if (f + 1 < t.Count && t[f + 1].Text.Equals(t[1].Text, StringComparison.OrdinalIgnoreCase) && (f + 2 == t.Count || t[f + 2].Is("WHERE")))
            t.RemoveRange(f, 2);
    }

    // TOP n → LIMIT n; alias = expr → expr AS alias; @var = expr → an assignment
    void SelectLists()
    {
        for (int s = 0; s < t.Count; s++)
        {
            if (!t[s].Is("SELECT")) continue;
            int i = s + 1;
            if (i < t.Count && t[i].Is("DISTINCT")) i++;
            if (i < t.Count && t[i].Is("TOP"))
            {
                int n = i + 1, length = Op(t[n], "(") ? ClauseEnd(n + 1) + 1 - n : 1;
                var limit = t.GetRange(n, length);
                t.RemoveRange(i, length + 1);
                int end = ClauseEnd(i);
                t.Insert(end, Word("LIMIT"));
                t.InsertRange(end + 1, limit);
            }
            int listEnd = ClauseEnd(i, SelectListEnds);
            while (i < listEnd)
            {
                int itemEnd = i;
                for (int depth = 0; itemEnd < listEnd && !(depth == 0 && Op(t[itemEnd], ",")); itemEnd++)
                {
                    if (Op(t[itemEnd], "(")) depth++;
                    if (Op(t[itemEnd], ")")) depth--;
                }
                if (itemEnd - i >= 3 && t[i].Kind is Kind.Word or Kind.Quoted or Kind.Var && Op(t[i + 1], "="))
                {
                    var name = t[i];
                    t.RemoveRange(i, 2);
                    itemEnd -= 2;
                    if (name.Kind == Kind.Var) (Assignments ??= new()).Add(name.Text);
                    t.InsertRange(itemEnd, new[] { Word("AS"), new Token(Kind.Quoted, name.Text) });
                    itemEnd += 2;
                    if (itemEnd - i == 3 && IsIdentity(t[i])) NumericColumns.Add(name.Text);
                }
                else if (itemEnd - i >= 3 && IsIdentity(t[i]) && t[i + 1].Is("AS"))
                    NumericColumns.Add(t[i + 2].Text);
                else if (itemEnd - i == 1 && IsIdentity(t[i]))
                {
                    t.InsertRange(itemEnd, new[] { Word("AS"), new Token(Kind.Quoted, "") });
                    itemEnd += 2;
                    NumericColumns.Add("");
                }
                listEnd = ClauseEnd(i, SelectListEnds);
                i = itemEnd + 1;
            }
        }
    }

    string Rewrite(ref int i)
    {
        var x = t[i];
        switch (x.Kind)
        {
            case Kind.String or Kind.Var when ComparedKind(i) is string kind:
                return $"tsql_conv({(x.Kind == Kind.Var ? Parameter(x) : x.ToString())}, '{kind}')";
            case Kind.String:
                if (x.Text.Equals("true", StringComparison.OrdinalIgnoreCase)) return "1";
                if (x.Text.Equals("false", StringComparison.OrdinalIgnoreCase)) return "0";
                return Functions.Normalize(x.Text) is string date ? new Token(Kind.String, date).ToString() : x.ToString();
            case Kind.Var:
                return Parameter(x);
            case Kind.SysVar:
                // Only @@IDENTITY and @@ROWCOUNT are known; any other system variable, such as
                // @@ERROR, throws here, where SQL Server returns a value.
                return x.Upper.ToUpperInvariant() switch
                {
                    "@@IDENTITY" => "last_insert_rowid()",
                    "@@ROWCOUNT" => session.RowCount.ToString(CultureInfo.InvariantCulture),
                    _ => throw new TSqlException($"{x.Text} is not supported by the stand-in."),
                };
            // + becomes || only when a string literal stands next to it; between two string
            // columns or variables it stays +, which SQLite treats as numeric addition, while SQL
            // Server joins the strings.
            case Kind.Op when x.Text == "+" && ((i > 0 && t[i - 1].Kind == Kind.String) || (i + 1 < t.Count && t[i + 1].Kind == Kind.String)):
                return "||"; // SQL Server's + joins strings
            case Kind.Word or Kind.Quoted:
                if (x.Kind == Kind.Word && i + 1 < t.Count && Op(t[i + 1], "("))
                    return Function(ref i);
                if (x.Is("WITH") && i + 3 < t.Count && Op(t[i + 1], "(") && t[i + 2].Is("NOLOCK")) { i += 3; return ""; }
                return Name(ref i);
        }
        return x.Text;
    }

    string Parameter(Token x)
    {
        if (!session.HasVariable(x.Text)) throw new TSqlException($"Must declare the scalar variable \"{x.Text}\".");
        parameters.Add(x.Text);
        return x.Text;
    }

    /// <summary>The kind (INT, FLOAT, BIT, DATETIME) of the column that the value at i is compared with or assigned to:
    /// SQL Server converts the value to the column's type.</summary>
    string ComparedKind(int i)
    {
        string column = null;
        if (i >= 2 && t[i - 1].Kind == Kind.Op && Comparisons.Contains(t[i - 1].Text) && t[i - 2].Kind is Kind.Word or Kind.Quoted) column = t[i - 2].Text;
        else if (i + 2 < t.Count && t[i + 1].Kind == Kind.Op && Comparisons.Contains(t[i + 1].Text) && t[i + 2].Kind is Kind.Word or Kind.Quoted
            && !(i + 3 < t.Count && Op(t[i + 3], "(")) && !(i + 3 < t.Count && Op(t[i + 3], "."))) column = t[i + 2].Text;
        return column == null ? null : session.ColumnKind(tables, column);
    }

    string Function(ref int i)
    {
        var x = t[i];
        switch (x.Upper)
        {
            case "DATEADD" or "DATEPART" or "DATEDIFF":
                i += 2;
                return $"tsql_{x.Upper.ToLowerInvariant()}('{t[i].Text}'";
            case "GETDATE" or "SYSDATETIME": return "tsql_getdate";
            case "GETUTCDATE": return "tsql_getutcdate";
            case "ISNULL": return "ifnull";
            // LEN maps to SQLite's length, which counts trailing spaces that SQL Server's LEN
            // leaves out.
            case "LEN": return "length";
            case "SCOPE_IDENTITY": return "last_insert_rowid";
        }
        return x.Text;
    }

    /// <summary>A one-, two-, three- or four-part name: database.dbo.table[.column] resolves to the attached database.</summary>
    string Name(ref int i)
    {
        var parts = new List<Token> { t[i] };
        int j = i;
        while (j + 2 < t.Count && Op(t[j + 1], "."))
        {
            if (Op(t[j + 2], ".")) { parts.Add(null); j += 1; continue; }
            if (t[j + 2].Kind is not (Kind.Word or Kind.Quoted) && !Op(t[j + 2], "*")) break;
            parts.Add(t[j + 2]);
            j += 2;
        }
        i = j;
        // INFORMATION_SCHEMA.TABLES gives only TABLE_NAME and TABLE_TYPE and lists no views, while
        // SQL Server's view also has TABLE_CATALOG and TABLE_SCHEMA and lists views as 'VIEW'.
        if (parts.Count >= 2 && parts[0].Text.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) && parts[1].Text.Equals("TABLES", StringComparison.OrdinalIgnoreCase))
            return "(SELECT name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table')";
        if (parts.Count >= 3 && (parts[1] == null || parts[1].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase)))
        {
            string db = session.Attach(parts[0].Text);
            var rest = parts.Skip(2).Select(Quote);
            return (db == null ? "" : $"\"{db}\".") + string.Join(".", rest);
        }
        if (parts.Count >= 2 && parts[0].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase)) parts.RemoveAt(0);
        return string.Join(".", parts.Select(Quote));
    }

    static string Quote(Token x) => x.Kind == Kind.Quoted ? x.ToString() : x.Text;
}
