/*
 * Writes budget-variation rows from a reader to a text writer as fixed-layout records of type "SU"
 * or "RU", or as "J5" records. Each practice in the rows is marked Esportata and reported through
 * the ExportPratiche event. It also serves buffer requests: saving feed areas and DIU data,
 * confirming a sheet through its authorization iter, running reports, and listing reports,
 * parameters, states and attachments. Log calls pass through a per-type level filter. State shared
 * across these methods includes _mPropertyBag for options and connection strings, the lazily built
 * _cacheCLD for J5 keys, _mConnectDB and _logWriter. ConfermaScheda refuses a sheet still in
 * DaEseguire unless history shows it was processed, so saving normally comes first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using NorbeNix;
using DORSARIOLogger;

namespace NorbeNix.DORSARIONetService01
{
    // --------------------------------------------------------
    //                CLASSE PRINCIPALE DORSARIO
    // --------------------------------------------------------

    public partial class DORSARIOVariazione : IDisposable
    {
        // --------------------------------------------------------
        //                FUNZIONI PUBBLICHE
        // --------------------------------------------------------


        public int MakeRUSU(System.IO.StreamWriter pSwfr, DORSARIODataManager.DORSARIOConnection pDbVar, DORSARIODataManager.DORSARIOConnection pDbConsuntivi, System.Collections.Hashtable pListaPeriodi, string pSelectSV, string pCampoCodPratica, string pCampoSottoPratica, bool pModuleSottopraticaActive, string pUser)
        {
            // Counts the practices exported, not the lines written; it grows once each time the
            // practice code changes between rows and once more after the loop.
            int tot = 0;
            // R1/R2 values are read from the reader only when both this column check and the one
            // on the actuals database succeed.
            bool campiR1R2InBudget = pDbVar.ExistColumn("REAUDV", "CAMPO_R1");
            var opt = new NorbeNix.WOption(_mPropertyBag);
            // A semicolon-separated list of columns left out of the export; each listed field
            // keeps its zero-filled default instead of the reader value.
            string mExportExcludeColumns = opt.GetOption(opt.TIPO_SYSTEM, opt.ENTITA_SYSTEM, opt.VAR_COLONNE_NO_EXPORT, opt.VAR_COLONNE_NO_EXPORT, "");
            // A practice is closed only when a later row carries a different practice code, so
            // rows of one practice are expected to be contiguous in pSelectSV. A practice code
            // that reappears later is marked and counted again.
            ExportPraticheEventArgs lastElab = null;
            DORSARIOPratica.TrkRUSU_DF trk = new DORSARIOPratica.TrkRUSU_DF();
            bool campiR1R2InConsuntivi = false;
            // The record type depends on the actuals database: with CAMPO_R1 the layout is "SU"
            // and R1/R2 defaults are filled; without it the layout is "RU".
            if (pDbConsuntivi.ExistColumn("REAUDV", "CAMPO_R1"))
            {
                trk.TRK = "SU";
                campiR1R2InConsuntivi = true;
            }
            else
                trk.TRK = "RU";

            trk.Buffer = "";
            // Each entry's Key is the reference period written to PeriodoRif, and its Value is the
            // reader column holding that period's amount. Hashtable enumeration order is not
            // defined, so the line order within a row follows it.
            IDictionaryEnumerator myPeriodi = pListaPeriodi.GetEnumerator();
            using (IDataReader myDr = pDbVar.GetDataReader(pSelectSV))
            {
                // Read from the first row only and kept for every event. For example, TotPratiche
                // 8 and PraticheScartate 2 give 10.
                int? variazioneTotali = null;
                while (myDr.Read())
                {
                    if (!variazioneTotali.HasValue)
                        variazioneTotali = myDr.GetInt32(myDr.GetOrdinal("TotPratiche")) + myDr.GetInt32(myDr.GetOrdinal("PraticheScartate"));

                    // A change of practice code closes the previous practice before the current
                    // row is written.
                    if (lastElab != null && myDr.GetString(myDr.GetOrdinal(pCampoCodPratica)) != lastElab.CodPratica)
                    {
                        // The state is updated and tot incremented before the event is raised. The
                        // event args were built with tot + 1, so the first practice reports
                        // position 1.
                        AggiornaStatoPratica(lastElab.Banca.ToString(), lastElab.CodPratica, DORSARIOVariazione.StatiPratica.Esportata, pUser);
                        tot++;
                        if (this.ExportPratiche != null)
                            this.ExportPratiche(this, lastElab);
                    }

                    // The same enumerator is rewound for every row, since each row carries all the
                    // period columns.
                    myPeriodi.Reset();
                    // The header fields are filled once per row, on its first non-zero period, and
                    // then reused for that row's other periods.
                    bool firstTime = false;
                    trk.Buffer = "";
                    while (myPeriodi.MoveNext())
                    {
                        // GetOrdinal throws if a period name has no matching column in the query.
                        int ordCampo = myDr.GetOrdinal(myPeriodi.Value.ToString());
                        if (myDr.IsDBNull(ordCampo) == false)
                        {
                            double val = myDr.GetDouble(ordCampo);
                            // Null and zero amounts produce no line. A row whose periods are all
                            // zero writes nothing, but it still becomes lastElab and so is counted
                            // and marked exported.
                            if (val != 0)
                            {
                                if (firstTime == false)
                                {
                                    firstTime = true;
                                    trk.Banca = string.Format("{0:00000}", myDr.GetInt32(myDr.GetOrdinal("BANCA")));
                                    trk.CodProvn = myDr.GetString(myDr.GetOrdinal("COD_PROVN_DATI_RED"));
                                    trk.CodDato = myDr.GetString(myDr.GetOrdinal("COD_DATO"));

                                    // Zero-filled defaults stand in for every field that is
                                    // excluded below.
                                    trk.CampoN1 = "0000000000";
                                    trk.CampoN2 = "0000000000";
                                    trk.CodDivisa = "000";
                                    trk.CodUo = "00000";
                                    trk.Conto = "0000000000";
                                    trk.Gestore = "0000000000";
                                    trk.NumBudget = "0";
                                    trk.PtfCliente = "0000000000";
                                    trk.PtfClienteOld = "0000000000";
                                    trk.Segmento = "0000000000";
                                    trk.TipoOperazione = "000000";
                                    if (campiR1R2InConsuntivi)
                                    {
                                        trk.CampoR1 = "0000000000";
                                        trk.CampoR2 = "0000000000";
                                    }

                                    // GetString is used, so each included column must be a
                                    // non-null string in the result set.
                                    if (_ExportUseField("CAMPO_N1", mExportExcludeColumns)) trk.CampoN1 = myDr.GetString(myDr.GetOrdinal("CAMPO_N1"));
                                    if (_ExportUseField("CAMPO_N2", mExportExcludeColumns)) trk.CampoN2 = myDr.GetString(myDr.GetOrdinal("CAMPO_N2"));
                                    if (_ExportUseField("COD_DIVISA", mExportExcludeColumns)) trk.CodDivisa = myDr.GetString(myDr.GetOrdinal("COD_DIVISA"));
                                    if (_ExportUseField("COD_UO", mExportExcludeColumns)) trk.CodUo = myDr.GetString(myDr.GetOrdinal("COD_UO"));
                                    if (_ExportUseField("CONTO", mExportExcludeColumns)) trk.Conto = myDr.GetString(myDr.GetOrdinal("CONTO"));
                                    if (_ExportUseField("GESTORE", mExportExcludeColumns)) trk.Gestore = myDr.GetString(myDr.GetOrdinal("GESTORE"));
                                    if (_ExportUseField("NUM_BUDGET", mExportExcludeColumns)) trk.NumBudget = myDr.GetString(myDr.GetOrdinal("NUM_BUDGET"));
                                    if (_ExportUseField("PTF_CLIENTE", mExportExcludeColumns)) trk.PtfCliente = myDr.GetString(myDr.GetOrdinal("PTF_CLIENTE"));
                                    if (_ExportUseField("PTF_CLIENTE_OLD", mExportExcludeColumns)) trk.PtfClienteOld = myDr.GetString(myDr.GetOrdinal("PTF_CLIENTE_OLD"));
                                    if (_ExportUseField("SEGMENTO", mExportExcludeColumns)) trk.Segmento = myDr.GetString(myDr.GetOrdinal("SEGMENTO"));
                                    if (_ExportUseField("TIPO_OPERAZIONE", mExportExcludeColumns)) trk.TipoOperazione = myDr.GetString(myDr.GetOrdinal("TIPO_OPERAZIONE"));
                                    if (campiR1R2InConsuntivi && campiR1R2InBudget)
                                    {
                                        if (_ExportUseField("CAMPO_R1", mExportExcludeColumns)) trk.CampoR1 = myDr.GetString(myDr.GetOrdinal("CAMPO_R1"));
                                        if (_ExportUseField("CAMPO_R2", mExportExcludeColumns)) trk.CampoR2 = myDr.GetString(myDr.GetOrdinal("CAMPO_R2"));
                                    }

                                    // Specifiche sui campi di apertura pratica padre e figlio
                                    if (pCampoCodPratica == "CAMPO_R1" || pCampoCodPratica == "CAMPO_R2")
                                    {
                                        // The practice-code field is always blanked with ten
                                        // zeros, except that R1/R2 are left alone in the "RU"
                                        // layout, which has no such fields.
                                        if (campiR1R2InConsuntivi)
                                            trk.SetFieldValueByName(pCampoCodPratica, "0000000000");
                                    }
                                    else
                                        trk.SetFieldValueByName(pCampoCodPratica, "0000000000");

                                    // A sub-practice field is blanked only when the module is
                                    // active and the row's SOTTOPRATICA is non-zero.
                                    if (pModuleSottopraticaActive && myDr.GetInt32(myDr.GetOrdinal("SOTTOPRATICA")) != 0)
                                    {
                                        if (pCampoSottoPratica == "CAMPO_R1" || pCampoSottoPratica == "CAMPO_R2")
                                        {
                                            if (campiR1R2InConsuntivi)
                                                trk.SetFieldValueByName(pCampoSottoPratica, "0000000000");
                                        }
                                        else
                                        {
                                            // The zero string is as long as the field in the
                                            // current layout; for example, a field length of 10
                                            // gives "0000000000".
                                            string empty = "".PadLeft(DORSARIOPratica.TrkRUSU_DF.GetFieldLength(pCampoSottoPratica, trk.TRK), '0');
                                            trk.SetFieldValueByName(pCampoSottoPratica, empty);
                                        }
                                    }

                                }
                                trk.PeriodoRif = myPeriodi.Key.ToString();
                                // The value always has a sign, 15 integer digits and 7 decimals,
                                // and zero takes the third section with "+". For example, 1234.5
                                // becomes "+000000000001234.5000000" and -0.25 becomes
                                // "-000000000000000.2500000". Replace turns a culture's decimal
                                // comma into a dot.
                                trk.Valore = string.Format("{0:+000000000000000.0000000;-000000000000000.0000000;+000000000000000.0000000}", val).Replace(",", ".");
                                // The option is read for each line written. The default "N" writes
                                // the fixed layout, and any other value writes the J5 form.
                                if ("N" == opt.GetOption(opt.TIPO_SYSTEM, opt.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "USA_TRK_J5_SU", "N"))
                                    pSwfr.WriteLine(trk.BufferFormatted);
                                else
                                    pSwfr.WriteLine(_ConvertToJ5(trk));
                            }
                        }
                    }

                    // Rebuilt for every row, whether or not it wrote anything. STATO_PRATICA is
                    // read as a string and converted to int, so non-numeric text throws.
                    if (pModuleSottopraticaActive)
                        lastElab = new ExportPraticheEventArgs(myDr.GetInt32(myDr.GetOrdinal("BANCA")), myDr.GetString(myDr.GetOrdinal(pCampoCodPratica)), (StatiPratica)System.Convert.ToInt32(myDr.GetString(myDr.GetOrdinal("STATO_PRATICA"))), myDr.GetInt32(myDr.GetOrdinal("SOTTOPRATICA")), tot + 1, variazioneTotali.Value);
                    else
                        lastElab = new ExportPraticheEventArgs(myDr.GetInt32(myDr.GetOrdinal("BANCA")), myDr.GetString(myDr.GetOrdinal(pCampoCodPratica)), (StatiPratica)System.Convert.ToInt32(myDr.GetString(myDr.GetOrdinal("STATO_PRATICA"))), 0, tot + 1, variazioneTotali.Value);

                }

                myDr.Close();
                // The last practice has no following row to close it, so it is closed here. When
                // the query returns no rows, lastElab stays null and 0 is returned.
                if (lastElab != null)
                {
                    AggiornaStatoPratica(lastElab.Banca.ToString(), lastElab.CodPratica, DORSARIOVariazione.StatiPratica.Esportata, pUser);
                    tot++;
                    if (this.ExportPratiche != null)
                        this.ExportPratiche(this, lastElab);
                }
            }

            return tot;
        }

        /// <summary>
        /// The J5 line is "J5", then bank and provenance, then "DF", then a key;value pair for each
        /// dimension known to the REDCLD cache, then the period followed by two spaces, the data
        /// code and the formatted value. Dimensions missing from the cache are left out entirely.
        /// </summary>
        private string _ConvertToJ5(DORSARIOPratica.TrkRUSU_DF trk)
        {
            // The cache is loaded on first use and then kept for the object's lifetime.
            _InitCacheCLD();

            var buffer = new StringBuilder();

            buffer.Append("J5");
            buffer.Append(trk.Banca);
            buffer.Append(trk.CodProvn);
            buffer.Append("DF");
            buffer.Append(_AddKey("COD_UO", trk.CodUo));
            buffer.Append(_AddKey("CONTO", trk.Conto));
            buffer.Append(_AddKey("COD_DIVISA", trk.CodDivisa));
            buffer.Append(_AddKey("TIPO_OPERAZIONE", trk.TipoOperazione));
            buffer.Append(_AddKey("SEGMENTO", trk.Segmento));
            buffer.Append(_AddKey("NUM_BUDGET", trk.NumBudget));
            buffer.Append(_AddKey("PTF_CLIENTE", trk.PtfCliente));
            buffer.Append(_AddKey("PTF_CLIENTE_OLD", trk.PtfClienteOld));
            buffer.Append(_AddKey("GESTORE", trk.Gestore));
            buffer.Append(_AddKey("CAMPO_N1", trk.CampoN1));
            buffer.Append(_AddKey("CAMPO_N2", trk.CampoN2));
            buffer.Append(_AddKey("CAMPO_R1", trk.CampoR1));
            buffer.Append(_AddKey("CAMPO_R2", trk.CampoR2));
            buffer.Append(trk.PeriodoRif + "  ");
            buffer.Append(trk.CodDato);
            buffer.Append(trk.Valore);

            return buffer.ToString();
        }

        /// <summary>
        /// Returns the cached COD_DATO for the column, the value and ";". For example, a cache
        /// entry CONTO→K1 with value 0000001234 gives "K10000001234;". An unknown column gives "".
        /// </summary>
        private string _AddKey(string key, string value)
        {
            // The default dictionary comparer is case-sensitive, and the keys were trimmed when
            // loaded, so the column names must match exactly.
            if(_cacheCLD.ContainsKey(key))
                return _cacheCLD[key] + value + ";";
            return "";
        }

        private void _InitCacheCLD()
        {
            if (_cacheCLD == null)
            {
                // Filled from class 'U' rows only. Both columns are trimmed. A duplicate CAMPO_DB
                // makes Add throw; the cache is set only once all rows are read.
                Dictionary<string, string> cache = new Dictionary<string, string>();

                // REDCLD is read through the domain database connection, which is separate from
                // the variation databases passed to MakeRUSU.
                string cnstr = _mPropertyBag[_mPropertyBag.DOMDBSTRING].ToString();
                using(var conn = new DORSARIODataManager.DORSARIOConnection(cnstr))
                using(var reader = conn.GetDataReader("SELECT CAMPO_DB, COD_DATO FROM REDCLD WHERE CLASSE_DATO = 'U'"))  
                    while(reader.Read())
                        cache.Add(reader.GetString(0).Trim(), reader.GetString(1).Trim());
                // The field is assigned only after every row is added, so a failed load leaves it
                // null and the next call tries again.
                _cacheCLD = cache;
            }
        }

        /// <summary>
        /// Wrapping the list in semicolons makes the match a whole-token, case-insensitive match.
        /// For example, "CONTO;GESTORE" becomes ";CONTO;GESTORE;": "CONTO" is excluded, while
        /// "CONT" is not. An empty list excludes nothing.
        /// </summary>
        private bool _ExportUseField(string Field, string ExcludeColumn)
        {
            string mElenco = ";" + ExcludeColumn + ";";
            return mElenco.IndexOf(";" + Field + ";", System.StringComparison.CurrentCultureIgnoreCase) < 0;
        }

        public string GetCampoDbSottoPratica()
        {
            var opt = new NorbeNix.WOption(_mPropertyBag);
            // Returns "" when the option is not set.
            return opt.GetOption(opt.TIPO_SYSTEM, opt.ENTITA_SYSTEM, opt.OPTION_VARIAZIONI_BUDGET, "SOTTOPRATICA_CAMPO_UDV", "");
        }

        public string GetCampoDbPratica(string pBanca)
        {
            BudgetComune comune = new BudgetComune(this._mPropertyBag);
            string ambitoVAR = comune.GetTE(BudgetComune.Ambiente.VARIAZIONI);
            // With no TE configured for the Variazioni scope, no connection is opened and "" is
            // returned.
            if (ambitoVAR != "")
            {
                // Opens the bank's variation database for class "U", asks BudgetComune for the DB
                // field, and disposes the connection afterwards.
                using (DORSARIODataManager.DORSARIOConnection cn = new DORSARIODataManager.DORSARIOConnection(this._mPropertyBag.GetSpecificKey(this._mPropertyBag.VARIAZIONIDBSTRING, new NorbeNix.PBSKConnectionString(pBanca, "U", null))))
                    return comune.GetCampoDBForTE(cn, this._mPropertyBag[this._mPropertyBag.INSTALLAZIONE].ToString(), "U", ambitoVAR);
            }
            else
                return "";
        }

        // --------------------------------------------------------
        //                FUNZIONI INTERNE DI LOGGING
        // --------------------------------------------------------

        public void WriteLog(DORSARIODiaMessage diaMsg, int pLevel)
        {
            // Uses the instance's own writer; the overload below accepts any writer.
            _WriteLog(_logWriter, diaMsg, pLevel);
        }

        public void WriteLog(DORSARIODiaWriter pLogWriter, DORSARIODiaMessage diaMsg, int pLevel)
        {
            _WriteLog(pLogWriter, diaMsg, pLevel);
        }

        internal void _WriteLog(DORSARIODiaMessage diaMsg, int pLevel)
        {
            _WriteLog(_logWriter, diaMsg, pLevel);
        }

        /// <summary>
        /// A message is written only when pLevel does not exceed the threshold for its type, and
        /// unknown types use the error threshold. For example, with _logInfoLevel 2, an Info
        /// message at level 3 is dropped. A null writer drops everything.
        /// </summary>
        private void _WriteLog(DORSARIODiaWriter pLogWriter, DORSARIODiaMessage diaMsg, int pLevel)
        {
            
            bool mScrivi = false;
            switch (diaMsg.Type)
            {
                case DORSARIOMessageType.DORSARIOMessageTypeEnum.Info:
                    mScrivi = (pLevel <= _logInfoLevel);
                    break;
                case DORSARIOMessageType.DORSARIOMessageTypeEnum.Warning:
                    mScrivi = (pLevel <= _logWarnLevel);
                    break;
                case DORSARIOMessageType.DORSARIOMessageTypeEnum.Error:
                    mScrivi = (pLevel <= _logErrorLevel);
                    break;
                default:
                    mScrivi = (pLevel <= _logErrorLevel);
                    break;
            }
            if (pLogWriter != null && mScrivi)
                pLogWriter.WriteLog(diaMsg);
        }

        // --------------------------------------------------------
        //                FUNZIONI SUL BUFFER
        // --------------------------------------------------------

        public DORSARIOBufferVar.FunctionErrors SalvaDati(DORSARIOBufferVar pBuffer)
        {
            // Stays NoError unless a feed area or the DIU update fails; the value returned tells
            // the caller which step failed.
            DORSARIOBufferVar.FunctionErrors mErrore = DORSARIOBufferVar.FunctionErrors.NoError;

            // The report permission is checked first, so a user without it gets an exception
            // before anything is validated or written.
            DORSARIOPraticaReport mReport = new DORSARIOPraticaReport(this, Convert.ToInt32(pBuffer.Banca), pBuffer.CodPratica,
                                               Convert.ToInt32(pBuffer.PReport), pBuffer.UserForAbil);
            if (mReport.ReportAbil == false)
                throw new DORSARIOApplicationException(GetType(), 3, "L'utente non risulta abilitato al report!");

            string mmsg = "";
            // A failed check with no message returns NoError and saves nothing.
            if (_CheckBuffer(pBuffer, ref mmsg) == false)
            {
                if (mmsg != "")
                    throw new DORSARIOApplicationException(GetType(), 2, mmsg + " Impossibile salvare!");
                return mErrore;
            }

            // SEMAFORO AVVIO
            object mLockFeed = new object();
            // A new object locks nothing shared. Only with LOCK_FEED "S" does the buffer's
            // FeedSyncObject serialize feeds between calls that share it.
            if (_mPropertyBag[_mPropertyBag.LOCK_FEED].ToString() == "S")
                mLockFeed = pBuffer.FeedSyncObject;

            // FeedNoAreaReg is still accepted below, so the DIU data is saved even when there are
            // no feed areas.
            if (pBuffer.AreaRegDataInput == null || pBuffer.AreaRegDataInput.Count == 0)
            {
                mErrore = DORSARIOBufferVar.FunctionErrors.FeedNoAreaReg;
            }
            else
            {
                lock (mLockFeed)
                {

                    // Areas run in Hashtable order. The loop stops at the first error other than
                    // FeedVBVPNoAut, and mErrore is never reset, so a later success does not clear
                    // an earlier code.
                    foreach (DictionaryEntry myEntry in pBuffer.AreaRegDataInput)
                    {
                        DORSARIOBufferVar.TrkAreaReg mTrk = (DORSARIOBufferVar.TrkAreaReg)myEntry.Value;
                        switch (mTrk.Tipo)
                        {
                            // The data are converted to tab-separated rows, written to a random
                            // temporary file, and fed by file name. The "_UDV" case passes the
                            // data directly, with the last argument set to true.
                            case "_NDV":
                                // FEED RTX
                                char mColSep = '\t';
                                string mRowSep = Environment.NewLine;
                                string mFileIn = Comune.GetDORSARIORandomFileName();
                                StreamWriter mSw = new StreamWriter(mFileIn);
                                mSw.Write(_DORSARIOFormatNew(mTrk.Dati, mRowSep, mColSep));
                                mSw.Close();
                                mSw.Dispose();
                                mSw = null;
                                // Aggiorno la tabella di appoggio
                                if (!_FeedUdvVariazioni(mFileIn, pBuffer.Banca, false))
                                    mErrore = DORSARIOBufferVar.FunctionErrors.FeedRTXFailed;
                                break;
                            case "_UDV":
                                if (!_FeedUdvVariazioni(mTrk.Dati, pBuffer.Banca, true))
                                    mErrore = DORSARIOBufferVar.FunctionErrors.FeedRTXFailed;
                                break;
                            // Validation runs only for practices of type "A", and other types pass
                            // through unchanged. NonDefinito means failure; any other state
                            // besides InLavorazione gives FeedVBVPNoAut, which does not stop the
                            // loop.
                            case "VBVP":
                                // CONTROLLO SULLE PRATICHE NUOVE
                                DORSARIOVariazione.StatiPratica mStatoPratica;
                                DORSARIOPratica mPratica = new DORSARIOPratica(this, Convert.ToInt32(pBuffer.Banca), pBuffer.CodPratica, true);
                                if (mPratica.TipoPratica == "A")
                                {
                                    mStatoPratica = _ValidazionePratica(mTrk.Dati, pBuffer.Banca, pBuffer.CodPratica, pBuffer.UserInfo.WEBUserID);
                                    if (mStatoPratica == StatiPratica.NonDefinito)
                                        mErrore = DORSARIOBufferVar.FunctionErrors.FeedVBVPFailed;
                                    else if (mStatoPratica != StatiPratica.InLavorazione)
                                        mErrore = DORSARIOBufferVar.FunctionErrors.FeedVBVPNoAut;
                                }
                                break;
                            // Called with true here and with false in ConfermaScheda.
                            case "VBIA":
                                if (!_IterAutorizzativo(mTrk.Dati, pBuffer.Banca, pBuffer.CodPratica, pBuffer.PReport, pBuffer.UserInfo.WEBUserID, true))
                                    mErrore = DORSARIOBufferVar.FunctionErrors.FeedVBIAFailed;
                                break;
                            case "VBRP":
                                if (!_RilevanzaPratica(mTrk.Dati, pBuffer.Banca, pBuffer.CodPratica, pBuffer.UserInfo.WEBUserID))
                                    mErrore = DORSARIOBufferVar.FunctionErrors.FeedVBRPFailed;
                                break;
                            // An unknown area type stops the loop and skips the DIU save.
                            default:
                                mErrore = DORSARIOBufferVar.FunctionErrors.FeedUnknowAreaReg;
                                break;
                        }
                        if (mErrore != DORSARIOBufferVar.FunctionErrors.NoError && mErrore != DORSARIOBufferVar.FunctionErrors.FeedVBVPNoAut)
                            break;
                    }
                }
            }

            // DIU
            if(V12BaseHelper == null || V12BaseHelper.SystemContext == DORSARIO.WebEvo.Common.CommonBaseConstant.SystemContextEnum.Unknow)
                pBuffer.DIUDataInput = pBuffer.DIUDataInput == "" ? cSepCol + "0" : pBuffer.DIUDataInput;

            // The DIU save and state update run on success, with no areas, or after FeedVBVPNoAut;
            // every other error skips them.
            if (mErrore == DORSARIOBufferVar.FunctionErrors.NoError ||
                mErrore == DORSARIOBufferVar.FunctionErrors.FeedNoAreaReg ||
                mErrore == DORSARIOBufferVar.FunctionErrors.FeedVBVPNoAut)
            {
                // An empty DIU string skips the update and goes straight to the report state
                // change.
                if (pBuffer.DIUDataInput.Length > 0 && !new BudgetComune(_mPropertyBag, _logWriter).UpdateBudgetData(
                        pBuffer.Banca,
                        pBuffer.CodPratica,
                        pBuffer.PReport,
                        "0",
                        "",
                        "",
                        pBuffer.DIUDataInput,
                        "VWADIU",
                        V12CommonHelper._IsV12Context))
                {
                    mErrore = DORSARIOBufferVar.FunctionErrors.FeedDIUFailed;
                }
                else
                {
                    // INFORMAZIONI UTENTI
                    DORSARIOVariazione.StatiReport mStatoReport;
                    // The state stays DaAutorizzare if it already was, becomes DaAutorizzare for
                    // type "P" reports, and otherwise becomes InEsecuzione.
                    if (mReport.Stato == DORSARIOVariazione.StatiReport.DaAutorizzare)
                        mStatoReport = DORSARIOVariazione.StatiReport.DaAutorizzare;
                    else if (mReport.Tipologia == "P")
                        mStatoReport = DORSARIOVariazione.StatiReport.DaAutorizzare;
                    else
                        mStatoReport = DORSARIOVariazione.StatiReport.InEsecuzione;
                    // The flag after the two true arguments is false only when FeedVBVPNoAut was
                    // recorded.
                    AggiornaStatoReport(pBuffer.Banca, pBuffer.CodPratica, pBuffer.PReport, mStatoReport, pBuffer.UserInfo.WEBUserID, "", true, true, mErrore != DORSARIOBufferVar.FunctionErrors.FeedVBVPNoAut, pBuffer.IDAttivitaDIU);
                }
            }
            return mErrore;
        }
        /// <summary>
        /// Converts the raw area buffer into text using the given row and column delimiters.
        /// INSTALLAZIONE must be numeric, or Convert.ToInt32 throws.
        /// </summary>
        private string _DORSARIOFormatNew(string pBuffer, string pRowDel, char pColDel)
        {
            return new DORSARIO.XL.WRFBufferConverter(
                    _mPropertyBag[_mPropertyBag.DOMDBSTRING].ToString(),
                    Convert.ToInt32(_mPropertyBag[_mPropertyBag.INSTALLAZIONE].ToString()),
                    ".").Convert(pBuffer, pRowDel, pColDel);
        }

        private bool _CheckIfDataSaved(DORSARIOPraticaReport pReport)
        {
            // Any state other than DaEseguire counts as saved. For DaEseguire, the sheet counts as
            // saved only if its history holds at least one row with STATO_PROCESSO not '0'.
            if (pReport.Stato != DORSARIOVariazione.StatiReport.DaEseguire)
                return true;

            string sql = "SELECT COUNT(*) FROM VWASTATIHISTORY WHERE BANCA=@Banca AND COD_PRATICA=@CodPratica AND P_REPORT=@PReport AND STATO_PROCESSO<>'0'";
            object res = _mConnectDB.GetSingleValue(sql, new SqlParameter[]
            {
                new SqlParameter("@Banca", pReport.Banca),
                new SqlParameter("@CodPratica", pReport.CodPratica ?? ""),
                new SqlParameter("@PReport", pReport.PReport)
            });
            return Convert.ToInt32(res) > 0;
        }

        public DORSARIOBufferVar.FunctionErrors ConfermaScheda(DORSARIOBufferVar pBuffer)
        {
            // Checks run in this order: saved, iter permission, report permission, then buffer.
            // Each failure except an empty-message buffer failure throws.
            DORSARIOBufferVar.FunctionErrors mErrore = DORSARIOBufferVar.FunctionErrors.NoError;

            DORSARIOPraticaReport mReport = new DORSARIOPraticaReport(this, Convert.ToInt32(pBuffer.Banca), pBuffer.CodPratica,
                                               Convert.ToInt32(pBuffer.PReport), pBuffer.UserForAbil);

            if(!_CheckIfDataSaved(mReport))
                throw new DORSARIOApplicationException(GetType(), 2, "Attenzione la scheda non è ancora stata salvata. Salvare prima i dati e quindi confermare la scheda.");
            if(!mReport.ReportAbilForIter)
                throw new DORSARIOApplicationException(GetType(), 3, "L'utente non risulta abilitato all'iter autorizzativo previsto dal report!");
            if (!mReport.ReportAbil)
                throw new DORSARIOApplicationException(GetType(), 3, "L'utente non risulta abilitato al report!");

            string mmsg = "";
            if (_CheckBuffer(pBuffer, ref mmsg) == false)
            {
                if (mmsg != "")
                    throw new DORSARIOApplicationException(GetType(), 2, mmsg + " Impossibile autorizzare!");
                return mErrore;
            }

            // SEMAFORO AVVIO
            object mLockFeed = new object();
            if (_mPropertyBag[_mPropertyBag.LOCK_FEED].ToString() == "S")
                mLockFeed = pBuffer.FeedSyncObject;

            // GESTIONE AUTORIZZAZIONE
            if (pBuffer.AreaRegDataInput != null && pBuffer.AreaRegDataInput.Count > 0)
            {
                // The same locking rule as in SalvaDati applies. Here, though, having no areas is
                // not an error.
                lock (mLockFeed)
                {
                    foreach (DictionaryEntry myEntry in pBuffer.AreaRegDataInput)
                    {
                        DORSARIOBufferVar.TrkAreaReg mTrk = (DORSARIOBufferVar.TrkAreaReg)myEntry.Value;
                        // Only "VBIA" areas are accepted. Any other type gives FeedUnknowAreaReg,
                        // stops the loop and leaves the report state unchanged.
                        switch (mTrk.Tipo)
                        {
                            case "VBIA":
                                if (!_IterAutorizzativo(mTrk.Dati, pBuffer.Banca, pBuffer.CodPratica, pBuffer.PReport, pBuffer.UserInfo.WEBUserID, false))
                                    mErrore = DORSARIOBufferVar.FunctionErrors.FeedVBIAFailed;
                                break;
                            default:
                                mErrore = DORSARIOBufferVar.FunctionErrors.FeedUnknowAreaReg;
                                break;
                        }
                        if (mErrore != DORSARIOBufferVar.FunctionErrors.NoError)
                            break;
                    }
                }
            }

            if (mErrore == DORSARIOBufferVar.FunctionErrors.NoError)
            {
                DORSARIOVariazione.StatiReport mStatoReport;
                // Full authorization sets Terminato. Partial authorization keeps DaAutorizzare and
                // returns FeedVBIANoAut, but the state is still written.
                if (SchedaAutorizzata(pBuffer.Banca, pBuffer.CodPratica, pBuffer.PReport))
                    mStatoReport = DORSARIOVariazione.StatiReport.Terminato;
                else
                {
                    // La scheda è stata autorizzata solo parzialmente
                    mStatoReport = DORSARIOVariazione.StatiReport.DaAutorizzare;
                    mErrore = DORSARIOBufferVar.FunctionErrors.FeedVBIANoAut;
                }
                AggiornaStatoReport(pBuffer.Banca, pBuffer.CodPratica, pBuffer.PReport, mStatoReport, pBuffer.UserInfo.WEBUserID, true, false);
            }
            return mErrore;
        }

        public void GetVBIAConfirmUser(DORSARIOBufferVar pBuffer)
        {
            ArrayList uids = new ArrayList();
            // Lists the users whose approval is recorded with AUTORIZZATA='S'. Null buffer fields
            // are sent as "", and no matches leave an empty list.
            IDataReader reader = _mConnectDB.GetDataReader("SELECT UID FROM VWAITER WHERE BANCA=@Banca AND COD_PRATICA=@CodPratica AND P_REPORT=@PReport AND AUTORIZZATA='S'", new SqlParameter[]
            {
                new SqlParameter("@Banca", pBuffer.Banca ?? ""),
                new SqlParameter("@CodPratica", pBuffer.CodPratica ?? ""),
                new SqlParameter("@PReport", pBuffer.PReport ?? "")
            });
            while (reader.Read())
                uids.Add(reader["UID"].ToString());

            reader.Close();
            reader.Dispose();
            reader = null;

            pBuffer.VBIAUserConfirm = uids;
        }

        public void EseguiReport(DORSARIOBufferVar pBuffer)
        {
            // Report execution is refused in the V12 context, before any other check.
            if(V12CommonHelper._IsV12Context)
                throw new NotImplementedException("!!!! Esecuzione da foglio Aspose rifatta in nuovo in contest V12!!!!!");

            if (pBuffer.PReport == "")
                throw new DORSARIOApplicationException(GetType(), 1, "Proprietà PReport da XLA non valorizzata!");

            DORSARIOPratica mPratica = new DORSARIOPratica(this, Convert.ToInt32(pBuffer.Banca), pBuffer.CodPratica, pBuffer.UserForAbil);
            // The results and the DIU buffer are reset on every call, so nothing from an earlier
            // run carries over.
            pBuffer.ReportingFinalResult = new Hashtable();

            // 28/08/2015 - reinizializzo sempre  il buffer
            pBuffer.DIUDataAsBuffer = "";

            // An empty phase takes the practice's current phase code, and that code is written
            // back into the buffer.
            if (pBuffer.Fase == "")
                pBuffer.Fase = mPratica.GetFase().CodFase;
            // PReport may list several report numbers, split on the first character of cSepCol.
            string[] myReports = pBuffer.PReport.Split(cSepCol.ToCharArray()[0]);
            foreach (string mPReport in myReports)
            {
                DORSARIOPraticaFase mFase = mPratica.GetFase(pBuffer.Fase);
                // A missing phase or report number is skipped silently.
                if (mFase != null)
                {
                    DORSARIOPraticaReport mReport = mFase.GetReport(Convert.ToInt32(mPReport));
                    if (mReport != null)
                    {
                        // Throwing here leaves the reports already run in ReportingFinalResult.
                        if (!mReport.ReportAbil) throw new DORSARIOApplicationException(GetType(), 2, "L'utente non risulta abilitato al report!");

                        // Recupero il contenuto della DIU (descrizione parametri di input per il report)
                        if (mReport.Tipologia == "P" || mReport.Tipologia == "E")
                        {
                            // DIU text is loaded only for types "P" and "E". Each entry is the
                            // report number, the generic descriptor and the DIU, joined by
                            // cSepBuffer.
                            string mDiu = new BudgetComune(_mPropertyBag, _logWriter).LoadBudgetData(pBuffer.Banca, pBuffer.CodPratica, mPReport, "0", pBuffer.IDAttivitaDIU, "", false, "VWADIU");
                            if (pBuffer.DIUDataAsBuffer.Length > 0) pBuffer.DIUDataAsBuffer += DORSARIOVariazione.cSepBuffer;
                            if (mDiu.Length > 0) pBuffer.DIUDataAsBuffer += mPReport + DORSARIOVariazione.cSepBuffer + pBuffer.GetDIUGenericDescriptor + DORSARIOVariazione.cSepBuffer + mDiu;
                        }

                        // Recupero la stringa di connessione del recuolto
                        string mDBStringReport = _mPropertyBag.GetSpecificKey(_mPropertyBag.VARIAZIONIDBSTRING, new NorbeNix.PBSKConnectionString(pBuffer.Banca, mReport.Tipo, null));
                        // Reports of type "N" use the client database string in place of the
                        // variation one.
                        if (mReport.Tipo == "N")
                            mDBStringReport = _mPropertyBag.GetSpecificKey(_mPropertyBag.CLIENTEDBSTRING, new NorbeNix.PBSKConnectionString(pBuffer.Banca, mReport.Tipo, null));
                        SortedList myParametri = null;
                        // Parameters are looked up by report number only when ParametriReportCtrl
                        // is set; a missing key gives null.
                        if (pBuffer.ParametriReportCtrl != "")
                            myParametri = (SortedList)pBuffer.BufferParametersAsList[mReport.PReport.ToString()];

                        mReport.Esegui(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(), mDBStringReport, pBuffer.PeriodoRif, false, true, pBuffer.UserInfo.WEBUserID, true, false, myParametri);

                        // modifica del 29/09/2014 :
                        // basta salvarsi il report, contiene al suo interno le informazioni che mi servono.
                        pBuffer.ReportingFinalResult[mPReport] = mReport;

                        // A web log file is created only when LOG_FOLDER is set.
                        if (_mPropertyBag[_mPropertyBag.LOG_FOLDER].ToString() != "") mReport.CreateFileLogWeb();
                    }
                }
            }
        }

        public void ListReports(DORSARIOBufferVar pBuffer)
        {
            DORSARIOPratica mPratica = new DORSARIOPratica(this, Convert.ToInt32(pBuffer.Banca), pBuffer.CodPratica, pBuffer.UserForAbil);
            // An empty phase lists every report of the practice; otherwise only that phase's
            // reports are listed.
            if (pBuffer.Fase == "") pBuffer.ListReports = mPratica.Reports;
            else pBuffer.ListReports = mPratica.GetFase(pBuffer.Fase).Reports;
        }
        public void ListParameters(DORSARIOBufferVar pBuffer)
        {
            DORSARIOPratica mPratica = new DORSARIOPratica(this, Convert.ToInt32(pBuffer.Banca), pBuffer.CodPratica);
            // Results are keyed by report number. The scope narrows from the whole practice, to
            // one phase, to one report, as Fase and PReport are filled.
            pBuffer.Parametri = new SortedList();
            if (pBuffer.Fase == "")
            {
                // Restituisco i parametri di tutti i report della pratica
                foreach (DictionaryEntry myEntry in mPratica.Reports)
                    pBuffer.Parametri[((DORSARIOPraticaReport)myEntry.Value).PReport] = ((DORSARIOPraticaReport)myEntry.Value).Parametri;
            }
            else
            {
                if (pBuffer.PReport == "")
                {
                    // Restituisco i paramentri di tutti i report della fase pBuffer.Fase
                    foreach (DictionaryEntry myEntry in mPratica.GetFase(pBuffer.Fase).Reports)
                        pBuffer.Parametri[((DORSARIOPraticaReport)myEntry.Value).PReport] = ((DORSARIOPraticaReport)myEntry.Value).Parametri;
                }
                else
                {
                    // Restituisco i parametri del report pBuffer.PReport della fase pBuffer.Fase
                    pBuffer.Parametri[mPratica.GetFase(pBuffer.Fase).GetReport(Convert.ToInt32(pBuffer.PReport)).PReport] = mPratica.GetFase(pBuffer.Fase).GetReport(Convert.ToInt32(pBuffer.PReport)).Parametri;
                }
            }
        }
        public void Stati(DORSARIOBufferVar pBuffer)
        {
            DORSARIOPratica mPratica = new DORSARIOPratica(this, Convert.ToInt32(pBuffer.Banca), pBuffer.CodPratica);
            // The practice state is always returned. Phase and report states are filled only when
            // Fase is not blank, and report states are stored as ints.
            pBuffer.StatoPratica = mPratica.Stato;
            if (pBuffer.Fase.Trim() != "")
            {
                pBuffer.ListStatoReport = new Hashtable();
                pBuffer.StatoFase = mPratica.GetFase(pBuffer.Fase).Stato;
                if (pBuffer.PReport.Trim() != "")
                    pBuffer.ListStatoReport[pBuffer.PReport] = Convert.ToInt32(mPratica.GetFase(pBuffer.Fase).GetReport(Convert.ToInt32(pBuffer.PReport)).Stato);
                else
                {
                    DORSARIOPraticaFase mFase = mPratica.GetFase(pBuffer.Fase);
                    foreach (DictionaryEntry e in mFase.Reports)
                        pBuffer.ListStatoReport[((DORSARIOPraticaReport)e.Value).PReport] = Convert.ToInt32(((DORSARIOPraticaReport)e.Value).Stato);
                }
            }
        }

        public void ListAllegati(DORSARIOBufferVar pBuffer)
        {
            DORSARIOPratica mPratica = new DORSARIOPratica(this, Convert.ToInt32(pBuffer.Banca), pBuffer.CodPratica);
            // Attachments come from the narrowest scope given: practice, phase, or one report of
            // the phase.
            if (pBuffer.Fase == "") pBuffer.Allegati = mPratica.Allegati;
            else if (pBuffer.PReport == "")
                pBuffer.Allegati = mPratica.GetFase(pBuffer.Fase).Allegati;
            else
                pBuffer.Allegati = mPratica.GetFase(pBuffer.Fase).GetReport(Convert.ToInt32(pBuffer.PReport)).Allegati;
        }
        // Dato lo stato della pratica determina se è congelata o meno
        public bool PraticaCongelata(DORSARIOVariazione.StatiPratica myStato)
        {
            // Esportata is the state MakeRUSU sets, so every exported practice counts as frozen
            // here.
            if (myStato == DORSARIOVariazione.StatiPratica.Scartata || myStato == DORSARIOVariazione.StatiPratica.Respinta ||
               myStato == DORSARIOVariazione.StatiPratica.Esportata || myStato == DORSARIOVariazione.StatiPratica.DaRespingere)
                return true;
            return false;
        }
    }
}
