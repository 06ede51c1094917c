using System;
using DORSARIODataManager;
using DORSARIOLogger;

namespace NorbeNix
{
    /// <summary>Budget look-ups and data shared by the budget applications.</summary>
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

        public string GetTE(Ambiente pAmbiente)
        {
            throw new NotImplementedException();
        }

        public string GetCampoDBForTE(DORSARIOConnection pConnection, string pInstallazione, string pAmbiente, string pTipoEntita)
        {
            throw new NotImplementedException();
        }

        public void AzzeraUDV(DORSARIOConnection pConnection, string pBanca, string pNumBudget, string pCampoPratica, string pCodPratica, bool pFlag, string pCampoSottoPratica = null)
        {
            throw new NotImplementedException();
        }

        public string LoadBudgetData(string pBanca, string pCodPratica, string pPReport, string pVersione, string pIdAttivita, string pOther, bool pFlag, string pTable)
        {
            throw new NotImplementedException();
        }

        public bool UpdateBudgetData(string pBanca, string pCodPratica, string pPReport, string pVersione, string pIdAttivita, string pOther, string pData, string pTable, bool pFlag)
        {
            throw new NotImplementedException();
        }
    }
}
