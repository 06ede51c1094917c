using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using DORSARIO.WebBdgVar.Common;
using DORSARIO.WebShell;
using NorbeNix.DORSARIONetService01.Poller;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    /// <summary>
    /// The implementation context (V11, V12 web, V12 auto) is one per process: the tests that switch
    /// it run after the others, alone.
    /// </summary>
    [CollectionDefinition("V12", DisableParallelization = true)]
    public class V12Collection
    {
    }

    [Collection("V12")]
    public class V12Tests : IDisposable
    {
        /// <summary>Sets the context that the next read takes (as a new process would), clearing the one read.</summary>
        internal static void Contesto(V12CommonHelper.VarBdgImplementationContextEnum pContesto)
        {
            typeof(V12CommonHelper).GetField("_currentimplementationcontext", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            V12CommonHelper.DefaultImplementationContext = pContesto;
        }

        public void Dispose()
        {
            Contesto(V12CommonHelper.VarBdgImplementationContextEnum.V11Version);
        }

        /// <summary>The V12 platform's configuration file of the test database, configuration PROVA.</summary>
        internal static string Configurazione(TestDatabase pDb)
        {
            string file = Path.Combine(pDb.Folder, "v12.cfg");
            File.WriteAllText(file, "[PROVA]\nDORSARIOWEBDOC_DBWEBBUDGET=" + pDb.ConnString
                + "\nDORSARIOWEBDOC_VARBDGDATICLI=CLI\nDORSARIOWEBDOC_VARBDGDATI=VAR\nDORSARIOWEBDOC_BDGCONSUNTIVI=CONS\nDORSARIOWEBDOC_BDGLOGICO=DOM\nDORSARIOWEBDOC_RICANA=RIC"
                + "\nDORSARIOWEBDOC_DBDATI_CLI=" + pDb.ConnString + "\nDORSARIOWEBDOC_DBDATI_VAR=" + pDb.ConnString + "\nDORSARIOWEBDOC_DBDATI_CONS=" + pDb.ConnString
                + "\nDORSARIOWEBDOC_DBDATI_DOM=" + pDb.ConnString + "\nDORSARIOWEBDOC_DBDATI_RIC=" + pDb.ConnString
                + "\nPdvBanks=1\nINSTALLAZIONE=1\nLOG_ERROR_LEVEL=1\nLOG_SQL_PATH=" + Path.Combine(pDb.Folder, "sql.log") + "\nLOG_ERROR_PATH=" + Path.Combine(pDb.Folder, "error.log")
                + "\nFSSERVICESPATH=" + pDb.Folder + "/\nRTX_PATH=" + pDb.Folder + "\nREPORTING_PROP=\nSMTP_HOST_SERVER=127.0.0.1:25\nSMTP_CREDENTIAL=\nMAIL_FROM=variazioni@localhost"
                + "\nDORSARIO_LOG_FILE=" + pDb.Folder + "\n");
            return file;
        }

        [Fact]
        public void AV12AutoRunOfAnInputFileCreatesItsPratiche()
        {
            using (TestDatabase db = new TestDatabase())
            {
                Directory.CreateDirectory(Path.Combine(db.Folder, "Log"));
                db.Execute("INSERT INTO REAGDG (BANCA, NDG, INTESTAZIONE) VALUES (1, '0000000000000009', 'ROSSI MARIO')");
                string input = Path.Combine(db.Folder, "variazioni.txt");
                File.WriteAllText(input, "0000100010000000000000009202612AUTO      P000000001               P000000002                                   \n");
                Contesto(V12CommonHelper.VarBdgImplementationContextEnum.V11Version);

                // As the start does it with --v12: the context is forced to V12 auto by the worker itself.
                string sospensione = Configurazione(db) + ".PROVA.sosp";
                DORSARIOProcFileWorker worker = new DORSARIOProcFileWorker(input,
                    new StringBuilder("01;02;03;PTFCED;PTFRIC;SEGCED;SEGRIC;UOCED;UORIC;NDG;OPERATORE;2;TPFCED;TPFRIC;04;6;N;Variazione multi NDG;N;S"),
                    new Dictionary<string, string> { { "V12Config", "PROVA" }, { "V12CNFGConnString", Configurazione(db) }, { "V12Application", "VARIAZIONI" } });
                Exception error = null;
                bool sospesa = false;
                worker.Error += (s, e) => error = e.ThreadError;
                worker.Message += (s, e) => sospesa |= e.Message.Contains("Creata pratica") && File.Exists(sospensione);
                worker.Elabora();

                Assert.Null(error);
                Assert.Equal("7", WorkflowTests.WaitFor(db, "SELECT STATO_PRATICA FROM VWAPRT", "7"));
                Assert.Equal("OPERATORE", db.Column("SELECT UID_CREAZIONE FROM VWAPRT"));
                // The reports ran on the version the platform keeps, saved to the file system.
                Assert.Equal("000,000", db.Column("SELECT VERSIONE FROM VWAReport ORDER BY P_REPORT"));
                Assert.Equal("Package CALCOLO", File.ReadAllText(Path.Combine(db.Folder, "Template", "CALCOLO.pkg.v000")));
                // The suspension of the configuration lasted the run.
                Assert.True(sospesa);
                Assert.False(File.Exists(sospensione));
            }
        }

        [Fact]
        public void AV12WebVariazioneCreatesAndReadsAPratica()
        {
            using (TestDatabase db = new TestDatabase())
            {
                Contesto(V12CommonHelper.VarBdgImplementationContextEnum.V12VersionWeb);
                DORSARIO.Proxy.Shell.Init(Configurazione(db));
                DORSARIOVariazione var = new DORSARIOVariazione(new WebBdgVarAutoHelper(new AuthContext { Config = "PROVA", Application = "VARIAZIONI", User = "OPERATORE" }));

                // The modalities offered are those whose first report the user's profile may use (VWRELR).
                Assert.Equal("M;MAN;Variazione manuale|M;SCHEDA;Variazione da scheda Excel", string.Join("|", var.ElencoModalita("", "M", "1").ToArray()));
                DORSARIOPratica prt = var.NuovaPratica("1", "Prova", "M", "MAN", "202612", WorkflowTests.Parametri, "OPERATORE");
                Assert.Equal("7", WorkflowTests.WaitFor(db, "SELECT STATO_PRATICA FROM VWAPRT", "7"));

                // A pratica read in the web context keeps what it read first: its state, its phase.
                DORSARIOPratica letta = new DORSARIOPratica(var, 1, prt.CodPratica, "OPERATORE");
                Assert.Equal(DORSARIOVariazione.StatiPratica.DaEsportare, letta.Stato);
                Assert.Equal("VALID", letta.GetFase().CodFase);
                db.Execute("UPDATE VWAPRT SET STATO_PRATICA='5'");
                Assert.Equal(DORSARIOVariazione.StatiPratica.DaEsportare, letta.Stato);
                Assert.Equal(DORSARIOVariazione.StatiPratica.Respinta, new DORSARIOPratica(var, 1, prt.CodPratica, "OPERATORE").Stato);

                // Without its first report, the modality is offered no more; a report granted twice is offered once.
                db.Execute("DELETE FROM VWRELR WHERE NOME_REPORT='CALCOLO'");
                db.Execute("INSERT INTO VWRELR (PROFILO, TIPO_REPORT, NOME_REPORT) VALUES ('ADMIN', 'U', 'scheda')");
                Assert.Equal("M;SCHEDA;Variazione da scheda Excel", string.Join("|", new DORSARIOVariazione(
                    new WebBdgVarAutoHelper(new AuthContext { Config = "PROVA", User = "OPERATORE" })).ElencoModalita("", "M", "1").ToArray()));
            }
        }

        [Fact]
        public void TheContextIsReadOnceFromTheDefaultAndTheWorkerNeedsV12Auto()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // No local configuration here: the default decides, once for the process.
                Contesto(V12CommonHelper.VarBdgImplementationContextEnum.V12VersionWeb);
                Assert.Equal(V12CommonHelper.VarBdgImplementationContextEnum.V12VersionWeb,
                    typeof(V12CommonHelper).GetMethod("_GetImplementationContext", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null));

                // The worker's V12 helper is for the automatic context only: its V12 start forces the
                // default after the context was read, too late; its classic start in V12 web is refused too.
                StringBuilder parms = new StringBuilder("01;02;03;PTFCED;PTFRIC;SEGCED;SEGRIC;UOCED;UORIC;NDG;OPERATORE;2;TPFCED;TPFRIC;04;6;N;Variazione multi NDG;N;S");
                Exception ex = Assert.Throws<Exception>(() => new DORSARIOProcFileWorker("x.txt", parms,
                    new Dictionary<string, string> { { "V12Config", "PROVA" }, { "V12CNFGConnString", Configurazione(db) } }));
                Assert.Equal("Contesto non valido: V12VersionWeb. Contesto previsto: V12VersionAuto.", ex.Message);
                Assert.Throws<Exception>(() => new DORSARIOProcFileWorker("x.txt", db.Bag(), new DORSARIOLogger.DORSARIODiaWriter(db.Folder), parms));

                // The client-data key is mandatory in the configuration.
                Contesto(V12CommonHelper.VarBdgImplementationContextEnum.V12VersionAuto);
                string cfg = Configurazione(db);
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("DORSARIOWEBDOC_VARBDGDATICLI=CLI", ""));
                ex = Assert.Throws<Exception>(() => new DORSARIOProcFileWorker("x.txt", parms,
                    new Dictionary<string, string> { { "V12Config", "PROVA" }, { "V12CNFGConnString", cfg } }));
                Assert.Equal("Chiave DORSARIOWEBDOC_VARBDGDATICLI obbligatoria non valorizzata nella Configurazione corrente.", ex.Message);
            }
        }
    }
}
