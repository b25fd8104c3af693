// Part of the SQL Server stand-in: splits T-SQL batches and rewrites the T-SQL forms that the
// library and its schema send into SQLite's dialect, token by token, so string literals stay as
// they are. LEN, YEAR, MONTH, DAY, SYSDATETIME, TRANSLATE, LIKE and the case-insensitive
// collation are SQLite functions of the stand-in (Engine.cs), not rewrites.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public static class TSql
{
    private enum Kind { Space, Word, Text, Name, Symbol }

    private class Token
    {
        public Kind Kind;
        public string Value;
        public Token(Kind kind, string value) { Kind = kind; Value = value; }
        public bool Is(string word) => Kind == Kind.Word && Value.Equals(word, StringComparison.OrdinalIgnoreCase);
    }

    private static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                tokens.Add(new Token(Kind.Space, " "));
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                tokens.Add(new Token(Kind.Space, " "));
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                tokens.Add(new Token(Kind.Space, " "));
            }
            else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
            {
                // 'text' and N'text' (the N prefix is dropped); '' stands for one quote
                if (c != '\'') { i++; start++; }
                i++;
                while (i < sql.Length && !(sql[i] == '\'' && (i + 1 >= sql.Length || sql[i + 1] != '\''))) i += sql[i] == '\'' ? 2 : 1;
                i++;
                tokens.Add(new Token(Kind.Text, sql.Substring(start, Math.Min(i, sql.Length) - start)));
            }
            else if (c == '[' || c == '"')
            {
                // [name] and "name" become SQLite's "name"
                char close = c == '[' ? ']' : '"';
                int end = sql.IndexOf(close, i + 1);
                if (end < 0) end = sql.Length - 1;
                tokens.Add(new Token(Kind.Name, "\"" + sql.Substring(i + 1, end - i - 1) + "\""));
                i = end + 1;
            }
            else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
            {
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                tokens.Add(new Token(Kind.Word, sql.Substring(start, i - start)));
            }
            else
            {
                string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                int length = two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "||" ? 2 : 1;
                tokens.Add(new Token(Kind.Symbol, sql.Substring(i, length)));
                i += length;
            }
        }
        return tokens;
    }

    /// <summary>The statements of a batch: GO separates batches, and ; statements, except in
    /// CREATE PROCEDURE and CREATE FUNCTION, which stand alone in their batch.</summary>
    public static List<string> Split(string batch)
    {
        var statements = new List<string>();
        foreach (var part in Regex.Split(batch, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            string body = Regex.Replace(part, @"^(\s*--[^\n]*\n)*", "");
            if (Regex.IsMatch(body, @"^\s*CREATE\s+(PROC|PROCEDURE|FUNCTION)\s", RegexOptions.IgnoreCase))
            {
                statements.Add(body.Trim());
                continue;
            }
            var current = new StringBuilder();
            foreach (var token in Tokenize(part))
            {
                if (token.Kind == Kind.Symbol && token.Value == ";")
                {
                    if (current.ToString().Trim().Length > 0) statements.Add(current.ToString().Trim());
                    current.Clear();
                }
                else current.Append(token.Kind == Kind.Space ? " " : token.Value);
            }
            if (current.ToString().Trim().Length > 0) statements.Add(current.ToString().Trim());
        }
        return statements;
    }

    public static string LastNamePart(string name) => name.Split('.').Last().Trim('[', ']', '"');

    private static int Next(List<Token> t, int i)
    {
        for (i++; i < t.Count; i++) if (t[i].Kind != Kind.Space) return i;
        return -1;
    }

    private static int Previous(List<Token> t, int i)
    {
        for (i--; i >= 0; i--) if (t[i].Kind != Kind.Space) return i;
        return -1;
    }

    /// <summary>Rewrites one statement; a trailing FOR XML PATH('row'), TYPE, ROOT('root') is
    /// taken off and handed back in forXml (row and root element names).</summary>
    public static string Rewrite(string statement, out (string row, string root)? forXml)
    {
        var t = Tokenize(statement);
        forXml = null;
        int depth = 0;
        var limits = new List<(int depth, string count)>();
        var output = new List<Token>();
        var statementParens = new HashSet<Token>();
        for (int i = 0; i < t.Count; i++)
        {
            var token = t[i];
            int next = Next(t, i);
            // [AlphaII].[dbo].table, dbo.table, dbo.Function: the table or function alone
            if ((token.Kind == Kind.Word || token.Kind == Kind.Name) && next > 0 && t[next].Value == "."
                && (LastNamePart(token.Value).Equals("dbo", StringComparison.OrdinalIgnoreCase) || LastNamePart(token.Value).Equals("AlphaII", StringComparison.OrdinalIgnoreCase)))
            {
                i = next;
                continue;
            }
            // INFORMATION_SCHEMA.COLUMNS: a table the stand-in keeps
            if (token.Is("INFORMATION_SCHEMA") && next > 0 && t[next].Value == ".")
            {
                int name = Next(t, next);
                output.Add(new Token(Kind.Word, "INFORMATION_SCHEMA_" + t[name].Value));
                i = name;
                continue;
            }
            // SELECT TOP(n) / TOP n ...: LIMIT n at the end of that select
            if (token.Is("TOP") && next > 0)
            {
                if (t[next].Value == "(")
                {
                    int count = Next(t, next);
                    limits.Add((depth, t[count].Value));
                    i = Next(t, count);
                }
                else
                {
                    limits.Add((depth, t[next].Value));
                    i = next;
                }
                continue;
            }
            // ... FOR XML PATH('row'), TYPE, ROOT('root'): the rest of the statement
            if (token.Is("FOR") && next > 0 && t[next].Is("XML") && depth == 0)
            {
                string rest = string.Concat(t.Skip(next).Select(x => x.Value));
                var path = Regex.Match(rest, @"PATH\s*\(\s*'([^']*)'\s*\)", RegexOptions.IgnoreCase);
                var root = Regex.Match(rest, @"ROOT\s*\(\s*'([^']*)'\s*\)", RegexOptions.IgnoreCase);
                forXml = (path.Success ? path.Groups[1].Value : "row", root.Success ? root.Groups[1].Value : null);
                break;
            }
            if (token.Kind == Kind.Symbol && token.Value == "(")
            {
                // (select ...) as an operand of UNION, INTERSECT or EXCEPT, or as a whole
                // statement: SQLite takes SELECT * FROM (select ...)
                int before = Previous(t, i);
                if ((before < 0 || t[before].Is("UNION") || t[before].Is("INTERSECT") || t[before].Is("EXCEPT") || t[before].Is("ALL") || statementParens.Contains(t[before]))
                    && next > 0 && (t[next].Is("SELECT") || t[next].Value == "("))
                {
                    statementParens.Add(token);
                    output.Add(new Token(Kind.Word, "SELECT * FROM "));
                }
                depth++;
            }
            if (token.Kind == Kind.Symbol && token.Value == ")")
            {
                CloseLimits(limits, depth, output);
                depth--;
            }
            // a + b where either side is a string literal: string concatenation
            if (token.Kind == Kind.Symbol && token.Value == "+")
            {
                int before = Previous(t, i);
                if ((before >= 0 && t[before].Kind == Kind.Text) || (next > 0 && t[next].Kind == Kind.Text))
                {
                    output.Add(new Token(Kind.Symbol, "||"));
                    continue;
                }
            }
            output.Add(token);
        }
        CloseLimits(limits, 0, output);
        return string.Concat(output.Select(x => x.Value));
    }

    private static void CloseLimits(List<(int depth, string count)> limits, int depth, List<Token> output)
    {
        for (int k = limits.Count - 1; k >= 0; k--)
            if (limits[k].depth >= depth)
            {
                output.Add(new Token(Kind.Word, " LIMIT " + limits[k].count + " "));
                limits.RemoveAt(k);
            }
    }
}
