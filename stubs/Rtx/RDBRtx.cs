// Stand-in for the RTX feed engine's in-memory feed (FeedUdvL); see NorbeNix.cs. It reads the
// streams or the file it is handed and answers as the engine does, writing no UDV rows.
using System.IO;

namespace RDBRtx
{
    public enum eTipoEvento
    {
        Info,
        Errore
    }

    public delegate void TraceEventHandler(eTipoEvento te, string message);

    /// <summary>Options of a feed, as "KEY=value" strings.</summary>
    public class dParams
    {
        public dParams(string[] pOptions)
        {
            Options = pOptions;
        }

        public string[] Options { get; private set; }
    }

    public class FeedUdvL
    {
        public FeedUdvL(string pDomDBConnString, string pVarDBConnString, string pInstallazione, int pLogLevel, dParams pParams)
        {
        }

        public event TraceEventHandler eRtxTrace;

        /// <summary>Feeds the streams; no output file is left.</summary>
        public int Run(MemoryStream[] pMemories, out string[] pOutFiles)
        {
            pOutFiles = new string[0];
            eRtxTrace?.Invoke(eTipoEvento.Info, "Streams: " + pMemories.Length);
            return (int)NorbeNix.NetUtility.RtxFunctions.FeedResultCode.FeedRisultatoOK;
        }

        /// <summary>Feeds the file; a file that cannot be read is an error.</summary>
        public int Run(string pFile, string pRejectsFile)
        {
            if (File.Exists(pFile))
                return (int)NorbeNix.NetUtility.RtxFunctions.FeedResultCode.FeedRisultatoOK;
            eRtxTrace?.Invoke(eTipoEvento.Errore, "File non trovato: " + pFile);
            return (int)NorbeNix.NetUtility.RtxFunctions.FeedResultCode.FeedRisultatoKO;
        }
    }
}
