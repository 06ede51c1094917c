using System;
using System.Data;
using System.Data.SqlClient;

namespace DORSARIODataManager
{
    public static class DORSARIODataUtils
    {
        /// <summary>
        /// Writes a timing marker into _TRACE_SPOT of the given database: the time, the first value
        /// (a pratica code) and the other values as the description.
        /// </summary>
        public static void TRACE_SPOT(string pConnString, params string[] pValues)
        {
            using (DORSARIOConnection cn = new DORSARIOConnection(pConnString))
            {
                cn.ExecuteSql("INSERT INTO _TRACE_SPOT (DATA_ORA, COD_PRATICA, DESCRIZIONE) VALUES (@DATA_ORA, @COD_PRATICA, @DESCRIZIONE)",
                    new SqlParameter("@DATA_ORA", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")),
                    new SqlParameter("@COD_PRATICA", pValues.Length > 0 ? pValues[0] : ""),
                    new SqlParameter("@DESCRIZIONE", pValues.Length > 1 ? string.Join(" ", pValues, 1, pValues.Length - 1) : ""));
                cn.CloseConnection();
            }
        }

        /// <summary>The rows of a query, read into a table.</summary>
        public static DataTable GetDataTable(RDBDBDefinition pDefinition, string pSql)
        {
            DataTable table = new DataTable();
            using (DORSARIOConnection cn = new DORSARIOConnection(pDefinition))
            {
                using (IDataReader dr = cn.GetDataReader(pSql))
                    table.Load(dr);
                cn.CloseConnection();
            }
            return table;
        }

        /// <summary>The column names of a table, in their order, one per row.</summary>
        public static IDataReader GetSQLFieldsFromTable(DORSARIOConnection pConnection, string pTable)
        {
            return pConnection.GetDataReader("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@TABLE ORDER BY ORDINAL_POSITION",
                new SqlParameter("@TABLE", pTable));
        }
    }
}
