/*
 * Reads a report's history and its authorization iter (VWAIter) for a bank, case code and report
 * number. It also feeds budget-variation files into the database through one of three engines,
 * chosen by system options. Feeding enters through _AlimentaFiles: in-memory streams go to
 * _FeedUdvVariazioniFeedUdvL, and file paths go one at a time to _FeedUdvVariazioni. Both engines
 * send trace events to ful_eRtxTrace, and they keep copies of inputs and reject files in the
 * RTXTempFiles folder under FSSERVICESPATH when feeding fails or the log level lies outside 0–6.
 * The buffer methods split a client buffer into rows on cSepRow and columns on cSepCol, skip the
 * first row, and act only on rows of the expected width.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace NorbeNix.DORSARIONetService01
{
    public partial class DORSARIOVariazione : IDisposable
    {
        /// <summary>
        /// Parametri comuni delle query sull'iter e sullo storico di un report
        /// </summary>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pPReport"></param>
        /// <returns></returns>
        private static SqlParameter[] _ReportParameters(string pBanca, string pCodPratica, string pPReport)
        {
            // A null argument is sent as DBNull.Value, so the parameter is SQL NULL rather than
            // left unset. Each call builds new SqlParameter objects, so the two queries in
            // _IterAutorizzativo and _RiapriIter-style sequences never share one instance.
            return new SqlParameter[] {
                new SqlParameter("@BANCA", (object)pBanca ?? DBNull.Value),
                new SqlParameter("@COD_PRATICA", (object)pCodPratica ?? DBNull.Value),
                new SqlParameter("@P_REPORT", (object)pPReport ?? DBNull.Value) };
        }

        #region "Reports History"
        /// <summary>
        /// Recupera l'elenco delle operazioni eseguite (apertura,modifica,ripristino,chiusura) su un report
        /// </summary>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pPReport"></param>
        /// <returns></returns>
        public ArrayList GetHistory(string pBanca, string pCodPratica, string pPReport)
        {
            // Each entry of the result is a string[6] holding date, time, UID, activity label,
            // numeric state and version, in the order of COUNTER.
            ArrayList res = new ArrayList();
            // ORDER BY COUNTER matters because each row's activity label depends on the state of
            // the row read just before it.
            string sSql = "SELECT STATO_PROCESSO,UID,IDATTIVITA,VERSIONE,VERS_RIPRISTINATA,DATA,ORA FROM VWAStatiHistory WHERE BANCA=@BANCA AND COD_PRATICA =@COD_PRATICA AND P_REPORT=@P_REPORT ORDER BY COUNTER";
            // An exception raised inside the loop reaches the caller, once the reader is closed.
            IDataReader reader = _mConnectDB.GetDataReader(sSql, _ReportParameters(pBanca, pCodPratica, pPReport));
            StatiReport statoCorrente = StatiReport.NonDefinito;
            // Starting from NonDefinito makes a first row in state DaEseguire count as an opening.
            StatiReport statoPrecedente = StatiReport.NonDefinito;
            string[] report = null;
            try
            {
                while (reader.Read())
                {
                    // A new array is needed per row because res stores references, and reusing one
                    // array would make every entry show the last row.
                    report = new string[] { "", "", "", "", "","" };
                    // A database NULL comes back as DBNull.Value, whose ToString() is "", so the
                    // Trim test maps both NULL and blank to NonDefinito. Any other text must parse
                    // as an integer, or Convert.ToInt32 throws.
                    if (reader["STATO_PROCESSO"] == null || reader["STATO_PROCESSO"].ToString().Trim() == "")
                        statoCorrente = StatiReport.NonDefinito;
                    else
                        statoCorrente = (StatiReport)(Convert.ToInt32(reader["STATO_PROCESSO"]));
                    report[0] = Comune.FormatDateFromDB(reader["DATA"].ToString());
                    report[1] = Comune.FormatTimeFromDB(reader["ORA"].ToString());
                    report[2] = reader["UID"].ToString();
                    string vers_ripristinata = null;
                    // A blank restored version is passed as null, so the labeller treats the row
                    // as not being a restore.
                    if (reader["VERS_RIPRISTINATA"] != null && reader["VERS_RIPRISTINATA"].ToString().Trim() != "")
                        vers_ripristinata = reader["VERS_RIPRISTINATA"].ToString().Trim();
                    // The label is computed before statoPrecedente moves forward. For example, the
                    // sequence Terminato then InEsecuzione yields "chiusura" then "apertura".
                    report[3] = _assegnaAttivitaHistory(statoCorrente, statoPrecedente, vers_ripristinata);
                    // Slot 4 holds the enum's integer value as text, not its name.
                    report[4] = Convert.ToInt32(statoCorrente).ToString();
                    report[5] = reader["VERSIONE"].ToString();
                    statoPrecedente = statoCorrente;
                    res.Add(report);
                }
                // On a normal end the reader is closed and set to null, so the finally block
                // disposes it only when the loop threw.
                reader.Close();
                reader.Dispose();
                reader = null;
            }
            finally
            {
                if (reader != null) reader.Dispose();
            }
            return res;
        }
        /// <summary>
        /// Funzione di utilità
        /// </summary>
        /// <param name="statoCorrente"></param>
        /// <param name="statoPrecedente"></param>
        /// <param name="pVersRipristinata"></param>
        /// <returns></returns>
        private string _assegnaAttivitaHistory(StatiReport statoCorrente, StatiReport statoPrecedente, string pVersRipristinata)
        {
            // States or transitions that match no branch leave the label empty. For example,
            // DaEseguire that follows InEsecuzione gives "".
            string attivita = "";
            switch (statoCorrente)
            {
                // A non-blank restored version turns an authorization request into a restore
                // label. For example, " 3 " gives "ripristino versione 3".
                case StatiReport.DaAutorizzare:
                    if (pVersRipristinata != null && pVersRipristinata.Trim() != "")
                        attivita = "ripristino versione " + pVersRipristinata.Trim();
                    else
                        attivita = "chiusura (da autorizzare)";
                    break;
                case StatiReport.DaEseguire:
                    // DaEseguire counts as an opening only after a closure or as the first event.
                    // Otherwise it stays unlabelled.
                    if (statoPrecedente == StatiReport.Terminato || statoPrecedente == StatiReport.NonDefinito)
                        attivita = "apertura";
                    break;
                case StatiReport.InEsecuzione:
                    // InEsecuzione right after Terminato is a reopening. From any other previous
                    // state it is a restore when a version is given, and a modification when none
                    // is.
                    if (statoPrecedente == StatiReport.Terminato)
                        attivita = "apertura";
                    else
                    {
                        if (pVersRipristinata != null && pVersRipristinata.Trim() != "")
                            attivita = "ripristino versione " + pVersRipristinata.Trim();
                        else
                            attivita = "modifica";
                    }
                    break;
                case StatiReport.Terminato:
                    attivita = "chiusura";
                    break;
                case StatiReport.TerminatoConErrori:
                    attivita = "modifica (terminata con errori)";
                    break;
                default:
                    break;
            }
            return attivita;
        }
        #endregion

        /// <summary>
        /// Controlla se un buffer inviato dal client è ancora valido
        /// </summary>
        /// <param name="pBuffer"></param>
        /// <param name="pResult"></param>
        /// <returns></returns>
        private bool _CheckBuffer(DORSARIOBufferVar pBuffer, ref string pResult)
        {
            // pResult is assigned only on failure, so it must be "" on entry for the method to
            // return true. Banca must parse as an integer.
            DORSARIOPratica PraticaManager = new DORSARIOPratica(this, Convert.ToInt32(pBuffer.Banca), pBuffer.CodPratica, pBuffer.UserForAbil);
            // The else-if chain records only the first failing check. When the buffer comes from
            // the automatic round (DaGiroAuto), the report checks are skipped.
            if (PraticaManager.GetFase() == null)
                pResult = "Nessuna fase attiva.";
            else if (!pBuffer.DaGiroAuto && PraticaManager.GetFase().GetReport(Convert.ToInt32(pBuffer.PReport)) == null)
                pResult = "Report richiesto non presente nella fase attiva.";
            else if (!pBuffer.DaGiroAuto && PraticaManager.GetFase().GetReport(Convert.ToInt32(pBuffer.PReport)).Stato == StatiReport.Terminato)
                pResult = "Il report non risulta più in esecuzione.";
            if (pResult == "" && !pBuffer.DaGiroAuto && pBuffer.DateTimeData != "")
            {
                // GetReport is dereferenced here without a null test. That holds only because
                // reaching this point with pResult "" and DaGiroAuto false means the phase and the
                // report were already found. For example, buffer time 1500 against last activity
                // 1600 is rejected.
                if (Convert.ToDouble(pBuffer.DateTimeData) < Convert.ToDouble(PraticaManager.GetFase().GetReport(Convert.ToInt32(pBuffer.PReport)).LastActivitiesTime))
                    pResult = "I dati sono stati modificati da un altro utente.";
            }
            return pResult == "";
        }

        /// <summary>
        /// Feeds in-memory streams through the FeedUdvL engine and returns true only on an OK
        /// result code. FileErr lists the copies saved in RTXTempFiles. Any exception, including
        /// the one raised when FEED_UDV_L is not "S", is logged and turns into false.
        /// </summary>
        internal bool _FeedUdvVariazioniFeedUdvL(System.IO.MemoryStream[] pMemories, string pBanca, out string[] FileErr)
        {
            bool res = false;
            // FileErr is assigned before the try, so callers can join it even when an exception
            // cut the run short.
            FileErr = new string[] { };
            try
            {
                List<string> outfiles = new List<string>();
                WOption option = new WOption(_mPropertyBag);
                DateTime adesso = DateTime.Now;
                if (option.GetOption(option.TIPO_SYSTEM, option.ENTITA_SYSTEM, option.OPTION_VARIAZIONI_BUDGET, "FEED_UDV_L", "N") == "S")
                {
                    // Each option row supplies a key in column 0 and a value in column 1. They are
                    // passed to the engine as "key=value" strings.
                    List<string[]> datarow = option.GetListOption(option.TIPO_SYSTEM, option.ENTITA_SYSTEM, "VARIAZIONI_BUDGET_NEWRTXOPTION");
                    List<string> liopts = new List<string>();
                    foreach (string[] kv in datarow)
                        liopts.Add(kv[0] + "=" + kv[1]);

                    // A fresh per-call object makes the lock exclude nothing. Only with
                    // FEED_UDV_L_SYNC set to "S" do runs that lock SyncObject wait for one
                    // another.
                    object lock_obj = new object();
                    if (option.GetOption(option.TIPO_SYSTEM, option.ENTITA_SYSTEM, option.OPTION_VARIAZIONI_BUDGET, "FEED_UDV_L_SYNC", "N") == "S")
                    {
                        lock_obj = SyncObject;
                    }

                    lock (lock_obj)
                    {
                        int log_level = Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString());
                        // Levels 2–6 enable FeedUdvL and RunLog tracing, and levels 0–1 enable
                        // RunLog only. Any level outside 0–6 becomes 255. For example, 4 gives
                        // FeedUdvL|RunLog and 9 gives 255.
                        log_level = log_level <= 6 && log_level >= 0 ? log_level > 1 ? (int)(DORSARIOLogger.DORSARIODiaMessage.OpLog.FeedUdvL | DORSARIOLogger.DORSARIODiaMessage.OpLog.RunLog) : (int)DORSARIOLogger.DORSARIODiaMessage.OpLog.RunLog : 255;
                        RDBRtx.FeedUdvL RTXUtil = new RDBRtx.FeedUdvL(_mPropertyBag[_mPropertyBag.DOMDBSTRING].ToString(),
                            _mPropertyBag.GetSpecificKey(_mPropertyBag.VARIAZIONIDBSTRING, new PBSKConnectionString(pBanca)),
                            _mPropertyBag[_mPropertyBag.INSTALLAZIONE].ToString(),
                            log_level
                            , new RDBRtx.dParams(liopts.ToArray()));
                        // Trace events reach ful_eRtxTrace while the engine runs. Removing a new
                        // delegate later works because delegates compare equal by target and
                        // method.
                        RTXUtil.eRtxTrace += new RDBRtx.TraceEventHandler(ful_eRtxTrace);
                        string[] outfilesTmp;
                        // outfilesTmp receives the reject files the engine produced. Success means
                        // only the FeedRisultatoOK code.
                        res = RTXUtil.Run(pMemories, out outfilesTmp) == (int)NetUtility.RtxFunctions.FeedResultCode.FeedRisultatoOK;
                        // Copies are kept when the feed failed, or when the log level is outside
                        // 0–6 (the same range treated as verbose elsewhere in this file).
                        if (!res || Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) > 6 || Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) < 0)
                        {
                            string fileName = "";
                            foreach (MemoryStream memory in pMemories)
                            {
                                // Each stream is saved under a new GUID name in "N" format (32 hex
                                // digits), so copies from concurrent runs do not collide.
                                fileName = _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\" + Guid.NewGuid().ToString("N") + ".txt";
                                _SaveFileFromMemory(memory, fileName);
                                outfiles.Add(fileName);
                            }
                            foreach (string outf in outfilesTmp)
                            {
                                if (File.Exists(outf))
                                {
                                    // The reject copy keeps the engine's file name with ".scarti"
                                    // appended. It is uploaded when file navigation is in use and
                                    // copied locally, overwriting any existing file, otherwise.
                                    fileName = _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\" + Comune.GetFileName(outf + ".scarti");
                                    if (UseFileNavigation)
                                    {
                                        // A failed upload throws. The catch below logs it and the
                                        // method returns false.
                                        if (!_fn.Upload(outf, fileName))
                                            throw new Exception(string.Format("Upload of '{0}' ('{1}') failed", outf, fileName));
                                    }
                                    else
                                    {
                                        File.Copy(outf, fileName, true);
                                    }
                                    outfiles.Add(fileName);
                                }
                            }
                        }
                        // The engine's own output files are deleted after any copies are made,
                        // whatever the outcome.
                        foreach (string outf in outfilesTmp)
                        {
                            if (File.Exists(outf))
                                File.Delete(outf);
                        }
                        RTXUtil.eRtxTrace -= new RDBRtx.TraceEventHandler(ful_eRtxTrace);
                    }

                    // On a successful run at levels 0–6, no copies were made, so FileErr ends up
                    // empty.
                    FileErr = outfiles.ToArray();

                    if (Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) > 6 || Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) < 0)
                        WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Info
                            , "_FeedUdvVariazioniFeedUdvL"
                            , 0
                            , 1
                            , DateTime.Now.Subtract(adesso).TotalMilliseconds
                            , "Fine Alimentazione FeedUdvL."), 0);
                }
                else
                {
                    // Raised inside the try, so the caller sees a logged error and false rather
                    // than an exception.
                    throw new Exception("Implemented only for FeedUDVL");
                }
            }
            catch (Exception exc)
            {
                res = false;
                WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Error
                    , "_FeedUdvVariazioniFeedUdvL"
                    , 0
                    , 1
                    , exc
                    , "Errore durante l'alimentazione"), 0);
            }
            finally
            {
            }
            return res;
        }
        /// <summary>
        /// When pRDBFormat is true, sBuffer is the content to feed and is written to a random
        /// temporary file. Otherwise sBuffer is the path of an existing file. The engine is chosen
        /// by option in this order: USECALCVAR, then FEED_UDV_L, then the DORSARIORtxUtil engine.
        /// The result is true on success, and errors are logged rather than thrown.
        /// </summary>
        internal bool _FeedUdvVariazioni(string sBuffer, string pBanca, bool pRDBFormat)
        {
            bool res = false;
            string filetmp = "";
            NorbeNix.DORSARIORtxUtil RTXUtil = null;
            try
            {
                if (pRDBFormat)
                {
                    // Only this temporary file is ever deleted by the method. Every delete below
                    // is guarded by pRDBFormat, so input files passed by path are left in place.
                    filetmp = Comune.GetDORSARIORandomFileName();
                    // The buffer is written with StreamWriter's default UTF-8 encoding.
                    StreamWriter sw = new StreamWriter(filetmp);
                    sw.Write(sBuffer);
                    sw.Close();
                    sw.Dispose();
                    sw = null;
                }
                else
                    filetmp = sBuffer;
                WOption option = new WOption(_mPropertyBag);
                List<string[]> optList = null;

                DateTime adesso = DateTime.Now;
                // The calc branch returns from inside the try, so the finally block still runs and
                // removes the temporary file.
                if (option.GetOption(option.TIPO_SYSTEM, option.ENTITA_SYSTEM, option.OPTION_VARIAZIONI_BUDGET, "USECALCVAR", "N") == "S")
                {
                    DorsarioWebUseCalc.DorsarioUseCalc usecalc = new DorsarioWebUseCalc.DorsarioUseCalc();
                    string domconstr = _mPropertyBag.GetSpecificKey(_mPropertyBag.VARIAZIONIDBSTRING, new PBSKConnectionString(pBanca));
                    int esito = usecalc.CalcExecuteAlim(_mPropertyBag, filetmp, domconstr, _logWriter);                    
                    if (esito == 0) //nessun errore di comunicazione col ws                        
                    {
                        // At levels outside 0–6, a successful calc feed still keeps a copy of the
                        // input, provided the RTXTempFiles folder exists.
                        if (Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) > 6 || Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) < 0)
                        {
                            if (Directory.Exists(_mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\"))
                                File.Copy(filetmp, _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\" + Comune.GetFileName(filetmp), true);
                        }
                        if (pRDBFormat && File.Exists(filetmp))
                            File.Delete(filetmp);
                        res = true;
                    }
                    else //errore in ws (di backend rdb) oppure errore calculation...per il discernimento del tipo di errore vedere file d'errore
                    {
                        // On a calc failure the input is kept in RTXTempFiles whenever that folder
                        // exists, whatever the log level.
                        WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "_FeedUdvVariazioni", 0, 1, "Errore in alimentazione CALC"), 0);
                        if (Directory.Exists(_mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\"))
                            File.Copy(filetmp, _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\" + Comune.GetFileName(filetmp), true);
                        if (pRDBFormat && File.Exists(filetmp))
                            File.Delete(filetmp);
                    }
                    if (Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) > 6 || Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) < 0)
                        WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Info
                            , "_FeedUdvVariazioni"
                            , 0
                            , 1
                            , DateTime.Now.Subtract(adesso).TotalMilliseconds
                            , "Fine Alimentazione Calc."), 0);
                    // RTXUtil is still null on this path, so the finally block only handles the
                    // temporary file.
                    return res;
                }

                if (option.GetOption(option.TIPO_SYSTEM, option.ENTITA_SYSTEM, option.OPTION_VARIAZIONI_BUDGET, "FEED_UDV_L", "N") == "S")
                {
                    //Nuova struttura
                    if (pRDBFormat)
                    {
                        // Raw content in pRDBFormat is refused by this engine. The exception is
                        // logged and the method returns false.
                        throw new Exception("Nuova FeedUdvL non gestisce la conversione dal format excel!");
                    }
                    else
                    {
                        optList = option.GetListOption(option.TIPO_SYSTEM, option.ENTITA_SYSTEM, "VARIAZIONI_BUDGET_NEWRTXOPTION");
                        List<string> liopts = new List<string>();
                        foreach (string[] kv in optList)
                            liopts.Add(kv[0]+"="+kv[1]);
                        // Same locking rule as in _FeedUdvVariazioniFeedUdvL: only FEED_UDV_L_SYNC
                        // = "S" serializes runs on SyncObject.
                        object lock_obj=new object();
                        if (option.GetOption(option.TIPO_SYSTEM, option.ENTITA_SYSTEM, option.OPTION_VARIAZIONI_BUDGET, "FEED_UDV_L_SYNC", "N") == "S")
                        {
                            lock_obj = SyncObject;
                        }
                        lock (lock_obj)
                        {
                            int log_level = Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString());
                            log_level = log_level<=6 && log_level >= 0 ? log_level > 1 ? (int)(DORSARIOLogger.DORSARIODiaMessage.OpLog.FeedUdvL | DORSARIOLogger.DORSARIODiaMessage.OpLog.RunLog) : (int)DORSARIOLogger.DORSARIODiaMessage.OpLog.RunLog : 255;
                            RDBRtx.FeedUdvL feedUdvL = new RDBRtx.FeedUdvL(_mPropertyBag[_mPropertyBag.DOMDBSTRING].ToString(),
                                _mPropertyBag.GetSpecificKey(_mPropertyBag.VARIAZIONIDBSTRING, new PBSKConnectionString(pBanca)),
                                _mPropertyBag[_mPropertyBag.INSTALLAZIONE].ToString(),
                                log_level
                                ,new RDBRtx.dParams(liopts.ToArray()));
                            feedUdvL.eRtxTrace += new RDBRtx.TraceEventHandler(ful_eRtxTrace);
                            // Rejects are written beside the input as filetmp + ".scarti", which
                            // the branches below copy and then delete.
                            if (feedUdvL.Run(filetmp, filetmp + ".scarti") == (int)NetUtility.RtxFunctions.FeedResultCode.FeedRisultatoOK)
                            {
                                if (Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) > 6 || Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) < 0)
                                {
                                    File.Copy(filetmp, _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\" + Comune.GetFileName(filetmp), true);
                                    if (File.Exists(filetmp + ".scarti"))
                                        File.Copy(filetmp + ".scarti", _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\" + Comune.GetFileName(filetmp + ".scarti"), true);
                                }
                                if (pRDBFormat && File.Exists(filetmp))
                                    File.Delete(filetmp);
                                // The reject file is always removed once any copy is taken, so it
                                // never piles up next to the input.
                                if (File.Exists(filetmp + ".scarti"))
                                    File.Delete(filetmp + ".scarti");
                                res = true;
                            }
                            else
                            {
                                // On failure the input and any rejects are copied to RTXTempFiles
                                // whatever the log level.
                                File.Copy(filetmp, _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\" + Comune.GetFileName(filetmp), true);
                                if (File.Exists(filetmp + ".scarti"))
                                    File.Copy(filetmp + ".scarti", _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\" + Comune.GetFileName(filetmp + ".scarti"), true);
                                if (pRDBFormat && File.Exists(filetmp))
                                    File.Delete(filetmp);
                                if (File.Exists(filetmp + ".scarti"))
                                    File.Delete(filetmp + ".scarti");
                            }
                            feedUdvL.eRtxTrace -= new RDBRtx.TraceEventHandler(ful_eRtxTrace);
                        }
                        if (Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) > 6 || Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) < 0)
                            WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Info
                                , "_FeedUdvVariazioni"
                                , 0
                                , 1
                                , DateTime.Now.Subtract(adesso).TotalMilliseconds
                                , "Fine Alimentazione FeedUdvL."), 0);
                    }
                }
                else
                {
                    // When the property bag exposes an RtxListOptions method, it is called by
                    // reflection with the RTX option name, and its result must be a
                    // List<string[]>.
                    if (_mPropertyBag.GetType().GetMethod("RtxListOptions") != null)
                        optList = (List<string[]>)_mPropertyBag.GetType().GetMethod("RtxListOptions").Invoke(_mPropertyBag, new object[] { option.OPTION_VARIAZIONI_BUDGET_RTXOPTION });

                    // An absent or empty list from the property bag falls back to the option
                    // table.
                    if (optList == null || optList.Count == 0)
                        optList = option.GetListOption(option.TIPO_SYSTEM, option.ENTITA_SYSTEM, option.OPTION_VARIAZIONI_BUDGET_RTXOPTION);

                    // The constructor taking an option list is used only when DORSARIORtxUtil exposes
                    // it. Otherwise the three-argument form runs without options.
                    if (typeof(NorbeNix.DORSARIORtxUtil).GetConstructor(new Type[] { typeof(int), typeof(string), typeof(string), typeof(List<string[]>) }) != null)
                        RTXUtil = (NorbeNix.DORSARIORtxUtil)Activator.CreateInstance(typeof(NorbeNix.DORSARIORtxUtil)
                            , new object[] { Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString())
                            , _mPropertyBag[_mPropertyBag.LOG_ERROR_PATH].ToString()
                            , _mPropertyBag[_mPropertyBag.RTX_PATH].ToString()
                            , optList});
                    else
                        RTXUtil = new NorbeNix.DORSARIORtxUtil(Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()), _mPropertyBag[_mPropertyBag.LOG_ERROR_PATH].ToString(), _mPropertyBag[_mPropertyBag.RTX_PATH].ToString());
                    // If the folder is missing, PathKeepTempFiles keeps whatever default
                    // DORSARIORtxUtil gives it, and the copies below target that path.
                    if (Directory.Exists(_mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\"))
                        RTXUtil.PathKeepTempFiles = _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString() + "RTXTempFiles\\";
                    // The engine receives the path (or temporary file), the bank, the installation
                    // name, the bank-specific variation connection string, the DOM connection
                    // string and the format flag.
                    if (RTXUtil.FeedUdvBDG(
                        filetmp
                        , pBanca
                        , _mPropertyBag[_mPropertyBag.INSTALLAZIONE].ToString() //WebBdgVar
                        , _mPropertyBag.GetSpecificKey(_mPropertyBag.VARIAZIONIDBSTRING, new PBSKConnectionString(pBanca))
                        , _mPropertyBag[_mPropertyBag.DOMDBSTRING].ToString()
                        , pRDBFormat
                        , false))
                    {
                        // Here the debug copy goes to PathKeepTempFiles, which may be the engine's
                        // default path when RTXTempFiles is missing.
                        if (Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) > 6 || Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) < 0)
                            File.Copy(filetmp, RTXUtil.PathKeepTempFiles + Comune.GetFileName(filetmp), true);
                        if (pRDBFormat && File.Exists(filetmp))
                            File.Delete(filetmp);
                        res = true;
                    }
                    else
                    {
                        // On failure the input is always copied to PathKeepTempFiles for
                        // inspection.
                        File.Copy(filetmp, RTXUtil.PathKeepTempFiles + Comune.GetFileName(filetmp), true);
                        if (pRDBFormat && File.Exists(filetmp))
                            File.Delete(filetmp);
                    }

                    if (Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) > 6 || Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()) < 0)
                        WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Info
                            , "_FeedUdvVariazioni"
                            , 0
                            , 1
                            , DateTime.Now.Subtract(adesso).TotalMilliseconds
                            , "Fine Alimentazione RTX."), 0);
                }
            }
            catch (Exception exc)
            {
                // Any failure from any branch, including option lookups, file copies and the
                // format refusal, ends here as false.
                res = false;
                WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Error
                    , "_FeedUdvVariazioni"
                    , 0
                    , 1
                    , exc
                    , "Errore durante l'alimentazione"), 0);
            }
            finally
            {
                // The legacy engine is disposed on every path, including the exceptions logged
                // above, and the temporary file this method wrote is deleted.
                if (RTXUtil != null)
                {
                    RTXUtil.Dispose();
                    RTXUtil = null;
                }
                // This also covers the calc branch's early return and every exception path.
                if (pRDBFormat && File.Exists(filetmp))
                    File.Delete(filetmp);
            }
            return res;
        }

        /// <summary>
        /// Error events are stored in _rtxTraceLog, overwriting any earlier one, and logged. Other
        /// events are logged as information only.
        /// </summary>
        private void ful_eRtxTrace(RDBRtx.eTipoEvento te, string Message)
        {
            if (te == RDBRtx.eTipoEvento.Errore)
            {
                _rtxTraceLog = new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Error
                    , "_FeedUdvVariazioni (FeedUdvL)"
                    , 0
                    , 1
                    , (Exception)null
                    , "Errore durante l'alimentazione:" + Message);
                WriteLog(_rtxTraceLog, 0);
            }
            else
                WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Info
                    , "_FeedUdvVariazioni (FeedUdvL)"
                    , 0
                    , 1
                    , Message), 0);
        }

        /// <summary>
        /// Alimenta una serie di file nel DB
        /// </summary>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pPReport"></param>
        /// <param name="pUid"></param>
        /// <param name="pFiles"></param>
        /// <param name="pMemories"></param>
        /// <param name="pPathTempFiles"></param>
        /// <returns></returns>
        internal string _AlimentaFiles(string pBanca, string pCodPratica, string pPReport, string pUid, string[] pFiles, MemoryStream[] pMemories, string pPathTempFiles)
        {
            // Memory streams take precedence: when at least one is given, pFiles is ignored. A
            // null or empty array falls through to the saved files.
            if (pMemories != null && pMemories.Length>0)
                return _AlimentaMemories(pBanca, pCodPratica, pPReport, pUid, pMemories, pPathTempFiles);
            else
                return _AlimentaSavedFiles(pBanca, pCodPratica, pPReport, pUid, pFiles, pPathTempFiles);
        }

        /// <summary>
        /// Writes the whole stream to pFileOut. When file navigation is on, the bytes first go to a
        /// random local file, which is uploaded to pFileOut and then deleted.
        /// </summary>
        private void _SaveFileFromMemory(MemoryStream pMemory, string pFileOut)
        {
            // Resetting Position makes earlier reads irrelevant. A single Read on a MemoryStream
            // returns every remaining byte, leaving Position at the end.
            pMemory.Position = 0;
            byte[] fileBytes = new byte[pMemory.Length];
            pMemory.Read(fileBytes, 0, fileBytes.Length);
            string tmpFile = pFileOut;
            if(UseFileNavigation)
            {
                tmpFile = Comune.GetDORSARIORandomFileName();
            }
            // The bytes are written as they are, so the saved copy is the fed content.
            File.WriteAllBytes(tmpFile, fileBytes);
            if(UseFileNavigation)
            {
                // A failed upload throws before the local file is deleted, so that file stays on
                // disk.
                if (!_fn.Upload(tmpFile, pFileOut))
                    throw new Exception(string.Format("Upload of '{0}' ('{1}') failed", tmpFile, pFileOut));
                try
                {
                    // A failure to delete the local copy is ignored once the upload has succeeded.
                    File.Delete(tmpFile);
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Returns "" on success. Otherwise it returns a message naming the copies saved during the
        /// failed feed.
        /// </summary>
        private string _AlimentaMemories(string pBanca, string pCodPratica, string pPReport, string pUid, MemoryStream[] pMemories, string pPathTempFiles)
        {
            #region "Lettura files e chiamata a RTX"
            string Msgerr = "";
            if (pMemories != null)
            {                
                string[] FileErr; 
                // FileErr may be empty when the failure came before any copy was saved. The
                // message then has nothing between the colon and the period.
                if (!_FeedUdvVariazioniFeedUdvL(pMemories, pBanca,out FileErr))
                    Msgerr = "Errore in alimentazione dei file: " + string.Join(Environment.NewLine, FileErr) + ". Consultare il log di alimentazione.";
            }
            #endregion
            return Msgerr;
        }

        /// <summary>
        /// Feeds files in array order and deletes each one once it succeeds. At the first failure
        /// the file is copied to pPathTempFiles, the loop stops, and later files stay unfed and
        /// undeleted.
        /// </summary>
        private string _AlimentaSavedFiles(string pBanca, string pCodPratica, string pPReport, string pUid, string[] pFiles, string pPathTempFiles)
        {
            #region "Lettura files e chiamata a RTX"
            string Msgerr = "";
            if (pFiles != null)
            {
                for (int i = 0; i < pFiles.Length; i++)
                {
                    string FileIn = pFiles[i].ToString();
                    if (!_FeedUdvVariazioni(FileIn, pBanca, false))
                    {
                        // pPathTempFiles is concatenated with the file name, so it needs a
                        // trailing separator.
                        File.Copy(FileIn, pPathTempFiles + Comune.GetFileName(FileIn), true);
                        Msgerr = "Errore in alimentazione del file: " + FileIn + ". Consultare il log di alimentazione.";
                        break;
                    }
                    if (File.Exists(FileIn))
                        File.Delete(FileIn);
                }
            }
            #endregion
            return Msgerr;
        }
        #region "Cambio stato scheda - da autorizzare"
        /// <summary>
        /// Aggiorna lo stato della pratica in base al buffer ricevuto
        /// </summary>
        /// <param name="sBuffer"></param>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pUid"></param>
        /// <returns></returns>
        internal StatiPratica _ValidazionePratica(string sBuffer, string pBanca, string pCodPratica, string pUid)
        {
            // Only rows with exactly two columns are read, and column 1 holds a state code from 0
            // to 4. The last such row decides the result. cSepRow and cSepCol must each be a
            // single character, or Convert.ToChar throws.
            StatiPratica dRes = StatiPratica.NonDefinito;
            string[] vData = sBuffer.Replace(Environment.NewLine, cSepRow).Split(Convert.ToChar(cSepRow));
            for (int i = 1; i < vData.Length; i++)
            {
                if (vData[i].Trim() != "")
                {
                    string[] riga = vData[i].Split(System.Convert.ToChar(cSepCol));
                    if (riga.Length == 2)
                    {
                        try
                        {
                            // A code outside 0–4 leaves dRes as the previous row set it, and the
                            // update below then runs again with that state.
                            switch (riga[1])
                            {
                                case "0":
                                    dRes = StatiPratica.InLavorazione;
                                    break;
                                case "1":
                                    dRes = StatiPratica.Respinta;
                                    break;
                                case "2":
                                    dRes = StatiPratica.DaAutorizzare;
                                    break;
                                case "3":
                                    dRes = StatiPratica.DaRespingere;
                                    break;
                                case "4":
                                    dRes = StatiPratica.Scartata;
                                    break;
                            }
                            // Code 0 (InLavorazione) is returned without a database update. Codes
                            // 1–4 are written through AggiornaStatoPratica, and a failed write
                            // yields NonDefinito. For example, row "x;2" gives DaAutorizzare only
                            // if the update succeeds.
                            if (dRes != StatiPratica.NonDefinito && dRes != StatiPratica.InLavorazione)
                            {
                                if (!AggiornaStatoPratica(pBanca, pCodPratica, dRes, pUid))
                                    dRes = StatiPratica.NonDefinito;
                            }
                        }
                        catch
                        {
                            // Any exception from the update turns that row's result into
                            // NonDefinito. A later row can still override it.
                            dRes = StatiPratica.NonDefinito;
                        }
                    }
                }
            }
            return dRes;
        }
        #endregion

        #region "Rilevanza pratica"
        /// <summary>
        /// Aggiorna la rilevanza della pratica
        /// </summary>
        /// <param name="sBuffer"></param>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pUid"></param>
        /// <returns></returns>
        internal bool _RilevanzaPratica(string sBuffer, string pBanca, string pCodPratica, string pUid)
        {
            // Only the first non-blank two-column row after the header is used, and its second
            // column is passed as it stands. With no such row, or on an exception, the result is
            // false.
            string[] vData = sBuffer.Replace(Environment.NewLine, cSepRow).Split(Convert.ToChar(cSepRow));
            for (int i = 1; i < vData.Length; i++)
            {
                if (vData[i].Trim() != "")
                {
                    string[] riga = vData[i].Split(System.Convert.ToChar(cSepCol));
                    if (riga.Length == 2)
                    {
                        try
                        {
                            return AggiornaRilevanzaPratica(pBanca, pCodPratica, riga[1], pUid);
                        }
                        catch
                        {
                            return false;
                        }
                    }
                }
            }
            return false;
        }
        #endregion

        #region "Iter autorizzativo"
        /// <summary>
        /// Crea l'iter autorizzativo e lo sospende
        /// </summary>
        /// <param name="sBuffer"></param>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pPReport"></param>
        /// <param name="pUid"></param>
        /// <param name="bReInitVWAIter"></param>
        /// <returns></returns>
        internal bool _IterAutorizzativo(string sBuffer, string pBanca, string pCodPratica, string pPReport, string pUid, bool bReInitVWAIter)
        {
            // Keys are "col2;col3;col4" from five-column rows flagged "S" in column 1, each with
            // an empty value. SortedList.Add throws on a duplicate key, and nothing here catches
            // it.
            SortedList new_iter = new SortedList();
            string[] vData = sBuffer.Replace(Environment.NewLine, cSepRow).Split(Convert.ToChar(cSepRow));
            for (int i = 1; i < vData.Length; i++)
            {
                if (vData[i].Trim() != "")
                {
                    string[] riga = vData[i].Split(System.Convert.ToChar(cSepCol));
                    //Bisogna inserire le righe solo se il check SOSPESO==S
                    if (riga.Length == 5 && riga[1] == "S")
                    {
                        for (int j = 0; j < riga.Length; j++)
                        {
                            riga[j] = riga[j].Trim();
                        }
                        new_iter.Add(riga[2].Trim() + ";" + riga[3].Trim() + ";" + riga[4].Trim(), "");
                    }
                }
            }
            // Re-initialization optionally collects the UIDs that had already authorized, when
            // SEND_ITERMAIL is "S", then deletes every iter row of the report. It rewrites the
            // iter only when rows were deleted, and returns true in every case.
            if (bReInitVWAIter)
            {
                WOption option = new WOption(_mPropertyBag);
                ArrayList utenti = null;
                if (option.GetOption(option.TIPO_SYSTEM, option.ENTITA_SYSTEM, option.OPTION_VARIAZIONI_BUDGET, "SEND_ITERMAIL", "N") == "S")
                {
                    utenti = new ArrayList();
                    // Read before the delete, so the list reflects who had authorized the old
                    // iter. Without SEND_ITERMAIL, utenti stays null.
                    IDataReader rsIter = _mConnectDB.GetDataReader("SELECT UID FROM VWAIter WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND P_REPORT=@P_REPORT AND AUTORIZZATA='S'", _ReportParameters(pBanca, pCodPratica, pPReport));
                    while (rsIter.Read())
                        utenti.Add(rsIter["UID"].ToString());
                    rsIter.Close();
                    rsIter.Dispose();
                    rsIter = null;
                }
                int iRes = _mConnectDB.ExecuteSql("DELETE FROM VWAIter WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND P_REPORT=@P_REPORT", _ReportParameters(pBanca, pCodPratica, pPReport));
                if (iRes > 0)
                    _WriteToVWAIter(pBanca, pCodPratica, pPReport, pUid, new_iter, true, utenti);
                return true;
            }
            else
            {
                //nel caso in cui in pianificazione è uncheckato l'iter non viene toccato perchè assente
                string sSql = "SELECT BANCA FROM VWAIter WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND P_REPORT=@P_REPORT";
                // A null result means no iter row exists yet, so the new iter is written first
                // with the true flag.
                Object oData = _mConnectDB.GetSingleValue(sSql, _ReportParameters(pBanca, pCodPratica, pPReport));
                if (oData == null)
                    _WriteToVWAIter(pBanca, pCodPratica, pPReport, pUid, new_iter, true, null);
                // new_iter is passed by ref to _SetIter before the comparison. It is written with
                // the false flag and true returned only when _CompareIter accepts it against the
                // stored iter.
                _SetIter(ref new_iter, pUid, pBanca, true);
                if (_CompareIter(new_iter, GetVWAIter(pBanca, pCodPratica, pPReport, false)))
                {
                    _WriteToVWAIter(pBanca, pCodPratica, pPReport, pUid, new_iter, false, null);
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region "Riapertura iter autorizzativo"
        /// <summary>
        /// Reinizializza le informazioni sull'autorizzazione
        /// </summary>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pPReport"></param>
        /// <param name="pUser"></param>
        /// <returns></returns>
        internal bool _RiapriIter(string pBanca, string pCodPratica, string pPReport, string pUser)
        {
            // A report with no stored iter counts as reopened and yields true. Otherwise the
            // entries whose value is blank after _SetIter are rewritten, and false is returned
            // when there are none.
            SortedList lst = GetVWAIter(pBanca, pCodPratica, pPReport, true);
            if (lst != null && lst.Count > 0)
            {
                SortedList new_iter = new SortedList();
                _SetIter(ref lst, pUser, pBanca, false);
                for (int i = 0; i < lst.Count; i++)
                {
                    string sKey = lst.GetKey(i).ToString();
                    string vValue = lst[sKey].ToString().Trim();
                    if (vValue == "")
                        new_iter.Add(sKey, vValue);
                }
                if (new_iter != null && new_iter.Count > 0)
                {
                    _WriteToVWAIter(pBanca, pCodPratica, pPReport, pUser, new_iter, false, null);
                    return true;
                }
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Verifica se la scheda è autorizzata
        /// </summary>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pPReport"></param>
        /// <returns></returns>
        private bool SchedaAutorizzata(string pBanca, string pCodPratica, string pPReport)
        {
            // True when no iter row of the report lacks AUTORIZZATA = 'S', which includes a report
            // with no iter rows at all. NULL is tested explicitly because AUTORIZZATA<>'S' is not
            // true for NULL in SQL.
            string sSql = "SELECT BANCA FROM VWAIter WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND P_REPORT=@P_REPORT AND (AUTORIZZATA IS NULL OR AUTORIZZATA<>'S')";
            Object DbValue = _mConnectDB.GetSingleValue(sSql, _ReportParameters(pBanca, pCodPratica, pPReport));
            if (DbValue == null)
                return true;
            else
                return false;
        }
    }
}
