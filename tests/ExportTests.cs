using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    public class ExportTests
    {
        private static readonly string _Today = DateTime.Now.ToString("yyyyMMdd");

        private static DORSARIOVariazione _Variazione(TestDatabase pDb, PropertyBag pBag)
        {
            return new DORSARIOVariazione(pBag, null, new DORSARIOLogger.DORSARIODiaWriter(pDb.Folder));
        }

        /// <summary>An automatic pratica of bank 1 run through both phases to DaEsportare.</summary>
        private static void _NuovaPratica(TestDatabase pDb, DORSARIOVariazione pVar, string pCodPratica)
        {
            Hashtable pars = new Hashtable { { "PTFCED", "P000000001\u0002Uno" }, { "PTFRIC", "P000000002\u0002Due" }, { "NDG", "0000000000000001\u0002ROSSI" } };
            Assert.Equal(pCodPratica, pVar.NuovaPratica("1", "Prova", "A", "AUTO", "202612", pars, "OPERATORE").CodPratica);
            Assert.Equal("7", WorkflowTests.WaitFor(pDb, "SELECT STATO_PRATICA FROM VWAPRT WHERE COD_PRATICA='" + pCodPratica + "'", "7"));
        }

        /// <summary>A pratica header in the state given, budget 1.</summary>
        private static void _Pratica(TestDatabase pDb, int pBanca, string pCodPratica, string pStato)
        {
            pDb.Execute("INSERT INTO VWAPRT (BANCA, COD_PRATICA, DESCRIZIONE, PERIODO_RIF, TIPOLOGIA, MODALITA, STATO_PRATICA, NUM_BUDGET)"
                + " VALUES (" + pBanca + ", '" + pCodPratica + "', 'Prova', '202612', 'A', 'AUTO', '" + pStato + "', '1')");
        }

        /// <summary>A UDV row of the pratica (its code in CAMPO_R1) in budget 1: 1234.5 in January, -10 in February, 0 in March.</summary>
        private static void _Udv(TestDatabase pDb, int pBanca, string pCodPratica)
        {
            pDb.Execute("INSERT INTO REAUDV (BANCA, NUM_BUDGET, COD_PROVN_DATI_RED, COD_DATO, COD_UO, CONTO, COD_DIVISA, TIPO_OPERAZIONE, SEGMENTO, CANALE, PRODOTTO_COMM,"
                + " PTF_CLIENTE, PTF_CLIENTE_OLD, GESTORE, CAMPO_N1, CAMPO_N2, CAMPO_R1, CAMPO_R2, VALORE_01, VALORE_02, VALORE_03)"
                + " VALUES (" + pBanca + ", '1', 'AB', 'D001', '00012', '1234567890', 'EUR', '000001', 'SEG0000001', 'C1', 'PROD',"
                + " 'P000000001', 'P000000002', 'G000000001', 'N100000000', 'N200000000', '" + pCodPratica + "', 'R2', 1234.5, -10, 0)");
        }

        /// <summary>The lines of the file in order (the periods of a row come out in no set order).</summary>
        private static string[] _Lines(string pFile)
        {
            string[] lines = File.ReadAllLines(pFile);
            Array.Sort(lines, StringComparer.Ordinal);
            return lines;
        }

        private const string _Gennaio = "202701+000000000001234.5000000", _Febbraio = "202702-000000000000010.0000000";

        [Fact]
        public void APraticaIsExportedToSuRuAndSvFiles()
        {
            using (TestDatabase db = new TestDatabase())
            {
                PropertyBag bag = db.Bag();
                DORSARIOVariazione var = _Variazione(db, bag);
                _NuovaPratica(db, var, "0000000001");
                _Udv(db, 1, "0000000001");
                _Udv(db, 1, "0000000002");
                string file = Path.Combine(db.Folder, "ExportFiles", "1_0000000001_" + _Today + ".inp");

                // SU: the consolidated database has CAMPO_R1; the pratica code in it is zeroed.
                new DORSARIOPratica(var, 1, "0000000001").Esporta("RDBEXPORTAUTO");
                string su = "SUDF" + "00001" + "AB" + "00012" + "1234567890" + "EUR" + "000001" + "SEG0000001" + "1" + "P000000001" + "P000000002"
                    + "G000000001" + "N100000000" + "N200000000" + "0000000000" + "R2        " + "D001";
                Assert.Equal(new[] { su + _Gennaio, su + _Febbraio }, _Lines(file));
                Assert.Equal("6,RDBEXPORTAUTO," + _Today, db.Column("SELECT STATO_PRATICA + ',' + UID_ESPORTAZIONE + ',' + DATA_ESPORTAZIONE FROM VWAPRT"));

                // RU: the consolidated database has no CAMPO_R1; the columns excluded are zeroed.
                string consuntivi = "Data Source=" + Path.Combine(db.Folder, "consuntivi.db");
                using (DORSARIODataManager.DORSARIOConnection cn = new DORSARIODataManager.DORSARIOConnection(consuntivi))
                    cn.ExecuteSql("CREATE TABLE REAUDV (BANCA INT, NUM_BUDGET CHAR(1))");
                bag["CONSUNTIVIDBSTRING_1_U"] = consuntivi;
                db.Option("S", "SYSTEM", "VAR_COLONNE_NO_EXPORT", "VAR_COLONNE_NO_EXPORT", "gestore;CONTO");
                new DORSARIOPratica(var, 1, "0000000001").Esporta("RDBEXPORTAUTO");
                string ru = "RUDF" + "00001" + "AB" + "00012" + "0000000000" + "EUR" + "000001" + "SEG0000001" + "1" + "P000000001" + "P000000002"
                    + "0000000000" + "N100000000" + "N200000000" + "D001";
                Assert.Equal(new[] { ru + _Gennaio, ru + _Febbraio }, _Lines(file));

                // SV when USA_TRK_SU is "N", with channel and product.
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "USA_TRK_SU", "N");
                new DORSARIOPratica(var, 1, "0000000001").Esporta("RDBEXPORTAUTO");
                string sv = "SVDF" + "00001" + "AB" + "00012" + "0000000000" + "EUR" + "000001" + "C1  " + "PROD      " + "SEG0000001" + "1"
                    + "P000000001" + "P000000002" + "0000000000" + "N100000000" + "N200000000" + "0000000000" + "R2        " + "D001";
                Assert.Equal(new[] { sv + _Gennaio, sv + _Febbraio }, _Lines(file));
            }
        }

        [Fact]
        public void EsportaPraticheExportsTheListAndRejectsAPraticaInAWrongState()
        {
            using (TestDatabase db = new TestDatabase())
            {
                DORSARIOVariazione var = _Variazione(db, db.Bag());
                _Pratica(db, 1, "0000000001", "7");
                _Pratica(db, 1, "0000000002", "6");
                _Pratica(db, 1, "0000000003", "1");
                foreach (string cod in new[] { "0000000001", "0000000002", "0000000003" })
                    _Udv(db, 1, cod);
                // J5: one key per REAUDV column with a data code.
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "USA_TRK_J5_SU", "S");
                db.Execute("INSERT INTO REDCLD (CLASSE_DATO, CAMPO_DB, COD_DATO) VALUES ('U', 'COD_UO', 'UO01'); INSERT INTO REDCLD (CLASSE_DATO, CAMPO_DB, COD_DATO) VALUES ('U', 'CAMPO_R1', 'PR01')");
                List<string> events = new List<string>();
                var.ExportPratiche += (s, e) => events.Add(e.CodPratica + ":" + e.StatoPratica + ":" + e.ProgrExport + "/" + e.TotPrtToExport);
                string file = Path.Combine(db.Folder, "export.inp");

                List<string[]> scartate;
                Assert.Equal(2, var.EsportaPratiche(file, "1", new[] { "0000000001", "0000000002", "0000000003" }, "RDBEXPORTAUTO", out scartate));

                Assert.Equal(new[] { "1;0000000003;1" }, scartate.Select(s => string.Join(";", s)));
                string j5 = "J5" + "00001" + "AB" + "DF" + "UO01" + "00012;" + "PR01" + "0000000000;";
                Assert.Equal(new[] { j5 + "202701  D001+000000000001234.5000000", j5 + "202701  D001+000000000001234.5000000",
                    j5 + "202702  D001-000000000000010.0000000", j5 + "202702  D001-000000000000010.0000000" }, _Lines(file));
                Assert.Equal("0000000001:DaEsportare:1/3,0000000002:Esportata:2/3", string.Join(",", events));
                Assert.Equal("6,6,1", db.Column("SELECT STATO_PRATICA FROM VWAPRT ORDER BY COD_PRATICA"));
            }
        }
    }
}
