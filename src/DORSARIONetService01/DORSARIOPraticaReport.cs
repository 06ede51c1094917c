/*
 * Represents one report attached to a practice: it loads the report's header and parameters from
 * the database, exposes its state, file paths and authorization, and runs it through a reporting
 * package. Every constructor calls a _Load overload. One overload queries the report view joined
 * with its parameters and NDG rows; the other walks rows the caller has already read. Both group
 * consecutive rows by parameter name, and each group becomes a DORSARIOPraticaReportParam in
 * Parametri. Each Esegui overload goes through _esegui, which resets the execution fields, opens
 * the data and domain connections, builds the package, converts the parameters into the array form
 * the package expects, and runs it synchronously or asynchronously. Riapri and Chiudi check the
 * state read from VWAStatoProcessi before asking the owning variazione to change it.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using NorbeNix;
using PM = DORSARIOPackageManager;
using DM = DORSARIODataManager;
using ML = DORSARIOLogger;
using ES = DORSARIOFileInOut;
namespace NorbeNix
{
    namespace DORSARIONetService01
    {
        /// <summary>
        /// Contenitori dei report allegati alle pratiche
        /// </summary>
        public class DORSARIOPraticaReport : IDisposable
        {
            #region ================ Constants ================

            /// <summary>
            /// Valori di default del lato sx di "IN" del report su Lato. Per i processi non c'é. Per i Visual é considerato SOLO per il report in Allegato. Per quello contenuto nella Visual, il valore del lato dx é sempre manuale. Per i Control é sempre fisso a IN.
            /// </summary>
            public struct ValoriTipologia
            {
                /// <summary>
                /// Codes compared against Tipologia. In this class, Chiudi checks Process and none
                /// of the other codes is tested.
                /// </summary>
                public const string Editing = "E";
                public const string Process = "P";
                public const string Visual = "V";
                public const string Control = "C";
            }
            #endregion ============ Constants ==============
            #region ---- old mode web ----

            /// <summary>
            /// Settings for recording-file execution. When RecordingFile is true, _esegui creates
            /// the package from both the package path and the report template path, and copies the
            /// three path and connection strings into the package's RecordingFileProperties.
            /// </summary>
            public struct RTXProperty
            {
                public bool RecordingFile;
                public string RtxPath;
                public string RtxPathTempFile;
                public string RtxConnectDBDomini;
            }

            /// <summary>
            /// Overwritten by every _esegui call before the package is created. Its RecordingFile
            /// member selects the creation branch and decides whether the recording properties are
            /// copied.
            /// </summary>
            public RTXProperty RecordingFile;
            /// <summary>
            /// StartTime and EndTime are both set to the current time by _ResetPropertyExec.
            /// StartTime is set again at the start of _esegui, and EndTime is set only after a
            /// successful run. After a failure EndTime keeps the reset value. CreateFileLogWeb
            /// writes both to the log file.
            /// </summary>
            public DateTime StartTime;
            public DateTime EndTime;
            private bool useFileNavigation;

            /// <summary>
            /// Oggetto di esecuzione asincrona del report
            /// </summary>
            private DORSARIOPackageManager.DORSARIOPackage _execReport = null;

            /// <summary>
            /// Variazione di riferimento, serve per reperire informazioni
            /// </summary>
            private DORSARIOVariazione _variazione = null;

            /// <summary>
            /// Fase contenitore della pratica, serve per il log degli errori
            /// </summary>
            internal DORSARIOPraticaFase _container = null;

            /// <summary>
            /// Connection strings of the last execution. They are cleared by _ResetPropertyExec and
            /// then set from the Esegui arguments.
            /// </summary>
            public string ConnStringDati = "";
            public string ConnStringDomi = "";
            /// <summary>
            /// True il valore delle dimensioni non statiche (slice) viene letto dal report e non inserito come costante nell'insert dei campi
            /// </summary>
            public bool FinalValuesStatic = false;
            /// <summary>
            /// When true, _esegui sends each parameter's Livello as three digits; otherwise it
            /// sends "000" for every parameter.
            /// </summary>
            public bool KeepSlice = false;
            /// <summary>
            /// Copied to the package's IncludeZeroValue before execution.
            /// </summary>
            public bool IncludeZeroValue = false;
            /// <summary>
            /// Reference period of the last execution. _esegui reads the first four characters as
            /// the year and the next two as the month, so a value shorter than six characters makes
            /// Substring throw before any connection is opened.
            /// </summary>
            public string PeriodoRifExec = "";
            public string UserExec = "";
            /// <summary>
            /// Set per execution and written by CreateFileLogWeb. _esegui does not pass it to the
            /// package.
            /// </summary>
            public bool Gestore = false;

            /// <summary>
            /// soluzione Hashtable
            /// </summary>
            public Hashtable FinalResult = null;

            /// <summary>
            /// soluzione ara di file
            /// </summary>
            public string[] FinalFileResult = null;

            /// <summary>
            /// soluzione array di stream
            /// </summary>
            public System.IO.MemoryStream[] FinalMemoryResult = null;

            private string originalFSServicePath = string.Empty;

            #endregion ---- old mode web ----
            /// <summary>
            /// Header fields filled from the first row read by _Load. They stay at these initial
            /// values if no row is found.
            /// </summary>
            public int Banca = 0;
            public string CodPratica = "";
            public int PReport = 0;
            public int PReportContainer = 0;
            public string Tipo = "";
            public string Nome = "";
            public string Tipologia = "";
            public string Descrizione = "";
            public string FlagManuale = "";
            public string NumBudget = "";
            public string Versione = "";
            public int Progressivo = 0;
            /// <summary>
            /// Returns true when no user is set. Otherwise it builds a new iter for UserAbil and
            /// returns false only when the iter reports some authorized process and does not
            /// authorize this user.
            /// </summary>
            public bool ReportAbilForIter
            {
                get
                {
                    if (UserAbil != "")
                    {
                        DORSARIOPraticaIter _tmpIter = IterAutorizzativo;
                        // When not even one authorized process exists, the report is treated as
                        // enabled whatever the user.
                        if (_tmpIter.AuthorizedState != DORSARIOPraticaIter.TypeAuthorized.NotEvenOneAuthorizedProcess)
                        {
                            if (!_tmpIter.IsItAuthorizesUser) return false;
                        }
                    }
                    return true;
                }
            }
            /// <summary>
            /// Abilitazione utenti
            /// </summary>
            public string UserAbil = "";
            /// <summary>
            /// Profilo autorizzato a vedere il report
            /// </summary>
            public string ProfileAbil = "";
            /// <summary>
            /// true se abilitato
            /// </summary>
            public bool ReportAbil = true;
            /// <summary>
            /// Concatenated DATA+ORA of the state rows for this report, sorted newest first. The
            /// result of GetSingleValue is returned as text, or "" when it is null or a database
            /// null.
            /// </summary>
            public string LastActivitiesTime
            {
                get
                {
                    // Banca and PReport are integers formatted into the SQL text. CodPratica goes
                    // as a SQL parameter, with null sent as "".
                    string str = string.Format("SELECT DATA+ORA AS ACTIVITIES_DATETIME FROM VWASTATOPROCESSI WHERE BANCA={0} AND COD_PRATICA=@CodPratica AND P_REPORT={1} ORDER BY DATA+ORA DESC", this.Banca, this.PReport);
                    object obj = this._variazione._mConnectDB.GetSingleValue(str, new SqlParameter[] { new SqlParameter("@CodPratica", this.CodPratica ?? "") });
                    if (obj != null && obj != DBNull.Value) return obj.ToString();
                    return "";
                }
            }
            /// <summary>
            /// Parametri con abilitazione, o costanti, o di sistema.
            /// </summary>
            public SortedList Parametri = null;
            /// <summary>
            /// Builds a new list on every access. It is empty when there is no user; otherwise it
            /// holds the entries of Parametri whose ParamAbil is false, under the same keys.
            /// </summary>
            public SortedList ParametriNoAbil
            {
                get 
                {
                    SortedList tmpSortList = new SortedList();
                    if (UserAbil == "") return tmpSortList;
                    foreach (DictionaryEntry tmpParam in Parametri)
                    {
                        if (!((DORSARIOPraticaReportParam)tmpParam.Value).ParamAbil) tmpSortList.Add(tmpParam.Key, tmpParam.Value);
                    }
                    return tmpSortList;
                }
            }
            /// <summary>
            /// Lista dei report collegati allo stesso doppio parametro
            /// </summary>
            public Hashtable ReportCollegati = null;

            /// <summary>
            /// Lista di Allegati presenti in copia nella pratica con relativo task id
            /// </summary>
            public Hashtable Allegati = null;

            /// <summary>
            /// Collezione di log pervenuti dalle esecuzioni del report
            /// </summary>
            private Dictionary<string, List<DORSARIOPackageManager.DORSARIOPackage.DurationLogEventArgs>> _durationReportingDetails = new Dictionary<string, List<DORSARIOPackageManager.DORSARIOPackage.DurationLogEventArgs>>();

            /// <summary>
            /// Loads by key without a user, so ReportAbil stays true and parameters are built
            /// without authorization. _container stays null, and Riapri and Chiudi need it.
            /// </summary>
            public DORSARIOPraticaReport(DORSARIOVariazione pVariazione, int pBanca, string pCodPratica, int pPReport)
            {
                _variazione = pVariazione;
                this.Parametri = new SortedList();
                this.ReportCollegati = new Hashtable();
                this.Allegati = new Hashtable();
                this._Load(pBanca, pCodPratica, pPReport);
            }

            /// <summary>
            /// Same as the first constructor, but with a user. Outside the V12 context the profile
            /// is read from web permissions before loading, because _Load uses ProfileAbil to read
            /// the enabled reports.
            /// </summary>
            public DORSARIOPraticaReport(DORSARIOVariazione pVariazione, int pBanca, string pCodPratica, int pPReport, string pUserAbil)
            {
                _variazione = pVariazione;
                this.Parametri = new SortedList(); 
                this.ReportCollegati = new Hashtable(); 
                this.Allegati = new Hashtable(); 
                this.UserAbil = pUserAbil;
                // In the V12 context ProfileAbil stays "" and is still passed to GetReportAbil.
                if (!V12CommonHelper._IsV12Context)
                {
                    using (DORSARIOPermission.DORSARIOWebPermission dorsarioPermission = new DORSARIOPermission.DORSARIOWebPermission(_variazione._mPropertyBag))
                    {
                        this.ProfileAbil = dorsarioPermission.GetProfile(this.UserAbil);
                    }
                }
                this._Load(pBanca, pCodPratica, pPReport);
            }

            /// <summary>
            /// Builds the report from rows already read into pTrkReports.ReadObject, with no user.
            /// This overload sets the owning phase, which Riapri and Chiudi use.
            /// </summary>
            public DORSARIOPraticaReport(DORSARIOVariazione pVariazione, DORSARIOVariazione.TrkPrtFaseReportParam pTrkReports, DORSARIOPraticaFase pContainer)
            {
                _variazione = pVariazione;
                _container = pContainer;
                this.Parametri = new SortedList();
                this.ReportCollegati = new Hashtable();
                this.Allegati = new Hashtable();
                this._Load(pTrkReports);
            }

            /// <summary>
            /// Same as the previous constructor, but UserAbil and ProfileAbil are given directly,
            /// so no permission lookup is made here.
            /// </summary>
            public DORSARIOPraticaReport(DORSARIOVariazione pVariazione, DORSARIOVariazione.TrkPrtFaseReportParam pTrkReports, string pUserAbil, string pProfileAbil, DORSARIOPraticaFase pContainer)
            {
                _variazione = pVariazione;
                _container = pContainer;
                this.Parametri = new SortedList();
                this.ReportCollegati = new Hashtable();
                this.Allegati = new Hashtable();
                this.UserAbil = pUserAbil; 
                this.ProfileAbil = pProfileAbil;
                this._Load(pTrkReports);
            }
            /// <summary>
            /// In the V12 web context the state is read once and cached in StatoV12. Otherwise each
            /// access runs a query against VWAStatoProcessi.
            /// </summary>
            public DORSARIOVariazione.StatiReport Stato
            {
                get 
                {
                    if (V12CommonHelper._IsV12ContextWeb)
                    {
                        return StatoV12;
                    }
                    else
                        return this._GetRealtimeStato();
                }
            }

            /// <summary>
            /// Ritorna il nome completo del report in modalità WEB
            /// </summary>
            public string NomeCompleto
            {
                get
                {
                    string tmpPath = "";
                    // The file name is Nome + ".re" + Tipo + ".v" + Versione. For example, Nome
                    // "ABC", Tipo "X" and Versione "3" give "ABC.reX.v3" under WEBSERVICESPATH +
                    // "TEMPLATE/".
                    string tmpName = this.Nome + ".re" + this.Tipo + ".v@@@";
                    tmpPath = _variazione._mPropertyBag[_variazione._mPropertyBag.WEBSERVICESPATH].ToString() + "TEMPLATE/" + tmpName.Replace("@@@", Versione);
                    return tmpPath;
                }
            }
            /// <summary>
            /// Ritorna il nome completo del report in modalità FS
            /// </summary>
            public string NomeCompletoReportFS
            {
                get
                {
                    string tmpPath = "";
                    string tmpName = this.Nome + ".re" + this.Tipo + ".v@@@";
                    // Same name as NomeCompleto, but under FSSERVICESPATH + "Template\\". In the
                    // V12 context, reading this property writes the report file to that path when
                    // it does not exist yet.
                    tmpPath = _variazione._mPropertyBag[_variazione._mPropertyBag.FSSERVICESPATH].ToString() + "Template\\" + tmpName.Replace("@@@", Versione);
                    if(V12CommonHelper._IsV12Context)_CheckReportVersionToFS(tmpPath);
                    return tmpPath;
                }
            }



            /// <summary>
            /// Ritorna il nome completo del package in modalità FS
            /// </summary>
            public string NomeCompletoFS
            {
                get
                {
                    string tmpPath = "";
                    // Package name Nome + ".pkg.v" + Versione. For example, "ABC.pkg.v3". In V12
                    // the package file is saved to the path if it is missing.
                    string tmpName = this.Nome + ".pkg.v@@@";
                    tmpPath = _variazione._mPropertyBag[_variazione._mPropertyBag.FSSERVICESPATH].ToString() + "Template\\" + tmpName.Replace("@@@", Versione);
                    if (V12CommonHelper._IsV12Context) _CheckPackageVersionToFS(tmpPath);
                    return tmpPath;
                }
            }

            /// <summary>
            /// Reads DATA and ORA of the state row with the highest COUNTER for this report.
            /// Returns default(DateTime) when there is no row.
            /// </summary>
            public DateTime dataOraProcesso
            {
                get
                {
                    DateTime tmpDataOraElaborazione = new DateTime();
                    string tmpQuery = "SELECT DATA , ORA FROM VWASTATOPROCESSI WHERE BANCA= {0} AND COD_PRATICA= @CodPratica AND P_REPORT = {1} AND COUNTER = (SELECT MAX(COUNTER) FROM VWASTATOPROCESSI WHERE BANCA = {0}" +
                    "                   AND COD_PRATICA = @CodPratica AND P_REPORT = {1} )";
                    IDataReader tmpRead = this._variazione._mConnectDB.GetDataReader(string.Format(tmpQuery, this.Banca, this.PReport), new SqlParameter[] { new SqlParameter("@CodPratica", this.CodPratica ?? "") });
                    if (tmpRead.Read())
                    {
                        // The two columns are formatted through Comune, joined with a space, and
                        // parsed with DateTime.Parse using the current culture.
                        string tmpDtNow = NorbeNix.Comune.FormatDateFromDB(tmpRead["DATA"].ToString()) + " ";
                        tmpDtNow += NorbeNix.Comune.FormatTimeFromDB(tmpRead["ORA"].ToString());
                        tmpDataOraElaborazione = DateTime.Parse(tmpDtNow);
                    }
                    // The reader is closed here only on the normal path. An exception from Parse
                    // leaves it to the caller of GetDataReader.
                    tmpRead.Close();
                    tmpRead.Dispose();
                    return tmpDataOraElaborazione;
                }
            }

            /// <summary>
            /// Metodo che fa capire se lo stato della pratica report
            /// permette alcune operazioni, <br/>
            /// i report non sottoposti ad abilitazione veranno
            /// visualizzati su qualsiasi stato di avanzamento
            /// </summary>
            public DORSARIOPraticaIter IterAutorizzativo
            {
                // Each access builds a new DORSARIOPraticaIter for the current UserAbil, so
                // repeated reads repeat its work.
                get
                {
                    return new DORSARIOPraticaIter(this._variazione, this, this.UserAbil);
                }
            }


            /// <summary>
            /// Runs with recording off, FinalValuesStatic false and the loaded Parametri.
            /// </summary>
            internal PM.RDBIPkgAsync Esegui(string pConnStringDomi, string pConnStringDati, string pPeriodoRif, bool pKeepSlice, bool pIncludeZeroValue, string pUser, bool pGestore, bool pAsync)
            {
                try
                {
                    RTXProperty myProp = new RTXProperty();
                    myProp.RecordingFile = false;

                    return _esegui(pConnStringDomi, pConnStringDati, pPeriodoRif, myProp, false, pKeepSlice, pIncludeZeroValue, pUser, pGestore, pAsync, null, null);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            /// <summary>
            /// Like the previous overload, but pParam, when not null, replaces Parametri as the
            /// parameter list sent to the package.
            /// </summary>
            internal PM.RDBIPkgAsync Esegui(string pConnStringDomi, string pConnStringDati, string pPeriodoRif, bool pKeepSlice, bool pIncludeZeroValue, string pUser, bool pGestore, bool pAsync, SortedList pParam)
            {
                try
                {

                    RTXProperty myProp = new RTXProperty();
                    myProp.RecordingFile = false;
                    return _esegui(pConnStringDomi, pConnStringDati, pPeriodoRif, myProp, false, pKeepSlice, pIncludeZeroValue, pUser, pGestore, pAsync, pParam, null);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            /// <summary>
            /// Recording-file overload with an optional DIU buffer. The buffer is handed to the
            /// publisher only in the recording branch.
            /// </summary>
            internal PM.RDBIPkgAsync Esegui(string pConnStringDomi, string pConnStringDati, string pPeriodoRif,
                                            RTXProperty pRecordingFile,
                                            bool pKeepSlice, bool pIncludeZeroValue, string pUser, bool pGestore, bool pAsync, string pBufferDIU)
            {
                try
                {
                    return _esegui(pConnStringDomi, pConnStringDati, pPeriodoRif, pRecordingFile, false, pKeepSlice, pIncludeZeroValue, pUser, pGestore, pAsync, null, pBufferDIU);
                }
                catch (Exception ex)
                {
                    // The exception is written to the variazione's log writer before it is
                    // rethrown. _esegui has already logged it once.
                    _variazione._logWriter.WriteLine($"Eccezione--> : {ex.Message} {ex.StackTrace}");
                    throw ex;
                }
            }

            /// <summary>
            /// The only overload that passes FinalValuesStatic through. The parameters come from
            /// Parametri.
            /// </summary>
            internal PM.RDBIPkgAsync Esegui(string pConnStringDomi, string pConnStringDati, string pPeriodoRif,
                RTXProperty pRecordingFile, bool pFinalValuesStatic, 
                bool pKeepSlice, bool pIncludeZeroValue, string pUser, bool pGestore, bool pAsync)
            {
                try
                {
                    return _esegui(pConnStringDomi, pConnStringDati, pPeriodoRif, pRecordingFile, pFinalValuesStatic, pKeepSlice, pIncludeZeroValue, pUser, pGestore, pAsync, null, null);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            /// <summary>
            /// Reopens the report and lets the phase activation run normally (pForceNoExec false).
            /// </summary>
            public void Riapri(string pUser)
            {
                this.Riapri(pUser, false);
            }

            /// <summary>
            /// Requires a practice that is not frozen and a report in state Terminato. It
            /// reinitializes the phases from this report's phase, then asks the variazione to
            /// activate the phase. _container must be set, which only the constructors taking a
            /// TrkPrtFaseReportParam do.
            /// </summary>
            public void Riapri(string pUser, bool pForceNoExec)
            {
                if (this._variazione.PraticaCongelata(this._container.GetStatoPratica()))
                    throw new DORSARIOApplicationException(this.GetType(), 1, "Lo stato della pratica non permette alcuna attività sulla pratica stessa");

                // Stato may run a database query here, unless the state is cached in the V12 web
                // context.
                if (this.Stato != DORSARIOVariazione.StatiReport.Terminato)
                    throw new DORSARIOApplicationException(this.GetType(), 1, "Report non chiuso: impossibile riaprire");

                // _Reinit returns "" on success and error text otherwise. The activation below
                // runs only after a clean reinitialization.
                string tmpStr = this._container._Reinit(this._container.CodFase, pUser, false, this.PReport.ToString());
                if (tmpStr != "") throw new DORSARIOApplicationException(this.GetType(), 1, "Errore in reinizializzazione fasi successive: " + tmpStr);


                this._variazione.AttivaFase(this.Banca.ToString(), this.CodPratica, pUser, pForceNoExec);
            }

            /// <summary>
            /// Marks a process report as Terminato. It throws when the practice is frozen, the
            /// report is not a Process, or it is already Terminato. Like Riapri, it needs
            /// _container.
            /// </summary>
            public void Chiudi(string pUser)
            {
                if (this._variazione.PraticaCongelata(this._container.GetStatoPratica()))
                    throw new DORSARIOApplicationException(this.GetType(), 1, "Lo stato della pratica non permette alcuna attività sulla pratica stessa");
                if (this.Tipologia != ValoriTipologia.Process)
                    throw new DORSARIOApplicationException(this.GetType(), 1, "Report non pertinente (non è un processo): impossibile chiudere");
                if (this.Stato == DORSARIOVariazione.StatiReport.Terminato)
                    throw new DORSARIOApplicationException(this.GetType(), 1, "Report già chiuso");

                // The last two flags are passed as true and false.
                this._variazione.AggiornaStatoReport(this.Banca.ToString(), this.CodPratica, this.PReport.ToString(), DORSARIOVariazione.StatiReport.Terminato, pUser, true, false);

            }

            /// <summary>
            /// Writes one log line through FileInOut, built from the execution fields. It reflects
            /// the last _esegui call, or the reset values if none ran.
            /// </summary>
            public void CreateFileLogWeb()
            {
                ES.FileInOut fileLog = new ES.FileInOut(this._variazione._mPropertyBag, this._variazione._logWriter);
                fileLog.banca = this.Banca.ToString();
                fileLog.tipoReport = this.Tipo;
                fileLog.nomeReport = this.Nome;
                fileLog.periodoRif = this.PeriodoRifExec;
                fileLog.gestore = this.Gestore;
                string par = "";
                // Parameters are joined in the sort order of Parametri. For example, A=1 and B=2
                // give "A=1;B=2".
                foreach (DictionaryEntry tmpParam in this.Parametri)
                {
                    DORSARIOPraticaReportParam tmpParamObj = (DORSARIOPraticaReportParam)tmpParam.Value;
                    if (par != "") par += ";";
                    par += tmpParamObj.Parametro + "=" + tmpParamObj.ValParametro;
                }
                fileLog.parametri = par;
                fileLog.utente = this.UserExec;
                fileLog.PReport = this.PReport.ToString();
                fileLog.WriteLogFile("Report richiesto da XLA Variazioni di Budget", this.StartTime.ToString(), this.EndTime.ToString());
            }

            /// <summary>
            /// One row per report, parameter and NDG. The LEFT JOINs keep the report row even when
            /// it has no parameters. Ordering by PARAMETRO then PROGRESSIVO_NDG keeps the rows of
            /// each parameter together, and the grouping in _LoadReport relies on that.
            /// </summary>
            private void _Load(int pBanca, string pCodPratica, int pPReport)
            {
                DateTime tmpTime = DateTime.Now;
                IDataReader tmpRead = this._variazione._mConnectDB.GetDataReader(string.Format(
                    "SELECT " +
                    "	R.BANCA, R.COD_PRATICA, '' AS DESCRIZIONE, '' AS DESCRIZIONE_ESTESA, '' AS PERIODO_RIF, '' AS TIPOLOGIA, '' AS MODALITA, '' AS DATA_CREAZIONE, '' AS DATA_AGGIORNAMENTO, '' AS DATA_ESPORTAZIONE, '' AS STATO_PRATICA, '' AS NUM_BUDGET, '' AS UID_CREAZIONE, '' AS UID_AGGIORNAMENTO, '' AS UID_ESPORTAZIONE, '' AS NOTE," +
                    "	R.P_REPORT AS P_REPORT_CONTAINER, R.P_REPORT AS P_REPORT, -1 AS PROGRESSIVO, '' AS FASE, '' AS D_FASE, " +
                    "	-1 AS PROGRESSIVO_REPORT, R.TIPO_REPORT, R.NOME_REPORT, R.TIPOLOGIA AS TIPOLOGIA_REPORT, R.DESCRIZIONE AS DESCRIZIONE_REPORT, R.FLAG_MANUALE, R.NUM_BUDGET AS NUM_BUDGET_REPORT, R.VERSIONE," +
                    "	M.PARAMETRO, M.DESCRIZIONE AS DESCRIZIONE_PARAMETRO, M.TIPO_ENTITA, M.COD_ENTITA, M.PUNTO_DI_VISTA, M.LIVELLO, M.VALORI_AMMESSI, M.VAL_DEFAULT,M.CELLA, M.TIPO, M.LUNGHEZZA, M.VAL_PARAMETRO, M.VAL_DESCRI AS DESCR_VAL_PARAM, " +
                    "	N.PROGRESSIVO AS PROGRESSIVO_NDG, N.NDG, N.INTESTAZIONE," +
                    "	-1 AS RILEVANZA" +
                    "  FROM VWAReport R LEFT OUTER JOIN VWAReportParametri M ON R.BANCA=M.BANCA AND R.COD_PRATICA=M.COD_PRATICA AND R.P_REPORT=M.P_REPORT" +
                    "              LEFT OUTER JOIN VWARepParNDG N ON M.BANCA=N.BANCA AND M.COD_PRATICA=N.COD_PRATICA AND M.P_REPORT=N.P_REPORT AND M.PARAMETRO=N.PARAMETRO" +
                    " WHERE R.BANCA={0} AND R.COD_PRATICA=@CodPratica AND R.P_REPORT={1}" +
                    "ORDER BY M.PARAMETRO, PROGRESSIVO_NDG", pBanca, pPReport.ToString()),
                    new SqlParameter[] { new SqlParameter("@CodPratica", pCodPratica ?? "") });
                // Name of the parameter on the previous row. "" marks that no row has been seen
                // yet.
                string tmpBackParam = "";
                Hashtable tmpReportAbil = null;
                // The enabled-report table is read only when a user is set. Otherwise ReportAbil
                // keeps its default of true.
                if (this.UserAbil != "") tmpReportAbil = this._variazione.GetReportAbil(this.ProfileAbil);
                // Accumulator passed by reference to _LoadReport. Each row is stored through
                // Buffer, and after each group is loaded ReadObject is replaced with a new empty
                // list.
                DORSARIOVariazione.TrkPrtFaseReportParam TmpTrkReport = new DORSARIOVariazione.TrkPrtFaseReportParam();
                while (tmpRead.Read())
                {
                    object[] myObj = new object[tmpRead.FieldCount];
                    tmpRead.GetValues(myObj);
                    this._LoadReport(myObj, tmpReportAbil, ref TmpTrkReport, ref tmpBackParam);
                }
                // Loads the last parameter group. _LoadReport loads a group only when a later row
                // starts a different parameter.
                if (TmpTrkReport.ReadObject != null && TmpTrkReport.ReadObject.Count > 0) this._LoadParams(TmpTrkReport);
                // Loads the attachments of type "R" for this report. If the query returned no
                // rows, Banca is still 0 and CodPratica "".
                DORSARIOPraticaAllegato._LoadAllegati(this._variazione, this.Allegati, this.Banca, this.CodPratica, "R", this.PReport.ToString());
                tmpRead.Close();
                tmpRead.Dispose(); tmpRead = null;
                // Logs the load time in milliseconds, measured from the start of _Load, at log
                // level 8.
                this._variazione._WriteLog(new ML.DORSARIODiaMessage(ML.DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Load Report", 1, this.UserAbil, System.DateTime.Now.Subtract(tmpTime).TotalMilliseconds, "Caricamento report: " + this.Nome), 8);
            }

            /// <summary>
            /// Handles one row. It fills the header on the first row, and it loads the pending
            /// parameter group when the parameter name changes.
            /// </summary>
            private void _LoadReport(object[] myObjReport, Hashtable myReportAbil, ref DORSARIOVariazione.TrkPrtFaseReportParam myOldObj, ref string myOldParam)
            {
                DORSARIOVariazione.TrkPrtFaseReportParam TmpTrkReport = new DORSARIOVariazione.TrkPrtFaseReportParam();
                TmpTrkReport.Buffer = myObjReport;
                // CodPratica is "" only before the first row, so the header comes from the first
                // row and later rows do not change it.
                if (this.CodPratica == "")
                {
                    this.Banca = TmpTrkReport.Banca;
                    this.CodPratica = TmpTrkReport.CodPratica;
                    this.PReport = TmpTrkReport.PReport;
                    this.PReportContainer = TmpTrkReport.PReportContainer;
                    this.Tipo = TmpTrkReport.TipoReport;
                    this.Nome = TmpTrkReport.NomeReport;
                    this.Tipologia = TmpTrkReport.TipologiaReport;
                    this.Descrizione = TmpTrkReport.DescrizioneReport;
                    this.FlagManuale = TmpTrkReport.FlagManuale;
                    this.NumBudget = TmpTrkReport.NumBudget;
                    this.Versione = TmpTrkReport.Versione;
                    this.Progressivo = TmpTrkReport.ProgressivoReport;
                    //ABIL
                    if (myReportAbil != null) this.ReportAbil = myReportAbil.ContainsKey(this.Tipo + this.Nome);
                }
                // Group boundary: the previous rows belong to a different parameter. The
                // accumulated rows become one parameter, and the returned empty list starts the
                // next group.
                if (myOldParam != "" && TmpTrkReport.Parametro != myOldParam)
                {
                    myOldObj.ReadObject = this._LoadParams(myOldObj);
                }
                myOldParam = TmpTrkReport.Parametro;

                // The current row is stored after the boundary check, so it becomes the first row
                // of the new group rather than the last row of the old one.
                myOldObj.Buffer = myObjReport;
            }

            /// <summary>
            /// Same header filling and grouping as _Load and _LoadReport, applied to rows already
            /// held in memory. The accumulator is local here.
            /// </summary>
            private void _Load(DORSARIOVariazione.TrkPrtFaseReportParam pTrkReport)
            {
                DateTime tmpTime = DateTime.Now;
                string tmpBackParam = "";
                Hashtable tmpReportAbil = null;                
                if (this.UserAbil != "") tmpReportAbil = this._variazione.GetReportAbil(this.ProfileAbil);

                DORSARIOVariazione.TrkPrtFaseReportParam TmpTrkReport = new DORSARIOVariazione.TrkPrtFaseReportParam();
                DORSARIOVariazione.TrkPrtFaseReportParam TmpOldObj = new DORSARIOVariazione.TrkPrtFaseReportParam();
                foreach (object[] tmpObj in pTrkReport.ReadObject)
                {
                    TmpTrkReport.Buffer = tmpObj;
                    if (this.CodPratica == "")
                    {
                        this.Banca = TmpTrkReport.Banca;
                        this.CodPratica = TmpTrkReport.CodPratica;
                        this.PReport = TmpTrkReport.PReport;
                        this.PReportContainer = TmpTrkReport.PReportContainer;
                        this.Tipo = TmpTrkReport.TipoReport;
                        this.Nome = TmpTrkReport.NomeReport;
                        this.Tipologia = TmpTrkReport.TipologiaReport;
                        this.Descrizione = TmpTrkReport.DescrizioneReport;
                        this.FlagManuale = TmpTrkReport.FlagManuale;
                        this.NumBudget = TmpTrkReport.NumBudget;
                        this.Versione = TmpTrkReport.Versione;
                        this.Progressivo = TmpTrkReport.ProgressivoReport;
                        //ABIL
                        if (tmpReportAbil != null) this.ReportAbil = tmpReportAbil.ContainsKey(this.Tipo + this.Nome);
                    }
                    if (tmpBackParam != "" && TmpTrkReport.Parametro != tmpBackParam)
                    {
                        TmpOldObj.ReadObject = this._LoadParams(TmpOldObj);
                    }
                    tmpBackParam = TmpTrkReport.Parametro;

                    TmpOldObj.Buffer = tmpObj;
                }
                // Loads the last group after the loop, as _Load does.
                if (TmpOldObj.ReadObject.Count > 0) this._LoadParams(TmpOldObj);
                DORSARIOPraticaAllegato._LoadAllegati(this._variazione, this.Allegati, this.Banca, this.CodPratica, "R", this.PReport.ToString());

                this._variazione._WriteLog(new ML.DORSARIODiaMessage(ML.DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Load Report", 1, this.UserAbil, System.DateTime.Now.Subtract(tmpTime).TotalMilliseconds, "Caricamento report: " + this.Nome), 8);
            }

            /// <summary>
            /// Builds one parameter from the accumulated rows of a group, with or without user
            /// authorization, and adds it to Parametri. It always returns a new empty ArrayList,
            /// which callers use to reset the accumulator.
            /// </summary>
            private ArrayList _LoadParams(DORSARIOVariazione.TrkPrtFaseReportParam pTrkReport)
            {
                DORSARIOPraticaReportParam tmpParam = null;
                if (this.UserAbil != "")
                    tmpParam = new DORSARIOPraticaReportParam(this._variazione, pTrkReport, this.UserAbil, this.ProfileAbil, this);
                else
                    tmpParam = new DORSARIOPraticaReportParam(this._variazione, pTrkReport, this);
                // Groups whose parameter name is empty are not added to Parametri.
                if (tmpParam.Parametro != "")
                {
                    // SortedList.Add throws on a duplicate key. Because the rows arrive sorted by
                    // parameter, each name reaches this point once per load.
                    this.Parametri.Add(tmpParam.Parametro, tmpParam);
                }
                return new ArrayList();
            }

            /// <summary>
            /// Clears the per-execution fields before _esegui sets them again. FinalValuesStatic,
            /// RecordingFile, FinalFileResult and FinalMemoryResult are not cleared here: _esegui
            /// sets the first two right after, and the last two keep earlier values until a
            /// synchronous run replaces them.
            /// </summary>
            private void _ResetPropertyExec()
            {
                this.ConnStringDati = "";
                this.ConnStringDomi = "";
                this.KeepSlice = false;
                this.IncludeZeroValue = false;
                this.PeriodoRifExec = "";
                this.UserExec = "";
                this.Gestore = false;
                this.FinalResult = null;
                this.StartTime = System.DateTime.Now;
                this.EndTime = System.DateTime.Now;
            }

            /// <summary>
            /// Builds a SQL Server definition with the SQL trace threshold and log file taken from
            /// the property bag.
            /// </summary>
            private DM.RDBDBDefinition _GetConnectionDef(string pConnString)
            {
                DM.RDBDBDefinition conn = new DM.RDBDBDefinition();
                int iLogErrorLevel = 0;

                // A non-empty LOG_ERROR_LEVEL must be numeric, or Convert.ToInt32 throws. An empty
                // value leaves the threshold at 0.
                if (this._variazione._mPropertyBag[this._variazione._mPropertyBag.LOG_ERROR_LEVEL].ToString() != "" 
                    && this._variazione._mPropertyBag[this._variazione._mPropertyBag.LOG_ERROR_LEVEL].ToString() != null)
                        iLogErrorLevel = Convert.ToInt32(this._variazione._mPropertyBag[this._variazione._mPropertyBag.LOG_ERROR_LEVEL].ToString());

                conn.DBProvider = DM.RDBDBDefinition.DBProviderType.Sql;
                conn.ThresholdLevelForSQLTrace = iLogErrorLevel;
                conn.NameFileLog = this._variazione._mPropertyBag[this._variazione._mPropertyBag.LOG_SQL_PATH].ToString();
                conn.ConnectionString = pConnString;
                return conn;
            }

            /// <summary>
            /// Shared body of every Esegui overload. It stores the execution settings, opens both
            /// connections, creates and configures the package, builds the parameter table and runs
            /// it. It returns the async handle, or null when run synchronously.
            /// </summary>
            private PM.RDBIPkgAsync _esegui(string pConnStringDomi, string pConnStringDati, string pPeriodoRif, 
                RTXProperty pRecordingFile, bool pFinalValuesStatic,
                bool pKeepSlice, bool pIncludeZeroValue, string pUser, bool pGestore, bool pAsync, SortedList pParam, string pBufferDIU)
            {
                DM.DORSARIOConnection tmpDsDati = null;
                DM.DORSARIOConnection tmpDsDomi = null;
                PM.RDBIPkgAsync RetValue = null;
                try
                {
                    // The reset runs first, so values left from a previous run never leak into
                    // this one.
                    this._ResetPropertyExec();
                    this.StartTime = System.DateTime.Now;
                    this.ConnStringDati = pConnStringDati;
                    this.ConnStringDomi = pConnStringDomi;
                    this.RecordingFile = pRecordingFile;
                    FinalValuesStatic = pFinalValuesStatic;
                    this.PeriodoRifExec = pPeriodoRif;
                    this.UserExec = pUser;
                    this.Gestore = pGestore;
                    this.KeepSlice = pKeepSlice;
                    this.IncludeZeroValue = pIncludeZeroValue;
                    // Year and month come from the period string and are passed to the package.
                    int Anno = Convert.ToInt32(this.PeriodoRifExec.Substring(0, 4));
                    int Mese = Convert.ToInt32(this.PeriodoRifExec.Substring(4, 2));

                    // Both connections are disposed in finally, whatever the outcome. Only their
                    // CurrentDefinition is handed to the package.
                    tmpDsDati = new DM.DORSARIOConnection(this._GetConnectionDef(this.ConnStringDati));
                    tmpDsDomi = new DM.DORSARIOConnection(this._GetConnectionDef(this.ConnStringDomi));               

                    if (this.RecordingFile.RecordingFile)
                    {
                        // Recording branch. The package is created from Tipologia, Tipo, Nome and
                        // both file-system paths. Reading NomeCompletoFS and NomeCompletoReportFS
                        // in V12 may first save the files to disk.
                        this._execReport = NorbeNix.DORSARIOGetObject.GetReportingObject(this._variazione._mPropertyBag, "VARProcRepExecProp", this.Tipologia, this.Tipo, this.Nome, false, this.NomeCompletoFS,
                            this.NomeCompletoReportFS,
                            tmpDsDati.CurrentDefinition, tmpDsDomi.CurrentDefinition,
                            Mese, Anno,
                            this.Banca, (string)null,
                            true, false);

                        // Writes the current FSSERVICESPATH to the log.
                        this._variazione._logWriter.WriteLine($@"Ripristinato FSServicePath: {this._variazione._mPropertyBag[this._variazione._mPropertyBag.FSSERVICESPATH]}");

                        // The audit connection is set here and again after the branch, with the
                        // same value.
                        if (this._variazione._mPropertyBag.ContainsKey("DBAuditConnectionString")) this._execReport.DBAuditConnectionString = this._variazione._mPropertyBag["DBAuditConnectionString"].ToString();

                        this._execReport.RequestUser = pUser;
                        this._execReport.RequestContext = "Variazioni";

                        // The DIU data is handed to the publisher only when a buffer was supplied.
                        if (pBufferDIU != null)
                            this._execReport.Publisher.PP.DIUDataAsBuffer = pBufferDIU;

                        this._execReport.Publisher.PP.ForcePublisherWithNoData = true;

                        // Option FEED_UDV_L, default "N". Only the value "S" switches the
                        // publisher to in-memory text.
                        WOption systemOption = new WOption(this._variazione._mPropertyBag);
                        if ("S" == systemOption.GetOption(systemOption.TIPO_SYSTEM, systemOption.ENTITA_SYSTEM, systemOption.OPTION_VARIAZIONI_BUDGET, "FEED_UDV_L", "N"))
                            this._execReport.Publisher.PP.TxtInMemory = true;

                        //modifica inibizione update per le note di livello descrizione.
                        this._execReport.Publisher.PP.ForceSkipRefreshDescription = true;

                        // FORCE_USE_ADAPTER is copied as text, with "" when the option is absent.
                        this._execReport.Publisher.PP.ForceUseAdapter = systemOption.GetOption(systemOption.TIPO_SYSTEM, systemOption.ENTITA_SYSTEM, systemOption.OPTION_VARIAZIONI_BUDGET, "FORCE_USE_ADAPTER", "");
                        // With TraceVar set, each duration event of the package goes to
                        // _execReport_DurationLogForAudit.
                        if (this._variazione.TraceVar) this._execReport.DurationLogForAudit += _execReport_DurationLogForAudit;
                    }
                    else
                    {
                          // Non-recording branch. The package is created from the property format
                          // and the package path only.
                          this._execReport = NorbeNix.DORSARIOGetObject.GetReportingObject(
                                                                               this._variazione._mPropertyBag.ReportingPropertyFormat
                                                                               , this.NomeCompletoFS                                                                               
                                                                               , tmpDsDati.CurrentDefinition
                                                                               , tmpDsDomi.CurrentDefinition
                                                                               , Mese
                                                                               , Anno
                                                                               , this.Banca
                                                                               , (string)null
                                                                               , true
                                                                               , false);

                          // The request address is set only when the property bag has
                          // ReportingRequestAddress.
                          if (this._variazione._mPropertyBag.ContainsKey("ReportingRequestAddress"))
                              this._execReport.RequestAddress=  this._variazione._mPropertyBag["ReportingRequestAddress"].ToString();
                    }

                    // Settings from here on apply to both branches.
                    this._execReport.ThreadIdentity = _variazione._wi;

                    //inizializzazione audit
                    if (this._variazione._mPropertyBag.ContainsKey("DBAuditConnectionString")) this._execReport.DBAuditConnectionString = this._variazione._mPropertyBag["DBAuditConnectionString"].ToString();


                    this._execReport.RequestUser = pUser;
                    this._execReport.RequestContext = "Variazioni";
                    this._execReport.FinalValuesStatic = this.FinalValuesStatic;

                    // Copies the recording paths into the package. When the property bag type
                    // exposes a SetReportingRtxListOptions method, it is found by reflection and
                    // called with the package.
                    if (this.RecordingFile.RecordingFile)
                    {
                        this._execReport.RecordingFileProperties.RecordingFile = this.RecordingFile.RecordingFile;
                        this._execReport.RecordingFileProperties.RtxPath = this.RecordingFile.RtxPath;
                        this._execReport.RecordingFileProperties.RtxPathTempFile = this.RecordingFile.RtxPathTempFile;
                        this._execReport.RecordingFileProperties.RtxConnectDBDomini = this.RecordingFile.RtxConnectDBDomini;
                        if (this._variazione._mPropertyBag.GetType().GetMethod("SetReportingRtxListOptions") != null)
                            this._variazione._mPropertyBag.GetType().GetMethod("SetReportingRtxListOptions").Invoke(this._variazione._mPropertyBag, new object[] { this._execReport });
                    }

                    this._execReport.IncludeZeroValue = this.IncludeZeroValue;

                    Hashtable myParams = new Hashtable();
                    SortedList tmpParams = pParam;
                    // A list passed by the caller replaces the loaded Parametri.
                    if (tmpParams == null) tmpParams = this.Parametri;
                    foreach (DictionaryEntry tmpParam in tmpParams)
                    {
                        DORSARIOPraticaReportParam tmpRepPar = (DORSARIOPraticaReportParam)tmpParam.Value;
                        // The separator and ten zeros are appended to the value sent, not to the
                        // parameter object, which may be the one held in Parametri: a later
                        // execution sends the same value.
                        string tmpValParametro = tmpRepPar.ValParametro;
                        if (tmpRepPar.Parametro == "RDBVBNUMPRATICA" && tmpRepPar.PuntoDiVista == "TOTPRT")
                            tmpValParametro = tmpRepPar.ValParametro + DORSARIOVariazione.cSepElem + "0000000000";

                        //Array Mode [0]=TipoPar, [1]=dati, [2]=val, [3]=liv, [4]=boltype
                        string tmpValParam = tmpValParametro.Replace(DORSARIOVariazione.cSepElem, DORSARIOVariazione.cSepCol);
                        // Element 2 is the value with cSepElem replaced by cSepCol. For entity
                        // type "11" it is prefixed by the entity code padded to three digits and
                        // cSepCol, so code "7" gives "007". Element 3 is the level, for example
                        // Livello 2 with KeepSlice gives "002", otherwise "000". Element 4 is
                        // null.
                        string[] tmpParams1 = { tmpRepPar.TipoEntita, tmpRepPar.PuntoDiVista, tmpRepPar.TipoEntita == "11" ? tmpRepPar.CodEntita.PadLeft(3, '0') + DORSARIOVariazione.cSepCol + tmpValParam : tmpValParam, this.KeepSlice ? tmpRepPar.Livello.ToString("000") : "000", null };
                        // Keyed by the Parametro property. Hashtable.Add throws if two entries
                        // share a name.
                        myParams.Add(tmpRepPar.Parametro, tmpParams1);
                    }
                    // An empty table is sent as null, not as an empty Hashtable.
                    if (myParams.Count == 0) myParams = null;

                    if (pAsync)
                    {
                        // The feedback object carries bank, practice, report and user, and the
                        // returned handle is the method's result. FinalResult is not filled on
                        // this path.
                        RetValue = this._execReport.ExecuteAsync(new DORSARIOPraticaReportFeedback(this._variazione, this.Banca.ToString(), this.CodPratica, this.PReport.ToString(), this.UserExec), null, myParams);

                    }
                    else
                    {

                        // Synchronous run. The results are read from the package right after.
                        this._execReport.Execute(myParams);
                        this.FinalResult = this._execReport.FinalResult;
                        //new solution 
                        foreach (DictionaryEntry tmpFinalResult in this.FinalResult)
                        {
                            // A result whose first element is a string names a table. That element
                            // is replaced by a reader over all the table's columns except ROWID,
                            // ordered by ROWID. For example, columns ROWID, A and B give "SELECT
                            // A,B FROM T ORDER BY ROWID".
                            if (((ArrayList)tmpFinalResult.Value)[0].GetType() == typeof(string))
                            {
                                IDataReader tmpInfoTable = DM.DORSARIODataUtils.GetSQLFieldsFromTable(tmpDsDati, ((ArrayList)tmpFinalResult.Value)[0].ToString());
                                string tmpFields = "";
                                while (tmpInfoTable.Read())
                                    if (tmpInfoTable[0].ToString().ToUpper() != "ROWID")
                                        tmpFields = tmpFields + "," + tmpInfoTable[0].ToString();
                                tmpInfoTable.Close();
                                tmpInfoTable.Dispose();
                                ((ArrayList)tmpFinalResult.Value)[0] = tmpDsDati.GetDataReader("SELECT " + tmpFields.Substring(1) + " FROM " + ((ArrayList)tmpFinalResult.Value)[0].ToString() + " ORDER BY ROWID ");
                            }
                        }
                        // File and stream results are copied only on the synchronous path.
                        this.FinalFileResult = this._execReport.FinalFileResult;
                        this.FinalMemoryResult = this._execReport.FinalMemoryResult;
                    }

                    // Not reached on failure, so EndTime keeps the reset value.
                    this.EndTime = System.DateTime.Now;
                }
                catch (Exception ex)
                {
                    // Logs message and stack trace, then rethrows to the Esegui overload.
                    this._variazione._logWriter.WriteLine($@"Eccezione--> : {ex.Message} {ex.StackTrace}");
                    throw ex;
                }
                finally
                {
                    if (tmpDsDati != null)
                    {
                        tmpDsDati.Dispose();
                        tmpDsDati = null;
                    }
                    if (tmpDsDomi != null)
                    {
                        tmpDsDomi.Dispose();
                        tmpDsDomi = null;
                    }
                }
                // null unless the run was asynchronous.
                return RetValue;
            }

            /// <summary>
            /// Audit handler for duration events. The first event with a given key traces "INI"
            /// with the report name and starts a list. Each later event with that key traces "END"
            /// with milliseconds since the first one. For example, an event 1500 ms after the first
            /// gives "END [key] Durata: 1500". Both traces are tagged with the package's first
            /// practice number.
            /// </summary>
            private void _execReport_DurationLogForAudit(object source, PM.DORSARIOPackage.DurationLogEventArgs args)
            {
                if (_durationReportingDetails.ContainsKey(args.Key))
                {
                    // The elapsed time is always measured from element 0, the first event of the
                    // key, not from the previous one.
                    DM.DORSARIODataUtils.TRACE_SPOT(_variazione._mConnectDB.CurrentDefinition.ConnectionStringEx, new string[] { ((PM.DORSARIOPackage)source).BudgetVarNumPratiche[0],
                                            $@"END [{args.Key}] Durata: {(long)args.Now.Subtract(_durationReportingDetails[args.Key][0].Now).TotalMilliseconds}" });
                    _durationReportingDetails[args.Key].Add(args);
                }
                else
                {
                    DM.DORSARIODataUtils.TRACE_SPOT(_variazione._mConnectDB.CurrentDefinition.ConnectionStringEx, new string[] { ((PM.DORSARIOPackage)source).BudgetVarNumPratiche[0],
                                            $@"INI [{args.Key}] Report: {((PM.DORSARIOPackage)source).NameReport}" });
                    _durationReportingDetails.Add(args.Key, new List<PM.DORSARIOPackage.DurationLogEventArgs>() { args });
                }
            }

            #region IDisposable Members

            /// <summary>
            /// Releases only the package kept from the last execution. The connections are disposed
            /// at the end of each _esegui.
            /// </summary>
            public void Dispose()
            {
                if (this._execReport != null)
                {
                    _execReport.Dispose();
                    this._execReport = null;
                }
            }

            #endregion

            #region Members for V12

            /// <summary>
            /// Cached state for StatoV12, null until first read. Being internal and settable, other
            /// classes in the assembly can preset it or clear it to force a new read.
            /// </summary>
            internal DORSARIOVariazione.StatiReport? _StatoInternal { get; set; }
            /// <summary>
            /// Raccoglie lo stato dell'ultima azione effettuata per il report
            /// </summary>
            /// <remarks>
            /// Lo stato viene letto una sola volta con _GetRealtimeStato e poi mantenuto in memoria.
            /// </remarks>
            public DORSARIOVariazione.StatiReport StatoV12
            {
                get
                {
                    // The query runs only while no value is cached. After that the same state is
                    // returned until _StatoInternal is changed.
                    if (!this._StatoInternal.HasValue) this._StatoInternal = this._GetRealtimeStato();
                    return this._StatoInternal.Value;
                }
            }

            /// <summary>
            /// Riferimenti del record di log di errore, letti dalla descrizione dell'ultimo stato in errore
            /// dopo il marcatore "[@" e separati da virgola.
            /// </summary>
            public string[] LogErrorReference
            {
                get
                {
                    return this._GetLogErrorReference();
                }
            }
            #endregion
            #region Internal Function for V12
            /// <summary>
            /// Nel modello v12, il report verrà sempre salvato localmente
            /// </summary>
            /// <param name="PathComplete"></param>
            private void _CheckPackageVersionToFS(string PathComplete)
            {
                // Saves the package only when the file is missing. Versione must parse as an
                // integer, or Int32.Parse throws.
                if(!System.IO.File.Exists(PathComplete)) DORSARIO.WebBdgVar.Common.WebBdgVarHelper.SavePackgeToFS(this._variazione.V12BaseHelper.GetDBWebBudgetDefinition(), this.PReport, Int32.Parse(this.Versione), PathComplete);
            }
            /// <summary>
            /// Nel modello v12, il report verrà sempre salvato localmente
            /// </summary>
            /// <param name="PathComplete"></param>
            private void _CheckReportVersionToFS(string PathComplete)
            {
                // Same as _CheckPackageVersionToFS, but for the report template file.
                if (!System.IO.File.Exists(PathComplete)) DORSARIO.WebBdgVar.Common.WebBdgVarHelper.SaveReportToFS(this._variazione.V12BaseHelper.GetDBWebBudgetDefinition(), this.PReport, Int32.Parse(this.Versione), PathComplete);
            }
            /// <summary>
            /// Reads the state of the row with the highest COUNTER. Stato uses it directly outside
            /// the V12 web context, and StatoV12 uses it once to fill its cache.
            /// </summary>
            private DORSARIOVariazione.StatiReport _GetRealtimeStato()
            {
                string tmpQuery = string.Format("SELECT TOP 1 STATO_PROCESSO FROM VWAStatoProcessi WHERE BANCA={0} AND COD_PRATICA=@CodPratica AND P_REPORT={1} ORDER BY COUNTER DESC", this.Banca, this.PReport);
                object obj = this._variazione._mConnectDB.GetSingleValue(tmpQuery, new SqlParameter[] { new SqlParameter("@CodPratica", this.CodPratica ?? "") });
                // When there is no row, or the value is a database null, the result is NonDefinito.
                // Any other value is cast to the enum as an integer, without checking that it is
                // defined.
                return obj == null || obj == DBNull.Value ? DORSARIOVariazione.StatiReport.NonDefinito : (DORSARIOVariazione.StatiReport)Convert.ToInt32(obj);
            }
            private string[] _GetLogErrorReference()
            {
                // The state TerminatoConErrori is passed through the format string. The query takes
                // only the most recent row with that state, ordered by COUNTER descending.
                string tmpQuery = string.Format("SELECT TOP 1 DESCRIZIONE FROM VWAStatoProcessi WHERE BANCA={0} AND COD_PRATICA=@CodPratica AND P_REPORT={1} AND STATO_PROCESSO={2} ORDER BY COUNTER DESC", this.Banca, this.PReport, (int)DORSARIOVariazione.StatiReport.TerminatoConErrori);
                object obj = this._variazione._mConnectDB.GetSingleValue(tmpQuery, new SqlParameter[] { new SqlParameter("@CodPratica", this.CodPratica ?? "") });
                // No error row, or a database null, gives an empty array rather than null.
                if (obj == null || obj == DBNull.Value) return new string[] { };
                var value = obj?.ToString() ?? "";
                // Without the "[@" marker there are no references, and an empty array is returned.
                int tmpPos = value.IndexOf("[@");
                if (tmpPos == -1) return new string[] { };
                // Takes everything after the marker, removes every "]" and splits on commas. For
                // example, "x [@A,B] tail" gives "A,B tail", then {"A", "B tail"}.
                return value.Substring(tmpPos + 2).Replace("]", "").Split(',');
            }
            #endregion
        }
    }
}
