namespace DORSARIOLogger
{
    /// <summary>
    /// Kind of a log message. The files name the same kinds in several spellings (Italian, English,
    /// prefixed); the synonyms share one value so that the level thresholds treat them alike.
    /// </summary>
    public class DORSARIOMessageType
    {
        public enum DORSARIOMessageTypeEnum
        {
            Error = 0,
            ERROR = Error,
            DORSARIOMessageTypeError = Error,
            Warning = 1,
            DORSARIOMessageTypeWarning = Warning,
            Info = 2,
            INFORMAZIONE = Info,
            DORSARIOMessageTypeInformation = Info,
            Ok = 3,
            DORSARIOMessageTypeOk = Ok,
            Status = 4,
            Diagnostic = 5,
            DIAGNOSTICA = Diagnostic,
            TRACE = 6,
            Audit = 7
        }

        public static readonly DORSARIOMessageTypeEnum Error = DORSARIOMessageTypeEnum.Error;
        public static readonly DORSARIOMessageTypeEnum Information = DORSARIOMessageTypeEnum.Info;
        public static readonly DORSARIOMessageTypeEnum Debug = DORSARIOMessageTypeEnum.Diagnostic;
    }
}
