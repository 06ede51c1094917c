namespace DORSARIOLogger
{
    /// <summary>Part of a process a message belongs to; its value is the log level the message is written at.</summary>
    public enum DORSARIODiaMessageSegment
    {
        Header = 0,
        Debugging = 10
    }
}
