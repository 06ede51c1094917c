/*
 * These tests drive DORSARIOProcFileWorker over input text files. Data rows sharing a progressive
 * form one group, and each group becomes an automatic pratica. Command rows such as PrtIT, PrtAU,
 * PrtKO, PrtRp, PrtRf, PrtRR, PrtSP and PrtRs act on pratiche that already exist. Run writes the
 * lines to a file, builds the worker on the database's bag with a parameter string, records its
 * Message, Done, Canceled and Error notifications and calls Elabora. The assertions then read the
 * database and the side files left next to the input (_msgElab, _recordScartati, .spy), the Log
 * folder and any captured mail. Options and configuration rows written before a run change the
 * gate, the serialisation and the lookups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DORSARIOFileUtility;
using DORSARIOLogger;
using NorbeNix.DORSARIONetService01.Poller;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    /// <summary>The automatic variations worker run on input files as the start runs it.</summary>
    public class PollerTests
    {
        /// <summary>The worker parameters of App.config; field 11 the pratiche at once, 15 the period length, 16 onlyProcesses.</summary>
        const string Parametri = "01;02;03;PTFCED;PTFRIC;SEGCED;SEGRIC;UOCED;UORIC;NDG;OPERATORE;2;TPFCED;TPFRIC;04;6;N;Variazione multi NDG;N;S";

        /// <summary>A data row of bank 1, modality AUTO, with a portfolio cedente and ricevente, fields padded to their widths.</summary>
        static string Riga(string pProgr, string pNdg, string pPtfCed, string pPtfRic, string pPeriodo = "202612")
        {
            // The values line up with the widths: bank 5, progressive 4, NDG 16, the period's own
            // length, modality 10, PTF cedente 10, then blanks of 5 and 10, PTF ricevente 10, and
            // four blank fields. With a six-character period the row is
            // 5+4+16+6+10+10+5+10+10+5+10+10+10 = 111 characters. PadRight only pads, so an empty
            // NDG becomes 16 spaces.
            string[] f = { "00001", pProgr, pNdg, pPeriodo, "AUTO", pPtfCed, "", "", pPtfRic, "", "", "", "" };
            int[] w = { 5, 4, 16, pPeriodo.Length, 10, 10, 5, 10, 10, 5, 10, 10, 10 };
            return string.Concat(f.Select((v, i) => v.PadRight(w[i])));
        }

        /// <summary>
        /// Writes the lines to &lt;folder&gt;/variazioni.txt and runs a worker on it as the start does, on
        /// the same bag, log and parameters; the messages it fired, and how it ended.
        /// </summary>
        static List<string> Run(TestDatabase pDb, string pParametri, IFileUtility pFileUtility, Action<DORSARIOProcFileWorker, string> pOnMessage, string[] pLines)
        {
            string file = Path.Combine(pDb.Folder, "variazioni.txt");
            File.WriteAllLines(file, pLines);
            // The constructor with an IFileUtility is used only when one is given. The
            // remote-store test passes a FileNavigationUtility through it.
            DORSARIOProcFileWorker worker = pFileUtility == null
                ? new DORSARIOProcFileWorker(file, pDb.Bag(), new DORSARIODiaWriter(pDb.Folder), new StringBuilder(pParametri))
                : new DORSARIOProcFileWorker(file, pDb.Bag(), new DORSARIODiaWriter(pDb.Folder), new StringBuilder(pParametri), pFileUtility);
            List<string> messages = new List<string>();
            // A message is added to the list under the lock before the callback runs. So when a
            // callback throws, as in APraticaWhoseCreationMessageFailsIsStillWaitedFor, the
            // message has already been recorded.
            worker.Message += (s, e) => { lock (messages) messages.Add(e.Message); pOnMessage?.Invoke(worker, e.Message); };
            worker.Done += (s, e) => messages.Add("DONE");
            worker.Canceled += (s, e) => messages.Add("CANCELED");
            worker.Error += (s, e) => messages.Add("ERROR " + e.ThreadError);
            // Elabora is called directly, and the list is returned when it comes back. Tests read
            // the run's outcome from the last entry: DONE, CANCELED or an ERROR line.
            worker.Elabora();
            return messages;
        }

        static List<string> Run(TestDatabase pDb, params string[] pLines)
        {
            return Run(pDb, Parametri, null, null, pLines);
        }

        static string Output(TestDatabase pDb, string pFile)
        {
            return File.ReadAllText(Path.Combine(pDb.Folder, pFile));
        }

        /// <summary>Parameters with one pratica at once and onlyProcesses pSolo ("S": the gate follows the processes, else the states).</summary>
        static string UnaAllaVolta(string pSolo)
        {
            // ";OPERATORE;2;" sets field 11 to 1, and ";6;N;" replaces field 16 with pSolo.
            // Including the neighbours keeps each Replace from hitting other fields.
            return Parametri.Replace(";OPERATORE;2;", ";OPERATORE;1;").Replace(";6;N;", ";6;" + pSolo + ";");
        }

        /// <summary>Creates an automatic pratica of bank 1 from portfolio 1 to 2 for customer 1 per period, each on its own variazione as the Controller does, and waits for the states.</summary>
        static void NuovePratiche(TestDatabase pDb, string pAttese, params string[] pPeriodi)
        {
            // Each pratica gets a fresh DORSARIOVariazione. WaitFor then polls until the states of
            // all pratiche, ordered by code and joined with commas, equal pAttese, for example
            // "7,7".
            foreach (string periodo in pPeriodi)
                new DORSARIOVariazione(pDb.Bag(), null, new DORSARIODiaWriter(pDb.Folder)).NuovaPratica("1", "Prova", "A", "AUTO", periodo, new Hashtable { { "PTFCED", "P000000001\u0002Uno" }, { "PTFRIC", "P000000002\u0002Due" }, { "NDG", "0000000000000001\u0002ROSSI" } }, "OPERATORE");
            Assert.Equal(pAttese, WorkflowTests.WaitFor(pDb, "SELECT STATO_PRATICA FROM VWAPRT ORDER BY COD_PRATICA", pAttese));
        }

        [Fact]
        public void GoodGroupsBecomePraticheWithTheirLogConfigurationDumpAndMail()
        {
            using (TestDatabase db = new TestDatabase())
            using (SmtpStandIn.SmtpSink sink = new SmtpStandIn.SmtpSink("127.0.0.1", 0, Path.Combine(db.Folder, "mail")))
            {
                // The sink listens on loopback port 0, so the actual port is read back from
                // sink.Port. Mails land as files in the mail folder for the assertions below.
                db.Config("SMTP_HOST_SERVER", "127.0.0.1:" + sink.Port);
                db.Config("SMTP_CREDENTIAL", "variazioni;variazioni");
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "SERIALIZE_FIRST_PRT", "S");

                string marker = Path.Combine(db.Folder, "Sospensione", "Variazioni.sosp"), sospesoDa = null;
                // When the creation message arrives, the callback reads the first line of the
                // suspension marker. The assertions later show that it holds the parameters' user,
                // OPERATORE. Of the three rows, 0001 is a group of one NDG, and the two 0002 rows
                // with different NDGs form one multi-NDG group whose cedente is P000000002.
                List<string> messages = Run(db, Parametri, null, (w, m) => { if (m.Contains("Creata pratica")) sospesoDa = File.ReadAllLines(marker)[0]; }, new[] {
                    Riga("0001", "0000000000000001", "P000000001", "P000000002"),
                    Riga("0002", "0000000000000002", "P000000002", "P000000001"),
                    Riga("0002", "0000000000000003", "P000000002", "P000000001") });

                Assert.Equal("DONE", messages.Last());
                // One pratica per group, run to the end: one NDG gives "P.A.<ndg>", more the multi-NDG description.
                Assert.Equal("P.A.0000000000000001:7,Variazione multi NDG:7", db.Column("SELECT DESCRIZIONE + ':' + STATO_PRATICA FROM VWAPRT ORDER BY DESCRIZIONE"));
                string multi = db.Column("SELECT COD_PRATICA FROM VWAPRT WHERE DESCRIZIONE = 'Variazione multi NDG'");
                Assert.Equal("0000000000000002,0000000000000003", db.Column("SELECT NDG FROM VWARepParNDG WHERE COD_PRATICA = '" + multi + "' ORDER BY NDG"));
                Assert.Equal("P000000002", db.Column("SELECT VAL_PARAMETRO FROM VWAReportParametri WHERE COD_PRATICA = '" + multi + "' AND PARAMETRO = 'PTFCED'"));
                // SERIALIZE_FIRST_PRT: the second pratica starts only once the first is over.
                Assert.Equal("0000000001", db.Column("SELECT DISTINCT COD_PRATICA FROM VWAStatoProcessi WHERE COUNTER <= (SELECT MAX(COUNTER) FROM VWAStatoProcessi WHERE COD_PRATICA = '0000000001')"));

                string log = Output(db, "variazioni.txt_msgElab");
                Assert.Contains("# Trattamento di: " + Path.Combine(db.Folder, "variazioni.txt"), log);
                Assert.Contains("# Creata pratica n. : 0000000001 per Banca : 1 Progr. File: 0001", log);
                Assert.Contains("# Creata pratica n. : 0000000002 per Banca : 1 Progr. File: 0002", log);
                // The discard file is written even when no row is discarded.
                Assert.Equal("", Output(db, "variazioni.txt_recordScartati"));
                Assert.Contains(messages, m => m.EndsWith(" - Fine trattamento del file - "));
                // The Controller's configuration dump; the suspension held by the batch user while the pratiche were made, then released.
                Assert.Contains("SERIALIZE_FIRST_PRT\t=\tS", File.ReadAllText(Directory.GetFiles(Path.Combine(db.Folder, "Log"), "*.Log").Single()));
                Assert.Equal("OPERATORE", sospesoDa);
                Assert.False(File.Exists(marker));

                // The counters in the mail are padded to six digits: 3 rows read and 2 pratiche
                // created. The subject carries today's date as dd/MM/yyyy.
                string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(db.Folder, "mail")).Single());
                Assert.Contains("To: budget@localhost", mail);
                Assert.Contains("Subject: Elaborazione pratiche automatiche Variazioni di budget del: " + DateTime.Now.ToString("dd/MM/yyyy"), mail);
                Assert.Contains("Totale record letti da file......: 000003", mail);
                Assert.Contains("Totale pratiche create...........: 000002", mail);
                Assert.Contains("filename=variazioni.txt_msgElab", mail);
            }
        }

        [Fact]
        public void ABadRowLosesItsGroupWithTheReason()
        {
            using (TestDatabase db = new TestDatabase())
            {
                string noNdg = Riga("0001", "", "P000000001", "P000000002");
                string noRic = Riga("0002", "0000000000000001", "P000000001", "");
                string oneSide = Riga("0003", "0000000000000001", "P000000001", "P000000009");
                string unknownNdg = Riga("0005", "0000000000000099", "P000000001", "P000000002");
                List<string> messages = Run(db,
                    noNdg,
                    "PrtIT;1;0000000001;P000000001;OPERATORE",
                    "PrtIT;1;0000000002;P000000002;RDBAUTOMATICO",
                    noRic,
                    oneSide,
                    Riga("0004", "0000000000000002", "P000000001", "P000000001"),
                    unknownNdg);

                Assert.Equal("DONE", messages.Last());
                // Equal cedente and ricevente codes: the one entity found serves both sides.
                Assert.Equal("P.A.0000000000000002", db.Column("SELECT DESCRIZIONE FROM VWAPRT"));
                Assert.Equal("PTFCED=P000000001,PTFRIC=P000000001", db.Column("SELECT PARAMETRO + '=' + VAL_PARAMETRO FROM VWAReportParametri WHERE PARAMETRO LIKE 'PTF%' ORDER BY PARAMETRO"));

                string log = Output(db, "variazioni.txt_msgElab");
                Assert.Contains("# - Errore a riga: 1 su input file: " + Path.Combine(db.Folder, "variazioni.txt") + " -  Il pool con progressivo: 0001 viene perso. Motivo dello scarto: Campo [NDG] mancante", log);
                Assert.Contains("# - Errore a riga: 3. Manca la seconda riga di specifiche per la pratica...", log);
                Assert.Contains("Il pool con progressivo: 0002 viene perso. Motivo dello scarto: Campo [PTF Cedente] non congruente con [PFT Ricevente]", log);
                Assert.Contains("# Il pool con progressivo: 0003 viene perso. Entità ricevente non censita in REDVEN. Codice entità: P000000009", log);
                Assert.Contains("# NDG del pool in trattamento non censiti in REAGDG. Progressivo: 0005 Il pool viene perso", log);
                // The discard file holds only the rejected data rows, in input order. The PrtIT
                // rows are not copied there.
                Assert.Equal(new[] { noNdg, noRic, oneSide, unknownNdg }, File.ReadAllLines(Path.Combine(db.Folder, "variazioni.txt_recordScartati")));
            }
        }

        [Fact]
        public void TheEightCharacterPeriodLayoutKeepsTheFirstSixOfThePeriod()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // Field 15 becomes 8, so the worker reads an eight-character period. The pratica's
                // PERIODO_RIF keeps only the first six characters.
                List<string> messages = Run(db, Parametri.Replace(";04;6;", ";04;8;"), null, null,
                    new[] { Riga("0001", "0000000000000001", "P000000001", "P000000002", "20261231") });

                Assert.Equal("DONE", messages.Last());
                Assert.Equal("202612:P.A.0000000000000001", db.Column("SELECT PERIODO_RIF + ':' + DESCRIZIONE FROM VWAPRT"));
                Assert.Equal("PTFCED=P000000001,PTFRIC=P000000002", db.Column("SELECT PARAMETRO + '=' + VAL_PARAMETRO FROM VWAReportParametri WHERE PARAMETRO LIKE 'PTF%' ORDER BY PARAMETRO"));
            }
        }

        [Fact]
        public void GroupsOfMoreThan500NdgsAreLookedUpThroughATempTableOfTheirOwn()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // Two files run at the same time, each with a group of 501 NDGs of its own.
                List<string>[] files = { new List<string>(), new List<string>() };
                using (DORSARIODataManager.DORSARIOConnection cn = new DORSARIODataManager.DORSARIOConnection(db.ConnString))
                    for (int i = 1; i <= 1002; i++)
                    {
                        // The NDGs are the sixteen-digit numbers 1000000000000001 to
                        // 1000000000001002. Integer division (i - 1) / 501 sends i = 1..501 to
                        // file 0 and i = 502..1002 to file 1, so each file holds one group of 501
                        // under progressive 0001.
                        string ndg = (1000000000000000L + i).ToString();
                        cn.ExecuteSql("INSERT INTO REAGDG (BANCA, NDG, INTESTAZIONE) VALUES (1, @NDG, @NOME)",
                            new System.Data.SqlClient.SqlParameter("@NDG", ndg), new System.Data.SqlClient.SqlParameter("@NOME", "CLIENTE " + i));
                        files[(i - 1) / 501].Add(Riga("0001", ndg, "P000000001", "P000000002"));
                    }

                DORSARIODiaWriter log = new DORSARIODiaWriter(db.Folder);
                string[] last = new string[2];
                // f is the lambda parameter of Select, so each thread captures its own index. Both
                // workers share the one log writer and the database.
                System.Threading.Thread[] runs = Enumerable.Range(0, 2).Select(f => new System.Threading.Thread(() =>
                {
                    string file = Path.Combine(db.Folder, "variazioni" + f + ".txt");
                    File.WriteAllLines(file, files[f]);
                    DORSARIOProcFileWorker worker = new DORSARIOProcFileWorker(file, db.Bag(), log, new StringBuilder(Parametri));
                    worker.Message += (s, e) => last[f] = e.Message;
                    worker.Done += (s, e) => last[f] = "DONE";
                    worker.Elabora();
                })).ToArray();
                foreach (System.Threading.Thread run in runs) run.Start();
                foreach (System.Threading.Thread run in runs) run.Join();

                Assert.Equal(new[] { "DONE", "DONE" }, last);
                Assert.Equal("Variazione multi NDG,Variazione multi NDG", db.Column("SELECT DESCRIZIONE FROM VWAPRT"));
                // Grouped by pratica, each pratica has 501 NDGs. The lowest NDGs, ...0001 and
                // ...0502, show that the two files' groups were not mixed.
                Assert.Equal("501:1000000000000001,501:1000000000000502", db.Column("SELECT CAST(COUNT(*) AS VARCHAR(10)) + ':' + MIN(NDG) FROM VWARepParNDG GROUP BY COD_PRATICA ORDER BY 1"));
                using (DORSARIODataManager.DORSARIOConnection cn = new DORSARIODataManager.DORSARIOConnection(db.ConnString))
                    Assert.False(cn.ExistTable("##NDGLIST"));
            }
        }

        [Fact]
        public void APraticaWhoseCreationMessageFailsIsStillWaitedFor()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // The callback throws IOException on the creation message. The run still ends with
                // DONE, and the pratica is still waited for until state 7.
                List<string> messages = Run(db, Parametri, null, (w, m) => { if (m.Contains("Creata pratica")) throw new IOException("console"); },
                    new[] { Riga("0001", "0000000000000001", "P000000001", "P000000002") });

                Assert.Equal("DONE", messages.Last());
                Assert.Equal("7", db.Column("SELECT STATO_PRATICA FROM VWAPRT"));
            }
        }

        [Fact]
        public void RestartRowsRunThePhasesAgainOneAtATimeFollowingTheProcesses()
        {
            using (TestDatabase db = new TestDatabase())
            {
                NuovePratiche(db, "7,7", "202612", "202612");
                // The highest process counter before the run is the baseline for picking out the
                // processes the restart rows launch.
                string before = db.Column("SELECT CAST(MAX(COUNTER) AS VARCHAR(10)) FROM VWAStatoProcessi");

                // UnaAllaVolta("S") gives one pratica at a time, with the gate following the
                // processes. PrtKO and PrtRp take only bank and code, PrtRf adds the phase VALID,
                // and PrtRR adds the phase and a report number.
                List<string> messages = Run(db, UnaAllaVolta("S"), null, null, new[] {
                    "PrtKO;1;0000000001", "PrtRp;1;0000000002", "PrtRf;1;0000000001;VALID", "PrtRR;1;0000000002;VALID;2" });

                Assert.Equal("DONE", messages.Last());
                Assert.Contains(messages, m => m.EndsWith("\u00a7 Risottomessa pratica : 0000000001 Da fase: -ISTR- per Banca : 1"));
                Assert.Contains(messages, m => m.EndsWith("\u00a7 Ripristino ultima fase per pratica : 0000000002 Da fase: -VALID- per Banca : 1"));
                Assert.Contains(messages, m => m.EndsWith("\u00a7 Reinizializzazione fase per pratica : 0000000001 Da fase: -VALID- per Banca : 1"));
                Assert.Contains(messages, m => m.EndsWith("\u00a7 Riesecuzione report per pratica : 0000000002 Da fase: -VALID- per Banca : 1"));
                // PrtKO ran both phases of 1 again, PrtRp, PrtRf and PrtRR the last one.
                Assert.Equal("0000000001:1,0000000001:2,0000000002:2", WorkflowTests.WaitFor(db,
                    "SELECT DISTINCT COD_PRATICA + ':' + CAST(P_REPORT AS VARCHAR(5)) FROM VWAStatoProcessi WHERE COUNTER > " + before + " ORDER BY 1", "0000000001:1,0000000001:2,0000000002:2"));
                Assert.Equal("7,7", WorkflowTests.WaitFor(db, "SELECT STATO_PRATICA FROM VWAPRT ORDER BY COD_PRATICA", "7,7"));
            }
        }

        [Fact]
        public void AuthorisationRowsAuthoriseTheIterAndEndTheReportFollowingTheStates()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // The iter the calculation leaves for its report: the pratiche stop to be authorised.
                foreach (string iter in new[] { "0000000001;P000000001", "0000000002;P000000001", "0000000002;P000000002" })
                    db.Execute("INSERT INTO VWAIter (BANCA, COD_PRATICA, P_REPORT, TIPO_ENTITA, PUNTO_DI_VISTA, COD_ENTITA, AUTORIZZATA) VALUES (1, @PRT, 1, '01', 'PTF', @ENT, 'N')",
                        new System.Data.SqlClient.SqlParameter("@PRT", iter.Split(';')[0]), new System.Data.SqlClient.SqlParameter("@ENT", iter.Split(';')[1]));
                NuovePratiche(db, "4,4", "202612", "202612");

                // A pair whose second row has no user is refused, and says so.
                Assert.Contains(Run(db, "PrtIT;1;0000000002;P000000001;OPERATORE", "PrtIT;1;0000000002;P000000002"),
                    m => m.EndsWith("\u00a7 Autorizzazione automatica non ammessa per pratica: 0000000002 - per Banca : 1"));

                // With the gate following the states, PrtAU with an empty trailing field
                // authorises pratica 1's iter row and leaves UID empty. Each row of the PrtIT pair
                // authorises its own entity of pratica 2 and stores its user as UID.
                List<string> messages = Run(db, UnaAllaVolta("N"), null, null, new[] {
                    "PrtAU;1;0000000001;", "PrtIT;1;0000000002;P000000001;OPERATORE", "PrtIT;1;0000000002;P000000002;RDBAUTOMATICO" });

                Assert.Equal("DONE", messages.Last());
                Assert.Contains(messages, m => m.EndsWith("\u00a7 Autorizzazione automatica pratica : 0000000001 - per Banca : 1"));
                Assert.Contains(messages, m => m.EndsWith("\u00a7 Autorizzazione automatica pratica : 0000000002 - per Banca : 1"));
                Assert.Equal("0000000001:P000000001:S:,0000000002:P000000001:S:OPERATORE,0000000002:P000000002:S:RDBAUTOMATICO",
                    db.Column("SELECT COD_PRATICA + ':' + COD_ENTITA + ':' + AUTORIZZATA + ':' + ISNULL(UID, '') FROM VWAIter ORDER BY COD_PRATICA, COD_ENTITA"));
                Assert.Equal("7,7", WorkflowTests.WaitFor(db, "SELECT STATO_PRATICA FROM VWAPRT ORDER BY COD_PRATICA", "7,7"));
            }
        }

        [Fact]
        public void SubPraticaRowsActivateTheSubPraticaPhaseAndReinitialiseIt()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // The sub-pratica module, and a sub-pratica phase SOTTO of modality AUTO with a process report of its own.
                db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "SOTTOPRATICA_CAMPO_UDV", "CAMPO_R2");
                // Phase 5 SOTTO, report 5 SOTTOCALC and their link are defined first. The
                // sub-pratica phase of modality 1 and the ADMIN profile's right to the report
                // follow.
                db.Execute("INSERT INTO VWDFasi (P_FASE, FASE, DESCRIZIONE) VALUES (5, 'SOTTO', 'Sottopratica')");
                db.Execute("INSERT INTO VWDReport (P_REPORT, TIPO_REPORT, NOME_REPORT, TIPOLOGIA, DESCRIZIONE, FLAG_MANUALE, NUM_BUDGET) VALUES (5, 'U', 'SOTTOCALC', 'P', 'Calcolo della sottopratica', 'N', '1')");
                db.Execute("INSERT INTO VWDFasiReport (P_FASE, P_REPORT, PROGRESSIVO) VALUES (5, 5, 1)");
                db.Execute("INSERT INTO VWDModalitaFasiSottoPratica (P_MODALITA, P_FASE, PROGRESSIVO) VALUES (1, 5, 1)");
                db.Execute("INSERT INTO VWRELR (PROFILO, TIPO_REPORT, NOME_REPORT) VALUES ('ADMIN', 'U', 'SOTTOCALC')");
                // The two pratiche have different periods, so the second PrtSP row can pick
                // pratica 2 by its period, 202701, instead of a code.
                NuovePratiche(db, "7,7", "202612", "202701");

                // PrtSP activates SOTTO on pratica 1 by code and on pratica 2 by period. PrtRs
                // reinitialises pratica 1's SOTTO phase.
                List<string> messages = Run(db, UnaAllaVolta("S"), null, null, new[] { "PrtSP;1;0000000001", "PrtSP;1;202701", "PrtRs;1;0000000001" });

                Assert.Equal("DONE", messages.Last());
                Assert.Contains(messages, m => m.EndsWith("\u00a7 Trattamento sottopratica per pratica :  0000000001 - per Banca : 1"));
                Assert.Contains(messages, m => m.EndsWith("\u00a7 Trattamento sottopratica per pratica :  0000000002 - per Banca : 1"));
                Assert.Contains(messages, m => m.EndsWith("\u00a7 Reinizializzazione fase per pratica : 0000000001 Da fase: -SOTTO- per Banca : 1"));
                Assert.Equal("0000000001,0000000002", db.Column("SELECT COD_PRATICA FROM VWAPRA WHERE FASE = 'SOTTO' ORDER BY COD_PRATICA"));
                Assert.Equal("0000000001,0000000002", WorkflowTests.WaitFor(db, "SELECT COD_PRATICA FROM VWAStatoProcessi WHERE P_REPORT = 5 AND STATO_PROCESSO = 2 ORDER BY COD_PRATICA", "0000000001,0000000002"));
                Assert.Equal("7,7", WorkflowTests.WaitFor(db, "SELECT STATO_PRATICA FROM VWAPRT ORDER BY COD_PRATICA", "7,7"));

                // With no saved type, activating the sub-pratica again keeps the type.
                db.Execute("UPDATE VWAPRT SET TIPOLOGIA_PRATICA = '' WHERE COD_PRATICA = '0000000001'");
                DORSARIOVariazione var = new DORSARIOVariazione(db.Bag(), null, new DORSARIODiaWriter(db.Folder));
                Assert.True(var.AttivaSottoPratica(new DORSARIOPratica(var, 1, "0000000001"), "OPERATORE"));
                Assert.Equal("M", db.Column("SELECT TIPOLOGIA FROM VWAPRT WHERE COD_PRATICA = '0000000001'"));
            }
        }

        [Fact]
        public void ACancelledRunFromTheRemoteStoreUploadsItsFilesAndTheLinesRead()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // The store: the input and the service's templates; the local copies go to LocalFSServicePath.
                string local = Path.Combine(db.Folder, "local");
                // LocalFSServicePath is where the worker copies files from the store. The template
                // placed under db.Folder/Template should reappear under local/Template.
                db.Config("LocalFSServicePath", local);
                Directory.CreateDirectory(Path.Combine(db.Folder, "Template"));
                File.WriteAllText(Path.Combine(db.Folder, "Template", "modello.xls"), "modello");
                string bad = Riga("0002", "0000000000000001", "P000000001", "");

                List<string> messages = Run(db, Parametri, new FileNavigationUtility(), (w, m) => { if (m.Contains("Errore a riga: 2 ")) w.Cancel(); },
                    new[] { Riga("0001", "0000000000000001", "P000000001", "P000000002"), bad, Riga("0003", "0000000000000002", "P000000001", "P000000002") });

                Assert.Equal("CANCELED", messages.Last());
                Assert.EndsWith("\u00a7  Processo interrotto a riga: 00002", messages[messages.Count - 2]);
                Assert.Equal("00002", Output(db, "variazioni.txt.spy").Trim());
                // The group closed before the cancel is created; the configuration dump is uploaded to the store.
                Assert.Equal("P.A.0000000000000001:7", db.Column("SELECT DESCRIZIONE + ':' + STATO_PRATICA FROM VWAPRT"));
                Assert.Contains("USER_AUTO", File.ReadAllText(Directory.GetFiles(Path.Combine(db.Folder, "Log"), "*.Log").Single()));
                string log = Output(db, "variazioni.txt_msgElab");
                Assert.Contains("# Creata pratica n. : 0000000001 per Banca : 1 Progr. File: 0001", log);
                Assert.Contains("Motivo dello scarto: Campo [PTF Cedente] non congruente con [PFT Ricevente]", log);
                Assert.Equal(new[] { bad }, File.ReadAllLines(Path.Combine(db.Folder, "variazioni.txt_recordScartati")));
                Assert.Equal("modello", File.ReadAllText(Path.Combine(local, "Template", "modello.xls")));
            }
        }
    }
}
