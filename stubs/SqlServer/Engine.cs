// Stand-in for SQL Server (it cannot be had on these machines): the catalogue of databases and the
// statements this project sends, each run on SQLite after small rewrites of its T-SQL.
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// A failing statement, answered to the client as an ERROR token.
/// </summary>
public class SqlError(int number, string message, byte severity = 16) : Exception(message)
{
    public int Number { get; } = number;
    public byte Severity { get; } = severity;
}

/// <summary>
/// One statement's outcome: a result set (Columns and Rows) or a count of rows affected.
/// </summary>
public class StatementResult
{
    public List<(string Name, string DeclaredType)>? Columns { get; set; }
    public List<object?[]> Rows { get; } = new();
    public int RecordsAffected { get; set; } = -1;
}

/// <summary>
/// master.sqlite holds sysdatabases (name, filename); every other database is the SQLite file it
/// names.
/// </summary>
public class Catalog
{
    /// <summary>
    /// The one text form of dates and times: it sorts as it compares.
    /// </summary>
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

    private readonly string _folder;
    private readonly string _masterFile;

    public Catalog(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        _masterFile = Path.Combine(folder, "master.sqlite");
        using var master = Open("master");
        using var cmd = master.CreateCommand();
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS sysdatabases (name nvarchar(128) PRIMARY KEY COLLATE NOCASE, filename nvarchar(260), crdate datetime)";
        cmd.ExecuteNonQuery();
    }

    public string? FileOf(string database)
    {
        if (database.Equals("master", StringComparison.OrdinalIgnoreCase)) return _masterFile;
        using var master = Open("master");
        using var cmd = master.CreateCommand();
        cmd.CommandText = "SELECT filename FROM sysdatabases WHERE name = @name";
        cmd.Parameters.AddWithValue("@name", database);
        var file = cmd.ExecuteScalar() as string;
        return file != null && File.Exists(file) ? file : null;
    }

    public void Register(string database, string file)
    {
        using var master = Open("master");
        using var cmd = master.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO sysdatabases (name, filename, crdate) VALUES (@name, @file, @now)";
        cmd.Parameters.AddWithValue("@name", database);
        cmd.Parameters.AddWithValue("@file", file);
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    public void Create(string database)
    {
        if (FileOf(database) != null)
            throw new SqlError(1801, $"Database '{database}' already exists. Choose a different database name.");
        var file = Path.Combine(_folder, database + ".sqlite");
        // This creates one empty SQLite file and no log file, whereas SQL Server creates a data
        // file and a log file.
        File.WriteAllBytes(file, []);
        Register(database, file);
    }

    public SqliteConnection Open(string database)
    {
        var file = FileOf(database) ?? throw new SqlError(911, $"Database '{database}' does not exist. Make sure that the name is entered correctly.");
        var connection = new SqliteConnection($"Data Source={file};Pooling=False;Default Timeout=30");
        connection.Open();
        // GETDATE gives text in DateFormat here, not a datetime value as in SQL Server.
        connection.CreateFunction("GETDATE", () => DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture), false);
        connection.CreateFunction("LEN", (string? s) => s?.TrimEnd().Length);
        connection.CreateFunction("DATEADD", (string unit, double number, string? date) => date == null ? null : DateAdd(unit, number, date));
        return connection;
    }

    /// <summary>
    /// DATEADD as this project sends it: a number of days.
    /// </summary>
    private static string DateAdd(string unit, double number, string date)
    {
        // Only day units are accepted, while SQL Server's DATEADD also takes year, month, hour and
        // other parts; any other unit raises error 155 here.
        if (!unit.Equals("day", StringComparison.OrdinalIgnoreCase) && unit != "dd" && unit != "d")
            throw new SqlError(155, $"'{unit}' is not a recognized dateadd option.");
        return DateTime.Parse(date, CultureInfo.InvariantCulture).AddDays(number).ToString(DateFormat, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// One client's database context: the current database and its SQLite connection.
/// </summary>
public class Session(Catalog catalog, string database) : IDisposable
{
    private SqliteConnection? _connection;
    private readonly HashSet<string> _attached = new(StringComparer.OrdinalIgnoreCase);

    public string Database { get; private set; } = database;
    public string? PendingBulkTable { get; set; }

    public void Use(string database)
    {
        if (catalog.FileOf(database) == null)
            throw new SqlError(911, $"Database '{database}' does not exist. Make sure that the name is entered correctly.");
        Dispose();
        Database = database;
    }

    private SqliteConnection Connection => _connection ??= catalog.Open(Database);

    public void Dispose()
    {
        _connection?.Dispose();
        _connection = null;
        _attached.Clear();
    }

    /// <summary>
    /// Runs a batch statement by statement; a failing statement ends the batch.
    /// </summary>
    public IEnumerable<StatementResult> ExecuteBatch(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        var bulk = Regex.Match(sql, @"^\s*select\s+@@trancount\s*;\s*SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF\s+exec\s+\S*sp_tablecollations_100\s+N'.*'\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (bulk.Success)
            return DescribeForBulk(TableName(bulk.Groups[1].Value));

        var insertBulk = Regex.Match(sql, @"^\s*insert\s+bulk\s+(\S+?)\s*\(", RegexOptions.IgnoreCase);
        if (insertBulk.Success)
        {
            PendingBulkTable = TableName(insertBulk.Groups[1].Value);
            return [new StatementResult()];
        }

        return SplitStatements(sql).Select(statement => Execute(statement, parameters));
    }

    private StatementResult Execute(string statement, IReadOnlyDictionary<string, object?> parameters)
    {
        Match m;
        if ((m = Regex.Match(statement, @"^CREATE\s+DATABASE\s+\[?(\w+)\]?$", RegexOptions.IgnoreCase)).Success)
        {
            catalog.Create(m.Groups[1].Value);
            return new StatementResult();
        }
        if ((m = Regex.Match(statement, @"^USE\s+\[?(\w+)\]?$", RegexOptions.IgnoreCase)).Success)
        {
            Use(m.Groups[1].Value);
            return new StatementResult();
        }
        if ((m = Regex.Match(statement, @"^RESTORE\s+FILELISTONLY\s+FROM\s+DISK\s*=\s*(\S+)$", RegexOptions.IgnoreCase)).Success)
            return FileListOnly(Value(m.Groups[1].Value, parameters));
        if ((m = Regex.Match(statement, @"^RESTORE\s+DATABASE\s+(\S+)\s+FROM\s+DISK\s*=\s*(\S+)\s+WITH\s+MOVE\s+\S+\s+TO\s+([^\s,]+)\s*,\s*MOVE\s+\S+\s+TO\s+([^\s,]+)\s*,\s*REPLACE$", RegexOptions.IgnoreCase)).Success)
            return Restore(Value(m.Groups[1].Value, parameters), Value(m.Groups[2].Value, parameters), Value(m.Groups[3].Value, parameters));
        // Only this MERGE shape, with a one-row SELECT source, is carried out; any other MERGE
        // reaches SQLite, which has no MERGE statement, and fails.
        if ((m = Regex.Match(statement, @"^MERGE\s+INTO\s+(\S+)\s+AS\s+target\s+USING\s+\(SELECT\s+(.+?)\)\s+AS\s+source\s+ON\s+target\.(\w+)\s*=\s*source\.(\w+)\s+WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\s+(.+?)\s+WHEN\s+NOT\s+MATCHED\s+THEN\s+INSERT\s*\(([^)]*)\)\s*VALUES\s*\((.+)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            return Merge(m, parameters);

        return Run(Rewrite(statement), parameters);
    }

    /// <summary>
    /// MERGE with a one-row source becomes an UPDATE of the matched row, then an INSERT when
    /// nothing matched.
    /// </summary>
    private StatementResult Merge(Match m, IReadOnlyDictionary<string, object?> parameters)
    {
        var source = m.Groups[2].Value.Split(',')
            .Select(item => Regex.Match(item.Trim(), @"^(.+?)\s+AS\s+(\w+)$", RegexOptions.IgnoreCase))
            .ToDictionary(item => item.Groups[2].Value, item => item.Groups[1].Value, StringComparer.OrdinalIgnoreCase);
        string FromSource(string text) => Regex.Replace(text, @"\bsource\.(\w+)", s => source[s.Groups[1].Value]);

        var table = m.Groups[1].Value;
        var on = $"{m.Groups[3].Value} = {FromSource("source." + m.Groups[4].Value)}";
        var set = Regex.Replace(m.Groups[5].Value, @"\btarget\.", "");
        // These are two separate statements with no transaction around them, unlike SQL Server's
        // MERGE, which runs as one statement.
        var updated = Run(Rewrite($"UPDATE {table} SET {FromSource(set)} WHERE {on}"), parameters).RecordsAffected;
        if (updated > 0) return new StatementResult { RecordsAffected = updated };
        return Run(Rewrite($"INSERT INTO {table} ({m.Groups[6].Value}) SELECT {FromSource(m.Groups[7].Value)} WHERE NOT EXISTS (SELECT 1 FROM {table} WHERE {on})"), parameters);
    }

    /// <summary>
    /// A backup of this stand-in is one of its own SQLite database files.
    /// </summary>
    private static StatementResult FileListOnly(string? backup)
    {
        if (backup == null || !File.Exists(backup))
            throw new SqlError(3201, $"Cannot open backup device '{backup}'. Operating system error 2(The system cannot find the file specified.).");
        var name = Path.GetFileNameWithoutExtension(backup);
        // Three columns are returned, where SQL Server's RESTORE FILELISTONLY returns many more,
        // such as sizes and file ids; the log row names a .ldf path that is never written.
        var result = new StatementResult { Columns = [("LogicalName", "nvarchar(128)"), ("PhysicalName", "nvarchar(260)"), ("Type", "nchar(1)")] };
        result.Rows.Add([name, backup, "D"]);
        result.Rows.Add([name + "_log", Path.ChangeExtension(backup, ".ldf"), "L"]);
        return result;
    }

    private StatementResult Restore(string? database, string? backup, string? dataFile)
    {
        if (backup == null || !File.Exists(backup))
            throw new SqlError(3201, $"Cannot open backup device '{backup}'. Operating system error 2(The system cannot find the file specified.).");
        if (string.IsNullOrEmpty(database) || string.IsNullOrEmpty(dataFile))
            throw new SqlError(3013, "RESTORE DATABASE is terminating abnormally.");
        if (database.Equals(Database, StringComparison.OrdinalIgnoreCase)) Dispose();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dataFile))!);
        // The backup file itself becomes the data file: the log file's MOVE target and both
        // logical names are matched but not used, whereas SQL Server restores both files.
        File.Copy(backup, dataFile, true);
        catalog.Register(database, Path.GetFullPath(dataFile));
        return new StatementResult();
    }

    /// <summary>
    /// The three result sets SqlBulkCopy reads: @@trancount, the table's columns with no rows, and
    /// one row per column whose fourth value is its collation.
    /// </summary>
    private IEnumerable<StatementResult> DescribeForBulk(string table)
    {
        var trancount = new StatementResult { Columns = [("", "int")] };
        // @@TRANCOUNT is always reported as 0, whatever transactions are open.
        trancount.Rows.Add([0L]);

        var columns = new List<(string Name, string DeclaredType)>();
        using (var cmd = Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT name, type FROM pragma_table_info(@table)";
            cmd.Parameters.AddWithValue("@table", table);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) columns.Add((reader.GetString(0), reader.GetString(1)));
        }
        if (columns.Count == 0) throw new SqlError(208, $"Invalid object name '{table}'.");

        var collations = new StatementResult { Columns = [("colid", "int"), ("name", "nvarchar(128)"), ("tds_collation", "nvarchar(128)"), ("collation", "nvarchar(128)")] };
        for (var i = 0; i < columns.Count; i++)
        {
            var isText = Regex.IsMatch(columns[i].DeclaredType, "char|text", RegexOptions.IgnoreCase);
            // Every text column gets the same fixed collation, whatever it was declared with,
            // whereas SQL Server reports each column's own.
            collations.Rows.Add([(long)(i + 1), columns[i].Name, null, isText ? "SQL_Latin1_General_CP1_CI_AS" : null]);
        }
        return [trancount, new StatementResult { Columns = columns }, collations];
    }

    /// <summary>
    /// Inserts the rows of a bulk load into the table named by the last insert bulk.
    /// </summary>
    public int BulkInsert(IReadOnlyList<string> columns, IReadOnlyList<object?[]> rows)
    {
        var table = PendingBulkTable ?? throw new SqlError(4807, "The bulk load has no insert bulk before it.");
        PendingBulkTable = null;
        using var transaction = Connection.BeginTransaction();
        using var cmd = Connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $"INSERT INTO [{table}] ({string.Join(", ", columns.Select(c => $"[{c}]"))}) VALUES ({string.Join(", ", columns.Select((_, i) => "@p" + i))})";
        foreach (var row in rows)
        {
            cmd.Parameters.Clear();
            for (var i = 0; i < columns.Count; i++) cmd.Parameters.AddWithValue("@p" + i, ToSqlite(row[i]));
            cmd.ExecuteNonQuery();
        }
        transaction.Commit();
        return rows.Count;
    }

    private StatementResult Run(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            if (Regex.IsMatch(sql, Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase))
                cmd.Parameters.AddWithValue(name, ToSqlite(value));
        try
        {
            using var reader = cmd.ExecuteReader();
            var result = new StatementResult();
            if (reader.FieldCount == 0)
            {
                result.RecordsAffected = reader.RecordsAffected;
                return result;
            }
            result.Columns = new();
            var types = new string[reader.FieldCount];
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                for (var i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    if (row[i] != null) types[i] ??= reader.GetDataTypeName(i);
                }
                result.Rows.Add(row);
            }
            for (var i = 0; i < reader.FieldCount; i++)
                result.Columns.Add((reader.GetName(i), DeclaredType(reader, i) ?? types[i] ?? ""));
            return result;
        }
        catch (SqliteException ex)
        {
            var missing = Regex.Match(ex.Message, @"no such table: (\S+)");
            if (missing.Success) throw new SqlError(208, $"Invalid object name '{missing.Groups[1].Value}'.");
            // Any other SQLite failure becomes number 50000 with SQLite's message, not the number
            // SQL Server would give.
            throw new SqlError(50000, ex.Message.Replace("SQLite Error", "Error"));
        }
    }

    /// <summary>
    /// The column's declared type, with its size, when it comes straight from a table column.
    /// </summary>
    private string? DeclaredType(SqliteDataReader reader, int ordinal)
    {
        try
        {
            var schema = reader.GetColumnSchema()[ordinal];
            if (schema.BaseColumnName == null) return null;
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = "SELECT type FROM pragma_table_info(@table) WHERE name = @column";
            cmd.Parameters.AddWithValue("@table", schema.BaseTableName);
            cmd.Parameters.AddWithValue("@column", schema.BaseColumnName);
            return cmd.ExecuteScalar() as string ?? schema.DataTypeName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The T-SQL forms this project sends, in SQLite's terms.
    /// </summary>
    private string Rewrite(string sql)
    {
        sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
        sql = Regex.Replace(sql, @"\bTOP\s*\(\s*100\s*\)\s*PERCENT\b", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bCURRENT_TIMESTAMP\b", "GETDATE()", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bDATEADD\s*\(\s*(\w+)\s*,", "DATEADD('$1',", RegexOptions.IgnoreCase);
        // This gives only TABLE_NAME, whereas SQL Server's INFORMATION_SCHEMA.VIEWS also has
        // TABLE_CATALOG, TABLE_SCHEMA, VIEW_DEFINITION and other columns.
        sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.VIEWS\b", "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'view')", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"(?<![\w\]\.])\[?(\w+)\]?\.\[?dbo\]?\.", m => Qualify(m.Groups[1].Value), RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"(?<![\w\]\.])\[?dbo\]?\.", "", RegexOptions.IgnoreCase);
        return sql;
    }

    /// <summary>
    /// A name in another database is reached through SQLite's ATTACH.
    /// </summary>
    private string Qualify(string database)
    {
        if (database.Equals(Database, StringComparison.OrdinalIgnoreCase)) return "";
        if (_attached.Add(database))
        {
            var file = catalog.FileOf(database) ?? throw new SqlError(2702, $"Database '{database}' does not exist.");
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = $"ATTACH DATABASE @file AS [{database}]";
            cmd.Parameters.AddWithValue("@file", file);
            cmd.ExecuteNonQuery();
        }
        return $"[{database}].";
    }

    private static string TableName(string name) => name.Split('.').Last().Trim('[', ']', ' ');

    private static string? Value(string token, IReadOnlyDictionary<string, object?> parameters)
    {
        if (token.StartsWith('@')) return parameters.TryGetValue(token, out var value) ? value?.ToString() : null;
        return Regex.Replace(token, "^N?'(.*)'$", "$1");
    }

    /// <summary>
    /// DateTime values are stored as DateFormat text and bool values as 0 or 1, where SQL Server
    /// has datetime and bit types.
    /// </summary>
    public static object ToSqlite(object? value) => value switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString(Catalog.DateFormat, CultureInfo.InvariantCulture),
        bool b => b ? 1L : 0L,
        _ => value
    };

    /// <summary>
    /// Splits a batch at the semicolons that stand outside quotes, brackets and comments.
    /// </summary>
    private static IEnumerable<string> SplitStatements(string sql)
    {
        var current = new StringBuilder();
        char? quote = null;
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            if (quote == null && c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                continue;
            }
            if (quote == null && (c == '\'' || c == '[')) quote = c == '[' ? ']' : '\'';
            else if (c == quote) quote = null;
            if (quote == null && c == ';')
            {
                if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
    }
}
