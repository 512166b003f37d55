// Part of the stand-in for Microsoft SQL Server: splits a T-SQL batch into statements and control flow.
using System.Text;

namespace SqlServerStandIn;

public enum Kind { Word, Quoted, String, Number, Var, SysVar, Op }

public record Token(Kind Kind, string Text)
{
    public string Upper => Kind == Kind.Word ? Text.ToUpperInvariant() : Text;
    public bool Is(string word) => Kind == Kind.Word && Upper == word;
    public override string ToString() => Kind switch
    {
        Kind.String => "'" + Text.Replace("'", "''") + "'",
        Kind.Quoted => "\"" + Text.Replace("\"", "\"\"") + "\"",
        _ => Text,
    };
}

/// <summary>A statement, an IF with its branches, a WHILE with its body, or a BEGIN … END block.</summary>
public class Stmt
{
    public List<Token> Tokens;
    public List<Stmt> Block;
    public Stmt Then, Else;
    public bool Loop;
    public string Raw;
}

public static class Parser
{
    static readonly HashSet<string> Starters = new()
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "USE", "IF", "ELSE", "BEGIN", "END", "CREATE", "DECLARE", "SET",
        "EXEC", "EXECUTE", "DROP", "ALTER", "RETURN", "PRINT", "TRUNCATE", "WHILE",
    };

    public static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
            if (c == '/' && At(sql, i + 1) == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? sql.Length : e + 2; continue; }
            if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
            {
                if (c != '\'') i++;
                tokens.Add(new Token(Kind.String, Delimited(sql, ref i, '\'', '\'')));
                continue;
            }
            if (c == '[') { tokens.Add(new Token(Kind.Quoted, Delimited(sql, ref i, '[', ']'))); continue; }
            if (c == '"') { tokens.Add(new Token(Kind.Quoted, Delimited(sql, ref i, '"', '"'))); continue; }
            // A binary literal such as 0x1F is read as the number 0 followed by the word x1F,
            // where SQL Server reads it as one varbinary constant.
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
            {
                int s = i;
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E') && (char.IsDigit(At(sql, i + 1)) || ((At(sql, i + 1) == '-' || At(sql, i + 1) == '+') && char.IsDigit(At(sql, i + 2))))) { i += 2; while (i < sql.Length && char.IsDigit(sql[i])) i++; }
                tokens.Add(new Token(Kind.Number, sql[s..i]));
                continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                int s = i;
                i++;
                if (c == '@' && At(sql, i) == '@') i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$')) i++;
                // An @ after the first character ends the word here, though SQL Server allows @
                // inside identifiers.
                string w = sql[s..i];
                tokens.Add(new Token(w.StartsWith("@@") ? Kind.SysVar : c == '@' ? Kind.Var : Kind.Word, w));
                continue;
            }
            string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
            if (two is "<>" or "!=" or "<=" or ">=" or "||" or "!<" or "!>") { tokens.Add(new Token(Kind.Op, two)); i += 2; continue; }
            tokens.Add(new Token(Kind.Op, c.ToString()));
            i++;
        }
        return tokens;
    }

    static char At(string s, int i) => i < s.Length ? s[i] : '\0';

    static string Delimited(string sql, ref int i, char open, char close)
    {
        var b = new StringBuilder();
        i++;
        while (i < sql.Length)
        {
            if (sql[i] == close)
            {
                if (At(sql, i + 1) == close) { b.Append(close); i += 2; continue; }
                i++;
                return b.ToString();
            }
            b.Append(sql[i++]);
        }
        throw new TSqlException($"Unclosed quotation mark after the character string '{b}'.");
    }

    /// <summary>The batch as a list of statements; IF, ELSE and BEGIN … END are built into a tree.</summary>
    public static List<Stmt> Parse(string sql)
    {
        var tokens = Tokenize(sql);
        int proc = tokens.FindIndex(t => t.Is("PROC") || t.Is("PROCEDURE"));
        if (tokens.Count > 1 && tokens[0].Is("CREATE") && proc == 1)
            return new List<Stmt> { new Stmt { Tokens = tokens, Raw = sql } };
        var segments = Split(tokens);
        int pos = 0;
        var list = new List<Stmt>();
        while (pos < segments.Count) list.Add(Build(segments, ref pos));
        return list;
    }

    static List<List<Token>> Split(List<Token> tokens)
    {
        var segments = new List<List<Token>>();
        List<Token> current = null;
        int depth = 0, caseDepth = 0;
        foreach (var t in tokens)
        {
            if (t.Kind == Kind.Op && t.Text == ";") { current = null; continue; }
            if (t.Is("CASE")) caseDepth++;
            bool starts = depth == 0 && t.Kind == Kind.Word && Starters.Contains(t.Upper);
            if (starts && current != null && current.Count > 0)
            {
                string kind = current[0].Upper;
                Token prev = current[^1];
                if (t.Upper == "SELECT" && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")
                    || (kind == "INSERT" && !current.Any(x => x.Is("VALUES") || x.Is("SELECT")))))
                    starts = false;
                else if (t.Upper == "SET" && kind == "UPDATE" && !current.Any(x => x.Is("SET")))
                    starts = false;
                else if ((t.Upper == "END" || t.Upper == "ELSE") && caseDepth > 0)
                    starts = false;
            }
            else if (starts && (t.Upper == "END" || t.Upper == "ELSE") && caseDepth > 0)
                starts = false;
            if (t.Is("END") && !starts && caseDepth > 0) caseDepth--;
            if (starts || current == null)
            {
                current = new List<Token>();
                segments.Add(current);
            }
            current.Add(t);
            if (t.Kind == Kind.Op && t.Text == "(") depth++;
            if (t.Kind == Kind.Op && t.Text == ")") depth--;
            if (starts && (t.Upper is "BEGIN" or "END" or "ELSE")) current = null;
        }
        return segments;
    }

    static Stmt Build(List<List<Token>> segments, ref int pos)
    {
        var seg = segments[pos++];
        if (seg[0].Is("BEGIN"))
        {
            var block = new List<Stmt>();
            while (pos < segments.Count && !segments[pos][0].Is("END")) block.Add(Build(segments, ref pos));
            if (pos >= segments.Count) throw new TSqlException("Incorrect syntax: BEGIN without END.");
            pos++;
            return new Stmt { Block = block };
        }
        if (seg[0].Is("IF") || seg[0].Is("WHILE"))
        {
            if (pos >= segments.Count) throw new TSqlException($"Incorrect syntax near the end of the {seg[0].Upper} statement.");
            var s = new Stmt { Tokens = seg.Skip(1).ToList(), Then = Build(segments, ref pos), Loop = seg[0].Is("WHILE") };
            if (s.Loop) return s;
            if (pos < segments.Count && segments[pos][0].Is("ELSE"))
            {
                pos++;
                s.Else = Build(segments, ref pos);
            }
            return s;
        }
        if (seg[0].Is("END") || seg[0].Is("ELSE")) throw new TSqlException($"Incorrect syntax near '{seg[0].Text}'.");
        return new Stmt { Tokens = seg };
    }
}
