using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace NorbeNix.DORSARIONetService01
{
    public partial class DORSARIOPratica
    {
        #region Variables
        /// <summary>
        /// Riferimento all'oggetto di processo "variazione", contenente l'istanza di riferimento
        /// per tutte le operazioni accessorie di database, pathfile, logging, ecc.
        /// </summary>
        private DORSARIOVariazione _variazione = null;

        private DORSARIOLogger.DORSARIODiaWriter _diaWriter = null;

        #endregion Variables

        #region Internal Variables
        internal bool PraticaValida = true;
        #endregion Internal Variables


        #region Public variables
        /// <summary>
        /// Impostando questo flag, le sole informazioni di testata della pratica valorizzeranno l'oggetto,
        /// quindi i report non verranno caricati automaticamente nell'oggetto di gestione.
        /// Tipicamente il flag viene impostato nelle gestioni dove serve recuperare velocemente tutte le pratiche
        /// in stato "interrogazione", in modo da minimizzare i tempi di attesa e di elaborazione dati.
        /// </summary>
        public bool SoloProprietaPratica = false;
        /// <summary>
        /// Indica il numero della banca di appartenenza delle pratica.
        /// </summary>
        public int Banca = 0;

        /// <summary>
        /// Codice pratica univoco per la pratica.
        /// </summary>
        public string CodPratica = "";
        /// <summary>
        /// Tipo della pratica (A = autorizzativa, S = standard).
        /// </summary>
        public string TipoPratica = "";
        /// <summary>
        /// Titolo della pratica; descrizione più sintetica rispetto alla descrizione estesa.
        /// </summary>
        public string Descrizione = "";
        /// <summary>
        /// Informazioni di dettaglio relative alla pratica.
        /// </summary>
        public string DescrizioneExt = "";
        /// <summary>
        /// Periodo di riferimento per il quale è stata effettuata la pratica.
        /// </summary>
        public string PeriodoRif = "";
        /// <summary>
        /// Modalità di variazione della pratica (N=Strutturale (sostituisco il budget orginale con le variazioni),
        /// S=PreConsuntivo (aggiungo lo scostamento al budget originale).
        /// </summary>
        public string Modalita = "";
        /// <summary>
        /// Data di creazione della pratica (formato ISO).
        /// </summary>
        public string DataCreazione = "";
        /// <summary>
        /// Data dell'ultimo aggiornamento (formato ISO).
        /// </summary>
        public string DataAggiornamento = "";
        /// <summary>
        /// Data dell'ultima esportazione della pratica (formato ISO).
        /// </summary>
        public string DataEsportazione = "";
        /// <summary>
        /// Rilevanza della pratica.
        /// </summary>
        public string Rilevanza = "";
        /// <summary>
        /// È la concatenazione di tutti i numeri di budget effettuati dalla pratica. Può aggiornarsi diverse volte.
        /// </summary>
        public string NumBudgetExport = "";
        /// <summary>
        /// Nome dell'utente creatore della pratica.
        /// </summary>
        public string UtenteCreazione = "";
        /// <summary>
        /// Nome dell'utente che ha effettuato l'ultimo aggiornamento della pratica.
        /// </summary>
        public string UtenteAggiornamento = "";
        /// <summary>
        /// Nome dell'utente che ha eseguito l'ultima esportazione della pratica
        /// </summary>
        public string UtenteEsportazione = "";
        /// <summary>
        /// Data dell'ultima esportazione della pratica (formato ISO).
        /// </summary>
        public string DataEsportazionePratica = "";
        /// <summary>
        /// Nome dell'utente che ha eseguito l'ultima esportazione della pratica
        /// </summary>
        public string UtenteEsportazionePratica = "";
        /// <summary>
        /// Variabile di controllo sottopratica 1 vero, 0 falso.
        /// </summary>
        public string SottoPratica = "";
        /// <summary>
        /// Data di attivazione sottopratica.
        /// </summary>
        public string DataAttivazioneSottoPratica = "";
        /// <summary>
        /// Data di esportazione sottopratica.
        /// </summary>
        public string DataEsportazioneSottoPratica = "";
        /// <summary>
        /// Utente attivazione sottopratica.
        /// </summary>
        public string UtenteAttivazioneSottoPratica = "";
        /// <summary>
        /// Utente esportazione sottopratica.
        /// </summary>
        public string UtenteEsportazioneSottoPratica = "";
        /// <summary>
        /// Questo campo viene gestito quando alla pratica ci si accede attraverso uno dei metodi che riporta 
        /// il nome dell'utente. In questo modo la pratica mantiene l'informazione del nome utente, per le
        /// fasi successive di chiamate a metodi interni della pratica. Inoltre la valorizzazione di questo campo
        /// permette il deciframento/filtro sulle abilitazioni dell'utente corrente (in modo da rendere visibile e 
        /// utilizzabile solo gli elementi di competenza)
        /// </summary>
        public string UserAbil = "";
        /// <summary>
        /// Stesse considerazioni di UserAbil.
        /// </summary>
        public string ProfileAbil = "";

        /// <summary>
        /// SortedList delle fasi della pratica, ordinate secondo l'ordine di caricamento (1,2,3,4,.., n).
        /// </summary>
        public SortedList Fasi = null;

        /// <summary>
        /// Collection di informazioni aggiuntive relative agli allegati della pratica.
        /// </summary>
        public Hashtable Allegati = null;
        #endregion Public variables

        #region Private or Protected Variables
        /// <summary>
        /// Hashtable delle fasi della pratica, indicizzate per codice fase.
        /// </summary>
        private Hashtable _fasi = null;
        /// <summary>
        /// Variabile di gestione interna relativa alla NOTE della pratica, da non utilizzare esternamente.
        /// Per ottenere il contenuto delle note, utilizzare il campo .Note di questo oggetto.
        /// </summary>
        private string _note = "";

        #region Internal Variables
        /// <summary>
        /// Variabile INTERANA CONTENUTA ALL'OGGETTO, DA NON UTILIZZARE DIRETTAMENTE ma usare il metodo IterAutorizzativo
        /// esposto all'esterno. Serve per garantire la compatibilità V12 e variabili globali di istanza.
        /// </summary>
        internal DORSARIOPraticaIter _PraticaIterInternal { get; set; } = null;

        /// <summary>
        /// Variabile INTERNA CONTENUTA ALL'OGGETTO, DA NON UTILIZZARE DIRETTAMENTE ma usare il metodo PraticaFase
        /// esposto all'esterno. Serve per salvaguardare la compatibilità V12 e il mantenimento di variabili di istanza
        /// globali (compatibilità WEB/Mono utente).
        /// </summary>
        internal DORSARIOPraticaFase _PraticaFaseInternal { get; set; } = null;
        /// <summary>
        /// Variabile INTERNA CONTENUTA ALL'OGGETTO, DA NON UTILIZZARE DIRETTAMENTE ma usare il metodo CodeFaseAttiva
        /// esposto all'esterno. Serve per garantire la compatibilità V12 e memorizzare le informazioni all'interno
        /// delle variabili interne di istanza dell'oggetto Pratica.
        /// </summary>
        internal string _CodeFaseAttivaInternal { get; set; } = null;
        /// <summary>
        /// Variabile INTERNA CONTENUTA ALL'OGGETTO, DA NON UTILIZZARE DIRETTAMENTE ma usare il metodo NoteV12
        /// esposto all'esterno.
        /// </summary>
        internal string _NoteInternal { get; set; } = null;

        #endregion InternalVariables

        /// <summary>
        /// Query di ricerca dell'ultima fase sulla base della sequenza di eventi.
        /// </summary>
        private static string sSql = "SELECT TOP 1 {2} FROM VWAPRA WHERE BANCA = {0} AND COD_PRATICA = '{1}'   AND P_REPORT IN (SELECT A.P_REPORT FROM  VWAStatoProcessi A    INNER JOIN ( SELECT BANCA,COD_PRATICA,P_REPORT,                    MAX(COUNTER) AS COUNTER FROM VWAStatoProcessi                  WHERE BANCA= {0} AND COD_PRATICA='{1}'                 GROUP BY BANCA, COD_PRATICA, P_REPORT) AS Z            ON A.P_REPORT=Z.P_REPORT AND A.COUNTER=Z.COUNTER          AND A.BANCA=Z.BANCA AND A.COD_PRATICA = Z.COD_PRATICA )  ORDER BY PROGRESSIVO DESC";
        #endregion Protected or Private Variables

        #region Constructors
        /// <summary>
        /// Questa istanza serve per ottenere le sole infomaizone relative alle testate dei dati pratica.
        /// Contiene piccoli accorgimenti di allocazione/valorizzazione per ridurre i tempi di I/O su spazi Web.
        /// </summary>
        /// <param name="pVariazione"></param>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pSoloProprietaPratica"></param>
        public DORSARIOPratica(DORSARIOVariazione pVariazione,
                          int pBanca,
                          string pCodPratica,
                          bool pSoloProprietaPratica)
        {
            // Every constructor builds the same empty Fasi, _fasi and Allegati before _Load,
            // because _Load and _LoadFasi add to them directly.
            _variazione = pVariazione;
            // The flag must be set before _Load. With it set, _Load and _LoadPratica fill only the
            // header fields and build no phases, so Fasi stays empty.
            this.SoloProprietaPratica = pSoloProprietaPratica;
            Fasi = new SortedList();
            _fasi = new Hashtable();
            Allegati = new Hashtable();
            // _Load returns false when no row set CodPratica. A missing dossier therefore ends up
            // as an exception here rather than as a half-built object.
            if (!this._Load(pBanca,
                            pCodPratica))
            {
                throw new Exception("Pratica inesistente!");
            }
        }
        /// <summary>
        /// Istanza dedicata al caricamento delle informazioni di dettaglio della pratica (testate pratica + fasi + tutti i segmenti parametrici)
        /// </summary>
        /// <param name="pVariazione"></param>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        public DORSARIOPratica(DORSARIOVariazione pVariazione,
                          int pBanca,
                          string pCodPratica)
        {
            _variazione = pVariazione;
            Fasi = new SortedList();
            _fasi = new Hashtable();
            Allegati = new Hashtable();
            if (!this._Load(pBanca,
                            pCodPratica))
            {
                throw new Exception("Pratica inesistente!");
            }
        }
        /// <summary>
        /// In questa istanza dell'oggetto vengono caricate tutte le informazioni della pratica, filtrate sulle
        /// abilitazioni dell'utente che passiamo come ultimo parametro.
        /// </summary>
        /// <param name="pVariazione"></param>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pUserForAbil"></param>
        public DORSARIOPratica(DORSARIOVariazione pVariazione,
                          int pBanca,
                          string pCodPratica,
                          string pUserForAbil)
        {
            _variazione = pVariazione;
            // The SortedList is keyed by the load counter that _LoadFasi assigns (1, 2, 3...), so
            // enumeration follows load order and not phase code.
            Fasi = new SortedList(); // mette in ordine le fasi (ordine di caricamento)
            _fasi = new Hashtable();
            Allegati = new Hashtable();
            UserAbil = pUserForAbil;
            // The profile is looked up only outside the V12 context. Inside it, ProfileAbil stays
            // "" and only UserAbil takes part in filtering.
            if (!(V12CommonHelper._IsV12Context))
            {
                using (DORSARIOPermission.DORSARIOWebPermission wperm = new DORSARIOPermission.DORSARIOWebPermission(this._variazione._mPropertyBag))
                {
                    // ProfileAbil is filled before _Load because _LoadFasi passes both UserAbil
                    // and ProfileAbil to each phase it creates.
                    ProfileAbil = wperm.GetProfile(this.UserAbil);
                }
            }
            if (!this._Load(pBanca,
                            pCodPratica))
            {
                throw new Exception("Pratica inesistente!");
            }
        }
        /// <summary>
        /// Questa istanza viene utilizzata dai metodi interni alla WEB-API per la trattazione delle informazioni provenienti da 
        /// richieste di leggi pratica; è un caricamento Lazy in quanto consente la valorizzazione dell'oggetto (fasi e report), 
        /// a partire dalle informazioni contenute all'interno del tratkking fornito.
        /// </summary>
        /// <param name="pVariazione"></param>
        /// <param name="pTrkPratiche"></param>
        public DORSARIOPratica(DORSARIOVariazione pVariazione,
                          DORSARIOVariazione.TrkPrtFaseReportParam pTrkPratiche)
        {
            _variazione = pVariazione;
            Fasi = new SortedList(); // mette in ordine le fasi (ordine di caricamento)
            _fasi = new Hashtable();
            Allegati = new Hashtable();
            // This overload builds the object from rows already in the tracking object, so no
            // dossier query runs here.
            if (!this._Load(pTrkPratiche))
            {
                throw new Exception("Pratica inesistente!");
            }
        }
        /// <summary>
        /// Come il costruttore sopra, l'unica differenza è l'implementazone da parte di quest'ultimo della decifratura dei report della pratica;
        /// tramite i parametri UserAbil e ProfileAbil, viene effettuata l'enumerazione di tutte le informazioni da cifrare, in modo da poter essere
        /// fornite solo se sono valorizzati con gli oggetti pertinenti all'abilitazione utente.
        /// </summary>
        /// <param name="pVariazione"></param>
        /// <param name="pTrkPratiche"></param>
        /// <param name="pUserAbil"></param>
        public DORSARIOPratica(DORSARIOVariazione pVariazione,
                          DORSARIOVariazione.TrkPrtFaseReportParam pTrkPratiche,
                          string pUserAbil,
                          string pProfileAbil)
        {
            _variazione = pVariazione;
            Fasi = new SortedList(); // mette in ordine le fasi (ordine di caricamento)
            _fasi = new Hashtable();
            Allegati = new Hashtable();
            // UserAbil and ProfileAbil must be set before _Load, because _LoadFasi chooses the
            // filtered phase constructor when UserAbil is not "".
            UserAbil = pUserAbil;
            ProfileAbil = pProfileAbil;
            if (!this._Load(pTrkPratiche))
            {
                throw new Exception("Pratica inesistente!");
            }
        }

        #endregion Constructors

        #region Public Methodss
        /// <summary>
        /// Restituisce la nota associata alla pratica.
        /// </summary>
        public string Note
        {
            get
            {
                // In the web V12 context the note is read once from VWAPRT and cached. Elsewhere
                // the value loaded with the header, or set later, is returned.
                if (V12CommonHelper._IsV12ContextWeb)
                {
                    // modifico le invarianti, per compatibilità con GAIN027
                    return NoteV12;
                }
                else
                    return _note;
            }
            set
            {
                // The setter writes only _note. In the web V12 context the getter keeps returning
                // the cached database value, so a value set here is not seen there.
                _note = value;
            }
        }
        /// <summary>
        /// Da utilizzare per conoscere lo stato art_numdatt_pratica_varia della pratica.
        /// </summary>
        public DORSARIOVariazione.StatiPratica Stato
        {
            get
            {
                // modifico le invarianti, per compatibilità con GAIN027
                if (V12CommonHelper._IsV12ContextWeb)
                {
                    // In the web V12 context the state is cached on first read. Elsewhere every
                    // read of Stato runs a query, so methods that test it several times hit the
                    // database each time.
                    return StatoV12;
                }
                else
                    return _GetRealtimeStato();
            }
        }
        /// <summary>
        /// Da utilizzare per conoscere lo stato_sottopratica di una pratica.
        /// </summary>
        private DORSARIOVariazione.StatiSottoPratica _GetRealtimeStatoSottoPratica()
        {
            // With the sub-dossier module off the answer is always Nessuna, and no query runs.
            if (!this._variazione.ModuleSottoPraticaActive()) return DORSARIOVariazione.StatiSottoPratica.Nessuna;
            object objVal = this._variazione._mConnectDB.GetSingleValue(string.Format("SELECT TOP 1 STATO_SOTTOPRATICA FROM VWAPRT WHERE BANCA={0} AND COD_PRATICA= @COD_PRATICA ", this.Banca),
                                                                        new SqlParameter[] { new SqlParameter("@COD_PRATICA", this.CodPratica ?? "") });
            // A missing row or a NULL column both count as no sub-dossier.
            if (objVal == null || objVal == DBNull.Value) return DORSARIOVariazione.StatiSottoPratica.Nessuna;
            // The stored integer is cast straight to the enum, so a value with no matching member
            // is not rejected.
            return (DORSARIOVariazione.StatiSottoPratica)Convert.ToInt32(objVal);
        }

        /// <summary>
        /// Da utilizzare per conoscere lo stato_sottopratica della pratica autorizzativa.
        /// </summary>
        public DORSARIOVariazione.StatiSottoPratica StatoSottoPratica
        {
            get
            {
                // modifico le invarianti, per compatibilità con GAIN027
                if (V12CommonHelper._IsV12ContextWeb)
                {
                    return StatoSottoPraticaV12;
                }
                else
                    return _GetRealtimeStatoSottoPratica();
            }
        }
        /// <summary>
        /// A dossier counts as authorised when at least one report has a single AUTORIZZATA value
        /// in VWAIter and that value is "S".
        /// </summary>
        private bool _GetRealtimeAutorizzata()
        {
            // Because of DISTINCT, a report appears once per distinct AUTORIZZATA value. Sorting
            // DESC puts "S" before "".
            string strSql = "SELECT DISTINCT P_REPORT,ISNULL(RTRIM(AUTORIZZATA),'') AS AUTORIZZATA FROM VWAIter WHERE BANCA=" + this.Banca.ToString() + " AND COD_PRATICA=@COD_PRATICA" +
                            " ORDER BY ISNULL(RTRIM(AUTORIZZATA),'') DESC";
            IDataReader dr = this._variazione._mConnectDB.GetDataReader(strSql, new SqlParameter[] { new SqlParameter("@COD_PRATICA", this.CodPratica ?? "") });
            bool blnRitorno;
            // With no rows at all, the else branch returns false.
            if (dr.Read())
            {
                Hashtable hashtable = new Hashtable();
                hashtable.Add(dr["P_REPORT"].ToString(), dr["AUTORIZZATA"].ToString());
                while (dr.Read())
                {
                    // Each row toggles its report in or out of the table. Report 7 with both "S"
                    // and "" is added and then removed, so it does not count. Report 8 with only
                    // "S" stays and makes the result true.
                    if (hashtable.ContainsKey(dr["P_REPORT"].ToString()))
                        hashtable.Remove(dr["P_REPORT"].ToString());
                    else
                        hashtable.Add(dr["P_REPORT"].ToString(), dr["AUTORIZZATA"].ToString());
                }
                dr.Close();
                dr.Dispose();
                // An empty table here means every report had conflicting values, so the dossier is
                // not authorised.
                if (hashtable.Count == 0)
                    blnRitorno = false;
                else
                {
                    IDictionaryEnumerator dic;
                    dic = hashtable.GetEnumerator();
                    while (dic.MoveNext())
                    {
                        // Only the exact trimmed value "S" counts as authorised.
                        if ((string)dic.Value == "S")
                        {
                            blnRitorno = true;
                            return blnRitorno;
                        }
                    }
                    blnRitorno = false;
                }
            }
            else
            {
                dr.Close();
                dr.Dispose();
                blnRitorno = false;
            }
            return blnRitorno;
        }

        /// <summary>
        /// In the web V12 context the result is cached on first read. Otherwise VWAIter is queried
        /// on every access.
        /// </summary>
        public bool Autorizzata
        {
            get
            {
                // modifico le invarianti, per compatibilità con GAIN027
                if (V12CommonHelper._IsV12ContextWeb)
                {
                    return AutorizzataV12;
                }
                else
                    return _GetRealtimeAutorizzata();
            }
        }
        /// <summary>
        /// Vero se il modulo sottopratica è attivo e la pratica ha una sottopratica.
        /// </summary>
        public bool EsisteSottoPratica
        {
            get
            {
                // SottoPratica holds the text "1" or "0" from the load. Any value other than "1"
                // means no sub-dossier.
                if (this._variazione.ModuleSottoPraticaActive() && this.SottoPratica == "1")
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// In caso di pratiche autorizzative, questo metodo restituisce l'oggetto PraticaIter corrente; questo oggetto risulta in grado di poter
        /// gestire (tra le altre funzioni) anche i workflow autorizzativi.
        /// </summary>
        public DORSARIOPraticaIter IterAutorizzativo
        {
            get
            {
                // modifico le invarianti, per compatibilità con GAIN027
                if (V12CommonHelper._IsV12ContextWeb)
                {
                    // In the web V12 context the same iter object is returned every time.
                    // Elsewhere each access builds a new one.
                    return PraticaIterV12;
                }
                else
                    return new DORSARIOPraticaIter(_variazione, this, this.UserAbil);
            }
        }
        /// <summary>
        /// Questo metodo restituisce la collection dei parametri JOLLY che appartengono a tutta la pratica (NB: non possono non
        /// essere univoci i parametri nell'ambito di tutti i report appartenenti alla pratica, altrimenti quello utilizzato
        /// sarebbe in casuale).
        /// </summary>
        public SortedList Parametri
        {
            get
            {
                // This is rebuilt from the phases on every access. The first phase in load order
                // that holds a given parameter name supplies its value.
                return this._GetAllParam();
            }
        }

        /// <summary>
        /// Restituisce tutti i report che sono presenti in tutte le fasi della pratica SENZA una logica di eliminazione dei doppioni.
        /// </summary>
        public SortedList Reports
        {
            get
            {
                // Reports from all phases are keyed by Progressivo. A later phase overwrites an
                // earlier one with the same Progressivo.
                return this._GetAllReport(false);
            }
        }

        /// <summary>
        /// Restituisce tutti i report che sono presenti in tutte le fasi della pratica CON UNA LOGICA DI ELIMINAZIONE DEI DOPPIONI (va in fase di optimization)
        /// </summary>
        public SortedList ReportsAll
        {
            get
            {
                return this._GetAllReport(true);
            }
        }

        /// <summary>
        /// Questo metodo consente di effettuare l'eliminazione della pratica dal database.
        /// </summary>
        public void Elimina(string pUser)
        {
            string strMsgErr = "";

            // The request is logged before the running-process check, so a refused deletion still
            // leaves a start entry in the log.
            _variazione.WriteLog(
                new DORSARIOLogger.DORSARIODiaMessage(
                DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                "Eliminazione pratica",
                0,
                1,
                "Eliminazione pratica " + this.Banca.ToString() + "/" + this.CodPratica + " da parte dell'utente " + pUser),
                0);

            // A dossier with a process still running cannot be deleted. The check uses
            // ProcessoInEsecuzione, which for type "A" dossiers looks only at the dossier state.
            if (ProcessoInEsecuzione())
            {
                strMsgErr = "Pratica in esecuzione, impossibile proseguire";
                _variazione.WriteLog(
                    new DORSARIOLogger.DORSARIODiaMessage(
                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                    "Eliminazione pratica",
                    0,
                    1,
                    strMsgErr),
                    0);
                throw new NorbeNix.DORSARIOApplicationException(this.GetType(),
                                                           1,
                                                           strMsgErr);
            }

            string[] ainfoTable;
            // The sub-dossier tables are added only when the module is active. Each table is
            // cleared by BANCA and COD_PRATICA.
            if (_variazione.ModuleSottoPraticaActive())
                ainfoTable = new string[] { "VWAPRT", "VWAPRA", "VWADIU", "VWAIter", "VWAReport", "VWAReportCollegati",
                                "VWAReportParametri", "VWARepParNdg", "VWAAllegati","VWAStatoProcessi","VWAStatiHistory","VWAPRASottoPratica", "VWAReportSottoPratica","VWAReportCollegatiSottoPratica",
                                "VWAReportParametriSottoPratica" ,"VWARepParNdgSottoPratica","VWAAllegatiSottoPratica"};
            else
                ainfoTable = new string[] { "VWAPRT", "VWAPRA", "VWADIU", "VWAIter", "VWAReport", "VWAReportCollegati",
                                "VWAReportParametri", "VWARepParNdg", "VWAAllegati","VWAStatoProcessi","VWAStatiHistory"};

            // Each DELETE runs as a separate statement with no shared transaction in this code. A
            // failure part way through leaves the earlier tables already emptied.
            for (int i = 0; i < ainfoTable.Length; i++)
            {
                string strSql = "DELETE FROM " + ainfoTable[i] + " WHERE BANCA=" + this.Banca.ToString() + " AND COD_PRATICA=@COD_PRATICA";
                _variazione._mConnectDB.ExecuteSql(strSql, new SqlParameter[] { new SqlParameter("@COD_PRATICA", this.CodPratica ?? "") });
            }
            // aggiornamento delle righe di UDV
            BudgetComune FuncBud = new BudgetComune(_variazione._mPropertyBag);
            try
            {
                FuncBud.AzzeraUDV(new DORSARIODataManager.DORSARIOConnection(_variazione._mPropertyBag.GetSpecificKey(_variazione._mPropertyBag.VARIAZIONIDBSTRING,
                                                                                                                new NorbeNix.PBSKConnectionString(this.Banca.ToString(),
                                                                                                                                                  "U",
                                                                                                                                                  null))),
                                  this.Banca.ToString(),
                                  this._getAllPrtNumBudget(),
                                  this._getCampoDbPratica(),
                                  this.CodPratica,
                                  true);
            }
            catch (System.Exception Err)
            {
                _variazione.WriteLog(new DORSARIOLogger.DORSARIODiaMessage(
                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                    "Eliminazione pratica",
                    0,
                    1,
                    Err),
                    0);
                // The error is logged and rethrown. The table deletes above are not undone.
                throw Err;
            }
            // le rimante tabelle non si toccano
            _variazione.WriteLog(new DORSARIOLogger.DORSARIODiaMessage(
                DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                "Eliminazione pratica",
                0,
                1,
                "Pratica eliminata correttamente"),
                0);
        }

        /// <summary>
        /// Metodo di appoggio per la chiamata dell'azzeramento delle righe presenti in UDV.
        /// </summary>
        /// <returns></returns>
        private string _getAllPrtNumBudget()
        {
            Hashtable htNumBudget = new Hashtable();
            SortedList slReports = this._GetAllReport(true);
            for (int i = 0; i < slReports.Count; i++)
            {
                // A report with an empty NumBudget adds an empty entry, which then appears in the
                // returned list.
                string[] aNumBudget = ((DORSARIOPraticaReport)slReports.GetByIndex(i)).NumBudget.Split(',');
                for (int j = 0; j < aNumBudget.Length; j++)
                {
                    htNumBudget[aNumBudget[j]] = aNumBudget[j];
                }
            }
            string ret = "";
            foreach (DictionaryEntry de in htNumBudget)
            {
                if (ret != "") ret += ",";
                ret += de.Value.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Questo metodo consente di effettuare l'esportazione della pratica; essa prevede l'alimentazione di tutti i report nel database. La chiave
        /// di database per l'alimentazione verrà determinata dall'etichetta DBKEYALIMENTAEXP esistente nell'albero WOption del'ambiente del
        /// Variazioni Budget.
        /// </summary>
        public void Esporta(string pUser)
        {
            string sFileRettifica = NorbeNix.Comune.GetDORSARIORandomFileName();
            // If EsportaSuSingoloFile throws, the writer is closed and the file is not fed.
            StreamWriter swfr = new StreamWriter(sFileRettifica);
            try
            {
                this.EsportaSuSingoloFile(swfr, pUser);
            }
            finally
            {
                swfr.Close();
                swfr.Dispose();
            }
            this.AlimentaFromEsporta(sFileRettifica, pUser);
        }


        /// <summary>
        /// Questo metodo consente di effettuare l'esportazione della pratica; la pratica viene esportata sul file risultante passato come parametro. La risultante di questo
        /// file, dovrà poi essere consumata da una alimentazione flusso. 
        /// </summary>
        /// <param name="pSwfr"></param>
        /// <param name="pUser"></param>
        public void EsportaSuSingoloFile(StreamWriter pSwfr, string pUser)
        {
            string strMsgErr = "";

            _variazione.WriteLog(
                new DORSARIOLogger.DORSARIODiaMessage(
                DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                "Esportazione pratica",
                0,
                1,
                "Esportazione pratica " + this.Banca.ToString() + "/" + this.CodPratica + " da parte dell'utente " + pUser),
                0);
            // Only dossiers that are DaEsportare or Esportata can be exported. Outside the web V12
            // context, each test of Stato queries the database again.
            if ((this.Stato != DORSARIOVariazione.StatiPratica.DaEsportare) && (this.Stato != DORSARIOVariazione.StatiPratica.Esportata))
            {
                strMsgErr = "Stato pratica non pertinente: impossibile esportare";
                _variazione.WriteLog(
                    new DORSARIOLogger.DORSARIODiaMessage(
                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                    "Esportazione pratica",
                    0,
                    1,
                    strMsgErr),
                    0);
                throw new NorbeNix.DORSARIOApplicationException(
                    this.GetType(),
                    1,
                    strMsgErr);
            }
            // Exporting an already exported dossier is allowed and only produces a warning in the
            // log.
            if (this.Stato == DORSARIOVariazione.StatiPratica.Esportata)
                _variazione.WriteLog(
                    new DORSARIOLogger.DORSARIODiaMessage(
                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeWarning,
                    "Esportazione pratica",
                    0,
                    1,
                    "Attenzione! Richiesta esportazione pratica di una pratica già esportata! Pratica: " + this.CodPratica),
                    0);
            // fase di preparazione dei parametri per l'alimentazione
            string strNumBudget = this.NumBudgetExport;
            // The budget list becomes an SQL IN list. "12,13" becomes "'12','13'", and any quote
            // inside a number is doubled.
            string strNumBudgetToExport = "'" + strNumBudget.Replace("'", "''").Replace(",", "','") + "'";
            string strCodPraticaLiteral = (this.CodPratica ?? "").Replace("'", "''");
            // campo presente su tavola, per leggere quali campi esportare (se presenti)
            string strCampoDbPratica = this._getCampoDbPratica().ToUpper();
            if (strCampoDbPratica == "")
            {
                strMsgErr = "Nessun campo DB associato al codice pratica (tabella READIML), impossibile esportare";
                _variazione.WriteLog(
                    new DORSARIOLogger.DORSARIODiaMessage(
                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                    "Esportazione pratica",
                    0,
                    1,
                    strMsgErr),
                    0);
                throw new NorbeNix.DORSARIOApplicationException(
                    this.GetType(),
                    1,
                    strMsgErr);
            }

            NorbeNix.PropertyBag pb = _variazione._mPropertyBag;
            // Both connections use the bank's U key. The master connection writes the budget side
            // and the second one reads actuals. Both stay open until the file is written and the
            // state is updated.
            using (DORSARIODataManager.DORSARIOConnection RDBCMaster = new DORSARIODataManager.DORSARIOConnection(
                   pb.GetSpecificKey(pb.VARIAZIONIDBSTRING,
                                     new NorbeNix.PBSKConnectionString(this.Banca.ToString(),
                                                                       "U",
                                                                       null)),
                   int.Parse(pb[pb.LOG_ERROR_LEVEL].ToString()),
                   pb[pb.LOG_SQL_PATH].ToString()))
            {
                using (DORSARIODataManager.DORSARIOConnection RDBCOt = new DORSARIODataManager.DORSARIOConnection(
                       pb.GetSpecificKey(pb.CONSUNTIVIDBSTRING,
                                         new NorbeNix.PBSKConnectionString(this.Banca.ToString(),
                                                                           "U",
                                                                           null)),
                       int.Parse(pb[pb.LOG_ERROR_LEVEL].ToString()),
                       pb[pb.LOG_SQL_PATH].ToString()))
                {
                    /// In questa fase vado a recuperare tutti i periodi di riferimento
                    /// a seconda dell'esistenza dei campi sul database della banca indicata
                    Hashtable htPeriodoCampo = new Hashtable();
                    IDataReader drInfoPeriodoCampo = RDBCMaster.GetDataReader(
                                                     string.Format("SELECT PERIODO_RIF,NOME_COLONNA " +
                                                                   "FROM REARIP " +
                                                                   "WHERE BANCA={0} AND ID_APPLICAZIONE='U' AND ISNULL(PERIODO_RIF,'')>'' " +
                                                                   "ORDER BY PERIODO_RIF",
                                                                   pb[pb.INSTALLAZIONE]));
                    while (drInfoPeriodoCampo.Read())
                        htPeriodoCampo.Add(drInfoPeriodoCampo.GetString(0).Trim(), drInfoPeriodoCampo.GetString(1).Trim());
                    drInfoPeriodoCampo.Close();
                    drInfoPeriodoCampo.Dispose();
                    // With no period columns configured there is nothing to write, so the export
                    // stops before any file output.
                    if (htPeriodoCampo.Count == 0)
                    {
                        strMsgErr = "Nessun periodo da esportare";
                        _variazione.WriteLog(
                            new DORSARIOLogger.DORSARIODiaMessage(
                            DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                            "Esportazione pratica",
                            0,
                            1,
                            strMsgErr),
                            0);
                        throw new NorbeNix.DORSARIOApplicationException(
                            this.GetType(),
                            1,
                            strMsgErr);

                    }
                    IDictionaryEnumerator idePeriodoCampo = htPeriodoCampo.GetEnumerator();
                    WOption woOpt = new WOption(this._variazione._mPropertyBag);
                    string stractiveSottoPratica = "";
                    string strfieldSottoPratica = "";
                    // The sub-dossier column is resolved whenever the module is active and
                    // SottoPratica is not "0". Rows are filtered to that column = '1' only when
                    // the sub-dossier is DaEsportare and the dossier has already been exported
                    // once.
                    if (this._variazione.ModuleSottoPraticaActive() && this.SottoPratica != "0")
                    {
                        strfieldSottoPratica = this._getCampoDbSottoPratica();
                        if (this.StatoSottoPratica == DORSARIOVariazione.StatiSottoPratica.DaEsportare && this.DataEsportazionePratica != null && this.DataEsportazionePratica.Trim() != "")
                            stractiveSottoPratica = string.Format(" AND {0}='{1}' ", strfieldSottoPratica, "1");
                    }
                    // se l'opzione USA_TRK_SU vale S viene prodotto il tracciato RU/SU, in caso contrario il tracciato SV
                    if (woOpt.GetOption(woOpt.TIPO_SYSTEM, woOpt.ENTITA_SYSTEM, woOpt.OPTION_VARIAZIONI_BUDGET, "USA_TRK_SU", "S") == "S")
                    {
                        // The query prepends fixed columns to every UDV row: TotPratiche 1,
                        // PraticheScartate 0, the numeric state as text, and the SottoPratica
                        // flag.
                        string strSQLAlimSu = string.Format("SELECT  {6} as TotPratiche, {7} as PraticheScartate, '{4}' AS STATO_PRATICA, {5} AS SOTTOPRATICA, * FROM REAUDV WHERE BANCA={0} AND {1}='{2}' AND NUM_BUDGET IN({3})" + stractiveSottoPratica,
                                                            this.Banca.ToString(),
                                                            strCampoDbPratica,
                                                            strCodPraticaLiteral,
                                                            strNumBudgetToExport,
                                                            (int)this.Stato,
                                                            this.SottoPratica, 1, 0);
                        this._variazione.MakeRUSU(
                            pSwfr,
                            RDBCMaster,
                            RDBCOt,
                            htPeriodoCampo,
                            strSQLAlimSu,
                            strCampoDbPratica,
                            strfieldSottoPratica,
                            this._variazione.ModuleSottoPraticaActive(),
                            pUser);
                    }
                    else
                    {
                        string strSQLAlim = string.Format("SELECT  {6} as TotPratiche, {7} as PraticheScartate, '{4}' AS STATO_PRATICA, {5} AS SOTTOPRATICA, * FROM REAUDV WHERE BANCA={0} AND {1}='{2}' AND NUM_BUDGET IN({3})" + stractiveSottoPratica,
                                                            this.Banca.ToString(),
                                                            strCampoDbPratica,
                                                            strCodPraticaLiteral,
                                                            strNumBudgetToExport,
                                                            (int)this.Stato,
                                                            this.SottoPratica, 1, 0);
                        this._variazione.MakeSV(
                            pSwfr,
                            RDBCMaster,
                            htPeriodoCampo,
                            strSQLAlim,
                            strCampoDbPratica,
                            strfieldSottoPratica,
                            this._variazione.ModuleSottoPraticaActive(),
                            pUser);
                    }

                    // aggiornamento dello stato definitivo della pratica
                    this._variazione.AggiornaStatoPratica(
                        this.Banca.ToString(),
                        this.CodPratica,
                        DORSARIOVariazione.StatiPratica.Esportata,
                        pUser);
                    _variazione.WriteLog(
                        new DORSARIOLogger.DORSARIODiaMessage(
                        DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                        "Esportazione pratica",
                        0,
                        1,
                        "Pratica esportata correttamente"),
                        0);
                } // using RDBCOt
            } // using RDBCMaster
        }

        /// <summary>
        /// Metodo collegato al WOption per effettuare il test di esportazione su una o più procedure di alimentazione
        /// </summary>
        /// <param name="sFileRettifica"></param>
        /// <param name="pUser"></param>
        public void AlimentaFromEsporta(string sFileRettifica, string pUser)
        {
            PropertyBag pb = _variazione._mPropertyBag;
            WOption wo = new WOption(_variazione._mPropertyBag);
            string strDBkeyAlim = wo.GetOption(wo.TIPO_SYSTEM, wo.ENTITA_SYSTEM, wo.OPTION_VARIAZIONI_BUDGET, "DBKEYALIMENTAEXP", "");
            if (strDBkeyAlim != "")
            {
                string[] arDBkeyAlim = strDBkeyAlim.Split(';');
                for (int irSwDBKey = 0; irSwDBKey < arDBkeyAlim.Length; irSwDBKey++)
                {
                    // ALBVIEW-694
                    // se l'alimentazione è stata schedulata via CALC, l'esportato può andare direttamente in fase di caricamento su database
                    WOption woImp = new WOption(pb);
                    // USECALC is read on every key, so it decides between CALC and the direct feed
                    // for all keys alike.
                    if (woImp.GetOption(woImp.TIPO_SYSTEM, woImp.ENTITA_SYSTEM, woImp.BUDGET_CS, "USECALC", "N") == "S")
                    {
                        // richiamo il calc e conclude qui
                        DorsarioWebUseCalc.DorsarioUseCalc cObjCalc = new DorsarioWebUseCalc.DorsarioUseCalc();
                        string strDBKeyCalcWindows = pb.GetKeyForAttribute(arDBkeyAlim[irSwDBKey], PropBagAttributeKey.Key.NAME, this.Banca.ToString());
                        int iCalcReturn = cObjCalc.CalcExecuteAlim(pb, sFileRettifica, strDBKeyCalcWindows, _variazione._logWriter);
                        // A non-zero CALC return is fatal only when the file has content. An empty
                        // file, meaning a dossier with no values, is just logged, and the dossier
                        // is still marked Esportata below.
                        if (iCalcReturn != 0)
                        {
                            // ritorna non zero; ha aggiunto il file di errore nella cartella RTXTempFiles con nome CALC_[DataeOra]
                            this._variazione.WriteLog(
                                new DORSARIOLogger.DORSARIODiaMessage(
                                DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                                "_FeedUdvVariazioni",
                                0, 1,
                                "Errore in alimentazione CALC"),
                                0);
                            // copia il file che ha generato errore se esiste la directory
                            if (System.IO.Directory.Exists(pb[pb.FSSERVICESPATH].ToString() + @"RTXTempFiles\"))
                                System.IO.File.Copy(sFileRettifica,
                                                     pb[pb.FSSERVICESPATH].ToString() +
                                                     @"RTXTempFiles\" +
                                                     NorbeNix.Comune.GetFileName(sFileRettifica),
                                                    true);

                            System.IO.FileInfo fiSizeFE = new System.IO.FileInfo(sFileRettifica);
                            if (fiSizeFE.Length > 0)
                                throw new NorbeNix.DORSARIOApplicationException(GetType(), "Errore nella fase di alimentazione del file di export CALC.");
                            else
                                this._variazione.WriteLog(
                                    new DORSARIOLogger.DORSARIODiaMessage(
                                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                                    "_FeedUdvVariazioni",
                                    0, 1,
                                    "Errore in alimentazione CALC: File vuoto (pratica senza valori)."),
                                    0);
                        }
                        string stimeEnd = System.DateTime.Now.Hour.ToString("00") + "." + System.DateTime.Now.Minute.ToString("00") + "." + System.DateTime.Now.Second.ToString("00");
                        // In CALC mode the state update and the success log run once for every
                        // configured key.
                        this._variazione.WriteLog(
                                    new DORSARIOLogger.DORSARIODiaMessage(
                                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                                    "_FeedUdvVariazioni",
                                    0, 1,
                                    "Fine Alimentazione Calc: " + stimeEnd),
                                    0);
                        // aggiornamento dello stato definitivo della pratica
                        this._variazione.AggiornaStatoPratica(
                            this.Banca.ToString(),
                            this.CodPratica,
                            DORSARIOVariazione.StatiPratica.Esportata,
                            pUser);
                        _variazione.WriteLog(
                            new DORSARIOLogger.DORSARIODiaMessage(
                            DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                            "Esportazione pratica CALC",
                            0,
                            1,
                            "Pratica esportata correttamente"),
                            0);
                    }
                    else
                    {
                        // ALBVIEW-694
                        // se l'alimentazione non è stata schedulata via CALC, utilizza la chiamata Monolitica
                        NorbeNix.DORSARIORtxUtil objRTX = null;
                        try
                        {
                            List<string[]> lstRtxOption = null;

                            // Gestione override per IWS (uso lo stesso trucco di DORSARIOPermission_CheckPermission)
                            if (pb.GetType().GetMethod("RtxListOptions") != null)
                                lstRtxOption = (List<string[]>)pb.GetType().GetMethod("RtxListOptions").Invoke(pb, new object[] { woImp.OPTION_VARIAZIONI_BUDGET_RTXOPTION });

                            if (lstRtxOption == null || lstRtxOption.Count == 0)
                                lstRtxOption = woImp.GetListOption(woImp.TIPO_SYSTEM, woImp.ENTITA_SYSTEM, woImp.OPTION_VARIAZIONI_BUDGET_RTXOPTION);

                            // The four-argument constructor, which takes the options list, is used
                            // only when DORSARIORtxUtil defines it. Otherwise the options are not
                            // passed.
                            if (typeof(NorbeNix.DORSARIORtxUtil).GetConstructor(new System.Type[]
                                    { typeof(int), typeof(string), typeof(string), typeof(List<string[]>) }) != null)
                            {
                                objRTX = (NorbeNix.DORSARIORtxUtil)Activator.CreateInstance(
                                                                typeof(NorbeNix.DORSARIORtxUtil),
                                                                new object[]{ System.Convert.ToInt32(pb[pb.LOG_ERROR_LEVEL].ToString()),
                                                                              pb[pb.LOG_ERROR_PATH].ToString(),
                                                                              pb[pb.RTX_PATH].ToString(), lstRtxOption});
                            }
                            else
                            {
                                objRTX = new NorbeNix.DORSARIORtxUtil(System.Convert.ToInt32(pb[pb.LOG_ERROR_LEVEL].ToString()),
                                                                              pb[pb.LOG_ERROR_PATH].ToString(),
                                                                              pb[pb.RTX_PATH].ToString());
                            }

                            //La RtxUtil attraverso questo parametro salverà i file temporanei richiesti
                            if (System.IO.Directory.Exists(pb[pb.FSSERVICESPATH].ToString() + @"RTXTempFiles\"))
                                objRTX.PathKeepTempFiles = pb[pb.FSSERVICESPATH].ToString() + @"RTXTempFiles\";

                            if (!objRTX.HammerUDV(
                                 sFileRettifica,
                                 this.Banca.ToString(),
                                 pb[pb.INSTALLAZIONE].ToString(),
                                 pb.GetKeyForAttribute(arDBkeyAlim[irSwDBKey], PropBagAttributeKey.Key.NAME, this.Banca.ToString()),
                                 pb[pb.DOMDBSTRING].ToString()
                               ))
                            {
                                // inviato il file corrente in una cartella di sviluppo
                                System.IO.File.Copy(sFileRettifica, objRTX.PathKeepTempFiles + NorbeNix.Comune.GetFileName(sFileRettifica), true);
                                // On a failed feed the file is copied for inspection before the
                                // throw. The catch below logs it, and finally disposes the RTX
                                // object.
                                throw new NorbeNix.DORSARIOApplicationException(GetType(), "Errore nella fase di alimentazione del file di export. Vedere nella cartella PathKeepTempFiles.");
                            }

                            // The object is disposed and set to null here, so the finally block
                            // does not dispose it a second time.
                            objRTX.Dispose();
                            objRTX = null;

                        }
                        catch (System.Exception exc)
                        {
                            _variazione.WriteLog(new DORSARIOLogger.DORSARIODiaMessage(
                                                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                                                    "Esportazione pratica, HammerUDV", 0, 1, exc), 0);
                            throw exc;
                        }
                        finally
                        {
                            if (objRTX != null)
                            {
                                objRTX.Dispose();
                                objRTX = null;
                            }
                        }
                    }
                }
                // copia il file elaborato
                if (System.Convert.ToInt32(pb[pb.LOG_ERROR_LEVEL].ToString()) > 6 ||
                    System.Convert.ToInt32(pb[pb.LOG_ERROR_LEVEL].ToString()) < 0)
                    System.IO.File.Copy(sFileRettifica,
                                        pb[pb.FSSERVICESPATH].ToString() +
                                        @"RTXTempFiles\" +
                                        NorbeNix.Comune.GetFileName(sFileRettifica),
                                        true);
                // The temporary file is removed only on this path. It survives when an exception
                // leaves the loop early.
                if (System.IO.File.Exists(sFileRettifica))
                    System.IO.File.Delete(sFileRettifica);
            }
            else
            {
                //VW-UTF396 :: IN questo caso il file di output viene spostato nella cartella specificata con l'opzione VAR_OUTPUT_PATH_EXPORT
                //In caso di non presenza/ morta dell'opzione allora viene utilizzata la cartella
                //fssServices , definita nell'ini (cartella FSSERVICESPATH) + ExportFiles
                string sVar_Output_Path = wo.GetOption(wo.TIPO_BANCA, Banca.ToString(), "VAR_OUTPUT_PATH_EXPORT", "VAR_OUTPUT_PATH_EXPORT");
                if (sVar_Output_Path == "" || sVar_Output_Path == null || sVar_Output_Path == "N")
                    sVar_Output_Path = pb[pb.FSSERVICESPATH].ToString() + @"ExportFiles";

                string str_Prefix = "";
                // The prefix is the numeric value of the sub-dossier state, because GetHashCode on
                // an enum returns its underlying integer. It keeps sub-dossier files apart from
                // the main dossier's file.
                if (this._variazione.ModuleSottoPraticaActive() && this.SottoPratica != "0")
                    str_Prefix = StatoSottoPratica.GetHashCode().ToString() + "_";
                // verifica esistenza della cartella di export
                if (!System.IO.Directory.Exists(sVar_Output_Path))
                    System.IO.Directory.CreateDirectory(sVar_Output_Path);
                // ricaviamo il nome del file di output
                string mFileOut = sVar_Output_Path + @"\" + this.Banca.ToString() + "_" + this.CodPratica + "_" + str_Prefix + Comune.GetNowDate4DB() + ".inp";
                // se esiste il file di output lo cancello
                if (System.IO.File.Exists(mFileOut))
                    System.IO.File.Delete(mFileOut);
                // aggiunto per Richiesta 2 di VW-UTF396
                string strMove = wo.GetOption(wo.TIPO_SYSTEM, wo.ENTITA_SYSTEM, wo.OPTION_VARIAZIONI_BUDGET, "VAR_OUTPUT_MOVE_FILE", "S");
                // With VAR_OUTPUT_MOVE_FILE set to anything but "S", the file stays at its
                // temporary path and nothing is written to the export folder.
                if (strMove == "S")
                {
                    _variazione.WriteLog(new DORSARIOLogger.DORSARIODiaMessage(
                                                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                                                    "Esportazione pratica"
                                                    , 0, 1, "Inizio move del file in cartella esportazioni."), 0);
                    System.IO.File.Move(sFileRettifica, mFileOut);
                    _variazione.WriteLog(new DORSARIOLogger.DORSARIODiaMessage(
                                                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                                                    "Esportazione pratica"
                                                    , 0, 1, "Fine move del file."), 0);
                }
            }
        }

        /// <summary>
        /// Returns true when Field is not in the ";"-separated exclusion list. Field "A" with list
        /// "A;B" tests ";A;B;" for ";A;", finds it, and returns false. Matching is exact and
        /// case-sensitive.
        /// </summary>
        private bool _ExportUseField(string Field, string ExcludeColumn)
        {
            string s = ";" + ExcludeColumn + ";";
            return s.IndexOf(";" + Field + ";") < 0;
        }

        /// <summary>
        /// Questo metodo consente di respingere una pratica gestita dal gestore standard di WEB-API (con il peso massimo del portale Web).
        /// </summary>
        /// <param name="pUser"></param>
        public void Respingi(string pUser)
        {
            string strMsgErr = "";

            _variazione.WriteLog(
                new DORSARIOLogger.DORSARIODiaMessage(
                DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                "Respingi pratica",
                0,
                1,
                "Respingi pratica " + this.Banca.ToString() + "/" + this.CodPratica + " da parte dell'utente " + pUser),
                0);
            if (ProcessoInEsecuzione())
            {
                strMsgErr = "Pratica in esecuzione, impossibile respingere";
                _variazione.WriteLog(
                    new DORSARIOLogger.DORSARIODiaMessage(
                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                    "Respingi pratica",
                    0,
                    1,
                    strMsgErr),
                    0);
                throw new NorbeNix.DORSARIOApplicationException(this.GetType(),
                                                           1,
                                                           strMsgErr);
            }
            // Exported, rejected and discarded dossiers cannot be rejected. Every other state,
            // including NonDefinito, goes on to the update.
            switch (this.Stato)
            {
                case DORSARIOVariazione.StatiPratica.Esportata:
                case DORSARIOVariazione.StatiPratica.Respinta:
                case DORSARIOVariazione.StatiPratica.Scartata:
                    strMsgErr = "Stato pratica non pertinente, impossibile respingere";
                    _variazione.WriteLog(
                    new DORSARIOLogger.DORSARIODiaMessage(
                    DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                    "Respingi pratica",
                    0,
                    1,
                    strMsgErr),
                    0);
                    throw new NorbeNix.DORSARIOApplicationException(this.GetType(),
                                                               1,
                                                               strMsgErr);
                default:
                    // A false return from the state update is turned into an exception, so a
                    // dossier left unchanged is never reported as rejected.
                    if (!_variazione.AggiornaStatoPratica(
                        this.Banca.ToString(),
                        this.CodPratica,
                        DORSARIOVariazione.StatiPratica.Respinta,
                        pUser))
                        throw new Exception("Errore in aggiornamento stato pratica");
                    else
                    {
                        _variazione.WriteLog(
                            new DORSARIOLogger.DORSARIODiaMessage(
                            DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                            "Respingi pratica",
                            0,
                            1,
                            "Pratica respinta correttamente"),
                            0);
                    }
                    break;
            }
        }
        /// <summary>
        /// Restituisce il campo database relativo alla sottopratica 
        /// </summary>
        private string _getCampoDbSottoPratica()
        {
            return this._variazione.GetCampoDbSottoPratica();
        }
        /// <summary>
        /// Restituisce il campo database relativo alla pratica 
        /// </summary>
        private string _getCampoDbPratica()
        {
            return this._variazione.GetCampoDbPratica(this.Banca.ToString());
        }

        /// <summary>
        /// Restituisce la fase nel verso dell'ordine di costruzione
        /// </summary>
        /// <returns></returns>
        public DORSARIOPraticaFase GetFaseNext()
        {
            // Returns the first phase in load order, despite the name. It is null when no phases
            // were loaded.
            return (Fasi.Count > 0 ? (DORSARIOPraticaFase)Fasi.GetByIndex(0) : null);
        }

        /// <summary>
        /// Restituisce la fase successiva (nell'ordine di costruzione pratica) alla fase pCodeFase. Restituisce null
        /// sia nel caso questa sia l'ultima fase esistente in pratica, sia nel caso di codice fase mancante
        /// in elenco delle fasi di pratica.
        /// </summary>
        public DORSARIOPraticaFase GetFaseNext(string pCodeFase)
        {
            return this._GetFasePrevNext(pCodeFase, 1);
        }

        /// <summary>
        /// Restituisce l'ultima fase nel'ordine di costruzione pratica.
        /// </summary>
        public DORSARIOPraticaFase GetFasePrev()
        {
            // Returns the last phase in load order. It is null when no phases were loaded.
            return (Fasi.Count > 0 ? (DORSARIOPraticaFase)Fasi.GetByIndex(Fasi.Count - 1) : null);
        }

        /// <summary>
        /// Restituisce la fase precedente alla fase pCodeFase ṇell'ordine di costruzione della pratica.
        /// </summary>
        public DORSARIOPraticaFase GetFasePrev(string pCodeFase)
        {
            return this._GetFasePrevNext(pCodeFase, -1);
        }

        /// <summary>
        /// Se presente, restituisce la fase corrente (in base al workflow rilevato per la pratica).
        /// </summary>
        public DORSARIOPraticaFase GetFase()
        {
            // modifico le invarianti, per compatibilità con GAIN027
            if (V12CommonHelper._IsV12ContextWeb)
            {
                return PraticaFaseV12;
            }
            else
                return this.GetFase(this._GetCodeCurrentFase());
        }
        /// <summary>
        /// Looks the phase up by code in _fasi. An unknown code gives null, as Hashtable indexing
        /// does.
        /// </summary>
        public DORSARIOPraticaFase GetFase(String pCodeFase)
        {
            if (pCodeFase == null || pCodeFase == "") return null;
            return (DORSARIOPraticaFase)this._fasi[pCodeFase];
        }
        /// <summary>
        /// Per pratiche autorizzative è vero in caso di stato pratica parcheggiato o in autorizzazione;
        /// per pratiche non autorizzative guarda la corrente fase e verifica se figura un report standard
        /// in stato "In Esecuzione".
        /// </summary>
        /// <returns></returns>
        public bool ProcessoInEsecuzione()
        {
            // For type "A" dossiers only the dossier state counts. For all other types, the
            // reports of the current phase are checked.
            if (this.TipoPratica == "A")
            {
                if (this.Stato == DORSARIOVariazione.StatiPratica.AutorizzataInLavorazione ||
                        this.Stato == DORSARIOVariazione.StatiPratica.InLavorazione)
                    return true;
                return false;
            }
            else
            {
                DORSARIOPraticaFase pf = GetFase();
                if (pf != null)
                {
                    // viene verificata se esiste un report in stato "InEsecuzione"
                    foreach (DictionaryEntry dey in pf.ReportsAll)
                    {
                        DORSARIOPraticaReport rpReport = (DORSARIOPraticaReport)dey.Value;
                        // Only reports of type "P" count when looking for a process still running.
                        if (rpReport.Tipologia == "P" &&
                                rpReport.Stato == DORSARIOVariazione.StatiReport.InEsecuzione)
                            return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Metodo statico che restituisce la query di ricerca dell'ultima fase sulla base dello sequenza di eventi
        /// </summary>
        /// <param name="Bank"></param>
        /// <param name="CodPratica"></param>
        /// <param name="AddedFields"></param>
        /// <returns></returns>
        public static string GetSQLCurrentFaseReport(string Bank, string CodPratica, params string[] AddedFields)
        {
            return string.Format(sSql, Bank, (CodPratica ?? "").Replace("'", "''"), string.Join(",", AddedFields));
        }
        private string _GetCodeCurrentFase()
        {
            // The literal '{1}' is replaced with the @COD_PRATICA parameter before formatting, so
            // the "" argument passed for it is never used.
            object objVal = _variazione._mConnectDB.GetSingleValue(string.Format(sSql.Replace("'{1}'", "@COD_PRATICA"), this.Banca.ToString(), "", "FASE"),
                                                                   new SqlParameter[] { new SqlParameter("@COD_PRATICA", this.CodPratica ?? "") });
            // With no matching row the phase code is "". GetFase then returns null for it.
            return ((objVal != null && objVal != DBNull.Value) ? objVal.ToString() : "");
        }

        /// <summary>
        /// Funzione interna di ordinamento e scelta dei parametri JOLLY fra tutti gli elementi di tutte le fasi.
        /// </summary>
        /// <returns></returns>
        private SortedList _GetAllParam()
        {
            SortedList ret = new SortedList();
            if (this.Fasi != null)
            {
                foreach (DictionaryEntry de1 in this.Fasi)
                {
                    DORSARIOPraticaFase pr = (DORSARIOPraticaFase)de1.Value;
                    if (pr.Parametri != null)
                    {
                        foreach (DictionaryEntry de2 in pr.Parametri)
                        {
                            // The first phase in load order wins for a repeated parameter name.
                            // Later duplicates are ignored.
                            if (!ret.ContainsKey(de2.Key.ToString()))
                                ret.Add(de2.Key.ToString(), (DORSARIOPraticaReportParam)de2.Value);
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Funzione interna di ricerca/ordinamento per tutti gli elementi di report di tutte le fasi di una pratica.
        /// </summary>
        /// <returns></returns>
        private SortedList _GetAllReport(bool pReportsAll)
        {
            SortedList ret = new SortedList();
            if (this.Fasi != null)
            {
                foreach (DictionaryEntry de1 in this.Fasi)
                {
                    DORSARIOPraticaFase pr = (DORSARIOPraticaFase)de1.Value;
                    SortedList prReports = null;
                    if (pReportsAll)
                        prReports = pr.ReportsAll;
                    else
                        prReports = pr.Reports;
                    if (prReports != null)
                    {
                        foreach (DictionaryEntry de2 in prReports)
                        {
                            DORSARIOPraticaReport rp = (DORSARIOPraticaReport)de2.Value;
                            // The indexer overwrites instead of throwing, so a Progressivo found
                            // in several phases keeps the report from the last phase.
                            ret[rp.Progressivo] = rp;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Funzione comune a buona parte degli altri metodi, che restituisce un oggetto DORSARIOPraticaFase a seconda
        /// dell'INCREMENTO (1,-1) rispetto alla fase di codice passata come argomento.
        /// </summary>
        private DORSARIOPraticaFase _GetFasePrevNext(String pCodeFase, int pIncr)
        {
            // An empty or unknown code gives null, because iCurrentFase stays -1.
            if (pCodeFase == null || pCodeFase == "") return null;
            int iCurrentFase = -1;
            // calcolo l'indice elemento
            int i = 0;
            foreach (DictionaryEntry de1 in this.Fasi)
            {
                if (((DORSARIOPraticaFase)de1.Value).CodFase == pCodeFase)
                {
                    // This is a position in load order, not a phase code. For phases A, B, C,
                    // asking for B with +1 gives position 2, which is C, and with -1 gives
                    // position 0, which is A.
                    iCurrentFase = i + pIncr;
                    break;
                }
                i++;
            }
            return (iCurrentFase < 0 || iCurrentFase >= this.Fasi.Count ? null : (DORSARIOPraticaFase)this.Fasi.GetByIndex(iCurrentFase));
        }
        #region Caricamento programmatico
        private bool _Load(DORSARIOVariazione.TrkPrtFaseReportParam pTrkPratiche)
        {
            DateTime dtStart = System.DateTime.Now;
            /// CASO IN CUI L'ACCESSO ALLA PRATICA DIPENDE DALLA TABELLA VWAPRT.SOTTOPRATICA E DALLA TABELLA VWAPRA.STATO
            /// IN CASO DI SOTTOPRATICA = 1 IL CALCOLO DELL'ACCESSO ALLA PRATICA DIPENDE DA VWAPRT.STATO_SOTTOPRATICA E VWAPRA.STATO
            String strOldFase = "";

            DORSARIOVariazione.TrkPrtFaseReportParam trkOldFase = new DORSARIOVariazione.TrkPrtFaseReportParam();
            foreach (object[] oObj in pTrkPratiche.ReadObject)
                _LoadPratica(oObj, ref trkOldFase, ref strOldFase);
            // caricamento dell'ultima fase, se presente
            if (trkOldFase.ReadObject != null && trkOldFase.ReadObject.Count > 0)
                this._LoadFasi(trkOldFase);
            if (!this.SoloProprietaPratica) DORSARIOPraticaAllegato._LoadAllegati(this._variazione, this.Allegati, this.Banca, this.CodPratica, "P", this.CodPratica);
            _variazione._WriteLog(
                new DORSARIOLogger.DORSARIODiaMessage(
                DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                "Load Pratica",
                1,
                this.UserAbil,
                System.DateTime.Now.Subtract(dtStart).TotalMilliseconds,
                "Caricamento pratica: " + this.CodPratica, null),
                (int)DORSARIOVariazione.TipoLog.TipoFunz);
            // No rows, or rows with an empty code, leave CodPratica as "", and the caller treats
            // that as a missing dossier.
            return this.CodPratica != "";
        }

        private bool _Load(int pBanca, String pCodPratica)
        {
            DateTime dtStart = System.DateTime.Now;
            /// CASO IN CUI L'ACCESSO ALLA PRATICA DIPENDE DALLA TABELLA VWAPRT.SOTTOPRATICA E DALLA TABELLA VWAPRA.STATO
            /// IN CASO DI SOTTOPRATICA = 1 IL CALCOLO DELL'ACCESSO ALLA PRATICA DIPENDE DA VWAPRT.STATO_SOTTOPRATICA E VWAPRA.STATO
            String strPrtSottopartica = this._variazione.ModuleSottoPraticaActive() ? ", P.TIPOLOGIA_PRATICA,P.DATA_ESPORTAZIONE_PRATICA,P.UID_ESPORTAZIONE_PRATICA, P.SOTTOPRATICA,"+
                                                                                        "P.STATO_SOTTOPRATICA,P.DATA_ATTIVAZIONE_SOTTOPRATICA,P.DATA_ESPORTAZIONE_SOTTOPRATICA,P.UID_ATTIVAZIONE_SOTTOPRATICA,P.UID_ESPORTAZIONE_SOTTOPRATICA " : 
                                                                                        ", '' AS TIPOLOGIA_PRATICA,'' AS DATA_ESPORTAZIONE_PRATICA, '' AS UID_ESPORTAZIONE_PRATICA, " +
                                                                                        "0 AS SOTTOPRATICA, '0' AS STATO_SOTTOPRATICA, '' AS DATA_ATTIVAZIONE_SOTTOPRATICA, '' AS DATA_ESPORTAZIONE_SOTTOPRATICA, '' AS UID_ATTIVAZIONE_SOTTOPRATICA, '' AS UID_ESPORTAZIONE_SOTTOPRATICA ";
            String strSQL = (
                  "SELECT P.BANCA, P.COD_PRATICA, P.DESCRIZIONE, P.DESCRIZIONE_ESTESA, P.PERIODO_RIF, P.TIPOLOGIA, P.MODALITA, P.DATA_CREAZIONE, P.DATA_AGGIORNAMENTO, P.DATA_ESPORTAZIONE, P.STATO_PRATICA, P.NUM_BUDGET, P.UID_CREAZIONE, P.UID_AGGIORNAMENTO, " +
                  "P.UID_ESPORTAZIONE, P.NOTE, A.P_REPORT_CONTAINER, A.P_REPORT, A.PROGRESSIVO, A.FASE, A.D_FASE, A.PROGRESSIVO_REPORT, R.TIPO_REPORT, R.NOME_REPORT, R.TIPOLOGIA AS TIPOLOGIA_REPORT, " +
                  "R.DESCRIZIONE AS DESCRIZIONE_REPORT, R.FLAG_MANUALE, R.NUM_BUDGET AS NUM_BUDGET_REPORT, R.VERSIONE, M.PARAMETRO, M.DESCRIZIONE AS DESCRIZIONE_PARAMETRO, M.TIPO_ENTITA, " +
                  "M.COD_ENTITA, M.PUNTO_DI_VISTA, M.LIVELLO, M.VALORI_AMMESSI, M.VAL_DEFAULT,M.CELLA, M.TIPO, M.LUNGHEZZA, M.VAL_PARAMETRO, M.VAL_DESCRI AS DESCR_VAL_PARAM, " +
                  "N.PROGRESSIVO AS PROGRESSIVO_NDG, N.NDG, N.INTESTAZIONE,P.RILEVANZA §SQLFORSOTTOPRATICA§" +
                  "FROM VWAPRT P INNER JOIN " +
                  "(SELECT * FROM ( " +
                  "SELECT *, PROGRESSIVO AS PROGRESSIVO_REPORT, P_REPORT AS P_REPORT_CONTAINER FROM VWAPRA P " +
                  "UNION " +
                  "SELECT C.BANCA, C.COD_PRATICA, C.P_COLLEGATO AS P_REPORT, P.PROGRESSIVO, P.FASE, P.D_FASE, 2000000000 AS PROGRESSIVO_REPORT, C.P_REPORT AS P_REPORT_CONTAINER " +
                  "FROM VWAREPORTCOLLEGATI C INNER JOIN VWAPRA P ON C.BANCA=P.BANCA AND C.COD_PRATICA=P.COD_PRATICA AND C.P_REPORT=P.P_REPORT ) AS CP" +
                  ") AS A ON P.BANCA=A.BANCA AND A.COD_PRATICA=P.COD_PRATICA " +
                  "INNER JOIN VWAReport R ON A.BANCA=R.BANCA AND A.COD_PRATICA=R.COD_PRATICA AND A.P_REPORT=R.P_REPORT " +
                  "LEFT OUTER JOIN VWAReportParametri M ON R.BANCA=M.BANCA AND R.COD_PRATICA=M.COD_PRATICA AND R.P_REPORT=M.P_REPORT " +
                  "LEFT OUTER JOIN VWARepParNDG N ON M.BANCA=N.BANCA AND M.COD_PRATICA=N.COD_PRATICA AND M.P_REPORT=N.P_REPORT AND M.PARAMETRO=N.PARAMETRO " +
                  "WHERE P.BANCA={0} AND P.COD_PRATICA=@COD_PRATICA ORDER BY A.PROGRESSIVO, A.PROGRESSIVO_REPORT, M.PARAMETRO, PROGRESSIVO_NDG").Replace("§SQLFORSOTTOPRATICA§", strPrtSottopartica);
            IDataReader dtrPratica = this._variazione._mConnectDB.GetDataReader(string.Format(strSQL, pBanca),
                                                                                new SqlParameter[] { new SqlParameter("@COD_PRATICA", pCodPratica ?? "") });
            string strOldFase = "";
            // memorizzo là dove cambia la fase
            DORSARIOVariazione.TrkPrtFaseReportParam trkOldFase = new DORSARIOVariazione.TrkPrtFaseReportParam();
            try
            {
                while (dtrPratica.Read())
                {
                    object[] oObj = new object[dtrPratica.FieldCount];
                    dtrPratica.GetValues(oObj);
                    _LoadPratica(oObj, ref trkOldFase, ref strOldFase);
                }

                // caricamento dell'ultima fase
                if (!this.SoloProprietaPratica)
                    if (trkOldFase.ReadObject != null && trkOldFase.ReadObject.Count > 0)
                    {
                        this._LoadFasi(trkOldFase);
                    }
            }
            finally
            {
                dtrPratica.Close();
                dtrPratica.Dispose();
                dtrPratica = null;
            }
            if (!this.SoloProprietaPratica) DORSARIOPraticaAllegato._LoadAllegati(this._variazione, this.Allegati, this.Banca, this.CodPratica, "P", this.CodPratica);
            _variazione._WriteLog(
                new DORSARIOLogger.DORSARIODiaMessage(
                DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeOk,
                "Load Pratica",
                1,
                this.UserAbil,
                System.DateTime.Now.Subtract(dtStart).TotalMilliseconds,
                "Caricamento pratica: " + this.CodPratica, null),
                (int)DORSARIOVariazione.TipoLog.TipoFunz);
            return this.CodPratica != "";
        }

        private void _LoadPratica(object[] myObjPratica, ref DORSARIOVariazione.TrkPrtFaseReportParam myOldObj, ref string myOldFase)
        {
            DORSARIOVariazione.TrkPrtFaseReportParam TrkPratica = new DORSARIOVariazione.TrkPrtFaseReportParam();
            TrkPratica.Buffer = myObjPratica;
            // The header is taken only from the first row, because every row repeats the same
            // dossier columns.
            if (this.CodPratica == "")
            {
                this.Banca = TrkPratica.Banca;
                this.CodPratica = TrkPratica.CodPratica;
                this.TipoPratica = TrkPratica.TipologiaPrt;
                this.Descrizione = TrkPratica.DescrizionePrt;
                this.DescrizioneExt = TrkPratica.DescrizioneEstesaPrt;
                this.PeriodoRif = TrkPratica.PeriodoRif;
                this.Modalita = TrkPratica.Modalita;
                this.DataCreazione = TrkPratica.DataCreazione;
                this.DataAggiornamento = TrkPratica.DataAggiornamento;
                this.DataEsportazione = TrkPratica.DataEsportazione;
                this.NumBudgetExport = TrkPratica.NumBudgetExport;
                this.Note = TrkPratica.Note;
                this.UtenteCreazione = TrkPratica.UtenteCreazione;
                this.UtenteAggiornamento = TrkPratica.UtenteAggiornamento;
                this.UtenteEsportazione = TrkPratica.UtenteEsportazione;
                this.Rilevanza = TrkPratica.Rilevanza;
                this.DataEsportazionePratica = TrkPratica.DataEsportazionePratica;
                this.UtenteEsportazionePratica = TrkPratica.UtenteEsportazionePratica;
                this.SottoPratica = TrkPratica.SottoPratica;
                this.DataAttivazioneSottoPratica = TrkPratica.DataAttivazioneSottoPratica;
                this.DataEsportazioneSottoPratica = TrkPratica.DataEsportazioneSottoPratica;
                this.UtenteAttivazioneSottoPratica = TrkPratica.UtenteAttivazioneSottoPratica;
                this.UtenteEsportazioneSottoPratica = TrkPratica.UtenteEsportazioneSottoPratica;
            }
            if (!this.SoloProprietaPratica)
                if (myOldFase != "" && TrkPratica.Fase != myOldFase)
                    myOldObj.ReadObject = this._LoadFasi(myOldObj);
            myOldFase = TrkPratica.Fase;
            // The current row is handed to the tracking object after any flush, so it belongs to
            // the new phase.
            myOldObj.Buffer = myObjPratica;
        }

        private ArrayList _LoadFasi(DORSARIOVariazione.TrkPrtFaseReportParam pTrkFase)
        {
            DORSARIOPraticaFase elFase = null;
            if (this.UserAbil != "")
                elFase = new DORSARIOPraticaFase(this._variazione, pTrkFase, this.UserAbil, this.ProfileAbil, this);
            else
                elFase = new DORSARIOPraticaFase(this._variazione, pTrkFase, this);
            // The key is the next load counter, which fixes the phase order in Fasi.
            this.Fasi.Add(this.Fasi.Count + 1, elFase);
            // Hashtable.Add throws on a repeated CodFase. A phase code that shows up again in
            // separate groups of rows stops the load.
            this._fasi.Add(elFase.CodFase, elFase);
            // The new empty list becomes the row collection for the next phase.
            return new ArrayList();
        }

        #endregion Caricamento programmatico
        #endregion Public or Protected Methodss

        #region IWS private methods
        /// <summary>
        /// Utilizzo la proprietà per applicare la seguente logica:
        ///		SE nell'ambiente esiste un oggetto non nullo, lo RITORNO immediatamente
        ///		ALTRIMENTI lo crea e lo ritorno.
        /// In pratica viene gestita la singleton all'interno dell'istanza di concretizzaione dell'oggetto.
        /// </summary>
        public DORSARIOPraticaIter PraticaIterV12
        {
            get
            {
                if (this._PraticaIterInternal == null)
                    this._PraticaIterInternal = new DORSARIOPraticaIter(this._variazione, this, this.UserAbil);
                return this._PraticaIterInternal;
            }
        }

        /// <summary>
        /// Utilizzo la proprietà per applicare la seguente logica:
        ///		SE nell'ambiente esiste un oggetto non nullo, lo RITORNO immediatamente
        ///		ALTRIMENTI lo crea e lo ritorno.
        /// In pratica viene gestita la singleton all'interno dell'istanza di concretizzaione dell'oggetto.
        /// </summary>
        public DORSARIOPraticaFase PraticaFaseV12
        {
            get
            {
                // The current phase is worked out once and cached. Phases loaded or changed later
                // do not update it.
                if (this._PraticaFaseInternal == null)
                    this._PraticaFaseInternal = this.GetFase(this._GetCodeCurrentFase());
                return this._PraticaFaseInternal;
            }
        }

        /// <summary>
        /// Utilizzo la proprietà per applicare la seguente logica:
        ///		SE nell'ambiente esiste un oggetto non nullo, lo RITORNO immediatamente
        ///		ALTRIMENTI lo crea e lo ritorno.
        /// In pratica viene gestita la singleton all'interno dell'istanza di concretizzaione dell'oggetto.
        /// </summary>
        public String CodeFaseAttiva
        {
            get
            {
                if (this._CodeFaseAttivaInternal == null)
                    this._CodeFaseAttivaInternal = this._GetCodeCurrentFase();
                return this._CodeFaseAttivaInternal;
            }
        }
        /// <summary>
        /// Variabili internamente utilizzate.
        /// </summary>
        internal DORSARIOVariazione.StatiPratica? _StatoInternal { get; set; } = null;
        /// <summary>
        /// Da utilizzare per conoscere lo stato art_numdatt_pratica_varia della pratica.
        /// </summary>
        public DORSARIOVariazione.StatiPratica StatoV12
        {
            get
            {
                // Cached on first read. Later state changes made through this object are not seen
                // in the web V12 context.
                if (!this._StatoInternal.HasValue) this._StatoInternal = this._GetRealtimeStato();
                return this._StatoInternal.Value;
            }
        }
        /// <summary>
        /// Utilizzo la proprietà per applicare la seguente logica:
        ///		SE nell'ambiente esiste un oggetto non nullo, lo RITORNO immediatamente
        ///		ALTRIMENTI lo crea e lo ritorno.
        /// In pratica viene gestita la singleton all'interno dell'istanza di concretizzaione dell'oggetto.
        /// </summary>
        public String NoteV12
        {
            get
            {
                if (this._NoteInternal == null)
                    this._NoteInternal = this._GetRealtimeNote();
                return this._NoteInternal;
            }
        }
        /// <summary>
        /// Variabili internamente utilizzate.
        /// </summary>
        internal DORSARIOVariazione.StatiSottoPratica? _StatoSottoPraticaInternal { get; set; } = null;
        /// <summary>
        /// Da utilizzare per conoscere lo stato sottopratica della pratica.
        /// </summary>
        public DORSARIOVariazione.StatiSottoPratica StatoSottoPraticaV12
        {
            get
            {
                if (!this._StatoSottoPraticaInternal.HasValue) this._StatoSottoPraticaInternal = this._GetRealtimeStatoSottoPratica();
                return this._StatoSottoPraticaInternal.Value;
            }
        }
        /// <summary>
        /// Variabili internamente utilizzate.
        /// </summary>
        internal Boolean? _AutorizzataInternal { get; set; } = null;
        /// <summary>
        /// Da utilizzare per sapere se la pratica risulta autorizzata.
        /// </summary>
        public Boolean AutorizzataV12
        {
            get
            {
                if (!this._AutorizzataInternal.HasValue) this._AutorizzataInternal = this._GetRealtimeAutorizzata();
                return this._AutorizzataInternal.Value;
            }
        }

        private DORSARIOVariazione.StatiPratica _GetRealtimeStato()
        {
            object objVal = this._variazione._mConnectDB.GetSingleValue(string.Format("SELECT TOP 1 STATO_PRATICA FROM VWAPRT WHERE BANCA={0} AND COD_PRATICA= @COD_PRATICA ", this.Banca),
                                                                        new SqlParameter[] { new SqlParameter("@COD_PRATICA", this.CodPratica ?? "") });
            // A missing row or NULL state maps to NonDefinito rather than throwing.
            if (objVal == null || objVal == DBNull.Value) return DORSARIOVariazione.StatiPratica.NonDefinito;
            return (DORSARIOVariazione.StatiPratica)Convert.ToInt32(objVal);
        }

        private String _GetRealtimeNote()
        {
            object objVal = this._variazione._mConnectDB.GetSingleValue(string.Format("SELECT TOP 1 NOTE FROM VWAPRT WHERE BANCA={0} AND COD_PRATICA= @COD_PRATICA ", this.Banca),
                                                                        new SqlParameter[] { new SqlParameter("@COD_PRATICA", this.CodPratica ?? "") });
            // A missing row or NULL note gives "", not null.
            if (objVal == null || objVal == DBNull.Value) return "";
            return objVal.ToString();
        }
        #endregion IWS private methods
    }
}
