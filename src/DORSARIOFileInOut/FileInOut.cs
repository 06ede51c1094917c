/*
 * Builds one line for each report request and appends it to a daily file under the property bag's
 * LOG_FOLDER. The line takes the start, end and text passed in, plus the public request fields the
 * caller sets beforehand. A failed write is not thrown back. If a log writer was given, the
 * failure goes to it as an error message.
 */
using System;
using System.IO;
using DORSARIOLogger;
using NorbeNix;

namespace DORSARIOFileInOut
{
    /// <summary>
    /// The web log of report requests, written when LOG_FOLDER is set: one line a request,
    /// appended to &lt;LOG_FOLDER&gt;\LogWeb_&lt;yyyyMMdd&gt;.txt, with its fields separated by ';'.
    /// </summary>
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

        /// <summary>Appends the request: start;end;bank;user;report;type;name;period;manager;parameters;text.</summary>
        public void WriteLogFile(string pText, string pStart, string pEnd)
        {
            // The date in the name starts a new file each day. Trailing backslashes are trimmed so
            // folder and name join with one separator, e.g. C:\logs\ gives
            // C:\logs\LogWeb_yyyyMMdd.txt.
            string file = _propBag[_propBag.LOG_FOLDER].ToString().TrimEnd('\\') + "\\LogWeb_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            try
            {
                // Null fields are written as empty fields, and gestore is written as S or N.
                File.AppendAllText(file, string.Join(";", pStart, pEnd, banca, utente, PReport, tipoReport, nomeReport, periodoRif, gestore ? "S" : "N", parametri, pText) + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // With no log writer the write error is lost. Otherwise it is logged as an Error
                // with code 0 and level 1, naming the file.
                if (_logWriter != null)
                    _logWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Log web", 0, 1, ex, "Scrittura del log web in " + file));
            }
        }
    }
}
