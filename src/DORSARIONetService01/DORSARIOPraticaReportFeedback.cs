/*
 * Reacts to the end of an asynchronous report package run for one bank, dossier and report. On
 * completion it saves the package output through a DORSARIOVariazione, and on a thread error it
 * marks the report as finished with errors. Both handlers share one shape: impersonate the
 * identity held by the variation and do the work in an inner try. If the report status cannot be
 * set, they fall back to flagging the whole dossier in error in VWAPRT, then undo impersonation
 * and call the base handler in a finally. The variation is shared state that both handlers
 * dereference and Dispose sets to null, so disposal belongs after the run has signalled.
 */
using System;
using System.Data.SqlClient;
using DORSARIODataManager;
using DORSARIOLogger;
using DORSARIOMultiThreading;
using DORSARIOPackageManager;
using System.Collections.Generic;
using System.Security.Principal;
using System.Diagnostics;

namespace NorbeNix.DORSARIONetService01
{
    /// <summary>
    /// Runs as a package async runner whose overridden callbacks receive the package as sender.
    /// </summary>
    public class DORSARIOPraticaReportFeedback : DORSARIOPkgAsyncRunner, IDisposable
    {
        private DORSARIOVariazione _variazione = null;
        /// <summary>
        /// Bank, dossier code, report code and uid are set only by the constructor and passed
        /// unchanged to every save, status and batch-error call. The uid also tags each log
        /// message.
        /// </summary>
        private string _banca = "";
        private string _codPratica = "";
        private string _PReport = "";
        private string _uid = "";

        public string Banca { get { return _banca; } }
        public string CodPratica { get { return _codPratica; } }
        public string PReport { get { return _PReport; } }
        public string Uid { get { return _uid; } }
        public DORSARIOVariazione Variazione { get { return _variazione; } }

        public DORSARIOPraticaReportFeedback(DORSARIOVariazione pVariazione, string pBanca, string pCodPratica, string pPReport, string pUID)
        {
            // When a helper is present, a new DORSARIOVariazione is built from it, so this runner
            // owns an instance it can dispose independently; otherwise the caller's instance is
            // shared and Dispose below will dispose it too.
            if (pVariazione.V12BaseHelper != null)
            {
                // The two-argument constructor is chosen only when a ControllerAuto is present, so
                // the copy keeps the same controller as the source.
                if (pVariazione.ControllerAuto != null)
                    _variazione = new DORSARIOVariazione(pVariazione.V12BaseHelper, pVariazione.ControllerAuto);
                else
                    _variazione = new DORSARIOVariazione(pVariazione.V12BaseHelper);
            }
            else
                _variazione = pVariazione;
            _banca = pBanca;
            _codPratica = pCodPratica;
            _PReport = pPReport;
            _uid = pUID;
        }

        public override void DORSARIOThread_Done(object sender, DoneEventArgs e)
        {
            try
            {
                WindowsImpersonationContext wi = null;
                if (_variazione._wi != null)
                       wi = _variazione._wi.Impersonate();
                try
                {
                    try
                    {
                        // Tracing happens only when TraceVar is set, against the connection string
                        // stored in the property bag under the WEBDBSTRING key. It marks the end
                        // of execution and the start of the data feed.
                        if (_variazione.TraceVar) DORSARIODataUtils.TRACE_SPOT(_variazione._mPropertyBag[_variazione._mPropertyBag.WEBDBSTRING].ToString(), CodPratica, "TERMINE ESEC/INIZIO ALIM: "+PReport);
                        
                        // The sender is always cast to DORSARIOPackage here, so this handler only
                        // works when attached to a package run; any other sender throws
                        // InvalidCastException and lands in the catch below, which marks the
                        // report as failed.
                        string rtxPathTempFile = ((DORSARIOPackage)sender).RecordingFileProperties.RtxPathTempFile;
                        // All result sets are read up front, so the branch below can pick between
                        // in-memory and file output.
                        string[] FinalFileResult = ((DORSARIOPackage)sender).FinalFileResult;
                        System.IO.MemoryStream[] FinalMemoryResult = ((DORSARIOPackage)sender).FinalMemoryResult;
                        Dictionary<string, List<string[,]>> FinalSpecialAreaType = ((DORSARIOPackage)sender).FinalSpecialAreaType;

                        bool bRet = false;
                        // In-memory results win whenever at least one stream exists. A null or
                        // zero-length FinalMemoryResult, for example Length 0, falls through to
                        // the file-based SalvaDatiProcesso with FinalFileResult.
                        if (FinalMemoryResult != null && FinalMemoryResult.Length > 0)
                            bRet = _variazione.SalvaDatiProcessoFeedUdvL(_banca, _codPratica, _PReport, _uid, FinalMemoryResult, rtxPathTempFile, FinalSpecialAreaType);
                        else
                            bRet = _variazione.SalvaDatiProcesso(_banca, _codPratica, _PReport, _uid, FinalFileResult, rtxPathTempFile, FinalSpecialAreaType);
                        // The second trace point is reached only if the save returned without
                        // throwing, whatever its boolean result.
                        if (_variazione.TraceVar) DORSARIODataUtils.TRACE_SPOT(_variazione._mPropertyBag[_variazione._mPropertyBag.WEBDBSTRING].ToString(), CodPratica, "USCITA SALVA DATI: " + PReport);
                        
                        // A false save result clears DropTempFinalTable before the package is
                        // disposed, the same step the failure paths take. On success the flag is
                        // left as the package set it.
                        if (!bRet) ((DORSARIOPackage)sender).DropTempFinalTable = false;
                        ((DORSARIOPackage)sender).Dispose();
                    }
                    catch (Exception ex)
                    {
                        DORSARIODiaMessage dm = new DORSARIODiaMessage(
                            DORSARIOMessageType.DORSARIOMessageTypeEnum.Error,
                            "Alimenta files processo (Async)",
                            1, _uid, 0, "Errore in alimentazione files di processo.", ex);
                        // The failure is logged before the status update, so it is recorded even
                        // if every later step throws.
                        _variazione._WriteLog(dm, 0);

                        try
                        {
                            // The exception message becomes the report status text. The flags and
                            // the log message are passed through as given.
                            _variazione.AggiornaStatoReport(_banca, _codPratica, _PReport,
                                DORSARIOVariazione.StatiReport.TerminatoConErrori, _uid,
                                    ex.Message, true, false, dm);
                        }
                        catch (Exception exp)
                        {
                            try
                            {
                                // Only the status code is concatenated into the statement, taken
                                // from the StatiPratica enum as an integer. Bank and dossier code
                                // are bound as parameters.
                                string sql = "UPDATE VWAPRT SET STATO_PRATICA='" + Convert.ToInt32(DORSARIOVariazione.StatiPratica.InErrore).ToString() + "' WHERE BANCA=@banca AND COD_PRATICA=@codPratica";
                                _variazione._mConnectDB.ExecuteSql(sql, new SqlParameter("@banca", _banca), new SqlParameter("@codPratica", _codPratica));
                            }
                            catch (Exception exp1)
                            {
                                _variazione._WriteLog(new DORSARIODiaMessage(
                                    DORSARIOMessageType.DORSARIOMessageTypeEnum.Error,
                                    "Alimenta files processo (Async)",
                                    1, _uid, 0, "Errore in aggiornamento stato pratica.", exp1), 0);
                                // Reached only when both the report-status update and the dossier
                                // fallback failed.
                                _variazione.WriteTabErroriBatch(_banca, _codPratica, "Alimenta files processo (Async). Errore in aggiornamento stato pratica. Consultare il log.");
                            }
                            _variazione._WriteLog(new DORSARIODiaMessage(
                                DORSARIOMessageType.DORSARIOMessageTypeEnum.Error,
                                "Alimenta files processo (Async)",
                                1, _uid, 0, "Errore in aggiornamento stato report.", exp), 0);
                            _variazione.WriteTabErroriBatch(_banca, _codPratica, "Alimenta files processo (Async). Errore in aggiornamento stato report. Consultare il log.");
                        }
                        // Written on every failure of the save path. If the status update and the
                        // fallback both fail, one failure leaves three batch-error rows (107, 113,
                        // 115). If only the status update fails, it leaves two.
                        _variazione.WriteTabErroriBatch(_banca, _codPratica, "Alimenta files processo (Async). Errore in alimentazione files di processo. Consultare il log.");
                        // The package is released as after a failed save, keeping its temporary
                        // final table.
                        if (sender is DORSARIOPackage)
                        {
                            ((DORSARIOPackage)sender).DropTempFinalTable = false;
                            ((DORSARIOPackage)sender).Dispose();
                        }
                    }
                }
                finally
                {
                    // Impersonation is undone in the finally, so the thread never keeps the
                    // impersonated identity after the handler, even when the body throws.
                    if (wi != null)
                    {
                        wi.Undo();
                        wi.Dispose();
                        wi = null;
                    }
                    // The base handler runs after impersonation is undone and runs even when
                    // saving failed, so its work happens under the process's own identity.
                    base.DORSARIOThread_Done(sender, e);
                }
            }
            catch (Exception ex)
            {
                // Anything escaping, including failures of Impersonate, Undo or the base handler,
                // is sent to the Windows event log and not rethrown to the threading layer.
                _WriteEventViewer(ex.Message);
            }
        }
        /// <summary>
        /// Called instead of the completion handler when the run fails. Nothing is saved here; it
        /// records the failure and releases the package.
        /// </summary>
        public override void DORSARIOThread_Error(object sender, ErrorEventArgs e)
        {
            try
            {
                WindowsImpersonationContext wi = null;
                if (_variazione._wi != null)
                    wi = _variazione._wi.Impersonate();
                try
                {
                    try
                    {
                        // The thread's own exception is attached to the log message, while the
                        // status text below is a fixed pointer to the reporting log.
                        DORSARIODiaMessage dm = new DORSARIODiaMessage(
                            DORSARIOMessageType.DORSARIOMessageTypeEnum.Error,
                            "Esecuzione report processo (Async)",
                            1, _uid, 0, "Errore nell'esecuzione del report di processo.", e.ThreadError);
                        _variazione._WriteLog(dm, 0);

                        _variazione.AggiornaStatoReport(_banca, _codPratica, _PReport,
                            DORSARIOVariazione.StatiReport.TerminatoConErrori, _uid,
                                "Errore durante l'esecuzione del report. Consultare il log di reporting.", true, false, dm);
                        // Written only when logging and the status update succeeded. Otherwise the
                        // catch writes its own rows.
                        _variazione.WriteTabErroriBatch(_banca, _codPratica, "Esecuzione report processo (Async). Errore in esecuzione del report. Consultare il log di reporting.");
                        // Unlike DORSARIOThread_Done, sender is checked for null here, because an
                        // error can be raised without a package; the temp table is kept so failed
                        // output remains available.
                        if (sender != null)
                        {
                            ((DORSARIOPackage)sender).DropTempFinalTable = false;
                            ((DORSARIOPackage)sender).Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // This catch fires for any failure in the block above, including a failed
                        // Dispose after the status was already set. In that case the dossier is
                        // still flagged in error.
                        try
                        {
                            // Same fallback as in DORSARIOThread_Done: the whole dossier is
                            // flagged in error when the report status cannot be set.
                            string sql = "UPDATE VWAPRT SET STATO_PRATICA='" + Convert.ToInt32(DORSARIOVariazione.StatiPratica.InErrore).ToString() + "' WHERE BANCA=@banca AND COD_PRATICA=@codPratica";
                            _variazione._mConnectDB.ExecuteSql(sql, new SqlParameter("@banca", _banca), new SqlParameter("@codPratica", _codPratica));
                        }
                        catch (Exception exp)
                        {
                            _variazione._WriteLog(new DORSARIODiaMessage(
                                DORSARIOMessageType.DORSARIOMessageTypeEnum.Error,
                                "Alimenta files processo (Async)",
                                1, _uid, 0, "Errore in aggiornamento stato pratica.", exp), 0);
                            // As in the completion path, up to two batch-error rows come from one
                            // failure: this one and the one below.
                            _variazione.WriteTabErroriBatch(_banca, _codPratica, "Aggiornamento report processo (Async). Errore in aggiornamento stato pratica. Consultare il log.");
                        }
                        _variazione._WriteLog(new DORSARIODiaMessage(
                            DORSARIOMessageType.DORSARIOMessageTypeEnum.Error,
                            "Aggiornamento report processo (Async)",
                            1, _uid, 0, "Errore nell'aggiornamento dello stato del report di processo.", ex), 0);
                        _variazione.WriteTabErroriBatch(_banca, _codPratica, "Aggiornamento report processo (Async). Errore in aggiornamento dello stato del report di processo. Consultare il log.");
                    }
                }
                finally
                {
                    if (wi != null)
                    {
                        wi.Undo();
                        wi.Dispose();
                        wi = null;
                    }
                    // As in DORSARIOThread_Done, the base handler runs unconditionally, after
                    // impersonation is undone.
                    base.DORSARIOThread_Error(sender, e);
                }
            }
            catch (Exception ex)
            {
                _WriteEventViewer(ex.Message);
            }
        }
        /// <summary>
        /// Last-resort reporting used only by the outer catches. The entry is prefixed with bank,
        /// dossier, report and uid so it can be tied back to this run.
        /// </summary>
        private void _WriteEventViewer(string pMessage)
        {
            // Every exception is swallowed so that writing to the event log can never throw out of
            // a thread callback.
            try
            {
                using (EventLog myLog = new EventLog())
                {
                    // A fixed source name is used for every entry, whatever the report or bank.
                    myLog.Source = "DORSARIOVariazioni.ExecReportFeedback";
                    myLog.WriteEntry(
                        "Banca: " + _banca + " Pratica: " + _codPratica + " PReport: " + _PReport + " UID: " + _uid + "\r\n" + pMessage,
                        EventLogEntryType.Error);
                    myLog.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disposes the owned DORSARIOVariazione first and nulls it, so repeated calls do not
        /// dispose it twice, then releases the base runner.
        /// </summary>
        public void Dispose()
        {
            // The null check makes a second call skip the variation and go straight to the base
            // runner.
            if (_variazione != null)
            {
                _variazione.Dispose();
                _variazione = null;
            }
            base.Dispose();
        }
    }
}
