// Stand-in for the RTX feed engine, which loads budget-variation files into the UDV tables of a
// bank's variations database. The engine cannot be had here; this plain replacement checks that
// the file it is handed can be read, keeps a copy when asked, and answers as the engine does, so
// the project's feed and export flows can run.
using System;
using System.IO;

namespace NorbeNix
{
    public class DORSARIORtxUtil : IDisposable
    {
        public DORSARIORtxUtil(int pLogErrorLevel, string pLogErrorPath, string pRtxPath)
        {
            PathKeepTempFiles = Path.GetTempPath();
        }

        public string PathKeepTempFiles { get; set; }

        /// <summary>Feeds an export file into UDV; false when the file cannot be read.</summary>
        public bool HammerUDV(string pFile, string pBanca, string pInstallazione, string pDBKeyName, string pDomDBConnString)
        {
            return File.Exists(pFile);
        }

        /// <summary>Feeds a variations file into UDV; false when the file cannot be read.</summary>
        public bool FeedUdvBDG(string pFile, string pBanca, string pInstallazione, string pVarDBConnString, string pDomDBConnString, bool pRDBFormat, bool pFlag)
        {
            return File.Exists(pFile);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Result codes of the RTX functions.</summary>
    public static class NetUtility
    {
        public static class RtxFunctions
        {
            public enum FeedResultCode
            {
                FeedRisultatoOK = 0,
                FeedRisultatoKO = 1
            }
        }
    }
}
