using System;
using System.Data.SqlClient;
using DORSARIODataManager;
using DORSARIOLogger;

namespace NorbeNix
{
    /// <summary>
    /// Budget look-ups and data shared by the budget applications: which entity type carries the
    /// pratica code in the budget data of an environment (system option TE_PRATICA in RWDOPT),
    /// which column of the UDV table holds it (READIML), the UDV rows of a pratica, and the DIU
    /// buffers (the data a user typed into a report sheet) of a table such as VWADIU.
    /// </summary>
    public class BudgetComune
    {
        public enum Ambiente
        {
            U,
            VARIAZIONI
        }

        private readonly PropertyBag _propBag;
        private readonly DORSARIODiaWriter _logWriter;

        public BudgetComune(PropertyBag pPropertyBag, DORSARIODiaWriter pLogWriter = null)
        {
            _propBag = pPropertyBag;
            _logWriter = pLogWriter;
        }

        /// <summary>The entity type of the pratica codes in the environment; "" when none is configured.</summary>
        public string GetTE(Ambiente pAmbiente)
        {
            WOption opt = new WOption(_propBag);
            return opt.GetOption(opt.TIPO_SYSTEM, opt.ENTITA_SYSTEM, "TE_PRATICA", pAmbiente.ToString(), "");
        }

        /// <summary>The UDV column that holds the codes of the entity type; "" when none is mapped.</summary>
        public string GetCampoDBForTE(DORSARIOConnection pConnection, string pInstallazione, string pAmbiente, string pTipoEntita)
        {
            object campo = pConnection.GetSingleValue("SELECT CAMPO_DB FROM READIML WHERE BANCA=@BANCA AND ID_APPLICAZIONE=@APPLICAZIONE AND TIPO_ENTITA=@TIPO",
                new SqlParameter("@BANCA", pInstallazione), new SqlParameter("@APPLICAZIONE", pAmbiente), new SqlParameter("@TIPO", pTipoEntita));
            return campo == null || campo == DBNull.Value ? "" : campo.ToString().Trim();
        }

        /// <summary>
        /// Deletes the UDV rows of the pratica in the budgets listed (comma-separated); with the
        /// sub-pratica column, only the rows marked '1' in it.
        /// </summary>
        /// <param name="pCancellaRighe">true from every caller: the rows are deleted</param>
        public void AzzeraUDV(DORSARIOConnection pConnection, string pBanca, string pNumBudget, string pCampoPratica, string pCodPratica, bool pCancellaRighe, string pCampoSottoPratica = null)
        {
            pConnection.ExecuteSql("DELETE FROM REAUDV WHERE BANCA=@BANCA AND " + pCampoPratica + "=@COD_PRATICA"
                + " AND NUM_BUDGET IN (SELECT items FROM DORSARIOSplitNumBudget(@NUM_BUDGET, ','))"
                + (pCampoSottoPratica == null ? "" : " AND " + pCampoSottoPratica + "='1'"),
                new SqlParameter("@BANCA", pBanca), new SqlParameter("@COD_PRATICA", pCodPratica), new SqlParameter("@NUM_BUDGET", pNumBudget ?? ""));
        }

        /// <summary>The DIU buffer saved for the report of the pratica; "" when there is none.</summary>
        public string LoadBudgetData(string pBanca, string pCodPratica, string pPReport, string pVersione, string pIdAttivita, string pOther, bool pFlag, string pTable)
        {
            using (DORSARIOConnection cn = new DORSARIOConnection(_propBag[_propBag.WEBDBSTRING].ToString()))
            {
                object dati = cn.GetSingleValue("SELECT DATI FROM " + pTable + " WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND P_REPORT=@P_REPORT AND VERSIONE=@VERSIONE AND ID_ATTIVITA=@ID_ATTIVITA",
                    _Key(pBanca, pCodPratica, pPReport, pVersione, pIdAttivita));
                return dati == null || dati == DBNull.Value ? "" : dati.ToString();
            }
        }

        /// <summary>Saves the DIU buffer of the report of the pratica, in place of the one saved before.</summary>
        public bool UpdateBudgetData(string pBanca, string pCodPratica, string pPReport, string pVersione, string pIdAttivita, string pOther, string pData, string pTable, bool pFlag)
        {
            try
            {
                using (DORSARIOConnection cn = new DORSARIOConnection(_propBag[_propBag.WEBDBSTRING].ToString()))
                {
                    cn.ExecuteSql("DELETE FROM " + pTable + " WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND P_REPORT=@P_REPORT AND VERSIONE=@VERSIONE AND ID_ATTIVITA=@ID_ATTIVITA",
                        _Key(pBanca, pCodPratica, pPReport, pVersione, pIdAttivita));
                    SqlParameter[] pars = _Key(pBanca, pCodPratica, pPReport, pVersione, pIdAttivita);
                    Array.Resize(ref pars, pars.Length + 1);
                    pars[pars.Length - 1] = new SqlParameter("@DATI", pData);
                    cn.ExecuteSql("INSERT INTO " + pTable + " (BANCA, COD_PRATICA, P_REPORT, VERSIONE, ID_ATTIVITA, DATI) VALUES (@BANCA, @COD_PRATICA, @P_REPORT, @VERSIONE, @ID_ATTIVITA, @DATI)", pars);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (_logWriter != null)
                    _logWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Salvataggio dati DIU", 0, 1, ex, ex.Message));
                return false;
            }
        }

        private static SqlParameter[] _Key(string pBanca, string pCodPratica, string pPReport, string pVersione, string pIdAttivita)
        {
            return new SqlParameter[] { new SqlParameter("@BANCA", pBanca), new SqlParameter("@COD_PRATICA", pCodPratica ?? ""),
                new SqlParameter("@P_REPORT", pPReport), new SqlParameter("@VERSIONE", pVersione ?? "0"), new SqlParameter("@ID_ATTIVITA", pIdAttivita ?? "") };
        }
    }
}
