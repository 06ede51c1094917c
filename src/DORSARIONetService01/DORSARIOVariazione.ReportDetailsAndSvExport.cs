/*
 * Saves a request's report parameters and attachments into work tables, finds the latest version
 * of a report template, and exports budget-variation requests to a fixed-format SV file. When the
 * sub-request flag is true, the save methods write to the tables named with the "SottoPratica"
 * suffix. EsportaPratiche loads the target periods from REARIP and stages the requested codes in
 * temp tables on two connections. It then builds the reaudv query and passes it to MakeSV or,
 * depending on an option, to MakeRUSU. MakeSV writes one line per nonzero period amount and marks
 * each finished request Esportata. _sqlTesto and _sqlNumero escape or normalise values that are
 * joined into SQL text.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using DORSARIO.WebBdgVar.Common;

namespace NorbeNix.DORSARIONetService01
    {
    /// <summary>
    /// Classi principali di gestione della Variazioni a budget
    /// </summary>
    public partial class DORSARIOVariazione : IDisposable
        {
        /// <summary>
        /// Memorizza parametri di una pratica
        /// </summary>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pDescriPratica"></param>
        /// <param name="pPReport"></param>
        /// <param name="pParametri"></param>
        /// <param name="pSalvaSottoPratica"></param>
        /// <returns></returns>
        private string _salvaPraticaParametri(string pBanca, string pCodPratica, string pDescriPratica,
            string pPReport, Hashtable pParametri, bool pSalvaSottoPratica)
            {
            // With pSalvaSottoPratica true, every insert below goes to the table name plus
            // "SottoPratica", such as VWAReportParametriSottoPratica and VWARepParNdgSottoPratica;
            // otherwise it goes to the base tables.
            string suffisso = "";
            if (pSalvaSottoPratica)
                suffisso = "SottoPratica";

            //--------------------
            // parametri pratica
            //--------------------
            string sSQL = @"SELECT * FROM VWDReportParametri WHERE P_REPORT=" + _sqlNumero(pPReport);
            using IDataReader drParametri = _mConnectDB.GetDataReader(sSQL);
            // Each definition row of the report leads to one outcome: the parameter is skipped,
            // its row is copied with the caller's value, or, for entity type "11", a list of NDG
            // rows is written plus a copied row with empty values. _sqlNumero makes a non-numeric
            // pPReport throw before the query runs.
            while (drParametri.Read())
                {
                // The name is trimmed, and every lookup into pParametri uses this trimmed name, so
                // the caller's keys must match it without surrounding spaces.
                string parametro = drParametri["PARAMETRO"].ToString().Trim();
                string vl_parametro = "";
                string vl_descri = "";

                // When pParametri is given, a parameter the caller did not supply is skipped
                // entirely. The exception is RDBVBNUMPRATICA, which is still stored with the
                // request code and description as its value. When pParametri is null this branch
                // is not taken, so every parameter, RDBVBNUMPRATICA included, is stored with empty
                // values.
                if (pParametri != null)
                    if (!pParametri.ContainsKey(drParametri["PARAMETRO"].ToString().Trim()))
                        {
                        // The name match is case-insensitive: "rdbvbnumpratica" takes this path as
                        // well.
                        if (drParametri["PARAMETRO"].ToString().Trim().ToUpper() == "RDBVBNUMPRATICA")
                            {
                            vl_parametro = pCodPratica;
                            vl_descri = pDescriPratica;

                            // The INSERT ... SELECT copies this one parameter's definition columns
                            // from VWDReportParametri and adds the bank, the request code and the
                            // value pair; {0} is the sub-request suffix.
                            sSQL = string.Format(@"INSERT INTO VWAReportParametri{0} (BANCA,COD_PRATICA,P_REPORT,PARAMETRO,DESCRIZIONE,TIPO_ENTITA,"
                                + "COD_ENTITA,PUNTO_DI_VISTA,LIVELLO,VALORI_AMMESSI,VAL_DEFAULT,CELLA,TIPO,LUNGHEZZA,VAL_PARAMETRO,VAL_DESCRI) "
                                + "SELECT @BANCA AS BANCA,@COD_PRATICA AS COD_PRATICA,P_REPORT,PARAMETRO,DESCRIZIONE,TIPO_ENTITA,COD_ENTITA,"
                                + "PUNTO_DI_VISTA,LIVELLO,VALORI_AMMESSI,VAL_DEFAULT,CELLA,TIPO,LUNGHEZZA,@VAL_PARAMETRO AS VAL_PARAMETRO,"
                                + "@VAL_DESCRI AS VAL_DESCRI FROM VWDReportParametri WHERE P_REPORT=@P_REPORT AND PARAMETRO=@PARAMETRO", suffisso);
                            _mConnectDB.ExecuteSql(sSQL, new SqlParameter[] { 
                                new SqlParameter("@BANCA", pBanca ?? ""), new SqlParameter("@COD_PRATICA", pCodPratica ?? ""),
                                new SqlParameter("@P_REPORT", pPReport ?? ""), new SqlParameter("@PARAMETRO", parametro),
                                new SqlParameter("@VAL_PARAMETRO", vl_parametro ?? ""), new SqlParameter("@VAL_DESCRI", vl_descri ?? "") });
                            }
                        // The continue keeps the general path below from storing the parameter a
                        // second time, so RDBVBNUMPRATICA is written once and an unsupplied
                        // parameter not at all.
                        continue;
                        }

                // TIPO_ENTITA is compared as trimmed text: "11" selects the NDG list path, and any
                // other value selects the single-value path.
                if (drParametri["TIPO_ENTITA"].ToString().Trim() != "11")
                    {
                        if (pParametri == null)
                            {
                            vl_parametro = "";
                            vl_descri = "";
                            }
                        else
                            {
                            // The lookup uses the name as read, as the ContainsKey check above does.
                            string valori = pParametri[parametro].ToString();
                            // Caller values are packed as value, char 2, description, and only the
                            // first two pieces are used. For example, "A1" + char 2 + "Desc" gives
                            // VAL_PARAMETRO "A1" and VAL_DESCRI "Desc".
                            string[] aValori = valori.Split(Convert.ToChar(2));
                            vl_parametro = aValori[0];
                            vl_descri = aValori[1];
                            }

                        sSQL = string.Format(@"INSERT INTO VWAReportParametri{0} (BANCA,COD_PRATICA,P_REPORT,PARAMETRO,DESCRIZIONE,TIPO_ENTITA," 
                            + "COD_ENTITA,PUNTO_DI_VISTA,LIVELLO,VALORI_AMMESSI,VAL_DEFAULT,CELLA,TIPO,LUNGHEZZA,VAL_PARAMETRO,VAL_DESCRI) " 
                            + "SELECT @BANCA AS BANCA,@COD_PRATICA AS COD_PRATICA,P_REPORT,PARAMETRO,DESCRIZIONE,TIPO_ENTITA,COD_ENTITA,"
                            + "PUNTO_DI_VISTA,LIVELLO,VALORI_AMMESSI,VAL_DEFAULT,CELLA,TIPO,LUNGHEZZA,@VAL_PARAMETRO AS VAL_PARAMETRO,"
                            + "@VAL_DESCRI AS VAL_DESCRI FROM VWDReportParametri WHERE P_REPORT=@P_REPORT AND PARAMETRO=@PARAMETRO", suffisso);
                        _mConnectDB.ExecuteSql(sSQL, new SqlParameter[] { 
                            new SqlParameter("@BANCA", pBanca ?? ""), new SqlParameter("@COD_PRATICA", pCodPratica ?? ""),
                            new SqlParameter("@P_REPORT", pPReport ?? ""), new SqlParameter("@PARAMETRO", parametro),
                            new SqlParameter("@VAL_PARAMETRO", vl_parametro), new SqlParameter("@VAL_DESCRI", vl_descri) });
                        }
                else
                    {
                    // For entity type "11" the value is a list: entries are separated by char 1,
                    // and each entry is NDG, char 2, intestazione. For example, "N1" + char 2 +
                    // "X" + char 1 + "N2" + char 2 + "Y" yields two VWARepParNdg rows, with
                    // PROGRESSIVO 1 and 2.
                    vl_descri = "";
                    if (pParametri == null)
                        vl_parametro = "";
                    else
                        {
                        // The raw list string is only split here; the parameter row below does not
                        // store it.
                        vl_parametro = pParametri[parametro].ToString();
                        string[] aNdg = vl_parametro.Split(Convert.ToChar(1));
                        // PROGRESSIVO is the entry's 1-based position in the caller's string,
                        // written into the SQL as a literal, so the order of the entries decides
                        // the numbering.
                        for (int i = 0; i < aNdg.Length; i++)
                            {
                            // Piece 0 becomes NDG and piece 1 becomes INTESTAZIONE; any further
                            // pieces are ignored.
                            string[] aValori = aNdg[i].Split(Convert.ToChar(2));
                            sSQL = @"INSERT INTO VWARepParNdg" + suffisso + " (BANCA,COD_PRATICA,P_REPORT,PARAMETRO,PROGRESSIVO,NDG,INTESTAZIONE) "
                                + "VALUES (@BANCA,@COD_PRATICA,@P_REPORT,@PARAMETRO,"
                                + (i + 1).ToString() + ",@NDG,@INTESTAZIONE)";
                            _mConnectDB.ExecuteSql(sSQL, new SqlParameter[] { 
                                new SqlParameter("@BANCA", pBanca ?? ""), new SqlParameter("@COD_PRATICA", pCodPratica ?? ""),
                                new SqlParameter("@P_REPORT", pPReport ?? ""), new SqlParameter("@PARAMETRO", parametro),
                                new SqlParameter("@NDG", aValori[0]), new SqlParameter("@INTESTAZIONE", aValori[1]) });
                            }
                        }

                    // For type "11" the parameter row itself is still written, with empty
                    // VAL_PARAMETRO and VAL_DESCRI literals; the values exist only in the NDG
                    // table.
                    sSQL = string.Format(@"INSERT INTO VWAReportParametri{0} (BANCA,COD_PRATICA,P_REPORT,PARAMETRO,DESCRIZIONE,TIPO_ENTITA,"
                        + "COD_ENTITA,PUNTO_DI_VISTA,LIVELLO,VALORI_AMMESSI,VAL_DEFAULT,CELLA,TIPO,LUNGHEZZA,VAL_PARAMETRO,VAL_DESCRI) "
                        + "SELECT @BANCA AS BANCA,@COD_PRATICA AS COD_PRATICA,P_REPORT,PARAMETRO,DESCRIZIONE,TIPO_ENTITA,COD_ENTITA,"
                        + "PUNTO_DI_VISTA,LIVELLO,VALORI_AMMESSI,VAL_DEFAULT,CELLA,TIPO,LUNGHEZZA,'' AS VAL_PARAMETRO,"
                        + "'' AS VAL_DESCRI FROM VWDReportParametri WHERE P_REPORT=@P_REPORT AND PARAMETRO=@PARAMETRO", suffisso);
                    _mConnectDB.ExecuteSql(sSQL, new SqlParameter[] { 
                        new SqlParameter("@BANCA", pBanca ?? ""), new SqlParameter("@COD_PRATICA", pCodPratica ?? ""),
                        new SqlParameter("@P_REPORT", pPReport ?? ""), new SqlParameter("@PARAMETRO", parametro) });
                    }
                }
            // On an exception from an insert, the using declaration closes the reader.
            drParametri.Close();
            drParametri.Dispose();
            // An empty string is the only return value; no exception is caught here, unlike in
            // _salvaPraticaAllegati.
            return "";
            }

        /// <summary>
        /// Memorizza gli allegati archiviati per quella pratica
        /// </summary>
        /// <param name="pBanca"></param>
        /// <param name="pCodPratica"></param>
        /// <param name="pTipologia"></param>
        /// <param name="pPTipologia"></param>
        /// <param name="pKeyFrom"></param>
        /// <param name="pSalvaSottoPratica"></param>
        /// <returns></returns>
        private string _salvaPraticaAllegati(string pBanca, string pCodPratica, string pTipologia, string pPTipologia, 
            string pKeyFrom, bool pSalvaSottoPratica)
            {
            // The same suffix rule applies as for parameters: VWAAllegatiSottoPratica receives the
            // rows when pSalvaSottoPratica is true.
            string suffisso = "";
            if (pSalvaSottoPratica)
                suffisso = "SottoPratica";

            //Recupero il codice installazione
            string sInstallazione = _mPropertyBag[_mPropertyBag.INSTALLAZIONE].ToString();

            //Prendo la lista degli allegati
            string newTipologia = pTipologia;
            // Tipologia "P" is looked up among the attachment forms as "M", but the stored
            // TIPOLOGIA column keeps the caller's value. For example, "P" is passed in, "M" is
            // searched for, and "P" is stored.
            if (pTipologia == "P")
                {
                newTipologia = "M";
                }            

            string sSql = "";
            // Both branches copy into VWAAllegati{suffix} every attachment that belongs to the
            // form with type newTipologia and key pKeyFrom and that is linked either to the
            // caller's bank or to the installation code. Only the V12 branch also writes a link
            // row into VWXAllegatiRaccordo.
            if (V12CommonHelper._IsV12Context)
                {
                try
                    {
                    // In this branch the values are joined into the SQL text: text goes through
                    // _sqlTesto and numbers through _sqlNumero. A non-numeric bank or key
                    // therefore throws inside the try and comes back as an error message.
                    // sInstallazione is inserted as read from the property bag.
                    sSql = "INSERT INTO VWAAllegati" + suffisso + " (BANCA,COD_PRATICA,TIPOLOGIA,COD_TIPOLOGIA,PATH,DESCRIZIONE,"
                        + "FLAG_UTENTE) "
                        + "SELECT '" + _sqlTesto(pBanca) + "' AS BANCA,'" + _sqlTesto(pCodPratica) + "' AS COD_PRATICA,'"
                        + _sqlTesto(pTipologia) + "' AS TIPOLOGIA,'" + _sqlTesto(pPTipologia) + "' AS COD_TIPOLOGIA,PATH,DESCRIZIONE,'N' AS FLAG_UTENTE "
                        + "FROM VWDAllegati INNER JOIN VWDFRMAllegati "
                        + "ON VWDAllegati.P_ALLEGATO=VWDFRMAllegati.P_ALLEGATO "
                        + "INNER JOIN VWDAllegatiBanche "
                        + "ON VWDAllegati.P_ALLEGATO=VWDAllegatiBanche.P_ALLEGATO "

                        + "WHERE (VWDAllegatiBanche.BANCA=" + _sqlNumero(pBanca) + " OR VWDAllegatiBanche.BANCA=" + sInstallazione + ") "
                        + "AND VWDFRMAllegati.TIPOLOGIA='" + _sqlTesto(newTipologia) + "' AND VWDFRMAllegati.P_TIPOLOGIA="
                        + _sqlNumero(pKeyFrom);
                    // Appending SELECT SCOPE_IDENTITY() to the same batch returns the identity
                    // created by the INSERT. It is NULL when the SELECT found no attachments, and
                    // the method then returns "" without linking. When several rows were inserted,
                    // it is the identity of the last one.
                    object scopeID = _mConnectDB.GetSingleValue(sSql + "; SELECT SCOPE_IDENTITY();");

                    int lastIDAllegato = 0;
                    // If nothing was copied there is nothing to link, and this counts as success.
                    if (scopeID == null || scopeID == DBNull.Value) return "";
                    lastIDAllegato = Convert.ToInt32(scopeID);

                    // recupero il raccordo con gli allegati storicizzati                    
                    int allegatoWdID = Convert.ToInt32(_mConnectDB.GetSingleValue(string.Format("SELECT P_ALLEGATO FROM VWDFRMAllegati"
                        + " WHERE TIPOLOGIA='{0}' AND P_TIPOLOGIA={1}", _sqlTesto(newTipologia), _sqlNumero(pKeyFrom))));

                    // The link chain runs as follows. The form's P_ALLEGATO is mapped through its
                    // WD-type raccordo row to a catalogue ID. A new WA-type raccordo row then ties
                    // that same catalogue ID to the attachment just inserted.
                    int allegatoCatalogoID = Convert.ToInt32(_mConnectDB.GetSingleValue(string.Format("SELECT P_ALLEGATO_CATALOGO FROM"
                        + " VWXAllegatiRaccordo WHERE TIPOLOGIA_P_ALLEGATO='{0}' AND P_ALLEGATO={1}", 
                        DORSARIO.WebBudget.Common.CommonDomainValues.Allegato.TipologiaRaccordoPAllegato.PAllegato_WD, allegatoWdID)));                        

                    // The VALUES list is positional (catalogue ID, raccordo type, attachment ID),
                    // so it relies on the column order of VWXAllegatiRaccordo.
                    _mConnectDB.ExecuteSql(string.Format("INSERT INTO VWXAllegatiRaccordo VALUES({0}, '{1}', {2})", 
                            allegatoCatalogoID, DORSARIO.WebBudget.Common.CommonDomainValues.Allegato.TipologiaRaccordoPAllegato.PAllegato_WA, lastIDAllegato));
                    return "";
                    }
                catch(Exception ex)
                    {
                    // Failures come back as a message starting "Errore imprevisto in inserimento
                    // allegati:" rather than as an exception. An empty string means success or
                    // nothing to link.
                    return "Errore imprevisto in inserimento allegati: " + ex.Message;
                    }
                }
            else
                {
                // This branch passes the values as SQL parameters and writes no raccordo row; only
                // the installation code is joined into the text.
                sSql = "INSERT INTO VWAAllegati" + suffisso + " (BANCA,COD_PRATICA,TIPOLOGIA,COD_TIPOLOGIA,PATH,DESCRIZIONE,"
                    + "FLAG_UTENTE) "
                    + "SELECT @BANCA AS BANCA,@COD_PRATICA AS COD_PRATICA,"
                    + "@TIPOLOGIA AS TIPOLOGIA,@COD_TIPOLOGIA AS COD_TIPOLOGIA,PATH,DESCRIZIONE,'N' AS FLAG_UTENTE "
                    + "FROM VWDAllegati INNER JOIN VWDFRMAllegati "
                    + "ON VWDAllegati.P_ALLEGATO=VWDFRMAllegati.P_ALLEGATO "
                    + "INNER JOIN VWDAllegatiBanche "
                    + "ON VWDAllegati.P_ALLEGATO=VWDAllegatiBanche.P_ALLEGATO "

                    + "WHERE (VWDAllegatiBanche.BANCA=@BANCA OR VWDAllegatiBanche.BANCA=" + sInstallazione + ") "
                    + "AND VWDFRMAllegati.TIPOLOGIA=@NEW_TIPOLOGIA AND VWDFRMAllegati.P_TIPOLOGIA=@P_TIPOLOGIA";
                try
                {
                _mConnectDB.ExecuteSql(sSql, new SqlParameter[] {
                    new SqlParameter("@BANCA", pBanca ?? ""), new SqlParameter("@COD_PRATICA", pCodPratica ?? ""),
                    new SqlParameter("@TIPOLOGIA", pTipologia ?? ""), new SqlParameter("@COD_TIPOLOGIA", pPTipologia ?? ""),
                    new SqlParameter("@NEW_TIPOLOGIA", newTipologia ?? ""), new SqlParameter("@P_TIPOLOGIA", pKeyFrom ?? "") });
                return "";
                }
                catch(Exception exc)
                    {
                    return "Errore imprevisto in inserimento allegati: " + exc.Message;
                    }
                }
            }

        /// <summary>
        /// Overload in which the form key equals pPTipologia: the same value is stored as
        /// COD_TIPOLOGIA and used to find the attachment form.
        /// </summary>
        private string _salvaPraticaAllegati(string pBanca, string pCodPratica, string pTipologia, 
            string pPTipologia, bool pSalvaSottoPratica)
            {
            return _salvaPraticaAllegati(pBanca,pCodPratica,
                pTipologia,pPTipologia,pPTipologia,
                pSalvaSottoPratica);
            }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; null becomes
        /// "". For example, "l'a" becomes "l''a".
        /// </summary>
        private static string _sqlTesto(string pValore)
            {
            return pValore == null ? "" : pValore.Replace("'", "''");
            }

        /// <summary>
        /// Checks that the value is a 64-bit integer and returns its canonical text, so only digits
        /// and an optional sign reach the SQL. For example, " 042 " gives "42" and "-7" stays "-7".
        /// "12a" throws FormatException, null throws ArgumentNullException, and values outside the
        /// long range throw OverflowException.
        /// </summary>
        private static string _sqlNumero(string pValore)
            {
            return long.Parse(pValore, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }

        /// <summary>
        /// Ricerca l'ultima versione di un documento (report o calcolo) nella banca chiamante
        /// </summary>
        /// <param name="TipoReport"></param>
        /// <param name="NomeReport"></param>
        /// <returns></returns>
        private string _findLastReportVersion(string TipoReport, string NomeReport)
            {
            // In a V12 context the lookup is handed to WebBdgVarHelper against the web budget
            // database definition; otherwise the version comes from the files on disk.
            if (V12CommonHelper._IsV12Context)
                {
                return WebBdgVarHelper.GetLastReportVersion(V12BaseHelper.GetDBWebBudgetDefinition(), TipoReport, NomeReport);
                }
            else
                {

                //Determino l'ultima versione del report    
                string LastVersion = "";
                // File names follow NomeReport.re{TipoReport}.v### with a three-digit version. For
                // example, NomeReport "Conto" with TipoReport "p" gives "Conto.rep.v000",
                // "Conto.rep.v001", and so on.
                string sPatternFileName = NomeReport + ".re" + TipoReport + ".v@@@";
                //Pattern lo metto così, visto che dobbiamo assumere ovunque 3 cifre
                string sPathConf = _mPropertyBag[_mPropertyBag.FSSERVICESPATH].ToString()
                        + @"Template\";                      
                // Versions 000, 001 and onward are probed in the Template folder until the first
                // missing file, so the result is the last version before the first gap. With v000
                // and v001 present and v002 absent the result is "001"; with v000 absent it is "",
                // even if later versions exist. FSSERVICESPATH is joined by plain concatenation,
                // so it must end with a separator.
                int x = 0;
                //Leggo la directory              
                while (File.Exists(sPathConf + sPatternFileName.Replace("@@@",x.ToString().PadLeft(3, '0'))))
                    {
                    LastVersion = sPatternFileName.Replace("@@@",x.ToString().PadLeft(3, '0'));
                    x++;
                    }
                //Estraggo dal nome del file l'ultima versione
                if (LastVersion != "")
                    LastVersion = LastVersion.Substring(LastVersion.Length - 3, 3);

                // The result is the three-digit version text, or "" when no file was found.
                return LastVersion;
            }
        }
        #region Esportazione delle variazioni a budget
        /// <summary>
        /// Esporta le pratiche in formato SV su file
        /// </summary>
        /// <param name="pFileName"></param>
        /// <param name="pBanca"></param>
        /// <param name="pPratiche"></param>
        /// <param name="pUser"></param>
        /// <param name="pScartate">Restituisce l'elenco delle pratiche scartate</param>
        /// <returns></returns>
        public int EsportaPratiche(string pFileName, string pBanca, string[] pPratiche, string pUser, out List<string[]> pScartate)
            {
            //Recupero la data di inizio 
            DateTime dataInizio = System.DateTime.Now;

            WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Info,
                "Esportazione pratiche massiva", 0, 1, "Inizio esportazione"), 0);
            pScartate = new List<string[]>();

            // The returned name is used below as the reaudv column that is matched against the
            // request code. An empty name ends the export with an exception before any connection
            // is opened.
            string sCampoPratica = GetCampoDbPratica(pBanca);
            if (sCampoPratica == "")
                {
                string msg1 = "Nessun campo DB associato al codice pratica (tabella READIML), impossibile esportare";
                WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Esportazione pratica", 0, 1, msg1), 0);
                throw new DORSARIOApplicationException(GetType(), 1, msg1);
                }
            // With the sub-request module active, a column for the sub-request code is also
            // required; the same message is logged and thrown when it is missing.
            bool bModuleSottopraticaActive = ModuleSottoPraticaActive();
            string sCampoSottoPratica = "";
            if (bModuleSottopraticaActive)
                {
                sCampoSottoPratica = GetCampoDbSottoPratica();
                if (sCampoSottoPratica == "")
                    {
                    string msg1 = "Nessun campo DB associato al codice pratica (tabella READIML), impossibile esportare";
                    WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, 
                        "Esportazione pratica", 0, 1, msg1), 0);
                    throw new DORSARIOApplicationException(GetType(), 1, msg1);
                    }
                }
            //Le variazioni vanno esportate verso una serie di periodi indicati nella tabella REARIP dove il campo NOME_COLONNA è valorizzato
            int totEsportate = 0;
            using (DORSARIODataManager.DORSARIOConnection myDbVar = new DORSARIODataManager.DORSARIOConnection(
                _mPropertyBag.GetSpecificKey(_mPropertyBag.VARIAZIONIDBSTRING,
                new PBSKConnectionString(pBanca, "U", null)),
                int.Parse(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()),
                _mPropertyBag[_mPropertyBag.LOG_SQL_PATH].ToString())
                )
                {
                // Maps each PERIODO_RIF to its NOME_COLONNA, the reaudv column that holds that
                // period's amount. The rows are read for the installation code as BANCA, not for
                // pBanca. A repeated PERIODO_RIF makes Add throw, and the Hashtable does not keep
                // the ORDER BY order, so MakeSV visits the periods in hash order.
                Hashtable ltPeriodi = new Hashtable();
                using (IDataReader dr = myDbVar.GetDataReader(string.Format("SELECT PERIODO_RIF,NOME_COLONNA FROM REARIP" 
                    + " WHERE BANCA={0} AND ID_APPLICAZIONE='U' AND ISNULL(PERIODO_RIF,'')>''" 
                    + " ORDER BY PERIODO_RIF", _mPropertyBag[_mPropertyBag.INSTALLAZIONE].ToString())))
                    {
                    while (dr.Read()) ltPeriodi.Add(dr.GetString(0).Trim(), dr.GetString(1).Trim());
                    dr.Close();
                    }

                // With no periods no line could be written, so the export stops here with an
                // exception.
                if (ltPeriodi.Count == 0)
                    {
                    string msg1 = "Nessun periodo da esportare";
                    WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, 
                        "Esportazione pratica", 0, 1, msg1), 0);
                    throw new DORSARIOApplicationException(GetType(), 1, msg1);
                    }
                //Riutilizzo la stessa connessione, utilizzata per la trascodifica stessa in una serie di operazioni massive
                myDbVar.ForceSameConnection = true;
                string campoCodPratica = sCampoPratica;
                //Preparo i codici pratica da estrarre
                string TempPratica = "#tempprtcmpl";                    

                // ForceSameConnection is set on both connections before their temp tables are
                // created, because a #table is visible only to the session that created it.
                // #tempprt lives on the original database connection and #tempprtcmpl on the
                // variations one.
                using (DORSARIODataManager.DORSARIOConnection myDbVarOriginal = new DORSARIODataManager.DORSARIOConnection(_mConnectDB.CurrentDefinition))
                    {
                    string TempPraticaApp = "#tempprt";
                    myDbVarOriginal.ForceSameConnection = true;
                    // COD_PRATICA takes the connection's SQLServerCollate so that the temp column
                    // compares with the vwaprt columns under a single collation.
                    myDbVarOriginal.ExecuteSql("CREATE TABLE " + TempPraticaApp + "(BANCA INT, COD_PRATICA VARCHAR(10) COLLATE " + myDbVarOriginal.SQLServerCollate + ")");

                    //Creazione tabella e salvataggio codici pratica
                    using (DORSARIODataManager.DORSARIOBulkCopy b = new DORSARIODataManager.DORSARIOBulkCopy(myDbVarOriginal, TempPraticaApp, 100000, myDbVarOriginal.ForceSameConnection))
                        {
                        b.BulkCopyTimeout = 0;
                        // Writes one staging row per requested code, all tagged with pBanca. A
                        // code listed twice gives two rows and therefore duplicate join results.
                        foreach (string s in pPratiche) b.AddRow(b.NewRow(pBanca, s));
                        b.Close();
                        }

                    //-------------------------------
                    //Identifichiamo le pratiche …
                    //-------------------------------
                    string sDefSottoPratica = "", sSelSottoPratica = "";
                    // With the module active, the query also selects the export date, the
                    // sub-request number and the sub-request state, in the same order as the
                    // #tempprtcmpl columns defined below.
                    if (bModuleSottopraticaActive)
                        {
                        sDefSottoPratica = ", SOTTOPRATICA INT, STATO_SOTTOPRATICA CHAR(1) COLLATE " + myDbVar.SQLServerCollate;
                        sSelSottoPratica = ", b.data_esportazione_pratica, b.sottopratica, b.stato_sottopratica";
                        }

                    // Base query shared by the rejected list and the copy into #tempprtcmpl; only
                    // the WHERE clause appended to it differs.
                    string sSQL = string.Format("select b.banca, b.cod_pratica, b.stato_pratica, b.num_budget{0} from {1} a" + Environment.NewLine
                        + "inner join vwaprt b on" + Environment.NewLine
                        + "a.banca=b.banca and" + Environment.NewLine
                        + "a.cod_pratica= b.cod_pratica" + Environment.NewLine, sSelSottoPratica, TempPraticaApp);
                    // Only requests in states DaEsportare and Esportata are exported. Every other
                    // listed request that exists in vwaprt is reported as rejected. Codes not found
                    // in vwaprt appear in neither list.
                    string sStati = "'" + (int)StatiPratica.DaEsportare + "', '" + (int)StatiPratica.Esportata + "'";
                    string sWherePratiche = string.Format("where b.stato_pratica in ({0})", sStati);
                    string sWhereScartate = string.Format("where b.stato_pratica not in ({0})", sStati);

                    //Recupera anche la lista delle pratiche scartate (non esportabili)
                    using (IDataReader dr = myDbVarOriginal.GetDataReader(sSQL + sWhereScartate))
                        {
                        // Each rejected entry is {BANCA, COD_PRATICA, STATO_PRATICA} as text.
                        while (dr.Read())
                            pScartate.Add(new string[] { dr["BANCA"].ToString(), dr["COD_PRATICA"].ToString(), dr["STATO_PRATICA"].ToString() });
                        dr.Close();
                        }

                    //Identifico la tabella delle pratiche da esportare
                    myDbVar.ExecuteSql(string.Format("CREATE TABLE " + TempPratica + @"(BANCA INT, COD_PRATICA VARCHAR(10) COLLATE {0}"
                        + @", STATO_PRATICA CHAR(1) COLLATE {0}"
                        + @", NUM_BUDGET VARCHAR(255) COLLATE {0}"
                        + @", DATA_ESPORTAZIONE_PRATICA CHAR(8) COLLATE {0}{1})",
                        myDbVar.SQLServerCollate, sDefSottoPratica));

                    // The exportable requests are moved across databases by bulk copy, because the
                    // variations connection cannot read #tempprt on the original connection.
                    using (DORSARIODataManager.DORSARIOBulkCopy b = new DORSARIODataManager.DORSARIOBulkCopy(
                        myDbVar, TempPratica, 100000, myDbVar.ForceSameConnection))
                        {
                        b.BulkCopyTimeout = 0;
                        b.CopyFromTable(myDbVarOriginal, sSQL + sWherePratiche, false, DORSARIODataManager.DORSARIOBulkCopy.RestoreIndex.RestoreIndicesAndTriggers);
                        b.Close();
                        }

                    //Leggo il SV
                    string sSV2 = "";
                    // The sub-request number is selected so that MakeSV can read SOTTOPRATICA from
                    // every row.
                    if (bModuleSottopraticaActive) sSV2 = ", b.sottopratica";
                    // The count of the requests to export and the rejected count are embedded as
                    // constants in every row, because MakeSV reads them from the first row and adds
                    // them up to the count of requests listed.
                    string sSV = string.Format(@"select {2} as TotPratiche, {3} as PraticheScartate, b.stato_pratica{4}, a.* from reaudv a " + Environment.NewLine
                        + "inner join {0} b on" + Environment.NewLine
                        + "a.banca=b.banca and" + Environment.NewLine
                        + "a.{1}=b.cod_pratica " + Environment.NewLine
                        + "where " + Environment.NewLine
                        + "a.num_budget in (select items from DORSARIOSplitNumBudget(b.num_budget, ',')) ",
                        TempPratica, campoCodPratica, pPratiche.Length - pScartate.Count, pScartate.Count, sSV2);
                    if (bModuleSottopraticaActive)
                        {
                        // A sub-request in state DaEsportare that already has an export date is
                        // excluded, unless its reaudv sub-request column equals '1'.
                        string sSV3 = string.Format("and " + Environment.NewLine
                            + "(" + Environment.NewLine
                            + "Not (b.sottopratica<>0 and b.stato_sottopratica='{0}' and isnull(b.data_esportazione_pratica, '') <> '') or" + Environment.NewLine
                            + "(b.sottopratica<>0 and b.stato_sottopratica='{0}' and isnull(data_esportazione_pratica, '') <> '' and a.{1}='1')" + Environment.NewLine
                            + ")", (int)StatiSottoPratica.DaEsportare, sCampoSottoPratica);
                        // Example: a row with sottopratica 3, state DaEsportare and an export date
                        // is kept only when its sub-request column in reaudv is '1'. Rows with
                        // sottopratica 0 are always kept.
                        sSV = sSV + Environment.NewLine + sSV3;
                        }
                    // MakeSV closes a request when the code column changes from one row to the
                    // next, so ordering by bank and code keeps each request's rows together.
                    sSV = sSV + @"order by a.banca, a." + campoCodPratica;

                    //Lancio il MakeSV
                    WOption o = new WOption(_mPropertyBag);

                    // StreamWriter creates or overwrites pFileName, and the using block closes it
                    // even when MakeSV or MakeRUSU throws.
                    using (System.IO.StreamWriter sw = new StreamWriter(pFileName))
                        {
                        // The USA_TRK_SU option defaults to "S". Only an explicit "N" uses MakeSV;
                        // any other value uses MakeRUSU, which also gets a connection to the
                        // consuntivi database for pBanca.
                        if (o.GetOption(o.TIPO_SYSTEM, o.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "USA_TRK_SU", "S") == "N")                                       
                            totEsportate = MakeSV(sw, myDbVar, ltPeriodi, sSV, campoCodPratica, sCampoSottoPratica, bModuleSottopraticaActive, pUser);
                        else
                            {
                            using (DORSARIODataManager.DORSARIOConnection myDbConsuntivi = new DORSARIODataManager.DORSARIOConnection(
                                _mPropertyBag.GetSpecificKey(_mPropertyBag.CONSUNTIVIDBSTRING,
                                new PBSKConnectionString(pBanca.ToString(), "U", null)),
                                int.Parse(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()),
                                _mPropertyBag[_mPropertyBag.LOG_SQL_PATH].ToString()))
                                {
                                totEsportate = MakeRUSU(sw, myDbVar, myDbConsuntivi, ltPeriodi, sSV, campoCodPratica, sCampoSottoPratica, bModuleSottopraticaActive, pUser);
                                }
                            }
                        }
                    }
                }
            // The final log carries the milliseconds elapsed since dataInizio and both counts; it
            // is reached only when nothing above threw.
            WriteLog(new DORSARIOLogger.DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.Info,
            "Esportazione pratiche massiva", 0, 1, System.DateTime.Now.Subtract(dataInizio).TotalMilliseconds,
            "Terminata correttamente. Pratiche esportate: " + totEsportate.ToString() + " Pratiche scartate: " + pScartate.Count.ToString()), 0);
            // Returns the count reported by MakeSV or MakeRUSU; rejected requests are reported
            // only through pScartate.
            return totEsportate;
            }

        /// <summary>
        /// Formattazione delle righe con le opzioni di esportazione, in sequenza vengono interrogati
        /// i flag di configurazione, CAMPO_N1, CAMPO_N2, COD_DIVISA, COD_UO, CONTO, GESTORE, NUM_BUDGET, PTF_CLIENTE,
        /// PTF_CLIENTE_OLD, SEGMENTO,TIPO_OPERAZIONE, CANALE e infine CAMPO_R1 e CAMPO_R2 se le colonne esistono
        /// </summary>
        /// <param name="pSwfr"></param>
        /// <param name="pDbVar"></param>
        /// <param name="pListaPeriodi"></param>
        /// <param name="pSelectSV"></param>
        /// <param name="pCampoCodPratica"></param>
        /// <param name="pCampoSottoPratica"></param>
        /// <returns></returns>
        public int MakeSV(System.IO.StreamWriter pSwfr, DORSARIODataManager.DORSARIOConnection pDbVar, Hashtable pListaPeriodi, string pSelectSV,
            string pCampoCodPratica, string pCampoSottoPratica, bool pModuleSottopraticaActive, string pUser)
            {
            // nProgressivo counts the requests closed so far and is the return value.
            int nProgressivo = 0;
            // The CAMPO_R1/CAMPO_R2, CANALE and PRODOTTO_COMM columns are read only when REAUDV
            // has them; otherwise their zero defaults are written.
            bool trk_v2 = pDbVar.ExistColumn("REAUDV", "CAMPO_R1");
            bool trk_v2_1 = pDbVar.ExistColumn("REAUDV", "CANALE");
            bool trk_v2_2 = pDbVar.ExistColumn("REAUDV", "PRODOTTO_COMM");

            WOption opt = new WOption(_mPropertyBag);
            // colonneNoExport is passed to _ExportUseField for each optional column; a column it
            // rejects keeps its zero default in the record.
            string colonneNoExport = opt.GetOption(opt.TIPO_SYSTEM, opt.ENTITA_SYSTEM, opt.VAR_COLONNE_NO_EXPORT, opt.VAR_COLONNE_NO_EXPORT, "");

            ExportPraticheEventArgs ultimaPratica = null;
            // A single TrkSV_DF record of type "SV" is reused for all lines. Its header fields are
            // refilled at the first nonzero period of each row and stay the same for that row's
            // other periods.
            DORSARIOPratica.TrkSV_DF trk = new DORSARIOPratica.TrkSV_DF();
            trk.TRK = "SV";
            trk.Buffer = "";

            // The enumerator over the period map is reset for each row.
            IDictionaryEnumerator myPeriodi = pListaPeriodi.GetEnumerator();
            //Serve apposta per leggere i dati di ogni riga in sequenza
            using (IDataReader sv = pDbVar.GetDataReader(pSelectSV))
                {
                int? totPratiche = null;
                while (sv.Read())
                    {
                    // totPratiche is read once, from the first row, since the two constants are
                    // the same in every row.
                    if (totPratiche == null) totPratiche = sv.GetInt32(sv.GetOrdinal("TotPratiche")) + sv.GetInt32(sv.GetOrdinal("PraticheScartate"));

                    // A new code means the previous request's rows are done. That request is
                    // marked Esportata, counted and reported through ExportPratiche, in that
                    // order, before this row is processed. Requests with no reaudv rows never
                    // appear here, so they are neither marked nor counted.
                    if (ultimaPratica!=null && sv.GetString(sv.GetOrdinal(pCampoCodPratica)) != ultimaPratica.CodPratica)
                        {
                        //Cambio pratica, aggiorno stato su database
                        AggiornaStatoPratica(ultimaPratica.Banca.ToString(), ultimaPratica.CodPratica, StatiPratica.Esportata, pUser);
                        nProgressivo++;
                        //Devo salvare l'ultimo stato pratica per restituirlo al chiamante sull'evento singolo di esportazione pratica
                        if (ExportPratiche != null) ExportPratiche(this, ultimaPratica);
                        }

                    myPeriodi.Reset();
                    bool bPraticaTrovata = false;
                    trk.Buffer = "";
                    while (myPeriodi.MoveNext()) //Scorro la lista di periodi associata
                        {
                        // Each period value is the name of a column in the result; GetOrdinal
                        // throws if that column is not among the selected reaudv columns.
                        int p = sv.GetOrdinal(myPeriodi.Value.ToString());
                        // NULL and zero amounts write nothing. A row without any nonzero period
                        // produces no line, but its request is still marked Esportata when it is
                        // closed.
                        if (!sv.IsDBNull(p))
                            {
                            double valore = sv.GetDouble(p);
                            if (valore != 0)
                                {
                                // bPraticaTrovata is reset for each row, so the header fields are
                                // loaded once per row.
                                if (!bPraticaTrovata)
                                    {
                                    bPraticaTrovata = true;
                                    // The bank is zero-padded to five digits; for example, 42
                                    // becomes "00042".
                                    trk.Banca = string.Format("{0:00000}", sv.GetInt32(sv.GetOrdinal("BANCA")));
                                    trk.CodProvn = sv.GetString(sv.GetOrdinal("COD_PROVN_DATI_RED"));
                                    trk.CodDato = sv.GetString(sv.GetOrdinal("COD_DATO"));

                                    // Zero-filled defaults stay in place for fields that are
                                    // excluded or absent from REAUDV.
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
                                    trk.Canale = "0000";
                                    trk.ProdottoCommerciale = "0000000000";
                                    trk.CampoR1 = "0000000000";
                                    trk.CampoR2 = "0000000000";
                                    // Each field is overwritten from the row only when
                                    // _ExportUseField accepts its name.
                                    if (_ExportUseField("CAMPO_N1", colonneNoExport)) trk.CampoN1 = sv.GetString(sv.GetOrdinal("CAMPO_N1"));
                                    if (_ExportUseField("CAMPO_N2", colonneNoExport)) trk.CampoN2 = sv.GetString(sv.GetOrdinal("CAMPO_N2"));

                                    if (_ExportUseField("COD_DIVISA", colonneNoExport)) trk.CodDivisa = sv.GetString(sv.GetOrdinal("COD_DIVISA"));
                                    if (_ExportUseField("COD_UO", colonneNoExport)) trk.CodUo = sv.GetString(sv.GetOrdinal("COD_UO"));

                                    if (_ExportUseField("CONTO", colonneNoExport)) trk.Conto = sv.GetString(sv.GetOrdinal("CONTO"));
                                    if (_ExportUseField("GESTORE", colonneNoExport)) trk.Gestore = sv.GetString(sv.GetOrdinal("GESTORE"));
                                    if (_ExportUseField("NUM_BUDGET", colonneNoExport)) trk.NumBudget = sv.GetString(sv.GetOrdinal("NUM_BUDGET"));

                                    if (_ExportUseField("PTF_CLIENTE", colonneNoExport)) trk.PtfCliente = sv.GetString(sv.GetOrdinal("PTF_CLIENTE"));
                                    if (_ExportUseField("PTF_CLIENTE_OLD", colonneNoExport)) trk.PtfClienteOld = sv.GetString(sv.GetOrdinal("PTF_CLIENTE_OLD"));
                                    if (_ExportUseField("SEGMENTO", colonneNoExport)) trk.Segmento = sv.GetString(sv.GetOrdinal("SEGMENTO"));
                                    if (_ExportUseField("TIPO_OPERAZIONE", colonneNoExport)) trk.TipoOperazione = sv.GetString(sv.GetOrdinal("TIPO_OPERAZIONE"));

                                    if (trk_v2_1)
                                        {
                                        if (_ExportUseField("CANALE", colonneNoExport)) trk.Canale = sv.GetString(sv.GetOrdinal("CANALE"));
                                        }
                                    if (trk_v2_2)
                                        {
                                        if (_ExportUseField("PRODOTTO_COMM", colonneNoExport)) trk.ProdottoCommerciale = sv.GetString(sv.GetOrdinal("PRODOTTO_COMM"));
                                        }
                                    if (trk_v2)
                                        {
                                        if (_ExportUseField("CAMPO_R1", colonneNoExport)) trk.CampoR1 = sv.GetString(sv.GetOrdinal("CAMPO_R1"));
                                        if (_ExportUseField("CAMPO_R2", colonneNoExport)) trk.CampoR2 = sv.GetString(sv.GetOrdinal("CAMPO_R2"));
                                        }

                                    // Both branches write ten zeros into the field that holds the
                                    // request code, so the code itself is written as zeros in
                                    // every line.
                                    if (pCampoCodPratica == "CAMPO_R1" || pCampoCodPratica == "CAMPO_R2")
                                        {
                                        trk.SetFieldValueByName(pCampoCodPratica, "0000000000");
                                        }
                                    else trk.SetFieldValueByName(pCampoCodPratica, "0000000000");

                                    // For a sub-request row, the field holding the sub-request
                                    // code is also zero-filled. Outside CAMPO_R1/CAMPO_R2, the
                                    // width comes from TrkSV_DF.GetFieldLength for the SV record.
                                    if (pModuleSottopraticaActive && sv.GetInt32(sv.GetOrdinal("SOTTOPRATICA")) != 0)
                                        {
                                        if (pCampoSottoPratica == "CAMPO_R1" || pCampoSottoPratica == "CAMPO_R2")
                                            {
                                            trk.SetFieldValueByName(pCampoSottoPratica, "0000000000");
                                            }
                                        else
                                            {
                                            string codice = "".PadLeft(DORSARIOPratica.TrkSV_DF.GetFieldLength(pCampoSottoPratica, trk.TRK), '0'); 
                                            trk.SetFieldValueByName(pCampoSottoPratica, codice);
                                            }
                                        }
                                    }
                                // Writes one line per nonzero period; between lines of the same
                                // row only the period key and the amount change.
                                trk.PeriodoRif = myPeriodi.Key.ToString();
                                // The amount always carries a sign, 15 integer digits and 7
                                // decimals. For example, 1234.5 gives "+000000000001234.5000000"
                                // and -0.25 gives "-000000000000000.2500000". The Replace turns a
                                // culture's decimal comma into a point.
                                trk.Valore = string.Format("{0:+000000000000000.0000000;-000000000000000.0000000;+000000000000000.0000000}", valore).Replace(",", ".");
                                pSwfr.WriteLine(trk.BufferFormatted);
                                }
                            }
                        }
                    //Ho l'ultima banca e l'ultimo codice pratica e quando avro il codice diverso, aggiornero lo stato 
                    if (pModuleSottopraticaActive)
                        ultimaPratica = new ExportPraticheEventArgs(sv.GetInt32(sv.GetOrdinal("BANCA"))
                            , sv.GetString(sv.GetOrdinal(pCampoCodPratica))
                            , (StatiPratica)Convert.ToInt32(sv.GetString(sv.GetOrdinal("STATO_PRATICA")))
                            , sv.GetInt32(sv.GetOrdinal("SOTTOPRATICA")), (nProgressivo + 1), totPratiche.Value);
                    else ultimaPratica = new ExportPraticheEventArgs(sv.GetInt32(sv.GetOrdinal("BANCA"))
                            , sv.GetString(sv.GetOrdinal(pCampoCodPratica))
                            , (StatiPratica)Convert.ToInt32(sv.GetString(sv.GetOrdinal("STATO_PRATICA")))
                            , 0, (nProgressivo + 1), totPratiche.Value);
                    }
                sv.Close();

                // The last request has no following row to trigger the change check, so it is
                // closed here. With an empty result nothing is updated and 0 is returned. Each
                // event carries the request's 1-based position (nProgressivo + 1 at its last row)
                // and totPratiche, which is the number of codes requested.
                if (ultimaPratica != null)
                    {
                    //Ultima pratica
                    AggiornaStatoPratica(ultimaPratica.Banca.ToString(), ultimaPratica.CodPratica, StatiPratica.Esportata, pUser);
                    nProgressivo++;
                    //Devo salvare l'ultimo stato pratica per restituirlo al chiamante sull'evento singolo di esportazione pratica
                    if (ExportPratiche != null) ExportPratiche(this, ultimaPratica);
                    }
                }
            // Returns the number of requests marked Esportata during this call.
            return nProgressivo;
            }
        #endregion
        }

    }
