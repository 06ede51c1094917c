/*
 * Builds the SQL text that reads VWAPRT rows joined with their phase, report, report-parameter and
 * NDG rows, and gives typed access to one result row. The query constants share one 46-column
 * SELECT layout, which the §SQLFORSOTTOPRATICA§ slot can extend by nine more columns; each
 * property reads a fixed index of _buffer in that same order. Callers format a constant with bank
 * and code values, read the rows, and assign each row array to Buffer, which also appends it to
 * ReadObject. The properties and GetFieldValueByName then read whichever array was assigned last.
 */
using System;
using System.Collections;

namespace NorbeNix.DORSARIONetService01
{
    public partial class DORSARIOVariazione : IDisposable
    {
        [Serializable]
        public partial struct TrkPrtFaseReportParam
        {
            /// <summary>
            /// Full detail query. The inner UNION adds linked reports from VWAREPORTCOLLEGATI next
            /// to each phase's own VWAPRA reports. For a linked row, P_REPORT is the linked report
            /// and P_REPORT_CONTAINER is the report it hangs from. Its PROGRESSIVO_REPORT is fixed
            /// at 2000000000, so ordering by A.PROGRESSIVO, A.PROGRESSIVO_REPORT puts it after the
            /// phase's own reports whenever their progressives are lower. The LEFT OUTER JOINs keep
            /// a report that has no parameters as one row with NULL parameter columns, and repeat
            /// the report data once per parameter and once per NDG.
            /// </summary>
            private const string _sql = "SELECT P.BANCA, P.COD_PRATICA, P.DESCRIZIONE, P.DESCRIZIONE_ESTESA, P.PERIODO_RIF, P.TIPOLOGIA, P.MODALITA, P.DATA_CREAZIONE, P.DATA_AGGIORNAMENTO, P.DATA_ESPORTAZIONE, P.STATO_PRATICA, P.NUM_BUDGET, P.UID_CREAZIONE, P.UID_AGGIORNAMENTO, P.UID_ESPORTAZIONE, P.NOTE, A.P_REPORT_CONTAINER, A.P_REPORT, A.PROGRESSIVO, A.FASE, A.D_FASE, A.PROGRESSIVO_REPORT, R.TIPO_REPORT, R.NOME_REPORT, R.TIPOLOGIA AS TIPOLOGIA_REPORT, R.DESCRIZIONE AS DESCRIZIONE_REPORT, R.FLAG_MANUALE, R.NUM_BUDGET AS NUM_BUDGET_REPORT, R.VERSIONE, M.PARAMETRO, M.DESCRIZIONE AS DESCRIZIONE_PARAMETRO, M.TIPO_ENTITA, M.COD_ENTITA, M.PUNTO_DI_VISTA, M.LIVELLO, M.VALORI_AMMESSI, M.VAL_DEFAULT,M.CELLA, M.TIPO, M.LUNGHEZZA, M.VAL_PARAMETRO, M.VAL_DESCRI AS DESCR_VAL_PARAM, N.PROGRESSIVO AS PROGRESSIVO_NDG, N.NDG, N.INTESTAZIONE,P.RILEVANZA §SQLFORSOTTOPRATICA§" +
                "FROM VWAPRT P INNER JOIN (SELECT * FROM ( SELECT *, PROGRESSIVO AS PROGRESSIVO_REPORT, P_REPORT AS P_REPORT_CONTAINER FROM VWAPRA P UNION SELECT C.BANCA, C.COD_PRATICA, C.P_COLLEGATO AS P_REPORT, P.PROGRESSIVO, P.FASE, P.D_FASE, 2000000000 AS PROGRESSIVO_REPORT, C.P_REPORT AS P_REPORT_CONTAINER FROM VWAREPORTCOLLEGATI C INNER JOIN VWAPRA P ON C.BANCA=P.BANCA AND C.COD_PRATICA=P.COD_PRATICA AND C.P_REPORT=P.P_REPORT ) AS CP) AS A ON P.BANCA=A.BANCA AND A.COD_PRATICA=P.COD_PRATICA INNER JOIN VWAReport R ON A.BANCA=R.BANCA AND A.COD_PRATICA=R.COD_PRATICA AND A.P_REPORT=R.P_REPORT" +
                " LEFT OUTER JOIN VWAReportParametri M ON R.BANCA=M.BANCA AND R.COD_PRATICA=M.COD_PRATICA AND R.P_REPORT=M.P_REPORT " +
                "LEFT OUTER JOIN VWARepParNDG N ON M.BANCA=N.BANCA AND M.COD_PRATICA=N.COD_PRATICA AND M.P_REPORT=N.P_REPORT AND M.PARAMETRO=N.PARAMETRO ";
            /// <summary>
            /// Header-only variant: DISTINCT gives one row per VWAPRT row, and NULL fills the
            /// phase, report and parameter columns. SQLAllPrtFilter uses it when the counted rows
            /// reach the detail limit.
            /// </summary>
            private const string _TEST_sql = "SELECT DISTINCT P.BANCA, P.COD_PRATICA, P.DESCRIZIONE, P.DESCRIZIONE_ESTESA, P.PERIODO_RIF, P.TIPOLOGIA, P.MODALITA, P.DATA_CREAZIONE, P.DATA_AGGIORNAMENTO, P.DATA_ESPORTAZIONE, P.STATO_PRATICA, P.NUM_BUDGET, P.UID_CREAZIONE, P.UID_AGGIORNAMENTO, P.UID_ESPORTAZIONE, NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,P.RILEVANZA §SQLFORSOTTOPRATICA§" +
                "FROM VWAPRT P ";
            /// <summary>
            /// Single-report query that reads VWAReport directly, without VWAPRT or the phase join.
            /// The header columns come back as empty strings. PROGRESSIVO, PROGRESSIVO_REPORT and
            /// RILEVANZA come back as -1, the same value _GetValueInt returns for a missing number.
            /// This SELECT has no §SQLFORSOTTOPRATICA§ slot, so its rows carry only the first 46
            /// columns.
            /// </summary>
            private const string _sqlReport = "SELECT R.BANCA, R.COD_PRATICA, '' AS DESCRIZIONE, '' AS DESCRIZIONE_ESTESA, '' AS PERIODO_RIF, '' AS TIPOLOGIA, '' AS MODALITA, '' AS DATA_CREAZIONE, '' AS DATA_AGGIORNAMENTO, '' AS DATA_ESPORTAZIONE, '' AS STATO_PRATICA, '' AS NUM_BUDGET, '' AS UID_CREAZIONE, '' AS UID_AGGIORNAMENTO, '' AS UID_ESPORTAZIONE, '' AS NOTE, R.P_REPORT AS P_REPORT_CONTAINER, R.P_REPORT AS P_REPORT, -1 AS PROGRESSIVO, '' AS FASE, '' AS D_FASE, -1 AS PROGRESSIVO_REPORT, R.TIPO_REPORT, R.NOME_REPORT, R.TIPOLOGIA AS TIPOLOGIA_REPORT, R.DESCRIZIONE AS DESCRIZIONE_REPORT, R.FLAG_MANUALE, R.NUM_BUDGET AS NUM_BUDGET_REPORT, R.VERSIONE, M.PARAMETRO, M.DESCRIZIONE AS DESCRIZIONE_PARAMETRO, M.TIPO_ENTITA, M.COD_ENTITA, M.PUNTO_DI_VISTA, M.LIVELLO, M.VALORI_AMMESSI, M.VAL_DEFAULT,M.CELLA, M.TIPO, M.LUNGHEZZA, M.VAL_PARAMETRO, M.VAL_DESCRI AS DESCR_VAL_PARAM, N.PROGRESSIVO AS PROGRESSIVO_NDG, N.NDG, N.INTESTAZIONE,-1 AS RILEVANZA " +
                "FROM VWAReport R LEFT OUTER JOIN VWAReportParametri M ON R.BANCA=M.BANCA AND R.COD_PRATICA=M.COD_PRATICA AND R.P_REPORT=M.P_REPORT " +
                "LEFT OUTER JOIN VWARepParNDG N ON M.BANCA=N.BANCA AND M.COD_PRATICA=N.COD_PRATICA AND M.P_REPORT=N.P_REPORT AND M.PARAMETRO=N.PARAMETRO ";
            /// <summary>
            /// Ends with an open "IN(" that _orderByForMultiPrtFilter closes with ")". The pSQL
            /// text placed between them must therefore produce COD_PRATICA values, for example a
            /// subquery.
            /// </summary>
            private const string _whereForMultiPrtFilter = "WHERE P.BANCA={0} AND P.COD_PRATICA IN( ";
            /// <summary>
            /// {0} is the bank number, inserted unquoted; {1} is the code, inserted inside quotes.
            /// Callers fill both with String.Format.
            /// </summary>
            private const string _whereForSinglePrt = "WHERE P.BANCA={0} AND P.COD_PRATICA='{1}' ";
            /// <summary>
            /// Uses the R alias because SQLReport has no P or A tables to filter on.
            /// </summary>
            private const string _whereForSinglePrtSingleReport = "WHERE R.BANCA={0} AND R.COD_PRATICA='{1}' AND R.P_REPORT={2}";
            /// <summary>
            /// Selects rows with TIPOLOGIA 'M', plus rows with TIPOLOGIA 'A' whose STATO_PRATICA is
            /// between '3' and '9'.
            /// </summary>
            private const string _whereForMultiPrt = "WHERE P.BANCA={0} AND (P.TIPOLOGIA='M' OR (P.TIPOLOGIA='A' AND P.STATO_PRATICA IN ('3','4','5','6','7','8','9'))) ";

            /// <summary>
            /// Orders rows by phase, then report within the phase, then parameter, then NDG.
            /// Readers that group rows by these keys rely on this order.
            /// </summary>
            private const string _orderByForSinglePrt = "ORDER BY A.PROGRESSIVO, A.PROGRESSIVO_REPORT, M.PARAMETRO, PROGRESSIVO_NDG";
            private const string _orderByForSinglePrtSingleReport = "ORDER BY M.PARAMETRO, PROGRESSIVO_NDG";
            /// <summary>
            /// The leading ")" closes the IN list that _whereForMultiPrtFilter opens. RILEVANZA
            /// DESC puts higher values first across banks and codes.
            /// </summary>
            private const string _orderByForMultiPrtFilter = ") ORDER BY P.RILEVANZA DESC,P.BANCA, P.COD_PRATICA, A.PROGRESSIVO, A.PROGRESSIVO_REPORT, M.PARAMETRO, PROGRESSIVO_NDG";
            private const string _TEST_orderByForMultiPrtFilter = ") ORDER BY P.RILEVANZA DESC,P.BANCA, P.COD_PRATICA";
            /// <summary>
            /// Needs String.Format with bank and code before it is run; the §SQLFORSOTTOPRATICA§
            /// token is still in its text.
            /// </summary>
            public const string SQL = _sql + _whereForSinglePrt + _orderByForSinglePrt;
            public const string SQLReport = _sqlReport + _whereForSinglePrtSingleReport + _orderByForSinglePrtSingleReport;
            /// <summary>
            /// Starts with a comma so it can follow P.RILEVANZA. Its nine columns fill buffer
            /// indexes 46 to 54 (TipologiaPratica to UtenteEsportazioneSottoPratica).
            /// </summary>
            public const string SQLForSottoPraticaOK = ", P.TIPOLOGIA_PRATICA,P.DATA_ESPORTAZIONE_PRATICA,P.UID_ESPORTAZIONE_PRATICA, P.SOTTOPRATICA,P.STATO_SOTTOPRATICA,P.DATA_ATTIVAZIONE_SOTTOPRATICA,P.DATA_ESPORTAZIONE_SOTTOPRATICA,P.UID_ATTIVAZIONE_SOTTOPRATICA,P.UID_ESPORTAZIONE_SOTTOPRATICA ";
            /// <summary>
            /// Same nine column names and positions as SQLForSottoPraticaOK, but as constants. This
            /// keeps the row layout unchanged when the real columns are not selected.
            /// </summary>
            public const string SQLForSottoPraticaKO = ", '' AS TIPOLOGIA_PRATICA,'' AS DATA_ESPORTAZIONE_PRATICA, '' AS UID_ESPORTAZIONE_PRATICA, 0 AS SOTTOPRATICA, '0' AS STATO_SOTTOPRATICA, '' AS DATA_ATTIVAZIONE_SOTTOPRATICA, '' AS DATA_ESPORTAZIONE_SOTTOPRATICA, '' AS UID_ATTIVAZIONE_SOTTOPRATICA, '' AS UID_ESPORTAZIONE_SOTTOPRATICA ";
            /// <summary>
            /// Multi-row query with no ORDER BY, so the row order is whatever the database returns.
            /// {0} still needs the bank number.
            /// </summary>
            public const string SQLAllPrt = _sql + _whereForMultiPrt;
            public static string SQLAllPrtFilter(string pSQL)
            {
                // Wraps pSQL in the IN list and applies the multi-row ordering. {0} in the result
                // still needs the bank number.
                return _sql + _whereForMultiPrtFilter + Environment.NewLine + pSQL + Environment.NewLine + _orderByForMultiPrtFilter;
            }
            public static string SQLAllPrtFilter(string pSQL, string pSQLCount, double pMaxPrtForDetails)
            {
                // Builds a T-SQL batch that counts first and then picks the detail or the
                // header-only query. pSQLCount must hold a {0} where "@NUMPRT=" goes, for example
                // "SELECT {0}COUNT(*) FROM ..." becomes "SELECT @NUMPRT=COUNT(*) FROM ...". Any
                // other braces in it must be escaped for String.Format. It should end with
                // whitespace, because "IF" follows it directly. The comparison is strict: with
                // pMaxPrtForDetails 500, a count of 499 runs _sql, while 500 or more runs
                // _TEST_sql.
                string _retVal =
                    "DECLARE @NUMPRT bigint " + Environment.NewLine +
                    String.Format(pSQLCount, "@NUMPRT=") +
                    "IF @NUMPRT<" + pMaxPrtForDetails.ToString() + " BEGIN" + Environment.NewLine +
                    _sql + Environment.NewLine + _whereForMultiPrtFilter + Environment.NewLine + pSQL + Environment.NewLine +
                    _orderByForMultiPrtFilter + Environment.NewLine +
                    "END " + Environment.NewLine +
                    "ELSE BEGIN" + Environment.NewLine +
                    _TEST_sql + Environment.NewLine + _whereForMultiPrtFilter + Environment.NewLine + pSQL + Environment.NewLine +
                    _TEST_orderByForMultiPrtFilter + Environment.NewLine +
                    "END ";
                return _retVal;
            }
            /// <summary>
            /// One row's column values, indexed in SELECT order. It stays null until Buffer is
            /// assigned, so every property before that throws NullReferenceException.
            /// </summary>
            private object[] _buffer;
            /// <summary>
            /// Collects each array assigned through Buffer, in assignment order. It is created on
            /// the first assignment.
            /// </summary>
            public ArrayList ReadObject;
            /// <summary>
            /// Upper-cases the name and lets DORSARIOSetBuffer find it in _fieldList. A null
            /// FieldName throws at ToUpper.
            /// </summary>
            public object GetFieldValueByName(string FieldName)
            {
                return DORSARIOSetBuffer.GetFieldValueByName(_buffer, _fieldList, FieldName.ToUpper());
            }
            /// <summary>
            /// Same name lookup as GetFieldValueByName. The new value is stored as a string, unlike
            /// the int setters, which store boxed ints.
            /// </summary>
            public void SetFieldValueByName(string FieldName, string newValue)
            {
                DORSARIOSetBuffer.SetFieldValueByName(_buffer, _fieldList, FieldName.ToUpper(), newValue);
            }
            /// <summary>
            /// Each property reads and writes one fixed _buffer index that must match the SELECT
            /// column position. Adding or moving a column in the queries means shifting these
            /// indexes too. Text getters turn null or DBNull into ""; int getters turn them into
            /// -1.
            /// </summary>
            public int Banca
            {
                get { return _GetValueInt(_buffer[0]); }
                set { _buffer[0] = value; }
            }
            public string CodPratica
            {
                get { return _GetValue(_buffer[1]); }
                set { _buffer[1] = value; }
            }
            public string DescrizionePrt
            {
                get { return _GetValue(_buffer[2]); }
                set { _buffer[2] = value; }
            }
            public string DescrizioneEstesaPrt
            {
                get { return _GetValue(_buffer[3]); }
                set { _buffer[3] = value; }
            }
            public string PeriodoRif
            {
                get { return _GetValue(_buffer[4]); }
                set { _buffer[4] = value; }
            }
            public string TipologiaPrt
            {
                get { return _GetValue(_buffer[5]); }
                set { _buffer[5] = value; }
            }
            public string Modalita
            {
                get { return _GetValue(_buffer[6]); }
                set { _buffer[6] = value; }
            }
            public string DataCreazione
            {
                get { return _GetValue(_buffer[7]); }
                set { _buffer[7] = value; }
            }
            public string DataAggiornamento
            {
                get { return _GetValue(_buffer[8]); }
                set { _buffer[8] = value; }
            }
            public string DataEsportazione
            {
                get { return _GetValue(_buffer[9]); }
                set { _buffer[9] = value; }
            }
            public string StatoPratica
            {
                get { return _GetValue(_buffer[10]); }
                set { _buffer[10] = value; }
            }
            public string NumBudgetExport
            {
                get { return _GetValue(_buffer[11]); }
                set { _buffer[11] = value; }
            }
            public string UtenteCreazione
            {
                get { return _GetValue(_buffer[12]); }
                set { _buffer[12] = value; }
            }
            public string UtenteAggiornamento
            {
                get { return _GetValue(_buffer[13]); }
                set { _buffer[13] = value; }
            }
            public string UtenteEsportazione
            {
                get { return _GetValue(_buffer[14]); }
                set { _buffer[14] = value; }
            }
            public string Note
            {
                get { return _GetValue(_buffer[15]); }
                set { _buffer[15] = value; }
            }
            /// <summary>
            /// For a report reached through VWAREPORTCOLLEGATI, this is the report it is linked
            /// from, while PReport is the linked one. For a phase's own reports the two are equal.
            /// </summary>
            public int PReportContainer
            {
                get { return _GetValueInt(_buffer[16]); }
                set { _buffer[16] = value; }
            }
            public int PReport
            {
                get { return _GetValueInt(_buffer[17]); }
                set { _buffer[17] = value; }
            }
            /// <summary>
            /// Returns -1 for SQLReport rows, which select -1 here, and also for NULL.
            /// </summary>
            public int ProgressivoFase
            {
                get { return _GetValueInt(_buffer[18]); }
                set { _buffer[18] = value; }
            }
            public string Fase
            {
                get { return _GetValue(_buffer[19]); }
                set { _buffer[19] = value; }
            }
            public string DescrizioneFase
            {
                get { return _GetValue(_buffer[20]); }
                set { _buffer[20] = value; }
            }
            /// <summary>
            /// 2000000000 marks a linked report in _sql rows; SQLReport rows give -1.
            /// </summary>
            public int ProgressivoReport
            {
                get { return _GetValueInt(_buffer[21]); }
                set { _buffer[21] = value; }
            }
            public string TipoReport
            {
                get { return _GetValue(_buffer[22]); }
                set { _buffer[22] = value; }
            }
            public string NomeReport
            {
                get { return _GetValue(_buffer[23]); }
                set { _buffer[23] = value; }
            }
            public string TipologiaReport
            {
                get { return _GetValue(_buffer[24]); }
                set { _buffer[24] = value; }
            }
            public string DescrizioneReport
            {
                get { return _GetValue(_buffer[25]); }
                set { _buffer[25] = value; }
            }

            public string FlagManuale
            {
                get { return _GetValue(_buffer[26]); }
                set { _buffer[26] = value; }
            }
            public string NumBudget
            {
                get { return _GetValue(_buffer[27]); }
                set { _buffer[27] = value; }
            }
            public string Versione
            {
                get { return _GetValue(_buffer[28]); }
                set { _buffer[28] = value; }
            }
            /// <summary>
            /// Empty for a report with no parameters, because the LEFT OUTER JOIN then yields NULL.
            /// </summary>
            public string Parametro
            {
                get { return _GetValue(_buffer[29]); }
                set { _buffer[29] = value; }
            }
            public string DescrizioneParametro
            {
                get { return _GetValue(_buffer[30]); }
                set { _buffer[30] = value; }
            }
            public string TipoEntita
            {
                get { return _GetValue(_buffer[31]); }
                set { _buffer[31] = value; }
            }
            public string CodEntita
            {
                get { return _GetValue(_buffer[32]); }
                set { _buffer[32] = value; }
            }
            public string PuntoDiVista
            {
                get { return _GetValue(_buffer[33]); }
                set { _buffer[33] = value; }
            }
            /// <summary>
            /// Goes through _GetValue first, so a null or DBNull value becomes an empty string
            /// before the numeric check.
            /// </summary>
            public int Livello
            {
                get { return _GetValueInt(_GetValue(_buffer[34])); }
                set { _buffer[34] = value; }
            }
            public string ValoriAmmessi
            {
                get { return _GetValue(_buffer[35]); }
                set { _buffer[35] = value; }
            }
            public string ValDefault
            {
                get { return _GetValue(_buffer[36]); }
                set { _buffer[36] = value; }
            }
            public string Cella
            {
                get { return _GetValue(_buffer[37]); }
                set { _buffer[37] = value; }
            }
            public string TipoParam
            {
                get { return _GetValue(_buffer[38]); }
                set { _buffer[38] = value; }
            }
            public int Lunghezza
            {
                get { return _GetValueInt(_GetValue(_buffer[39])); }
                set { _buffer[39] = value; }
            }
            public string ValParam
            {
                get { return _GetValue(_buffer[40]); }
                set { _buffer[40] = value; }
            }
            public string ValParamDescr
            {
                get { return _GetValue(_buffer[41]); }
                set { _buffer[41] = value; }
            }
            /// <summary>
            /// Kept as text, so NULL from the NDG LEFT OUTER JOIN reads as "" rather than -1.
            /// </summary>
            public string ProgressivoNdg
            {
                get { return _GetValue(_buffer[42]); }
                set { _buffer[42] = value; }
            }
            public string Ndg
            {
                get { return _GetValue(_buffer[43]); }
                set { _buffer[43] = value; }
            }
            public string Intestazione
            {
                get { return _GetValue(_buffer[44]); }
                set { _buffer[44] = value; }
            }
            /// <summary>
            /// Text, so a SQLReport row reads "-1" here rather than an int.
            /// </summary>
            public string Rilevanza
            {
                get { return _GetValue(_buffer[45]); }
                set { _buffer[45] = value; }
            }
            /// <summary>
            /// Indexes 46 to 54 exist only if the query had nine columns in place of
            /// §SQLFORSOTTOPRATICA§. SQLReport rows stop at 45, so these getters need a buffer long
            /// enough to hold them.
            /// </summary>
            public string TipologiaPratica
            {
                get { return _GetValue(_buffer[46]); }
                set { _buffer[46] = value; }
            }
            public string DataEsportazionePratica
            {
                get { return _GetValue(_buffer[47]); }
                set { _buffer[47] = value; }
            }
            public string UtenteEsportazionePratica
            {
                get { return _GetValue(_buffer[48]); }
                set { _buffer[48] = value; }
            }
            public string SottoPratica
            {
                get { return _GetValue(_buffer[49]); }
                set { _buffer[49] = value; }
            }
            public string StatoSottoPratica
            {
                get { return _GetValue(_buffer[50]); }
                set { _buffer[50] = value; }
            }
            public string DataAttivazioneSottoPratica
            {
                get { return _GetValue(_buffer[51]); }
                set { _buffer[51] = value; }
            }
            public string DataEsportazioneSottoPratica
            {
                get { return _GetValue(_buffer[52]); }
                set { _buffer[52] = value; }
            }
            public string UtenteAttivazioneSottoPratica
            {
                get { return _GetValue(_buffer[53]); }
                set { _buffer[53] = value; }
            }
            public string UtenteEsportazioneSottoPratica
            {
                get { return _GetValue(_buffer[54]); }
                set { _buffer[54] = value; }
            }
            /// <summary>
            /// Assigning a row both makes it current and appends the same array reference to
            /// ReadObject. Assigning the same array twice therefore adds it twice. Since this is a
            /// struct, a copy taken before the first assignment does not share the list created
            /// later.
            /// </summary>
            public object[] Buffer
            {
                get { return _buffer; }
                set { _buffer = value; if (ReadObject == null) ReadObject = new ArrayList(); ReadObject.Add(_buffer); }
            }
            /// <summary>
            /// Converts any non-null, non-DBNull value with ToString. For example, an int 7 becomes
            /// "7" and DBNull becomes "".
            /// </summary>
            string _GetValue(object pObj)
            {
                if (pObj != null && pObj != DBNull.Value)
                    return pObj.ToString();
                else
                    return "";
            }
            /// <summary>
            /// Returns -1 for null, DBNull or text that Comune.IsNumeric rejects. For example, "12"
            /// gives 12 and "abc" gives -1. Text that passes IsNumeric but is not a whole number
            /// within Int32 range makes Convert.ToInt32 throw.
            /// </summary>
            int _GetValueInt(object pObj)
            {
                if (pObj != null && pObj != DBNull.Value && Comune.IsNumeric(pObj.ToString()))
                    return Convert.ToInt32(pObj.ToString());
                else
                    return -1;
            }
        }
    }
}
