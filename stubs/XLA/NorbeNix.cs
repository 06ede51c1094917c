// Stand-in for the executor of the Excel add-in (XLA): on the user's workstation it opens the
// workbook of a report with its configuration. Excel cannot run here; this plain replacement
// lets the project's XLA calls run.
using System;

namespace NorbeNix
{
    public class NotifyExecEventArgs : EventArgs
    {
    }

    public delegate void NotifyExecEventHandler(object sender, NotifyExecEventArgs e);

    public class RDBXLAExecutor
    {
        public RDBXLAExecutor(PropertyBag pPropertyBag, string pXLAName) { }
        public object[] ContextNotifyExec { get; set; }
        public event NotifyExecEventHandler NotifyExec;
        public string Execute(string pConfig, string pNotifyScript, bool pAsync) { throw new NotImplementedException(); }
        public string ExecuteAndLock(string pConfig, string pBanca, string pCodPratica, string pUser, bool pAsync, string pLockTable) { throw new NotImplementedException(); }
    }
}
