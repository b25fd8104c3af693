// Part of the SQL Server stand-in: runs T-SQL on SQLite. Each statement is rewritten into
// SQLite's dialect (only the forms that the library and its schema send, each named below) and
// run by Microsoft.Data.Sqlite; the schema's procedures and scalar functions are kept and run.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public enum ColumnKind { Int, NVarChar, Xml }

public class Column
{
    public string Name;
    public ColumnKind Kind;
    public bool Max;
}

/// <summary>A result set (Columns set) or the row count of a statement that returns none.</summary>
public class Result
{
    public List<Column> Columns;
    public List<object[]> Rows = new List<object[]>();
    public int RowsAffected;
}

public class SqlError : Exception
{
    public SqlError(string message) : base(message) { }
}

public class Database
{
    private readonly SqliteConnection connection;
    private readonly Dictionary<string, (List<string> parameters, string body)> procedures =
        new Dictionary<string, (List<string>, string)>(StringComparer.OrdinalIgnoreCase);
    private readonly object gate = new object();
    private bool tablesChanged;

    public Database(string name)
    {
        // Data lives in an in-memory SQLite database only for the life of the process, whereas SQL
        // Server keeps databases on disk; the name argument is not used.
        connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        // SQL Server's default collation compares text without regard to case.
        connection.CreateCollation("CI", (a, b) => string.Compare(a, b, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase));
        connection.CreateFunction("like", (string pattern, string value) => Like(pattern, value, null));
        connection.CreateFunction("like", (string pattern, string value, string escape) => Like(pattern, value, escape));
        connection.CreateFunction("LEN", (string s) => s == null ? (int?)null : s.TrimEnd(' ').Length);
        // SYSDATETIME gives local time as text with seven decimal places, where SQL Server returns
        // a datetime2 value, so a result column holding it is typed nvarchar.
        connection.CreateFunction("SYSDATETIME", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture));
        connection.CreateFunction("YEAR", (string d) => d == null ? (int?)null : DateTime.Parse(d, CultureInfo.InvariantCulture).Year);
        connection.CreateFunction("MONTH", (string d) => d == null ? (int?)null : DateTime.Parse(d, CultureInfo.InvariantCulture).Month);
        connection.CreateFunction("DAY", (string d) => d == null ? (int?)null : DateTime.Parse(d, CultureInfo.InvariantCulture).Day);
        connection.CreateFunction("TRANSLATE", (string s, string from, string to) =>
        {
            if (s == null) return null;
            var sb = new StringBuilder(s);
            for (int i = 0; i < sb.Length; i++)
            {
                int k = from.IndexOf(sb[i]);
                if (k >= 0) sb[i] = to[k];
            }
            return sb.ToString();
        });
        Run("CREATE TABLE INFORMATION_SCHEMA_COLUMNS (TABLE_NAME nvarchar COLLATE CI, COLUMN_NAME nvarchar COLLATE CI, DATA_TYPE nvarchar COLLATE CI)", null);
    }

    private static readonly Dictionary<string, Regex> likeCache = new Dictionary<string, Regex>();

    /// <summary>T-SQL LIKE: % and _ wildcards, [set] and [^set], without regard to case.</summary>
    private static bool? Like(string pattern, string value, string escape)
    {
        if (pattern == null || value == null) return null;
        Regex regex;
        lock (likeCache)
        {
            string key = pattern + "\u0001" + escape;
            if (!likeCache.TryGetValue(key, out regex))
            {
                var sb = new StringBuilder("^");
                for (int i = 0; i < pattern.Length; i++)
                {
                    char c = pattern[i];
                    if (escape != null && escape.Length > 0 && c == escape[0] && i + 1 < pattern.Length) sb.Append(Regex.Escape(pattern[++i].ToString()));
                    else if (c == '%') sb.Append(".*");
                    else if (c == '_') sb.Append('.');
                    else if (c == '[' && pattern.IndexOf(']', i + 2) > 0)
                    {
                        int end = pattern.IndexOf(']', i + 2);
                        string set = pattern.Substring(i + 1, end - i - 1);
                        bool negate = set.StartsWith("^");
                        if (negate) set = set.Substring(1);
                        sb.Append(negate ? "[^" : "[").Append(set.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                        i = end;
                    }
                    else sb.Append(Regex.Escape(c.ToString()));
                }
                regex = new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
                likeCache[key] = regex;
            }
        }
        return regex.IsMatch(value);
    }

    /// <summary>Runs a batch of statements, with the values of its @parameters.</summary>
    public List<Result> Execute(string batch, Dictionary<string, object> parameters)
    {
        // One lock runs the batches of all sessions one at a time, unlike SQL Server, which runs
        // sessions concurrently.
        lock (gate)
        {
            var results = new List<Result>();
            foreach (var statement in TSql.Split(batch))
                Statement(statement, parameters, results);
            // INFORMATION_SCHEMA.COLUMNS is read anew once a batch that created tables ends
            if (tablesChanged) RefreshInformationSchema();
            tablesChanged = false;
            return results;
        }
    }

    /// <summary>Calls a procedure of the schema with its named arguments.</summary>
    public List<Result> Call(string name, List<KeyValuePair<string, object>> arguments)
    {
        name = TSql.LastNamePart(name);
        if (!procedures.TryGetValue(name, out var procedure))
            throw new SqlError($"Could not find stored procedure '{name}'.");
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < arguments.Count; i++)
            values[arguments[i].Key.Length > 0 ? arguments[i].Key : procedure.parameters[i]] = arguments[i].Value;
        foreach (var p in procedure.parameters)
            if (!values.ContainsKey(p)) throw new SqlError($"Procedure or function '{name}' expects parameter '{p}', which was not supplied.");
        return Execute(procedure.body, values);
    }

    private static readonly Regex CreateProcedure = new Regex(@"^CREATE\s+PROC(?:EDURE)?\s+([\w\.\[\]]+)(.*?)\bAS\s+(?:BEGIN\s+(.*)\s+END|(.*))$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex CreateFunction = new Regex(@"^CREATE\s+FUNCTION\s+([\w\.\[\]]+)\s*\((.*?)\)\s*RETURNS\s+.*?\bAS\s+BEGIN\s+RETURN\s*(.*?);?\s*END$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex ParameterName = new Regex(@"@\w+");
    private static readonly Regex Exec = new Regex(@"^EXEC(?:UTE)?\s*(?:\(\s*(@\w+)\s*\)|sp_executesql\s+(@\w+))$", RegexOptions.IgnoreCase);

    private void Statement(string statement, Dictionary<string, object> parameters, List<Result> results)
    {
        Match m;
        // SET statements are dropped with no effect, whereas SQL Server applies them as session
        // options.
        if (Regex.IsMatch(statement, @"^SET\s", RegexOptions.IgnoreCase)) return;
        if ((m = CreateProcedure.Match(statement)).Success)
        {
            // CREATE PROCEDURE name @p type, ... AS [BEGIN] body [END]: kept and run on call
            var names = ParameterName.Matches(m.Groups[2].Value).Select(x => x.Value).ToList();
            procedures[TSql.LastNamePart(m.Groups[1].Value)] = (names, m.Groups[3].Success && m.Groups[3].Length > 0 ? m.Groups[3].Value : m.Groups[4].Value);
            return;
        }
        if ((m = CreateFunction.Match(statement)).Success)
        {
            // CREATE FUNCTION name(@p type) RETURNS type AS BEGIN RETURN expression END: a
            // SQLite function that evaluates the expression with its argument
            var name = ParameterName.Match(m.Groups[2].Value).Value;
            string select = "SELECT " + TSql.Rewrite(m.Groups[3].Value, out _);
            // Each schema function becomes a SQLite function of one text argument that returns
            // text or null, whereas SQL Server keeps the declared parameter and return types; only
            // the first declared parameter receives a value.
            connection.CreateFunction(TSql.LastNamePart(m.Groups[1].Value), (string value) =>
            {
                using var command = new SqliteCommand(select, connection);
                command.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
                var r = command.ExecuteScalar();
                return r is DBNull ? null : Convert.ToString(r, CultureInfo.InvariantCulture);
            });
            return;
        }
        if ((m = Exec.Match(statement)).Success)
        {
            // EXEC (@equation) / EXEC sp_executesql @equation inside a procedure body
            string name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            if (parameters == null || !parameters.TryGetValue(name, out var text))
                throw new SqlError($"Must declare the scalar variable \"{name}\".");
            foreach (var inner in TSql.Split((string)text))
                Statement(inner, null, results);
            return;
        }
        if (Regex.IsMatch(statement, @"^CREATE\s+TABLE\s", RegexOptions.IgnoreCase))
        {
            // CREATE TABLE: int IDENTITY(1,1) PRIMARY KEY keys, nvarchar(max), and nvarchar
            // columns compared without regard to case
            string ddl = Regex.Replace(statement, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s*(NOT\s+NULL\s+)?PRIMARY\s+KEY", "INTEGER PRIMARY KEY", RegexOptions.IgnoreCase);
            ddl = Regex.Replace(ddl, @"\bnvarchar\s*\(\s*max\s*\)", "nvarchar", RegexOptions.IgnoreCase);
            ddl = Regex.Replace(ddl, @"\bnvarchar(\s*\(\s*\d+\s*\))?", "nvarchar$1 COLLATE CI", RegexOptions.IgnoreCase);
            Run(TSql.Rewrite(ddl, out _), null);
            tablesChanged = true;
            return;
        }
        string sql = TSql.Rewrite(statement, out var forXml);
        var result = Run(sql, parameters);
        if (forXml != null)
            result = ToXml(result, forXml.Value);
        results.Add(result);
    }

    private Result Run(string sql, Dictionary<string, object> parameters)
    {
        using var command = new SqliteCommand(sql, connection);
        if (parameters != null)
            foreach (var p in parameters)
                if (sql.Contains(p.Key, StringComparison.OrdinalIgnoreCase))
                    command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
        try
        {
            using var reader = command.ExecuteReader();
            var result = new Result();
            if (reader.FieldCount == 0)
            {
                result.RowsAffected = reader.RecordsAffected;
                return result;
            }
            var declared = new string[reader.FieldCount];
            result.Columns = new List<Column>();
            for (int i = 0; i < reader.FieldCount; i++)
                result.Columns.Add(new Column { Name = reader.GetName(i) });
            bool first = true;
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    if (first) declared[i] = reader.GetDataTypeName(i);
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                first = false;
                result.Rows.Add(row);
            }
            if (first)
                for (int i = 0; i < declared.Length; i++)
                    try { declared[i] = reader.GetDataTypeName(i); } catch (Exception) { declared[i] = ""; }
            for (int i = 0; i < declared.Length; i++)
                TypeColumn(result, i, declared[i]);
            return result;
        }
        catch (SqliteException e)
        {
            throw new SqlError(e.Message);
        }
    }

    /// <summary>Types a column from its values, or from its declared type when it has none.</summary>
    private static void TypeColumn(Result result, int i, string declared)
    {
        // Unlike SQL Server, which reports each column's declared type, this stub types a column
        // by its values: any non-integer value makes it nvarchar (max once a value exceeds 4000
        // characters), and only a column with no non-null values falls back on its declared type,
        // int when that type contains INT.
        var values = result.Rows.Select(r => r[i]).Where(v => v != null).ToList();
        var column = result.Columns[i];
        declared = (declared ?? "").ToUpperInvariant();
        if (values.Any(v => !(v is long)))
        {
            column.Kind = ColumnKind.NVarChar;
            foreach (var row in result.Rows)
                if (row[i] != null && !(row[i] is string)) row[i] = Convert.ToString(row[i], CultureInfo.InvariantCulture);
            column.Max = values.Any(v => v.ToString().Length > 4000);
        }
        else column.Kind = values.Count > 0 || declared.Contains("INT") ? ColumnKind.Int : ColumnKind.NVarChar;
    }

    /// <summary>FOR XML PATH('row'), TYPE, ROOT('root'): one xml column, NULL when no row.</summary>
    private static Result ToXml(Result result, (string row, string root) names)
    {
        object value = null;
        if (result.Rows.Count > 0)
        {
            var rows = result.Rows.Select(r => new XElement(names.row,
                result.Columns.Select((c, i) => r[i] == null ? null : new XElement(c.Name, Convert.ToString(r[i], CultureInfo.InvariantCulture)))));
            value = names.root != null ? new XElement(names.root, rows).ToString(SaveOptions.DisableFormatting)
                : string.Concat(rows.Select(x => x.ToString(SaveOptions.DisableFormatting)));
        }
        var xml = new Result { Columns = new List<Column> { new Column { Name = "XML_F52E2B61-18A1-11d1-B105-00805F49916B", Kind = ColumnKind.Xml } } };
        xml.Rows.Add(new[] { value });
        return xml;
    }

    /// <summary>INFORMATION_SCHEMA.COLUMNS: TABLE_NAME, COLUMN_NAME, DATA_TYPE of the schema's tables.</summary>
    private void RefreshInformationSchema()
    {
        Run("DELETE FROM INFORMATION_SCHEMA_COLUMNS", null);
        var tables = Run("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%' AND name<>'INFORMATION_SCHEMA_COLUMNS'", null);
        foreach (var table in tables.Rows)
            foreach (var column in Run($"SELECT name, type FROM pragma_table_info('{table[0]}')", null).Rows)
            {
                string type = Regex.Replace(column[1].ToString().ToLowerInvariant(), @"\s*(\(.*\)|collate.*)$", "").Trim();
                if (type == "integer") type = "int";
                Run("INSERT INTO INFORMATION_SCHEMA_COLUMNS VALUES (@t, @c, @d)",
                    new Dictionary<string, object> { ["@t"] = table[0], ["@c"] = column[0], ["@d"] = type });
            }
    }
}
