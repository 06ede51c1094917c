using System;
using DORSARIOLogger;
using NorbeNix;

namespace DORSARIOFileInOut
{
    /// <summary>The web log of report requests, written when LOG_FOLDER is set.</summary>
    public class FileInOut
    {
        private readonly PropertyBag _propBag;
        private readonly DORSARIODiaWriter _logWriter;

        public FileInOut(PropertyBag pPropertyBag, DORSARIODiaWriter pLogWriter)
        {
            _propBag = pPropertyBag;
            _logWriter = pLogWriter;
        }

        public string banca;
        public string tipoReport;
        public string nomeReport;
        public string periodoRif;
        public string parametri;
        public string utente;
        public string PReport;
        public bool gestore;

        public void WriteLogFile(string pText, string pStart, string pEnd)
        {
            throw new NotImplementedException();
        }
    }
}
