// Part of the stand-in for Microsoft SQL Server: runs a client's T-SQL on SQLite, statement by statement.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Session : IDisposable
{
    readonly Engine engine;
    readonly string loginDatabase;
    readonly Dictionary<string, SqliteConnection> connections = new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, object> vars;
    long rowCount;
    List<Result> results;
    bool returned;

    public string Database { get; private set; }

    public Session(Engine engine, string database)
    {
        this.engine = engine;
        loginDatabase = Database = database;
    }

    public void Reset() => Database = loginDatabase;

    public void Dispose()
    {
        foreach (var c in connections.Values) c.Dispose();
    }

    SqliteConnection Conn
    {
        get
        {
            if (!connections.TryGetValue(Database, out var c)) connections[Database] = c = engine.Connect(Database);
            return c;
        }
    }

    public List<Result> ExecuteBatch(string sql, Dictionary<string, object> parameters)
    {
        // Every batch and procedure holds engine.Lock for its whole run, so sessions that share an
        // engine run one statement list at a time, where SQL Server runs sessions side by side.
        lock (engine.Lock)
        {
            vars = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
            results = new List<Result>();
            returned = false;
            foreach (var s in Parser.Parse(sql)) Run(s);
            return results;
        }
    }

    public List<Result> ExecuteProcedure(string name, Dictionary<string, object> parameters)
    {
        lock (engine.Lock)
        {
            string proc = name.Split('.')[^1].Trim('[', ']');
            string body = null, declaration = null;
            EnsureProcedureTable();
            using (var cmd = new SqliteCommand("SELECT Parameters, Body FROM __procedures WHERE Name = @n COLLATE NOCASE", Conn))
            {
                cmd.Parameters.AddWithValue("@n", proc);
                using var r = cmd.ExecuteReader();
                if (r.Read()) { declaration = r.GetString(0); body = r.GetString(1); }
            }
            if (body == null) throw new TSqlException($"Could not find stored procedure '{name}'.");
            vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // declared parameters: @name type [= default] [OUTPUT], …
            var decl = Parser.Tokenize(declaration);
            for (int i = 0; i < decl.Count; i++)
            {
                if (decl[i].Kind != Kind.Var) continue;
                string p = decl[i].Text;
                object value = null;
                int j = i + 1;
                while (j < decl.Count && decl[j].Kind != Kind.Var && !(decl[j].Kind == Kind.Op && decl[j].Text == "=")) j++;
                if (j < decl.Count && decl[j].Text == "=") value = Literal(decl[j + 1]);
                // A declared parameter that has no default and is left out by the caller gets null
                // here, where SQL Server rejects the call; OUTPUT parameters are read like any
                // other and their final values never go back to the caller.
                vars[p] = parameters.TryGetValue(p, out var given) ? given : value;
            }
            foreach (var kv in parameters) if (!vars.ContainsKey(kv.Key)) throw new TSqlException($"{kv.Key} is not a parameter for procedure {proc}.");
            results = new List<Result>();
            returned = false;
            foreach (var s in Parser.Parse(body)) Run(s);
            return results;
        }
    }

    static object Literal(Token t) => t.Kind switch
    {
        Kind.Number => t.Text.Contains('.') ? double.Parse(t.Text, CultureInfo.InvariantCulture) : long.Parse(t.Text, CultureInfo.InvariantCulture),
        Kind.String => t.Text,
        _ => null,
    };

    void EnsureProcedureTable()
    {
        using var cmd = new SqliteCommand("CREATE TABLE IF NOT EXISTS __procedures (Name TEXT PRIMARY KEY COLLATE NOCASE, Parameters TEXT, Body TEXT)", Conn);
        cmd.ExecuteNonQuery();
    }

    void Run(Stmt s)
    {
        if (returned) return;
        if (s.Block != null) { foreach (var x in s.Block) Run(x); return; }
        if (s.Loop)
        {
            for (int n = 0; !returned && Holds(s.Tokens); n++)
            {
                // A WHILE loop stops with an error after 100000 passes; SQL Server sets no such
                // limit and keeps looping.
                if (n == 100000) throw new TSqlException("WHILE ran 100000 times: stopped.");
                Run(s.Then);
            }
            return;
        }
        if (s.Then != null)
        {
            if (Holds(s.Tokens)) Run(s.Then);
            else if (s.Else != null) Run(s.Else);
            return;
        }
        var t = s.Tokens;
        string first = t[0].Upper;
        if (s.Raw != null) { CreateProcedure(s.Raw); return; }
        switch (first)
        {
            case "USE":
                Database = engine.Ensure(t[1].Text);
                return;
            // PRINT sends nothing back here, while SQL Server returns the text to the client as an
            // informational message.
            case "PRINT":
                return;
            // RETURN only ends the batch or procedure; an integer after it is ignored, so no
            // return status reaches the caller as it does in SQL Server.
            case "RETURN":
                returned = true;
                return;
            case "DECLARE":
                for (int i = 1; i < t.Count; i++)
                {
                    if (t[i].Kind != Kind.Var) continue;
                    int j = i + 1;
                    while (j < t.Count && t[j].Text != "=" && t[j].Text != ",") j++;
                    object value = null;
                    if (j < t.Count && t[j].Text == "=")
                    {
                        int k = j + 1, depth = 0;
                        while (k < t.Count && !(depth == 0 && t[k].Text == ",")) { if (t[k].Text == "(") depth++; if (t[k].Text == ")") depth--; k++; }
                        value = Scalar(t.GetRange(j + 1, k - j - 1));
                        j = k;
                    }
                    vars[t[i].Text] = value;
                    i = j;
                }
                return;
            // SET options such as NOCOUNT are accepted and ignored, so SET NOCOUNT ON changes
            // nothing here, while in SQL Server it stops the row-count messages.
            case "SET":
                if (t.Count > 1 && t[1].Kind == Kind.Var && t.Count > 2 && t[2].Text == "=")
                    vars[t[1].Text] = Scalar(t.Skip(3).ToList());
                else if (t.Count > 1 && t[1].Kind == Kind.Word) return; // SET NOCOUNT ON and other options
                else throw new TSqlException("Incorrect syntax near 'SET'.");
                return;
            case "EXEC":
            case "EXECUTE":
                // EXEC inside a batch throws here, where SQL Server runs the procedure; stored
                // procedures are reached only through ExecuteProcedure.
                throw new TSqlException("EXEC is not supported by the stand-in: " + string.Join(" ", t));
            case "CREATE" when t.Count > 1 && t[1].Is("TABLE"):
                CreateTable(t);
                return;
        }
        var tr = new Translator(this, t);
        Result result;
        try
        {
            result = Query(tr.Translate(), tr.NumericColumns);
        }
        catch (SqliteException e)
        {
            throw new TSqlException($"{e.Message} The statement: {string.Join(" ", t)}");
        }
        if (tr.Assignments != null)
        {
            if (result.Rows.Count > 0)
                for (int i = 0; i < tr.Assignments.Count; i++) vars[tr.Assignments[i]] = FromResult(result.Rows[^1][i]);
            rowCount = result.Rows.Count;
            return;
        }
        rowCount = result.Columns != null ? result.Rows.Count : Math.Max(result.Count, 0);
        if (first is "SELECT" or "INSERT" or "UPDATE" or "DELETE" || result.Columns != null) results.Add(result);
    }

    bool Holds(List<Token> condition)
    {
        var r = Query(new Translator(this, Parser.Tokenize("SELECT CASE WHEN (").Concat(condition).Concat(Parser.Tokenize(") THEN 1 ELSE 0 END")).ToList()).Translate());
        return Convert.ToInt64(r.Rows[0][0]) == 1;
    }

    static object FromResult(object v) => v is DateTime d ? d.ToString(Functions.DateFormat) : v;

    object Scalar(List<Token> expression)
    {
        var r = Query(new Translator(this, Parser.Tokenize("SELECT").Concat(expression).ToList()).Translate());
        return FromResult(r.Rows[0][0]);
    }

    public long RowCount => rowCount;
    public object Variable(string name) => vars.TryGetValue(name, out var v) ? v : throw new TSqlException($"Must declare the scalar variable \"{name}\".");
    public bool HasVariable(string name) => vars.ContainsKey(name);

    readonly Dictionary<string, string> kinds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>INT, FLOAT, BIT or DATETIME for a column of those types in one of the tables; null otherwise.</summary>
    public string ColumnKind(List<(string Db, string Table)> tables, string column)
    {
        foreach (var (db, table) in tables)
        {
            string schema = db == null ? "main" : Attach(db) ?? "main";
            string key = Database + "|" + schema + "|" + table + "|" + column;
            if (!kinds.TryGetValue(key, out var kind))
            {
                using var cmd = new SqliteCommand("SELECT type FROM pragma_table_info(@t, @s) WHERE name = @c COLLATE NOCASE", Conn);
                cmd.Parameters.AddWithValue("@t", table);
                cmd.Parameters.AddWithValue("@s", schema);
                cmd.Parameters.AddWithValue("@c", column);
                kinds[key] = kind = KindOf(cmd.ExecuteScalar() as string);
            }
            if (kind != null) return kind;
        }
        return null;
    }

    public static string KindOf(string declared) => declared?.Split('(')[0].ToLowerInvariant() switch
    {
        "bit" => "BIT",
        "int" or "bigint" or "smallint" or "tinyint" or "integer" => "INT",
        "float" or "real" or "decimal" or "numeric" or "money" => "FLOAT",
        "datetime" or "date" or "smalldatetime" or "datetime2" => "DATETIME",
        _ => null,
    };

    /// <summary>Attaches another database so that its three-part names resolve.</summary>
    public string Attach(string database)
    {
        string name = engine.Ensure(database);
        if (string.Equals(name, Database, StringComparison.OrdinalIgnoreCase)) return null;
        using (var check = new SqliteCommand("SELECT 1 FROM pragma_database_list WHERE name = @n", Conn))
        {
            check.Parameters.AddWithValue("@n", name);
            if (check.ExecuteScalar() != null) return name;
        }
        using var cmd = new SqliteCommand($"ATTACH DATABASE @f AS \"{name}\"", Conn);
        cmd.Parameters.AddWithValue("@f", engine.FileOf(name));
        cmd.ExecuteNonQuery();
        return name;
    }

    Result Query((string Sql, List<string> Parameters) q, HashSet<string> numericColumns = null)
    {
        using var cmd = new SqliteCommand(q.Sql, Conn);
        foreach (var p in q.Parameters.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var v = Functions.Normalize(Variable(p));
            cmd.Parameters.AddWithValue(p, v ?? DBNull.Value);
        }
        using var r = cmd.ExecuteReader();
        var result = new Result();
        if (r.FieldCount == 0)
        {
            result.Count = r.RecordsAffected;
            return result;
        }
        var declared = new string[r.FieldCount];
        bool first = true;
        while (r.Read())
        {
            if (first) { for (int i = 0; i < r.FieldCount; i++) declared[i] = DeclaredType(r, i); first = false; }
            var row = new object[r.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            result.Rows.Add(row);
        }
        if (first) for (int i = 0; i < r.FieldCount; i++) declared[i] = DeclaredType(r, i);
        result.Columns = new List<Column>();
        for (int i = 0; i < r.FieldCount; i++)
        {
            string name = r.GetName(i);
            var type = numericColumns != null && numericColumns.Contains(name) ? SqlType.Numeric : TypeOf(declared[i], result.Rows, i);
            result.Columns.Add(new Column { Name = name, Type = type });
            foreach (var row in result.Rows) row[i] = ToClient(row[i], type, name);
            if (type == SqlType.NVarChar) result.Columns[i].Long = result.Rows.Any(x => x[i] is string s && s.Length > 4000);
        }
        return result;
    }

    static string DeclaredType(SqliteDataReader r, int i)
    {
        try { return r.GetDataTypeName(i); } catch (InvalidOperationException) { return "BLOB"; }
    }

    /// <summary>A result column's SQL Server type: the column's declared type, or what its values are.</summary>
    static SqlType TypeOf(string declared, List<object[]> rows, int i)
    {
        switch (declared)
        {
            case "int" or "smallint" or "tinyint" or "integer": return SqlType.Int;
            case "bigint": return SqlType.BigInt;
            case "bit": return SqlType.Bit;
            case "float" or "real" or "decimal" or "numeric" or "money": return SqlType.Float;
            case "datetime" or "date" or "smalldatetime" or "datetime2": return SqlType.DateTime;
            case "xml": return SqlType.Xml;
            case "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text": return SqlType.NVarChar;
        }
        var values = rows.Select(x => x[i]).Where(v => v != null).ToList();
        if (values.Count == 0) return SqlType.NVarChar;
        if (values.All(v => v is long)) return values.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? SqlType.Int : SqlType.BigInt;
        if (values.All(v => v is long or double)) return SqlType.Float;
        if (values.All(v => v is string s && Functions.Stored.IsMatch(s))) return SqlType.DateTime;
        return SqlType.NVarChar;
    }

    static object ToClient(object v, SqlType type, string column)
    {
        if (v == null) return null;
        try
        {
            return type switch
            {
                SqlType.Int or SqlType.BigInt or SqlType.Numeric => v is string s ? long.Parse(s, CultureInfo.InvariantCulture) : Convert.ToInt64(v),
                SqlType.Float => v is string s ? double.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDouble(v),
                SqlType.Bit => Convert.ToInt64(Functions.Convert(v, "BIT")),
                SqlType.DateTime => Functions.ToDate(v),
                _ => v is double d ? d.ToString(CultureInfo.InvariantCulture) : v is byte[] b ? Convert.ToBase64String(b) : Convert.ToString(v, CultureInfo.InvariantCulture),
            };
        }
        catch (FormatException)
        {
            throw new TSqlException($"Conversion failed when converting the value '{v}' of column {column} to {type}.");
        }
    }

    /// <summary>CREATE TABLE in SQLite's words; numeric, bit and date columns get SQL Server's implicit conversions.</summary>
    void CreateTable(List<Token> t)
    {
        int open = t.FindIndex(x => x.Text == "(");
        string table = t[open - 1].Text;
        var defs = new List<List<Token>>();
        int depth = 0;
        var cur = new List<Token>();
        int k = open + 1;
        for (; k < t.Count; k++)
        {
            if (t[k].Text == "(") depth++;
            if (t[k].Text == ")") { if (depth == 0) break; depth--; }
            if (t[k].Text == "," && depth == 0) { defs.Add(cur); cur = new List<Token>(); continue; }
            cur.Add(t[k]);
        }
        defs.Add(cur);
        var columns = new List<string>();
        var conversions = new List<string>();
        foreach (var d in defs)
        {
            // Table-level CONSTRAINT and PRIMARY KEY definitions are skipped whole, so such keys
            // are not enforced here as SQL Server enforces them.
            if (d[0].Is("CONSTRAINT") || d[0].Is("PRIMARY")) continue;
            string name = d[0].Text;
            string type = d[1].Text.ToLowerInvariant();
            int i = 2;
            if (i < d.Count && d[i].Text == "(")
            {
                string size = "";
                for (i++; d[i].Text != ")"; i++) size += d[i].Text;
                if (!size.Equals("max", StringComparison.OrdinalIgnoreCase)) type += "(" + size + ")";
                i++;
            }
            var rest = d.Skip(i).ToList();
            if (rest.Any(x => x.Is("IDENTITY")))
            {
                // IDENTITY's seed and increment are dropped: the column numbers by SQLite's
                // AUTOINCREMENT from 1 up, where SQL Server would start IDENTITY(100, 5) at 100
                // and step by 5.
                columns.Add($"\"{name}\" integer PRIMARY KEY AUTOINCREMENT");
                continue;
            }
            var constraints = new StringBuilder();
            for (int j = 0; j < rest.Count; j++)
            {
                if (rest[j].Is("CLUSTERED") || rest[j].Is("NONCLUSTERED")) continue;
                constraints.Append(' ').Append(rest[j].ToString());
            }
            columns.Add($"\"{name}\" {type}{constraints}");
            string conv = KindOf(type);
            if (conv != null) conversions.Add($"\"{name}\" = tsql_conv(\"{name}\", '{conv}')");
        }
        var sql = new StringBuilder($"CREATE TABLE \"{table}\" ({string.Join(", ", columns)});");
        if (conversions.Count > 0)
        {
            string set = string.Join(", ", conversions);
            sql.Append($"CREATE TRIGGER \"__{table}_insert\" AFTER INSERT ON \"{table}\" BEGIN UPDATE \"{table}\" SET {set} WHERE rowid = NEW.rowid; END;");
            sql.Append($"CREATE TRIGGER \"__{table}_update\" AFTER UPDATE ON \"{table}\" BEGIN UPDATE \"{table}\" SET {set} WHERE rowid = NEW.rowid; END;");
        }
        using var cmd = new SqliteCommand(sql.ToString(), Conn);
        cmd.ExecuteNonQuery();
    }

    void CreateProcedure(string raw)
    {
        var tokens = Parser.Tokenize(raw);
        string name = tokens[2].Text;
        int i = 3;
        if (tokens.Count > 4 && tokens[3].Text == ".") { name = tokens[4].Text; i = 5; }
        int asIndex = tokens.FindIndex(i, x => x.Is("AS"));
        string declaration = string.Join(" ", tokens.Skip(i).Take(asIndex - i));
        string body = raw.Substring(FindWord(raw, "AS", asIndex) + 2);
        EnsureProcedureTable();
        using var cmd = new SqliteCommand("INSERT OR REPLACE INTO __procedures (Name, Parameters, Body) VALUES (@n, @p, @b)", Conn);
        cmd.Parameters.AddWithValue("@n", name);
        cmd.Parameters.AddWithValue("@p", declaration);
        cmd.Parameters.AddWithValue("@b", body);
        cmd.ExecuteNonQuery();
    }

    /// <summary>The offset in the text of the token with that index, found by re-reading words outside strings and comments.</summary>
    static int FindWord(string raw, string word, int tokenIndex)
    {
        for (int offset = 0; offset < raw.Length; offset++)
        {
            if (string.Compare(raw, offset, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
            if (offset > 0 && (char.IsLetterOrDigit(raw[offset - 1]) || raw[offset - 1] == '_' || raw[offset - 1] == '@')) continue;
            if (offset + word.Length < raw.Length && (char.IsLetterOrDigit(raw[offset + word.Length]) || raw[offset + word.Length] == '_')) continue;
            if (Parser.Tokenize(raw.Substring(0, offset)).Count == tokenIndex) return offset;
        }
        throw new TSqlException("Incorrect syntax near 'AS'.");
    }
}
