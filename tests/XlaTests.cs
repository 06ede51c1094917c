using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    /// <summary>
    /// The Excel add-in's requests, sent as the add-in writes them and handled as the web front end
    /// does: the XML becomes a DORSARIOBufferVar, DORSARIOVariazione serves it, the answer is the
    /// buffer's *AsBuffer string. The pratica is a manual one of modality SCHEDA (phase INPUT with
    /// the sheet report 3, then VALID); its user's session is the UID of the add-in configuration.
    /// </summary>
    public class XlaTests
    {
        private sealed class Xla : IDisposable
        {
            public readonly TestDatabase Db = new TestDatabase();
            public readonly DORSARIOVariazione Var;
            public readonly DORSARIOPratica Pratica;
            public readonly string Sid;

            public Xla(string pTipologia = "M")
            {
                Directory.CreateDirectory(Path.Combine(Db.Folder, "XLA"));
                Db.Config("WEBSERVICESPATH", "http://127.0.0.1/DORSARIO/");
                Db.Config("WEBSERVICESHOST", "127.0.0.1");
                Db.Config("FSXLACLIENTPATH", @"C:\DORSARIO\XLA\");
                Db.Config("XLANAMEVAR", "DORSARIOVar.xla");
                Db.Config("LOCK_FEED", "N");
                Db.Config("LOG_FOLDER", Db.Folder);
                Db.Config("LOG_ERROR_PATH_VAR", Db.Folder);
                // The catalogue's attachments of bank 1: one of the sheet report 3, one of the modality SCHEDA.
                Db.Execute("INSERT INTO VWDAllegati (P_ALLEGATO, PATH, DESCRIZIONE) VALUES (1, 'Allegati/scheda.pdf', 'Istruzioni'), (2, 'Allegati/norme.pdf', 'Norme'); "
                    + "INSERT INTO VWDFRMAllegati (P_ALLEGATO, TIPOLOGIA, P_TIPOLOGIA) VALUES (1, 'R', 3), (2, 'M', 3); INSERT INTO VWDAllegatiBanche (P_ALLEGATO, BANCA) VALUES (1, 1), (2, 1)");
                Var = new DORSARIOVariazione(Db.Bag(), null, new DORSARIOLogger.DORSARIODiaWriter(Db.Folder));
                Pratica = Var.NuovaPratica("1", "Scheda", pTipologia, "SCHEDA", "202612", new Hashtable { { "PTFCED", "P000000001\u0002Uno" } }, "OPERATORE");
                Sid = Session("OPERATORE");
            }

            /// <summary>A request of the add-in on the pratica: HEAD with the session, CTRL and DATA as given.</summary>
            public DORSARIOBufferVar Request(string pFunzione, string pCtrl, string pData = "", string pSid = null, string pFase = "INPUT")
            {
                return new DORSARIOBufferVar(Db.Bag(), "<XLA><HEAD SID=\"" + (pSid ?? Sid) + "\" CB=\"1\" FN=\"" + pFunzione + "\" SC=\"" + Pratica.CodPratica
                    + "\" FC=\"" + pFase + "\"/><CTRL " + pCtrl + "/>" + (pData == "" ? "" : "<DATA " + pData + "/>") + "</XLA>");
            }

            /// <summary>The states the reports went through, "report:state" in order, once they are the expected ones (or after 20 seconds).</summary>
            public string States(string pExpected)
            {
                return WorkflowTests.WaitFor(Db, "SELECT CAST(P_REPORT AS VARCHAR(5)) + ':' + CAST(STATO_PROCESSO AS VARCHAR(5)) FROM VWAStatoProcessi ORDER BY COUNTER", pExpected);
            }

            /// <summary>The session of the user, as the add-in gets it: the UID of its configuration.</summary>
            public string Session(string pUser)
            {
                return ConfigValue(new RDBXLAProperty(Db.Bag(), Pratica, pUser).GetConfigAsBuffer(Pratica.GetFase(), "M"), "UID");
            }

            public void Dispose()
            {
                Var.Dispose();
                Db.Dispose();
            }
        }

        internal static string ConfigValue(string pConfig, string pKey)
        {
            return pConfig.Split(new[] { Environment.NewLine }, StringSplitOptions.None).First(l => l.StartsWith(pKey + "=")).Substring(pKey.Length + 1);
        }

        [Fact]
        public void ListReportsListParametersStatiAndListAllegatiDescribeThePratica()
        {
            using (Xla x = new Xla())
            {
                DORSARIOBufferVar request = x.Request("LISTREPORTS", "FASE=\"INPUT\"");
                x.Var.ListReports(request);
                Assert.Equal("E;USCHEDA;Scheda di variazione;http://127.0.0.1/DORSARIO/TEMPLATE/SCHEDA.reU.v;3", request.ListReportsAsBuffer);

                request = x.Request("LISTPARAMETERS", "FASE=\"INPUT\" IR=\"3\"");
                x.Var.ListParameters(request);
                Assert.Equal("3|PTFCED;Portafoglio cedente;01;PTF;;0;P000000001;Uno", request.ListParametersAsBuffer);

                request = x.Request("STATI", "FASE=\"INPUT\"");
                x.Var.Stati(request);
                Assert.Equal("0000000001;0|INPUT;0|3;0|", request.StatiAsBuffer);

                request = x.Request("LISTALLEGATI", "FASE=\"INPUT\" IR=\"3\"");
                x.Var.ListAllegati(request);
                Assert.Equal("R_2;Allegati/scheda.pdf;Istruzioni", Allegati(request));
                request = x.Request("LISTALLEGATI", "");
                x.Var.ListAllegati(request);
                Assert.Equal("P_1;Allegati/norme.pdf;Norme", Allegati(request));
                request = x.Request("LISTALLEGATI", "FASE=\"VALID\" IR=\"2\"");
                x.Var.ListAllegati(request);
                Assert.Empty(request.Allegati);
            }
        }

        private static string Allegati(DORSARIOBufferVar pRequest)
        {
            return string.Join(",", pRequest.Allegati.Cast<DictionaryEntry>().Select(e => e.Key + ";" + ((DORSARIOPraticaAllegato)e.Value).Path + ";" + ((DORSARIOPraticaAllegato)e.Value).Descrizione));
        }

        [Fact]
        public void SalvaDatiFeedsTheAreasSavesTheSheetAndPutsTheReportInExecution()
        {
            using (Xla x = new Xla())
            {
                DORSARIOBufferVar request = x.Request("SALVADATI", "FASE=\"INPUT\" IR=\"3\"",
                    "DIU=\"A1;100|B1;[50\" _AR_01_UDV=\"BANCA;CONTO;VALORE|1;C1;100\" _AR_02_NDV=\"BANCA&#9;CONTO&#9;VALORE|1&#9;C1&#9;100,5\" _AR_03VBRP=\"RILEVANZA|RIL;2\"");
                Assert.Equal(DORSARIOBufferVar.FunctionErrors.NoError, x.Var.SalvaDati(request));

                Assert.Equal("A1;100|B1;-50", x.Db.Column("SELECT DATI FROM VWADIU WHERE P_REPORT=3"));
                Assert.Equal("2", x.Db.Column("SELECT RILEVANZA FROM VWAPRT"));
                request = x.Request("STATI", "FASE=\"INPUT\" IR=\"3\"");
                x.Var.Stati(request);
                Assert.Equal("0000000001;1|INPUT;1|3;1|", request.StatiAsBuffer);
            }
        }

        [Fact]
        public void ConfermaSchedaAuthorisesTheUsersEntitiesAndClosesTheSheetWhenAllAre()
        {
            using (Xla x = new Xla())
            {
                x.Var.SalvaDati(x.Request("SALVADATI", "FASE=\"INPUT\" IR=\"3\"", "DIU=\"A1;100\""));
                string iter = "_AR_01VBIA=\"RIGA;SOSPESO;TE;PDV;CE|1;S;01;PTF;P000000001|2;S;01;PTF;P000000003\"";
                DORSARIOBufferVar request = x.Request("CONFERMASCHEDA", "FASE=\"INPUT\" IR=\"3\"", iter);
                Assert.Equal(DORSARIOBufferVar.FunctionErrors.FeedVBIANoAut, x.Var.ConfermaScheda(request));
                Assert.Equal("01;PTF;P000000001;S;OPERATORE,01;PTF;P000000003;;OPERATORE", x.Db.Column("SELECT TIPO_ENTITA + ';' + PUNTO_DI_VISTA + ';' + COD_ENTITA + ';' + ISNULL(AUTORIZZATA, '') + ';' + UID FROM VWAIter ORDER BY COD_ENTITA"));
                request = x.Request("GETVBIACONFIRMUSER", "FASE=\"INPUT\" IR=\"3\"");
                x.Var.GetVBIAConfirmUser(request);
                Assert.Equal("OPERATORE", request.ListVBIAConfirmAsBuffer);
                Assert.Equal("3:0,3:1,3:4", x.States("3:0,3:1,3:4"));

                // A second user, enabled to the other portfolio, confirms the sheet: it ends and the next phase runs.
                x.Db.Execute("INSERT INTO REDVEN (BANCA, TIPO_ENTITA, COD_ENTITA, DESCRIZIONE_VAL_ENTITA) VALUES (1, '01', 'P000000003', 'Portafoglio tre'); INSERT INTO VWDUSR (UID, PROFILO) VALUES ('RESPONSABILE', 'ADMIN'); INSERT INTO VWDABIL (UID, BANCA, TIPO_ENTITA, PUNTO_DI_VISTA, COD_ENTITA) VALUES ('RESPONSABILE', 1, '01', 'PTF', 'P000000003')");
                request = x.Request("CONFERMASCHEDA", "FASE=\"INPUT\" IR=\"3\"", iter, x.Session("RESPONSABILE"));
                Assert.Equal(DORSARIOBufferVar.FunctionErrors.NoError, x.Var.ConfermaScheda(request));
                Assert.Equal("P000000001;S;OPERATORE,P000000003;S;RESPONSABILE", x.Db.Column("SELECT COD_ENTITA + ';' + AUTORIZZATA + ';' + UID FROM VWAIter ORDER BY COD_ENTITA"));
                // The pratica's own state is left out: the next phase's report runs on a thread of its own while it is recomputed.
                Assert.Equal("3:0,3:1,3:4,3:2,2:0,2:1,2:2", x.States("3:0,3:1,3:4,3:2,2:0,2:1,2:2"));
            }
        }

        [Fact]
        public void EseguiReportRunsTheReportWithTheParametersOfTheSheetAndAnswersItsData()
        {
            using (Xla x = new Xla())
            {
                x.Var.SalvaDati(x.Request("SALVADATI", "FASE=\"INPUT\" IR=\"3\"", "DIU=\"A1;100\""));
                // Report 2 belongs to the next phase: it is passed over.
                DORSARIOBufferVar request = x.Request("ESEGUIREPORT", "FASE=\"INPUT\" IR=\"3;2\" PR=\"202612\" P=\"3|PTFCED;Portafoglio cedente;01;PTF;;0;P000000002;Due\"");
                x.Var.EseguiReport(request);

                Assert.Equal("3§,,,,,,,,,NOMECELLA|,,,,,,,,,VALORE|§A1;100", request.DIUDataAsBuffer);
                // The reporting engine (a stand-in) gives no result tables.
                Assert.Equal("", request.ReportingDataAsBuffer);
                Assert.Equal("P000000002;Due", ((DORSARIOPraticaReportParam)((SortedList)request.BufferParametersAsList["3"])["PTFCED"]).ValParametro + ";"
                    + ((DORSARIOPraticaReportParam)((SortedList)request.BufferParametersAsList["3"])["PTFCED"]).ValParametroDescr);
                Assert.EndsWith(";1;OPERATORE;3;U;SCHEDA;202612;S;PTFCED=P000000001;Report richiesto da XLA Variazioni di Budget" + Environment.NewLine,
                    File.ReadAllText(Path.Combine(x.Db.Folder, "LogWeb_" + DateTime.Now.ToString("yyyyMMdd") + ".txt")));
            }
        }

        [Fact]
        public void WriteConfigWritesTheAddInConfigurationAndItsSession()
        {
            using (Xla x = new Xla())
            {
                DORSARIOPraticaFase fase = x.Pratica.GetFase();
                DORSARIOPraticaReport report = fase.GetReport(3);
                new RDBXLAProperty(x.Db.Bag(), x.Pratica, "scheda", "OPERATORE").WriteConfig(fase, report, "M", report.Parametri);

                string config = File.ReadAllText(Path.Combine(x.Db.Folder, "XLA", "scheda.var.txt"));
                string uid = ConfigValue(config, "UID");
                Assert.Equal(string.Join(Environment.NewLine, "USER=OPERATORE", "UID=" + uid, "POST=http://127.0.0.1/DORSARIO/Functions.asmx/DoTransactionVar", "HOST=127.0.0.1",
                    "CONTENITORE=0000000001;Scheda", "PERIODO=202612", "MODALITA=M", "P_REPORT=3", "P_REPORT_VIS=", "PARAMETRI=3|PTFCED;Portafoglio cedente;01;PTF;;0;P000000001;Uno",
                    "FASE=INPUT;Inserimento", "FASE_CORRENTE=INPUT;Inserimento", "MENU=S", "MENU_EXCEL=S", "DISABLE_EXCEL_BTN_CLOSE=N", ""), config);
                Assert.Equal("OPERATORE", new NorbeNix.DORSARIOWebLibrary.DORSARIOUserInfo(x.Db.Bag(), uid).WEBUserID);
                // A pratica with no current phase: the configuration of its report names no phase and enables no menu.
                x.Db.Execute("DELETE FROM VWAStatoProcessi");
                config = new RDBXLAProperty(x.Db.Bag(), x.Pratica, "OPERATORE").GetConfigAsBuffer(report, "M");
                Assert.Equal("||N", ConfigValue(config, "FASE") + "|" + ConfigValue(config, "FASE_CORRENTE") + "|" + ConfigValue(config, "MENU"));
            }
        }

        [Fact]
        public void AnAutomaticPraticaHandsItsSheetToTheAddInWhichSavesItWithTheValidation()
        {
            using (Xla x = new Xla("A"))
            {
                // Activating the phase ran the sheet: RunXLAServer handed its configuration to the add-in's executor.
                string config = File.ReadAllText(Directory.GetFiles(Path.Combine(x.Db.Folder, "XLA"), "DORSARIOVar.xla_*.var.txt").Single());
                Assert.Equal("RDBAUTOMATICO;S;3;INPUT;Inserimento", ConfigValue(config, "USER") + ";" + ConfigValue(config, "MODALITA") + ";" + ConfigValue(config, "P_REPORT") + ";" + ConfigValue(config, "FASE"));

                // The add-in saves the sheet in the automatic run, with the pratica to be authorised.
                DORSARIOBufferVar request = x.Request("SALVADATI", "FASE=\"INPUT\" IR=\"3\" AUTO=\"S\"", "DIU=\"A1;100\" _AR_01VBVP=\"VALIDAZIONE|STATO;2\"", ConfigValue(config, "UID"));
                Assert.Equal(DORSARIOBufferVar.FunctionErrors.FeedVBVPNoAut, x.Var.SalvaDati(request));
                Assert.Equal("4", x.Db.Column("SELECT STATO_PRATICA FROM VWAPRT"));
                Assert.Equal("A1;100", x.Db.Column("SELECT DATI FROM VWADIU WHERE P_REPORT=3"));
                Assert.Equal("3:0,3:1", x.States("3:0,3:1"));
            }
        }

        [Fact]
        public void RequestsAgainstTheRulesAreRefused()
        {
            using (Xla x = new Xla())
            {
                // A session the web front end does not know: nothing of the request is read.
                DORSARIOBufferVar request = x.Request("STATI", "FASE=\"INPUT\"", "", "SCONOSCIUTA");
                Assert.Null(request.UserInfo);
                Assert.Equal("", request.CodPratica);

                // The sheet must have been built for the current phase.
                Assert.True(x.Request("STATI", "FASE=\"INPUT\"").VerifyFase(x.Var));
                Assert.False(x.Request("STATI", "FASE=\"INPUT\"", "", null, "VALID").VerifyFase(x.Var));

                // A sheet is confirmed only after its data were saved.
                Assert.Contains("non è ancora stata salvata", Assert.Throws<DORSARIOApplicationException>(() => x.Var.ConfermaScheda(x.Request("CONFERMASCHEDA", "FASE=\"INPUT\" IR=\"3\""))).Message);

                // Data older than the report's last activity were changed by someone else.
                Assert.Contains("modificati da un altro utente", Assert.Throws<DORSARIOApplicationException>(() => x.Var.SalvaDati(x.Request("SALVADATI", "FASE=\"INPUT\" IR=\"3\" DTDATA=\"20000101000000\"", "DIU=\"A1;100\""))).Message);

                // A report the user's profile may not see is not saved, nor listed, nor run.
                x.Db.Execute("DELETE FROM VWRELR WHERE NOME_REPORT='SCHEDA'");
                Assert.Contains("non risulta abilitato al report", Assert.Throws<DORSARIOApplicationException>(() => x.Var.SalvaDati(x.Request("SALVADATI", "FASE=\"INPUT\" IR=\"3\"", "DIU=\"A1;100\""))).Message);
                request = x.Request("LISTREPORTS", "FASE=\"INPUT\"");
                x.Var.ListReports(request);
                Assert.Equal("", request.ListReportsAsBuffer);
                request = x.Request("ESEGUIREPORT", "FASE=\"INPUT\" IR=\"3\" PR=\"202612\"");
                x.Var.EseguiReport(request);
                Assert.Empty(request.ReportingFinalResult);
                Assert.Equal("", x.Db.Column("SELECT DATI FROM VWADIU"));
                Assert.Equal("3:0", x.States("3:0"));
            }
        }
    }
}
