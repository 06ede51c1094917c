// Stand-in for the V12 web platform's budget-variation helpers (see DORSARIO.WebBudget.Common.cs):
// the budget option of the configuration (PdvBanks, or PdvBanks_<bank> for one bank) and the
// documents of the reports, which the platform keeps by version in the web database
// (VWDReportDocumenti: TIPO_DOCUMENTO 'R' the report, 'P' its package).
using System;
using System.Data.SqlClient;
using System.IO;
using DORSARIO.WebShell;
using DORSARIO.WebBdgVar.Common.Model;
using DORSARIODataManager;

namespace DORSARIO.WebBdgVar.Common
{
    public static class WebBdgVarHelper
    {
        public static BdgVarOption GetOption(ShellHelper pShell, string pBanca)
        {
            return new BdgVarOption { PdvBanks = (pShell.GetConfigValue("PdvBanks_" + pBanca, null) ?? pShell.GetConfigValue("PdvBanks", "")).ToString() };
        }

        /// <summary>The last version of the report in three digits ("000"); "" when it has none.</summary>
        public static string GetLastReportVersion(RDBDBDefinition pDBWebBudget, string pTipoReport, string pNomeReport)
        {
            using (DORSARIOConnection cn = new DORSARIOConnection(pDBWebBudget))
            {
                object version = cn.GetSingleValue("SELECT MAX(D.VERSIONE) FROM VWDReportDocumenti AS D INNER JOIN VWDReport AS R ON D.P_REPORT=R.P_REPORT "
                    + "WHERE R.TIPO_REPORT=@TIPO_REPORT AND R.NOME_REPORT=@NOME_REPORT AND D.TIPO_DOCUMENTO='R'",
                    new SqlParameter("@TIPO_REPORT", pTipoReport ?? ""), new SqlParameter("@NOME_REPORT", pNomeReport ?? ""));
                return version == null || version == DBNull.Value ? "" : Convert.ToInt32(version).ToString("000");
            }
        }

        public static void SavePackgeToFS(RDBDBDefinition pDBWebBudget, int pPReport, int pVersione, string pPath)
        {
            _SaveToFS(pDBWebBudget, "P", pPReport, pVersione, pPath);
        }

        public static void SaveReportToFS(RDBDBDefinition pDBWebBudget, int pPReport, int pVersione, string pPath)
        {
            _SaveToFS(pDBWebBudget, "R", pPReport, pVersione, pPath);
        }

        private static void _SaveToFS(RDBDBDefinition pDBWebBudget, string pTipoDocumento, int pPReport, int pVersione, string pPath)
        {
            object documento;
            using (DORSARIOConnection cn = new DORSARIOConnection(pDBWebBudget))
                documento = cn.GetSingleValue("SELECT DOCUMENTO FROM VWDReportDocumenti WHERE P_REPORT=@P_REPORT AND VERSIONE=@VERSIONE AND TIPO_DOCUMENTO=@TIPO",
                    new SqlParameter("@P_REPORT", pPReport), new SqlParameter("@VERSIONE", pVersione), new SqlParameter("@TIPO", pTipoDocumento));
            if (documento == null || documento == DBNull.Value)
                throw new FileNotFoundException("Documento " + pTipoDocumento + " del report " + pPReport + " versione " + pVersione + " non trovato.", pPath);
            string path = pPath.Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, documento.ToString());
        }
    }
}
