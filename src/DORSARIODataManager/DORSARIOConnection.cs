using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;

namespace DORSARIODataManager
{
    /// <summary>
    /// A connection to a SQL Server database through the ADO.NET provider named by the appSetting
    /// DORSARIODBProvider (default System.Data.SqlClient); callers pass SqlParameter objects.
    /// Every command opens its own physical connection, as a pooled SQL Server connection would,
    /// unless ForceSameConnection is set or a transaction is open: then one session is kept, so that
    /// #temp tables and prepared commands survive between calls. Releasing ForceSameConnection
    /// leaves the session to the readers still open on it; CloseConnection ends every session.
    /// SQL text is written to the SQL log when the level is 3 or more, a failed command with its
    /// error when the level is 1 or more.
    /// </summary>
    public class DORSARIOConnection : IDisposable
    {
        private readonly DbProviderFactory _factory;
        private readonly RDBDBDefinition _definition;
        private DbConnection _session;
        private readonly System.Collections.Generic.List<DbConnection> _released = new System.Collections.Generic.List<DbConnection>();
        private DbTransaction _transaction;
        private bool _forceSameConnection;
        private string _database;

        public DORSARIOConnection(RDBDBDefinition pDefinition)
        {
            _definition = pDefinition;
            _factory = DbProviderFactories.GetFactory(ConfigurationManager.AppSettings["DORSARIODBProvider"] ?? "System.Data.SqlClient");
        }

        public DORSARIOConnection(string pConnString)
            : this(RDBDBDefinition.GetDefinition(pConnString))
        {
        }

        public DORSARIOConnection(string pConnString, int pLogErrorLevel, string pLogSqlPath)
            : this(new RDBDBDefinition { ConnectionString = pConnString, ThresholdLevelForSQLTrace = pLogErrorLevel, NameFileLog = pLogSqlPath })
        {
        }

        public RDBDBDefinition CurrentDefinition { get { return _definition; } }

        /// <summary>Keeps one session for every command until CloseConnection.</summary>
        public bool ForceSameConnection
        {
            get { return _forceSameConnection; }
            set { _forceSameConnection = value; if (!value && _transaction == null) _ReleaseSession(); }
        }

        /// <summary>The database the next commands work on; null keeps the one of the connection string.</summary>
        public string Database
        {
            get { return _database; }
            set { _database = value; if (_session != null) _session.ChangeDatabase(value); }
        }

        /// <summary>The collation of text columns of work tables: the database's own.</summary>
        public string SQLServerCollate { get { return "DATABASE_DEFAULT"; } }

        /// <summary>The name under which a work table lives only as long as the session.</summary>
        public string TableTemporaryNameDefString(string pName)
        {
            return "#" + pName;
        }

        private DbConnection _Open()
        {
            DbConnection cn = _factory.CreateConnection();
            cn.ConnectionString = _definition.ConnectionString;
            cn.Open();
            if (!string.IsNullOrEmpty(_database)) cn.ChangeDatabase(_database);
            return cn;
        }

        private bool _KeepSession { get { return _forceSameConnection || _transaction != null; } }

        private DbCommand _Command(string pSql, CommandType pType, SqlParameter[] pParams)
        {
            if (_KeepSession && _session == null) _session = _Open();
            DbCommand cmd = (_KeepSession ? _session : _Open()).CreateCommand();
            cmd.CommandText = pSql;
            cmd.CommandType = pType;
            cmd.CommandTimeout = 0;
            cmd.Transaction = _transaction;
            if (pParams != null)
                foreach (SqlParameter p in pParams)
                {
                    if (p == null) continue;
                    if (p.Value == null) p.Value = DBNull.Value;
                    cmd.Parameters.Add(p);
                }
            _Trace(3, pSql, null);
            return cmd;
        }

        private void _Done(DbCommand pCmd)
        {
            DbConnection cn = pCmd.Connection;
            pCmd.Parameters.Clear();
            pCmd.Dispose();
            if (cn != _session) cn.Dispose();
        }

        private T _Run<T>(string pSql, CommandType pType, SqlParameter[] pParams, Func<DbCommand, T> pAction)
        {
            DbCommand cmd = _Command(pSql, pType, pParams);
            try
            {
                return pAction(cmd);
            }
            catch (Exception ex)
            {
                _Trace(1, pSql, ex);
                throw;
            }
            finally
            {
                _Done(cmd);
            }
        }

        private void _Trace(int pLevel, string pSql, Exception pError)
        {
            if (_definition.ThresholdLevelForSQLTrace < pLevel || string.IsNullOrEmpty(_definition.NameFileLog)) return;
            lock (typeof(DORSARIOConnection))
                File.AppendAllText(_definition.NameFileLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + pSql
                    + (pError == null ? "" : Environment.NewLine + "\t" + pError.Message) + Environment.NewLine);
        }

        /// <summary>Runs a statement; the number of rows it touched.</summary>
        public int ExecuteSql(string pSql, params SqlParameter[] pParams)
        {
            return _Run(pSql, CommandType.Text, pParams, c => c.ExecuteNonQuery());
        }

        /// <summary>The first column of the first row; null when there is no row, DBNull when the value is NULL.</summary>
        public object GetSingleValue(string pSql, params SqlParameter[] pParams)
        {
            return _Run(pSql, CommandType.Text, pParams, c => c.ExecuteScalar());
        }

        public IDataReader GetDataReader(string pSql, params SqlParameter[] pParams)
        {
            return GetDataReader(pSql, CommandType.Text, pParams);
        }

        /// <summary>A reader on the rows; closing it releases its connection.</summary>
        public IDataReader GetDataReader(string pSql, CommandType pType, params SqlParameter[] pParams)
        {
            DbCommand cmd = _Command(pSql, pType, pParams);
            try
            {
                IDataReader dr = cmd.ExecuteReader(cmd.Connection == _session ? CommandBehavior.Default : CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return dr;
            }
            catch (Exception ex)
            {
                _Trace(1, pSql, ex);
                _Done(cmd);
                throw;
            }
        }

        /// <summary>A command on the kept session, with its parameters, for the caller to prepare and run again.</summary>
        public IDbCommand GetDbCommand(string pSql, params SqlParameter[] pParams)
        {
            bool force = _forceSameConnection;
            _forceSameConnection = true;
            DbCommand cmd = _Command(pSql, CommandType.Text, pParams);
            _forceSameConnection = force;
            return cmd;
        }

        /// <summary>Whether a table exists; a #name is looked up among the work tables of the session.</summary>
        public bool ExistTable(string pTable)
        {
            string name = pTable.StartsWith("#") ? "tempdb.." + pTable : pTable;
            return GetSingleValue("SELECT OBJECT_ID(@NAME)", new SqlParameter("@NAME", name)) is object id && id != DBNull.Value;
        }

        public bool ExistColumn(string pTable, string pColumn)
        {
            object len = GetSingleValue("SELECT COL_LENGTH(@TABLE, @COLUMN)", new SqlParameter("@TABLE", pTable), new SqlParameter("@COLUMN", pColumn));
            return len != null && len != DBNull.Value;
        }

        public void BeginTransaction(IsolationLevel pLevel)
        {
            if (_session == null) _session = _Open();
            _transaction = _session.BeginTransaction(pLevel);
        }

        public void Commit()
        {
            _transaction.Commit();
            _EndTransaction();
        }

        public void Rollback()
        {
            _transaction.Rollback();
            _EndTransaction();
        }

        private void _EndTransaction()
        {
            _transaction.Dispose();
            _transaction = null;
            if (!_forceSameConnection) _ReleaseSession();
        }

        private void _ReleaseSession()
        {
            if (_session != null) _released.Add(_session);
            _session = null;
        }

        /// <summary>Ends the kept sessions, and with them the #temp tables.</summary>
        public void CloseConnection()
        {
            if (_transaction != null) Rollback();
            _ReleaseSession();
            foreach (DbConnection session in _released) session.Dispose();
            _released.Clear();
        }

        public void Dispose()
        {
            CloseConnection();
        }
    }
}
