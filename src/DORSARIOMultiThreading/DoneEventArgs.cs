using System;

namespace DORSARIOMultiThreading
{
    /// <summary>The end of the work of a thread.</summary>
    public class DoneEventArgs : EventArgs
    {
        public DoneEventArgs(int pIdThread)
        {
            IdThread = pIdThread;
        }

        public int IdThread { get; private set; }
    }
}
