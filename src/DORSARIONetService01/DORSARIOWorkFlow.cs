/*
 * Loads a pratica's attachments and phases from the VWA* views, and reopens or reinitializes
 * phases. A DORSARIOPraticaFase is built from tracking rows grouped by report. Each group becomes
 * a DORSARIOPraticaReport stored in ReportsAll and, when the working user may read it, also in
 * Reports; the phase's "F" attachments are loaded afterwards. Database access goes through the
 * shared DORSARIOVariazione connection, and the owning DORSARIOPratica (_container) supplies the
 * pratica state and the chain of following phases. Riapri and Reinizializza check state, call
 * _Reinit to clear state, iter and optionally data rows phase by phase, then call AttivaFase.
 * Phase state comes from each report's latest VWAStatoProcessi row and is cached in the V12 web
 * context.
 */
using System;
using System.Data;
using System.Collections;
using System.Data.SqlClient;


using DORSARIOLogger;
using DORSARIODataManager;
using NorbeNix;


#region Namespace NorbeNix.DORSARIONetService01

namespace NorbeNix.DORSARIONetService01
{
    #region Class DORSARIOPraticaAllegato
    #region class DORSARIOPraticaAllegato
    /// <summary>
    /// Classe rappresentativa dell'allegato associato alla pratica.
    /// </summary>
    public class DORSARIOPraticaAllegato
    {
        #region Proprietà Private

        /// <summary>
        /// Supplies the shared connection that _Load queries through, so it is set before _Load
        /// runs.
        /// </summary>
        private DORSARIOVariazione _variazione = null;
        #endregion

        #region Proprietà Pubbliche

        /// <summary>Codice banca-cliente.</summary>
        public int Banca = 0;
        /// <summary>Codice pratica.</summary>
        public string CodPratica = "";
        /// <summary>Codice tipologia associata all'allegato (es. lettera di accompagnamento, ...)</summary>
        public string Tipologia = "";
        /// <summary>Progressivo della tipologia di allegato (non si possono inserire 2 lettere di accompagnamento...)</summary>
        public int PTipologia = 0;
        /// <summary>N° di file allegati alla pratica (P=path,U=doc MetaDoc,L=doc MetaDoc Locale)</summary>
        public int PAllegati = 0;

        /// <summary>
        /// Filled from VWAAllegati by _Load. Path, Descrizione and FlagUtente stay empty when no
        /// row matches the key.
        /// </summary>
        public string Path = "";
        public string Descrizione = "";
        public string FlagUtente = "";
        #endregion

        #region Constructors

        /// <summary>
        /// The key fields are stored before _Load because its query is built from them, so the
        /// attachment is read from the database during construction.
        /// </summary>
        public DORSARIOPraticaAllegato(DORSARIOVariazione pVariazione, int pBanca, string pCodPratica, string pTipologia, int pPTipologia)
        {
            _variazione = pVariazione;

            Banca = pBanca;
            CodPratica = pCodPratica;
            Tipologia = pTipologia;
            PTipologia = pPTipologia;

            _Load();
        }
        #endregion

        #region Private

        private void _Load()
        {
            // Reads only the first matching row. The four keys go as parameters, with null codes
            // sent as empty strings, and the values read are trimmed of surrounding blanks.
            using (IDataReader myDr = _variazione._mConnectDB.GetDataReader("SELECT PATH,DESCRIZIONE,FLAG_UTENTE FROM VWAAllegati WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND TIPOLOGIA=@TIPOLOGIA AND P_ALLEGATO=@P_ALLEGATO",
                new SqlParameter("@BANCA", Banca), new SqlParameter("@COD_PRATICA", CodPratica ?? ""), new SqlParameter("@TIPOLOGIA", Tipologia ?? ""), new SqlParameter("@P_ALLEGATO", PTipologia)))
                if (myDr.Read())
                {
                    Path = myDr["PATH"].ToString().Trim();
                    Descrizione = myDr["DESCRIZIONE"].ToString().Trim();
                    FlagUtente = myDr["FLAG_UTENTE"].ToString().Trim();
                }
        }

        /// <summary>
        /// Adds to pAllegati one attachment for each VWAAllegati row of the pratica with the given type and key
        /// (key=TIPOLOGIA_PROGRESSIVO, the progressive being the row's P_ALLEGATO).
        /// </summary>
        internal static void _LoadAllegati(DORSARIOVariazione pVariazione, Hashtable pAllegati, int pBanca, string pCodPratica, string pTipologia, string pCodTipologia)
        {
            // All ids are gathered and the reader is disposed at the end of the using block before
            // any attachment is built, because each constructor runs its own query on the same
            // connection.
            ArrayList myIds = new ArrayList();
            using (IDataReader myDr = pVariazione._mConnectDB.GetDataReader("SELECT P_ALLEGATO FROM VWAAllegati WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND TIPOLOGIA=@TIPOLOGIA AND COD_TIPOLOGIA=@COD_TIPOLOGIA",
                new SqlParameter("@BANCA", pBanca), new SqlParameter("@COD_PRATICA", pCodPratica ?? ""), new SqlParameter("@TIPOLOGIA", pTipologia), new SqlParameter("@COD_TIPOLOGIA", pCodTipologia ?? "")))
                while (myDr.Read()) myIds.Add(Convert.ToInt32(myDr["P_ALLEGATO"]));
            // Assigning through the indexer replaces an entry with the same key instead of
            // throwing. For example, pTipologia "F" and P_ALLEGATO 3 give key "F_3".
            foreach (int myId in myIds)
                pAllegati[pTipologia + "_" + myId.ToString()] = new DORSARIOPraticaAllegato(pVariazione, pBanca, pCodPratica, pTipologia, myId);
        }
        #endregion
    }
    #endregion
    #endregion

    #region Class DORSARIOPraticaFase
    #region class DORSARIOPraticaFase
    /// <summary>Classe rappresentativa della fase della pratica.</summary>
    /// <remarks>
    /// Ogni fase rappresenta una richiesta di lavoro in sede centrale.
    /// Le variazioni possono essere scomposte in più fasi.
    /// Le richieste di lavoro possono contenere uno o più settori interessati alla variazione, così come ciascun settore può far parte di più richieste.
    /// Ogni singolo settore è rappresentato dalla classe DORSARIOPraticaReport.
    /// Il neuto di un oggetto dbGest, può comprendere pertanto più fasi, ciascuna effettuata su più settori.
    /// Accedendo ad una fase si ha quindi accesso all'elenco ridotto dei settori interessati alla variazione effettuata durante **quella** fase specifica.
    /// </remarks>
    public partial class DORSARIOPraticaFase
    {
        #region Proprietà Private

        private DORSARIOVariazione _variazione = null;
        /// <summary>
        /// The owning pratica, set only by the constructors that take tracking rows. Riapri,
        /// Reinizializza, _Reinit, GetStatoPratica and _LoadReports read it.
        /// </summary>
        internal DORSARIOPratica _container = null;
        #endregion

        #region Proprietà pubbliche

        /// <summary>Codice banca-cliente.</summary>
        public int Banca = 0;
        /// <summary>Codice pratica.</summary>
        public string CodPratica = "";
        /// <summary>Codice fase.</summary>
        public string CodFase = "";
        /// <summary>Descrizione fase.</summary>
        public string Descrizione = "";

        /// <summary>Codice utente di lavoro (solo per mod. locale)</summary>
        public string UserAbil = "";
        /// <summary>Abilitazione utente di lavoro (solo per mod. locale)</summary>
        public string ProfileAbil = "";

        /// <summary>
        /// Collezione (ordinata per key) contenente tutti i reports abilitata in lettura appartenenti alla fase.
        /// </summary>
        /// <remarks>
        /// Se viene indicato un user/profile di lavoro appartenente alla stessa banca-cliente,
        /// in fase di lettura vengono effettuati dei controlli su tutti i settori abilitati all'utente in lettura.
        /// Saranno caricati per il settore l'elenco delle variazioni non aventi conflitti con altri utenti (in riferimento alla fase corrente).
        /// </remarks>
        public SortedList Reports = null;
        /// <summary>
        /// Collezione di report come da Reports, ma di appoggio per recuperi da key.
        /// </summary>
        private Hashtable _reports = null;
        /// <summary>
        /// Collezione (ordinata per key) contenente tutti i reports appartenenti alla fase.
        /// </summary>
        public SortedList ReportsAll = null;
        /// <summary>
        /// Collezione di report come da ReportsAll, ma di appoggio per recuperi da key.
        /// </summary>
        private Hashtable _reportsAll = null;
        /// <summary>
        /// Collezione dei file allegati alla fase (key=TIPOLOGIA_PROGRESSIVO, item=DORSARIOPraticaAllegato)
        /// </summary>
        public Hashtable Allegati = null;
        #endregion

        #region Constructors

        public DORSARIOPraticaFase(DORSARIOVariazione pVariazione, int pBanca, string pCodPratica, string pCodFase)
        {
            _variazione = pVariazione;

            Reports = new SortedList();
            ReportsAll = new SortedList();
            _reports = new Hashtable();
            _reportsAll = new Hashtable();
            Allegati = new Hashtable();

            _Load(pBanca, pCodPratica, pCodFase);
        }

        /// <summary>
        /// Creates the collections first because _Load and _LoadReports add to them. _container is
        /// set first because _LoadReports reads its ReportsAll count.
        /// </summary>
        public DORSARIOPraticaFase(DORSARIOVariazione pVariazione, DORSARIOVariazione.TrkPrtFaseReportParam pTrkFasi, DORSARIOPratica pContainer)
        {
            _variazione = pVariazione;
            _container = pContainer;

            Reports = new SortedList();
            ReportsAll = new SortedList();
            _reports = new Hashtable();
            _reportsAll = new Hashtable();
            Allegati = new Hashtable();

            _Load(pTrkFasi);
        }

        /// <summary>
        /// Same as the previous constructor, but the working user and profile are set before _Load.
        /// This makes _LoadReports build user-checked reports and filter Reports by ReportAbil.
        /// </summary>
        public DORSARIOPraticaFase(DORSARIOVariazione pVariazione, DORSARIOVariazione.TrkPrtFaseReportParam pTrkFasi, string pUserAbil, string pProfileAbil, DORSARIOPratica pContainer)
        {
            _variazione = pVariazione;
            _container = pContainer;

            Reports = new SortedList();
            ReportsAll = new SortedList();
            _reports = new Hashtable();
            _reportsAll = new Hashtable();
            Allegati = new Hashtable();

            UserAbil = pUserAbil;
            ProfileAbil = pProfileAbil;

            _Load(pTrkFasi);
        }
        #endregion

        #region Properties

        /// <summary>Recupera una SortedList contenente tutti i parametri associati alla pratica esaminata.</summary>
        /// <remarks>
        /// Datalog di lavorazione fase
        /// </remarks>
        /// <returns>SortedList di DORSARIOPraticaReportParam</returns>
        public SortedList Parametri
        {
            // Rebuilt on every read by merging the parameters of all reports in ReportsAll.
            get
            {
                return _GetAllParam();
            }
        }

        public DORSARIOVariazione.StatiFase Stato
        {
            get
            {
                // In the V12 web context the state is computed once and cached in _StatoInternal;
                // elsewhere each read runs the VWAStatoProcessi query again.
                if(V12CommonHelper._IsV12ContextWeb)
                    return StatoV12;
                else
                    return _GetRealtimeStato();
            }
        }

        /// <summary>Recupera l'iter autorizzativo pratica.</summary>
        public DORSARIOPraticaIter IterAutorizzativo
        {
            // A new DORSARIOPraticaIter is built on each read, carrying this phase and its working
            // user.
            get
            {
                return new DORSARIOPraticaIter(_variazione, this, UserAbil);
            }
        }
        #endregion

        #region Public
        /// <summary>Recupera un report contenuto in quella fase.</summary>
        /// <param name="pPReport">Identificativo univoco numerico del report</param>
        public DORSARIOPraticaReport GetReport(int pPReport)
        {
            // Looks up by PReport in _reports, so only reports that entered Reports are found. An
            // unknown id yields null, since the Hashtable indexer returns null for missing keys.
            return (DORSARIOPraticaReport)_reports[pPReport];
        }

        #region metodi per lancio procedura rilancio-riapri

        /// <summary>
        /// Reopens a closed phase in four steps. It checks that the pratica is not frozen and that
        /// the phase is Chiusa, then clears state and iter rows of the starting phase and every
        /// following phase through _Reinit, keeping data and history. It then reactivates the
        /// pratica through AttivaFase. Any failure is thrown as DORSARIOApplicationException
        /// carrying its message.
        /// </summary>
        public void Riapri(string pCode, string pUser)
        {
            string myEx = "";

            #region LogInit
            _variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Ok, "Riapertura Fase", 0, 1, "L'utente " + pUser + " ha riaperto la fase " + pCode), 0);
            #endregion

            // PraticaCongelata is asked about the container's state, so a frozen pratica is
            // rejected before anything is deleted.
            if(_variazione.PraticaCongelata(_container.Stato))
            {
                myEx = "Lo stato della pratica non permette alcuna attività sulla pratica stessa";

                #region LogError
                _variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Riapertura Fase", 0, 1, myEx), 0);
                #endregion                
                throw new DORSARIOApplicationException(GetType(), 1, myEx);
            }

            // Stato may be the cached V12 value, so in the web context this check uses the state
            // from the first read.
            if(Stato != DORSARIOVariazione.StatiFase.Chiusa)
            {
                myEx = "La fase non è chiusa: impossibile riaprirla"; 
                #region LogError
                _variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Riapertura Fase", 0, 1, myEx), 0);
                #endregion                
                throw new DORSARIOApplicationException(GetType(), 1, myEx);
            }

            // pCode is the phase to start from, looked up in the container. _Reinit stops at the
            // first failure and returns its message, which is rethrown here.
            myEx = this._Reinit(pCode, pUser, false, null);
            if(myEx != "") throw new DORSARIOApplicationException(GetType(), 1, myEx);

            // Reached only after every phase in the chain was reset without error.
            _variazione.AttivaFase(_container.Banca.ToString(), _container.CodPratica, pUser);


            #region LogEndLavorazione
            _variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Ok, "Riapertura Fase", 0, 1, "Fase riaperta correttamente"), 0);
            #endregion

        }

        /// <summary>
        /// Unlike Riapri, the phase does not have to be closed. pDati is true, so _ReinitFase also
        /// deletes VWAStatiHistory, zeroes the UDV data and deletes VWADIU rows.
        /// </summary>
        public void Reinizializza(string pCode, string pUser)
        {
            string myEx = "";

            #region LogInit
            _variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Ok, "Reinizializzazione Fase", 0, 1, "L'utente " + pUser + " ha reinizializzato la fase " + pCode), 0);
            #endregion

            if(_variazione.PraticaCongelata(_container.Stato))
            {
                myEx = "Lo stato della pratica non permette alcuna attività sulla pratica stessa";

                #region LogError
                _variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Reinizializzazione Fase", 0, 1, myEx), 0);
                #endregion                
                throw new DORSARIOApplicationException(GetType(), 1, myEx);
            }

            myEx = this._Reinit(pCode, pUser, true, null);
            if(myEx != "") throw new DORSARIOApplicationException(GetType(), 1, myEx);

            _variazione.AttivaFase(_container.Banca.ToString(), _container.CodPratica, pUser);

            #region LogEndLavorazione
            _variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Ok, "Reinizializzazione Fase", 0, 1, "Fase reinizializzata correttamente"), 0);
            #endregion
        }

        public DORSARIOVariazione.StatiPratica GetStatoPratica()
        {
            return _container.Stato;
        }

        #endregion
        #endregion

        #region Internal

        /// <summary>
        /// Walks from phase pCodFase through each following phase given by GetFaseNext and resets
        /// each one with _ReinitFase. Returns "" on success or the first error message. The
        /// pPReport filter and mail sending apply only to the starting phase. Example: with phases
        /// F1, F2, F3, a start at F2 and pPReport "7", F2 resets only report 7 and may send mail,
        /// while F3 resets every report without mail.
        /// </summary>
        internal string _Reinit(string pCodFase, string pUser, bool pDati, string pPReport)
        {
            string myEx = "";
            int myR = 0;
            string myPReportFiltro = pPReport;
            WOption myO = new WOption(_variazione._mPropertyBag);
            DORSARIOPraticaFase myF = _container.GetFase(pCodFase);
            // An empty SOTTOPRATICA_CAMPO_UDV option means no phase is treated as a sub-pratica:
            // the sub-pratica phase list is not queried and stays empty.
            string myCampoUDV = myO.GetOption(myO.TIPO_SYSTEM, myO.ENTITA_SYSTEM, myO.OPTION_VARIAZIONI_BUDGET, "SOTTOPRATICA_CAMPO_UDV", "");

            ArrayList myFasiSottopr = new ArrayList();
            if(myCampoUDV != null && myCampoUDV.Trim() != "") myFasiSottopr = _variazione.getFasiSottopratica(this.Banca, this.CodPratica);

            while(myF != null)
            {
                bool mySendMails = false;

                // SEND_ITERMAIL is read only while myR is 0, so mails go out for the starting
                // phase alone, and only when the option is exactly "S".
                if(myR == 0 && "S" == myO.GetOption(myO.TIPO_SYSTEM, myO.ENTITA_SYSTEM, myO.OPTION_VARIAZIONI_BUDGET, "SEND_ITERMAIL", "N")) mySendMails = true;

                // Phases listed as sub-pratica phases pass the option's field on to AzzeraUDV; the
                // others pass null and use the overload without it.
                if(!myFasiSottopr.Contains(myF.CodFase))
                    myEx = this._ReinitFase(myF, pDati, myPReportFiltro, mySendMails, null);
                else
                {
                    if(myCampoUDV != null && myCampoUDV.Trim() != "")
                        myEx = this._ReinitFase(myF, pDati, myPReportFiltro, mySendMails, myCampoUDV);
                    else
                    {
                        myEx = "Nessun campo DB associato alla sottopratica. Impossibile reinizializzare";
                        #region LogError
                        _variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Reinizializzazione Fase", 0, 1, myEx), 0);
                        #endregion
                    }
                }

                 
                // Returns at the first failing phase; this method does not undo the phases already
                // processed.
                if(myEx != "") return myEx;

                myF = _container.GetFaseNext(myF.CodFase);
                // Clearing the filter after the first pass makes every later phase reset all of
                // its reports.
                myPReportFiltro = null;
                myR++;
            }

            return "";
        }

        /// <summary>
        /// Resets each report of myFase, which may differ from this phase, skipping Tipologia "V".
        /// When pPReport is given, only the report whose PReport text matches is reset. For each
        /// report it mails authorized iter users, deletes state and iter rows (plus history when
        /// pDati is true), and with pDati also zeroes UDV and deletes VWADIU rows. Bank and pratica
        /// for the deletes come from this phase's container. Returns "" or the first error message.
        /// </summary>
        private string _ReinitFase(DORSARIOPraticaFase myFase, bool pDati, string pPReport, bool pSendMail, string pCampoDbSottopratica)
        {
            string myEx = "";

            foreach(DictionaryEntry myD in myFase.ReportsAll)
            {
                DORSARIOPraticaReport myPrt = (DORSARIOPraticaReport)myD.Value;

                // pPReport is compared as text with PReport.ToString(); for example, "7" matches
                // report 7.
                if((pPReport == null || (pPReport != null && pPReport == myPrt.PReport.ToString())) && myPrt.Tipologia != "V")
                {
                    string[] myT = null;
                    string myDescrMail = "";
                    string myDescrMailAggiuntiva = "";

                    // Only pDati adds VWAStatiHistory, so reopening keeps the history while
                    // reinitializing clears it.
                    if(pDati)
                        myT = new string[] {
						"VWAStatoProcessi",
						"VWAIter",
                        "VWAStatiHistory"
                        };
                    else
                        myT = new string[] {
						"VWAStatoProcessi",
						"VWAIter"
                        };

                    if(pSendMail)
                    {
                        if(pDati)
                        {
                            myDescrMail = "Variazioni di budget. Reinizializzazione pratica numero: " + myPrt.CodPratica;
                            myDescrMailAggiuntiva = "La pratica numero " + myPrt.CodPratica + " per la banca " + myPrt.Banca.ToString() + " è stata reinizializzata.";
                        }
                        else
                        {
                            myDescrMail = "Variazioni di budget. riapertura pratica numero: " + myPrt.CodPratica;
                            myDescrMailAggiuntiva = "La pratica numero " + myPrt.CodPratica + " per la banca " + myPrt.Banca.ToString() + " è stata riaperta.";
                        }

                        // Recipients are read from VWAIter before the loop below deletes that
                        // report's VWAIter rows; in the reverse order there would be no one to
                        // mail. One mail is sent per UID with AUTORIZZATA='S'.
                        IDataReader myR = this._variazione._mConnectDB.GetDataReader("SELECT UID FROM VWAIter WHERE BANCA=" + myPrt.Banca.ToString() + " AND COD_PRATICA=@CodPratica AND P_REPORT=" + myPrt.PReport.ToString() + " AND AUTORIZZATA='S'", new SqlParameter[] { new SqlParameter("@CodPratica", myPrt.CodPratica ?? "") });
                        try
                        {
                            while(myR.Read()) this._variazione.SendIterMail(myPrt.Banca.ToString(), myPrt.CodPratica, myR["UID"].ToString(), myDescrMail, myDescrMailAggiuntiva);
                        }
                        finally
                        {
                            // The finally block closes the reader even when SendIterMail throws.
                            myR.Close(); myR.Dispose(); myR = null;
                        }
                    }

                    // Deletes run table by table. A failure is logged and its message returned,
                    // which skips the remaining tables and reports.
                    for(int i = 0; i < myT.Length; i++)
                    {
                        string mySql = "DELETE FROM " + myT[i] + " WHERE BANCA=" + this._container.Banca.ToString() + " AND COD_PRATICA=@CodPratica AND P_REPORT=" + myPrt.PReport.ToString();
                        try
                        {
                            this._variazione._mConnectDB.ExecuteSql(mySql, new SqlParameter[] { new SqlParameter("@CodPratica", this._container.CodPratica ?? "") });
                        }
                        catch(Exception myExc)
                        {
                            this._variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Reinizializzazione Fase", 0, 1, "Errore imprevisto in azzeramento " + myT[i] + " : " + myExc.Message), 0);
                            return myExc.Message;
                        }
                    }

                    // The data reset needs both the entity type for environment U and the DB field
                    // holding the pratica code. If either is missing, the reset ends with a logged
                    // message, after the deletes above have already run for this report.
                    if(pDati)
                    {
                        BudgetComune myC=new BudgetComune(_variazione._mPropertyBag);

                        string myTE=myC.GetTE(BudgetComune.Ambiente.U);
                        if(myTE=="")
                        {
                            myEx="Nessun tipo entità associato alla pratica (tabella RWDOPT), impossibile reinizializzare";
                            #region LogError
                            _variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error,"Reinizializzazione Fase",0,1,myEx), 0);
                            #endregion
                            return myEx;
                        }

                        // A separate connection to the variations database is built for this bank
                        // and environment U from the property bag's specific key. The pratica
                        // field lookup and AzzeraUDV use it instead of the shared connection.
                        DORSARIOConnection myCn=new DORSARIOConnection(_variazione._mPropertyBag.GetSpecificKey(_variazione._mPropertyBag.VARIAZIONIDBSTRING,new PBSKConnectionString(this.Banca.ToString(),BudgetComune.Ambiente.U.ToString(),null)));
                        string myCampoPratica=myC.GetCampoDBForTE(myCn,this._variazione._mPropertyBag[this._variazione._mPropertyBag.INSTALLAZIONE].ToString(),BudgetComune.Ambiente.U.ToString(),myTE);
                        if(myCampoPratica=="")
                        {
                            myEx="Nessun campo DB associato al codice pratica (tabella READIML), impossibile reinizializzare";
                            #region LogError
                            _variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error,"Reinizializzazione Fase",0,1,myEx), 0);
                            #endregion
                            return myEx;
                        }

                        #region Tabella UDV
                        string mySql;
                        try
                        {
                            // The overload taking pCampoDbSottopratica is used only for the
                            // sub-pratica phases selected in _Reinit.
                            if(pCampoDbSottopratica == null)
                                myC.AzzeraUDV(myCn, this._container.Banca.ToString(), myPrt.NumBudget, myCampoPratica, this._container.CodPratica, true);
                            else
                                myC.AzzeraUDV(myCn, this._container.Banca.ToString(), myPrt.NumBudget, myCampoPratica, this._container.CodPratica, true, pCampoDbSottopratica);
                        }
                        catch(Exception myExc)
                        {
                            this._variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Reinizializzazione Fase", 0, 1, "Errore imprevisto in azzeramento UDV : " + myExc.Message), 0);
                            return myExc.Message;
                        }
                        #endregion

                        #region Tabella DIU
                        // VWADIU rows are deleted after the UDV reset, and only when pDati is
                        // true.
                        mySql = "DELETE FROM VWADIU WHERE BANCA=" + this._container.Banca.ToString() + " AND COD_PRATICA=@CodPratica AND P_REPORT=" + myPrt.PReport.ToString();
                        try
                        {
                            this._variazione._mConnectDB.ExecuteSql(mySql, new SqlParameter[] { new SqlParameter("@CodPratica", this._container.CodPratica ?? "") });
                        }
                        catch(Exception myExc)
                        {
                            this._variazione.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Reinizializzazione Fase", 0, 1, "Errore imprevisto in azzeramento VWADIU : " + myExc.Message), 0);
                            return myExc.Message;
                        }
                        #endregion
                    }
                }
            }

            return "";
        }
        #endregion

        #region Private

        /// <summary>
        /// Merges parameters across ReportsAll in Progressivo order, and the first report holding a
        /// key wins. Example: if reports with Progressivo 1 and 2 both hold key "IMP", report 1's
        /// parameter is kept.
        /// </summary>
        private SortedList _GetAllParam()
        {
            SortedList myL = new SortedList();

            foreach(DictionaryEntry myD in this.ReportsAll)
            {
                DORSARIOPraticaReport myP = (DORSARIOPraticaReport)myD.Value;
                foreach(DictionaryEntry myD2 in myP.Parametri)
                {
                    DORSARIOPraticaReportParam myPar = (DORSARIOPraticaReportParam)myD2.Value;
                    if(!myL.ContainsKey(myD2.Key.ToString())) myL.Add(myD2.Key.ToString(), myPar);
                }
            }

            return myL;
        }

        private void _Load(int pBanca, string pCodPratica, string pCodFase)
        {
        }

        /// <summary>
        /// Builds the phase from tracking rows in which all rows of one report are adjacent. myA
        /// decodes the current row, and myB holds the current report's rows. myB is passed to
        /// _LoadReports when PReport changes and once more after the loop. Example: rows with
        /// PReport 5, 5, 8 load report 5 when the third row arrives and report 8 after the loop.
        /// </summary>
        private void _Load(DORSARIOVariazione.TrkPrtFaseReportParam pTrkFasi)
        {
            DateTime myTStart = DateTime.Now;

            int myPReport = -1;
            DORSARIOVariazione.TrkPrtFaseReportParam myA;
            DORSARIOVariazione.TrkPrtFaseReportParam myB;
            myA = default(DORSARIOVariazione.TrkPrtFaseReportParam);
            myB = default(DORSARIOVariazione.TrkPrtFaseReportParam);

            foreach(object[] myRD in pTrkFasi.ReadObject)
            {
                myA.Buffer = myRD;

                // Header fields are taken from the first row, the only point at which CodPratica
                // is still empty.
                if(this.CodPratica == "")
                {
                    this.Banca = myA.Banca;
                    this.CodPratica = myA.CodPratica;
                    this.CodFase = myA.Fase;
                    this.Descrizione = myA.DescrizioneFase;
                }

                if(myPReport != -1 && myA.PReport != myPReport)
                {
                    // The previous report's rows are loaded before the current row is added.
                    // ReadObject is then replaced with the empty list _LoadReports returns, so the
                    // next group starts empty.
                    myB.ReadObject = this._LoadReports(myB);
                }
                myPReport = myA.PReport;
                myB.Buffer = myRD;
            }

            // The last group is never followed by a PReport change, so it is loaded here.
            if(myB.ReadObject.Count > 0) this._LoadReports(myB);
            // Attachments use type "F" with the phase code as COD_TIPOLOGIA, so Banca, CodPratica
            // and CodFase must already be filled from the rows.
            DORSARIOPraticaAllegato._LoadAllegati(this._variazione, this.Allegati, this.Banca, this.CodPratica, "F", this.CodFase);
            #region Element Log
            // Logs the load time in milliseconds at level 6, together with the working user.
            this._variazione._WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Ok, "Load Fase", 1, this.UserAbil , DateTime.Now.Subtract(myTStart).TotalMilliseconds, "Caricamento fase: " + this.CodFase, null, new string[0]), 6);
            #endregion
        }

        /// <summary>
        /// Builds one report from a group of rows and registers it. A PReport already in
        /// _reportsAll is ignored, so a later group repeating it adds nothing. Returns a new empty
        /// list that the caller uses to reset its row buffer.
        /// </summary>
        private ArrayList _LoadReports(DORSARIOVariazione.TrkPrtFaseReportParam pTrkFase)
        {
            DORSARIOPraticaReport myRep = null;
            if(this.UserAbil != "")
                myRep = new DORSARIOPraticaReport(_variazione, pTrkFase, this.UserAbil, this.ProfileAbil, this);
            else
                myRep = new DORSARIOPraticaReport(_variazione, pTrkFase, this);                

            if(!this._reportsAll.ContainsKey(myRep.PReport))
            {
                // Reports of Tipologia "V" get Progressivo 10000 + the reports in this phase + the
                // reports in the container + 1, which sorts them above 10000. For example, 3 and
                // 20 already loaded give 10024. SortedList.Add throws if a Progressivo repeats.
                if(myRep.Tipologia == "V") myRep.Progressivo = 10000 + this.ReportsAll.Count + this._container.ReportsAll.Count + 1;
                this.ReportsAll.Add(myRep.Progressivo, myRep);
                this._reportsAll.Add(myRep.PReport, myRep);

                // A linked report is attached to its containing report, which must already be in
                // _reportsAll from an earlier group; otherwise the lookup returns null and the
                // call throws.
                if(myRep.PReport != myRep.PReportContainer) ((DORSARIOPraticaReport)this._reportsAll[myRep.PReportContainer]).ReportCollegati.Add(myRep.PReport, myRep);

                // Without a working user every report enters Reports and _reports; with one, only
                // reports whose ReportAbil is set do.
                if(this.UserAbil == "" || (this.UserAbil != "" && myRep.ReportAbil))
                {
                    this.Reports.Add(myRep.Progressivo, myRep);
                    this._reports.Add(myRep.PReport, myRep);                        
                }
            }

            return new ArrayList();
        }
        #endregion
    }
    #endregion
    #endregion

    #region V12
    public partial class DORSARIOPraticaFase
    {
        /// <summary>
        /// Cache for StatoV12, null until the first read. Its internal setter lets other code clear
        /// or preset it.
        /// </summary>
        internal DORSARIOVariazione.StatiFase? _StatoInternal { get; set; }
        /// <summary>
        /// Computes the state once through _GetRealtimeStato and returns the cached value
        /// afterwards. Later changes in VWAStatoProcessi are not seen until _StatoInternal is
        /// cleared.
        /// </summary>
        public DORSARIOVariazione.StatiFase StatoV12
        {
            get
            {
                if(!_StatoInternal.HasValue)
                    _StatoInternal = _GetRealtimeStato();

                return _StatoInternal.Value;
            }
        }        

        /// <summary>
        /// Derives the phase state from the latest VWAStatoProcessi row (the highest COUNTER) of
        /// each report listed for this phase in VWAPRA. With no rows the result stays NonDefinito.
        /// </summary>
        private DORSARIOVariazione.StatiFase _GetRealtimeStato()
        {
            DORSARIOVariazione.StatiFase myStato = DORSARIOVariazione.StatiFase.NonDefinito;
            string mySql = "SELECT * FROM VWAStatoProcessi A WHERE EXISTS(" +
                            " SELECT * FROM ( " +
                            " SELECT BANCA, COD_PRATICA, P_REPORT, MAX(COUNTER) AS COUNTER FROM VWAStatoProcessi WHERE BANCA={0} AND COD_PRATICA=@CodPratica AND P_REPORT IN ( SELECT P_REPORT FROM VWAPRA WHERE BANCA={0} AND COD_PRATICA=@CodPratica AND FASE=@CodFase  " +
                            " ) GROUP BY BANCA, COD_PRATICA, P_REPORT " +
                            " ) AS B " +
                            " WHERE BANCA=A.BANCA AND COD_PRATICA=A.COD_PRATICA AND P_REPORT=A.P_REPORT AND COUNTER=A.COUNTER " +
                            " ) ";

            // Banca is formatted into both {0} places; the pratica and phase codes go as
            // parameters, with null sent as empty.
            IDataReader myR = _variazione._mConnectDB.GetDataReader(string.Format(mySql, Banca), new SqlParameter[] { new SqlParameter("@CodPratica", CodPratica ?? ""), new SqlParameter("@CodFase", CodFase ?? "") });
            // Folds the rows one by one. Rows that are all Concluso give Chiusa, and an Ok row on
            // NonDefinito gives Pronta. Any other case gives InLavorazione, for example a Concluso
            // row after Pronta, or a row in another process state. Once the state is
            // InLavorazione, a Concluso row cannot bring back Chiusa. The second test compares
            // myStato's number with that of StatiProcesso.Ok.
            while(myR.Read())
            {
                if((myStato == DORSARIOVariazione.StatiFase.NonDefinito || myStato == DORSARIOVariazione.StatiFase.Chiusa) && Convert.ToInt32(myR["STATO_PROCESSO"].ToString()) == (int)DORSARIOVariazione.StatiProcesso.Concluso)
                    myStato = DORSARIOVariazione.StatiFase.Chiusa;
                else if((myStato == DORSARIOVariazione.StatiFase.NonDefinito || (int)myStato == (int)DORSARIOVariazione.StatiProcesso.Ok) && Convert.ToInt32(myR["STATO_PROCESSO"].ToString()) == (int)DORSARIOVariazione.StatiProcesso.Ok)
                {
                    myStato = DORSARIOVariazione.StatiFase.Pronta;
                }
                else
                {
                    myStato = DORSARIOVariazione.StatiFase.InLavorazione;
                }
            }

            myR.Close();
            myR.Dispose();
            myR = null;

            return myStato;
        }
    }
    #endregion
}
#endregion
