/*
 * Builds SQL Server text that selects practice codes (COD_PRATICA) for one bank from the filter
 * values held in the TrkFiltriPratiche fields. _SQLCreaFiltroSpecifico first turns each non-empty
 * field into an AND condition, using _SQLFormatValue to split separated input into quoted
 * literals, optionally zero-padded. It then splices those conditions into a fixed query over the
 * practice, report, parameter and NDG views, and can add an NDG restriction through a nested IN
 * subquery. The result is either a SELECT ... INTO a named table joined to a parameter table, or a
 * multi-statement script that fills the temporary tables #OUT001 and #TABINTOABIL. The static
 * fields hold table names and a batch size.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace NorbeNix.DORSARIONetService01
{
    public partial class DORSARIOVariazione : IDisposable
    {
        public partial struct TrkFiltriPratiche
        {
            /// <summary>
            /// SQLOut is set only inside the parameter branches, so the method returns an empty
            /// string when pParametri is null or empty, even if other filter fields are set.
            /// pNameTableJoin and pNameTableInto are used only by the standard branch. pBanca fills
            /// the {0} bank placeholder in every copy of the fixed query.
            /// </summary>
            private string _SQLCreaFiltroSpecifico(ArrayList pParametri, string pNameTableJoin, string pNameTableInto, int pBanca, bool pIsAbil)
            {
                // Every condition starts with " AND ", so the whole string can be appended
                // directly after the fixed query's WHERE P.BANCA=... clause in each copy below.
                string SQL = "";

                // Collezioni/Pratica
                if (this.CodPratica != "")
                {
                    // The checks run in the order '-', '>', '<', ','. A value containing '-' is
                    // always treated as a range, even if it also contains another separator. Codes
                    // are compared as 10-character strings padded with zeros.
                    if (this.CodPratica.Contains("-"))
                    {
                        // Each part is padded and quoted before the text is split again on '-'.
                        // For example, "5-20" gives '0000000005' and '0000000020'. Only the first
                        // and last parts are used, so "1-5-9" becomes BETWEEN '0000000001' AND
                        // '0000000009'.
                        string[] Codici = _SQLFormatValue(this.CodPratica, '-', '0', 10).Split('-');
                        SQL += " AND P.COD_PRATICA BETWEEN " + Codici[0] + " AND " + Codici[Codici.Length - 1] + " ";
                    }
                    else if (this.CodPratica.Contains(">"))
                    {
                        // For ">100", the empty part before '>' is padded as well, giving
                        // '0000000000'>'0000000100'. Index 1 takes the bound after the sign, so
                        // any text before '>' is dropped.
                        string[] Codici = _SQLFormatValue(this.CodPratica, '>', '0', 10).Split('>');
                        SQL += " AND P.COD_PRATICA > " + Codici[1] + " ";
                    }
                    else if (this.CodPratica.Contains("<"))
                    {
                        // Works like the '>' case: index 1 is the bound that follows '<'.
                        string[] Codici = _SQLFormatValue(this.CodPratica, '<', '0', 10).Split('<');
                        SQL += " AND P.COD_PRATICA < " + Codici[1] + " ";
                    }
                    else if (this.CodPratica.Contains(","))
                        SQL += " AND P.COD_PRATICA IN(" + _SQLFormatValue(this.CodPratica, ',', '0', 10) + ") ";
                    else
                    {
                        // Quotes are removed here rather than escaped. The padded value is written
                        // back to CodPratica, so it stays on this struct instance after the call.
                        if (this.CodPratica.Contains("'")) this.CodPratica = this.CodPratica.Replace("'", "");
                        this.CodPratica = this.CodPratica.PadLeft(10, '0');
                        SQL += " AND P.COD_PRATICA = '" + this.CodPratica + "' ";
                    }
                }

                // Descrizione
                if (this.DescrizionePrt != "")
                    SQL += " AND P.DESCRIZIONE LIKE '%" + (this.DescrizionePrt ?? "").Replace("'", "''") + "%'";

                // Periodo di riferimento
                if (this.PeriodoRif != "")
                    SQL += " AND P.PERIODO_RIF IN(" + _SQLFormatValue(this.PeriodoRif) + ")";

                // Modalita
                if (this.Modalita != "")
                    SQL += " AND P.MODALITA IN(" + _SQLFormatValue(this.Modalita) + ")";

                // Data creazione
                if (this.DataCreazione != "")
                {
                    // "A:B" becomes BETWEEN 'A' AND 'B', and any part after a second ':' is
                    // ignored. Without ':', the value is read as a comma list for IN. The update
                    // and export date fields below follow the same rule.
                    if (this.DataCreazione.Contains(":"))
                        SQL += " AND P.DATA_CREAZIONE BETWEEN " + _SQLFormatValue(this.DataCreazione.Split(':')[0]) + " AND " + _SQLFormatValue(this.DataCreazione.Split(':')[1]) + " ";
                    else
                        SQL += " AND P.DATA_CREAZIONE IN(" + _SQLFormatValue(this.DataCreazione) + ")";
                }

                // Utente creazione
                if (this.UtenteCreazione != "")
                    SQL += " AND P.UID_CREAZIONE IN(" + _SQLFormatValue(this.UtenteCreazione) + ")";

                // Data aggiornamento
                if (this.DataAggiornamento != "")
                {
                    if (this.DataAggiornamento.Contains(":"))
                        SQL += " AND P.DATA_AGGIORNAMENTO BETWEEN " + _SQLFormatValue(this.DataAggiornamento.Split(':')[0]) + " AND " + _SQLFormatValue(this.DataAggiornamento.Split(':')[1]) + " ";
                    else
                        SQL += " AND P.DATA_AGGIORNAMENTO IN(" + _SQLFormatValue(this.DataAggiornamento) + ")";
                }

                // Utente aggiornamento
                if (this.UtenteAggiornamento != "")
                    SQL += " AND P.UID_AGGIORNAMENTO IN(" + _SQLFormatValue(this.UtenteAggiornamento) + ")";

                // Data esportazione
                if (this.DataEsportazione != "")
                {
                    if (this.DataEsportazione.Contains(":"))
                        SQL += " AND P.DATA_ESPORTAZIONE BETWEEN " + _SQLFormatValue(this.DataEsportazione.Split(':')[0]) + " AND " + _SQLFormatValue(this.DataEsportazione.Split(':')[1]) + " ";
                    else
                        SQL += " AND P.DATA_ESPORTAZIONE IN(" + _SQLFormatValue(this.DataEsportazione) + ")";
                }

                // Utente esportazione
                if (this.UtenteEsportazione != "")
                    SQL += " AND P.UID_ESPORTAZIONE IN(" + _SQLFormatValue(this.UtenteEsportazione) + ")";

                // Stato pratica
                if (this.StatoPratica != "")
                    SQL += " AND P.STATO_PRATICA IN (" + _SQLFormatValue(this.StatoPratica) + ")";

                // Rilevanza
                if (this.Rilevanza != "")
                    SQL += " AND P.RILEVANZA IN (" + _SQLFormatValue(this.Rilevanza) + ")";

                // STATO SOTTOPRATICA
                if (StatoSottoPratica != "")
                    SQL += " AND P.STATO_SOTTOPRATICA IN (" + _SQLFormatValue(this.StatoSottoPratica) + ")";
                // NDG
                string SQLOut = "";
                // Filled only by the multi-entity script branch.
                string SQLCoo = "";
                // Stays empty when no NDG is given, so appending it later adds nothing.
                string SQLFin = "";
                if (this.Ndg != "")
                {
                    // Runs a separate copy of the fixed query with the field conditions in SQL, so
                    // every condition must be built before this point. The WHERE clause keeps
                    // practices that have at least one row whose NDG is in the list. The fixed
                    // query keeps type 'M' practices, or type 'A' practices in states '3' to '9'.
                    // Each linked report from VWAREPORTCOLLEGATI becomes an extra row, with
                    // PROGRESSIVO_REPORT fixed at 2000000000 and P_REPORT_CONTAINER set to the
                    // containing report. The §SQLFORSOTTOPRATICA§ token is left in the text
                    // unchanged.
                    SQLFin = System.Environment.NewLine + " WHERE COD_PRATICA IN( " + System.Environment.NewLine +
                              "SELECT DISTINCT COD_PRATICA FROM(" + System.Environment.NewLine +
                              string.Format(@"SELECT P.BANCA, P.COD_PRATICA, P.DESCRIZIONE, P.DESCRIZIONE_ESTESA, P.PERIODO_RIF, 
                       P.TIPOLOGIA, P.MODALITA, P.DATA_CREAZIONE, P.DATA_AGGIORNAMENTO, P.DATA_ESPORTAZIONE, 
                       P.STATO_PRATICA, P.NUM_BUDGET, P.UID_CREAZIONE, P.UID_AGGIORNAMENTO, 
                       P.UID_ESPORTAZIONE, P.NOTE, A.P_REPORT_CONTAINER, A.P_REPORT, A.PROGRESSIVO, A.FASE, 
                       A.D_FASE, A.PROGRESSIVO_REPORT, R.TIPO_REPORT, R.NOME_REPORT, R.TIPOLOGIA AS TIPOLOGIA_REPORT, 
                       R.DESCRIZIONE AS DESCRIZIONE_REPORT, R.FLAG_MANUALE, R.NUM_BUDGET AS NUM_BUDGET_REPORT, R.VERSIONE, 
                       M.PARAMETRO, M.DESCRIZIONE AS DESCRIZIONE_PARAMETRO, M.TIPO_ENTITA, M.COD_ENTITA, M.PUNTO_DI_VISTA, M.LIVELLO, 
                       M.VALORI_AMMESSI, M.VAL_DEFAULT,M.CELLA, M.TIPO, M.LUNGHEZZA, M.VAL_PARAMETRO, M.VAL_DESCRI AS DESCR_VAL_PARAM, 
                       N.PROGRESSIVO AS PROGRESSIVO_NDG, N.NDG, N.INTESTAZIONE,P.RILEVANZA "
                                   + @"§SQLFORSOTTOPRATICA§FROM VWAPRT P INNER JOIN (SELECT * FROM ( SELECT *, PROGRESSIVO AS PROGRESSIVO_REPORT, P_REPORT AS P_REPORT_CONTAINER FROM VWAPRA P 
                        UNION SELECT C.BANCA, C.COD_PRATICA, C.P_COLLEGATO AS P_REPORT, P.PROGRESSIVO, P.FASE, P.D_FASE, 2000000000 AS PROGRESSIVO_REPORT, C.P_REPORT AS P_REPORT_CONTAINER 
                        FROM VWAREPORTCOLLEGATI C INNER JOIN VWAPRA P ON C.BANCA=P.BANCA AND C.COD_PRATICA=P.COD_PRATICA AND C.P_REPORT=P.P_REPORT ) AS CP) AS A
                        ON P.BANCA=A.BANCA AND A.COD_PRATICA=P.COD_PRATICA INNER JOIN VWAReport R ON A.BANCA=R.BANCA AND A.COD_PRATICA=R.COD_PRATICA AND A.P_REPORT=R.P_REPORT LEFT OUTER JOIN
                        VWAReportParametri M ON R.BANCA=M.BANCA AND R.COD_PRATICA=M.COD_PRATICA AND R.P_REPORT=M.P_REPORT LEFT OUTER JOIN VWARepParNDG N ON M.BANCA=N.BANCA AND 
                        M.COD_PRATICA=N.COD_PRATICA AND M.P_REPORT=N.P_REPORT AND M.PARAMETRO=N.PARAMETRO WHERE P.BANCA={0} "
                                   + "AND (P.TIPOLOGIA='M' OR (P.TIPOLOGIA='A' AND P.STATO_PRATICA IN ('3','4','5','6','7','8','9'))) ", pBanca)
                                  + SQL +
                               ") AS RES WHERE RES.NDG IN (" + _SQLFormatValue(this.Ndg) + "))";
                }
                // PARAMETRI                                        
                if (pParametri != null && pParametri.Count > 0)
                {
                    // Holds the distinct entity types in first-seen order. The foreach casts each
                    // element to TrkParametriFiltro, so an element of any other type throws
                    // InvalidCastException.
                    List<String> Entita = new List<string>();
                    foreach (TrkParametriFiltro parametro in pParametri)
                        if (!Entita.Contains(parametro.TipoEntita)) Entita.Add(parametro.TipoEntita);
                    // The script path runs only when pIsAbil is true and there are at least two
                    // distinct entity types. A single type, or pIsAbil false, goes to the standard
                    // join below.
                    if (pIsAbil && Entita.Count > 1)
                    {
                        String QuerySTR = "";
                        // Replaces the VWARepParNDG view in the copied query with this subquery,
                        // which limits NDG rows to the bank and to PROGRESSIVO below 26.
                        // String.Replace is case-sensitive, and the text matches the one join that
                        // uses that view.
                        String SQLRepParNDG = "(SELECT * FROM VWAREPPARNDG WHERE BANCA = " + pBanca.ToString() + " AND PROGRESSIVO < 26)";
                        QuerySTR = (@"SELECT P.BANCA, P.COD_PRATICA, P.DESCRIZIONE, P.DESCRIZIONE_ESTESA, P.PERIODO_RIF, 
                       P.TIPOLOGIA, P.MODALITA, P.DATA_CREAZIONE, P.DATA_AGGIORNAMENTO, P.DATA_ESPORTAZIONE, 
                       P.STATO_PRATICA, P.NUM_BUDGET, P.UID_CREAZIONE, P.UID_AGGIORNAMENTO, 
                       P.UID_ESPORTAZIONE, P.NOTE, A.P_REPORT_CONTAINER, A.P_REPORT, A.PROGRESSIVO, A.FASE, 
                       A.D_FASE, A.PROGRESSIVO_REPORT, R.TIPO_REPORT, R.NOME_REPORT, R.TIPOLOGIA AS TIPOLOGIA_REPORT, 
                       R.DESCRIZIONE AS DESCRIZIONE_REPORT, R.FLAG_MANUALE, R.NUM_BUDGET AS NUM_BUDGET_REPORT, R.VERSIONE, 
                       M.PARAMETRO, M.DESCRIZIONE AS DESCRIZIONE_PARAMETRO, M.TIPO_ENTITA, M.COD_ENTITA, M.PUNTO_DI_VISTA, M.LIVELLO, 
                       M.VALORI_AMMESSI, M.VAL_DEFAULT,M.CELLA, M.TIPO, M.LUNGHEZZA, M.VAL_PARAMETRO, M.VAL_DESCRI AS DESCR_VAL_PARAM, 
                       N.PROGRESSIVO AS PROGRESSIVO_NDG, N.NDG, N.INTESTAZIONE,P.RILEVANZA "
+ @"§SQLFORSOTTOPRATICA§FROM VWAPRT P INNER JOIN (SELECT * FROM ( SELECT *, PROGRESSIVO AS PROGRESSIVO_REPORT, P_REPORT AS P_REPORT_CONTAINER FROM VWAPRA P 
                        UNION SELECT C.BANCA, C.COD_PRATICA, C.P_COLLEGATO AS P_REPORT, P.PROGRESSIVO, P.FASE, P.D_FASE, 2000000000 AS PROGRESSIVO_REPORT, C.P_REPORT AS P_REPORT_CONTAINER 
                        FROM VWAREPORTCOLLEGATI C INNER JOIN VWAPRA P ON C.BANCA=P.BANCA AND C.COD_PRATICA=P.COD_PRATICA AND C.P_REPORT=P.P_REPORT ) AS CP) AS A
                        ON P.BANCA=A.BANCA AND A.COD_PRATICA=P.COD_PRATICA INNER JOIN VWAReport R ON A.BANCA=R.BANCA AND A.COD_PRATICA=R.COD_PRATICA AND A.P_REPORT=R.P_REPORT LEFT OUTER JOIN
                        VWAReportParametri M ON R.BANCA=M.BANCA AND R.COD_PRATICA=M.COD_PRATICA AND R.P_REPORT=M.P_REPORT LEFT OUTER JOIN VWARepParNDG N ON M.BANCA=N.BANCA AND 
                        M.COD_PRATICA=N.COD_PRATICA AND M.P_REPORT=N.P_REPORT AND M.PARAMETRO=N.PARAMETRO WHERE P.BANCA={0} "
+ @"AND (P.TIPOLOGIA='M' OR (P.TIPOLOGIA='A' AND P.STATO_PRATICA IN ('3','4','5','6','7','8','9'))) ").Replace("VWARepParNDG", SQLRepParNDG);
                        // Produces one row per practice, entity type and parameter value that
                        // passes the bank, type and field conditions. string.Format runs after the
                        // Replace, which works because the inserted subquery contains no braces
                        // that Format would read.
                        SQLCoo = (@"SELECT DISTINCT COD_PRATICA, RES.TIPO_ENTITA, RES.VAL_PARAMETRO FROM(" + System.Environment.NewLine
                                        + string.Format(QuerySTR, pBanca) + SQL + ") AS RES" + System.Environment.NewLine);
                    // Applies the NDG restriction, when present, to the outer RES select.
                    SQLCoo += SQLFin;
                    // Stores the candidate rows in the temporary table #OUT001, which both halves
                    // of the UNION below read.
                    SQLCoo = "SELECT * INTO #OUT001 FROM( " + System.Environment.NewLine
                             + SQLCoo + ") AS PXX " + System.Environment.NewLine;
                    // The result goes into #TABINTOABIL, a fixed name rather than pNameTableInto.
                    // This name is IntoParamAbilTableName with a '#' prefix.
                    SQLCoo += "SELECT * INTO #TABINTOABIL FROM( " + System.Environment.NewLine
                            + "-- PRATICHE DA CONTROLLARE SU ABILITAZIONI (HANNO ALMENO UN TE DA VERIFICARE) " + System.Environment.NewLine;
                    // Builds the IN list of entity types, doubling quotes and treating null as
                    // empty. For example, CLI and FIL give 'CLI','FIL'.
                    string strentita = "";
                    foreach(string t in Entita)
                    {
                        if (strentita.Length > 0) strentita += ",";
                        strentita += "'" + (t ?? "").Replace("'", "''") + "'";
                    }
                    // Keeps a practice when each listed entity type it has matches at least one
                    // value in #PARAMFILTERABIL for that type. Rows are flagged 1 on a match,
                    // reduced to the highest flag per practice and type, and kept when COUNT(*)
                    // equals SUM(FLAG_ABIL). Example: rows (CLI,X), (CLI,Y), (FIL,Z) checked
                    // against (CLI,X), (FIL,W) give CLI=1 and FIL=0. That is COUNT 2 against SUM
                    // 1, so the practice is rejected. Each "--" comment ends at
                    // Environment.NewLine, so the SELECT on the following line runs.
                    SQLCoo += "SELECT DISTINCT COD_PRATICA FROM " + System.Environment.NewLine
                            + "(" + System.Environment.NewLine
                            + " -- conto i tipi entita della pratica e sommo quelli abilitati e poi filtro " + System.Environment.NewLine
                            + " --     per le righe che hanno tali contatori uguali SELECT COD_PRATICA,COUNT(*) AS NUMENT,SUM(FLAG_ABIL) AS SUMFLAGABIL FROM" + System.Environment.NewLine
                            + " SELECT COD_PRATICA,COUNT(*) AS NUMENT,SUM(FLAG_ABIL) AS SUMFLAGABIL FROM" + System.Environment.NewLine
                            + " (" + System.Environment.NewLine
                            + "  -- a parità di pratica/tipo_entita prendo il max tra i flag impostati sul match" + System.Environment.NewLine
                            + "  -- in uscita ho il tipo entita ripetuto una sola volta a parita di pratica" + System.Environment.NewLine
                            + "  SELECT COD_PRATICA,TIPO_ENTITA,MAX(FLAG_ABIL) AS FLAG_ABIL FROM" + System.Environment.NewLine
                            + "  (" + System.Environment.NewLine
                            + "   -- Pongo a 1 dove fa match" + System.Environment.NewLine
                            + "   SELECT A.COD_PRATICA,A.TIPO_ENTITA,CASE ISNULL(B.TIPO_ENTITA,'-') WHEN '-' THEN 0 ELSE 1 END AS FLAG_ABIL" + System.Environment.NewLine
                            + "   FROM " + System.Environment.NewLine
                            + "     -- Depurazione dalla tabella dai tipi entità che non interessano" + System.Environment.NewLine
                            + "     -- imposto i te da verificare" + System.Environment.NewLine
                            + "     (select * from #out001 where TIPO_ENTITA IN (" + strentita + ")) A" + System.Environment.NewLine
                            + "    LEFT OUTER JOIN " + System.Environment.NewLine
                            + "     -- Depurazione dalla tabella dai doppioni che 'sporcano' i conteggi" + System.Environment.NewLine
                            + "     (select distinct TIPO_ENTITA,VAL_PARAMETRO from #PARAMFILTERABIL) B " + System.Environment.NewLine
                            + "     ON A.TIPO_Entita=B.TIPO_ENTITA AND A.VAL_PARAMETRO=B.VAL_PARAMETRO" + System.Environment.NewLine
                            + "  ) AS Z" + System.Environment.NewLine
                            + "  GROUP BY COD_PRATICA,TIPO_ENTITA" + System.Environment.NewLine
                            + " ) AS Y" + System.Environment.NewLine
                            + " GROUP BY COD_PRATICA" + System.Environment.NewLine
                            + " HAVING COUNT(*) = SUM(FLAG_ABIL)" + System.Environment.NewLine
                            + ") AS CC" + System.Environment.NewLine;
                    
                        // Adds practices that have no row of any entity type found in
                        // #PARAMFILTERABIL, so they pass without a check. UNION also removes codes
                        // that appear in both halves.
                        SQLCoo +=
                              "UNION " + System.Environment.NewLine
                            + "-- PRATICHE DA NON CONTROLLARE SU ABILITAZIONI (NON HANNO NEMMENO UN TE DA VERIFICARE)  " + System.Environment.NewLine
                            + "--    INSERIRE SUBITO IN TABINTOABIL " + System.Environment.NewLine
                            + "select distinct cod_pratica FROM #OUT001 WHERE cod_pratica not in( " + System.Environment.NewLine
                            + "select distinct cod_pratica/*, tipo_entita*/ from #OUT001 where tipo_entita in (select DISTINCT TIPO_ENTITA FROM #PARAMFILTERABIL) " + System.Environment.NewLine
                            + ")  " + System.Environment.NewLine
                            + ") AS P ";
                        // The script has several statements and uses temporary tables, which
                        // belong to one SQL Server session. It must run in a single session where
                        // #PARAMFILTERABIL already exists.
                        SQLOut = SQLCoo;
                    }
                    else
                    {
                        // Abilitazioni - STANDARD
                        SQL = "SELECT DISTINCT COD_PRATICA INTO " + pNameTableInto + " FROM(" + System.Environment.NewLine +
                                  string.Format(@"SELECT P.BANCA, P.COD_PRATICA, P.DESCRIZIONE, P.DESCRIZIONE_ESTESA, P.PERIODO_RIF, 
                       P.TIPOLOGIA, P.MODALITA, P.DATA_CREAZIONE, P.DATA_AGGIORNAMENTO, P.DATA_ESPORTAZIONE, 
                       P.STATO_PRATICA, P.NUM_BUDGET, P.UID_CREAZIONE, P.UID_AGGIORNAMENTO, 
                       P.UID_ESPORTAZIONE, P.NOTE, A.P_REPORT_CONTAINER, A.P_REPORT, A.PROGRESSIVO, A.FASE, 
                       A.D_FASE, A.PROGRESSIVO_REPORT, R.TIPO_REPORT, R.NOME_REPORT, R.TIPOLOGIA AS TIPOLOGIA_REPORT, 
                       R.DESCRIZIONE AS DESCRIZIONE_REPORT, R.FLAG_MANUALE, R.NUM_BUDGET AS NUM_BUDGET_REPORT, R.VERSIONE, 
                       M.PARAMETRO, M.DESCRIZIONE AS DESCRIZIONE_PARAMETRO, M.TIPO_ENTITA, M.COD_ENTITA, M.PUNTO_DI_VISTA, M.LIVELLO, 
                       M.VALORI_AMMESSI, M.VAL_DEFAULT,M.CELLA, M.TIPO, M.LUNGHEZZA, M.VAL_PARAMETRO, M.VAL_DESCRI AS DESCR_VAL_PARAM, 
                       N.PROGRESSIVO AS PROGRESSIVO_NDG, N.NDG, N.INTESTAZIONE,P.RILEVANZA "
                                   + @"§SQLFORSOTTOPRATICA§FROM VWAPRT P INNER JOIN (SELECT * FROM ( SELECT *, PROGRESSIVO AS PROGRESSIVO_REPORT, P_REPORT AS P_REPORT_CONTAINER FROM VWAPRA P 
                        UNION SELECT C.BANCA, C.COD_PRATICA, C.P_COLLEGATO AS P_REPORT, P.PROGRESSIVO, P.FASE, P.D_FASE, 2000000000 AS PROGRESSIVO_REPORT, C.P_REPORT AS P_REPORT_CONTAINER 
                        FROM VWAREPORTCOLLEGATI C INNER JOIN VWAPRA P ON C.BANCA=P.BANCA AND C.COD_PRATICA=P.COD_PRATICA AND C.P_REPORT=P.P_REPORT ) AS CP) AS A
                        ON P.BANCA=A.BANCA AND A.COD_PRATICA=P.COD_PRATICA INNER JOIN VWAReport R ON A.BANCA=R.BANCA AND A.COD_PRATICA=R.COD_PRATICA AND A.P_REPORT=R.P_REPORT LEFT OUTER JOIN
                        VWAReportParametri M ON R.BANCA=M.BANCA AND R.COD_PRATICA=M.COD_PRATICA AND R.P_REPORT=M.P_REPORT LEFT OUTER JOIN VWARepParNDG N ON M.BANCA=N.BANCA AND 
                        M.COD_PRATICA=N.COD_PRATICA AND M.P_REPORT=N.P_REPORT AND M.PARAMETRO=N.PARAMETRO WHERE P.BANCA={0} "
                                   + "AND (P.TIPOLOGIA='M' OR (P.TIPOLOGIA='A' AND P.STATO_PRATICA IN ('3','4','5','6','7','8','9'))) ", pBanca) + SQL +
                                ") AS RES";
                        // SQL was just reassigned to the full SELECT DISTINCT ... INTO
                        // pNameTableInto, with its earlier field conditions spliced in. The INNER
                        // JOIN keeps rows whose parameter, entity type and value all match a row
                        // of pNameTableJoin. A practice therefore qualifies when any one of its
                        // parameter rows matches.
                        SQL = SQL + System.Environment.NewLine
                                    + "INNER JOIN " + pNameTableJoin + " ON RES.PARAMETRO=" + pNameTableJoin + ".PARAMETRO AND RES.TIPO_ENTITA=" + pNameTableJoin + ".TIPO_ENTITA AND RES.VAL_PARAMETRO=" + pNameTableJoin + ".VAL_PARAMETRO";
                        // Appends the NDG WHERE clause after the join when one was built.
                        SQL += SQLFin;
                        SQLOut = SQL;
                    }
                }
                // Empty when no parameters were given.
                return SQLOut;
            }
            /// <summary>
            /// Handles a plain comma list with no padding. '£' is the sentinel value that turns
            /// padding off.
            /// </summary>
            private string _SQLFormatValue(string pValue)
            {
                return _SQLFormatValue(pValue, ',', '£', 0);
            }
            /// <summary>
            /// Splits pValue on pCharSplit, strips one leading and one trailing quote from each
            /// part, and left-pads the part unless padChar is '£'. It then doubles any remaining
            /// quotes, wraps the part in quotes and rejoins the parts with the same separator. For
            /// example, "a,'b',c'd" gives 'a','b','c''d', and an empty pValue gives a single ''.
            /// PadLeft never shortens, so longer parts keep their length.
            /// </summary>
            private string _SQLFormatValue(string pValue, char pCharSplit, char padChar = '£', int padLen = 0)
            {
                string Out = "";
                string[] Param = pValue.Split(pCharSplit);
                for (int i = 0; i < Param.Length; i++)
                {
                    // The separator is put back between parts because the '-', '>' and '<' callers
                    // split the result on it again.
                    if (i > 0) Out += pCharSplit;
                    string Value = Param[i];
                    if (Value.StartsWith("'")) Value = Value.Substring(1);
                    if (Value.EndsWith("'")) Value = Value.Substring(0, Value.Length - 1);
                    if (padChar != '£')
                        Value = Value.PadLeft(padLen, padChar);
                    Out += "'" + Value.Replace("'", "''") + "'";
                }
                return Out;
            }

            /// <summary>
            /// These names have no '#' prefix. The multi-entity script writes #PARAMFILTERABIL and
            /// #TABINTOABIL as fixed text, so changing FilterParamAbilTableName or
            /// IntoParamAbilTableName does not change that script.
            /// </summary>
            public static string FilterParamTableName = "PARAMFILTER";
            public static string IntoParamTableName = "TABINTOFILTER";
            public static string FilterParamAbilTableName = "PARAMFILTERABIL";
            public static string IntoParamAbilTableName = "TABINTOABIL";
            public static int BatchSize = 200;
        }
    }

}
