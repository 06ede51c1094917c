/*
 * Builds a throwaway database per instance, named with a new GUID under the temporary path.
 * schema.sql runs first, then sample.sql, both taken from the Database folder beside the test
 * binaries. Configuration rows go into RWDCFG. Execute, Value and Column each open their own
 * connection, run one statement and close it, so no connection outlives a call. Dispose deletes
 * the whole folder.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using DORSARIODataManager;

namespace NorbeNix.DORSARIONetService01.Tests
{
    /// <summary>
    /// A fresh database built from schema.sql in a folder of its own, which also serves as the
    /// service's file system; every connection key of the configuration points at it.
    /// </summary>
    internal sealed class TestDatabase : IDisposable
    {
        public readonly string Folder;
        public readonly string ConnString;

        public TestDatabase()
        {
            Folder = Path.Combine(Path.GetTempPath(), "dorsario-test-" + Guid.NewGuid().ToString("N"));
            // Both subfolders exist before any service code runs against the folder.
            Directory.CreateDirectory(Path.Combine(Folder, "RTXTempFiles"));
            Directory.CreateDirectory(Path.Combine(Folder, "Log"));
            ConnString = "Data Source=" + Path.Combine(Folder, "dorsario.db");
            // sample.sql runs after schema.sql, so its rows find their tables. Each script is cut
            // at lines holding only GO, and each piece runs as its own statement.
            foreach (string file in new[] { "schema.sql", "sample.sql" })
                foreach (string batch in Regex.Split(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", file)), @"^GO\s*$", RegexOptions.Multiline))
                    Execute(batch);
            foreach (string key in new[] { "WEBDBSTRING", "VARIAZIONIDBSTRING", "CLIENTEDBSTRING", "CONSUNTIVIDBSTRING", "DOMDBSTRING", "RICANADBSTRING" })
                Config(key, ConnString);
            Config("INSTALLAZIONE", "1");
            Config("LOG_ERROR_LEVEL", "1");
            Config("LOG_WARN_LEVEL", "1");
            Config("LOG_INFO_LEVEL", "1");
            Config("LOG_SQL_PATH", Path.Combine(Folder, "sql.log"));
            Config("LOG_ERROR_PATH", Path.Combine(Folder, "error.log"));
            Config("FSSERVICESPATH", Folder + "/");
            Config("FSWEBPATH", Folder + "/");
            Config("RTX_PATH", Folder);
            Config("SMTP_HOST_SERVER", "127.0.0.1:25");
            Config("SMTP_CREDENTIAL", "");
            Config("MAIL_FROM", "variazioni@localhost");
            Config("REPORTING_PROP", "");
        }

        public void Execute(string pSql, params System.Data.SqlClient.SqlParameter[] pParams)
        {
            using (DORSARIOConnection cn = new DORSARIOConnection(ConnString))
                cn.ExecuteSql(pSql, pParams);
        }

        public object Value(string pSql, params System.Data.SqlClient.SqlParameter[] pParams)
        {
            using (DORSARIOConnection cn = new DORSARIOConnection(ConnString))
                return cn.GetSingleValue(pSql, pParams);
        }

        /// <summary>The first column of every row, joined with ','.</summary>
        public string Column(string pSql, params System.Data.SqlClient.SqlParameter[] pParams)
        {
            // Values are trimmed, so padded character columns compare without trailing spaces.
            System.Collections.Generic.List<string> values = new System.Collections.Generic.List<string>();
            using (DORSARIOConnection cn = new DORSARIOConnection(ConnString))
            using (System.Data.IDataReader dr = cn.GetDataReader(pSql, pParams))
                while (dr.Read()) values.Add(Convert.ToString(dr.GetValue(0)).Trim());
            return string.Join(",", values);
        }

        public void Config(string pKey, string pValue)
        {
            // Deletes then inserts, so a key set twice keeps one row with the last value.
            Execute("DELETE FROM RWDCFG WHERE CHIAVE=@K; INSERT INTO RWDCFG (CHIAVE, VALORE) VALUES (@K, @V)",
                new System.Data.SqlClient.SqlParameter("@K", pKey), new System.Data.SqlClient.SqlParameter("@V", pValue));
        }

        public void Option(string pTipo, string pEntita, string pOpzione, string pCodice, string pValore)
        {
            // A plain insert: setting the same code twice adds two rows, so a test that sets an
            // option deletes it afterwards.
            Execute("INSERT INTO RWDOPT (TIPO, ENTITA, OPZIONE, CODICE, VALORE) VALUES (@T, @E, @O, @C, @V)",
                new System.Data.SqlClient.SqlParameter("@T", pTipo), new System.Data.SqlClient.SqlParameter("@E", pEntita),
                new System.Data.SqlClient.SqlParameter("@O", pOpzione), new System.Data.SqlClient.SqlParameter("@C", pCodice),
                new System.Data.SqlClient.SqlParameter("@V", pValore));
        }

        public PropertyBag Bag()
        {
            // RWDCFG is the table Config writes to, so the bag sees every key set in the
            // constructor.
            return new PropertyBag(ConnString, "RWDCFG");
        }

        public void Dispose()
        {
            // A folder still in use throws IOException and is left behind, without failing the
            // test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
