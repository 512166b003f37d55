// Part of the stand-in for Microsoft SQL Server: the databases (SQLite files) and a client's session on them.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class TSqlException(string message) : Exception(message);

public enum SqlType { NVarChar, Int, BigInt, Float, Bit, DateTime, Xml, Numeric }

public class Column
{
    public string Name;
    public SqlType Type;
    public bool Long;
}

/// <summary>One statement's answer: a result set (Columns and Rows) or a row count (Count, -1 for none).</summary>
public class Result
{
    public List<Column> Columns;
    public List<object[]> Rows = new();
    public long Count = -1;
}

/// <summary>The SQL Server databases: one SQLite file each in the data folder, made from its schema file when missing.</summary>
public class Engine(string dataFolder, string schemaFolder)
{
    public readonly object Lock = new();

    /// <summary>The database's name as its schema or data file spells it.</summary>
    public string Canonical(string name)
    {
        foreach (var dir in new[] { schemaFolder, dataFolder })
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir))
                    if (string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
                        return Path.GetFileNameWithoutExtension(f);
        return null;
    }

    public Session Open(string database)
    {
        lock (Lock)
        {
            var s = new Session(this, Ensure(database));
            return s;
        }
    }

    /// <summary>The database's file, created from its schema when the data folder does not hold it yet.</summary>
    public string Ensure(string database)
    {
        string name = Canonical(database) ?? throw new TSqlException($"Cannot open database \"{database}\" requested by the login. The login failed.");
        string file = FileOf(name);
        string schema = Path.Combine(schemaFolder, name + ".sql");
        if (!File.Exists(file) && File.Exists(schema))
        {
            Directory.CreateDirectory(dataFolder);
            try
            {
                using var s = new Session(this, name);
                foreach (var batch in Regex.Split(File.ReadAllText(schema), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (batch.Trim().Length > 0) s.ExecuteBatch(batch, new Dictionary<string, object>());
            }
            catch
            {
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                File.Delete(file);
                throw;
            }
        }
        return name;
    }

    public string FileOf(string name) => Path.Combine(dataFolder, name + ".db");

    public SqliteConnection Connect(string name)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = FileOf(name), Pooling = false }.ToString());
        c.Open();
        Functions.Register(c);
        return c;
    }
}

/// <summary>SQL Server's functions and implicit conversions, registered on every SQLite connection.</summary>
public static class Functions
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly CultureInfo US = CultureInfo.GetCultureInfo("en-US");
    static readonly Regex DateLike = new(@"^\s*(\d{1,2}/\d{1,2}/\d{4}|\d{4}-\d{1,2}-\d{1,2})([ T]\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?( ?[AaPp][Mm])?)?\s*$");
    public static readonly Regex Stored = new(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}$");

    public static void Register(SqliteConnection c)
    {
        c.CreateFunction("tsql_getdate", () => DateTime.Now.ToString(DateFormat), false);
        c.CreateFunction("tsql_getutcdate", () => DateTime.UtcNow.ToString(DateFormat), false);
        c.CreateFunction("tsql_dateadd", (string part, object n, object d) => d == null || n == null ? null : DateAdd(part, (long)Math.Truncate(System.Convert.ToDouble(n, CultureInfo.InvariantCulture)), ToDate(d)).ToString(DateFormat));
        c.CreateFunction("tsql_datepart", (string part, object d) => d == null ? (object)null : DatePart(part, ToDate(d)));
        c.CreateFunction("tsql_datediff", (string part, object a, object b) => a == null || b == null ? (object)null : DateDiff(part, ToDate(a), ToDate(b)));
        c.CreateFunction("tsql_conv", (object v, string type) => Convert(v, type));
    }

    /// <summary>A parameter as SQL Server compares it: a date in a string (month/day/year) in the stored form, a number
    /// written as a string as that number (as SQL Server converts it next to a number); other values as they are.</summary>
    public static object Normalize(object v)
    {
        if (v is DateTime d) return d.ToString(DateFormat);
        if (v is string n && long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l) && l.ToString(CultureInfo.InvariantCulture) == n) return l;
        if (v is string f && double.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && x.ToString("R", CultureInfo.InvariantCulture) == f) return x;
        if (v is string s && DateLike.IsMatch(s) && DateTime.TryParse(s, US, DateTimeStyles.None, out var parsed)) return parsed.ToString(DateFormat);
        return v;
    }

    public static DateTime ToDate(object v)
    {
        // Strings are always read as US English month/day/year, whereas SQL Server reads them by
        // the session's language and SET DATEFORMAT.
        if (v is string s && DateTime.TryParse(s, US, DateTimeStyles.None, out var d)) return d;
        if (v is long or double) return new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v));
        throw new TSqlException($"Conversion failed when converting date and/or time from character string '{v}'.");
    }

    /// <summary>The implicit conversion of a value stored into a column of the given kind.</summary>
    public static object Convert(object v, string type)
    {
        if (v is not string s) return type == "BIT" && v is long l ? (l != 0 ? 1L : 0L) : v;
        string t = s.Trim();
        switch (type)
        {
            case "BIT":
                if (t.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L;
                if (t.Equals("false", StringComparison.OrdinalIgnoreCase) || t == "") return 0L;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var b)) return b != 0 ? 1L : 0L;
                break;
            case "INT":
                if (t == "") return 0L;
                if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
                break;
            case "FLOAT":
                if (t == "") return 0.0;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return f;
                break;
            case "DATETIME":
                if (t == "") return new DateTime(1900, 1, 1).ToString(DateFormat);
                return ToDate(t).ToString(DateFormat);
            default:
                return v;
        }
        throw new TSqlException($"Conversion failed when converting the nvarchar value '{s}' to data type {type.ToLowerInvariant()}.");
    }

    /// <summary>
    /// Microsecond and nanosecond, which SQL Server's DATEADD accepts, give an error here.
    /// </summary>
    static DateTime DateAdd(string part, long n, DateTime d) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => d.AddYears((int)n),
        "quarter" or "qq" or "q" => d.AddMonths((int)n * 3),
        "month" or "mm" or "m" => d.AddMonths((int)n),
        "day" or "dd" or "d" or "dayofyear" or "dy" or "y" or "weekday" or "dw" or "w" => d.AddDays(n),
        "week" or "wk" or "ww" => d.AddDays(n * 7),
        "hour" or "hh" => d.AddHours(n),
        "minute" or "mi" or "n" => d.AddMinutes(n),
        "second" or "ss" or "s" => d.AddSeconds(n),
        "millisecond" or "ms" => d.AddMilliseconds(n),
        _ => throw new TSqlException($"'{part}' is not a recognized dateadd option."),
    };

    static long DatePart(string part, DateTime d) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => d.Year,
        "quarter" or "qq" or "q" => (d.Month - 1) / 3 + 1,
        "month" or "mm" or "m" => d.Month,
        "dayofyear" or "dy" or "y" => d.DayOfYear,
        "day" or "dd" or "d" => d.Day,
        "week" or "wk" or "ww" => (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1,
        "weekday" or "dw" or "w" => (int)d.DayOfWeek + 1,
        "hour" or "hh" => d.Hour,
        "minute" or "mi" or "n" => d.Minute,
        "second" or "ss" or "s" => d.Second,
        "millisecond" or "ms" => d.Millisecond,
        _ => throw new TSqlException($"'{part}' is not a recognized datepart option."),
    };

    /// <summary>
    /// Only year, month, day, hour, minute and second are counted here; quarter, dayofyear, week
    /// and millisecond, which SQL Server's DATEDIFF accepts, end in an error.
    /// </summary>
    static long DateDiff(string part, DateTime a, DateTime b) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => b.Year - a.Year,
        "month" or "mm" or "m" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "day" or "dd" or "d" => (b.Date - a.Date).Days,
        "hour" or "hh" => (long)Math.Floor((Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).TotalHours),
        "minute" or "mi" or "n" => (long)Math.Floor((Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes),
        "second" or "ss" or "s" => (long)Math.Floor((Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).TotalSeconds),
        _ => throw new TSqlException($"'{part}' is not a recognized datediff option."),
    };

    static DateTime Trunc(DateTime d, long unit) => new(d.Ticks - d.Ticks % unit);
}
