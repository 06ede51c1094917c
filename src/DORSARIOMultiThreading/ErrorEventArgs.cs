using System;

namespace DORSARIOMultiThreading
{
    /// <summary>The error that ended the work of a thread.</summary>
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(int pIdThread, Exception pError)
        {
            IdThread = pIdThread;
            ThreadError = pError;
        }

        public int IdThread { get; private set; }
        public Exception ThreadError { get; private set; }
    }
}
