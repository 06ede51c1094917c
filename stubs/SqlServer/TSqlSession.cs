// Stand-in for SQL Server (over SQLite), used because SQL Server cannot run here.
// This file: one session (one SQLite connection) running T-SQL batches: variables, IF, stored
// procedures (kept in the table __procedures of the database file), SELECT … INTO, result sets.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed class Variable
    {
        public SqlType Type;
        public object Value;
    }

    /// <summary>The variables of a batch or of a procedure call, and its SCOPE_IDENTITY().</summary>
    internal sealed class Scope
    {
        readonly Dictionary<string, Variable> vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        public object ScopeIdentity;

        public Variable Get(string name)
        {
            Variable v;
            if (!vars.TryGetValue(name, out v)) throw new StandInException("Must declare the scalar variable \"" + name + "\".");
            return v;
        }

        public void Declare(string name, SqlType type, object value)
        {
            if (vars.ContainsKey(name))
                throw new StandInException("The variable name '" + name + "' has already been declared. Variable names must be unique within a query batch or stored procedure.");
            vars[name] = new Variable { Type = type, Value = type == null ? value : type.Convert(value) };
        }
    }

    /// <summary>One result set, read whole: names, SQL Server types, CLR types, rows.</summary>
    internal sealed class ResultSet
    {
        public string[] Names;
        public SqlType[] Types;
        public Type[] ClrTypes;
        public List<object[]> Rows = new List<object[]>();
    }

    internal sealed class BatchResult
    {
        public List<ResultSet> Sets = new List<ResultSet>();
        public int Affected = -1;
        public void Add(int n) { Affected = Math.Max(Affected, 0) + n; }
    }

    internal sealed class Session : IDisposable
    {
        public readonly SqliteConnection Db;
        public readonly string File;
        public bool InTransaction;
        object identity;
        long rowCount;
        bool noCount;   // SET NOCOUNT ON: DML counts are not reported (ExecuteNonQuery gives -1)
        readonly Dictionary<string, List<Tuple<string, string>>> schema = new Dictionary<string, List<Tuple<string, string>>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> identities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Session(string file)
        {
            TSqlFunctions.Register();
            File = file;
            // Mono.Data.Sqlite sets the journal mode on Open (DELETE unless told), which would fight
            // the other connections of the file; WAL lets readers and one writer work at once.
            Db = new SqliteConnection("Data Source=" + file + ";Journal Mode=WAL;Default Timeout=10");
            Db.Open();
            Run("PRAGMA busy_timeout = 10000");
            Run("PRAGMA foreign_keys = ON");
        }

        public string Database { get { return Path.GetFileNameWithoutExtension(File); } }

        public void Dispose()
        {
            Db.Dispose();
        }

        void Run(string sql)
        {
            using (var cmd = new SqliteCommand(sql, Db)) cmd.ExecuteNonQuery();
        }

        public void Begin(IsolationLevel level)
        {
            // Only Serializable, RepeatableRead and Snapshot take SQLite's write lock at BEGIN;
            // any other level starts a deferred SQLite transaction that takes its locks only when
            // first needed.
            Run(level == IsolationLevel.Serializable || level == IsolationLevel.RepeatableRead || level == IsolationLevel.Snapshot ? "BEGIN IMMEDIATE" : "BEGIN");
            InTransaction = true;
        }

        public void End(bool commit)
        {
            InTransaction = false;
            Run(commit ? "COMMIT" : "ROLLBACK");
        }

        // ---- schema ---------------------------------------------------------------------------------

        List<Tuple<string, string>> TableInfo(string table)
        {
            List<Tuple<string, string>> cols;
            if (schema.TryGetValue(table, out cols)) return cols;
            cols = new List<Tuple<string, string>>();
            using (var cmd = new SqliteCommand("SELECT name, type FROM pragma_table_info(@T)", Db))
            {
                cmd.Parameters.Add(new SqliteParameter("@T", table));
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) cols.Add(Tuple.Create(r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
            }
            string identity = null;
            using (var cmd = new SqliteCommand("SELECT sql FROM sqlite_master WHERE name = @T UNION ALL SELECT sql FROM sqlite_temp_master WHERE name = @T", Db))
            {
                cmd.Parameters.Add(new SqliteParameter("@T", table));
                object sql = cmd.ExecuteScalar();
                if (sql is string && ((string)sql).IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0)
                    identity = cols.Where(c => c.Item2.Equals("INTEGER", StringComparison.OrdinalIgnoreCase)).Select(c => c.Item1).FirstOrDefault();
            }
            identities[table] = identity;
            if (cols.Count > 0) schema[table] = cols;   // a table not there yet may be created by another connection
            return cols;
        }

        public SqlType ColumnType(string table, string column)
        {
            var col = TableInfo(table).FirstOrDefault(c => c.Item1.Equals(column, StringComparison.OrdinalIgnoreCase));
            return col == null ? null : SqlType.Parse(col.Item2);
        }

        public IEnumerable<string> Columns(string table) { return TableInfo(table).Select(c => c.Item1); }

        public string IdentityColumn(string table)
        {
            TableInfo(table);
            return identities[table];
        }

        public bool HasProcedures
        {
            get
            {
                using (var cmd = new SqliteCommand("SELECT count(*) FROM main.sqlite_master WHERE name = '__procedures'", Db))
                    return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        // ---- batches ----------------------------------------------------------------------------------

        /// <summary>Runs a command: a T-SQL batch, or the name of a stored procedure, with the
        /// command's parameters as variables.</summary>
        public BatchResult Execute(string text, CommandType type, DbParameterCollection parameters)
        {
            var result = new BatchResult();
            var scope = new Scope();
            var args = new List<Tuple<string, object, SqlType>>();
            foreach (DbParameter prm in parameters)
            {
                if (prm.Direction == ParameterDirection.ReturnValue) continue;
                string name = prm.ParameterName.StartsWith("@") ? prm.ParameterName.ToUpperInvariant() : "@" + prm.ParameterName.ToUpperInvariant();
                SqlType ty = ParameterType(prm);
                object value = prm.Value is DBNull ? null : prm.Value;
                if (type == CommandType.StoredProcedure) args.Add(Tuple.Create(name, value, ty));
                else scope.Declare(name, ty, value);
            }
            // For a stored-procedure command, Output and InputOutput parameters are never written
            // back and ReturnValue parameters are skipped, whereas SqlClient fills them in after
            // the call.
            if (type == CommandType.StoredProcedure) RunProcedure(text.Trim(), args, result);
            else if (type == CommandType.Text)
            {
                foreach (Stmt s in BatchParser.Parse(text))
                    if (!Exec(s, scope, result)) break;
                foreach (DbParameter prm in parameters)
                    if (prm.Direction == ParameterDirection.Output || prm.Direction == ParameterDirection.InputOutput)
                        prm.Value = scope.Get(prm.ParameterName.StartsWith("@") ? prm.ParameterName.ToUpperInvariant() : "@" + prm.ParameterName.ToUpperInvariant()).Value ?? DBNull.Value;
            }
            else throw new StandInException("The SQL Server stand-in does not support CommandType " + type + ".");
            return result;
        }

        /// <summary>The SQL Server type of a parameter: a SqlParameter's SqlDbType (given or inferred
        /// from the value) with its Size, else its DbType.</summary>
        static SqlType ParameterType(DbParameter prm)
        {
            string name;
            var sp = prm as SqlParameter;
            if (sp != null)
            {
                switch (sp.SqlDbType)
                {
                    case SqlDbType.Decimal:
                        int scale = sp.Scale > 0 ? sp.Scale : sp.Value is decimal ? (decimal.GetBits((decimal)sp.Value)[3] >> 16) & 0xFF : 0;
                        // Precision is always 38 here, whatever the SqlParameter's Precision says;
                        // only the scale is taken from the parameter or its value.
                        return SqlType.Parse("DECIMAL(38," + scale + ")");
                    case SqlDbType.Char: case SqlDbType.VarChar: case SqlDbType.NChar: case SqlDbType.NVarChar:
                        name = sp.SqlDbType.ToString().ToUpperInvariant();
                        return SqlType.Parse(sp.Size > 0 ? name + "(" + sp.Size + ")" : name);
                    case SqlDbType.SmallDateTime: case SqlDbType.Date: case SqlDbType.DateTime2: return SqlType.DateTime;
                    default: return SqlType.Parse(sp.SqlDbType.ToString());
                }
            }
            switch (prm.DbType)
            {
                case DbType.Int16: case DbType.Int32: case DbType.Byte: case DbType.SByte: case DbType.UInt16: return SqlType.Int;
                case DbType.Int64: case DbType.UInt32: case DbType.UInt64: return SqlType.BigInt;
                case DbType.Decimal: case DbType.Currency: case DbType.VarNumeric: return SqlType.Parse("DECIMAL(38,10)");
                case DbType.Double: case DbType.Single: return SqlType.Float;
                case DbType.Boolean: return SqlType.Parse("BIT");
                case DbType.Date: case DbType.DateTime: case DbType.DateTime2: return SqlType.DateTime;
                case DbType.Guid: return SqlType.Guid;
                case DbType.Binary: return SqlType.Parse("VARBINARY");
                case DbType.AnsiString: case DbType.AnsiStringFixedLength: return SqlType.Parse("VARCHAR");
                default: return SqlType.Parse("NVARCHAR");
            }
        }

        /// <summary>Runs one statement; false after RETURN.</summary>
        bool Exec(Stmt s, Scope scope, BatchResult result)
        {
            switch (s.Kind)
            {
                case StmtKind.Block:
                    foreach (Stmt x in s.Body)
                        if (!Exec(x, scope, result)) return false;
                    return true;
                case StmtKind.If:
                {
                    var tr = new Translator(s.Tokens, this, scope);
                    Expr cond = tr.Expression();
                    bool truth = Convert.ToInt64(Scalar("SELECT CASE WHEN " + cond.Sql + " THEN 1 ELSE 0 END", tr, scope)) == 1;
                    return truth ? Exec(s.Then, scope, result) : s.Else == null || Exec(s.Else, scope, result);
                }
                case StmtKind.Declare:
                {
                    var tr = new Translator(s.Tokens, this, scope);
                    foreach (var d in tr.Declarations())
                        scope.Declare(d.Item1, d.Item2, d.Item3 == null ? null : Scalar("SELECT " + d.Item3.Sql, tr, scope));
                    return true;
                }
                case StmtKind.Set:
                {
                    var tr = new Translator(s.Tokens, this, scope);
                    string name;
                    Expr e = tr.SetAssignment(out name);
                    if (e != null) Assign(scope.Get(name), Scalar("SELECT " + e.Sql, tr, scope));
                    else if (s.Tokens.Count == 3 && s.Tokens[1].Is("NOCOUNT")) noCount = s.Tokens[2].Is("ON");
                    return true;
                }
                case StmtKind.Exec:
                {
                    var tr = new Translator(s.Tokens, this, scope);
                    string proc;
                    var args = tr.ExecCall(out proc).Select(a => Tuple.Create(a.Item1, Scalar("SELECT " + a.Item2.Sql, tr, scope), a.Item2.Type)).ToList();
                    RunProcedure(proc, args, result);
                    return true;
                }
                case StmtKind.Proc: DefineProcedure(s); return true;
                case StmtKind.Return: return false;
                case StmtKind.Nop: return true;
                // BEGIN TRAN takes the write lock up front, so the statements up to COMMIT run alone.
                case StmtKind.BeginTran: if (!InTransaction) Begin(IsolationLevel.Serializable); return true;
                // COMMIT or ROLLBACK with no open transaction does nothing here, whereas SQL
                // Server raises an error.
                case StmtKind.Commit: if (InTransaction) End(true); return true;
                case StmtKind.Rollback: if (InTransaction) End(false); return true;
                default: Statement(s.Tokens, scope, result); return true;
            }
        }

        static void Assign(Variable v, object value)
        {
            v.Value = v.Type == null ? (value is DBNull ? null : value) : v.Type.Convert(value);
        }

        void Statement(List<Token> tokens, Scope scope, BatchResult result)
        {
            Token head = tokens[0], next = tokens.Count > 1 ? tokens[1] : head;
            var tr = new Translator(tokens, this, scope);
            string table;
            if (head.Is("SELECT") || head.Is("WITH"))
            {
                List<OutCol> cols;
                string sql = tr.Select(out cols);
                if (tr.IntoTable != null) { SelectInto(tr.IntoTable, sql, cols, tr, scope, result); return; }
                ResultSet rs = Query(sql, cols, tr, scope);
                rowCount = rs.Rows.Count;
                if (tr.AssignVars == null) { result.Sets.Add(rs); return; }
                if (rs.Rows.Count > 0)
                    for (int i = 0; i < tr.AssignVars.Count; i++) Assign(scope.Get(tr.AssignVars[i]), rs.Rows[rs.Rows.Count - 1][i]);
            }
            else if (head.Is("INSERT"))
            {
                int n = NonQuery(tr.Insert(), tr, scope);
                Count(result, n);
                if (n > 0 && IdentityColumn(tr.InsertTable) != null)
                    identity = scope.ScopeIdentity = Scalar("SELECT last_insert_rowid()", null, scope);
            }
            else if (head.Is("UPDATE")) Count(result, NonQuery(tr.Update(), tr, scope));
            else if (head.Is("DELETE")) Count(result, NonQuery(tr.Delete(), tr, scope));
            else if (head.Is("CREATE") && next.Is("TABLE"))
            {
                NonQuery(tr.CreateTable(out table), tr, scope);
                schema.Remove(table);
            }
            else if (head.Is("DROP") && (next.Is("PROC") || next.Is("PROCEDURE"))) DropProcedure(tokens);
            else
            {
                NonQuery(tr.Other(out table), tr, scope);
                schema.Remove(table);
                rowCount = 0;
            }
        }

        void Count(BatchResult result, int n)
        {
            if (!noCount) result.Add(n);
        }

        SqliteCommand Command(string sql, Translator tr, Scope scope)
        {
            var cmd = new SqliteCommand(sql, Db);
            if (tr != null)
                foreach (string name in tr.Params)
                {
                    object v = name == "@__IDENTITY" ? identity : name == "@__SCOPE_IDENTITY" ? scope.ScopeIdentity
                        : name == "@__ROWCOUNT" ? (object)rowCount : scope.Get(name).Value;
                    cmd.Parameters.Add(new SqliteParameter(name, SqlType.ToStore(v)));
                }
            return cmd;
        }

        /// <summary>
        /// The error message is SQLite's text with the SQLite statement appended, not SQL Server's
        /// own message.
        /// </summary>
        static StandInException Failure(SqliteException e, string sql)
        {
            string msg = e.Message;
            int nl = msg.IndexOf('\n');
            if (nl >= 0) msg = msg.Substring(nl + 1).Trim();
            return new StandInException(msg + " [SQLite: " + sql + "]", e);
        }

        int NonQuery(string sql, Translator tr, Scope scope)
        {
            try
            {
                using (var cmd = Command(sql, tr, scope))
                {
                    int n = cmd.ExecuteNonQuery();
                    rowCount = n;
                    return n;
                }
            }
            catch (SqliteException e) { throw Failure(e, sql); }
        }

        object Scalar(string sql, Translator tr, Scope scope)
        {
            try
            {
                using (var cmd = Command(sql, tr, scope))
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? Raw(r, 0) : null;
            }
            catch (SqliteException e) { throw Failure(e, sql); }
        }

        static object Raw(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return DBNull.Value;
            try { return r.GetValue(i); }
            catch (Exception)
            {
                try { return r.GetString(i); } catch (Exception) { return DBNull.Value; }
            }
        }

        /// <summary>The SELECT-list column behind result column i of n: columns before a '*' match by
        /// position from the start, columns after it from the end.</summary>
        static OutCol Source(List<OutCol> cols, int i, int n)
        {
            if (cols == null) return null;
            int first = cols.FindIndex(c => c.Star), last = cols.FindLastIndex(c => c.Star);
            if (first < 0) return cols.Count == n ? cols[i] : null;
            if (i < first) return cols[i];
            int fromEnd = n - i;
            return fromEnd <= cols.Count - 1 - last ? cols[cols.Count - fromEnd] : null;
        }

        ResultSet Query(string sql, List<OutCol> cols, Translator tr, Scope scope)
        {
            try
            {
                using (var cmd = Command(sql, tr, scope))
                using (var r = cmd.ExecuteReader())
                {
                    int n = r.FieldCount;
                    var rs = new ResultSet { Names = new string[n], Types = new SqlType[n], ClrTypes = new Type[n] };
                    for (int i = 0; i < n; i++)
                    {
                        OutCol src = Source(cols, i, n);
                        rs.Names[i] = src != null && src.Name == "" ? "" : r.GetName(i);
                        rs.Types[i] = SqlType.Parse(r.GetDataTypeName(i)) ?? (src == null ? null : src.Type);
                    }
                    while (r.Read())
                    {
                        var row = new object[n];
                        for (int i = 0; i < n; i++)
                            row[i] = rs.Types[i] == null ? Raw(r, i) : rs.Types[i].FromStore(Raw(r, i));
                        rs.Rows.Add(row);
                    }
                    for (int i = 0; i < n; i++) rs.ClrTypes[i] = rs.Types[i] != null ? rs.Types[i].ClrType : Untyped(rs.Rows, i);
                    return rs;
                }
            }
            catch (SqliteException e) { throw Failure(e, sql); }
        }

        /// <summary>An expression whose type is unknown: integers are read as Int32 when they fit (as
        /// SQL Server types integer expressions), otherwise as the values come.</summary>
        static Type Untyped(List<object[]> rows, int i)
        {
            var values = rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList();
            if (values.Count == 0) return typeof(object);
            if (values.All(v => v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue))
            {
                foreach (var r in rows) if (!(r[i] is DBNull)) r[i] = (int)(long)r[i];
                return typeof(int);
            }
            if (values.All(v => v is long || v is double) && values.Any(v => v is double))
            {
                foreach (var r in rows) if (!(r[i] is DBNull)) r[i] = Convert.ToDouble(r[i]);
                return typeof(double);
            }
            Type first = values[0].GetType();
            return values.All(v => v.GetType() == first) ? first : typeof(object);
        }

        /// <summary>SELECT … INTO table: the table is created with the SQL Server types of the columns,
        /// then filled. #name gives a TEMP table of this connection, ##name a table every connection sees.</summary>
        void SelectInto(string table, string sql, List<OutCol> cols, Translator tr, Scope scope, BatchResult result)
        {
            var defs = new List<string>();
            try
            {
                using (var cmd = Command("SELECT * FROM (" + sql + ") LIMIT 0", tr, scope))
                using (var r = cmd.ExecuteReader())
                {
                    int n = r.FieldCount;
                    for (int i = 0; i < n; i++)
                    {
                        OutCol src = Source(cols, i, n);
                        if (src != null && src.Name == "")
                            throw new StandInException("An object or column name is missing or empty. For SELECT INTO statements, verify each column has a name.");
                        SqlType ty = SqlType.Parse(r.GetDataTypeName(i)) ?? (src == null ? null : src.Type);
                        string name = r.GetName(i);
                        if (defs.Any(d => d.StartsWith(Translator.Ident(name) + " ", StringComparison.OrdinalIgnoreCase)))
                            throw new StandInException("Column names in each table must be unique. Column name '" + name + "' in table '" + table + "' is specified more than once.");
                        defs.Add(Translator.Ident(name) + " " + (ty == null ? "" : ty.Decl));
                    }
                }
            }
            catch (SqliteException e) { throw Failure(e, sql); }
            // A ##name table becomes an ordinary table in the database file and outlives the
            // session, unlike a SQL Server global temporary table, which is dropped once its
            // creating session ends and no other session uses it.
            bool temp = table.StartsWith("#") && !table.StartsWith("##");
            NonQuery("CREATE " + (temp ? "TEMP " : "") + "TABLE " + Translator.Ident(table) + " (" + string.Join(", ", defs) + ")", null, scope);
            schema.Remove(table);
            Count(result, NonQuery("INSERT INTO " + Translator.Ident(table) + " " + sql, tr, scope));
        }

        // ---- stored procedures ------------------------------------------------------------------------

        string ProcedureText(string name)
        {
            if (!HasProcedures) return null;
            using (var cmd = new SqliteCommand("SELECT DEFINITION FROM __procedures WHERE NAME = @N", Db))
            {
                cmd.Parameters.Add(new SqliteParameter("@N", name));
                return cmd.ExecuteScalar() as string;
            }
        }

        void DefineProcedure(Stmt s)
        {
            string name;
            int body;
            new Translator(s.Tokens, this, new Scope()).ProcedureHeader(out name, out body);
            BatchParser.Parse(s.Text.Substring(body - s.Tokens[0].Start));   // syntax check now, as SQL Server does
            bool exists = ProcedureText(name) != null;
            bool create = s.Tokens[0].Is("CREATE") && !s.Tokens[1].Is("OR");
            if (create && exists) throw new StandInException("There is already an object named '" + name + "' in the database.");
            if (s.Tokens[0].Is("ALTER") && !exists) throw new StandInException("Cannot alter '" + name + "' because it does not exist or you do not have permission.");
            Run("CREATE TABLE IF NOT EXISTS __procedures (NAME VARCHAR(128) COLLATE NOCASE PRIMARY KEY, DEFINITION TEXT)");
            using (var cmd = new SqliteCommand("INSERT OR REPLACE INTO __procedures (NAME, DEFINITION) VALUES (@N, @D)", Db))
            {
                cmd.Parameters.Add(new SqliteParameter("@N", name));
                cmd.Parameters.Add(new SqliteParameter("@D", s.Text));
                cmd.ExecuteNonQuery();
            }
        }

        void DropProcedure(List<Token> tokens)
        {
            bool ifExists = tokens.Count > 3 && tokens[2].Is("IF");
            // Only the last token is taken as the name, so DROP PROCEDURE a, b removes only b,
            // while SQL Server drops every procedure in the list.
            string name = tokens[tokens.Count - 1].Text;
            if (ProcedureText(name) == null)
            {
                if (ifExists) return;
                throw new StandInException("Cannot drop the procedure '" + name + "', because it does not exist or you do not have permission.");
            }
            using (var cmd = new SqliteCommand("DELETE FROM __procedures WHERE NAME = @N", Db))
            {
                cmd.Parameters.Add(new SqliteParameter("@N", name));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Runs a stored procedure with its arguments (name or null for positional, value,
        /// type); its result sets are added to the caller's.</summary>
        void RunProcedure(string name, List<Tuple<string, object, SqlType>> args, BatchResult result)
        {
            // The schema part of the name is thrown away, so dbo.p and x.p run the same stored
            // procedure, whereas SQL Server resolves the name by schema.
            string bare = name.Split('.').Last().Trim('[', ']');
            string text = ProcedureText(bare);
            if (text == null) throw new StandInException("Could not find stored procedure '" + name + "'.");
            var scope = new Scope();
            var header = new Translator(Lexer.Lex(text), this, scope);
            string procName;
            int body;
            var prms = header.ProcedureHeader(out procName, out body);
            foreach (var a in args.Where(a => a.Item1 != null))
                if (!prms.Any(x => x.Item1.Equals(a.Item1, StringComparison.OrdinalIgnoreCase)))
                    throw new StandInException(a.Item1 + " is not a parameter for procedure " + procName + ".");
            if (args.Count(a => a.Item1 == null) > prms.Count) throw new StandInException("Procedure or function " + procName + " has too many arguments specified.");
            for (int i = 0; i < prms.Count; i++)
            {
                var prm = prms[i];
                var arg = args.FirstOrDefault(a => prm.Item1.Equals(a.Item1, StringComparison.OrdinalIgnoreCase))
                    ?? (i < args.Count && args[i].Item1 == null ? args[i] : null);
                object value;
                if (arg != null) value = arg.Item2;
                else if (prm.Item3 != null) value = Scalar("SELECT " + prm.Item3.Sql, header, scope);
                else throw new StandInException("Procedure or function '" + procName + "' expects parameter '" + prm.Item1 + "', which was not supplied.");
                scope.Declare(prm.Item1, prm.Item2, value is DBNull ? null : value);
            }
            bool outerNoCount = noCount;   // SET NOCOUNT inside a procedure lasts until it returns
            try
            {
                foreach (Stmt s in BatchParser.Parse(text.Substring(body)))
                    if (!Exec(s, scope, result)) break;
            }
            finally { noCount = outerNoCount; }
        }
    }
}
