/*
 * Integration tests that drive DORSARIOVariazione against a TestDatabase. Each test opens a fresh
 * database in a using block, seeds options or rows, creates a pratica with NuovaPratica and then
 * polls its views through WaitFor, because the phases and reports run on background threads.
 * Finished combines creation with the wait for state 7 and then reloads the pratica, so callers
 * see the stored state. Multi-row results are compared as comma-joined strings, the form db.Column
 * is expected to return (see the "0,0,0,0" union count), and report histories are read as
 * "report:state" pairs ordered by COUNTER.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    public class WorkflowTests
    {
        /// <summary>Waits until the query gives the expected value, for at most 20 seconds; the last value read.</summary>
        internal static string WaitFor(TestDatabase pDb, string pSql, string pExpected)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string value;
            // The assignment runs before the time check, so at least one read always happens. On
            // timeout the last value read is returned, and the caller's Assert.Equal then shows
            // the actual value rather than a bare timeout.
            while ((value = pDb.Column(pSql)) != pExpected && watch.ElapsedMilliseconds < 20000)
                Thread.Sleep(50);
            return value;
        }

        /// <summary>
        /// Each value joins a code and its description with the U+0002 character. The same instance
        /// is passed by every helper-created pratica.
        /// </summary>
        internal static readonly Hashtable Parametri = new Hashtable { { "PTFCED", "P000000001\u0002Uno" }, { "PTFRIC", "P000000002\u0002Due" }, { "NDG", "0000000000000001\u0002ROSSI" } };

        internal static DORSARIOVariazione Variazione(TestDatabase pDb)
        {
            // Unlike the poller-style construction in the first test, no file utility is passed
            // here.
            return new DORSARIOVariazione(pDb.Bag(), null, new DORSARIOLogger.DORSARIODiaWriter(pDb.Folder));
        }

        /// <summary>A pratica of the modality, waited for until its phases have run (state 7).</summary>
        internal static DORSARIOPratica Finished(TestDatabase pDb, DORSARIOVariazione pVar, string pTipologia, string pModalita)
        {
            DORSARIOPratica prt = pVar.NuovaPratica("1", "Prova", pTipologia, pModalita, "202612", Parametri, "OPERATORE");
            // Filtering on the new code keeps the wait specific to this pratica. The assertion
            // sits inside the helper, so a pratica that does not reach 7 within 20 seconds fails
            // the calling test at this point.
            Assert.Equal("7", WaitFor(pDb, "SELECT STATO_PRATICA FROM VWAPRT WHERE COD_PRATICA='" + prt.CodPratica + "'", "7"));
            // A new instance for bank 1 is loaded from the database, so Stato and the phases
            // reflect the finished run rather than the creation-time object.
            return new DORSARIOPratica(pVar, 1, prt.CodPratica);
        }

        [Fact]
        public void AnAutomaticPraticaRunsBothPhasesToTheEnd()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // As the poller's Controller joins it: a file utility, the feedback of the reports run in the background.
                DORSARIOVariazione var = new DORSARIOVariazione(db.Bag(), null, new DORSARIOLogger.DORSARIODiaWriter(db.Folder), new DORSARIOFileUtility.FileSystemUtility());
                int feedbacks = 0;
                // The handler is raised from the background report runs, so the counter is
                // incremented atomically.
                var.AsyncExecutionFeedBack += (s, run) => Interlocked.Increment(ref feedbacks);
                Hashtable pars = new Hashtable { { "PTFCED", "P000000001\u0002Uno" }, { "PTFRIC", "P000000002\u0002Due" }, { "NDG", "0000000000000001\u0002ROSSI" } };
                DORSARIOPratica prt = var.NuovaPratica("1", "Prova", "A", "AUTO", "202612", pars, "OPERATORE");

                // In a fresh database the first number taken is 1, padded to ten digits.
                Assert.Equal("0000000001", prt.CodPratica);
                Assert.Equal("7", WaitFor(db, "SELECT STATO_PRATICA FROM VWAPRT", "7"));
                // Each report went to be run, ran and ended, the second only after the first.
                Assert.Equal("1:0,1:1,1:2,2:0,2:1,2:2", WaitFor(db, "SELECT CAST(P_REPORT AS VARCHAR(5)) + ':' + CAST(STATO_PROCESSO AS VARCHAR(5)) FROM VWAStatoProcessi ORDER BY COUNTER", "1:0,1:1,1:2,2:0,2:1,2:2"));
                // This is read only after the waits above have seen both reports end. Each of the
                // two reports gives one feedback.
                Assert.Equal(2, feedbacks);
                // The history of a report tells its activities, by user; the closing makes a new version.
                ArrayList history = var.GetHistory("1", prt.CodPratica, "1");
                // Fields 3, 2 and 5 of each history row are joined with slashes. For example, the
                // closing row gives "chiusura/RDBAUTOMATICO/1".
                Assert.Equal("apertura/OPERATORE/0,modifica/RDBAUTOMATICO/0,chiusura/RDBAUTOMATICO/1",
                    string.Join(",", history.Cast<string[]>().Select(h => h[3] + "/" + h[2] + "/" + h[5])));
            }
        }
    
        [Fact]
        public void AManualPraticaRunsItsProcessReportsAndIsRejected()
        {
            using (TestDatabase db = new TestDatabase())
            using (SmtpStandIn.SmtpSink sink = new SmtpStandIn.SmtpSink("127.0.0.1", 0, System.IO.Path.Combine(db.Folder, "mail")))
            {
                // The sink was opened on port 0, so the configuration takes the port it was
                // actually given.
                db.Config("SMTP_HOST_SERVER", "127.0.0.1:" + sink.Port);
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "NOTIFICA_NEWPRT", "S");
                db.Option("B", "1", "VARIAZIONI_BUDGET", "MAIL_NEWPRT_TO", "responsabile@localhost");
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "PARAMETRI_FILTRO", "PTFCED;Portafoglio cedente|PTFRIC;Portafoglio ricevente");
                DORSARIOVariazione var = Variazione(db);
                DORSARIOPratica prt = Finished(db, var, "M", "MAN");
                Assert.Equal("M", prt.TipoPratica);
                Assert.Equal(DORSARIOVariazione.StatiPratica.DaEsportare, prt.Stato);
                // Its creation and its approval when it reached DaEsportare were mailed, in whichever order the threads sent them.
                string[] mails = null;
                // Polls for at most 100 × 50 ms = 5 seconds and re-reads the folder on each pass,
                // so mails is never null after the loop. The count is asserted afterwards because
                // the loop can also end on timeout with fewer files.
                for (int i = 0; i < 100 && (mails = System.IO.Directory.GetFiles(System.IO.Path.Combine(db.Folder, "mail"))).Length < 2; i++) Thread.Sleep(50);
                // The file contents are concatenated so the two Contains checks do not depend on
                // which mail was written first.
                string sent = string.Concat(mails.Select(System.IO.File.ReadAllText));
                Assert.Equal(2, mails.Length);
                Assert.Contains("Subject: Variazioni Budget: creazione della pratica n. <" + prt.CodPratica + ">", sent);
                Assert.Contains("Subject: Variazioni Budget: approvazione della pratica n. <" + prt.CodPratica + ">", sent);

                prt.Respingi("OPERATORE");
                // 5 is the stored state of a rejected pratica.
                Assert.Equal("5", db.Column("SELECT STATO_PRATICA FROM VWAPRT"));
                // A rejected pratica is frozen: no second rejection, no report run.
                Assert.Throws<DORSARIOApplicationException>(() => prt.Respingi("OPERATORE"));
                DORSARIOPraticaFase fase = prt.GetFase("ISTR");
                Exception ex = Assert.Throws<DORSARIOApplicationException>(() => var.EseguiReportBatch(prt, fase, fase.GetReport(1), "OPERATORE", true));
                // Code 1 is given for a report on a frozen pratica; compare code 2 for a report
                // already running.
                Assert.Equal(1, ((DORSARIOApplicationException)ex).Code);
            }
        }

        [Fact]
        public void DeletingAPraticaRemovesItsRowsAndItsBudgetData()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // The pratica code of the variations is in CAMPO_R1 (sample.sql).
                db.Option("S", "SYSTEM", "TE_PRATICA", "VARIAZIONI", "99");
                DORSARIOVariazione var = Variazione(db);
                DORSARIOPratica prt = Finished(db, var, "A", "AUTO");
                // Two budget rows are inserted: one tagged with this pratica's code and one with a
                // different code, which must survive the deletion.
                db.Execute("INSERT INTO REAUDV (BANCA, NUM_BUDGET, CAMPO_R1, COD_DATO) VALUES (1, '1', @P, 'D001'), (1, '1', '0000000099', 'D001')",
                    new System.Data.SqlClient.SqlParameter("@P", prt.CodPratica));

                prt.Elimina("OPERATORE");
                // Each of the four views must be empty after Elimina.
                Assert.Equal("0,0,0,0", db.Column("SELECT COUNT(*) FROM VWAPRT UNION ALL SELECT COUNT(*) FROM VWAPRA UNION ALL SELECT COUNT(*) FROM VWAStatoProcessi UNION ALL SELECT COUNT(*) FROM VWAStatiHistory"));
                // A single value means exactly one REAUDV row is left, the one of the other code.
                Assert.Equal("0000000099", db.Column("SELECT CAMPO_R1 FROM REAUDV"));
            }
        }

        [Fact]
        public void AReopenedPhaseRunsAgainFromItsReports()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // Report 2 gets a parameter of type 'C' with length 10, the width of a pratica
                // code.
                db.Execute("INSERT INTO VWDReportParametri (P_REPORT, PARAMETRO, DESCRIZIONE, TIPO_ENTITA, COD_ENTITA, PUNTO_DI_VISTA, LIVELLO, VALORI_AMMESSI, VAL_DEFAULT, CELLA, TIPO, LUNGHEZZA)"
                    + " VALUES (2, 'RDBVBNUMPRATICA', 'Pratiche', '99', '', 'TOTPRT', 0, '', '', '', 'C', 10)");
                DORSARIOVariazione var = Variazione(db);
                DORSARIOPratica prt = Finished(db, var, "A", "AUTO");
                // After the first run there are six rows, so COUNTER > 6 selects only the rows the
                // reopening adds, provided counters start at 1 with no gaps.
                int rows = Convert.ToInt32(db.Value("SELECT COUNT(*) FROM VWAStatoProcessi"));

                prt.GetFase("VALID").Riapri("VALID", "OPERATORE");
                Assert.Equal("7", WaitFor(db, "SELECT STATO_PRATICA FROM VWAPRT", "7"));
                // Only the reopened phase's report ran again: to run, running, ended.
                Assert.Equal("2:0,2:1,2:2", WaitFor(db, "SELECT CAST(P_REPORT AS VARCHAR(5)) + ':' + CAST(STATO_PROCESSO AS VARCHAR(5)) FROM VWAStatoProcessi WHERE COUNTER > " + rows + " ORDER BY COUNTER", "2:0,2:1,2:2"));
                // A report run twice keeps the pratica number of its parameter.
                DORSARIOPraticaFase fase = prt.GetFase("VALID");
                DORSARIOPraticaReport rep = fase.GetReport(2);
                // The report is run twice on the same object so the second run sees the parameter
                // the first one set.
                var.EseguiReportBatch(prt, fase, rep, "OPERATORE", false);
                var.EseguiReportBatch(prt, fase, rep, "OPERATORE", false);
                Assert.Equal(prt.CodPratica, ((DORSARIOPraticaReportParam)rep.Parametri["RDBVBNUMPRATICA"]).ValParametro);
                // An open phase can't be reopened.
                db.Execute("INSERT INTO VWAStatoProcessi (BANCA, COD_PRATICA, P_REPORT, STATO_PROCESSO) VALUES (1, @P, 2, 0)", new System.Data.SqlClient.SqlParameter("@P", prt.CodPratica));
                // A fresh pratica is loaded so the inserted row is seen.
                Assert.Throws<DORSARIOApplicationException>(() => new DORSARIOPratica(var, 1, prt.CodPratica).GetFase("VALID").Riapri("VALID", "OPERATORE"));
            }
        }

        [Fact]
        public void NoModalityNoPratica()
        {
            using (TestDatabase db = new TestDatabase())
            {
                DORSARIOVariazione var = Variazione(db);
                // Without a default modality of the type no number is used.
                Assert.Throws<Exception>(() => var.NuovaPratica("1", "Prova", "C", "202612", Parametri, "OPERATORE"));
                // No row in VWANUMPRATICA means the failed creation consumed no number.
                Assert.Equal("0", db.Column("SELECT COUNT(*) FROM VWANUMPRATICA"));

                // With the sub-pratica module on, an unknown modality is refused before any row.
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "SOTTOPRATICA_CAMPO_UDV", "CAMPO_R2");
                Exception ex = Assert.Throws<Exception>(() => Variazione(db).NuovaPratica("1", "Prova", "A", "NOPE", "202612", Parametri, "OPERATORE"));
                Assert.Contains("Modalita non trovata: NOPE", ex.Message);
                Assert.Equal("0", db.Column("SELECT COUNT(*) FROM VWAPRT"));
            }
        }
    
        /// <summary>A VBIA area as the reporting engine hands it: a title row, a header row, then the entities.</summary>
        private static Dictionary<string, List<string[,]>> _Vbia(params string[] pEntities)
        {
            // Two extra rows are left null for the title and the header. For example, two entities
            // give a 4×5 table with the entities in rows 2 and 3.
            string[,] table = new string[pEntities.Length + 2, 5];
            for (int r = 0; r < pEntities.Length; r++)
                for (int c = 0; c < 5; c++)
                    table[r + 2, c] = new[] { "", "S", "01", "PTF", pEntities[r] }[c];
            return new Dictionary<string, List<string[,]>> { { "VBIA", new List<string[,]> { table } } };
        }

        [Fact]
        public void AReportWaitsUntilEveryEntityOfItsIterIsAuthorised()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // The first report is left to the user, so its data come from the caller.
                db.Execute("UPDATE VWDReport SET FLAG_MANUALE='S' WHERE P_REPORT=1");
                // CAPO is enabled only on P000000003, and REDVEN gives that entity a description.
                db.Execute("INSERT INTO VWDUSR (UID, PROFILO) VALUES ('CAPO', 'ADMIN'); INSERT INTO VWDABIL (UID, BANCA, TIPO_ENTITA, PUNTO_DI_VISTA, COD_ENTITA) VALUES ('CAPO', 1, '01', 'PTF', 'P000000003')"
                    + "; INSERT INTO REDVEN (BANCA, TIPO_ENTITA, COD_ENTITA, DESCRIZIONE_VAL_ENTITA) VALUES (1, '01', 'P000000003', 'Portafoglio tre')");
                DORSARIOVariazione var = Variazione(db);
                string cod = var.NuovaPratica("1", "Prova", "M", "MAN", "202612", Parametri, "OPERATORE").CodPratica;
                string tmp = db.Folder + "/RTXTempFiles/";

                // OPERATORE authorises the entity it may see; the other waits.
                Assert.True(var.SalvaDatiProcesso("1", cod, "1", "OPERATORE", new string[0], tmp, _Vbia("P000000001", "P000000003")));
                // Only P000000001 is marked S after OPERATORE saves; P000000003 stays null, hence
                // the ISNULL.
                Assert.Equal("P000000001:S,P000000003:", db.Column("SELECT COD_ENTITA + ':' + ISNULL(AUTORIZZATA, '') FROM VWAIter ORDER BY COD_ENTITA"));
                // State 4 is the pratica waiting on authorisation.
                Assert.Equal("4", db.Column("SELECT STATO_PRATICA FROM VWAPRT"));
                DORSARIOPraticaReport report = new DORSARIOPratica(var, 1, cod).GetFase("ISTR").GetReport(1);
                Assert.Equal(DORSARIOVariazione.StatiReport.DaAutorizzare, report.Stato);
                // What is left is for another user.
                Assert.Equal(DORSARIOPraticaIter.TypeAuthorized.AuthorizedForUser, new DORSARIOPraticaIter(var, report, "OPERATORE").AuthorizedState);
                // CAPO sees the report as authorised but not complete, since its own entity is
                // still open.
                Assert.Equal(DORSARIOPraticaIter.TypeAuthorized.AuthorizedNotComplete, new DORSARIOPraticaIter(var, report, "CAPO").AuthorizedState);

                // CAPO authorises the rest: the report ends and the next phase runs to the end.
                Assert.True(var.SalvaDatiProcesso("1", cod, "1", "CAPO", new string[0], tmp, _Vbia("P000000001", "P000000003")));
                // Both entities are now marked S, so ISNULL is no longer needed.
                Assert.Equal("P000000001:S,P000000003:S", db.Column("SELECT COD_ENTITA + ':' + AUTORIZZATA FROM VWAIter ORDER BY COD_ENTITA"));
                Assert.Equal("7", WaitFor(db, "SELECT STATO_PRATICA FROM VWAPRT", "7"));
            }
        }

        [Fact]
        public void AReportAlreadyRunningIsNotStartedAgain()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // Every report is made manual so nothing starts by itself and the state set below
                // is the only one.
                db.Execute("UPDATE VWDReport SET FLAG_MANUALE='S'");
                DORSARIOVariazione var = Variazione(db);
                DORSARIOPratica prt = var.NuovaPratica("1", "Prova", "M", "MAN", "202612", Parametri, "OPERATORE");
                DORSARIOPraticaFase fase = prt.GetFase("ISTR");
                // Report 1 is marked InEsecuzione directly, as if a run were already under way.
                var.AggiornaStatoReport("1", prt.CodPratica, "1", DORSARIOVariazione.StatiReport.InEsecuzione, "OPERATORE", true, false);

                DORSARIOApplicationException ex = Assert.Throws<DORSARIOApplicationException>(
                    () => var.EseguiReportBatch(prt, fase, new DORSARIOPratica(var, 1, prt.CodPratica).GetFase("ISTR").GetReport(1), "OPERATORE", true));
                // Code 2 means the report is already running.
                Assert.Equal(2, ex.Code);
            }
        }
    
        [Fact]
        public void ASubPraticaIsActivatedAndRunsItsPhase()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // With the module on, a sub-pratica is attached to pratiche of modality 1.
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "SOTTOPRATICA_CAMPO_UDV", "CAMPO_R2");
                // Phase 4 SPVAL is added with its single automatic report 4 and linked to modality
                // 1 as a sub-pratica phase.
                db.Execute("INSERT INTO VWDFasi (P_FASE, FASE, DESCRIZIONE) VALUES (4, 'SPVAL', 'Validazione sottopratica');"
                    + "INSERT INTO VWDReport (P_REPORT, TIPO_REPORT, NOME_REPORT, TIPOLOGIA, DESCRIZIONE, FLAG_MANUALE, NUM_BUDGET) VALUES (4, 'U', 'VALIDASP', 'P', 'Validazione sottopratica', 'N', '1');"
                    + "INSERT INTO VWDFasiReport (P_FASE, P_REPORT, PROGRESSIVO) VALUES (4, 4, 1);"
                    + "INSERT INTO VWDModalitaFasiSottoPratica (P_MODALITA, P_FASE, PROGRESSIVO) VALUES (1, 4, 1)");
                DORSARIOVariazione var = Variazione(db);
                DORSARIOPratica prt = Finished(db, var, "A", "AUTO");
                Assert.Equal(new ArrayList { "SPVAL" }, var.getFasiSottopratica(1, prt.CodPratica));
                // The expected "1:2:7" reads as sub-pratica 1, sub-pratica state 2 and pratica
                // state 7.
                Assert.Equal("1:2:7", db.Column("SELECT CAST(SOTTOPRATICA AS VARCHAR(2)) + ':' + STATO_SOTTOPRATICA + ':' + STATO_PRATICA FROM VWAPRT"));

                // The activation copies the sub-pratica's phase into the pratica and runs it.
                Assert.True(var.AttivaSottoPratica(prt, "OPERATORE"));
                // Activation appends SPVAL after the pratica's two phases.
                Assert.Equal("ISTR,VALID,SPVAL", db.Column("SELECT FASE FROM VWAPRA ORDER BY PROGRESSIVO"));
                // Only report 4 is filtered, so the earlier run's rows do not enter the
                // comparison.
                Assert.Equal("4:0,4:1,4:2", WaitFor(db, "SELECT CAST(P_REPORT AS VARCHAR(5)) + ':' + CAST(STATO_PROCESSO AS VARCHAR(5)) FROM VWAStatoProcessi WHERE P_REPORT=4 ORDER BY COUNTER", "4:0,4:1,4:2"));
                Assert.Equal("7", WaitFor(db, "SELECT STATO_PRATICA FROM VWAPRT", "7"));
            }
        }
    }
}
