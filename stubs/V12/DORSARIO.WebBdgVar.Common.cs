// Stand-in for the V12 web platform's budget-variation helpers (see DORSARIO.WebBudget.Common.cs).
using System;
using DORSARIO.WebShell;
using DORSARIO.WebBdgVar.Common.Model;
using DORSARIODataManager;

namespace DORSARIO.WebBdgVar.Common
{
    public static class WebBdgVarHelper
    {
        public static BdgVarOption GetOption(ShellHelper pShell, string pBanca) { throw new NotImplementedException(); }
        public static string GetLastReportVersion(RDBDBDefinition pDBWebBudget, string pTipoReport, string pNomeReport) { throw new NotImplementedException(); }
        public static void SavePackgeToFS(RDBDBDefinition pDBWebBudget, int pPReport, int pVersione, string pPath) { throw new NotImplementedException(); }
        public static void SaveReportToFS(RDBDBDefinition pDBWebBudget, int pPReport, int pVersione, string pPath) { throw new NotImplementedException(); }
    }
}
