// Stand-in for the executor of the Excel add-in (XLA): it opens the workbook of a report with the
// add-in and its configuration, and the add-in then posts its requests to the web front end.
// Excel cannot run here; this plain replacement hands the configuration over where the add-in
// reads it, <FSSERVICESPATH>XLA\<add-in>_<id>.var.txt, notifies the end of the run and answers ""
// (no error), so the project's XLA calls run.
using System;
using System.IO;
using NorbeNix.DORSARIONetService01;

namespace NorbeNix
{
    public class NotifyExecEventArgs : EventArgs
    {
    }

    public delegate void NotifyExecEventHandler(object sender, NotifyExecEventArgs e);

    public class RDBXLAExecutor
    {
        private readonly PropertyBag _propBag;
        private readonly string _xlaName;

        public RDBXLAExecutor(PropertyBag pPropertyBag, string pXLAName)
        {
            _propBag = pPropertyBag;
            _xlaName = pXLAName;
        }

        public object[] ContextNotifyExec { get; set; }
        public event NotifyExecEventHandler NotifyExec;

        public string Execute(string pConfig, string pNotifyScript, bool pAsync)
        {
            File.WriteAllText(_propBag[_propBag.FSSERVICESPATH].ToString() + "XLA\\" + _xlaName + "_" + Guid.NewGuid().ToString("N") + RDBXLAProperty.ExtensionFile, pConfig);
            NotifyExec?.Invoke(this, new NotifyExecEventArgs());
            return "";
        }

        public string ExecuteAndLock(string pConfig, string pBanca, string pCodPratica, string pUser, bool pAsync, string pLockTable)
        {
            return Execute(pConfig, "", pAsync);
        }
    }
}
