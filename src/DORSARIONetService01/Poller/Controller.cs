/*
 * Runs requests to create "pratiche" on the thread pool and caps how many are in flight at once.
 * Add packs the arguments and hands them to _RunPrt, which builds a DORSARIOVariazione and calls
 * NuovaPratica. var_AsyncExecutionFeedBack files each feedback package in _queue under a
 * Banca§CodPratica key. _QueueChecker, a background loop started by the first Add, removes a key
 * once none of its packages is still running. _queue and _objectInStart are shared between these
 * threads under _lockObject, and their sum is the in-flight count that Add checks against the
 * limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using NorbeNix;
using DORSARIOLogger;
using DORSARIODataManager;
using System.IO;

namespace NorbeNix.DORSARIONetService01.Poller
{
   public class Controller
   {
       /// <summary>
       /// Passed as the tipologia argument to both NuovaPratica overloads in _RunPrt.
       /// </summary>
       private const string cTipologia = "A";

       /// <summary>
       /// Keyed by Banca§CodPratica and holds every feedback package received for that request.
       /// var_AsyncExecutionFeedBack creates each entry, and _QueueChecker removes it once no
       /// package reports running.
       /// </summary>
       private Dictionary<string, List<DORSARIOPraticaReportFeedback>> _queue = null;
       /// <summary>
       /// Counts requests accepted by Add that have neither produced a first feedback nor failed.
       /// The first feedback moves a request from here into _queue, and a failure before any
       /// feedback drops it.
       /// </summary>
       private int _objectInStart = 0;
       /// <summary>
       /// Current limit on PraticheInRun. Example: a limit of 10 with SERIALIZE_FIRST_PRT=S starts
       /// at 1, so Add accepts a single request, and the limit goes back to 10 when the checker
       /// removes that finished entry.
       /// </summary>
       private int _maxPraticheInRun = 10;
       private int _maxPraticheInRunOk = 0;
       /// <summary>
       /// Value of PublishNotVerboseLog taken at construction; the checker writes it back after
       /// _RunPrt may have switched it to N.
       /// </summary>
       private string _verboseLogOK = "";

       private PropertyBag _propertyBag = null;
       private DORSARIODiaWriter _diaWriter = null;
       /// <summary>
       /// Guards _queue, _objectInStart and the one-time configuration print in _RunPrt.
       /// </summary>
       private object _lockObject = null;

       internal DORSARIOFileUtility.IFileUtility _fileUtility;
       private bool _useFileNavigation = false;

       private bool _trace_var = false;
       
       /// <summary>
       /// Set in the constructor and cleared by the first _RunPrt that reaches the print, so the
       /// configuration is written once per Controller.
       /// </summary>
       private bool _writeIniLog = false;
       private bool _serializeFirstPrt = false;
       private string _nameWriteIniLog = "";
      
       /// <summary>
       /// While false, the checker loop never ends; once true, it exits as soon as PraticheInRun
       /// reaches 0.
       /// </summary>
       public bool StopAtEnd = false;
       /// <summary>
       /// Add sets Running before starting a checker, and the checker sets Ended on exit, so a
       /// later Add starts a fresh checker.
       /// </summary>
       public StateEnum State = StateEnum.Undefined;
       
       private DORSARIOFileUtility.FileNavigationUtility _fn = null;
       
       private DORSARIO.WebBudget.Common.WebCommonBaseHelper _v12basehelper = null;
       #region EVENTS

       public delegate void ControllerEventHandler(object source, PraticaDetails Details);
       public event ControllerEventHandler CreatePratica;
       public event ControllerEventHandler ThreadPraticaError;
       public event ControllerEventHandler QueuerError;
       public event ControllerEventHandler CheckerError;
       public event ControllerEventHandler CreatePraticaError;


       /// <summary>
       /// Example: 3 keys in _queue plus 2 requests still starting gives 5, which Add compares with
       /// _maxPraticheInRun.
       /// </summary>
       public int PraticheInRun { get { return _queue.Count + _objectInStart; } }

       public class PraticaDetails
       {
           public string Key = "";
           public string Banca = "";
           public string CodPratica = "";
           public string PReport { get; set; }
           public Exception Exc { get; set; }
           public string ProgrFile { get; set; }
           public PraticaDetails()
           {

           }
           public PraticaDetails(string Banca, string CodPratica)
           {

               this.Banca = Banca;
               this.CodPratica = CodPratica;

               // Same Banca§CodPratica format that _GetQueueKey builds, so the key matches _queue
               // entries.
               Key = Banca + "§" + CodPratica;

           }

       }
       #endregion

       public enum StateEnum { Undefined, Running, Ended }
       
       public Controller(PropertyBag pPropertyBag, DORSARIODiaWriter pLogWriter, int MaxPraticheInRun, DORSARIOFileUtility.IFileUtility fileUtility)
       {
           _propertyBag = pPropertyBag;
           // The option defaults to S when the bag lacks it, so the read below always finds a
           // value.
           if (!_propertyBag.ContainsKey("PublishNotVerboseLog"))
               _propertyBag.Add("PublishNotVerboseLog", "S");

            _verboseLogOK   = _propertyBag["PublishNotVerboseLog"].ToString();
            
           _maxPraticheInRunOk = MaxPraticheInRun;
           _maxPraticheInRun = MaxPraticheInRun;

           WOption wo = new WOption(_propertyBag);

           // With this option at S, only one request may run until the checker retires the first
           // finished entry.
           if (wo.GetOption(wo.TIPO_SYSTEM, wo.ENTITA_SYSTEM, wo.OPTION_VARIAZIONI_BUDGET, "SERIALIZE_FIRST_PRT", "N") == "S")
           {

               _serializeFirstPrt = true;
               _maxPraticheInRun = 1;
               
           }

           _trace_var = (wo.GetOption(wo.TIPO_SYSTEM, wo.ENTITA_SYSTEM, wo.OPTION_VARIAZIONI_BUDGET, "TRACE_SPOT", "N") == "S");

            _diaWriter = pLogWriter;
            _lockObject = new object();
            _queue = new Dictionary<string, List<DORSARIOPraticaReportFeedback>>();
            
            _writeIniLog = true;

            // One file per Controller: FSSERVICESPATH without a trailing backslash, then \Log\, a
            // 32-hex-digit GUID and .Log.
            _nameWriteIniLog = _propertyBag[_propertyBag.FSSERVICESPATH].ToString().TrimEnd('\\') + "\\Log\\" + System.Guid.NewGuid().ToString("N") + ".Log";
	        
            _fn = fileUtility as DORSARIOFileUtility.FileNavigationUtility;
            _fileUtility = fileUtility;
            
            if (_fn != null)
            {

                _useFileNavigation = true;
                // Templates are copied only when the file utility is a FileNavigationUtility and
                // the code is outside a V12 context.
                if (!V12CommonHelper._IsV12Context) DownloadTemplates();

            }
            _diaWriter.WriteLine("_useFileNavigation is " + _useFileNavigation.ToString());
       }

       /// <summary>
       /// Copies every file in the Template folder under FSSERVICESPATH into Template under
       /// LocalFSServicePath. Each file is downloaded to a random local name and then moved into
       /// place. A failed download throws, which aborts the constructor. A destination that cannot
       /// be deleted is logged and that file is skipped.
       /// </summary>
       private void DownloadTemplates()
       {

            string LocalPath = _propertyBag["LocalFSServicePath"].ToString();
            string FSPath = _propertyBag[_propertyBag.FSSERVICESPATH].ToString();

            _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.TRACE, "DownloadTemplates", 0, 0, string.Format("from {0} to {1}", FSPath, LocalPath)));

            string PathFSTpl = Path.Combine(FSPath, "Template\\"); 
            string PathLocalTpl = Path.Combine(LocalPath, "Template\\");



            if (!Directory.Exists(PathLocalTpl))
                Directory.CreateDirectory(PathLocalTpl);
            
            DORSARIOFileUtility.FileNavigationUtility fn = new DORSARIOFileUtility.FileNavigationUtility();
            string[] TplFiles = fn.GetFiles(PathFSTpl, "*.*");
            foreach (string file in TplFiles)
            {
                string Local_file = NorbeNix.Comune.GetDORSARIORandomFileName(null);
                if (!fn.Download(file, Local_file))
                    throw new Exception(string.Format("Download of '{0}' failed", file));

                string Local_dest = Path.Combine(PathLocalTpl, Path.GetFileName(file));
                if (File.Exists(Local_dest))
                {
                    try
                    { 
                        File.Delete(Local_dest); 
                    } 
                    catch (Exception)
                    {
                        _diaWriter.WriteLine("Error deleting file : " + Local_dest);
                        continue;
                    }
                }

                File.Move(Local_file, Local_dest);

            }

       }

       /// <summary>
       /// Returns false, after a 2 ms sleep, when PraticheInRun has reached the limit, so the
       /// caller can retry. Otherwise it starts the checker if none is running, counts the request
       /// as starting and queues _RunPrt. The object[] order must match the indexes _RunPrt reads.
       /// </summary>
       public bool Add(string pBanca, string pDescrizionePratica, string pModalita, string pPeriodoRif
                    , Hashtable pHTParams, string pUser, string pProgrFile)
       {

            if (PraticheInRun >= _maxPraticheInRun)
            {
                Thread.Sleep(2);
                return false;
            }

            if (State != StateEnum.Running)
            {
                State = StateEnum.Running;
                ThreadPool.QueueUserWorkItem(_QueueChecker);

            }

            // Counted before queuing so that PraticheInRun includes the request before any
            // feedback can arrive.
            lock (_lockObject) { _objectInStart++; }

            if (_trace_var)
                DORSARIODataUtils.TRACE_SPOT(_propertyBag[_propertyBag.WEBDBSTRING].ToString(), new string[] { "0000000000", "Start Thread: " + PraticheInRun.ToString() });

            ThreadPool.QueueUserWorkItem((object state) => _RunPrt(new object[] { pBanca, pDescrizionePratica, pModalita, pPeriodoRif, pHTParams, pUser, pProgrFile }));

            return true;
       }
       
       private void _RunPrt(Object Objects)
       {
            string ProgrFile = "";
            bool feedBack = false;

            try
            {
                string pBanca = (string)((object[]) Objects)[0];
                string pDescrizionePratica = (string)((object[]) Objects)[1];
                string pModalita = (string)((object[]) Objects)[2];
                string pPeriodoRif = (string)((object[]) Objects)[3];
                Hashtable pHTParams = (Hashtable)((object[]) Objects)[4];
                string pUser    = (string)((object[]) Objects)[5];
                ProgrFile       = (string)((object[]) Objects)[6];


                
                DORSARIOVariazione variazione = null;

                if (V12CommonHelper._IsV12Context)
                    variazione = new DORSARIOVariazione(_v12basehelper, this);
                else
                {
                    variazione = new DORSARIOVariazione(_propertyBag, null, _diaWriter, _fileUtility);
                    // Only here does feedback reach _queue. In a V12 context the variazione
                    // receives this Controller instead.
                    variazione.AsyncExecutionFeedBack +=   new DORSARIOVariazione.AsyncExecutionFeedBackHandler(var_AsyncExecutionFeedBack);
                }
                // Notes the first feedback, which moves the request out of "starting", so that a
                // later failure does not count it out a second time.
                variazione.AsyncExecutionFeedBack += (source, pkg) => feedBack = true;

                // Checked again inside the lock so that only one thread prints the configuration.
                // With SERIALIZE_FIRST_PRT, it also sets PublishNotVerboseLog to N until the
                // checker restores it.
                if (_writeIniLog)
                {
                    lock (_lockObject)
                    {
                        if (_writeIniLog)
                            variazione.PrintAutoVarConfig(_nameWriteIniLog, pBanca);

                        if (_serializeFirstPrt)
                            _propertyBag["PublishNotVerboseLog"] = "N";
                        
                        _writeIniLog = false;
                    }
                }

                DORSARIOPratica prt = null;
                // A Modalita that is empty or whitespace selects the overload without it.
                if (pModalita.Trim() != "")
                    prt = variazione.NuovaPratica(pBanca, pDescrizionePratica, cTipologia, pModalita, pPeriodoRif, pHTParams, pUser);
                else
                    prt = variazione.NuovaPratica(pBanca, pDescrizionePratica, cTipologia, pPeriodoRif, pHTParams, pUser);

                if (CreatePratica != null)
                    CreatePratica(this, new PraticaDetails(prt.Banca.ToString(), prt.CodPratica) { ProgrFile = ProgrFile });

            }
            catch (Exception ex)
            {
                
                lock (_lockObject) { if (!feedBack) _objectInStart--; }

                // ProgrFile stays empty if the failure happened while unpacking the arguments.
                if (CreatePraticaError != null)
                    CreatePraticaError(this, new PraticaDetails() { ProgrFile = ProgrFile, Exc = ex });
            }

       }

       /// <summary>
       /// The first package for a key moves the request from starting into _queue, which leaves
       /// PraticheInRun unchanged; later packages are appended to the same list. Any failure, such
       /// as a package that is not a DORSARIOPraticaReportFeedback, raises QueuerError with
       /// whatever details can still be read, or with empty details.
       /// </summary>
       internal void var_AsyncExecutionFeedBack(object source, DORSARIOPackageManager.RDBIPkgAsync pIPkgAsync)
       {
           try
           {
               string Key = _GetQueueKey(pIPkgAsync);

               lock (_lockObject)
               {

                   if (!_queue.ContainsKey(Key))
                   {

                       _objectInStart--;


                       _queue[Key] = new List<DORSARIOPraticaReportFeedback>();

                       if (_trace_var)
                           DORSARIODataUtils.TRACE_SPOT(_propertyBag[_propertyBag.WEBDBSTRING].ToString(), new string[] { ((DORSARIOPraticaReportFeedback) pIPkgAsync).CodPratica, "END CREAZIONE. Thread in run: " + PraticheInRun.ToString() });

                   }

                   _queue[Key].Add((DORSARIOPraticaReportFeedback)pIPkgAsync);

               }
           }
           catch (Exception ex)
           {

               PraticaDetails pplPratica;
               
               try
               {
                    pplPratica = new PraticaDetails(((DORSARIOPraticaReportFeedback)pIPkgAsync).Banca, ((DORSARIOPraticaReportFeedback)pIPkgAsync).CodPratica) { PReport = ((DORSARIOPraticaReportFeedback)pIPkgAsync).PReport, Exc = ex };
                
               }
               catch
               {
                    pplPratica = new PraticaDetails();
                
               }
               
               if (QueuerError != null)
                   QueuerError(this, pplPratica);
           }


       }


       /// <summary>
       /// Both overloads build the key in the same format, so a pratica and its feedback map to the
       /// same entry.
       /// </summary>
       private string _GetQueueKey(DORSARIOPratica pPrt)
       {

           return pPrt.Banca.ToString() + "§" + pPrt.CodPratica;
       }

       private string _GetQueueKey(DORSARIOPackageManager.RDBIPkgAsync pIPkgAsync)
       {
           
           return ((DORSARIOPraticaReportFeedback)(pIPkgAsync)).Banca + "§" + ((DORSARIOPraticaReportFeedback)(pIPkgAsync)).CodPratica;
       }
      
       /// <summary>
       /// Each pass looks at every key under the lock. A key is finished when none of its packages
       /// has ThreadsInRunAndStateInRun. A package that throws while checked is reported through
       /// ThreadPraticaError and counted as not running. Finished packages are disposed, and after
       /// 5 ms their keys are removed under the lock. Any other exception ends the loop with
       /// CheckerError, and the finally block marks the state Ended.
       /// </summary>
       private void _QueueChecker(object ObjectState)
       {
           try
           {

               // Keys are collected and removed in a separate step because the dictionary cannot
               // be changed while it is being enumerated.
               List<string> _keyToRemove = new List<string>();

               while (!StopAtEnd || PraticheInRun > 0)
               {
                   _keyToRemove.Clear();

                   lock (_lockObject)
                   {

                       foreach (KeyValuePair<string, List<DORSARIOPraticaReportFeedback>> item in this._queue)
                       {

                           bool stat_exit = false;
                           
                           foreach (DORSARIOPraticaReportFeedback ipkga in item.Value)
                           {
                               try
                               {

                                   if (ipkga.ThreadsInRunAndStateInRun)
                                   {
                                       stat_exit = true;
                                       break;
                                   }

                               }
                               catch (Exception ex)
                               {
                                   PraticaDetails pplPratica;

                                   try
                                   {
                                        pplPratica = new PraticaDetails(ipkga.Banca, ipkga.CodPratica) { PReport = ipkga.PReport, Exc = ex };
                                    
                                   }
                                   catch
                                   {
                                       pplPratica = new PraticaDetails();

                                   }
                                   
                                   if (ThreadPraticaError != null)
                                       ThreadPraticaError(this, pplPratica);

                               }
                           }

                           if (!stat_exit)
                           {
                               foreach (DORSARIOPraticaReportFeedback ipkga in item.Value)
                                    ipkga.Dispose();

                               _keyToRemove.Add(item.Key);
                           }


                       }
                   }


                   Thread.Sleep(5);

                   lock (_lockObject)
                   {
                       foreach (string key in _keyToRemove)
                       {
                           _queue.Remove(key);

                           if (_trace_var)
                               DORSARIODataUtils.TRACE_SPOT(_propertyBag[_propertyBag.WEBDBSTRING].ToString(), new string[] { key.Split('§')[1], "TERMINE PRATICA. Thread in run: " + PraticheInRun.ToString() });

                           // Retiring any entry restores the configured limit, which ends the
                           // one-at-a-time start set by SERIALIZE_FIRST_PRT.
                           _maxPraticheInRun = _maxPraticheInRunOk;

                           if (_propertyBag["PublishNotVerboseLog"].ToString() != _verboseLogOK)
                                _propertyBag["PublishNotVerboseLog"] = _verboseLogOK;
                       }

                   }


                   Thread.Sleep(5);
               }
           }
           catch (Exception ex) 
           {

               if (CheckerError != null)
                   CheckerError(this, new PraticaDetails() {Exc = ex });
           }
           
           finally
           {
               State = StateEnum.Ended;

           }
       }

    /// <summary>
    /// Stores a clone of the helper for _RunPrt to use in a V12 context; the field stays null until
    /// this is called.
    /// </summary>
    public void SetV12Helper(DORSARIO.WebBudget.Common.WebCommonBaseHelper V12basehelper)
    {

        _v12basehelper = V12basehelper.CloneHelper();

    }
    }
}
