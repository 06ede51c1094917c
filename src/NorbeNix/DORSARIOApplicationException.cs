using System;

namespace NorbeNix
{
    /// <summary>An error of the application: the class that raised it, a code and the message.</summary>
    public class DORSARIOApplicationException : Exception
    {
        public DORSARIOApplicationException(Type pSourceType, int pCode, string pMessage)
            : base(pMessage)
        {
            SourceType = pSourceType;
            Code = pCode;
        }

        public DORSARIOApplicationException(Type pSourceType, string pMessage)
            : this(pSourceType, 0, pMessage)
        {
        }

        public Type SourceType { get; private set; }
        public int Code { get; private set; }
    }
}
