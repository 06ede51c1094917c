using System;
using System.Text;
using System.Data;
using System.Collections;
using NorbeNix.DORSARIOWebLibrary;

/// <remarks>
/// Classe di trasporto per Owner (proprietario) del framework
/// di comunicazione VB->NET->DB
/// </remarks>
namespace NorbeNix.DORSARIONetService01
{
    /// <summary>
    /// Holds one request buffer exchanged with the spreadsheet client: the HEAD, CTRL and DATA
    /// elements parsed from XML and the fields taken from them, plus builders for the delimited
    /// answer strings.
    /// </summary>
    public class DORSARIOBufferVar 
    {
        /// <summary>
        /// One registry-area entry; its buffer is split at the offsets in _tracing into identifier,
        /// progressive, type and data.
        /// </summary>
        public struct TrkAreaReg 
        {
            public static string IdeConst = "_AR_";
            /// <summary>
            /// Offsets into the buffer string: 0 to 4 is the identifier, whose length matches the
            /// "_AR_" prefix; 4 to 6 is the progressive; 6 to 10 is the type; from 10 onwards is
            /// the data.
            /// </summary>
            private static int[] _tracing = new int[] { 0, 4, 6, 10 };
            /// <summary>
            /// Null until Buffer is set, so the field accessors cannot be used on a default
            /// instance.
            /// </summary>
            private string[] _buffer;

            public string Identificativo
            {
                get { return _buffer[0]; }
                set { _buffer[0] = value; }
            }
            public string Progressivo
            {
                get { return _buffer[1]; }
                set { _buffer[1] = value; }
            }
            public string Tipo
            {
                get { return _buffer[2]; }
                set { _buffer[2] = value; }
            }
            public string Dati
            {
                get { return _buffer[3]; }
                set { _buffer[3] = value; }
            }
            public string Buffer
            {
                get { return DORSARIOSetBuffer.Make(_buffer); }
                set { _buffer = DORSARIOSetBuffer.Init(value, _tracing); }
            }
            public string BufferFormatted
            {
                get { return DORSARIOSetBuffer.GetFormattedBuffer(_buffer, _tracing, ' ', false); }
            }
        };

        public enum FunctionErrors
        {
            //
            // General error
            //
            Unespected = -999,
            //
            // Processing DIU error
            //
            FeedRTXFailed = -400,
            InvalidContext = -401,
            ContainerLock = -402,
            FeedNoAreaReg = -403,
            FeedDIUFailed = -404,
            FeedUnknowAreaReg = -405,
            //
            // Processing VBVP error
            //
            FeedVBVPFailed = -406,
            //
            // Processing VBIA error
            //
            FeedVBIAFailed = -407,
            FeedVBIABufferError = -408,
            FeedVBIANoAut = -409,
            FeedVBVPNoAut = -410,
            //
            // Procesing VBRP error
            //
            FeedVBRPFailed = -411,
            //
            CannotCleanupUser = -302,
            CannotUpdateUser = -301,
            UnknowUser = -300,
            UnknowFunction = -200,
            InvalidHeader = -102,
            WrongVersion = -101,
            UnknowRequest = -100,
            //           
            // NO ERROR
            //
            Undefined = 0,
            NoError = 100
        }

        /// <remarks>
        /// Per il mutual exclusion dei log per un certo processo
        /// </remarks>
        public object FeedSyncObject = null;
        /// <remarks>
        /// Per la gestione dello stato di lavorazione della pratica richiesta
        /// </remarks>
        public DORSARIOVariazione.StatiPratica StatoPratica;
        /// <remarks>
        /// Per la gestione dello stato di lavorazione dei report nel dettaglio
        /// la collection associa ad ogni report pReport (chiave) il relativo
        /// stato d'avanzamento, vedi DORSARIOGlobalVar.StatiReport per valore ammessi
        /// </remarks>
        public Hashtable ListStatoReport = null;
        /// <remarks>
        /// Per la gestione del riporto iniziale della fase attiva quando il buffer è stato
        /// trasferito da non-temporaneo a temporaneo
        /// </remarks>
        public DORSARIOVariazione.StatiFase StatoFase;
        /// <remarks>
        /// BOX dei contenitori principali contenuti
        /// nel buffer, esattamente HEAD, CTRL e DATA
        /// N.B. Nella struttura del buffer non è ammessa alcuna ridondanza,
        /// ogni info sul buffer viene gestita con la seguente gerarchia:
        /// 1) Elementi ad intestazione del buffer stesso
        /// 2) Elementi relativi alla de-seriallizzazione
        /// 3) Elementi dettaglio dei dati elaborati
        ///</summary>
        /// <remarks>
        /// Proprietà madre, raccoglie tutti i contenitori
        /// estratti dal buffer
        ///</summary>
        private NorbeNix.PropertyBag _propBag = null;
        public DORSARIOWebXMLElements Elements = null;
        public DORSARIOWebXMLElement Head = null;
        public DORSARIOWebXMLElement Ctrl = null;
        public DORSARIOWebXMLElement Data = null;

        /// <remarks>
        /// Proprietà per il riferimento all'utente corrente
        /// da de-serializzare dall'omonima variabile del buffer
        /// </remarks>
        public string UserForAbil
        {
            get{return this.UserInfo.WEBUserID;}
        }
        public string SID
        {
            get { return this.UserInfo.SID;}
        }
        /// <remarks>
        /// Proprietà utente corrente de-serializzato dal proprio SID
        /// </remarks>
        public DORSARIOUserInfo UserInfo = null;
        /// <remarks>
        /// DateTime di ingresso della richiesta nel sistema
        /// </remarks>
        public DateTime RequestTime = DateTime.Now;
        /// <remarks>
        /// Altri membri de-serializzabili dal CTRL
        /// </remarks>
        public string CodFunzione = "";
        public string Banca = "";
        public string CodPratica = "";
        public string FaseCorrente = "";
        
        /// <remarks>
        /// Altri membri de-serializzabili dal CTRL
        /// </remarks>
        public string WINUserIDCtrl = "";
        public string WINWorkStationIDCtrl = "";
        public int XLAHWndCtrl = 0;
        /// <remarks>
        /// Verifica la coerenza della richiesta rispetto al buffer
        /// </remarks>
        public bool VerifyFase(DORSARIOVariazione pVar)
        {
            // A request with no bank, no file code or no current phase is accepted without
            // checking it against the stored phase.
            if (this.Banca.Trim() == "" || this.CodPratica.Trim() == "") return (true);
            if (this.FaseCorrente.Trim() == "") return (true);
            DORSARIOPratica oPratica = new DORSARIOPratica(pVar, Convert.ToInt32(this.Banca), this.CodPratica);
            // Rejects the request when the phase it was built for is no longer the current phase
            // of the file.
            if (oPratica.GetFase().CodFase != this.FaseCorrente) return false;
            return true;
        }
        /// <remarks>
        /// Elenco dei parametri di richiesta report
        /// </remarks>
        public string PeriodoRif = "";
        public string Fase = "";
        public string PReport = "";
        public string IDAttivitaDIU = "";
        public string TipoReport = "";
        public string NomeCampoDIML = "";
        public string CodicePeriodo = "";
        public string CodeDataSQLIN = "";
        public string BancaCTRL = "";
        public string TipoEntita = "";
        public string PuntoDiVista = "";
        public string CodEntita = "";
        public string Livello = "";
        public string DurataTassoRif = "";
        public string TipoTassoRif = "";
        public string MeseTassoRif = "";
        public string AnnoTassoRif = "";
        public string DivisaTassoRif = "";
        public string PeriodCodes = "";
        public string ParametriReportCtrl = "";
        public string DateTimeData = "";
        public bool DaGiroAuto = false;
        /// <remarks>
        /// Nuova gestione di DORSARIOExec.dll
        /// </remarks>
        public string ExecSQL = "";
        public string DORSARIOConfigKeyConnection = "";

        /// <remarks>
        /// Gestione context var
        /// </remarks>
        public string ContextVariablesBuffer = "";
        
        /// <remarks>
        /// Elenco dei parametri in ingresso, per ottimizzare la loro elaborazione
        /// in fase di run-time viene utilizzata una BOX necessariamente temporanea,
        /// al primo ingresso in elaborazione del buffer viene quindi globalizzata
        /// anche la stringa separata da ";" su un ulteriore proprietà
        /// </remarks>
        public string DIUDataInput = "";
        public SortedList AreaRegDataInput = null;
        public SortedList ListReports = null;
        public SortedList Parametri = null;
        public Hashtable Allegati = null;

        public string UDVDataAsBuffer
        {
            get { return ""; }
        }
 

        public string IterAutorizzativoAsBuffer
        {
            get { return ""; }
        }

        /// <remarks>
        /// Dati di report pronti per produrre un buffer di scambio da esportare
        /// verso il programma Excel per il bottone RTXREPORTDATA
        /// </remarks>
        public Hashtable ReportingFinalResult = null;
        public string ReportingDataAsBuffer
        {
            get { return this._ReportingDataAsBuffer().ToString(); }
        }
        /// <remarks>
        /// Descrizione della tipologia di dati rappresentata nella funzione virtuale
        /// DIUDataAsBuffer, questa proprietà serve essenzialmente all'elaborazione
        /// richiesta dai bottoni (TaXColPrPr e TaYColPrPr)
        /// </remarks>
        public string GetReportGenericDescriptor
        {
            get { return this._GetReportGenericDescriptor(); }
        }
        public string GetDIUGenericDescriptor
        {
            get { return this._GetDIUGenericDescriptor(); }
        }

        public string DIUDataAsBuffer = "";

        public string RequestTimeAsBuffer
        {
            get 
            { 
                // Builds a fixed 14-character yyyyMMddHHmmss stamp; for example 2009-03-07
                // 08:05:02 gives "20090307080502".
                return 
                    this.RequestTime.Year.ToString("0000") +
                    this.RequestTime.Month.ToString("00") +
                    this.RequestTime.Day.ToString("00") +
                    this.RequestTime.Hour.ToString("00") +
                    this.RequestTime.Minute.ToString("00") +
                    this.RequestTime.Second.ToString("00");
            }
        }

        /// <remarks>
        /// Switcher buffer semplificato con clausole di to-lower-case
        /// estraggo direttamente, definisco il buffer separator in maniera da potervi accedere
        /// dalle sole clausole implementate nell'header del xls
        /// </remarks>
        public static string cBufferSep = "§";
        public static string cBufferSepRow = "|";
        public static string cBufferSepCol = ";";
        


        /// <remarks>
        /// Costruttore interno utilizzato dalla TaskRtxNet, in questo caso la 
        /// costruzione delle proprietà passa da:
        /// 1) Deserializzazione dei XMLBuffer passati in ingresso dalla polymorphic-method
        /// 2) SID -> DORSARIOUserInfo
        /// </summary>
        public DORSARIOBufferVar(PropertyBag pPropBag, string pXMLBuffer)
        {
            this._propBag = pPropBag;
            // HEAD is required: the cast of a missing entry fails here, while CTRL and DATA are
            // optional and stay null when absent.
            this.Elements = DORSARIOWebXMLElements.ParseXMLBuffer(pXMLBuffer);
            this.Head = (DORSARIOWebXMLElement)this.Elements.Elements["HEAD"];
            this.Ctrl = (this.Elements.Elements.ContainsKey("CTRL")) ? (DORSARIOWebXMLElement)this.Elements.Elements["CTRL"] : null;
            this.Data = (this.Elements.Elements.ContainsKey("DATA")) ? (DORSARIOWebXMLElement)this.Elements.Elements["DATA"] : null;
            // Must run after Head, Ctrl and Data are assigned, because it reads all three.
            this._FillProperties();
        }
        /// <summary>
        /// Costruttore esterno utilizzato dalle funzioni di bufferizzazione dei report di appoggio per la gestione DocPublisher
        /// </summary>
        /// <param name="pPropBag"></param>
        public DORSARIOBufferVar(PropertyBag pPropBag) 
        {
            // Leaves the XML-derived fields at their defaults; only output lists set by the caller
            // are filled in.
            this._propBag = pPropBag;
        }

        /// <remarks>
        /// Funzione che recupera il buffer di scambio con DIML 
        /// </remarks>
        private void _FillProperties()
        {
            this.UserInfo = new DORSARIOUserInfo(this._propBag, this.Head.GetAttribute("SID"));
            // An empty SID leaves UserInfo null and skips all other fields, so UserForAbil and SID
            // then fail when read.
            if (this.UserInfo.SID == "") { this.UserInfo = null; return; }
            this.Banca = this.Head.GetAttribute("CB").Trim();
            this.CodFunzione = this.Head.GetAttribute("FN").ToUpper().Trim();
            this.CodPratica = this.Head.GetAttribute("SC").Trim();
            this.FaseCorrente = this.Head.GetAttribute("FC").Trim();
            if (this.Ctrl != null)
            {
                this.IDAttivitaDIU = this.Ctrl.GetAttribute("IDA").Trim();
                this.PeriodoRif = this.Ctrl.GetAttribute("PR").Trim();
                this.Fase = this.Ctrl.GetAttribute("FASE").Trim();
                this.PReport = this.Ctrl.GetAttribute("IR").Trim();
                this.WINUserIDCtrl = this.Ctrl.GetAttribute("WUID").Trim();
                this.WINWorkStationIDCtrl = this.Ctrl.GetAttribute("WKSTID").Trim();
                string sHWnd = this.Ctrl.GetAttribute("HWND").Trim();
                // An empty HWND gives 0; any other text that is not an integer throws.
                this.XLAHWndCtrl = (sHWnd == "") ? 0 : Convert.ToInt32(sHWnd);
                this.TipoReport = this.Ctrl.GetAttribute("TR").Trim();
                this.NomeCampoDIML = this.Ctrl.GetAttribute("NC").Trim();
                this.CodicePeriodo = this.Ctrl.GetAttribute("CP").Trim();
                this.CodeDataSQLIN = this.Ctrl.GetAttribute("CDATOIN").Trim();
                this.BancaCTRL = this.Ctrl.GetAttribute("BANCA").Trim();
                this.TipoEntita = this.Ctrl.GetAttribute("TE").Trim();
                this.PuntoDiVista = this.Ctrl.GetAttribute("PDV").Trim();
                this.CodEntita = this.Ctrl.GetAttribute("CE").Trim();
                this.Livello = this.Ctrl.GetAttribute("LIV").Trim();
                this.DurataTassoRif = this.Ctrl.GetAttribute("DURATA").Trim();
                this.TipoTassoRif = this.Ctrl.GetAttribute("TIPO").Trim();
                this.MeseTassoRif = this.Ctrl.GetAttribute("MESE").Trim();
                this.AnnoTassoRif = this.Ctrl.GetAttribute("ANNO").Trim();
                this.DivisaTassoRif = this.Ctrl.GetAttribute("CDIVISA").Trim();
                this.PeriodCodes = this.Ctrl.GetAttribute("CPLIST").Trim();
                this.ParametriReportCtrl = this.Ctrl.GetAttribute("P").Trim();
                this.DateTimeData = this.Ctrl.GetAttribute("DTDATA").Trim();
                // Only "S", in either case, sets automatic mode; any other value, including empty,
                // gives false.
                this.DaGiroAuto = this.Ctrl.GetAttribute("AUTO").Trim().ToUpper() == "S" ? true : false;
                this.ExecSQL = this.Ctrl.GetAttribute("EXECSQL").Trim();
                this.DORSARIOConfigKeyConnection = this.Ctrl.GetAttribute("RDBKEY").Trim();
                this.ContextVariablesBuffer = this.Ctrl.GetAttribute("CTX_VAR").Trim();
            }
            if (this.Data != null)
            {
                //
                // Memorizzo l'eventuale intervento DIU
                this.DIUDataInput = this.Data.GetAttribute("DIU").Trim().Replace("[","-").Replace("]","+");
                this.AreaRegDataInput = new SortedList();
                foreach (DictionaryEntry oDicEnt in this.Data.Attribute)
                {
                    // Only attributes whose name starts with "_AR_" are entries; the name is put
                    // back in front of the value so that the offsets in _tracing line up.
                    if (oDicEnt.Key.ToString().StartsWith(TrkAreaReg.IdeConst))
                    {
                        TrkAreaReg oAreaRegElem = new TrkAreaReg();
                        // Row separators "|" become line breaks inside the data part.
                        oAreaRegElem.Buffer = oDicEnt.Key.ToString() + oDicEnt.Value.ToString().Trim().Replace(cBufferSepRow, Environment.NewLine).Replace("[", "-").Replace("]", "+");
                        // Entries are keyed by progressive; two with the same progressive make
                        // SortedList.Add throw.
                        this.AreaRegDataInput.Add(oAreaRegElem.Progressivo, oAreaRegElem);
                    }
                }
            }
        }

        /// <remarks>
        /// Funzione preliminare per la sostituzione della proprietà ParametriReportCtrl
        /// includendo anche le modifiche effettuate dal ciclo di autorizzazioni
        /// </remarks>
        public SortedList BufferParametersAsList
        {
            get { return this._BufferParametersAsList(); }
        }
        public string ListReportsAsBuffer
        {
            get { return _ListReportsAsBuffer().ToString(); }
        }
        public string ListParametersAsBuffer
        {
            get { return _ListParametersAsBuffer(null).ToString(); }
        }
        public string ListMultiParametersAsBuffer(SortedList pParamValues) 
        {
            return _ListParametersAsBuffer(pParamValues).ToString(); 
        }
        public string StatiAsBuffer
        {
            get { return _ListStatiAsBuffer().ToString(); }
        }
        /// <remarks>
        /// Contiene l'elenco dei report gestiti come algoritmi autorizzativi
        /// </summary>
        public ArrayList VBIAUserConfirm = null;
        /// <remarks>
        /// Funzione preliminare per la generazione di una BOX a string che include le descrizioni
        /// dei parametri editati e che abbiano una configurazione personalizzata
        /// </remarks>
        public string ListVBIAConfirmAsBuffer
        {
            get { return _ListVBIAConfirmAsBuffer().ToString();
            }
        }

        private StringBuilder _ReportingDataAsBuffer()
        {
            StringBuilder sbRetVal = new StringBuilder();
            // With no result at all, the answer is a single "|", so the client never gets an empty
            // string.
            if (this.ReportingFinalResult != null)
            {
                //
                //  Elaborazione degli elementi di Answer per report
                //
                foreach (DictionaryEntry deReportElem in this.ReportingFinalResult)
                {
                    string sReportKey = deReportElem.Key.ToString();
                    DORSARIOPraticaReport pRep = (DORSARIOPraticaReport)deReportElem.Value;
                    Hashtable htReportFinalResult = pRep.FinalResult;
                    // Copying into a SortedList puts the answer blocks in key order instead of
                    // hash order.
                    SortedList ordht = new SortedList();
                    foreach (DictionaryEntry ret in htReportFinalResult)
                    {
                        ordht.Add(ret.Key, ret.Value);
                    }
                    IDictionaryEnumerator ienRFR = ordht.GetEnumerator();
                    while (ienRFR.MoveNext())
                    {
                        // Element 0 of each box is the data reader; boxes whose first element is a
                        // string carry no data and are skipped.
                        if (((ArrayList)ienRFR.Value)[0].GetType() != typeof(System.String))
                        {
                            if (sbRetVal.Length > 0)
                                sbRetVal.Append(DORSARIOBufferVar.cBufferSep);
                            ArrayList alAnswerBox = (ArrayList)ienRFR.Value;
                            string sAnswerRow = sReportKey + DORSARIOBufferVar.cBufferSep;
                            // Starts at 1 because element 0 is the reader; commas in header items
                            // become ";" columns.
                            for (int i = 1; i < alAnswerBox.Count; i++)
                            {
                                if (alAnswerBox[i].ToString().Trim() == "")
                                    continue;
                                if (sAnswerRow.Length > 0)
                                    sAnswerRow += DORSARIOBufferVar.cBufferSepRow;
                                sAnswerRow += alAnswerBox[i].ToString().Replace(",", DORSARIOBufferVar.cBufferSepCol);
                            }
                            // The header row of each block ends with the fixed descriptor of the
                            // RIGA, COLONNA and VALORE columns.
                            sAnswerRow += (sAnswerRow.Trim().Length > 0 ? DORSARIOBufferVar.cBufferSepRow : "") + this._GetReportGenericDescriptor();
                            sbRetVal.Append(sAnswerRow + DORSARIOBufferVar.cBufferSep);

                            IDataReader idrReportRows = (IDataReader)alAnswerBox[0];
                            while (idrReportRows.Read())
                            {
                                bool bFirstCol = true;
                                for (int i = 0; i < idrReportRows.FieldCount; i++)
                                {
                                    // A SIMBOLO column is left out of the output; the separator
                                    // goes before each column written but the first.
                                    if (idrReportRows.GetName(i).Trim().ToUpper() == "SIMBOLO")
                                        continue;
                                    if (!bFirstCol)
                                        sbRetVal.Append(DORSARIOBufferVar.cBufferSepCol);
                                    bFirstCol = false;
                                    sbRetVal.Append(idrReportRows[i].ToString());
                                }
                                sbRetVal.Append(DORSARIOBufferVar.cBufferSepRow);
                            }
                            // The reader and the report are disposed here, so this builder can
                            // only run once on the same ReportingFinalResult.
                            idrReportRows.Close();
                            idrReportRows.Dispose();
                            idrReportRows = null;
                        }
                    }
                    pRep.Dispose();
                    pRep = null;
                }
            }
            else
                sbRetVal.Append(DORSARIOBufferVar.cBufferSepRow);
            return sbRetVal;
        }

        /// <remarks>
        /// Funzione preliminare per la messa in sicurezza della proprietà DIUDataAsBuffer
        /// è descritta e referenziato quali colonne utilizzare come "chiave maestra" del buffer tabellare
        /// </remarks>
        private string _GetReportGenericDescriptor()
        {
            // Three descriptor rows, each with nine empty comma fields followed by the column
            // name, so the name sits in the tenth column.
            string sDescriptor = "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "RIGA" + DORSARIOBufferVar.cBufferSepRow;
            sDescriptor += "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "COLONNA" + DORSARIOBufferVar.cBufferSepRow;
            sDescriptor += "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "VALORE" + DORSARIOBufferVar.cBufferSepRow;
            return (sDescriptor);
        }

        /// <summary>
        /// Same layout as the report descriptor, with NOMECELLA and VALORE columns.
        /// </summary>
        private string _GetDIUGenericDescriptor()
        {
            string sDescriptor = "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "NOMECELLA" + DORSARIOBufferVar.cBufferSepRow;
            sDescriptor += "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "" + "," +
                "VALORE" + DORSARIOBufferVar.cBufferSepRow;
            return (sDescriptor);
        }

        /// <summary>
        /// Output is "file;state|", then "phase;state|" only when Fase is set, then one
        /// "key;value|" entry per report state; each entry ends with "|".
        /// </summary>
        private StringBuilder _ListStatiAsBuffer()
        {
            StringBuilder sbStati = new StringBuilder();
            //
            // Appendo lo stato del contesto .. chiaramente una sola volta
            sbStati.Append(this.CodPratica + DORSARIOBufferVar.cBufferSepCol +
                Convert.ToInt32(this.StatoPratica).ToString() + DORSARIOBufferVar.cBufferSepRow);
            //
            // Appendo lo stato della fase attiva .. chiaramente una sola volta
            if (this.Fase != null && this.Fase != "")
            {
                //
                // Appendo lo stato del ciclo di lavoro del VBRP
                sbStati.Append(this.Fase + DORSARIOBufferVar.cBufferSepCol +
                    Convert.ToInt32(this.StatoFase).ToString() + DORSARIOBufferVar.cBufferSepRow);
            }
            //
            // Appendo ogni singolo stato estratto dal contesto di simulazione
            if (this.ListStatoReport != null)
            {
                foreach (DictionaryEntry deElemLSR in this.ListStatoReport)
                {
                    sbStati.Append(deElemLSR.Key.ToString() + DORSARIOBufferVar.cBufferSepCol +
                        deElemLSR.Value.ToString() + DORSARIOBufferVar.cBufferSepRow);
                }
            }
            return sbStati;
        }

        private StringBuilder _ListReportsAsBuffer()
        {
            StringBuilder sbReports = new StringBuilder();
            //
            // Appendo ogni singolo report
            if (this.ListReports == null)
                return sbReports;
            foreach (DictionaryEntry deElemLR in this.ListReports)
            {
                DORSARIOPraticaReport pRep = (DORSARIOPraticaReport)deElemLR.Value;
                //
                // Appendo il separatore di stringa se non è la prima riga
                if (sbReports.Length > 0)
                    sbReports.Append(DORSARIOBufferVar.cBufferSepRow);

                // Five columns; type and name are joined with no separator into the second column.
                sbReports.Append(
                    pRep.Tipologia + DORSARIOBufferVar.cBufferSepCol +
                    pRep.Tipo + pRep.Nome + DORSARIOBufferVar.cBufferSepCol +
                    pRep.Descrizione + DORSARIOBufferVar.cBufferSepCol +
                    pRep.NomeCompleto + DORSARIOBufferVar.cBufferSepCol +
                    pRep.PReport);
            }
            return sbReports;
        }

        private StringBuilder _ListVBIAConfirmAsBuffer()
        {
            StringBuilder sbVBIAConfirm = new StringBuilder();
            //
            // Appendo ogni singolo report
            if (this.VBIAUserConfirm == null)
                return sbVBIAConfirm;
            foreach (string sElemLVBIAC in this.VBIAUserConfirm)
            {
                if (sbVBIAConfirm.Length > 0)
                    sbVBIAConfirm.Append(DORSARIOBufferVar.cBufferSepRow);

                sbVBIAConfirm.Append(sElemLVBIAC);
            }
            return sbVBIAConfirm;
        }

        /// <summary>
        /// For each report the key row comes first, then its parameters, separated by "|"; the
        /// override values in pParamValues replace the stored value and description of a parameter.
        /// </summary>
        private StringBuilder _ListParametersAsBuffer(SortedList pParamValues)
        {
            StringBuilder sbReportParameters = new StringBuilder();
            //
            // Appendo ogni singolo report
            if (this.Parametri == null)
                return sbReportParameters;
            foreach (DictionaryEntry deElemLRP in this.Parametri)
            {
                //
                // Appendo il separatore di stringa se non è la prima riga
                if (sbReportParameters.Length > 0)
                    sbReportParameters.Append(DORSARIOBufferVar.cBufferSepRow);

                sbReportParameters.Append(deElemLRP.Key.ToString() + DORSARIOBufferVar.cBufferSepRow);
                //
                // Appendo ogni singolo parametro
                SortedList slParamsInProgress = (SortedList)deElemLRP.Value;
                int iParamCount = 0;
                foreach (DictionaryEntry deElemSLPIP in slParamsInProgress)
                {
                    if (iParamCount > 0)
                        sbReportParameters.Append(DORSARIOBufferVar.cBufferSepRow);

                    DORSARIOPraticaReportParam pRepPar = (DORSARIOPraticaReportParam)deElemSLPIP.Value;
                    string sBufferVBIAValParametro = "";
                    string sBufferVBIAValParametroDescr = "";
                    if (pParamValues == null || !pParamValues.ContainsKey(pRepPar.Parametro))
                    {
                        sBufferVBIAValParametro = pRepPar.ValParametro;
                        sBufferVBIAValParametroDescr = pRepPar.ValParametroDescr;
                        // RDBVBNUMPRATICA with no description gets the label "Pratiche".
                        if (pRepPar.Parametro == "RDBVBNUMPRATICA" && sBufferVBIAValParametroDescr == "")
                            sBufferVBIAValParametroDescr = "Pratiche";

                    }
                    else
                    {
                        //
                        // Usa il mapping dal parametro in memoria
                        if (pParamValues.ContainsKey(pRepPar.Parametro))
                        {
                            // Each override element is "value,description..."; everything after
                            // the first comma becomes the description. Elements are joined with
                            // "#", for example {"A,x","B"} gives value "A#B" and description "x#".
                            string[] sValEDp = (string[])pParamValues[pRepPar.Parametro];
                            for (int i = 0; i < sValEDp.Length; i++)
                            {
                                string tmpValEle = sValEDp[i];
                                string tmpDecEle = "";
                                if (sValEDp[i].IndexOf(',') > -1)
                                {
                                    string[] treValEle = sValEDp[i].Split(',');
                                    tmpValEle = treValEle[0];
                                    for (int zz = 1; zz < treValEle.Length; zz++)
                                    {
                                        if (tmpDecEle != "")
                                            tmpDecEle += ",";
                                        tmpDecEle += treValEle[zz];
                                    }
                                }

                                if (sBufferVBIAValParametro != "")
                                    sBufferVBIAValParametro += "#";
                                sBufferVBIAValParametro += tmpValEle;

                                if (sBufferVBIAValParametroDescr != "")
                                    sBufferVBIAValParametroDescr += "#";
                                sBufferVBIAValParametroDescr += tmpDecEle;
                            }
                        }
                    }

                    string sRealCodEntita = pRepPar.CodEntita;

                    // For entity type 11, the entity-code column carries the number of NDGs, and
                    // the value is taken from the first NDG entry "code;description". When there
                    // is more than one, " (+ altri)" is added to the description.
                    if (pRepPar.TipoEntita == "11" && pRepPar.NdgList.Count > 0)
                    {
                        sRealCodEntita = pRepPar.NdgList.Count.ToString();
                        if (pRepPar.NdgList.Count > 1)
                        {
                            sBufferVBIAValParametro = pRepPar.NdgList.GetByIndex(0).ToString().Split(DORSARIOBufferVar.cBufferSepCol.ToCharArray()[0])[0];
                            sBufferVBIAValParametroDescr =
                                pRepPar.NdgList.GetByIndex(0).ToString().Split(DORSARIOBufferVar.cBufferSepCol.ToCharArray()[0])[1] + " (+ altri)";
                        }
                        else
                        {
                            sBufferVBIAValParametro = pRepPar.NdgList.GetByIndex(0).ToString().Split(DORSARIOBufferVar.cBufferSepCol.ToCharArray()[0])[0];
                            sBufferVBIAValParametroDescr = pRepPar.NdgList.GetByIndex(0).ToString().Split(DORSARIOBufferVar.cBufferSepCol.ToCharArray()[0])[1];
                        }
                    }

                    sbReportParameters.Append(
                        pRepPar.Parametro + DORSARIOBufferVar.cBufferSepCol +
                        pRepPar.Descrizione + DORSARIOBufferVar.cBufferSepCol +
                        pRepPar.TipoEntita + DORSARIOBufferVar.cBufferSepCol +
                        pRepPar.PuntoDiVista + DORSARIOBufferVar.cBufferSepCol +
                        sRealCodEntita + DORSARIOBufferVar.cBufferSepCol +
                        pRepPar.Livello.ToString() + DORSARIOBufferVar.cBufferSepCol +
                        sBufferVBIAValParametro + DORSARIOBufferVar.cBufferSepCol +
                        sBufferVBIAValParametroDescr);
                    iParamCount++;
                }
            }
            return sbReportParameters;
        }

        private SortedList _BufferParametersAsList()
        {
            // Returns null, not an empty list, when no report parameters were sent.
            if (this.ParametriReportCtrl == "")
                return (null);
            SortedList slRetVal = new SortedList();

            DORSARIOVariazione pVar = new DORSARIOVariazione
                (this._propBag, new DORSARIOLogger.DORSARIODiaWriter(this._propBag[this._propBag.LOG_ERROR_PATH_VAR].ToString())
                , Convert.ToInt32(this._propBag[this._propBag.LOG_ERROR_LEVEL].ToString())
                , Convert.ToInt32(this._propBag[this._propBag.LOG_WARN_LEVEL].ToString())
                , Convert.ToInt32(this._propBag[this._propBag.LOG_INFO_LEVEL].ToString()));
            // Rows without ";" open a new report by its number; rows with ";" override a parameter
            // of the most recently opened report, using fields 6 and 7.
            string[] sReportsArraysBuffer = this.ParametriReportCtrl.Split(DORSARIOBufferVar.cBufferSepRow.ToCharArray()[0]);
            DORSARIOPraticaReport pRep = null;
            for (int i = 0; i < sReportsArraysBuffer.Length; i++)
            {
                if (sReportsArraysBuffer[i].Contains(DORSARIOBufferVar.cBufferSepCol))
                {
                    string[] sReportParamBuffer = sReportsArraysBuffer[i].Split(DORSARIOBufferVar.cBufferSepCol.ToCharArray()[0]);
                    // A parameter row must come after a report row, because pRep is still null
                    // before the first one.
                    SortedList sl = (SortedList)slRetVal[pRep.PReport.ToString()];
                    ((DORSARIOPraticaReportParam)sl[sReportParamBuffer[0]]).OverrideValue(sReportParamBuffer[6], sReportParamBuffer[7]);
                }
                else
                {
                    pRep = new DORSARIOPraticaReport(pVar, Convert.ToInt32(this.Banca), this.CodPratica, Convert.ToInt32(sReportsArraysBuffer[i]));
                    slRetVal[pRep.PReport.ToString()] = pRep.Parametri;
                }
            }
            return slRetVal;
        }
    }
}
