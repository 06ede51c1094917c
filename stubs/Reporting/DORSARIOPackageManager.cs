// Stand-in for the reporting engine's package: the engine that runs a report package against the
// budget databases cannot be had here. This plain replacement runs a package the way the callers
// drive it (synchronously, or on a thread through a DORSARIOPkgAsyncRunner that gets done or error)
// and produces no result data, so the project's execution and feedback flow can run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using DORSARIOMultiThreading;

namespace DORSARIOPackageManager
{
    public class DORSARIOPackage : DORSARIOThread, IDisposable
    {
        public class DurationLogEventArgs : EventArgs
        {
            public string Key;
            public DateTime Now;
        }

        public delegate void DurationLogEventHandler(object source, DurationLogEventArgs args);

        public class RecordingProperties
        {
            public bool RecordingFile;
            public string RtxPath;
            public string RtxPathTempFile;
            public string RtxConnectDBDomini;
        }

        public class PublisherProperties
        {
            public string DIUDataAsBuffer;
            public bool ForcePublisherWithNoData;
            public bool TxtInMemory;
            public bool ForceSkipRefreshDescription;
            public string ForceUseAdapter;
        }

        public class PublisherHolder
        {
            public PublisherProperties PP = new PublisherProperties();
        }

        public DORSARIOPackage(string pNameReport, int pBanca)
        {
            NameReport = pNameReport;
            BudgetVarNumPratiche = new string[] { pBanca.ToString() };
        }

        public event DurationLogEventHandler DurationLogForAudit;

        public string NameReport { get; private set; }
        public string[] BudgetVarNumPratiche { get; private set; }
        public string DBAuditConnectionString { get; set; }
        public string RequestUser { get; set; }
        public string RequestContext { get; set; }
        public string RequestAddress { get; set; }
        public WindowsIdentity ThreadIdentity { get; set; }
        public bool FinalValuesStatic { get; set; }
        public bool IncludeZeroValue { get; set; }
        public bool DropTempFinalTable { get; set; } = true;
        public RecordingProperties RecordingFileProperties { get; } = new RecordingProperties();
        public PublisherHolder Publisher { get; } = new PublisherHolder();

        public Hashtable FinalResult { get; private set; }
        public string[] FinalFileResult { get; private set; }
        public MemoryStream[] FinalMemoryResult { get; private set; }
        public Dictionary<string, List<string[,]>> FinalSpecialAreaType { get; private set; }

        /// <summary>Runs the package: the stand-in engine produces no result table, file or area.</summary>
        public void Execute(Hashtable pParams)
        {
            DurationLogForAudit?.Invoke(this, new DurationLogEventArgs { Key = NameReport, Now = DateTime.Now });
            FinalResult = new Hashtable();
            FinalFileResult = new string[0];
            FinalMemoryResult = new MemoryStream[0];
            FinalSpecialAreaType = new Dictionary<string, List<string[,]>>();
            DurationLogForAudit?.Invoke(this, new DurationLogEventArgs { Key = NameReport, Now = DateTime.Now });
        }

        /// <summary>Runs the package on a thread of the runner, which gets done or error with this package as sender.</summary>
        public RDBIPkgAsync ExecuteAsync(DORSARIOPkgAsyncRunner pRunner, object pState, Hashtable pParams)
        {
            pRunner.Run(this, () => Execute(pParams));
            return pRunner;
        }

        public void Dispose()
        {
        }
    }
}
