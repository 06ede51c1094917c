/*
 * These tests run pratiche through export against a TestDatabase. They cover a single pratica
 * through DORSARIOPratica.Esporta, a list through DORSARIOVariazione.EsportaPratiche, and
 * DORSARIOExportBatch, which selects pratiche with filters and then exports or deletes them while
 * reporting progress. The helpers insert VWAPRT, VWAPRA, VWAReport and REAUDV rows directly, so
 * most tests skip the workflow and start from a chosen state. Expected lines are assembled from
 * the SU, RU, SV and J5 layouts and compared with the output after an ordinal sort. Options set
 * with db.Option between calls on the same database switch the track, the columns zeroed and the
 * destination.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorbeNix.DORSARIONetService01.Export;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// The yyyyMMdd stamp is read once from the local clock. Export file names and
        /// DATA_ESPORTAZIONE are compared against it.
        /// </summary>
        private static readonly string _Today = DateTime.Now.ToString("yyyyMMdd");

        /// <summary>The pratica codes of the variations are entities of type '99', in column CAMPO_R1 of REAUDV (sample.sql).</summary>
        private static TestDatabase _Database()
        {
            TestDatabase db = new TestDatabase();
            db.Option("S", "SYSTEM", "TE_PRATICA", "VARIAZIONI", "99");
            return db;
        }

        private static DORSARIOVariazione _Variazione(TestDatabase pDb, PropertyBag pBag)
        {
            // The second argument is passed as null. The log writer is rooted at db.Folder, so its
            // output stays inside the test database's folder.
            return new DORSARIOVariazione(pBag, null, new DORSARIOLogger.DORSARIODiaWriter(pDb.Folder));
        }

        /// <summary>An automatic pratica of bank 1 run through both phases to DaEsportare.</summary>
        private static void _NuovaPratica(TestDatabase pDb, DORSARIOVariazione pVar, string pCodPratica)
        {
            Hashtable pars = new Hashtable { { "PTFCED", "P000000001\u0002Uno" }, { "PTFRIC", "P000000002\u0002Due" }, { "NDG", "0000000000000001\u0002ROSSI" } };
            // On a fresh database the first pratica gets code 0000000001, so the callers pass the
            // code they expect. WaitFor then polls until the workflow leaves the pratica in state
            // "7", the state that the other tests seed for pratiche to export.
            Assert.Equal(pCodPratica, pVar.NuovaPratica("1", "Prova", "A", "AUTO", "202612", pars, "OPERATORE").CodPratica);
            Assert.Equal("7", WorkflowTests.WaitFor(pDb, "SELECT STATO_PRATICA FROM VWAPRT WHERE COD_PRATICA='" + pCodPratica + "'", "7"));
        }

        /// <summary>A pratica in the state given, budget 1, with the first report of modality AUTO.</summary>
        private static void _Pratica(TestDatabase pDb, int pBanca, string pCodPratica, string pStato)
        {
            // The prefix "BANCA, 'COD_PRATICA', " is reused by all three inserts. The pratica, its
            // phase row (progressive 1, ISTR) and its first report (CALCOLO, modality AUTO)
            // therefore share bank and code.
            string key = pBanca + ", '" + pCodPratica + "', ";
            pDb.Execute("INSERT INTO VWAPRT (BANCA, COD_PRATICA, DESCRIZIONE, PERIODO_RIF, TIPOLOGIA, MODALITA, STATO_PRATICA, NUM_BUDGET)"
                + " VALUES (" + key + "'Prova', '202612', 'M', 'AUTO', '" + pStato + "', '1');"
                + " INSERT INTO VWAPRA VALUES (" + key + "1, 1, 'ISTR', 'Istruttoria');"
                + " INSERT INTO VWAReport VALUES (" + key + "1, 'U', 'CALCOLO', 'P', 'Calcolo della variazione', 'N', '1', '1')");
        }

        /// <summary>A UDV row of the pratica (its code in CAMPO_R1) in budget 1: 1234.5 in January, -10 in February, 0 in March.</summary>
        private static void _Udv(TestDatabase pDb, int pBanca, string pCodPratica)
        {
            // The pratica code goes into CAMPO_R1, which is how the export finds its rows.
            // VALORE_01 and VALORE_02 become the two lines ending in _Gennaio and _Febbraio.
            // VALORE_03 is 0, and the expected files show no line for it.
            pDb.Execute("INSERT INTO REAUDV (BANCA, NUM_BUDGET, COD_PROVN_DATI_RED, COD_DATO, COD_UO, CONTO, COD_DIVISA, TIPO_OPERAZIONE, SEGMENTO, CANALE, PRODOTTO_COMM,"
                + " PTF_CLIENTE, PTF_CLIENTE_OLD, GESTORE, CAMPO_N1, CAMPO_N2, CAMPO_R1, CAMPO_R2, VALORE_01, VALORE_02, VALORE_03)"
                + " VALUES (" + pBanca + ", '1', 'AB', 'D001', '00012', '1234567890', 'EUR', '000001', 'SEG0000001', 'C1', 'PROD',"
                + " 'P000000001', 'P000000002', 'G000000001', 'N100000000', 'N200000000', '" + pCodPratica + "', 'R000000002', 1234.5, -10, 0)");
        }

        /// <summary>The lines of the file in order (the periods of a row come out in no set order).</summary>
        private static string[] _Lines(string pFile)
        {
            string[] lines = File.ReadAllLines(pFile);
            // The ordinal sort makes the comparison independent of write order. The expected
            // arrays are listed in the same order: ...202701+... sorts before ...202702-...
            // because the period comes first in the tail.
            Array.Sort(lines, StringComparer.Ordinal);
            return lines;
        }

        /// <summary>
        /// Each tail is the period followed by the 24-character signed amount. It goes right after
        /// COD_DATO in the SU, RU and SV lines.
        /// </summary>
        private const string _Gennaio = "202701+000000000001234.5000000", _Febbraio = "202702-000000000000010.0000000";

        [Fact]
        public void APraticaIsExportedToSuRuAndSvFiles()
        {
            using (TestDatabase db = _Database())
            {
                PropertyBag bag = db.Bag();
                DORSARIOVariazione var = _Variazione(db, bag);
                // Only this pratica goes through NuovaPratica and both workflow phases. The REAUDV
                // rows are added afterwards, so the calculation does not touch them.
                _NuovaPratica(db, var, "0000000001");
                _Udv(db, 1, "0000000001");
                // This row's CAMPO_R1 holds a different code. The export selects rows by that
                // code, so the file keeps two lines rather than four.
                _Udv(db, 1, "0000000002");   // of another pratica: not exported
                // The file name is the bank, the pratica code and today's stamp, under ExportFiles
                // in db.Folder. Each later Esporta on the same pratica rewrites this name, and the
                // two-line assertions show that the file is replaced rather than appended to.
                string file = Path.Combine(db.Folder, "ExportFiles", "1_0000000001_" + _Today + ".inp");

                // SU: the consolidated database has CAMPO_R1; the pratica code in it is zeroed.
                new DORSARIOPratica(var, 1, "0000000001").Esporta("RDBEXPORTAUTO");
                // In the expected SU line the CAMPO_R1 slot holds ten zeros instead of 0000000001,
                // while CAMPO_R2 keeps R000000002.
                string su = "SUDF" + "00001" + "AB" + "00012" + "1234567890" + "EUR" + "000001" + "SEG0000001" + "1" + "P000000001" + "P000000002"
                    + "G000000001" + "N100000000" + "N200000000" + "0000000000" + "R000000002" + "D001";
                Assert.Equal(new[] { su + _Gennaio, su + _Febbraio }, _Lines(file));
                // After export the pratica is in state 6, with the UID passed to Esporta and
                // today's date.
                Assert.Equal("6,RDBEXPORTAUTO," + _Today, db.Column("SELECT STATO_PRATICA + ',' + UID_ESPORTAZIONE + ',' + DATA_ESPORTAZIONE FROM VWAPRT"));

                // RU: the consolidated database has no CAMPO_R1; the columns excluded are zeroed.
                string consuntivi = "Data Source=" + Path.Combine(db.Folder, "consuntivi.db");
                // This consolidated database has a REAUDV table without CAMPO_R1. Registering it
                // under CONSUNTIVIDBSTRING_1_U is what moves the next export of bank 1 to the RU
                // layout.
                using (DORSARIODataManager.DORSARIOConnection cn = new DORSARIODataManager.DORSARIOConnection(consuntivi))
                    cn.ExecuteSql("CREATE TABLE REAUDV (BANCA INT, NUM_BUDGET CHAR(1))");
                bag["CONSUNTIVIDBSTRING_1_U"] = consuntivi;
                // The list is semicolon separated and is matched regardless of case: "gestore"
                // zeroes GESTORE just as "CONTO" zeroes CONTO, both as ten zeros in the RU line.
                db.Option("S", "SYSTEM", "VAR_COLONNE_NO_EXPORT", "VAR_COLONNE_NO_EXPORT", "gestore;CONTO");
                new DORSARIOPratica(var, 1, "0000000001").Esporta("RDBEXPORTAUTO");
                string ru = "RUDF" + "00001" + "AB" + "00012" + "0000000000" + "EUR" + "000001" + "SEG0000001" + "1" + "P000000001" + "P000000002"
                    + "0000000000" + "N100000000" + "N200000000" + "D001";
                Assert.Equal(new[] { ru + _Gennaio, ru + _Febbraio }, _Lines(file));

                // SV when USA_TRK_SU is "N", with channel and product; into the bank's own output folder.
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "USA_TRK_SU", "N");
                // The bank-level option changes only the folder. The file keeps its name, so the
                // path is rebuilt from the old file name. CONTO, GESTORE and CAMPO_R1 stay zeroed
                // because the earlier options still hold.
                db.Option("B", "1", "VAR_OUTPUT_PATH_EXPORT", "VAR_OUTPUT_PATH_EXPORT", Path.Combine(db.Folder, "Uscita"));
                new DORSARIOPratica(var, 1, "0000000001").Esporta("RDBEXPORTAUTO");
                file = Path.Combine(db.Folder, "Uscita", Path.GetFileName(file));
                string sv = "SVDF" + "00001" + "AB" + "00012" + "0000000000" + "EUR" + "000001" + "C1  " + "PROD      " + "SEG0000001" + "1"
                    + "P000000001" + "P000000002" + "0000000000" + "N100000000" + "N200000000" + "0000000000" + "R000000002" + "D001";
                Assert.Equal(new[] { sv + _Gennaio, sv + _Febbraio }, _Lines(file));
            }
        }

        [Fact]
        public void WithFeedKeysTheExportGoesToTheRtxOrCalcEngine()
        {
            using (TestDatabase db = _Database())
            {
                // At log level 7 the file fed is kept in RTXTempFiles.
                db.Config("LOG_ERROR_LEVEL", "7");
                // When DBKEYALIMENTAEXP names a connection key, the export lines are fed rather
                // than written to ExportFiles, as the final assertion of this test shows.
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "DBKEYALIMENTAEXP", "VARIAZIONIDBSTRING");
                DORSARIOVariazione var = _Variazione(db, db.Bag());
                _Pratica(db, 1, "0000000001", "7");
                _Udv(db, 1, "0000000001");
                string su = "SUDF" + "00001" + "AB" + "00012" + "1234567890" + "EUR" + "000001" + "SEG0000001" + "1" + "P000000001" + "P000000002"
                    + "G000000001" + "N100000000" + "N200000000" + "0000000000" + "R000000002" + "D001";
                string kept = Path.Combine(db.Folder, "RTXTempFiles");

                // The first call takes the RTX route and leaves exactly one kept file, holding the
                // usual SU lines. The pratica moves from 7 to 6.
                new DORSARIOPratica(var, 1, "0000000001").Esporta("RDBEXPORTAUTO");
                Assert.Equal(new[] { su + _Gennaio, su + _Febbraio }, _Lines(Directory.GetFiles(kept).Single()));
                Assert.Equal("6", db.Column("SELECT STATO_PRATICA FROM VWAPRT"));

                // With USECALC the second export goes to the calculation engine. The pratica is
                // already in state 6 and is still accepted, and the second kept file brings the
                // count to two.
                db.Option("S", "SYSTEM", "BUDGET_CS", "USECALC", "S");
                new DORSARIOPratica(var, 1, "0000000001").Esporta("RDBEXPORTAUTO");
                Assert.Equal(2, Directory.GetFiles(kept).Length);
                // The file was fed, not written to the export folder.
                Assert.False(Directory.Exists(Path.Combine(db.Folder, "ExportFiles")));
            }
        }

        [Fact]
        public void EsportaPraticheExportsTheListAndRejectsAPraticaInAWrongState()
        {
            using (TestDatabase db = _Database())
            {
                // Sub-pratiche on: their UDV rows are marked in CAMPO_R2; pratica 2 has an active one.
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "SOTTOPRATICA_CAMPO_UDV", "CAMPO_R2");
                DORSARIOVariazione var = _Variazione(db, db.Bag());
                _Pratica(db, 1, "0000000001", "7");
                _Pratica(db, 1, "0000000002", "6");
                _Pratica(db, 1, "0000000003", "1");
                // All pratiche first get SOTTOPRATICA=0 and STATO_SOTTOPRATICA '0'. Only pratica 2
                // is then marked as a sub-pratica in state '3'.
                db.Execute("UPDATE VWAPRT SET SOTTOPRATICA=0, STATO_SOTTOPRATICA='0'; UPDATE VWAPRT SET SOTTOPRATICA=1, STATO_SOTTOPRATICA='3' WHERE COD_PRATICA='0000000002'");
                foreach (string cod in new[] { "0000000001", "0000000002", "0000000003" })
                    _Udv(db, 1, cod);
                // J5: one key per REAUDV column with a data code.
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "USA_TRK_J5_SU", "S");
                // Each REDCLD row maps a REAUDV column to a data code. A J5 line writes each
                // mapped column as its code, its value and ';', e.g. "UO01" + "00012;" for COD_UO.
                db.Execute("INSERT INTO REDCLD (CLASSE_DATO, CAMPO_DB, COD_DATO) VALUES ('U', 'COD_UO', 'UO01'); INSERT INTO REDCLD (CLASSE_DATO, CAMPO_DB, COD_DATO) VALUES ('U', 'CAMPO_R1', 'PR01');"
                    + " INSERT INTO REDCLD (CLASSE_DATO, CAMPO_DB, COD_DATO) VALUES ('U', 'CAMPO_R2', 'SP01')");
                List<string> events = new List<string>();
                // The event carries the code, the pratica's state label before export, the
                // position in the list and the list's length. The length counts the refused
                // pratica too, hence "/3".
                var.ExportPratiche += (s, e) => events.Add(e.CodPratica + ":" + e.StatoPratica + ":" + e.ProgrExport + "/" + e.TotPrtToExport);
                string file = Path.Combine(db.Folder, "export.inp");

                List<string[]> scartate;
                // The return value counts the pratiche exported. scartate receives bank, code and
                // state for each one refused, here pratica 3 in state 1.
                Assert.Equal(2, var.EsportaPratiche(file, "1", new[] { "0000000001", "0000000002", "0000000003" }, "RDBEXPORTAUTO", out scartate));

                Assert.Equal(new[] { "1;0000000003;1" }, scartate.Select(s => string.Join(";", s)));
                // The code of the pratica, and for a sub-pratica its mark, are zeroed.
                string j5 = "J5" + "00001" + "AB" + "DF" + "UO01" + "00012;" + "PR01" + "0000000000;" + "SP01";
                // Only pratiche 1 and 2 contribute rows. Each line ends with the period padded to
                // eight, the data code and the amount. The two CAMPO_R2 variants, ten zeros and
                // R000000002, show that the sub-pratica mark is zeroed for one of the two pratiche
                // only.
                Assert.Equal(new[] { j5 + "0000000000;202701  D001+000000000001234.5000000", j5 + "0000000000;202702  D001-000000000000010.0000000",
                    j5 + "R000000002;202701  D001+000000000001234.5000000", j5 + "R000000002;202702  D001-000000000000010.0000000" }, _Lines(file));
                Assert.Equal("0000000001:DaEsportare:1/3,0000000002:Esportata:2/3", string.Join(",", events));
                // Exporting the active sub-pratica moves its STATO_SOTTOPRATICA from 3 to 5.
                // Pratica 1 goes from 7 to 6, and the refused pratica 3 is untouched.
                Assert.Equal("6:0,6:5,1:0", db.Column("SELECT STATO_PRATICA + ':' + STATO_SOTTOPRATICA FROM VWAPRT ORDER BY COD_PRATICA"));
            }
        }

        private static DORSARIOInitParam _Param(TestDatabase pDb, string pBankIn, string pCodPrtIn, string pStateIn)
        {
            // An empty filter string adds no clause, as GetPRTSQLJoinsTheClausesOfTheFilters
            // shows.
            return new DORSARIOInitParam { ConnString = pDb.ConnString, TableConfig = "RWDCFG", LogFile = Path.Combine(pDb.Folder, "batch.log"), LogLevel = "4",
                BankIn = pBankIn, BankNotIn = "", CodPrtIn = pCodPrtIn, CodPrtNotIn = "", CodPeriodIn = "", CodPeriodNotIn = "",
                StateIn = pStateIn, StateNotIn = "", ModalitaIn = "", ModalitaNotIn = "" };
        }

        [Fact]
        public void TheBatchExportsThePraticheSelected()
        {
            using (TestDatabase db = _Database())
            {
                // Bank 1 holds codes 1, 2, 3, 10 and 50 in states 7, 6, 1, 7 and 7, and bank 2
                // holds code 1. The filters (bank 1, codes 1 to 2 or 50, states 6 or 7) select 1,
                // 2 and 50. Code 3 fails both the range and the state, code 10 fails the codes,
                // and bank 2 fails the bank.
                foreach (string[] p in new[] { new[] { "1", "0000000001", "7" }, new[] { "1", "0000000002", "6" }, new[] { "1", "0000000003", "1" },
                    new[] { "1", "0000000010", "7" }, new[] { "1", "0000000050", "7" }, new[] { "2", "0000000001", "7" } })
                {
                    _Pratica(db, int.Parse(p[0]), p[1], p[2]);
                    _Udv(db, int.Parse(p[0]), p[1]);
                }
                string su = "SUDF" + "00001" + "AB" + "00012" + "1234567890" + "EUR" + "000001" + "SEG0000001" + "1" + "P000000001" + "P000000002"
                    + "G000000001" + "N100000000" + "N200000000" + "0000000000" + "R000000002" + "D001";
                string exportFiles = Path.Combine(db.Folder, "ExportFiles"), suspension = Path.Combine(db.Folder, "Sospensione", "Variazioni.sosp");
                DORSARIOInitParam param = _Param(db, "1", "1:2,50", "6,7");

                // One pratica at a time, each to a file of its own, with the environment suspended.
                DORSARIOExportBatch batch = new DORSARIOExportBatch(param);
                List<string> progress = new List<string>();
                // Each entry records the counter, the total and an "S" when the suspension marker
                // exists at the moment of the event.
                batch.ProgressPratiche += (s, e) => progress.Add(e.CurrentPratica + "/" + e.TotPratiche + (File.Exists(suspension) ? "S" : ""));
                batch.Export();
                // The first event comes before the marker is written. Three per-pratica events
                // follow with the marker present, then a last "3/3S" before the suspension is
                // lifted.
                Assert.Equal("0/3,1/3S,2/3S,3/3S,3/3S", string.Join(",", progress));
                Assert.False(File.Exists(suspension));
                // The first 13 characters of each name are the bank, "_", the ten-digit code and
                // "_". Only the three selected pratiche have files.
                Assert.Equal(new[] { "1_0000000001_", "1_0000000002_", "1_0000000050_" },
                    Directory.GetFiles(exportFiles).Select(f => Path.GetFileName(f).Substring(0, 13)).OrderBy(f => f));
                foreach (string file in Directory.GetFiles(exportFiles))
                    Assert.Equal(new[] { su + _Gennaio, su + _Febbraio }, _Lines(file));
                // The selected pratiche all end in state 6, including pratica 2, which was already
                // 6 and is exported again.
                Assert.Equal("1:0000000001:6,1:0000000002:6,1:0000000003:1,1:0000000010:7,1:0000000050:6,2:0000000001:7",
                    db.Column("SELECT CAST(BANCA AS VARCHAR(5)) + ':' + COD_PRATICA + ':' + STATO_PRATICA FROM VWAPRT ORDER BY BANCA, COD_PRATICA"));

                // With EXPORT_TO_ONE_FILE the pratiche of a bank go to one file.
                Directory.Delete(exportFiles, true);
                // Three pratiche with two lines each give six lines in one file. After sorting,
                // the three January lines come before the three February lines because they are
                // identical.
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "EXPORT_TO_ONE_FILE", "S");
                new DORSARIOExportBatch(param).Export();
                Assert.Equal(Enumerable.Repeat(su + _Gennaio, 3).Concat(Enumerable.Repeat(su + _Febbraio, 3)),
                    _Lines(Directory.GetFiles(exportFiles, "1_ExportBdgVarFile_*.inp").Single()));

                // A host hands the pratiche of each bank and hears of the progress and of the end.
                batch = new DORSARIOExportBatch(param);
                progress.Clear();
                batch.ProgressPratiche += (s, e) => progress.Add(e.CurrentPratica + "/" + e.TotPratiche);
                batch.EndedExportPratiche += (s, e) => progress.Add(e.PraticheEsportate + " di " + e.PraticheInput);
                // Handing a bank-to-codes dictionary bypasses the filters, so pratica 1 of bank 2
                // is exported even though the parameters ask for bank 1. The end event reports
                // exported and input counts, "1 di 1".
                batch.Export(new object[] { new Dictionary<string, List<string>> { { "2", new List<string> { "0000000001" } } } });
                Assert.Equal("1/1,1 di 1", string.Join(",", progress));
                // The only difference from bank 1's lines is the five-digit bank, 00002 instead of
                // 00001.
                Assert.Equal(new[] { su.Replace("SUDF00001", "SUDF00002") + _Gennaio, su.Replace("SUDF00001", "SUDF00002") + _Febbraio },
                    _Lines(Directory.GetFiles(exportFiles, "2_ExportBdgVarFile_*.inp").Single()));

                // With no handler of the end the file is delivered all the same, at each call.
                Directory.Delete(exportFiles, true);
                batch = new DORSARIOExportBatch(param);
                object[] banche = { new Dictionary<string, List<string>> { { "2", new List<string> { "0000000001" } } } };
                // Without an EndedExportPratiche handler the first call still delivers the file.
                // The second call with the same array only has to complete without throwing.
                batch.Export(banche);
                Assert.Single(Directory.GetFiles(exportFiles, "2_ExportBdgVarFile_*.inp"));
                batch.Export(banche);
            }
        }

        [Fact]
        public void TheBatchDeletesThePraticheSelected()
        {
            using (TestDatabase db = _Database())
            {
                foreach (string cod in new[] { "0000000001", "0000000002", "0000000003" })
                {
                    _Pratica(db, 1, cod, "7");
                    _Udv(db, 1, cod);
                }

                // Asked to stop at the second of the two selected, the batch deletes the first only.
                DORSARIOExportBatch batch = new DORSARIOExportBatch(_Param(db, "1", "2:3", ""));
                // The handler runs during the progress event of pratica 2, the first of the two
                // selected by "2:3". Setting bInterrompi there stops the batch before pratica 3
                // while pratica 2 is still deleted.
                batch.ProgressPratiche += (s, e) => batch.bInterrompi = e.CurrentPratica == 2;
                batch.Delete();

                foreach (string table in new[] { "VWAPRT", "VWAPRA", "VWAReport" })
                    Assert.Equal("0000000001,0000000003", db.Column("SELECT COD_PRATICA FROM " + table + " ORDER BY COD_PRATICA"));
                // The deletion also removes the REAUDV rows whose CAMPO_R1 holds the deleted code.
                Assert.Equal("0000000001,0000000003", db.Column("SELECT CAMPO_R1 FROM REAUDV ORDER BY CAMPO_R1"));
                Assert.False(File.Exists(Path.Combine(db.Folder, "Sospensione", "Variazioni.sosp")));

                // A range of codes not to delete keeps its bounds too.
                DORSARIOInitParam param = _Param(db, "1", "", "");
                // "1:2" excludes both bounds. Pratica 3 is deleted, pratica 2 is already gone, and
                // pratica 1 is all that remains.
                param.CodPrtNotIn = "1:2";
                new DORSARIOExportBatch(param).Delete();
                Assert.Equal("0000000001", db.Column("SELECT COD_PRATICA FROM VWAPRT"));
            }
        }

        [Fact]
        public void GetPRTSQLJoinsTheClausesOfTheFilters()
        {
            using (TestDatabase db = _Database())
            {
                // With every filter empty the query has no WHERE clause but keeps a trailing
                // space.
                Assert.Equal("SELECT * FROM VWAPRT ", new DORSARIOExportBatch(_Param(db, "", "", "")).GetPRTSQL());

                // Banks keep only numbers; codes and ranges are padded to ten digits; lists are quoted.
                DORSARIOInitParam param = _Param(db, "1, x,2", "1:2,50", "6, 7");
                param.BankNotIn = "3";
                param.CodPrtNotIn = "7";
                param.CodPeriodIn = "202612";
                param.ModalitaNotIn = "MAN";
                Assert.Equal("SELECT * FROM VWAPRT WHERE  BANCA IN(1,2)AND BANCA NOT IN(3)"
                    + "AND ((COD_PRATICA>='0000000001' AND COD_PRATICA<='0000000002') OR COD_PRATICA IN ('0000000050')) "
                    + "AND (COD_PRATICA NOT IN ('0000000007')) AND PERIODO_RIF IN('202612')AND STATO_PRATICA IN('6','7')AND MODALITA NOT IN ('MAN')",
                    new DORSARIOExportBatch(param).GetPRTSQL());
            }
        }

        [Fact]
        public void APraticaNotToExportIsRefused()
        {
            using (TestDatabase db = _Database())
            {
                // Pratica 1 is exportable but has no REAUDV rows. Pratica 2 is in state 1 and has
                // rows.
                _Pratica(db, 1, "0000000001", "7");
                _Pratica(db, 1, "0000000002", "1");
                _Udv(db, 1, "0000000002");
                DORSARIOVariazione var = _Variazione(db, db.Bag());

                Exception refused = Assert.Throws<DORSARIOApplicationException>(() => new DORSARIOPratica(var, 1, "0000000002").Esporta("RDBEXPORTAUTO"));
                Assert.Contains("Stato pratica non pertinente", refused.Message);

                // The batch stops at it and lifts the suspension.
                Assert.Throws<DORSARIOApplicationException>(() => new DORSARIOExportBatch(_Param(db, "1", "", "")).Export());
                Assert.False(File.Exists(Path.Combine(db.Folder, "Sospensione", "Variazioni.sosp")));
                Assert.Equal("6,1", db.Column("SELECT STATO_PRATICA FROM VWAPRT ORDER BY COD_PRATICA"));
                Assert.Single(Directory.GetFiles(Path.Combine(db.Folder, "ExportFiles")));
            }
        }
    }
}
