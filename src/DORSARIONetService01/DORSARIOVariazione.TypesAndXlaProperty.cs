/*
 * Declares the state codes, enums, delegates and export event arguments nested in
 * DORSARIOVariazione, and RDBXLAProperty, which builds the key=value configuration text read by
 * the Excel add-in client. A constructor reads paths, web endpoints and the add-in name from the
 * PropertyBag. The WriteConfig overloads pass that text to _WriteFile, and the GetConfigAsBuffer
 * overloads return it. Every overload goes through _ComposeConfigFile. Along the way it deletes
 * stale config files, collects report lists through _GetReports, and inserts a session row keyed
 * by a new UID. WriteConfig needs the constructor that takes a config name, because the other one
 * leaves NameFileConfigComplete empty.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using NorbeNix;
using DORSARIODataManager;
using DORSARIOPackageManager;


namespace NorbeNix.DORSARIONetService01
{
    public partial class DORSARIOVariazione:IDisposable
    {
#region VARIAZIONI STRUTTURE
        public partial struct TrkPrtFaseReportParam
        {
            //static dei campi della struttura
            private static List<string> _fieldList = new List<string> 
                {
                    "BANCA", 
                    "CODPRATICA", 
                    "DESCRIZIONEPRT", 
                    "DESCRIZIONEESTESAPRT", 
                    "PERIODORIF", 
                    "TIPOLOGIAPRT",    
                    "MODALITA", 
                    "DATACREAZIONE",
                    "DATAAGGIORNAMENTO",
                    "DATAESPORTAZIONE",
                    "STATOPRATICA",
                    "NUMBUDGETEXPORT",                 
                    "UTENTECREAZIONE",
                    "UTENTEAGGIORNAMENTO",
                    "UTENTEESPORTAZIONE",
                    "NOTE", 
                    "PREPORTCONTAINER", 
                    "PREPORT",   
                    "PROGRESSIVOFASE", 
                    "FASE", 
                    "DESCRIZIONEFASE", 
                    "PROGRESSIVOREPORT",    
                    "TIPOREPORT",
                    "NOMEREPORT",
                    "TIPOLOGIAREPORT",
                    "DESCRIZIONEREPORT",                        
                    "FLAGMANUALE",
                    "NUMBUDGET",
                    "VERSIONE",
                    "PARAMETRO", 
                    "DESCRIZIONEPARAMETRO",
                    "TIPOENTITA",
                    "CODENTITA",
                    "PUNTODIVISTA",
                    "LIVELLO",
                    "VALORIAMMESSI",
                    "VALDEFAULT",
                    "CELLA",
                    "TIPOPARAM",
                    "LUNGHEZZA",
                    "VALPARAM", 
                    "VALPARAMDESCR",
                    "PROGRESSIVONDG",
                    "NDG",
                    "INTESTAZIONE",
                    "RILEVANZA",
                    "TIPOLOGIAPRATICA",
                    "DATAESPORTAZIONEPRATICA",
                    "UIDESPORTAZIONEPRATICA",
                    "SOTTOPRATICA",
                    "STATOSOTTOPRATICA",
                    "DATAATTIVAZIONESOTTOPRATICA",
                    "DATAESPORTAZIONESOTTOPRATICA",
                    "UIDATTIVAZIONESOTTOPRATICA",
                    "UIDESPORTAZIONESOTTOPRATICA"
                };
        }
#endregion

        #region VARIABILI
        public delegate void AsyncExecutionFeedBackHandler(object source, RDBIPkgAsync pIPkgAsync);
        /// <summary>
        /// Callback signature whose second argument carries the bank, case, sub-case and progress
        /// counters of one exported case.
        /// </summary>
        public delegate void ExportPraticheHandler(object source, ExportPraticheEventArgs pExportPratica);

        /// <summary>
        /// One-letter codes for the kind of case: manual, automatic or control.
        /// </summary>
        public struct TipoPratica
        {
            public const string Manuale = "M";
            public const string Automatica = "A";
            public const string Controllo = "C";
        }
        /// <summary>
        /// One-letter codes saying whether a state refers to a case, a phase or a report.
        /// </summary>
        public struct TipoStati
        {
            public const string Pratica = "P";
            public const string Fase = "F";
            public const string Report = "R";
        }
        /// <summary>
        /// Explicit values fix the integer each case state maps to when cast; NonDefinito = -1 sits
        /// outside the 0–9 range of real states.
        /// </summary>
        public enum StatiPratica
        {
            NonDefinito = -1,
            Pronta = 0,
            InLavorazione = 1,
            AutorizzataInLavorazione = 2,
            InErrore = 3,
            DaAutorizzare = 4,
            Respinta = 5,
            Esportata = 6,
            DaEsportare = 7,
            DaRespingere = 8,
            Scartata = 9
        }
        /// <summary>
        /// Phase states; -1 marks an unknown state, and 0 to 2 run from ready to closed.
        /// </summary>
        public enum StatiFase
        { 
            NonDefinito = -1,
            Pronta = 0,
            InLavorazione = 1,
            Chiusa = 2        
        }
        /// <summary>
        /// Report execution states; StatiProcesso below reuses DaEseguire and Terminato.
        /// </summary>
        public enum StatiReport
        { 
            NonDefinito = -1,
            DaEseguire = 0,
            InEsecuzione = 1,
            Terminato = 2,
            TerminatoConErrori = 3,
            DaAutorizzare = 4
        }
        /// <summary>
        /// Sub-case states, with -1 as the undefined marker and 0 meaning there is no sub-case.
        /// </summary>
        public enum StatiSottoPratica
        {
            NonDefinito = -1,
            Nessuna = 0, 
            NonAttivabile = 1, 
            DaAttivare = 2, 
            Attiva = 3, 
            DaEsportare = 4, 
            Esportata = 5
        }
        /// <summary>
        /// A process row (VWAStatoProcessi.STATO_PROCESSO) as a phase reads it: Ok is still to
        /// run, Concluso has ended; the values are those of StatiReport.
        /// </summary>
        public enum StatiProcesso
        {
            Ok = StatiReport.DaEseguire,
            Concluso = StatiReport.Terminato
        }
        /// <summary>Log level of the functional trace messages.</summary>
        public enum TipoLog
        {
            TipoFunz = 5
        }


        #endregion
        #region CLASSE ExportPraticheEventArgs
        /// <summary>
        /// Plain carrier with public, unvalidated fields; ProgrExport and TotPrtToExport let a
        /// handler show progress such as 3 of 10.
        /// </summary>
        public class ExportPraticheEventArgs : EventArgs
        {
            public int Banca;
            public string CodPratica;
            public StatiPratica StatoPratica;
            public int SottoPratica;
            public int ProgrExport;
            public int TotPrtToExport;

            /// <summary>
            /// Parameters shadow the fields of the same name, so each assignment needs this. to
            /// reach the field.
            /// </summary>
            public ExportPraticheEventArgs(int Banca,string CodPratica,StatiPratica StatoPratica,
                int SottoPratica, int ProgrExport,int TotPrtToExport)
            {
                this.Banca = Banca;
                this.CodPratica = CodPratica;
                this.StatoPratica = StatoPratica;
                this.SottoPratica = SottoPratica;
                this.ProgrExport = ProgrExport;
                this.TotPrtToExport = TotPrtToExport;
            }
        }
        #endregion
    }

#region PROPRIETA XLA
    public class RDBXLAProperty
    {
        /// <summary>
        /// The same suffix names the written config files and is the wildcard of the cleanup in
        /// _ComposeConfigFile, so changing it also changes which files are deleted.
        /// </summary>
        public static string ExtensionFile = ".var.txt";

        /// <summary>
        /// Static strings rather than constants; _ComposeConfigFile compares pModalita by value
        /// with ReportControllo and with the literal "V".
        /// </summary>
        public struct ModalitaDiEsecuzione
        {
            public static string Modifica = "M"; // Modifica con autorizzazione
            public static string Visualizza = "V"; // Visualizza senza poter modificare
            public static string Ripristina = "R"; // Corrisponde al ripristino da history 
            //(In modifica, ma senza autorizzazione, il report eventuale).
            public static string VisualizzaHistory = "H"; // Visualizza dell'History senza autorizzazione
            public static string SalvaTutto = "S"; // Salvataggio di tutti i report senza autorizzazione(anche fuori modifica)
            public static string ReportControllo = "C"; // Esecuzione dei report di controllo
        }

        private const bool _cWriteParam = false;

        public string IISPathXLA = "";
        /// <summary>
        /// Backslashes are doubled, so a configured C:\xla\ is stored as C:\\xla\\.
        /// </summary>
        public string FileSystemPathXLA = "";
        public string NameXLA = "";
        public string NameFileConfig = "";
        public string NameFileConfigComplete = "";
        public string User = "";

        private DORSARIOConnection _mConnectDB = null;
        private PropertyBag _mPropertyBag = null;
        private DORSARIOPratica _pratica = null;
        /// <summary>
        /// _post and _host are copied verbatim into the POST and HOST lines of every composed
        /// config.
        /// </summary>
        string _post = "";
        string _host = "";

        /// <summary>
        /// Buffer-only constructor: NameFileConfig and NameFileConfigComplete stay empty, so only
        /// GetConfigAsBuffer is usable from this instance.
        /// </summary>
        public RDBXLAProperty(PropertyBag pPropBag,DORSARIOPratica pPratica,string pUser)
        {
            _mPropertyBag = pPropBag;
            // LOG_ERROR_LEVEL goes through Convert.ToInt32, so a non-numeric value makes the
            // constructor throw.
            _mConnectDB = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(), 
                Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]), 
                (string) _mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);
            _pratica = pPratica;
            User = pUser;

            IISPathXLA = _mPropertyBag[_mPropertyBag.WEBSERVICESPATH].ToString() + "XLA/";
            FileSystemPathXLA = _mPropertyBag[_mPropertyBag.FSXLACLIENTPATH].ToString().Replace(@"\", @"\\");
            // The add-in name is looked up per user first, then per bank, then from the default
            // key; with no user key and a key for bank 5, the bank 5 entry is used.
            if (_mPropertyBag.ContainsKey(_mPropertyBag.XLANAMEVAR_UTENTE + pUser))
            {
                NameXLA = _mPropertyBag[_mPropertyBag.XLANAMEVAR_UTENTE + pUser].ToString();
            }
            else if (_mPropertyBag.ContainsKey(_mPropertyBag.XLANAMEVAR_BANCA + pPratica.Banca.ToString()))
            {
                NameXLA = _mPropertyBag[_mPropertyBag.XLANAMEVAR_BANCA + pPratica.Banca.ToString()].ToString();
            }
            else
            {
                NameXLA = _mPropertyBag[_mPropertyBag.XLANAMEVAR].ToString();
            }

            // Concatenation adds no separator, so WEBSERVICESPATH must end with one, as the "XLA/"
            // suffix above also requires.
            _post = _mPropertyBag[_mPropertyBag.WEBSERVICESPATH].ToString() + "Functions.asmx/DoTransactionVar";
            _host = _mPropertyBag[_mPropertyBag.WEBSERVICESHOST].ToString();
        }

        /// <summary>
        /// Same setup as the other constructor, plus the target file path used by WriteConfig.
        /// </summary>
        public RDBXLAProperty(PropertyBag pPropBag, DORSARIOPratica pPratica, string pNameFileConfig, string pUser)
        {
            _mPropertyBag = pPropBag;
            _mConnectDB = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(), 
                Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]), 
                (string) _mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);
            _pratica = pPratica;
            NameFileConfig = pNameFileConfig + ExtensionFile;
            // A name "abc" becomes abc.var.txt under FSSERVICESPATH + XLA\. That is the folder
            // _ComposeConfigFile cleans, so a written file older than a minute is deleted by the
            // next compose.
            NameFileConfigComplete = _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "XLA\\" + NameFileConfig;
            User = pUser;

            IISPathXLA = _mPropertyBag[_mPropertyBag.WEBSERVICESPATH].ToString() + "XLA/";
            FileSystemPathXLA = _mPropertyBag[_mPropertyBag.FSXLACLIENTPATH].ToString().Replace(@"\", @"\\");
            if (_mPropertyBag.ContainsKey(_mPropertyBag.XLANAMEVAR_UTENTE + pUser))
            {
                NameXLA = _mPropertyBag[_mPropertyBag.XLANAMEVAR_UTENTE + pUser].ToString();
            }
            else if (_mPropertyBag.ContainsKey(_mPropertyBag.XLANAMEVAR_BANCA + pPratica.Banca.ToString()))
            {
                NameXLA = _mPropertyBag[_mPropertyBag.XLANAMEVAR_BANCA + pPratica.Banca.ToString()].ToString();
            }
            else
            {
                NameXLA = _mPropertyBag[_mPropertyBag.XLANAMEVAR].ToString();
            }

            _post = _mPropertyBag[_mPropertyBag.WEBSERVICESPATH].ToString() + "Functions.asmx/DoTransactionVar";
            _host = _mPropertyBag[_mPropertyBag.WEBSERVICESHOST].ToString();
        }

        /// <summary>
        /// Writes the config for a whole phase: every report of the phase is listed and PERIODO
        /// comes from the case.
        /// </summary>
        public void WriteConfig(DORSARIOPraticaFase pPrtFase,string pModalita)
        {
            try
            {
                _WriteFile(_ComposeConfigFile(pModalita, pPrtFase, null, null, null, null));
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
            }
        }
        /// <summary>
        /// The phase is the case's current one from GetFase. If it is null, the report is still
        /// written, with an empty FASE and MENU=N.
        /// </summary>
        public void WriteConfig(DORSARIOPraticaReport pPrtReport, string pModalita)
        {
            try
            {
                DORSARIOPraticaFase prtFase = _pratica.GetFase();
                _WriteFile(_ComposeConfigFile(pModalita, prtFase, pPrtReport, null, null, null));
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
            }
        }
        /// <summary>
        /// pParam adds a PARAMETRI line built by _FormatExternalParam, which reads pReport.PReport,
        /// so pReport must not be null here.
        /// </summary>
        public void WriteConfig(DORSARIOPraticaFase pPrtFase, DORSARIOPraticaReport pPrtReport, string pModalita, SortedList pParam)
        {
            try
            {
                _WriteFile(_ComposeConfigFile(pModalita, pPrtFase, pPrtReport, null, pParam, null));
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
            }
        }
        /// <summary>
        /// When pParamValues is given, the values it holds replace those carried by pParam in the
        /// PARAMETRI line.
        /// </summary>
        public void WriteConfig(DORSARIOPraticaFase pPrtFase, DORSARIOPraticaReport pPrtReport, 
            string pModalita, SortedList pParam, SortedList pParamValues)
        {
            try
            {
                _WriteFile(_ComposeConfigFile(pModalita, pPrtFase, pPrtReport, null, pParam, pParamValues));
            }
            catch (Exception e)
            {
                throw (e);
            }
        }
        /// <summary>
        /// pVersione is written as VERSIONE only when it is not blank after trimming.
        /// </summary>
        public void WriteConfig(DORSARIOPraticaFase pPrtFase, DORSARIOPraticaReport pPrtReport, string pModalita, string pVersione)
        {
            try
            {
                _WriteFile(_ComposeConfigFile(pModalita, pPrtFase, pPrtReport, pVersione, null, null));
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Returns the same text that WriteConfig would write. It still runs the folder cleanup and
        /// inserts a session row, so each call registers a new UID.
        /// </summary>
        public string GetConfigAsBuffer(DORSARIOPraticaFase pPrtFase, string pModalita)
        {
            try
            {
                return _ComposeConfigFile(pModalita, pPrtFase, null, null, null, null);
            }
            catch (Exception e)
            {
                throw (e);
            }
        }
        /// <summary>
        /// Uses the case's current phase, as the matching WriteConfig overload does.
        /// </summary>
        public string GetConfigAsBuffer(DORSARIOPraticaReport pPrtReport, string pModalita)
        {
            try
            {
                DORSARIOPraticaFase prtFase = _pratica.GetFase();
                return  _ComposeConfigFile(pModalita, prtFase, pPrtReport, null, null, null);
            }
            catch (Exception e)
            {
                throw (e);
            }
        }
        /// <summary>
        /// Passes pParam without values; pReport must not be null because its PReport keys the
        /// parameter list.
        /// </summary>
        public string GetConfigAsBuffer(DORSARIOPraticaReport pPrtReport, string pModalita, SortedList pParam)
        {
            try
            {
                DORSARIOPraticaFase prtFase = _pratica.GetFase();
                return _ComposeConfigFile(pModalita, prtFase, pPrtReport, null, pParam, null);
            }
            catch (Exception e)
            {
                throw (e);
            }
        }
        /// <summary>
        /// Adds a VERSIONE line when pVersione is not blank.
        /// </summary>
        public string GetConfigAsBuffer(DORSARIOPraticaReport pPrtReport, string pModalita, string pVersione)
        {
            try
            {
                DORSARIOPraticaFase prtFase = _pratica.GetFase();
                return _ComposeConfigFile(pModalita, prtFase, pPrtReport, pVersione, null, null);
            }
            catch (Exception e)
            {
                throw (e);
            }
        }


        /// <summary>
        /// Returns "" when both phase and report are null. A report with no phase, as for a case
        /// with no current phase, gets an empty FASE and MENU=N.
        /// </summary>
        private string _ComposeConfigFile(string pModalita, DORSARIOPraticaFase pFase, 
            DORSARIOPraticaReport pReport, string pVersione, SortedList pParam, SortedList pParamValues)
        {
            // w stays null only on the early return of "", so the final w.ToString() is reached
            // only after the buffer exists.
            DORSARIOWriteConfigAsBuffer w = null;

            try
            {
                if (pFase == null && pReport == null)
                    return "";

                // Faccio pulizie di vecchi file config xla
                string[] fList = Directory.GetFiles(_mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "XLA\\", "*" + ExtensionFile);
                // Deletes every file with the extension created more than 60000 ms ago: a file
                // created 90 s ago is removed, one created 30 s ago is kept.
                for(int i=0; i<fList.Length; i++)
                {
                    DateTime fDtCreation = File.GetCreationTime(fList[i]);
                    if(DateTime.Now.Subtract(fDtCreation).TotalMilliseconds > 60000)
                        File.Delete(fList[i]);
                }

                // The GUID goes out as the UID line and, at the end, as the SID of the inserted
                // session row, linking the client file to that row.
                string uid = System.Guid.NewGuid().ToString();
                // Reads the special row whose SID and WebUserID both equal the user, with bank 0
                // and WINUserID 'ClearCache'. A missing row or a NULL column leaves out the
                // CLEAR_CACHE line.
                object pRes = _mConnectDB.GetSingleValue("SELECT XLAClearCache FROM RDBWSSessionInfo WHERE SID=@User AND WebUserID=@User AND WebCurrentBank=0 AND WINUserID='ClearCache'",
                    new SqlParameter[] { new SqlParameter("@User", User ?? "") });
                string strClearAddKey = "";
                if (pRes != null && pRes != DBNull.Value)
                    strClearAddKey = "CLEAR_CACHE=" + pRes.ToString(); 

                // Creo il buffer
                w = new DORSARIOWriteConfigAsBuffer();

                w.WriteLine("USER=" + User);
                w.WriteLine("UID=" + uid);

                w.WriteLine("POST=" + _post);
                w.WriteLine("HOST=" + _host);
                
                // CONTENITORE holds code and description separated by a semicolon.
                w.WriteLine("CONTENITORE=" + _pratica.CodPratica + ";" + _pratica.Descrizione);
                
                // strPRep and strPRepVis collect report identifiers for P_REPORT and P_REPORT_VIS;
                // strParam is written only when non-empty.
                StringBuilder strPRep = new StringBuilder();
                StringBuilder strPRepVis = new StringBuilder();
                StringBuilder strParam = new StringBuilder();  
                
                // Phase mode: every report of the phase is classified; a null Reports collection
                // leaves both lists empty.
                if (pReport == null)
                {
                    w.WriteLine("PERIODO=" + _pratica.PeriodoRif);

                    // Se è una fase..
                    if (pFase.Reports != null)
                    {
                        foreach (DictionaryEntry de in pFase.Reports)
                        {
                            _GetReports((DORSARIOPraticaReport)de.Value, ref strPRep, ref strPRepVis, ref strParam);
                        }
                    }
                }
                else
                {
                    // Only in control-report mode does a non-empty execution period of the report
                    // replace the case period.
                    if (pModalita == RDBXLAProperty.ModalitaDiEsecuzione.ReportControllo && pReport.PeriodoRifExec != "")
                        w.WriteLine("PERIODO=" + pReport.PeriodoRifExec);
                    else
                        w.WriteLine("PERIODO=" + _pratica.PeriodoRif);

                    // Viewing an external report (type E) lists its linked reports instead of the
                    // report itself; in every other mode an E report is listed by _GetReports as
                    // itself.
                    if (pModalita == "V" && pReport.Tipologia == "E")
                    {
                        // Nel caso di esterni, devo leggere la lista dei report collegati, per non
                        // indicare più report esterni, ma i report in essi contenuti.
                        foreach (DictionaryEntry de in pReport.ReportCollegati)
                        {
                            _GetReports((DORSARIOPraticaReport)de.Value, ref strPRep, ref strPRepVis, ref strParam);
                        }
                    }
                    else
                        _GetReports(pReport, ref strPRep, ref strPRepVis, ref strParam);
                }
                // MODALITA echoes the mode as received, one of the ModalitaDiEsecuzione codes.
                w.WriteLine("MODALITA=" + pModalita);

                // Both list lines are always written, even when empty, as "P_REPORT=" and
                // "P_REPORT_VIS=".
                w.WriteLine("P_REPORT=" + strPRep.ToString());
                w.WriteLine("P_REPORT_VIS=" + strPRepVis.ToString());
                if(strParam.ToString() != "") w.WriteLine(strParam.ToString());

                if (pParam != null)
                    w.WriteLine(_FormatExternalParam(pReport,pParam,pParamValues));
                
                // FASE describes the phase passed in, which may differ from the case's current
                // phase written next.
                w.WriteLine("FASE=" + (pFase != null ? pFase.CodFase + ";" + pFase.Descrizione : ""));
                string strCurrFaseVarExec =_pratica.GetFase() != null ? _pratica.GetFase().CodFase : "";
                string strCurrFaseVarExecDesc = _pratica.GetFase() != null ? _pratica.GetFase().CodFase + ";" +  _pratica.GetFase().Descrizione: "";
                w.WriteLine("FASE_CORRENTE=" + strCurrFaseVarExecDesc);
                // MENU=S only when the phase shown is the case's current phase: shown F2 with
                // current F3, or no shown phase, gives MENU=N.
                if (pFase == null || pFase.CodFase != strCurrFaseVarExec)
                    w.WriteLine("MENU=N");
                else
                    w.WriteLine("MENU=S");

                // Both menu flags are written as returned by WOption.GetOption for the system
                // entity, with "S" and "N" passed as the last argument.
                WOption wOpt = new WOption(_mPropertyBag);
                string strMenuExcelVal = wOpt.GetOption(wOpt.TIPO_SYSTEM, wOpt.ENTITA_SYSTEM,
                    wOpt.BDG_MENU_EXCEL, wOpt.BDG_MENU_EXCEL, "S");
                w.WriteLine("MENU_EXCEL=" + strMenuExcelVal);

                string strDisableExcelBtnCloseVal = wOpt.GetOption(wOpt.TIPO_SYSTEM, wOpt.ENTITA_SYSTEM,
                    wOpt.DISABLE_EXCEL_BTN_CLOSE, wOpt.DISABLE_EXCEL_BTN_CLOSE, "N");
                w.WriteLine("DISABLE_EXCEL_BTN_CLOSE=" + strDisableExcelBtnCloseVal);

                if (pVersione != null && pVersione.Trim() != "")
                    w.WriteLine("VERSIONE=" + pVersione);

                // The save button caption comes from the skin and is written only when non-empty.
                string captSaveButton = _mPropertyBag.GetDORSARIOSkin("SaveButton_XLA", _mPropertyBag.CAPTION);
                if (captSaveButton != "")
                    w.WriteLine("SAVE_BUTTON_CAPTION=" + captSaveButton);

                if (strClearAddKey != "")
                    w.WriteLine(strClearAddKey);

                // The session row binding uid to the user and bank is inserted after the text is
                // built. If this insert throws, nothing is returned or written.
                _mConnectDB.ExecuteSql("INSERT INTO RDBWSSessionInfo (SID, WEBUserID, WEBCurrentBank) VALUES(@SID, @User, @Banca)",
                    new SqlParameter[] {
                        new SqlParameter("@SID", uid),
                        new SqlParameter("@User", User ?? ""),
                        new SqlParameter("@Banca", _pratica.Banca) });
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
            }
            return w.ToString();
        }


        /// <summary>
        /// Classifies by the trimmed, upper-cased Tipologia: P and E go to P_REPORT, C and V to
        /// P_REPORT_VIS, and any other type, such as S or automatic reports, is skipped.
        /// </summary>
        private void _GetReports(DORSARIOPraticaReport pReport, ref StringBuilder pPReport, ref StringBuilder pPReportVis, ref StringBuilder pParam)
		{
			// Carico solo i report noti nei vari stati .  
			// Non carico i report automatici... non dovrebbero servire,
			// ne' carico la tipologia S perche' non potrebbe mai supportare l'excel...
			switch(pReport.Tipologia.Trim().ToUpper())
			{
				case "P" :
				case "E" :
					// Carico la lista dei report nel formato atteso da excel
                    if (pPReport.Length > 0) pPReport.Append(DORSARIOBufferVar.cBufferSepCol);
					pPReport.Append(pReport.PReport);
					break;
				case "C" :
				case "V" :
					// I report di tipologia C e V, li carico nella lista dei preport visibilia
                    if (pPReportVis.Length > 0) pPReportVis.Append(DORSARIOBufferVar.cBufferSepCol);
					pPReportVis.Append(pReport.PReport);
					break;
			}
        }

        /// <summary>
        /// Builds "PARAMETRI=" plus the report id and a row separator, then one row of seven
        /// column-separated fields per parameter; a newline comes first when the builder already
        /// has text.
        /// </summary>
        private void _GetReportParam(DORSARIOPraticaReport pReport, ref StringBuilder pParam)
        {
            if (pParam.Length > 0) pParam.Append(Environment.NewLine); // Tag di ritorno a capo
            pParam.Append("PARAMETRI=" + pReport.PReport.ToString() + DORSARIOBufferVar.cBufferSepRow);
            int i = 0;
            foreach (DictionaryEntry de in pReport.Parametri)
            {
                // Row separators go only between parameters, not after the last.
                if (i > 0) pParam.Append(DORSARIOBufferVar.cBufferSepRow);
                DORSARIOPraticaReportParam p = ((DORSARIOPraticaReportParam)de.Value);
                pParam.Append(
                    p.Parametro + DORSARIOBufferVar.cBufferSepCol
                    + p.Descrizione + DORSARIOBufferVar.cBufferSepCol
                    + p.TipoEntita + DORSARIOBufferVar.cBufferSepCol
                    + p.PuntoDiVista + DORSARIOBufferVar.cBufferSepCol
                    + p.CodEntita + DORSARIOBufferVar.cBufferSepCol
                    + p.Livello + DORSARIOBufferVar.cBufferSepCol
                    + p.ValParametro);
                i++;
            }
        }

        /// <summary>
        /// The single report's parameters are wrapped in a list keyed by its PReport string, the
        /// shape DORSARIOBufferVar formats for several reports.
        /// </summary>
        private string _FormatExternalParam(DORSARIOPraticaReport pReport,SortedList pParam, SortedList pParamValues)
        {
            DORSARIOBufferVar bv = new DORSARIOBufferVar(_mPropertyBag);

            // Per generare la stringa escpeted dal client XLA
            // Devo chiedere parametri per eventuali report multipli
            SortedList paramPerReport = new SortedList();
            paramPerReport[pReport.PReport.ToString()] = pParam;
            bv.Parametri = paramPerReport;

            // Without pParamValues the parameter definitions are formatted; with them, fixed
            // values set by the report take precedence.
            if (pParamValues == null)
            // Dati dalle property Param del report
                return "PARAMETRI=" + bv.ListParametersAsBuffer;
            else
            {
                // Dati dalle property ParamValues del report
                // (qui il report può aver reso con la nuova proprietà fissi i parametri
                //  ...per imporli prefissati all'utente. Il valore fisso deve essere usato)
                return "PARAMETRI=" + bv.ListMultiParametersAsBuffer(pParamValues);
            }
        }

        /// <summary>
        /// FileMode.Create truncates any existing file at NameFileConfigComplete, so each write
        /// replaces the previous config.
        /// </summary>
        private void _WriteFile(string pBuffer)
        {
            FileStream fs = null;
            StreamWriter sr = null;
            try
            {
                // Creo il file
                fs = new FileStream(NameFileConfigComplete, FileMode.Create, FileAccess.Write);
                sr = new StreamWriter(fs);
                sr.Write(pBuffer);
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
                // Closing the writer first flushes its buffered text into the stream; closing the
                // stream afterwards is then harmless.
                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                    sr = null;
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                    fs = null;
                }
            }
        }

        /// <summary>
        /// Accumulates lines in memory; every WriteLine ends with Environment.NewLine, so the last
        /// line is terminated too.
        /// </summary>
        public class DORSARIOWriteConfigAsBuffer
        {
            private System.Text.StringBuilder _buffer = null;
            public DORSARIOWriteConfigAsBuffer()
            {
                _buffer = new StringBuilder();
            }
            public void WriteLine(string pBuffer)
            {
                _buffer.Append(pBuffer + Environment.NewLine);
            }
            /// <summary>
            /// Returns all lines written so far, in call order.
            /// </summary>
            public override string ToString()
            {
                return _buffer.ToString();   
            }
        }
    }
    #endregion
}
