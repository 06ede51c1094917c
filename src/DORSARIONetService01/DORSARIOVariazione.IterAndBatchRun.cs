/*
 * Manages a budget-variation request (pratica) as one part of the DORSARIOVariazione class: its
 * authorization iter, its XLA runs, its report execution and the feeding of process results. Iter
 * rows are held in SortedLists keyed "TIPO_ENTITA;PUNTO_DI_VISTA;COD_ENTITA" with value "S" or "".
 * GetVWAIter reads these rows from VWAIter, _SetIter recomputes the flags from user permissions,
 * _CompareIter checks two key sets, and _WriteToVWAIter writes the rows back and mails the users
 * who must authorize again. EseguiReportBatch starts a process report directly or an editing
 * report through RunXLAServer. _SalvaDatiProcesso takes the results, sets the report state and
 * records batch failures in VWAAUTOERR, using the shared _mConnectDB that Dispose closes.
 */
using System;
using System.Collections;

using System.Data;
using System.IO;
using System.Data.SqlClient;
using DORSARIODataManager;
using DORSARIOLogger;
using NorbeNix;
using DORSARIOStructManager;
using System.Collections.Generic;

namespace NorbeNix.DORSARIONetService01 {
	public partial class DORSARIOVariazione : IDisposable {  

        /// <summary>
        /// Two iters are equal when they hold the same keys; the "S"/"" values are ignored. Both
        /// lists are SortedLists, so their keys sit in sorted order, and comparing them position by
        /// position is enough to detect any added, removed or changed entity.
        /// </summary>
        private bool _CompareIter(SortedList pIterNew,SortedList pIterTable) {

            // A different count already means an entity was added or removed, so the loop below
            // can assume both lists have the same length.
            if (pIterNew.Count != pIterTable.Count) return false;

            for (int i=0;i<pIterNew.Count;i++) {
                if (pIterNew.GetKey(i).ToString().CompareTo(pIterTable.GetKey(i).ToString()) != 0) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps a null value to an empty string, so every parameter built here carries a string and
        /// never a null.
        /// </summary>
        private static SqlParameter _SqlParam(string pName, string pValue) {
            return new SqlParameter(pName, pValue ?? "");
        }

        /// <summary>
        /// Writes each iter row either as a new VWAIter row (bInsert) or as an update of an
        /// existing row. While doing so it collects the other users in pMailUsers who are permitted
        /// on an updated entity, and mails each of them once at the end.
        /// </summary>
        private void _WriteToVWAIter(string pBanca, string pCodPratica,string pPReport, string pUser, SortedList myIter, bool bInsert,ArrayList pMailUsers) {

            // The date is built as yyyyMMdd and the time as HHmmss, each part zero-padded; for
            // example 9:05:03 becomes "090503".
            string curdate= DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");
            string curorder=DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00") + DateTime.Now.Second.ToString("00");

            ArrayList AlUser = new ArrayList();
            DORSARIOPermission.DORSARIOWebPermission RPer = null;
            // The permission object is created only when there are users to notify, and it is used
            // only inside the pMailUsers checks below.
            if (pMailUsers != null) {
			if (V12CommonHelper._IsV12Context ) RPer = V12CommonHelper.WebPermissionFactory (V12BaseHelper);
			else RPer = new DORSARIOPermission.DORSARIOWebPermission(_mPropertyBag);
            }
			
            for (int i = 0; i < myIter.Count; i++) {
                string Sql="";
                // Keys follow the format built in GetVWAIter, so the split gives entity type,
                // point of view and entity code; a key with fewer than three parts would make the
                // valore[1] or valore[2] access throw.
                string[] valore = myIter.GetKey(i).ToString().Split(';');

                // In update mode only rows flagged "S" are written; rows with an empty flag get no
                // SQL, and the notification step below is skipped for them.
                if (bInsert) Sql = "INSERT INTO VWAIter (BANCA,COD_PRATICA,P_REPORT,TIPO_ENTITA,PUNTO_DI_VISTA,COD_ENTITA,AUTORIZZATA,UID,DATA,ORA) VALUES (@BANCA,@COD_PRATICA,@P_REPORT,@TIPO_ENTITA,@PUNTO_DI_VISTA,@COD_ENTITA,@AUTORIZZATA,@UID,@DATA,@ORA)";
                else if (myIter.GetByIndex(i).ToString() == "S") Sql = "UPDATE VWAIter SET AUTORIZZATA=@AUTORIZZATA, UID=@UID,DATA=@DATA,ORA=@ORA WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND P_REPORT=@P_REPORT AND TIPO_ENTITA=@TIPO_ENTITA AND PUNTO_DI_VISTA=@PUNTO_DI_VISTA AND COD_ENTITA=@COD_ENTITA";

                if (Sql != "") {

                    _mConnectDB.ExecuteSql(Sql, new SqlParameter[] {
                        _SqlParam("@BANCA", pBanca), _SqlParam("@COD_PRATICA", pCodPratica), _SqlParam("@P_REPORT", pPReport),
                        _SqlParam("@TIPO_ENTITA", valore[0]), _SqlParam("@PUNTO_DI_VISTA", valore[1].Trim()), _SqlParam("@COD_ENTITA", valore[2].Trim()),
                        _SqlParam("@AUTORIZZATA", myIter.GetByIndex(i).ToString()), _SqlParam("@UID", pUser), _SqlParam("@DATA", curdate), _SqlParam("@ORA", curorder) });

                    // Users are checked per entity. The requesting user is excluded, and a user
                    // already in AlUser is not checked again, so each recipient gets one mail no
                    // matter how many of their entities changed.
                    if (pMailUsers != null) {
                        foreach (string S in pMailUsers) { 
                            if (S!=pUser) {
                                if (!AlUser.Contains(S)) {
                                    bool bAut = RPer.IsUserAbil(S, _mPropertyBag[_mPropertyBag.INSTALLAZIONE].ToString(), pBanca, valore[0], valore[1].Trim(), valore[2].Trim());
                                    if (bAut) AlUser.Add(S);
                                }
                            }
                        }
                    }

                }
            }

            // The permission object is released before mailing, because SendIterMail does not need
            // it.
            if (RPer != null) {
                RPer.Dispose();
                RPer = null;
            }

            string Sub = "Variazioni di budget. Autorizzazione pratica numero: " + pCodPratica;
            string Bdy = "I valori precedentemente confermati della pratica numero " + pCodPratica + " per la banca " + pBanca + " sono stati aggiornati. E' necessaria una nuova autorizzazione.";
            foreach (string S in AlUser) {
                SendIterMail(pBanca, pCodPratica, S, Sub, Bdy);
            }
        }

        /// <summary>
        /// Looks up the user's address in RWSUSR and sends one mail through the configured SMTP
        /// host. A missing or empty address, or any failure while sending, is written to the log as
        /// a diagnostic and never thrown, so a mail problem cannot stop the caller.
        /// </summary>
        public void SendIterMail(string pBanca,string pCodPratica,string pSendUser,string pSubject,string pBody) {
            try {
                string Sql = "SELECT INDIRIZZO_MAIL FROM RWSUSR WHERE UID=@UID AND INDIRIZZO_MAIL <> ''";
                object MailAddress = _mConnectDB.GetSingleValue(Sql, new SqlParameter[] { _SqlParam("@UID", pSendUser) });
                if (MailAddress == null || MailAddress == DBNull.Value) {
                    _WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic, "Invio mail", 0, 1, "Non è stato possibile inviare la mail all'utente: " + pSendUser + " inquanto l'indirizzo mail non è valorizzato."), 0);
                    return;
                }
                string MailTo = MailAddress.ToString();
                NorbeNix.DORSARIOSendMail.DORSARIOSendMail Mail = new NorbeNix.DORSARIOSendMail.DORSARIOSendMail();
                Mail.SmtpHostServer = _mPropertyBag[_mPropertyBag.SMTP_HOST_SERVER].ToString();
                Mail.MailFrom = _mPropertyBag[_mPropertyBag.MAIL_FROM].ToString();
                Mail.Subject = pSubject;
                Mail.Body = pBody;
                Mail.MailTo = MailTo;
                // A credential is passed to the mailer only when the property bag holds a
                // non-empty one.
                if (_mPropertyBag[_mPropertyBag.SMTP_CREDENTIAL].ToString() != "") Mail.SmtpCredential = _mPropertyBag[_mPropertyBag.SMTP_CREDENTIAL].ToString();
                Mail.SendMail();
            }
            catch (Exception ex) {
                _WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic, "Invio mail", 0, 1, "Non è stato possibile inviare la mail all'utente: " + pSendUser, ex), 0);
            }
        }


        /// <summary>
        /// Returns the iter of one report as a SortedList keyed "TIPO;PUNTO;COD", each part trimmed
        /// and upper-cased. With pOnlyAut set, only the authorized rows are read.
        /// </summary>
        private SortedList GetVWAIter(string pBanca, string pCodPratica,string pPReport, bool pOnlyAut) {
            SortedList myReturn = new SortedList();
            string Sql = "SELECT TIPO_ENTITA,PUNTO_DI_VISTA,COD_ENTITA,AUTORIZZATA FROM VWAIter WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND P_REPORT=@P_REPORT ";
            if (pOnlyAut) Sql = Sql + "AND AUTORIZZATA='S' ";
            Sql = Sql + "ORDER BY TIPO_ENTITA,PUNTO_DI_VISTA,COD_ENTITA";

            IDataReader myDataReader = _mConnectDB.GetDataReader(Sql, new SqlParameter[] { _SqlParam("@BANCA", pBanca), _SqlParam("@COD_PRATICA", pCodPratica), _SqlParam("@P_REPORT", pPReport) });

            while (myDataReader.Read()) {
                string Aut = "";
                // Any AUTORIZZATA value other than exactly "S" is turned into "", so callers only
                // ever see the two values "S" and "".
                if (myDataReader["AUTORIZZATA"] != null && myDataReader["AUTORIZZATA"].ToString().Trim() != "") Aut = myDataReader["AUTORIZZATA"].ToString();
                if (Aut != "S") Aut = "";

                // SortedList.Add throws on a duplicate key, so two database rows that become equal
                // after trimming and upper-casing would stop the read.
                myReturn.Add(myDataReader["TIPO_ENTITA"].ToString().Trim().ToUpper() + ";" + myDataReader["PUNTO_DI_VISTA"].ToString().Trim().ToUpper() + ";" + myDataReader["COD_ENTITA"].ToString().Trim().ToUpper(), Aut);
            }

            // The reader is closed explicitly after the loop, so the connection is free again when
            // the method returns.
            myDataReader.Close();
            myDataReader.Dispose();

            return myReturn;
        }

        /// <summary>
        /// Recomputes each buffer flag from pUser's permissions. An entity is set to "S" when
        /// pAutorizza is true and some structure returned for its type and point of view contains
        /// its code; in every other case it is set to "". The list is modified in place through
        /// ref.
        /// </summary>
        private void _SetIter(ref SortedList pBufferItem, string pUser, string pBanca,bool pAutorizza) {
            Hashtable hshStruct = new Hashtable();
            ArrayList alStruct = new ArrayList();
            DORSARIOPermission.DORSARIOWebPermission RPer = null;
			
			if (V12CommonHelper._IsV12Context ) RPer = V12CommonHelper.WebPermissionFactory (V12BaseHelper);
			else RPer = new DORSARIOPermission.DORSARIOWebPermission(_mPropertyBag);

            for (int i = 0; i < pBufferItem.Count; i++) {
                string chiave = pBufferItem.GetKey(i).ToString();
                string aut = "";
                string[] st = chiave.Split(';');

                // The permission structures depend only on entity type and point of view, so they
                // are fetched once per pair and reused for every entity code sharing that pair.
                if (!hshStruct.ContainsKey(st[0] + ";" + st[1])) {
                    alStruct = RPer.GetUserParamPermission(pUser, _mPropertyBag[_mPropertyBag.INSTALLAZIONE].ToString(), pBanca, st[0], st[1],true);
                    hshStruct.Add(st[0] + ";" + st[1], alStruct);
                }
                else alStruct = (ArrayList)hshStruct[st[0] + ";" + st[1]];

                for(int j=0;j<alStruct.Count;j++) {
                    DORSARIOStrutture rStruct=(DORSARIOStrutture)alStruct[j];

                    if (rStruct.Elementi.ContainsKey(st[2])) {
                        if (pAutorizza) aut = "S";
                        else aut = "";
                        break;
                    }
                }

                // A value is written only when the new flag differs from the trimmed old one. Only
                // values change, never keys, so changing the list while indexing it is fine.
                if (aut.CompareTo(pBufferItem[chiave].ToString().Trim()) != 0) pBufferItem[chiave] = aut;                
            }

            RPer.Dispose();
            RPer = null;
        }
        

        /// <summary>
        /// Records a batch error message in VWAAUTOERR, but only for automatic pratiche; for other
        /// kinds it returns without writing. Convert.ToInt32 runs before the try, so a non-numeric
        /// bank code throws to the caller, while an insert failure is only logged.
        /// </summary>
        public void WriteTabErroriBatch(string pBanca, string pCodPratica, string pMessaggioErrore) {
            DORSARIOPratica PMyPratica = new DORSARIOPratica(this, Convert.ToInt32(pBanca), pCodPratica);
            if (PMyPratica.TipoPratica != DORSARIOVariazione.TipoPratica.Automatica) return; // Da non registrare nella VWAAUTOERR
            
            string Sql = "INSERT INTO VWAAUTOERR VALUES(@BANCA, @COD_PRATICA, @MESSAGGIO)";
            try {
                _mConnectDB.ExecuteSql(Sql, new SqlParameter[] { _SqlParam("@BANCA", pBanca), _SqlParam("@COD_PRATICA", pCodPratica), _SqlParam("@MESSAGGIO", pMessaggioErrore) });
            } catch (Exception ex) {
                _WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic, "Gestione tabella errori batch.", 0, 1, "Errore: " + ex.Message), 0);
            }
        }

        public void RunXLAServer(DORSARIOPratica pPratica, string pConfigFileName, string pUserRequest, bool pAsync) {
            // Runs the XLA once for each phase of the pratica, in the order of its Fasi
            // collection, with no report, so each phase is saved in SalvaTutto mode.
            foreach (DictionaryEntry myFaseKey in pPratica.Fasi) {
                DORSARIOPraticaFase myFase = (DORSARIOPraticaFase)myFaseKey.Value;
                RunXLAServer(pPratica,myFase,pConfigFileName , pUserRequest, pAsync);
            }
        }

        /// <summary>
        /// Ripristino degli input definiti in pFase
        /// </summary>
        public void RunXLAServer(DORSARIOPratica pPratica, DORSARIOPraticaFase pFase, string pConfigFileName, string pUserRequest, bool pAsync) {
            // The phase-only form passes a null report and a null DIU version, which selects the
            // phase configuration in _RunXLAServer.
            _RunXLAServer(pPratica,pFase,null ,pConfigFileName , pUserRequest, pAsync,null);
        }

        /// <summary>
        /// Ripristino dei dati definiti dagli input del processo e dalle percentuali definite nelle tavole HCO e HCR delle entità interessate della pratica
        /// </summary>
        public void RunXLAServer(DORSARIOPratica pPratica, DORSARIOPraticaFase pFase, DORSARIOPraticaReport pReport, string pConfigFileName, string pUserRequest, bool pAsync) {

            try {
                _RunXLAServer(pPratica, pFase, pReport, pConfigFileName, pUserRequest, pAsync, null);
            }
            catch (Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// Ripristino dei dati definiti dagli input del processo e dalle percentuali definite nelle tavole HCO e HCR delle entità interessate della pratica
        /// </summary>
        public void RunXLAServer(DORSARIOPratica pPratica, DORSARIOPraticaFase pFase, DORSARIOPraticaReport pReport, string pConfigFileName, string pUserRequest, bool pAsync, string pVersioneDIU) {
            try {
                _RunXLAServer(pPratica, pFase, pReport, pConfigFileName, pUserRequest, pAsync, pVersioneDIU);
            }
            catch (Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the XLA configuration, picks the XLA name and the notification setup, then runs
        /// the XLA with a lock when VWACNTLOCK exists and without one otherwise. The mode depends
        /// on the arguments: a null report saves the whole phase, a report with a DIU version
        /// restores that version, and a report alone saves everything.
        /// </summary>
        private void _RunXLAServer(DORSARIOPratica pPratica, DORSARIOPraticaFase pFase, DORSARIOPraticaReport pReport, string pConfigFileName, string pUserRequest, bool pAsync,string pVersioneDIU) {
            string xlaConfig = "";
            RDBXLAProperty myXLAConfig = new RDBXLAProperty(_mPropertyBag, pPratica, pConfigFileName, pUserRequest);

            if (pReport == null) xlaConfig = myXLAConfig.GetConfigAsBuffer(pFase, RDBXLAProperty.ModalitaDiEsecuzione.SalvaTutto);
            else if (pVersioneDIU != null) xlaConfig = myXLAConfig.GetConfigAsBuffer(pReport, RDBXLAProperty.ModalitaDiEsecuzione.Ripristina, pVersioneDIU);  // Batch automatico
            else xlaConfig = myXLAConfig.GetConfigAsBuffer(pReport, RDBXLAProperty.ModalitaDiEsecuzione.SalvaTutto); //Esecuzione manuale da UI


            string myXLAName = _mPropertyBag[_mPropertyBag.XLANAMEVAR].ToString();
            // A non-empty XLANAMEVAR_AUTO setting takes the place of the default XLANAMEVAR name.
            if (_mPropertyBag[_mPropertyBag.XLANAMEVAR_AUTO] != null && _mPropertyBag[_mPropertyBag.XLANAMEVAR_AUTO].ToString() != "") myXLAName = _mPropertyBag[_mPropertyBag.XLANAMEVAR_AUTO].ToString();

            RDBXLAExecutor myExec = new RDBXLAExecutor(_mPropertyBag,myXLAName);

            WOption opt = new WOption(_mPropertyBag);
            // Progress notifications are wired only when option NOTIFY_BATCH_XLA is "S" (default
            // "N"). The pratica, phase and report travel as context, and myExec_NotifyExec
            // forwards each event.
            if (opt.GetOption (opt.TIPO_SYSTEM , opt.ENTITA_SYSTEM , opt.OPTION_VARIAZIONI_BUDGET,"NOTIFY_BATCH_XLA", "N").ToUpper() == "S") {
                myExec.ContextNotifyExec = new object[] { pPratica, pFase, pReport };
                myExec.NotifyExec += new NotifyExecEventHandler(myExec_NotifyExec);
            }

            string myReturn = "";
            string myLastResult = "";
            string ErrValidationSql = "INSERT INTO VWAAUTOERR VALUES(@BANCA, @COD_PRATICA, @VALORE)";

            // Script handed to the executor: the {RDBNOTIFICA} placeholder is filled with the
            // notification text; when it is not empty the request is set to in-error and the
            // message is added to VWAAUTOERR. The script declares the variables that the update
            // and the insert read, the texts as literals with their quotes doubled.
            string NotifyLogSP = "DECLARE @VALORE VARCHAR(2000), @BANCA INT, @COD_PRATICA VARCHAR(10), @UID VARCHAR(50), @DATA CHAR(8)" + Environment.NewLine +
                                                        "SET @BANCA=" + pPratica.Banca.ToString() + Environment.NewLine +
                                                        "SET @COD_PRATICA='" + pPratica.CodPratica.Replace("'", "''") + "'" + Environment.NewLine +
                                                        "SET @UID='" + (pUserRequest ?? "").Replace("'", "''") + "'" + Environment.NewLine +
                                                        "SET @DATA=CONVERT(CHAR(8), GETDATE(), 112)" + Environment.NewLine +
                                                        "SET @VALORE='{RDBNOTIFICA}'" + Environment.NewLine +
                                                        "IF @VALORE<>''" + Environment.NewLine +
                                                        "BEGIN" + Environment.NewLine +
                                                        _SQLForUpdateStatoPratica(pPratica.Banca.ToString(), pPratica.CodPratica, StatiPratica.InErrore, (StatiSottoPratica)Convert.ToInt32(pPratica.StatoSottoPratica), pUserRequest) + Environment.NewLine +
                                                        ErrValidationSql + Environment.NewLine +
                                                        "END";
            
            // The executor receives a pipe-separated descriptor: "SQL", the connection string, the
            // script above, the SQL log path and the log error level, in that order. A pipe inside
            // any of these values would shift the fields.
            string NotifyLogSP2 = "SQL|"  + _mConnectDB.CurrentDefinition.ConnectionString + "|" + NotifyLogSP + 
                                                        "|" + _mPropertyBag[_mPropertyBag.LOG_SQL_PATH].ToString() + 
                                                        "|" + _mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString();

            // The locked run passes the bank, pratica and user to ExecuteAndLock with the lock
            // table name instead of the notification descriptor. The error script is handed to the
            // executor only when VWACNTLOCK does not exist.
            if (_mConnectDB.ExistTable("VWACNTLOCK")) {
                try {
                    myReturn = myExec.ExecuteAndLock(xlaConfig, pPratica.Banca.ToString(), pPratica.CodPratica, pUserRequest, pAsync, "VWACNTLOCK");
                }
                catch (Exception ex) {
                    throw ex;
                }
            }
            else {
                try {
                    myReturn = myExec.Execute(xlaConfig,NotifyLogSP2, pAsync);
                }
                catch (Exception ex) {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Inoltra la notifica dell'XLA a chi è in ascolto
        /// </summary>
        void myExec_NotifyExec(object sender, NotifyExecEventArgs e) {
            // The event is raised only when someone has subscribed, which avoids a null delegate
            // call.
            if (AsyncExecutionXLAFeedBack != null) AsyncExecutionXLAFeedBack(this, e);
        }


        /// <summary>
        /// Starts one report of a pratica. A frozen pratica is logged and rejected with an
        /// exception. Automatic pratiche run as the configured automatic user. A null report does
        /// nothing.
        /// </summary>
        public void EseguiReportBatch(DORSARIOPratica pPratica, DORSARIOPraticaFase myFase, DORSARIOPraticaReport pReport, string pUser, bool pAsync) {
            string myError="";
            if (PraticaCongelata(pPratica.Stato)) {
                myError = "Lo stato della pratica non permette alcuna attività sulla pratica stessa";
                WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic, "Esecuzione report", 0, 1, myError), 0);
                throw new DORSARIOApplicationException(GetType(), 1, myError);
            }


            string User=pUser;
            if (pPratica.TipoPratica == DORSARIOVariazione.TipoPratica.Automatica) {
                WOption opt = new WOption(_mPropertyBag);
                // The automatic user comes from option USER_AUTO, with "RDBAUTOMATICO" as its
                // default.
                User = opt.GetOption(opt.TIPO_SYSTEM, opt.ENTITA_SYSTEM, opt.OPTION_VARIAZIONI_BUDGET, "USER_AUTO", "RDBAUTOMATICO");
            }


			DORSARIOPraticaReport.RTXProperty RTXProperty = new DORSARIOPraticaReport.RTXProperty(); 

			// parametri generali	
			RTXProperty.RecordingFile = true;
            RTXProperty.RtxPath = _mPropertyBag[_mPropertyBag.RTX_PATH].ToString(); 
            RTXProperty.RtxConnectDBDomini = _mPropertyBag[_mPropertyBag.DOMDBSTRING].ToString();
            // Temporary RTX files go in an RTXTempFiles subfolder, appended straight to
            // FSSERVICESPATH, so that setting needs a trailing backslash.
            RTXProperty.RtxPathTempFile = _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + @"RTXTempFiles\";

            DORSARIOPraticaReport myReport = pReport;
            if (myReport != null) { 
				// In a V12 context every report goes through this branch; otherwise only Process
				// reports do, and Editing reports take the XLA branch below.
				if (V12CommonHelper._IsV12Context || myReport.Tipologia ==DORSARIOPraticaReport.ValoriTipologia.Process ) { //Il tipo RTX e NET non hanno XLA associati, pertanto non devo far nulla										
										//Controllo se è gia in esecuzione
										if (myReport.Stato == DORSARIOVariazione.StatiReport.InEsecuzione) throw new NorbeNix.DORSARIOApplicationException (this.GetType (), 2, "Report già in esecuzione!");

										//Inserisco il report in stato IN ESECUZIONE
										AggiornaStatoReport(pPratica.Banca.ToString(), pPratica.CodPratica, myReport.PReport.ToString(), DORSARIOVariazione.StatiReport.InEsecuzione, User, true, false);
										try {
										// The current DIU data of the report are loaded from
										// VWADIU and handed to the process as its input buffer.
										string bFile = new BudgetComune(_mPropertyBag, _logWriter).LoadBudgetData(pPratica.Banca.ToString(), pPratica.CodPratica, pReport.PReport.ToString(), "0", "", "", false, "VWADIU");
										string wDS = _mPropertyBag.GetSpecificKey(_mPropertyBag.VARIAZIONIDBSTRING  , new PBSKConnectionString(pPratica.Banca.ToString() , myReport.Tipo , null));
										// Reports of type "N" read from the client database; every
										// other type reads from the variations database.
										if (myReport.Tipo == "N") wDS = _mPropertyBag.GetSpecificKey(_mPropertyBag.CLIENTEDBSTRING , new PBSKConnectionString(pPratica.Banca.ToString() , myReport.Tipo , null));
										//LANCIO IL PROCESSO
										DORSARIOPackageManager.RDBIPkgAsync  RPA=myReport.Esegui(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(), wDS, pPratica.PeriodoRif, RTXProperty, false, true, User, true,pAsync,bFile);
                                        if (AsyncExecutionFeedBack != null) AsyncExecutionFeedBack(this, RPA);
										if (TraceVar) DORSARIODataUtils.TRACE_SPOT (_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),  pPratica.CodPratica , "START THREAD INI ESEC: " + myReport .Nome );
									} catch (Exception ex) {
										 // The report has already been marked as running, so on
										 // failure it is moved to TerminatoConErrori before the
										 // exception is rethrown; otherwise it would stay in the
										 // running state.
										 DORSARIODiaMessage DM = new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic, "Esecuzione processo (Sync)", 1, User, 0, "Errore in esecuzione processo. Banca:" + pPratica.Banca.ToString() + " Pratica:" + pPratica.CodPratica +  " Processo:" + myReport.PReport.ToString(), ex);
										 this._WriteLog(DM,0);
										 AggiornaStatoReport(pPratica.Banca.ToString(), pPratica.CodPratica, myReport.PReport.ToString(), DORSARIOVariazione.StatiReport.TerminatoConErrori, User, ex.Message, true, false,DM );
										 throw ex;
									}
			
									// In synchronous mode the results are fed right away. An empty
									// string from _AlimentaFiles means success and marks the
									// report Terminato; any text is logged, stored with the report
									// and turned into an exception.
									if (!pAsync) {
										string[] aResFile = myReport.FinalFileResult;
										MemoryStream[] aResStream = myReport.FinalMemoryResult;
										string myReturnError = _AlimentaFiles(pPratica.Banca.ToString(), pPratica.CodPratica, myReport.PReport.ToString(), User, aResFile, aResStream, myReport.RecordingFile .RtxPathTempFile);
										if (myReturnError == "") {
											AggiornaStatoReport(pPratica.Banca.ToString(), pPratica.CodPratica, myReport.PReport.ToString(), StatiReport.Terminato, User, true, true);
										} else {						
											DORSARIODiaMessage DM=new DORSARIODiaMessage  (DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic ,"Alimenta files processo (Sync)", 1 , User , 0, myReturnError, null);
											this._WriteLog(DM,0);
											AggiornaStatoReport(pPratica.Banca.ToString(), pPratica.CodPratica, myReport.PReport.ToString(), StatiReport.TerminatoConErrori, User, myReturnError, true,false,DM);					
											throw new Exception("Errore in alimentazione files");
										}
										myReport.Dispose();
										myReport = null; 
 									} 
								}
								else if (myReport.Tipologia ==DORSARIOPraticaReport.ValoriTipologia.Editing) {
									
									try {
										
										// A tick-based name gives each run its own temporary
										// configuration file. The six-argument RunXLAServer call
										// passes no DIU version, so the report runs in SalvaTutto
										// mode.
										string tmpConfigFileName = "TmpAlimFile_" + DateTime.Now.Ticks.ToString() + ".txt";
										RunXLAServer(pPratica, myFase, myReport, tmpConfigFileName, User, pAsync);										
									} catch (Exception ex) {
										DORSARIODiaMessage DM=new DORSARIODiaMessage  (DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic ,"Esecuzione report (Sync)", 1 , User , 0, "Errore in esecuzione processo. Banca:" + pPratica.Banca.ToString() + " Pratica:" + pPratica.CodPratica +  " Processo:" + myReport.PReport.ToString(), null);
										this._WriteLog(DM,0);
										// Aggiorno lo stato report
										try { 
										AggiornaStatoReport(pPratica.Banca.ToString(), pPratica.CodPratica, myReport.PReport.ToString(), DORSARIOVariazione.StatiReport.TerminatoConErrori, User, ex.Message, true, false,DM );
										}
										catch (Exception innerEx) {
											_WriteLog(new DORSARIODiaMessage (DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic , "Esecuzione processo (Sync)", 1, User , 0, "Errore in aggiornamento stato report su errore. Banca:" + pPratica.Banca.ToString() + " Pratica:" + pPratica.CodPratica +  " Processo:" + myReport.PReport.ToString(), innerEx), 0);
											throw new Exception(ex.Message, innerEx);
										}
										throw ex;
									}
								}																
						
            }

        }

        /// <summary>
        /// Queues a mass authorization by writing the list of pratiche to a text file under
        /// FSSERVICESPATH\PrtAuthMass\, one entry per line, then creating an empty ".tappo" file
        /// next to it.
        /// </summary>
        public void AutorizzaTutto(ArrayList pElencoPrt, string pUser, int pBanca) {
            WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Audit, "Invio file di richiesta autorizzazioni massive", 0, 1, "Autorizzazione massiva " + pBanca.ToString() + "/ da parte dell'utente " + pUser), 0);

            string path = _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString();
            if (path.EndsWith(@"\") == false) path = path + @"\";
            path=path+"PrtAuthMass\\";

            // Time parts are not zero-padded; 9:05:03.007 gives "9537", so two different instants
            // can produce the same name.
            string appo = path + "AuthAll_" + pBanca.ToString() + "_" + pUser + "_" + DateTime.Now.Year.ToString() + "_" + DateTime.Now.Month.ToString() + "_" + DateTime.Now.Day.ToString() + "_" + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString() + DateTime.Now.Millisecond.ToString() + ".txt";

            StreamWriter sw = new StreamWriter(appo);
            for (int i = 0; i < pElencoPrt.Count; i++) {
                sw.WriteLine(pElencoPrt[i]);
            }
            sw.Close(); sw.Dispose(); sw = null;

            // The marker is created only after the list file has been closed, so when the marker
            // exists the list is already fully written.
            appo = appo + ".tappo";
            sw = new StreamWriter(appo);
            sw.WriteLine("");
            sw.Close(); sw.Dispose(); sw = null;
        }

        /// <summary>
        /// Returns the phase codes of the sub-pratica ordered by progressivo, and an empty list
        /// when it has none.
        /// </summary>
        public ArrayList getFasiSottopratica(int banca, string codPratica) {
            ArrayList Tmp_lstFasi = new ArrayList();
            //elecenco delle fasi previste dalla sottopratica
            string lstSP = "SELECT fase FROM VWAPRAsottopratica WHERE BANCA = " + banca + " AND COD_PRATICA = @COD_PRATICA order by progressivo";
            // The connection is set to be reused for this reader, and the setting is left on after
            // the method returns.
            _mConnectDB.ForceSameConnection = true;
            IDataReader myListSP = _mConnectDB.GetDataReader(lstSP, new SqlParameter[] { _SqlParam("@COD_PRATICA", codPratica) });
            while (myListSP.Read()) {
                Tmp_lstFasi.Add(myListSP[0].ToString());
            }
            myListSP.Close();
            myListSP.Dispose();
            myListSP = null;
            return Tmp_lstFasi;
        }

        /// <summary>
        /// Crea buffer con tutti i dati speciali
        /// </summary>
        private string SpecialAreaTypeToBuffer(List<string[,]> pVBVP) { 
            string buff = "";

            for (int i = 0; i < pVBVP.Count; i++){
                if (buff.Length > 0) buff += cSepBuffer;

                // Rows start at index 1, so row 0 of every matrix is left out. A matrix with upper
                // bounds 2 and 1 gives m[1,0] cSepCol m[1,1] cSepRow m[2,0] cSepCol m[2,1].
                for (int r = 1; r <= pVBVP[i].GetUpperBound (0);r++){
                    
                    if(r>1) buff += cSepRow;

                    for (int c = 0; c <= pVBVP[i].GetUpperBound(1); c++){
                        
                        if (c > 0) buff += cSepCol;
                        buff += pVBVP[i][r, c];
                    }
                }
            }
                        
            return buff;
        }

        /// <summary>
        /// Feeds the results from files on disk; the companion method below feeds them from memory
        /// streams. Both share _SalvaDatiProcesso.
        /// </summary>
        public Boolean SalvaDatiProcesso(string pBanca, string pCodPratica, string pPReport, string pUid, string[] pFiles, string pPathTempFiles, Dictionary<string, List<string[,]>> pSpecialAreaType)  {
            return _SalvaDatiProcesso(pBanca, pCodPratica, pPReport, pUid, pFiles, null, pPathTempFiles, pSpecialAreaType);
        }

        public Boolean SalvaDatiProcessoFeedUdvL(string pBanca, string pCodPratica, string pPReport, string pUid, MemoryStream[] pMemories, string pPathTempFiles, Dictionary<string, List<string[,]>> pSpecialAreaType) {
            return _SalvaDatiProcesso(pBanca, pCodPratica, pPReport, pUid, null, pMemories, pPathTempFiles, pSpecialAreaType);
        }

        /// <summary>
        /// Runs the special-area checks (VBVP, VBIA, VBRP) and the file feed, then updates the DIU
        /// summary and the report state. Each failing step overwrites myError, so the last failure
        /// wins. Returns true only when the summary update succeeds; every failure path marks the
        /// report TerminatoConErrori and records it in VWAAUTOERR.
        /// </summary>
        private Boolean _SalvaDatiProcesso(string pBanca, string pCodPratica, string pPReport, string pUid, string[] pFiles, MemoryStream[] pMemories,  string pPathTempFiles, Dictionary<string, List<string[,]>> pSpecialAreaType) {

            Boolean bNoError = false;
            DORSARIOBufferVar.FunctionErrors myError =  DORSARIOBufferVar.FunctionErrors.NoError;

            bool validData = false;   // true = ALMENO 1 BUFFER CONTIENE DATI
            if (pFiles != null) if (pFiles.Length > 0) validData = true;  //FEED RTX
            if (pMemories != null) if (pMemories.Length > 0) validData = true; //FEED JAVA

            // Having no data or no special areas is not fatal on its own: FeedNoAreaReg is one of
            // the codes that still lets the summary be written below.
            if (validData == false || pSpecialAreaType == null || pSpecialAreaType.Count == 0) myError = DORSARIOBufferVar.FunctionErrors.FeedNoAreaReg;
            // A null dictionary is replaced with an empty one, so the ContainsKey checks below are
            // safe.
            if (pSpecialAreaType == null) pSpecialAreaType = new Dictionary<string, List<string[,]>>();

            DORSARIOPratica myPratica = new DORSARIOPratica(this, Convert.ToInt32(pBanca), pCodPratica, true);

            //#############################   1 VBVP - ITER
            if (myPratica.TipoPratica == DORSARIOVariazione.TipoPratica.Automatica && pSpecialAreaType.ContainsKey("VBVP")) {
                // The VBVP validation applies only to automatic pratiche. NonDefinito is a
                // failure; any other state except InLavorazione means the pratica still needs
                // authorization.
                StatiPratica NuovoStatoPratica = _ValidazionePratica(SpecialAreaTypeToBuffer(pSpecialAreaType["VBVP"]), pBanca, pCodPratica, pUid);
                if (NuovoStatoPratica == StatiPratica.NonDefinito) myError = DORSARIOBufferVar.FunctionErrors.FeedVBVPFailed;
                else if (NuovoStatoPratica != StatiPratica.InLavorazione) myError = DORSARIOBufferVar.FunctionErrors.FeedVBVPNoAut;
            }
            //#############################   2 VBIA - DIREZIONI+RIGHE VALIDE
            if (pSpecialAreaType.ContainsKey("VBIA")) if (!_IterAutorizzativo(SpecialAreaTypeToBuffer(pSpecialAreaType["VBIA"]), pBanca, pCodPratica, pPReport, pUid, false)) myError = DORSARIOBufferVar.FunctionErrors.FeedVBIAFailed;
            //#############################   3 VBRP - RILEVANZE
            if (pSpecialAreaType.ContainsKey("VBRP")) if (!_RilevanzaPratica(SpecialAreaTypeToBuffer(pSpecialAreaType["VBRP"]), pBanca, pCodPratica, pUid)) myError = DORSARIOBufferVar.FunctionErrors.FeedVBRPFailed;

            //#############################   4 FILES
            string retVal = _AlimentaFiles(pBanca, pCodPratica, pPReport, pUid, pFiles, pMemories, pPathTempFiles); //Errore alimentazione file
            if (retVal != "") myError = DORSARIOBufferVar.FunctionErrors.FeedRTXFailed;

            if (TraceVar) DORSARIODataUtils.TRACE_SPOT (_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString (),  pCodPratica  , "TERMINE ALIMENTAZIONE: " + pPReport.ToString() );

            // Three codes still allow the summary update: NoError, FeedNoAreaReg and
            // FeedVBVPNoAut. Every other code skips to the error branch.
            if (myError == DORSARIOBufferVar.FunctionErrors.NoError || myError == DORSARIOBufferVar.FunctionErrors.FeedNoAreaReg || myError == DORSARIOBufferVar.FunctionErrors.FeedVBVPNoAut) {

                //#############################   DATI SUMMARY
                BudgetComune cBV = new BudgetComune(_mPropertyBag, _logWriter);
                string bFile = cBV.LoadBudgetData(pBanca.ToString(), pCodPratica, pPReport.ToString(), "0", "", "", false, "VWADIU");

                // When no DIU data exist, a buffer of cSepCol followed by "0" is written in their
                // place.
                if (!cBV.UpdateBudgetData(pBanca, pCodPratica, pPReport, "0", "", "", (bFile == "" ? cSepCol + "0" : bFile),"VWADIU", false)) {
                    retVal = "Errore in aggiornamento dati DIU (VWADIU)";
                    DORSARIODiaMessage DM = new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic, "Alimenta dati DIU (Async)", 1, pUid, 0, retVal, null);
                    _WriteLog(DM,0);
                    AggiornaStatoReport(pBanca, pCodPratica,pPReport,DORSARIOVariazione.StatiReport.TerminatoConErrori, pUid, retVal, true, false, DM );
                    WriteTabErroriBatch(pBanca, pCodPratica, "Alimenta dati DIU (Async). Aggiornamento stato report terminato con errori. Consultare il log.");
                }
                else {

                    StatiReport NuovoStato;
                    // A sheet that is not authorized always leads to DaAutorizzare with code
                    // FeedVBIANoAut. An authorized sheet becomes Terminato, unless VBVP validation
                    // denied authorization.
                    if (SchedaAutorizzata(pBanca, pCodPratica, pPReport)) {
                        NuovoStato = myError == DORSARIOBufferVar.FunctionErrors.FeedVBVPNoAut ? StatiReport.DaAutorizzare : StatiReport.Terminato;
                    }
                    else {
                        NuovoStato = StatiReport.DaAutorizzare;
                        myError = DORSARIOBufferVar.FunctionErrors.FeedVBIANoAut;
                    }

                    // The ninth argument is false only when VBVP validation denied authorization.
                    AggiornaStatoReport(pBanca, pCodPratica, pPReport, NuovoStato, pUid, "", true, true, myError != DORSARIOBufferVar.FunctionErrors.FeedVBVPNoAut, null);

                    bNoError = true;
                }   
            }
            else {
                // A file-feed failure is reported ahead of any special-area error code, and its
                // message is used as the report's error text.
                if (retVal != "") {
                    DORSARIODiaMessage DM = new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic, "Alimenta files processo (Async)", 1, pUid, 0, retVal, null);
                    _WriteLog(DM,0);
                    AggiornaStatoReport(pBanca, pCodPratica, pPReport, DORSARIOVariazione.StatiReport.TerminatoConErrori, pUid, retVal, true, false,DM );
                    WriteTabErroriBatch(pBanca, pCodPratica, "Alimenta files processo (Async). Aggiornamento stato report terminato con errori. Consultare il log.");
                }
                else {
                    DORSARIODiaMessage DM = new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Diagnostic, "Alimenta tracciati variazioni (Async)", 1, pUid, 0, myError.ToString (), null);
                    _WriteLog(DM,0);
                    AggiornaStatoReport(pBanca, pCodPratica, pPReport, DORSARIOVariazione.StatiReport.TerminatoConErrori, pUid, myError.ToString(), true, false, DM );
                    WriteTabErroriBatch(pBanca, pCodPratica, "Alimenta tracciati variazioni (Async). Aggiornamento stato report terminato con errori. Consultare il log.");
                }
            }

            return bNoError;
        }

        /// <summary>
        /// Releases the V12 resources first, then closes and drops the connection. The null check
        /// makes a second call skip the connection part.
        /// </summary>
        public void Dispose() {
            DisposeV12();
            if (_mConnectDB != null) {
                _mConnectDB.CloseConnection();
                _mConnectDB.Dispose();
                _mConnectDB = null;
            }

        }
    }
}
