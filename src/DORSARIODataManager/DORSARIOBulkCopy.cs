using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace DORSARIODataManager
{
    /// <summary>
    /// Loads rows into a table of a connection in batches of multi-row INSERTs. As SqlBulkCopy
    /// without column mappings, the values of a row go to the table's columns by position; columns
    /// past the row's values stay NULL.
    /// </summary>
    public class DORSARIOBulkCopy : IDisposable
    {
        /// <summary>What to do with the indexes and triggers of the table after a copy.</summary>
        public enum RestoreIndex
        {
            RestoreIndicesAndTriggers
        }

        // SQL Server takes at most 1000 rows in one VALUES list and 2100 parameters in one command.
        private const int MaxRowsPerInsert = 1000;
        private const int MaxParamsPerInsert = 2000;

        private readonly DORSARIOConnection _target;
        private readonly string _table;
        private readonly int _batchSize;
        private readonly List<object[]> _rows = new List<object[]>();
        private List<string> _columns;

        public DORSARIOBulkCopy(DORSARIOConnection pTarget, string pTable, int pBatchSize, bool pForceSameConnection)
        {
            _target = pTarget;
            _table = pTable;
            _batchSize = pBatchSize;
            _target.ForceSameConnection = pForceSameConnection;
        }

        /// <summary>Seconds a batch may take; 0 is no limit (commands have none).</summary>
        public int BulkCopyTimeout { get; set; }

        public object[] NewRow(params object[] pValues)
        {
            return pValues;
        }

        public void AddRow(object[] pRow)
        {
            _rows.Add(pRow);
            if (_batchSize > 0 && _rows.Count >= _batchSize) Flush();
        }

        /// <summary>Writes the rows added so far.</summary>
        public void Flush()
        {
            if (_columns == null && _rows.Count > 0)
            {
                _columns = new List<string>();
                using (IDataReader dr = _target.GetDataReader("SELECT TOP 0 * FROM " + _table))
                    for (int i = 0; i < dr.FieldCount; i++) _columns.Add(dr.GetName(i));
            }
            int start = 0;
            while (start < _rows.Count)
            {
                int columns = Math.Max(1, _rows[start].Length);
                int count = Math.Min(Math.Min(MaxRowsPerInsert, MaxParamsPerInsert / columns), _rows.Count - start);
                StringBuilder sql = new StringBuilder("INSERT INTO " + _table + " (" + string.Join(",", _columns.GetRange(0, Math.Min(columns, _columns.Count))) + ") VALUES ");
                List<SqlParameter> pars = new List<SqlParameter>();
                for (int r = 0; r < count; r++)
                {
                    object[] row = _rows[start + r];
                    sql.Append(r == 0 ? "(" : ",(");
                    for (int c = 0; c < row.Length; c++)
                    {
                        string name = "@P" + r + "_" + c;
                        sql.Append(c == 0 ? name : "," + name);
                        pars.Add(new SqlParameter(name, row[c] ?? DBNull.Value));
                    }
                    sql.Append(")");
                }
                _target.ExecuteSql(sql.ToString(), pars.ToArray());
                start += count;
            }
            _rows.Clear();
        }

        /// <summary>
        /// Copies the rows of a query on another connection into the table.
        /// </summary>
        /// <param name="pKeepIdentity">the rows are copied as they are read, identity values included</param>
        /// <param name="pRestore">the table keeps its indexes and triggers throughout</param>
        public void CopyFromTable(DORSARIOConnection pSource, string pSelect, bool pKeepIdentity, RestoreIndex pRestore)
        {
            using (IDataReader dr = pSource.GetDataReader(pSelect))
            {
                while (dr.Read())
                {
                    object[] row = new object[dr.FieldCount];
                    dr.GetValues(row);
                    AddRow(row);
                }
            }
            Flush();
        }

        /// <summary>Writes the rows still pending.</summary>
        public void Close()
        {
            Flush();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
