using System;
using System.IO;

namespace DORSARIOLogger
{
    /// <summary>
    /// Text log: each line is appended to the log file, or to DORSARIO.log inside it when the path
    /// names a folder. Writes are serialised across all writers, as several may write to one file.
    /// </summary>
    public class DORSARIODiaWriter
    {
        private readonly string _path;
        private static readonly object _lock = new object();

        public DORSARIODiaWriter(string pLogFile)
        {
            _path = Directory.Exists(pLogFile) ? Path.Combine(pLogFile, "DORSARIO.log") : pLogFile;
        }

        public void WriteLine(string pText)
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(_path, pText + Environment.NewLine);
            }
        }

        public void WriteLog(DORSARIODiaMessage pMessage)
        {
            WriteLine(pMessage.ToString());
        }
    }
}
