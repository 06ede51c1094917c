// Stand-in for SQL Server (over SQLite), used because SQL Server cannot run here.
// This file: the ADO.NET provider (factory, connection, command, parameters, transaction, reader).
// Registered in App.config <system.data><DbProviderFactories> under the invariant name
// "SqlServerStandIn", type "SqlServerStandIn.SqlServerStandInFactory, DORSARIONetService01".
// Connection string: Data Source=<sqlite file>; SQL Server keys (Initial Catalog, Integrated
// Security, User ID, Password …) are ignored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;

namespace SqlServerStandIn
{
    /// <summary>
    /// Only connections, commands, parameters and adapters are made here; a command builder or
    /// connection string builder asked of this factory comes from DbProviderFactory, which gives
    /// null, where SqlClientFactory gives its own.
    /// </summary>
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public override DbConnection CreateConnection() { return new StandInConnection(); }
        public override DbCommand CreateCommand() { return new StandInCommand(); }
        /// <summary>Parameters are SqlClient's own, as the callers create them.</summary>
        public override DbParameter CreateParameter() { return new SqlParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new StandInDataAdapter(); }
    }

    /// <summary>An error reported by the stand-in, as SQL Server would report one.</summary>
    public sealed class StandInException : DbException
    {
        public StandInException(string message) : base(message) { }
        public StandInException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class StandInConnection : DbConnection
    {
        string connectionString = "";
        string file;
        Session session;
        internal StandInTransaction Transaction;

        public StandInConnection() { }
        public StandInConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                if (session != null) throw new InvalidOperationException("The ConnectionString property cannot be changed while the connection is open.");
                connectionString = value ?? "";
                var b = new DbConnectionStringBuilder { ConnectionString = connectionString };
                object source;
                file = b.TryGetValue("Data Source", out source) ? source.ToString() : null;
                if (file != null && Path.DirectorySeparatorChar == '/') file = file.Replace('\\', '/');
            }
        }

        /// <summary>
        /// The database name is the file name without its extension, where SqlConnection reports
        /// the Initial Catalog of the connection string.
        /// </summary>
        public override string Database { get { return file == null ? "" : Path.GetFileNameWithoutExtension(file); } }
        public override string DataSource { get { return file ?? ""; } }
        /// <summary>
        /// A fixed version, given even while the connection is closed, where SqlConnection reports
        /// the server's own version and throws on a closed connection.
        /// </summary>
        public override string ServerVersion { get { return "11.00.0000"; } }
        public override ConnectionState State { get { return session == null ? ConnectionState.Closed : ConnectionState.Open; } }
        /// <summary>
        /// A fixed 15 seconds: Connect Timeout in the connection string is ignored, where
        /// SqlConnection reads it from there.
        /// </summary>
        public override int ConnectionTimeout { get { return 15; } }

        internal Session Session
        {
            get
            {
                if (session == null) throw new InvalidOperationException("The connection is closed: a command needs an open and available Connection.");
                return session;
            }
        }

        public override void Open()
        {
            if (session != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            if (string.IsNullOrEmpty(file)) throw new InvalidOperationException("The ConnectionString property has not been initialized: it needs Data Source=<sqlite file>.");
            session = new Session(file);
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
        }

        public override void Close()
        {
            if (session == null) return;
            if (Transaction != null) Transaction.Rollback();
            session.Dispose();
            session = null;
            OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
        }

        /// <summary>Switches to the database file &lt;name&gt;.db beside the current one.</summary>
        public override void ChangeDatabase(string databaseName)
        {
            Session.Dispose();
            session = null;
            // The new database is a file in the same folder as the current one, where
            // SqlConnection switches catalog on the same server.
            file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), databaseName + ".db");
            Open();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (Transaction != null) throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            Session.Begin(isolationLevel);
            return Transaction = new StandInTransaction(this, isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel);
        }

        protected override DbCommand CreateDbCommand() { return new StandInCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    public sealed class StandInTransaction : DbTransaction
    {
        StandInConnection connection;
        readonly IsolationLevel level;

        internal StandInTransaction(StandInConnection connection, IsolationLevel level) { this.connection = connection; this.level = level; }

        protected override DbConnection DbConnection { get { return connection; } }
        public override IsolationLevel IsolationLevel { get { return level; } }

        public override void Commit() { End(true); }
        public override void Rollback() { End(false); }

        void End(bool commit)
        {
            if (connection == null) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            var c = connection;
            connection = null;
            c.Transaction = null;
            c.Session.End(commit);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && connection != null) Rollback();
            base.Dispose(disposing);
        }
    }

    public sealed class StandInCommand : DbCommand
    {
        readonly StandInParameterCollection parameters = new StandInParameterCollection();
        StandInConnection connection;

        public override string CommandText { get; set; }
        /// <summary>
        /// The timeout is stored but never applied, so a command runs to its end, where SqlCommand
        /// stops one that runs longer.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                if (value != null && !(value is StandInConnection)) throw new ArgumentException("The SQL Server stand-in runs commands on its own connections only.");
                connection = (StandInConnection)value;
            }
        }

        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

        /// <summary>
        /// Does nothing, where SqlCommand asks the server to stop a running command.
        /// </summary>
        public override void Cancel() { }
        /// <summary>
        /// Prepares nothing on a server, unlike SqlCommand: it only checks connection, transaction
        /// and text, and each Execute call runs the text anew.
        /// </summary>
        public override void Prepare() { Run(); }

        protected override DbParameter CreateDbParameter() { return new SqlParameter(); }

        /// <summary>Checks the command can run; with execute, runs it (the parameters' current
        /// values are read at every run, so a prepared command picks up new values).</summary>
        BatchResult Run(bool execute = false)
        {
            if (connection == null) throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
            Session s = connection.Session;
            if (connection.Transaction != null && DbTransaction != connection.Transaction)
                throw new InvalidOperationException("ExecuteReader requires the command to have a transaction when the connection assigned to the command is in a pending local transaction. The Transaction property of the command has not been initialized.");
            if (string.IsNullOrEmpty(CommandText)) throw new InvalidOperationException("ExecuteReader: CommandText property has not been initialized");
            return execute ? s.Execute(CommandText, CommandType, parameters) : null;
        }

        public override int ExecuteNonQuery() { return Run(true).Affected; }

        public override object ExecuteScalar()
        {
            BatchResult r = Run(true);
            return r.Sets.Count > 0 && r.Sets[0].Rows.Count > 0 && r.Sets[0].Names.Length > 0 ? r.Sets[0].Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            BatchResult r = Run(true);
            StandInConnection c = connection;
            // The whole batch has run and every row is fetched before the reader exists, where a
            // SqlDataReader streams rows from the server as Read asks for them.
            return new StandInDataReader(r, (behavior & CommandBehavior.CloseConnection) != 0 ? (Action)(() => c.Close()) : null);
        }
    }

    /// <summary>Holds SqlClient.SqlParameter objects (or any DbParameter); names are matched with or
    /// without '@', case-insensitively.</summary>
    public sealed class StandInParameterCollection : DbParameterCollection
    {
        readonly List<DbParameter> items = new List<DbParameter>();

        static string Key(string name) { return name == null ? "" : name.StartsWith("@") ? name : "@" + name; }

        static DbParameter Check(object value)
        {
            var p = value as DbParameter;
            if (p == null) throw new InvalidCastException("The parameter collection only accepts non-null DbParameter (SqlParameter) objects, not " + (value == null ? "null" : value.GetType().Name) + ".");
            return p;
        }

        public override int Count { get { return items.Count; } }
        public override object SyncRoot { get { return items; } }
        public override bool IsFixedSize { get { return false; } }
        public override bool IsReadOnly { get { return false; } }
        public override bool IsSynchronized { get { return false; } }

        public override int Add(object value) { items.Add(Check(value)); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() { items.Clear(); }
        public override bool Contains(object value) { return items.Contains(value as DbParameter); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public override int IndexOf(object value) { return items.IndexOf(value as DbParameter); }
        public override int IndexOf(string parameterName)
        {
            return items.FindIndex(p => string.Equals(Key(p.ParameterName), Key(parameterName), StringComparison.OrdinalIgnoreCase));
        }
        public override void Insert(int index, object value) { items.Insert(index, Check(value)); }
        public override void Remove(object value) { items.Remove(value as DbParameter); }
        public override void RemoveAt(int index) { items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { items.RemoveAt(Found(parameterName)); }

        int Found(string parameterName)
        {
            int i = IndexOf(parameterName);
            if (i < 0) throw new IndexOutOfRangeException("An SqlParameter with ParameterName '" + parameterName + "' is not contained by this SqlParameterCollection.");
            return i;
        }

        protected override DbParameter GetParameter(int index) { return items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return items[Found(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { items[index] = Check(value); }
        protected override void SetParameter(string parameterName, DbParameter value) { items[Found(parameterName)] = Check(value); }
    }

    /// <summary>Reads the result sets of a batch, already fetched whole, with SQL Server's types.</summary>
    public sealed class StandInDataReader : DbDataReader
    {
        readonly List<ResultSet> sets;
        readonly int affected;
        readonly Action onClose;
        int set, row = -1;
        bool closed;

        internal StandInDataReader(BatchResult result, Action onClose)
        {
            sets = result.Sets;
            affected = result.Affected;
            this.onClose = onClose;
        }

        ResultSet Set { get { return set < sets.Count ? sets[set] : null; } }

        object[] Row
        {
            get
            {
                if (closed) throw new InvalidOperationException("Invalid attempt to read when the reader is closed.");
                if (Set == null || row < 0 || row >= Set.Rows.Count) throw new InvalidOperationException("Invalid attempt to read when no data is present.");
                return Set.Rows[row];
            }
        }

        public override int Depth { get { return 0; } }
        public override int FieldCount { get { return Set == null ? 0 : Set.Names.Length; } }
        public override bool HasRows { get { return Set != null && Set.Rows.Count > 0; } }
        public override bool IsClosed { get { return closed; } }
        public override int RecordsAffected { get { return affected; } }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        public override bool Read()
        {
            if (closed) throw new InvalidOperationException("Invalid attempt to call Read when reader is closed.");
            if (Set == null) return false;
            if (row < Set.Rows.Count) row++;
            return row < Set.Rows.Count;
        }

        public override bool NextResult()
        {
            if (closed) throw new InvalidOperationException("Invalid attempt to call NextResult when reader is closed.");
            if (set < sets.Count) set++;
            row = -1;
            return set < sets.Count;
        }

        public override void Close()
        {
            if (closed) return;
            closed = true;
            if (onClose != null) onClose();
        }

        public override string GetName(int ordinal) { return Set.Names[ordinal]; }

        public override int GetOrdinal(string name)
        {
            if (Set != null)
            {
                int i = Array.IndexOf(Set.Names, name);
                if (i >= 0) return i;
                i = Array.FindIndex(Set.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) return i;
            }
            throw new IndexOutOfRangeException(name);
        }

        public override Type GetFieldType(int ordinal) { return Set.ClrTypes[ordinal]; }
        public override string GetDataTypeName(int ordinal)
        {
            SqlType t = Set.Types[ordinal];
            return t != null ? t.DataTypeName : Set.ClrTypes[ordinal] == typeof(int) ? "int" : Set.ClrTypes[ordinal] == typeof(double) ? "float" : "sql_variant";
        }

        public override object GetValue(int ordinal) { return Row[ordinal]; }
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, n);
            return n;
        }
        public override bool IsDBNull(int ordinal) { return Row[ordinal] is DBNull; }

        /// <summary>
        /// On a DBNull value these getters fail with the cast's InvalidCastException, where
        /// SqlDataReader throws SqlNullValueException.
        /// </summary>
        public override bool GetBoolean(int ordinal) { return (bool)GetValue(ordinal); }
        public override byte GetByte(int ordinal) { return (byte)GetValue(ordinal); }
        /// <summary>
        /// Gives the first character of a string value, where SqlDataReader.GetChar throws
        /// NotSupportedException.
        /// </summary>
        public override char GetChar(int ordinal) { return ((string)GetValue(ordinal))[0]; }
        public override DateTime GetDateTime(int ordinal) { return (DateTime)GetValue(ordinal); }
        public override decimal GetDecimal(int ordinal) { return (decimal)GetValue(ordinal); }
        public override double GetDouble(int ordinal) { return (double)GetValue(ordinal); }
        public override float GetFloat(int ordinal) { return (float)GetValue(ordinal); }
        public override Guid GetGuid(int ordinal) { return (Guid)GetValue(ordinal); }
        public override short GetInt16(int ordinal) { return (short)GetValue(ordinal); }
        public override int GetInt32(int ordinal) { return (int)GetValue(ordinal); }
        public override long GetInt64(int ordinal) { return (long)GetValue(ordinal); }
        public override string GetString(int ordinal) { return (string)GetValue(ordinal); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var data = (byte[])GetValue(ordinal);
            if (buffer == null) return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string s = GetString(ordinal);
            if (buffer == null) return s.Length;
            int n = (int)Math.Max(0, Math.Min(length, s.Length - dataOffset));
            s.CopyTo((int)dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override IEnumerator GetEnumerator() { return new DbEnumerator(this, false); }

        public override DataTable GetSchemaTable()
        {
            if (Set == null) return null;
            var t = new DataTable("SchemaTable");
            t.Columns.Add("ColumnName", typeof(string));
            t.Columns.Add("ColumnOrdinal", typeof(int));
            t.Columns.Add("ColumnSize", typeof(int));
            t.Columns.Add("NumericPrecision", typeof(short));
            t.Columns.Add("NumericScale", typeof(short));
            t.Columns.Add("DataType", typeof(Type));
            t.Columns.Add("DataTypeName", typeof(string));
            t.Columns.Add("AllowDBNull", typeof(bool));
            t.Columns.Add("IsKey", typeof(bool));
            t.Columns.Add("IsUnique", typeof(bool));
            t.Columns.Add("IsAutoIncrement", typeof(bool));
            t.Columns.Add("IsReadOnly", typeof(bool));
            t.Columns.Add("IsLong", typeof(bool));
            t.Columns.Add("BaseColumnName", typeof(string));
            t.Columns.Add("BaseTableName", typeof(string));
            for (int i = 0; i < FieldCount; i++)
            {
                SqlType ty = Set.Types[i];
                int size = ty == null ? -1 : ty.Kind == SqlKind.Text ? (ty.Length < 0 ? int.MaxValue : ty.Length) : ty.Kind == SqlKind.Int ? 4 : 8;
                // Every column is reported as nullable, not a key, not unique, not auto-increment
                // and not read-only, with an empty BaseTableName, where SqlDataReader reports the
                // server's metadata for them.
                t.Rows.Add(Set.Names[i], i, size,
                    (short)(ty != null && ty.Kind == SqlKind.Decimal ? ty.Length : 255), (short)(ty != null && ty.Kind == SqlKind.Decimal ? ty.Scale : 255),
                    Set.ClrTypes[i], GetDataTypeName(i), true, false, false, false, false, ty != null && ty.Kind == SqlKind.Text && ty.Length < 0,
                    Set.Names[i], "");
            }
            return t;
        }
    }

    /// <summary>
    /// Adds nothing to DbDataAdapter, so it has no RowUpdating or RowUpdated events and no batched
    /// updates, which SqlDataAdapter has.
    /// </summary>
    public sealed class StandInDataAdapter : DbDataAdapter { }
}
