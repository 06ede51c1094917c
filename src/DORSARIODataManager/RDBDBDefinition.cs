using System.Data.Common;

namespace DORSARIODataManager
{
    /// <summary>
    /// Where a connection goes and how it is traced: the provider, the connection string, the SQL
    /// log file and the level from which SQL text is traced.
    /// </summary>
    public class RDBDBDefinition
    {
        public enum DBProviderType
        {
            Sql
        }

        /// <summary>The server and database a connection string names.</summary>
        public class ConnectionStringParts
        {
            public string Server;
            public string Database;
        }

        public DBProviderType DBProvider { get; set; }
        public string ConnectionString { get; set; }
        /// <summary>The same connection string, under the name some callers use.</summary>
        public string ConnectionStringEx { get { return ConnectionString; } set { ConnectionString = value; } }
        public string NameFileLog { get; set; }
        public int ThresholdLevelForSQLTrace { get; set; }

        public ConnectionStringParts ConnectionstringFormat
        {
            get
            {
                DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = ConnectionString ?? "" };
                return new ConnectionStringParts { Server = _Part(b, "Data Source", "Server"), Database = _Part(b, "Initial Catalog", "Database") };
            }
        }

        private static string _Part(DbConnectionStringBuilder pBuilder, params string[] pKeys)
        {
            foreach (string key in pKeys)
                if (pBuilder.ContainsKey(key)) return pBuilder[key].ToString();
            return "";
        }

        public static RDBDBDefinition GetDefinition(string pConnString)
        {
            return new RDBDBDefinition { DBProvider = DBProviderType.Sql, ConnectionString = pConnString };
        }
    }
}
