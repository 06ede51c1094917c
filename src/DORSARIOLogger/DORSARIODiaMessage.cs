/*
 * Holds one log record, stamped with the local time when it is built, and renders it as
 * tab-separated text for the text log. Every public constructor forwards to the single private
 * one. Fields a constructor does not take are filled with null, zero or no details. ToString puts
 * time, kind, source, code/level, user, elapsed time and text on one line, with any exception on
 * the lines after.
 */
using System;

namespace DORSARIOLogger
{
    /// <summary>
    /// One log record: kind, source (the operation), two numeric codes, the user, the elapsed time
    /// in milliseconds, the text and the exception, if any.
    /// </summary>
    public class DORSARIODiaMessage
    {
        /// <summary>Kinds of operation a message can be tagged with; used as bit flags.</summary>
        [Flags]
        public enum OpLog
        {
            /// <summary>
            /// The values are powers of two so kinds can be combined, e.g. RunLog | FeedUdvL is 3.
            /// </summary>
            RunLog = 1,
            FeedUdvL = 2
        }

        public DORSARIOMessageType.DORSARIOMessageTypeEnum Type { get; private set; }
        public string Source { get; private set; }
        public int Code { get; private set; }
        public int Level { get; private set; }
        public string User { get; private set; }
        public double ElapsedMs { get; private set; }
        public string Text { get; private set; }
        public Exception Error { get; private set; }
        public string[] Details { get; private set; }
        public DateTime Time { get; private set; }
        /// <summary>Reference of the record, quoted in the state rows of the process it belongs to.</summary>
        public string ProcessReference { get; private set; }

        /// <summary>
        /// The setters are private, so values are set only here. The time is read once and shared
        /// by Time and ProcessReference.
        /// </summary>
        private DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum pType, string pSource, int pCode, int pLevel,
            string pUser, double pElapsedMs, string pText, Exception pError, string[] pDetails)
        {
            Type = pType; Source = pSource; Code = pCode; Level = pLevel; User = pUser; ElapsedMs = pElapsedMs;
            Text = pText; Error = pError; Details = pDetails; Time = DateTime.Now;
            // The format is the time to the millisecond, a dash, then the thread id, e.g. a value
            // ending in -7 for thread 7. Two records built in the same millisecond on the same
            // thread get the same reference.
            ProcessReference = Time.ToString("yyyyMMddHHmmssfff") + "-" + System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        public DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum pType, string pSource, int pCode, int pLevel, string pText)
            : this(pType, pSource, pCode, pLevel, null, 0, pText, null, null) { }

        public DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum pType, string pSource, int pCode, int pLevel, string pText, Exception pError)
            : this(pType, pSource, pCode, pLevel, null, 0, pText, pError, null) { }

        /// <summary>
        /// The text is taken from the exception's message; a null exception gives a null text
        /// instead of throwing.
        /// </summary>
        public DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum pType, string pSource, int pCode, int pLevel, Exception pError)
            : this(pType, pSource, pCode, pLevel, null, 0, pError?.Message, pError, null) { }

        public DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum pType, string pSource, int pCode, int pLevel, Exception pError, string pText)
            : this(pType, pSource, pCode, pLevel, null, 0, pText, pError, null) { }

        public DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum pType, string pSource, int pCode, int pLevel, double pElapsedMs, string pText)
            : this(pType, pSource, pCode, pLevel, null, pElapsedMs, pText, null, null) { }

        public DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum pType, string pSource, int pCode, int pLevel, string pUser, Exception pError, string pText)
            : this(pType, pSource, pCode, pLevel, pUser, 0, pText, pError, null) { }

        /// <summary>
        /// The overloads that take a user take no level, so Level is 0 for them.
        /// </summary>
        public DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum pType, string pSource, int pCode, string pUser, double pElapsedMs, string pText)
            : this(pType, pSource, pCode, 0, pUser, pElapsedMs, pText, null, null) { }

        public DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum pType, string pSource, int pCode, string pUser, double pElapsedMs, string pText, Exception pError)
            : this(pType, pSource, pCode, 0, pUser, pElapsedMs, pText, pError, null) { }

        public DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum pType, string pSource, int pCode, string pUser, double pElapsedMs, string pText, Exception pError, string[] pDetails)
            : this(pType, pSource, pCode, 0, pUser, pElapsedMs, pText, pError, pDetails) { }

        public override string ToString()
        {
            // An elapsed time of 0 or less leaves its column empty; otherwise it is rounded to
            // whole milliseconds, e.g. 1234.6 gives 1235ms. A null user also gives an empty
            // column, so the columns keep their places.
            string s = Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + Type + "\t" + Source + "\t" + Code + "/" + Level
                + "\t" + (User ?? "") + "\t" + (ElapsedMs > 0 ? ElapsedMs.ToString("0") + "ms" : "") + "\t" + Text;
            // Details go after the text as one more tab column, joined with '|'.
            if (Details != null) s += "\t" + string.Join("|", Details);
            // The exception's own ToString (type, message and stack trace) follows on new lines.
            if (Error != null) s += Environment.NewLine + Error;
            return s;
        }
    }
}
