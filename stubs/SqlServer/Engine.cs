// Stand-in for Microsoft SQL Server: the T-SQL side. It runs the plain T-SQL that the project's scripts use
// (schemas, tables, procedures with IF/ELSE, BEGIN/END, DECLARE and SET) and lets SQLite do the storing,
// filtering, ordering and counting: each other statement is rewritten into SQLite's dialect and run there,
// with the variables bound as parameters. Anything else answers with an error, as a server would.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public enum SqlType { Int, BigInt, SmallInt, TinyInt, Bit, Float, Guid, DateTime, NVarChar, VarBinary }

public sealed class Column
{
    public string Name;
    public SqlType Type;
}

/// <summary>One statement's answer: a result set, or (Columns null) the count of rows it changed.</summary>
public sealed class Output
{
    public Column[] Columns;
    public List<object[]> Rows = new List<object[]>();
    public long Count = -1;
}

public sealed class SqlError : Exception
{
    public readonly int Number;
    public readonly byte Class;
    public List<Output> Outputs = new List<Output>();

    public SqlError(int number, string message, byte @class = 16) : base(message)
    {
        Number = number;
        Class = @class;
    }
}

public sealed class Variable
{
    public string Type;
    public object Value;
}

sealed class Parameter
{
    public string Name { get; set; }
    public string Type { get; set; }
    public int Size { get; set; }
    public bool HasDefault { get; set; }
    public string Default { get; set; }
    public bool Output { get; set; }
}

sealed class Engine : IDisposable
{
    readonly string _folder;
    SqliteConnection _db;
    SqliteTransaction _transaction;
    readonly HashSet<string> _schemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "dbo" };

    public Engine(string folder) { _folder = folder; }

    public void Open(string database)
    {
        if (database.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || database.StartsWith("."))
            throw new IOException("bad database name");
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(_folder, database + ".sqlite"), DefaultTimeout = 30 }.ToString());
        _db.Open();
        _db.CreateFunction("newid", () => Guid.NewGuid().ToString(), false);
        _db.CreateFunction("getdate", () => FormatDate(DateTime.Now), false);
        _db.CreateFunction("concat", (object[] args) => string.Concat(args.Select(a => System.Convert.ToString(a is DBNull ? "" : a, CultureInfo.InvariantCulture))), true);
        Run("PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT); " +
            "CREATE TABLE IF NOT EXISTS __schemas (name TEXT PRIMARY KEY COLLATE NOCASE);", null);
        foreach (var row in Query("SELECT name FROM __schemas", null).Rows)
            _schemas.Add((string)row[0]);
    }

    public void Dispose()
    {
        _transaction?.Dispose();
        _db?.Dispose();
    }

    public static string FormatDate(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    #region Transactions

    public void Begin()
    {
        if (_transaction != null)
            throw new SqlError(50000, "The stand-in does not nest transactions.");
        _transaction = _db.BeginTransaction();
    }

    public void Commit() { End().Commit(); }

    public void Rollback() { End().Rollback(); }

    /// <summary>A connection taken again from the client's pool starts afresh.</summary>
    public void Reset()
    {
        if (_transaction != null)
            Rollback();
    }

    SqliteTransaction End()
    {
        var transaction = _transaction ?? throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        _transaction = null;
        return transaction;
    }

    #endregion

    #region Requests

    public List<Output> ExecuteBatch(string sql, Dictionary<string, Variable> variables)
    {
        var context = new Context { Variables = variables ?? new Dictionary<string, Variable>() };
        try
        {
            var tokens = Tokenizer.Tokenize(sql);
            if (IsCreateProcedure(tokens))
                CreateProcedure(sql, tokens);
            else
                foreach (var statement in Parser.Parse(tokens))
                    Execute(statement, context);
        }
        catch (SqlError e)
        {
            e.Outputs = context.Outputs;
            throw;
        }
        catch (SqliteException e)
        {
            throw new SqlError(50000, e.Message) { Outputs = context.Outputs };
        }
        return context.Outputs;
    }

    public List<Output> ExecuteSql(string sql, string declarations, List<(string Name, object Value)> args)
    {
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(declarations))
            foreach (var parameter in ParseParameters(Tokenizer.Tokenize(declarations), 0, out _))
                types[parameter.Name] = parameter.Type;
        var variables = args.ToDictionary(a => a.Name.ToLowerInvariant(), a => new Variable
        {
            Type = types.TryGetValue(a.Name, out var type) ? type : null,
            Value = a.Value
        });
        return ExecuteBatch(sql, variables);
    }

    public List<Output> ExecuteProcedure(string name, List<(string Name, object Value)> args)
    {
        var parts = name.Split('.').Select(p => p.Trim('[', ']')).ToArray();
        name = parts[parts.Length - 1];
        if (name.Equals("sp_procedure_params_100_managed", StringComparison.OrdinalIgnoreCase))
            return new List<Output> { ProcedureParameters((string)args.First(a => a.Name.Equals("@procedure_name", StringComparison.OrdinalIgnoreCase)).Value) };

        var (parameters, body) = FindProcedure(name);
        var variables = new Dictionary<string, Variable>();
        for (var i = 0; i < parameters.Count; i++)
        {
            var parameter = parameters[i];
            var arg = args.FirstOrDefault(a => a.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase));
            object value;
            if (arg.Name != null)
                value = arg.Value;
            else if (i < args.Count && args[i].Name == "")
                value = args[i].Value;
            else if (parameter.HasDefault)
                value = parameter.Default;
            else
                throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{parameter.Name}', which was not supplied.");
            variables[parameter.Name.ToLowerInvariant()] = new Variable { Type = parameter.Type, Value = Normalize(parameter.Type, value) };
        }
        return ExecuteBatch(body, variables);
    }

    (List<Parameter>, string) FindProcedure(string name)
    {
        var row = Query("SELECT params, body FROM __procedures WHERE name = @name", new Dictionary<string, object> { ["@name"] = name }).Rows.FirstOrDefault();
        if (row == null)
            throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        return (JsonSerializer.Deserialize<List<Parameter>>((string)row[0]), (string)row[1]);
    }

    /// <summary>The answer of sys.sp_procedure_params_100_managed, which SqlCommandBuilder.DeriveParameters reads.</summary>
    Output ProcedureParameters(string name)
    {
        var output = new Output
        {
            Columns = new[]
            {
                new Column { Name = "PARAMETER_NAME", Type = SqlType.NVarChar }, new Column { Name = "PARAMETER_TYPE", Type = SqlType.SmallInt },
                new Column { Name = "MANAGED_DATA_TYPE", Type = SqlType.SmallInt }, new Column { Name = "CHARACTER_MAXIMUM_LENGTH", Type = SqlType.Int },
                new Column { Name = "NUMERIC_PRECISION", Type = SqlType.SmallInt }, new Column { Name = "NUMERIC_SCALE", Type = SqlType.SmallInt },
                new Column { Name = "SS_DATETIME_PRECISION", Type = SqlType.Int }
            }
        };
        List<Parameter> parameters;
        try { parameters = FindProcedure(name.Split('.').Last().Trim('[', ']')).Item1; }
        catch (SqlError) { return output; }
        output.Rows.Add(new object[] { "@RETURN_VALUE", 4L, 8L, null, 10L, 0L, null });
        foreach (var p in parameters)
        {
            var managed = ManagedType(p.Type);
            var isText = managed is 3 or 10 or 12 or 22 or 1 or 21;
            output.Rows.Add(new object[] { p.Name, p.Output ? 2L : 1L, managed, isText ? (object)(long)p.Size : null, 0L, 0L, managed >= 31 ? (object)7L : null });
        }
        return output;
    }

    static long ManagedType(string type) => type switch
    {
        "BIGINT" => 0, "BINARY" => 1, "BIT" => 2, "CHAR" => 3, "DATETIME" => 4, "DECIMAL" or "NUMERIC" => 5, "FLOAT" => 6,
        "INT" or "INTEGER" => 8, "MONEY" => 9, "NCHAR" => 10, "NVARCHAR" or "NTEXT" => 12, "REAL" => 13, "UNIQUEIDENTIFIER" => 14,
        "SMALLDATETIME" => 15, "SMALLINT" => 16, "TINYINT" => 20, "VARBINARY" or "IMAGE" => 21, "VARCHAR" or "TEXT" => 22,
        "DATE" => 31, "TIME" => 32, "DATETIME2" => 33,
        _ => throw new SqlError(2715, $"The stand-in has no data type '{type}'.")
    };

    static SqlType? ResultType(string type) => type?.ToUpperInvariant() switch
    {
        "UNIQUEIDENTIFIER" => SqlType.Guid,
        "DATETIME" or "DATETIME2" or "DATE" or "SMALLDATETIME" => SqlType.DateTime,
        "BIT" => SqlType.Bit,
        "TINYINT" => SqlType.TinyInt,
        "SMALLINT" => SqlType.SmallInt,
        "INT" or "INTEGER" => SqlType.Int,
        "BIGINT" => SqlType.BigInt,
        "FLOAT" or "REAL" or "DECIMAL" or "NUMERIC" or "MONEY" => SqlType.Float,
        "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "TEXT" or "NTEXT" => SqlType.NVarChar,
        "VARBINARY" or "BINARY" or "IMAGE" => SqlType.VarBinary,
        _ => null
    };

    /// <summary>Values are kept as SQLite keeps them: uniqueidentifiers and dates as text, bits as numbers.</summary>
    static object Normalize(string type, object value)
    {
        if (value is string text && type == "UNIQUEIDENTIFIER" && Guid.TryParse(text, out var guid))
            return guid.ToString();
        if (value is string date && type is "DATETIME" or "DATETIME2" or "DATE" or "SMALLDATETIME" && DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return FormatDate(parsed);
        return value;
    }

    #endregion

    #region Statements

    sealed class Context
    {
        public Dictionary<string, Variable> Variables;
        public List<Output> Outputs = new List<Output>();
        public bool Returned;
    }

    void Execute(Statement statement, Context context)
    {
        if (context.Returned)
            return;
        switch (statement)
        {
            case Block block:
                foreach (var s in block.Body)
                    Execute(s, context);
                return;
            case IfStatement condition:
                var holds = System.Convert.ToInt64(Scalar("SELECT CASE WHEN " + Translate(condition.Condition, context, out var used) + " THEN 1 ELSE 0 END", Bind(used, context)));
                if (holds == 1)
                    Execute(condition.Then, context);
                else if (condition.Else != null)
                    Execute(condition.Else, context);
                return;
        }

        var tokens = ((Simple)statement).Tokens;
        var first = tokens[0].Upper;
        switch (first)
        {
            case "DECLARE":
                Declare(tokens, context);
                return;
            case "SET":
                if (tokens.Count > 3 && tokens[1].Kind == TokenKind.Variable && tokens[2].Text == "=")
                    Assign(tokens[1].Text, tokens.Skip(3).ToList(), context);
                return;
            case "PRINT":
                return;
            case "RETURN":
                context.Returned = true;
                return;
            case "RAISERROR":
                var message = tokens.FirstOrDefault(t => t.Kind == TokenKind.String)?.Value ?? "RAISERROR";
                throw new SqlError(50000, message);
            case "EXEC":
            case "EXECUTE":
                // EXEC sp_executesql @sql and EXEC ('...') run the text as a batch of its own.
                var skip = tokens.Count > 2 && tokens[1].Upper == "SP_EXECUTESQL" ? 2 : tokens.Count > 1 && tokens[1].Text == "(" ? 1 : 0;
                if (skip == 0)
                    throw Syntax(tokens.Count > 1 ? tokens[1] : tokens[0]);
                var sql = System.Convert.ToString(Scalar("SELECT " + Translate(tokens.Skip(skip).ToList(), context, out var usedBySql), Bind(usedBySql, context)), CultureInfo.InvariantCulture);
                context.Outputs.AddRange(ExecuteBatch(sql, null));
                return;
            case "CREATE":
            case "DROP":
                if (tokens.Count > 2 && tokens[1].Upper == "SCHEMA")
                {
                    var schema = tokens[2].Value;
                    Run(first == "CREATE" ? "INSERT INTO __schemas (name) VALUES (@name)" : "DELETE FROM __schemas WHERE name = @name", new Dictionary<string, object> { ["@name"] = schema });
                    if (first == "CREATE") _schemas.Add(schema); else _schemas.Remove(schema);
                    return;
                }
                if (first == "DROP" && tokens.Count > 2 && tokens[1].Upper is "PROCEDURE" or "PROC")
                {
                    Run("DELETE FROM __procedures WHERE name = @name", new Dictionary<string, object> { ["@name"] = tokens[tokens.Count - 1].Value });
                    return;
                }
                if (tokens.Count > 1 && tokens[1].Upper is "TABLE" or "INDEX" or "UNIQUE")
                    break;
                throw Syntax(tokens[1]);
            case "SELECT":
                if (tokens.Count > 2 && tokens[1].Kind == TokenKind.Variable && tokens[2].Text == "=")
                    throw new SqlError(50000, "The stand-in does not assign variables with SELECT; use SET.");
                var translated = Translate(tokens, context, out var columnsUsed);
                var output = Query(translated, Bind(columnsUsed, context), context.Variables);
                context.Outputs.Add(output);
                return;
            case "INSERT":
            case "UPDATE":
            case "DELETE":
                break;
            default:
                throw Syntax(tokens[0]);
        }
        var command = Translate(tokens, context, out var names);
        if (first == "CREATE" && tokens[1].Upper == "TABLE")
            command = Identity(command);
        var count = Run(command, Bind(names, context));
        if (first is "INSERT" or "UPDATE" or "DELETE")
            context.Outputs.Add(new Output { Count = count });
    }

    static SqlError Syntax(Token token) => new SqlError(102, $"Incorrect syntax near '{token?.Text}'.");

    void Declare(List<Token> tokens, Context context)
    {
        var i = 1;
        while (i < tokens.Count)
        {
            var name = tokens[i++].Text.ToLowerInvariant();
            var type = tokens[i++].Upper;
            var depth = 0;
            var start = -1;
            for (; i < tokens.Count && !(depth == 0 && tokens[i].Text == ","); i++)
            {
                if (tokens[i].Text == "(") depth++;
                if (tokens[i].Text == ")") depth--;
                if (depth == 0 && tokens[i].Text == "=" && start < 0) start = i + 1;
            }
            context.Variables[name] = new Variable { Type = type };
            if (start > 0)
                Assign(name, tokens.Skip(start).Take(i - start).ToList(), context);
            i++;
        }
    }

    void Assign(string name, List<Token> expression, Context context)
    {
        if (!context.Variables.TryGetValue(name.ToLowerInvariant(), out var variable))
            throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
        var value = Scalar("SELECT " + Translate(expression, context, out var used), Bind(used, context));
        variable.Value = Normalize(variable.Type, value);
    }

    static bool IsCreateProcedure(List<Token> tokens)
    {
        var i = 0;
        if (tokens.Count > 3 && tokens[0].Upper is "CREATE" or "ALTER")
        {
            i = 1;
            if (tokens[1].Upper == "OR" && tokens[2].Upper == "ALTER")
                i = 3;
        }
        return i > 0 && tokens[i].Upper is "PROCEDURE" or "PROC";
    }

    /// <summary>CREATE [OR ALTER] PROCEDURE name params AS body: keeps the parameters and the body's text.</summary>
    void CreateProcedure(string sql, List<Token> tokens)
    {
        var i = tokens.FindIndex(t => t.Upper is "PROCEDURE" or "PROC") + 1;
        var name = tokens[i].Value;
        while (i + 2 < tokens.Count && tokens[i + 1].Text == ".")
        {
            i += 2;
            name = tokens[i].Value;
        }
        i++;
        var parenthesised = tokens[i].Text == "(";
        var parameters = ParseParameters(tokens, parenthesised ? i + 1 : i, out i);
        if (parenthesised) i++;
        while (i < tokens.Count && tokens[i].Upper != "AS") i++;
        if (i >= tokens.Count)
            throw Syntax(tokens[tokens.Count - 1]);
        var body = sql.Substring(tokens[i].End);
        Parser.Parse(Tokenizer.Tokenize(body));
        Run("INSERT OR REPLACE INTO __procedures (name, params, body) VALUES (@name, @params, @body)",
            new Dictionary<string, object> { ["@name"] = name, ["@params"] = JsonSerializer.Serialize(parameters), ["@body"] = body });
    }

    /// <summary>@name type[(size)] [= default] [OUTPUT], ... up to a token that is neither.</summary>
    static List<Parameter> ParseParameters(List<Token> tokens, int i, out int end)
    {
        var parameters = new List<Parameter>();
        while (i < tokens.Count && tokens[i].Kind == TokenKind.Variable)
        {
            var parameter = new Parameter { Name = tokens[i].Text, Type = tokens[i + 1].Upper };
            i += 2;
            if (i < tokens.Count && tokens[i].Text == "(")
            {
                parameter.Size = tokens[i + 1].Upper == "MAX" ? -1 : int.Parse(tokens[i + 1].Text, CultureInfo.InvariantCulture);
                while (tokens[i].Text != ")") i++;
                i++;
            }
            if (i < tokens.Count && tokens[i].Text == "=")
            {
                parameter.HasDefault = true;
                parameter.Default = tokens[i + 1].Upper == "NULL" ? null : tokens[i + 1].Value;
                i += 2;
            }
            if (i < tokens.Count && tokens[i].Upper is "OUTPUT" or "OUT")
            {
                parameter.Output = true;
                i++;
            }
            parameters.Add(parameter);
            if (i < tokens.Count && tokens[i].Text == ",")
                i++;
        }
        end = i;
        return parameters;
    }

    /// <summary>INT IDENTITY(1,1) [NOT NULL] PRIMARY KEY becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT.</summary>
    static string Identity(string sql)
    {
        sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+(NOT\s+NULL\s+)?PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        if (Regex.IsMatch(sql, @"\bIDENTITY\b", RegexOptions.IgnoreCase))
            throw new SqlError(50000, "The stand-in takes IDENTITY only as INT IDENTITY(1,1) PRIMARY KEY.");
        return sql;
    }

    #endregion

    #region Translation to SQLite

    /// <summary>Rewrites T-SQL tokens into SQLite's dialect; the variables used are bound as @name parameters.</summary>
    string Translate(List<Token> tokens, Context context, out HashSet<string> variables)
    {
        variables = new HashSet<string>();
        var sql = new StringBuilder();
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            var next = i + 1 < tokens.Count ? tokens[i + 1] : null;
            switch (token.Kind)
            {
                case TokenKind.String:
                    sql.Append('\'').Append(token.Value.Replace("'", "''")).Append('\'');
                    break;
                case TokenKind.Variable:
                    var upper = token.Upper;
                    if (upper == "@@ERROR") sql.Append('0');
                    else if (upper == "@@ROWCOUNT") sql.Append("changes()");
                    else if (upper == "@@IDENTITY") sql.Append("last_insert_rowid()");
                    else
                    {
                        var name = token.Text.ToLowerInvariant();
                        if (!context.Variables.ContainsKey(name))
                            throw new SqlError(137, $"Must declare the scalar variable \"{token.Text}\".");
                        variables.Add(name);
                        sql.Append(name);
                    }
                    break;
                case TokenKind.Number when token.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase):
                    var hex = token.Text.Substring(2);
                    sql.Append("x'").Append(hex.Length % 2 == 1 ? "0" + hex : hex).Append('\'');
                    break;
                case TokenKind.Word or TokenKind.Quoted when next?.Text == "." && _schemas.Contains(token.Value):
                    i++;
                    break;
                case TokenKind.Quoted:
                    sql.Append('"').Append(token.Value).Append('"');
                    break;
                case TokenKind.Word:
                    switch (token.Upper)
                    {
                        case "SCOPE_IDENTITY": sql.Append("last_insert_rowid"); break;
                        case "ISNULL": sql.Append("ifnull"); break;
                        case "LEN": sql.Append("length"); break;
                        case "CLUSTERED": case "NONCLUSTERED": break;
                        case "SCHEMA_ID" when next?.Text == "(":
                            sql.Append("(SELECT name FROM __schemas WHERE name = '").Append(tokens[i + 2].Value.Trim('[', ']').Replace("'", "''")).Append("')");
                            i = tokens.FindIndex(i, t => t.Text == ")");
                            break;
                        case "OBJECT_ID" when next?.Text == "(":
                            var close = tokens.FindIndex(i, t => t.Text == ")");
                            var objectName = tokens[i + 2].Value.Split('.').Last().Trim('[', ']');
                            sql.Append("(SELECT name FROM sqlite_master WHERE lower(name) = lower('").Append(objectName.Replace("'", "''"))
                               .Append("') UNION ALL SELECT name FROM __procedures WHERE name = '").Append(objectName.Replace("'", "''")).Append("' LIMIT 1)");
                            i = close;
                            break;
                        case "OFFSET":
                            // OFFSET a ROWS FETCH NEXT b ROWS ONLY is SQLite's LIMIT b OFFSET a.
                            var rows = tokens.FindIndex(i, t => t.Upper == "ROWS");
                            var only = tokens.FindIndex(rows + 1, t => t.Upper == "ONLY");
                            if (rows < 0 || only < 0 || tokens[rows + 1].Upper != "FETCH")
                                throw Syntax(token);
                            var skip = Translate(tokens.GetRange(i + 1, rows - i - 1), context, out var skipUsed);
                            var take = Translate(tokens.GetRange(rows + 3, only - rows - 4), context, out var takeUsed);
                            variables.UnionWith(skipUsed);
                            variables.UnionWith(takeUsed);
                            sql.Append("LIMIT (").Append(take).Append(") OFFSET (").Append(skip).Append(')');
                            i = only;
                            break;
                        default:
                            sql.Append(token.Text);
                            // A character column of CREATE TABLE ignores case, as under the collation the login announces.
                            if (IsCharacter(token.Upper) && tokens[0].Upper == "CREATE" && tokens[1].Upper == "TABLE" && i > 1
                                && tokens[i - 1].Kind is TokenKind.Word or TokenKind.Quoted && tokens[i - 2].Text is "(" or ",")
                            {
                                if (next?.Text == "(")
                                    i = Match(tokens, i + 1, 1); // SQLite does not keep the size
                                sql.Append(" COLLATE NOCASE");
                            }
                            break;
                    }
                    break;
                case TokenKind.Symbol when token.Text == "+" && (IsString(tokens, i - 1, -1, context) || IsString(tokens, i + 1, 1, context)):
                    sql.Append("||");
                    break;
                default:
                    if (token.Text == "(" && next?.Upper == "MAX" && i + 2 < tokens.Count && tokens[i + 2].Text == ")")
                    {
                        i += 2;
                        break;
                    }
                    sql.Append(token.Text);
                    break;
            }
            sql.Append(' ');
        }
        return sql.ToString();
    }

    static bool IsCharacter(string type) => type is "CHAR" or "VARCHAR" or "NCHAR" or "NVARCHAR";

    /// <summary>Whether the operand at j, read in the direction of step, is a string: a literal, a variable of a
    /// character type or a CAST(... AS character type).</summary>
    static bool IsString(List<Token> tokens, int j, int step, Context context)
    {
        if (j < 0 || j >= tokens.Count)
            return false;
        var token = tokens[j];
        if (token.Kind == TokenKind.String)
            return true;
        if (token.Kind == TokenKind.Variable)
            return context.Variables.TryGetValue(token.Text.ToLowerInvariant(), out var variable) && IsCharacter(variable.Type);
        int open, close;
        if (step < 0 && token.Text == ")")
        {
            close = j;
            open = Match(tokens, j, -1);
            if (open < 1 || tokens[open - 1].Upper != "CAST")
                return false;
        }
        else if (step > 0 && token.Upper == "CAST" && tokens.ElementAtOrDefault(j + 1)?.Text == "(")
        {
            open = j + 1;
            close = Match(tokens, open, 1);
        }
        else
            return false;
        var type = close < 0 ? -1 : tokens.FindLastIndex(close, close - open + 1, t => t.Upper == "AS");
        return type >= 0 && IsCharacter(tokens[type + 1].Upper);
    }

    /// <summary>The index of the parenthesis that matches the one at i, looking in the direction of step.</summary>
    static int Match(List<Token> tokens, int i, int step)
    {
        for (var depth = 0; i >= 0 && i < tokens.Count; i += step)
        {
            depth += tokens[i].Text == "(" ? 1 : tokens[i].Text == ")" ? -1 : 0;
            if (depth == 0)
                return i;
        }
        return -1;
    }

    static Dictionary<string, object> Bind(HashSet<string> names, Context context) =>
        names.ToDictionary(n => n, n => context.Variables[n].Value);

    #endregion

    #region SQLite

    SqliteCommand Command(string sql, Dictionary<string, object> parameters)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        command.Transaction = _transaction;
        if (parameters != null)
            foreach (var p in parameters)
                command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
        return command;
    }

    int Run(string sql, Dictionary<string, object> parameters)
    {
        using var command = Command(sql, parameters);
        return command.ExecuteNonQuery();
    }

    object Scalar(string sql, Dictionary<string, object> parameters)
    {
        using var command = Command(sql, parameters);
        var value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    /// <summary>Runs a query; a column takes its SQL Server type from its declared type, a variable's from the variable.</summary>
    Output Query(string sql, Dictionary<string, object> parameters, Dictionary<string, Variable> variables = null)
    {
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        var output = new Output { Columns = new Column[reader.FieldCount] };
        var declared = new string[reader.FieldCount];
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                declared[i] ??= row[i] == null ? null : reader.GetDataTypeName(i);
            }
            output.Rows.Add(row);
        }
        for (var i = 0; i < output.Columns.Length; i++)
        {
            var name = reader.GetName(i);
            SqlType? type = null;
            if (variables != null && name.StartsWith("@") && variables.TryGetValue(name.ToLowerInvariant(), out var variable))
                type = ResultType(variable.Type);
            if (type == null)
            {
                string declaredType = null;
                try { declaredType = declared[i] ?? reader.GetDataTypeName(i); } catch (InvalidOperationException) { }
                type = ResultType(declaredType?.Split('(')[0]);
            }
            type ??= output.Rows.Select(r => r[i]).FirstOrDefault(v => v != null) switch
            {
                long => SqlType.Int,
                double => SqlType.Float,
                byte[] => SqlType.VarBinary,
                _ => SqlType.NVarChar
            };
            if (type == SqlType.Int && output.Rows.Any(r => r[i] is long l && (l > int.MaxValue || l < int.MinValue)))
                type = SqlType.BigInt;
            output.Columns[i] = new Column { Name = name, Type = type.Value };
            foreach (var row in output.Rows)
                row[i] = ToSqlValue(type.Value, row[i]);
        }
        return output;
    }

    static object ToSqlValue(SqlType type, object value)
    {
        if (value == null)
            return null;
        var invariant = CultureInfo.InvariantCulture;
        return type switch
        {
            SqlType.Guid => value is byte[] bytes ? new Guid(bytes) : Guid.Parse(System.Convert.ToString(value, invariant)),
            SqlType.DateTime => DateTime.Parse(System.Convert.ToString(value, invariant), invariant),
            SqlType.Bit => System.Convert.ToInt64(value, invariant) != 0 ? 1L : 0L,
            SqlType.Float => System.Convert.ToDouble(value, invariant),
            SqlType.NVarChar => value is byte[] text ? Encoding.UTF8.GetString(text) : System.Convert.ToString(value, invariant),
            SqlType.VarBinary => value is byte[] ? value : Encoding.UTF8.GetBytes(System.Convert.ToString(value, invariant)),
            _ => System.Convert.ToInt64(value, invariant)
        };
    }

    #endregion
}
