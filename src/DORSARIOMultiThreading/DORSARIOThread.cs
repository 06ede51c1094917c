using System;
using System.Threading;

namespace DORSARIOMultiThreading
{
    /// <summary>
    /// A unit of work run on a thread of its own; it tells its host how it goes through events:
    /// messages, then one of done, cancelled or error. The host asks it to stop with Cancel.
    /// </summary>
    public class DORSARIOThread
    {
        private static int _lastId;

        public DORSARIOThread()
        {
            IdThread = Interlocked.Increment(ref _lastId);
        }

        public int IdThread { get; set; }
        public bool IsCanceled { get; private set; }

        public event EventHandler<MessageEventArgs> Message;
        public event EventHandler<DoneEventArgs> Done;
        public event EventHandler<DoneEventArgs> Canceled;
        public event EventHandler<ErrorEventArgs> Error;

        public void Cancel()
        {
            IsCanceled = true;
        }

        public void FireMessage(int pIdThread, string pMessage)
        {
            Message?.Invoke(this, new MessageEventArgs(pIdThread, pMessage));
        }

        public void FireDone(int pIdThread)
        {
            Done?.Invoke(this, new DoneEventArgs(pIdThread));
        }

        public void FireCancel(int pIdThread)
        {
            Canceled?.Invoke(this, new DoneEventArgs(pIdThread));
        }

        public void FireError(int pIdThread, Exception pError)
        {
            Error?.Invoke(this, new ErrorEventArgs(pIdThread, pError));
        }
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(int pIdThread, string pMessage)
        {
            IdThread = pIdThread;
            Message = pMessage;
        }

        public int IdThread { get; private set; }
        public string Message { get; private set; }
    }
}
