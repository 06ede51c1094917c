/*
 * Holds the settings as an array of positions: the Buffer setter splits text into it, the getters
 * read fixed positions, and the Buffer getter joins it back, so a change to LogPointer shows in
 * the next Buffer.
 */
using System;

namespace NorbeNix
{
    /// <summary>
    /// The reporting settings, kept as one buffer of fields separated by ';' (REPORTING_PROP):
    /// LogPointer;LogThresholdLevel;SaveTemporaryTable;DoStaticTable;EnableMultiThreadForRun;
    /// EnableMultiThreadForSlice;NameDBStaticTemp. Flags are "S" or "N"; a missing field is empty.
    /// </summary>
    public class TrkReportingProperty
    {
        private string[] _fields = new string[7];

        public string Buffer
        {
            get { return string.Join(";", _fields); }
            set
            {
                string[] fields = (value ?? "").Split(';');
                // At least seven slots keep indices 0–6 in range, and extra fields survive a round
                // trip; "X;5" gives {"X","5", five nulls} and reads back as "X;5;;;;;".
                _fields = new string[Math.Max(7, fields.Length)];
                Array.Copy(fields, _fields, fields.Length);
            }
        }

        private string _Get(int pIndex) { return _fields[pIndex] ?? ""; }

        public string LogPointer { get { return _Get(0); } set { _fields[0] = value; } }
        /// <summary>
        /// Empty or non-numeric text gives 0.
        /// </summary>
        public int LogThresholdLevel { get { int level; return int.TryParse(_Get(1), out level) ? level : 0; } }
        /// <summary>
        /// The comparison is case-sensitive, so "s" reads as false.
        /// </summary>
        public bool SaveTemporaryTable { get { return _Get(2) == "S"; } }
        public bool DoStaticTable { get { return _Get(3) == "S"; } }
        public bool EnableMultiThreadForRun { get { return _Get(4) == "S"; } }
        public bool EnableMultiThreadForSlice { get { return _Get(5) == "S"; } }
        public string NameDBStaticTemp { get { return _Get(6); } }
    }
}
