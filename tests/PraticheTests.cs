/*
 * Tests how DORSARIOPratiche lists pratiche from one shared database. The fixture creates three
 * finished pratiche once. Each test then builds a list from a permission filter, optional filter
 * parameters, a user, a details limit or a page, and checks the codes, phases, reports, grid
 * tables, notes and formatted fields it yields. Var, Par and Filtri assemble the inputs; Codes,
 * Table and Column turn results into comma-joined strings, so each check is one equality. Every
 * test of the class sees the fixture's rows, so a test that adds an option removes it and the
 * notes test clears the notes it reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace NorbeNix.DORSARIONetService01.Tests
{
    /// <summary>
    /// Three manual pratiche of bank 1, run to the end: 1 (PTFCED P1, PTFRIC P2), 2 (P2, P3) and
    /// 3 (P3, P1, relevance 5); user LIMITATO may see portfolio P1 and unit U01 only.
    /// </summary>
    public sealed class PraticheFixture : IDisposable
    {
        /// <summary>
        /// The one database every test of PraticheTests reads; Dispose removes its folder.
        /// </summary>
        internal readonly TestDatabase Db = new TestDatabase();

        public PraticheFixture()
        {
            // Adds a description for P000000003 and gives LIMITATO profile ADMIN with VWDABIL rows
            // for one entity of type 01 (point of view PTF) and one of type 02 (UO).
            Db.Execute("INSERT INTO REDVEN (BANCA, TIPO_ENTITA, COD_ENTITA, DESCRIZIONE_VAL_ENTITA) VALUES (1, '01', 'P000000003', 'Portafoglio tre')");
            Db.Execute("INSERT INTO VWDUSR (UID, PROFILO) VALUES ('LIMITATO', 'ADMIN')");
            Db.Execute("INSERT INTO VWDABIL (UID, BANCA, TIPO_ENTITA, PUNTO_DI_VISTA, COD_ENTITA) VALUES ('LIMITATO', 1, '01', 'PTF', 'P000000001')");
            Db.Execute("INSERT INTO VWDABIL (UID, BANCA, TIPO_ENTITA, PUNTO_DI_VISTA, COD_ENTITA) VALUES ('LIMITATO', 1, '02', 'UO', 'U01')");
            DORSARIOVariazione var = PraticheTests.Var(Db);
            string[][] ptf = { new[] { "1", "2" }, new[] { "2", "3" }, new[] { "3", "1" } };
            for (int i = 0; i < 3; i++)
                var.NuovaPratica("1", "Pratica " + (i + 1), "M", "MAN", "202612", new Hashtable {
                    { "PTFCED", "P00000000" + ptf[i][0] + "\u0002Ced" }, { "PTFRIC", "P00000000" + ptf[i][1] + "\u0002Ric" }, { "NDG", "000000000000000" + (i + 1) + "\u0002CLIENTE" } }, "OPERATORE");
            // The tests rely on all three pratiche being in state 7, which the grid shows as 'Da
            // esportare'.
            Assert.Equal("7,7,7", WorkflowTests.WaitFor(Db, "SELECT STATO_PRATICA FROM VWAPRT", "7,7,7"));
            // Set after the run so pratica 3 sorts first: the list order by relevance then gives
            // 3,1,2.
            Db.Execute("UPDATE VWAPRT SET RILEVANZA = 5 WHERE COD_PRATICA = '0000000003'");
        }

        public void Dispose() { Db.Dispose(); }
    }

    public class PraticheTests : IClassFixture<PraticheFixture>
    {
        private readonly TestDatabase db;
        public PraticheTests(PraticheFixture pFixture) { db = pFixture.Db; }

        /// <summary>
        /// The logger writes into the database folder, where the first test looks for DORSARIO.log.
        /// </summary>
        internal static DORSARIOVariazione Var(TestDatabase pDb)
        {
            return new DORSARIOVariazione(pDb.Bag(), null, new DORSARIOLogger.DORSARIODiaWriter(pDb.Folder));
        }

        private static DORSARIOVariazione.TrkParametriFiltro Par(string pParametro, string pTipoEntita, string pValore)
        {
            // The point of view follows the entity type as in VWDABIL: 01 is PTF, anything else
            // UO. Filtri passes an empty value for permission parameters; filter parameters carry
            // the entity code to match.
            return new DORSARIOVariazione.TrkParametriFiltro().SetFields(pParametro, pTipoEntita, pTipoEntita == "01" ? "PTF" : "UO", "", "0", pValore);
        }

        /// <summary>Filters with the permission parameters on the given parameters of type 01, then the filter parameters.</summary>
        private static DORSARIOVariazione.TrkFiltriPratiche Filtri(string[] pAbil, params DORSARIOVariazione.TrkParametriFiltro[] pFiltri)
        {
            DORSARIOVariazione.TrkFiltriPratiche f = new DORSARIOVariazione.TrkFiltriPratiche();
            foreach (string p in pAbil) f.AddParameterAbil(Par(p, "01", ""));
            foreach (DORSARIOVariazione.TrkParametriFiltro p in pFiltri) f.AddParameter(p);
            return f;
        }

        /// <summary>The codes of the pratiche found, in the list's order.</summary>
        private static string Codes(DORSARIOPratiche pList)
        {
            // Codes are ten characters, so Substring(9) keeps the last one: '0000000003' becomes
            // '3'. The order is that of RecordPratche's values.
            return string.Join(",", pList.RecordPratche.GetValueList().Cast<DORSARIOVariazione.TrkPrtFaseReportParam>().Select(t => t.CodPratica.Substring(9)));
        }

        private static DataTable Table(ArrayList pTables, int pIndex) { return (DataTable)pTables[pIndex]; }

        private static string Column(DataTable pTable, string pColumn)
        {
            // An empty cell still adds an item, so ',Chiusa,Chiusa' holds three values.
            return string.Join(",", pTable.Rows.Cast<DataRow>().Select(r => r[pColumn].ToString()));
        }

        [Fact]
        public void TheListHoldsThePraticheOfTheBankByRelevance()
        {
            DORSARIOVariazione var = Var(db);
            DORSARIOPratiche list = new DORSARIOPratiche(var, 1, Filtri(new[] { "PTFCED" }));
            // Pratica 3 leads with relevance 5; with no user given, all three pratiche pass.
            Assert.Equal("3,1,2", Codes(list));
            Assert.Equal(3, list.PraticheTotalCount);
            // Without any parameter the user is not enabled: nothing is loaded.
            list = new DORSARIOPratiche(var, 1, new DORSARIOVariazione.TrkFiltriPratiche());
            Assert.Empty(list.RecordPratche);
            // The refusal is only logged, into the folder Var gave the logger.
            Assert.Contains("Utente non abilitato", File.ReadAllText(Path.Combine(db.Folder, "DORSARIO.log")));
        }

        [Fact]
        public void AFilterParameterKeepsThePraticheWithThatValue()
        {
            // Only pratica 3 (P3 to P1) has PTFRIC P000000001.
            DORSARIOPratiche list = new DORSARIOPratiche(Var(db), 1, Filtri(new[] { "PTFCED" }, Par("PTFRIC", "01", "P000000001")));
            Assert.Equal("3", Codes(list));
        }

        [Fact]
        public void APermissionParameterKeepsThePraticheTheUserMaySee()
        {
            // With a user the permissions are checked too: for OPERATORE only pratiche 1 and 2
            // remain.
            Assert.Equal("1,2", Codes(new DORSARIOPratiche(Var(db), 1, Filtri(new[] { "PTFCED" }), "OPERATORE")));
        }

        [Fact]
        public void PermissionsAndFiltersInOrMode()
        {
            DORSARIOVariazione var = Var(db);
            // Pratica 1 (P1 to P2) meets only the PTFRIC filter and pratica 2 (P2 to P3) only the
            // PTFCED one, so none meets both.
            DORSARIOVariazione.TrkFiltriPratiche f = Filtri(new[] { "PTFCED" }, Par("PTFRIC", "01", "P000000002"), Par("PTFCED", "01", "P000000002"));
            Assert.Equal("", Codes(new DORSARIOPratiche(var, 1, f, "OPERATORE")));
            // ParamFiltroOR '1' makes one met filter enough, so both come back.
            f.ParamFiltroOR = "1";
            Assert.Equal("1,2", Codes(new DORSARIOPratiche(var, 1, f, "OPERATORE")));
            // With no filter parameter the permissions alone decide.
            f = Filtri(new[] { "PTFCED" });
            f.ParamFiltroOR = "1";
            Assert.Equal("1,2", Codes(new DORSARIOPratiche(var, 1, f, "OPERATORE")));
        }

        [Fact]
        public void OverTheDetailsLimitOnlyTheHeadersAreLoaded()
        {
            DORSARIOVariazione var = Var(db);
            // The fourth argument 2 is a details limit: 3 pratiche are found, over the limit, so
            // the list keeps headers in relevance order and leaves each phase empty.
            DORSARIOPratiche list = new DORSARIOPratiche(var, 1, Filtri(new[] { "PTFCED" }), 2);
            Assert.Equal("3,1,2", Codes(list));
            Assert.Equal(3, list.PraticheTotalCount);
            Assert.All(list.RecordPratche.GetValueList().Cast<DORSARIOVariazione.TrkPrtFaseReportParam>(), t => Assert.Equal("", t.Fase));
            list.LoadFromFor(0, 10);
            // Built from headers only, the grid holds just code and description besides its hidden
            // columns.
            DataTable prt = Table(list.CreaDtPratiche(), 0);
            Assert.Equal("Codice Pratica,Desc.", string.Join(",", prt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Where(n => !n.StartsWith("Hidden"))));
            Assert.Equal("Pratica 3,Pratica 1,Pratica 2", Column(prt, "Desc."));
            // The first two by code, with their details; the total still counts all.
            list = new DORSARIOPratiche(var, 1, Filtri(new[] { "PTFCED" }), null, 5, 2);
            Assert.Equal("1,2", Codes(list));
            // PraticheTotalCount counts the pratiche found, not the two kept.
            Assert.Equal(3, list.PraticheTotalCount);
            Assert.Equal("VALID", ((DORSARIOVariazione.TrkPrtFaseReportParam)list.RecordPratche.GetByIndex(0)).Fase);
        }

        [Fact]
        public void APageLoadsItsPraticheWithPhasesAndReports()
        {
            DORSARIOPratiche list = new DORSARIOPratiche(Var(db), 1, Filtri(new[] { "PTFCED" }), "OPERATORE");
            // LoadFromFor takes a page of the ordered list: OPERATORE's list is 1,2, so starting
            // at index 1 loads only pratica 2, though 5 were asked.
            list.LoadFromFor(1, 5);
            Assert.Equal("0000000002", string.Join(",", list.Pratiche.Keys.Cast<string>()));
            list.LoadFromFor(0, 5);
            // Each load replaces Pratiche; starting at 0 loads both, and PraticheOrderBy keeps
            // their order.
            Assert.Equal("0000000001,0000000002", string.Join(",", list.PraticheOrderBy.GetValueList().Cast<string>()));
            Assert.Equal("ISTR,VALID", string.Join(",", ((SortedList)list.Fasi["0000000001"]).Values.Cast<DORSARIOPraticaFase>().Select(f => f.CodFase)));
            // Two reports per pratica, one under ISTR and one under VALID.
            Assert.Equal(4, list.Reports.Count);
            // The array form starting with 1 loads the same page as LoadFromFor(1, 5).
            list.LoadFrom(new[] { 1, 5, 0 });
            Assert.Equal("0000000002", string.Join(",", list.Pratiche.Keys.Cast<string>()));
        }

        [Fact]
        public void TheGridTablesHoldPraticheParametersPhasesAndReports()
        {
            // PARAMETRI_ELENCO 'PTFCED;Cedente' adds a grid column named Cedente with the PTFCED
            // value and its description.
            db.Option("S", "SYSTEM", "VARIAZIONI_BUDGET", "PARAMETRI_ELENCO", "PTFCED;Cedente");
            DORSARIOPratiche list = new DORSARIOPratiche(Var(db), 1, Filtri(new[] { "PTFCED" }), "LIMITATO");
            list.LoadFromFor(0, 10);
            ArrayList tables = list.CreaDtPratiche();
            // Removed right after the tables are built, so the option does not reach the other
            // tests sharing this database.
            db.Execute("DELETE FROM RWDOPT WHERE CODICE = 'PARAMETRI_ELENCO'");
            // This test reads the pratiche (0), phase (2) and report (3) tables.
            Assert.Equal(6, tables.Count);
            DataTable prt = Table(tables, 0);
            // LIMITATO may see only P000000001, so only pratica 1 is listed.
            Assert.Equal("0000000001", Column(prt, "Codice Pratica"));
            Assert.Equal("P000000001 - Ced", Column(prt, "Cedente"));
            // The period 202612 given at creation is shown as 2026-12.
            Assert.Equal("2026-12", Column(prt, "Periodo"));
            Assert.Equal("Da esportare", Column(prt, "Stato"));
            Assert.Equal("VALID", Column(prt, "HiddenFase"));
            DataTable fasi = Table(tables, 2);
            // A 'Parametri' row with no state comes before the phases ISTR and VALID.
            Assert.Equal("Parametri,ISTR,VALID", Column(fasi, "Codice Fase"));
            Assert.Equal(",Chiusa,Chiusa", Column(fasi, "Stato"));
            DataTable rep = Table(tables, 3);
            // The three parameters come first as reports of the 'Parametri' row, with their values
            // as state, then the two phase reports.
            Assert.Equal("NDG,Portafoglio cedente,Portafoglio ricevente,Calcolo della variazione,Validazione della variazione", Column(rep, "Descrizione"));
            Assert.Equal("0000000000000001,P000000001,P000000002,Terminato,Terminato", Column(rep, "Stato"));
            // The pratica code followed by the phase code, or FaseParam for the parameter rows,
            // links each report row to its phase row.
            Assert.Equal("0000000001FaseParam,0000000001FaseParam,0000000001FaseParam,0000000001ISTR,0000000001VALID", Column(rep, "HiddenPrtFase"));
        }

        [Fact]
        public void NotesAreSavedPerUserAndShownInTheGrid()
        {
            // Starts from no notes, as the fixture is shared.
            db.Execute("UPDATE VWAPRT SET NOTE = NULL WHERE COD_PRATICA = '0000000001'");
            DORSARIOVariazione var = Var(db);
            DORSARIOPratiche mine = new DORSARIOPratiche(var, 1, Filtri(new[] { "PTFCED" }), "OPERATORE");
            // aggiornaNote returns the other users' notes, each date:time:text, joined by '|';
            // OPERATORE writes first, so there are none.
            Assert.Equal("", mine.aggiornaNote("0000000001", "20260101:0900:prima: da vedere|20260102:1000:seconda"));
            DORSARIOPratiche other = new DORSARIOPratiche(var, 1, Filtri(new[] { "PTFCED" }), "LIMITATO");
            // LIMITATO saves its own note and receives OPERATORE's two.
            Assert.Equal("20260101:0900:prima: da vedere|20260102:1000:seconda", other.aggiornaNote("0000000001", "20260103:1100:a <b>"));
            // A user's new notes replace that user's old ones and keep the others'.
            Assert.Equal("20260103:1100:a <b>", mine.aggiornaNote("0000000001", "20260104:1200:terza"));
            // Stored as XML in NOTE, one NOTA per note with UID, DATA and ORA and the text
            // escaped, '<b>' becoming '&lt;b&gt;'. OPERATORE's two earlier notes are gone,
            // replaced by 'terza'.
            Assert.Equal("<NOTE><NOTA UID=\"LIMITATO\" DATA=\"20260103\" ORA=\"1100\">a &lt;b&gt;</NOTA><NOTA UID='OPERATORE' DATA='20260104' ORA='1200'>terza</NOTA></NOTE>",
                db.Value("SELECT NOTE FROM VWAPRT WHERE COD_PRATICA = '0000000001'"));
            other = new DORSARIOPratiche(var, 1, Filtri(new[] { "PTFCED" }), "LIMITATO");
            other.LoadFromFor(0, 1);
            DataTable prt = Table(other.CreaDtPratiche(), 0);
            // The grid splits the notes again: the viewing user's in HiddenNoteText, the others'
            // in HiddenNoteTextAltriUser, with the text unescaped.
            Assert.Equal("20260103:1100:a <b>", Column(prt, "HiddenNoteText"));
            Assert.Equal("20260104:1200:terza", Column(prt, "HiddenNoteTextAltriUser"));
        }

        [Fact]
        public void FormattedFieldsAreTakenFromTheLoadedRows()
        {
            DORSARIOPratiche list = new DORSARIOPratiche(Var(db), 1, Filtri(new[] { "PTFCED" }), "OPERATORE");
            // Each spec is split on ';': the column tested and its condition (empty for none),
            // then the value to take, a column or, after '@', a query whose {VALPARAM} is filled
            // from the row; the label is written before '='. Each pratica gives one string of
            // label=value pairs joined by ';'.
            List<string> fields = list.GetFormattedFields("CODPRATICA;;CODPRATICA;1;PRT;True",
                "PARAMETRO;=PTFRIC;VALPARAM;2;RIC;False",
                "VALPARAM;=P000000002;@SELECT DESCRIZIONE_VAL_ENTITA FROM REDVEN WHERE COD_ENTITA = '{VALPARAM}';3;DESC;False");
            // Pratica 1 receives P000000002 and pratica 2 cedes it, so the third spec finds it in
            // both and reads its description from REDVEN.
            Assert.Equal(new[] { "PRT=0000000001;RIC=P000000002;DESC=Portafoglio due", "PRT=0000000002;RIC=P000000003;DESC=Portafoglio due" }, fields);
        }

        [Fact]
        public void AV12SnapshotGivesBackTheListWithoutLoadingIt()
        {
            DORSARIOVariazione var = Var(db);
            DORSARIOPratiche list = new DORSARIOPratiche(var, 1, Filtri(new[] { "PTFCED" }), "OPERATORE");
            // Only pratica 1 is loaded, yet the snapshot carries the whole list 1,2.
            list.LoadFromFor(0, 1);
            // Rebuilt from the snapshot alone: the total is OPERATORE's 2 and the user comes back
            // in UserAbil.
            DORSARIOPratiche back = new DORSARIOPratiche(var, list.GetPraticheLoadedV12(false));
            Assert.Equal("1,2", Codes(back));
            Assert.Equal(2, back.PraticheTotalCount);
            Assert.Equal("OPERATORE", back.UserAbil);
            // The grid holds only the pratica loaded before the snapshot.
            Assert.Equal("0000000001", Column(Table(back.CreaDtPratiche(), 0), "Codice Pratica"));
        }

        [Fact]
        public void AUserDoesNotSeeThePraticheOfEntitiesHeMayNotSee()
        {
            DORSARIOVariazione var = Var(db);
            // LIMITATO may see only P000000001, ceded by pratica 1 alone.
            Assert.Equal("1", Codes(new DORSARIOPratiche(var, 1, Filtri(new[] { "PTFCED" }), "LIMITATO")));
            // Two parameters of one entity type: the second takes the first one's entities.
            Assert.Equal("3,1", Codes(new DORSARIOPratiche(var, 1, Filtri(new[] { "PTFCED", "PTFRIC" }), "LIMITATO")));
            // Two entity types: a pratica passes when each of its checked types has a permitted value.
            DORSARIOVariazione.TrkFiltriPratiche f = Filtri(new[] { "PTFCED" });
            // Adds a type 02 check with point of view UO, where LIMITATO may see U01.
            f.AddParameterAbil(Par("UO", "02", ""));
            Assert.Equal("3,1", Codes(new DORSARIOPratiche(var, 1, f, "LIMITATO")));
            // With no user the permission parameters do not narrow the list, so all three return.
            Assert.Equal("3,1,2", Codes(new DORSARIOPratiche(var, 1, f)));
        }
    }
}
