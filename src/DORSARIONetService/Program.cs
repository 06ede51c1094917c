using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using DORSARIOLogger;
using NorbeNix;
using NorbeNix.DORSARIONetService01.Export;
using NorbeNix.DORSARIONetService01.Poller;

namespace DORSARIONetService
{
    /// <summary>
    /// The start of the services, configured by App.config:
    /// "DORSARIONetService01.exe &lt;input file&gt; …" runs the automatic variations worker on each file in turn;
    /// "… --v12 &lt;input file&gt; …" runs it in the V12 automatic context;
    /// "DORSARIONetService01.exe export" and "… delete" run the export batch.
    /// The exit code is 0 when every run ended well, 1 otherwise. Ctrl+C asks the worker in run
    /// to stop (it writes the lines read in &lt;input&gt;.spy) and skips the files after it.
    /// </summary>
    public class Program
    {
        private static bool _canceled;

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Uso: DORSARIONetService01.exe [--v12] <file di input> ... | export | delete");
                return 1;
            }
            if (args[0] == "export" || args[0] == "delete")
                return _ExportBatch(args[0] == "export");
            string parms = ConfigurationManager.AppSettings["WorkerParameters"];
            string[] files = args;
            Func<string, DORSARIOProcFileWorker> worker;
            if (args[0] == "--v12")
            {
                // "--v12 <input file> …": the worker in the V12 automatic context, on the V12 platform's
                // configuration V12Config of the file V12CNFGConnString, for the application V12Application.
                files = args.Skip(1).ToArray();
                worker = file => new DORSARIOProcFileWorker(file, new StringBuilder(parms),
                    new[] { "V12Config", "V12CNFGConnString", "V12Application" }.ToDictionary(k => k, k => ConfigurationManager.AppSettings[k]));
            }
            else
            {
                PropertyBag bag = new PropertyBag(ConfigurationManager.AppSettings["ConfigConnectionString"], ConfigurationManager.AppSettings["ConfigTable"]);
                DORSARIODiaWriter writer = new DORSARIODiaWriter(ConfigurationManager.AppSettings["LogFile"]);
                worker = file => new DORSARIOProcFileWorker(file, bag, writer, new StringBuilder(parms));
            }

            int exitCode = 0;
            foreach (string file in files)
                if (!_canceled && !_Run(worker(file)))
                    exitCode = 1;
            return exitCode;
        }

        /// <summary>Runs the worker on a thread of its own, printing its messages; true when it ends done.</summary>
        private static bool _Run(DORSARIOProcFileWorker pWorker)
        {
            bool done = false;
            ManualResetEvent end = new ManualResetEvent(false);
            pWorker.Message += (s, e) => Console.WriteLine(e.Message);
            pWorker.Done += (s, e) => { done = true; end.Set(); };
            pWorker.Canceled += (s, e) => end.Set();
            pWorker.Error += (s, e) => { Console.Error.WriteLine(e.ThreadError); end.Set(); };
            ConsoleCancelEventHandler stop = (s, e) => { e.Cancel = true; _canceled = true; pWorker.Cancel(); };
            Console.CancelKeyPress += stop;
            new Thread(pWorker.Elabora).Start();
            end.WaitOne();
            Console.CancelKeyPress -= stop;
            return done;
        }

        /// <summary>
        /// Runs the export batch with the parameters of App.config: every field of DORSARIOInitParam
        /// is read from the key "Export.&lt;field&gt;", the connection from the service's own keys.
        /// </summary>
        private static int _ExportBatch(bool pExport)
        {
            object param = new DORSARIOInitParam();
            foreach (FieldInfo field in typeof(DORSARIOInitParam).GetFields())
            {
                string value = ConfigurationManager.AppSettings["Export." + field.Name] ?? "";
                field.SetValue(param, field.FieldType == typeof(bool) ? (object)(value == "S") : value);
            }
            DORSARIOInitParam init = (DORSARIOInitParam)param;
            init.ConnString = ConfigurationManager.AppSettings["ConfigConnectionString"];
            init.TableConfig = ConfigurationManager.AppSettings["ConfigTable"];
            init.LogFile = ConfigurationManager.AppSettings["LogFile"];
            DORSARIOExportBatch batch = new DORSARIOExportBatch(init);
            if (pExport)
                batch.Export();
            else
                batch.Delete();
            return 0;
        }
    }
}
