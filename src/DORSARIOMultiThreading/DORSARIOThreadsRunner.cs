using System;
using System.Collections.Generic;
using System.Threading;

namespace DORSARIOMultiThreading
{
    /// <summary>
    /// Runs units of work on threads and keeps them "in run" from their start until their done or
    /// error handler has finished; derived runners handle the end of the work by overriding the
    /// two handlers and calling the base ones last.
    /// </summary>
    public class DORSARIOThreadsRunner : IDisposable
    {
        private readonly Dictionary<DORSARIOThread, Thread> _inRun = new Dictionary<DORSARIOThread, Thread>();

        /// <summary>Works asked for by the done or error handler running on this thread, started when it ends.</summary>
        [ThreadStatic]
        private static List<Thread> _startAfterHandler;

        /// <summary>
        /// Starts pWork on a new thread; its end raises done, or error with what it threw. The thread
        /// keeps the process alive until the work and its handlers end. A work asked for by a done or
        /// error handler (the next report of a pratica) is in run at once but starts when that
        /// handler has ended, so that the handler's own updates come before the new work's end.
        /// </summary>
        public void Run(DORSARIOThread pThread, Action pWork)
        {
            pThread.Done += DORSARIOThread_Done;
            pThread.Error += DORSARIOThread_Error;
            Thread thread = new Thread(() =>
            {
                try
                {
                    pWork();
                    _Handle(() => pThread.FireDone(pThread.IdThread));
                }
                catch (ThreadAbortException)
                {
                    Thread.ResetAbort();
                }
                catch (Exception ex)
                {
                    _Handle(() => pThread.FireError(pThread.IdThread, ex));
                }
            });
            lock (_inRun) _inRun[pThread] = thread;
            if (_startAfterHandler != null)
                _startAfterHandler.Add(thread);
            else
                thread.Start();
        }

        private static void _Handle(Action pFire)
        {
            _startAfterHandler = new List<Thread>();
            try
            {
                pFire();
            }
            finally
            {
                List<Thread> start = _startAfterHandler;
                _startAfterHandler = null;
                foreach (Thread thread in start)
                    thread.Start();
            }
        }

        /// <summary>True while some work started by this runner has not finished being handled.</summary>
        public bool ThreadsInRunAndStateInRun
        {
            get { lock (_inRun) return _inRun.Count > 0; }
        }

        /// <summary>Stops every work still in run; none of them reaches its done or error handler.</summary>
        public void CancelAllThreadInRun()
        {
            lock (_inRun)
            {
                foreach (KeyValuePair<DORSARIOThread, Thread> run in _inRun)
                {
                    run.Key.Cancel();
                    run.Key.Done -= DORSARIOThread_Done;
                    run.Key.Error -= DORSARIOThread_Error;
                    if (run.Value != Thread.CurrentThread) run.Value.Abort();
                }
                _inRun.Clear();
            }
        }

        public virtual void DORSARIOThread_Done(object sender, DoneEventArgs e)
        {
            _EndRun(sender);
        }

        public virtual void DORSARIOThread_Error(object sender, ErrorEventArgs e)
        {
            _EndRun(sender);
        }

        private void _EndRun(object pSender)
        {
            DORSARIOThread thread = pSender as DORSARIOThread;
            if (thread == null) return;
            thread.Done -= DORSARIOThread_Done;
            thread.Error -= DORSARIOThread_Error;
            lock (_inRun) _inRun.Remove(thread);
        }

        public void Dispose()
        {
            CancelAllThreadInRun();
        }
    }
}
