/*
 * Turns a fixed-width input file into budget-variation pratiche and applies command lines to
 * pratiche that already exist. Elabora reads the file line by line and groups consecutive data
 * lines that share a Progressivo into one pool. controlloRecord checks each pool against REDVEN
 * and REAGDG, and trattaPratica queues it on a Controller. Lines whose first five characters form
 * a Prt tag go instead to a handler that reinitialises, authorises or reruns an existing pratica.
 * Those handlers then wait in gestioneParallelismo until a parallelism slot is free. That wait
 * relies on three hashtables keyed "Banca§CodPratica", which the reading thread and the async
 * feedback handler both update. Every outcome is reported through FireMessage, the dia log, an
 * activity log file and a rejected-records file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using DORSARIODataManager;
using DORSARIOLogger;
using NorbeNix;
using DORSARIONetService;
using DORSARIOMultiThreading;
using DORSARIOPackageManager;
using NorbeNix.DORSARIOWebLibrary;
using DORSARIO.WebBudget.Common;
using DORSARIO.Proxy;
using DORSARIO.WebBdgVar.Common;
using DORSARIOFileUtility;
using DORSARIO.WebShell;

namespace NorbeNix.DORSARIONetService01.Poller
{
	public class DORSARIOProcFileWorker : DORSARIOThread, IDisposable
	{
		private delegate void LstBoxCallback(string text);

		/// <summary>
		/// Static, so it is shared by every worker instance in the process. At most one worker at a
		/// time runs the suspension step on its first data line, whether that is the V12 activation
		/// or mySosp.Sospendi.
		/// </summary>
		private static object _lockSospensione = new object();

		/// <summary>
		/// Source of the three-character entity tags. TestEntitaInput, Elabora and controlloRecord
		/// all compare against these tags, so the tags must stay the same across the three methods.
		/// </summary>
		public DORSARIOProcFileWorker.NomiEntitaParametro nomiEntitaParms = new DORSARIOProcFileWorker.NomiEntitaParametro();

		/// <summary>
		/// TestEntitaInput resets this to 0 and then sets it to an ErroriFile value on the first
		/// check that fails. Elabora reads it only when the first returned slot is blank, and uses
		/// it to pick the rejection text.
		/// </summary>
		public int errorType = 0;

		//parametri processo Pool
		public string myDtNow = "";
		public string myTimeNow = "";
		public string myDtOld = null;
		public string myTimeOld = "";
		/// <summary>
		/// Filled from field 10 of the parameter string, the same field _GetUserFromParams reads.
		/// It is used as the operator for Controller.Add and Reinizializza, and as the fallback
		/// authorising UID. It also decides whether this worker may lift the non-V12 suspension at
		/// the end.
		/// </summary>
		public string myUtente = "";

		public string myMaxDurataProc = "";
		public string logPath = "";
		public string autoStart = "";
		public string timerInterval = "00";
		public string outPathFile = "";
		public string inPathFile = "";
		public string backupDir = "";

		/// <summary>
		/// Field 15 of the parameters. The value "8" selects the Buffer8 layout and cuts PeriodoRif
		/// to its first six characters. Any other value uses the standard Buffer layout with
		/// PeriodoRif kept whole.
		/// </summary>
		public string periodoLen = "";

		//fine parametri processo Pool
		public string[] cntEnt;

		/// <summary>
		/// Path of the input file. It is also the base for the derived output names "_msgElab",
		/// "_recordScartati" and ".spy" that are written or uploaded next to it.
		/// </summary>
		public string _fileName = "";

		public PropertyBag _mPropertyBag = null;
		public System.Collections.Specialized.NameValueCollection name_values = null;
		public DORSARIOVariazione _dorsarioVar = null;
		public DORSARIODiaWriter _diaWriter = null;
		public StringBuilder _parms = null;

        /// <summary>
        /// Field 16. With "S", no status-check command is prepared, and a pratica counts as
        /// finished only through the feedback objects gathered in _praticheInterface. With any
        /// other value, gestioneParallelismo polls stato_pratica in the database.
        /// </summary>
        public string onlyProcesses = "";
        /// <summary>
        /// Field 17. It replaces the pratica description when the NDG query of a pool returns more
        /// than one row.
        /// </summary>
        public string prtDescrMass = "";
        /// <summary>
        /// Field 18. With "S", gestioneParallelismo logs the hour:minute:second at which each
        /// tracked pratica is released.
        /// </summary>
        public string tracePrtTime = "";

        /// <summary>
        /// Copied from each valid data line. At a group boundary, trattaPratica runs before this is
        /// overwritten, so the pool being queued gets the Modalita of its own last valid line.
        /// </summary>
        public string modalita = "";
        public string giorno = "";
        public string mese = "";
        public string anno = "";
        public string ora = "";
        public string minuti = "";
        public string secondi = "";
        public string millisec = "";
        public string giornoNow = "";
        public string meseNow = "";
        public string annoNow = "";
        public string oraNow = "";
        public string minutiNow = "";
        public string secondiNow = "";

        /// <summary>
        /// The tipoEntita values are the TIPO_ENTITA codes that controlloRecord looks up in REDVEN
        /// for each tag. The nomePar names become the keys of the Hashtable handed to
        /// Controller.Add.
        /// </summary>
        public string tipoEntitaPtf = "";
        public string tipoEntitaSeg = "";
        public string tipoEntitaUo = "";
        public string tipoEntitaTPF = "";
        public string nomeParPtfCed = "";
        public string nomeParSegCed = "";
        public string nomeParUoCed = "";
        public string nomeParPtfRic = "";
        public string nomeParSegRic = "";
        public string nomeParUoRic = "";
        public string nomeParPtfOldCed = "";
        public string nomeParPtfOldRic = "";
        public string nomeParNdg = "";
        /// <summary>
        /// When true, _sendMail writes the body to the console instead of sending, as long as the
        /// MAIL_VARAUTO_TO option exists.
        /// </summary>
        public bool SkipMail = false;

        private string inString = "";
        /// <summary>
        /// Holds the previous data line until the current one is fully handled. When
        /// controlloRecord rejects a pool at a group boundary, this is therefore the last line of
        /// that pool, and it is the line written to the rejected-records file.
        /// </summary>
        private string saveInString = "";
        private StreamWriter errFileWriter = null;
        private StreamWriter activityLogger = null;
        /// <summary>
        /// One struct is reused for every line. Assigning Buffer or Buffer8 replaces its internal
        /// array, so values from the previous line never leak into the next one.
        /// </summary>
        private recIn myRecIn = new recIn();

        /// <summary>
        /// Maps "Banca§CodPratica" to a List of DORSARIOPraticaReportFeedback objects. Only
        /// _variazione_AsyncExecutionFeedBack adds entries. gestioneParallelismo reads the lists to
        /// decide completion, disposes them and removes the keys.
        /// </summary>
        private Hashtable _praticheInterface = null;
        private object _praticheInterfaceSyncRoot = null;

        /// <summary>
        /// Maps the same key to the DateTime when tracking began. gestioneParallelismo compares it
        /// with the current time to apply the 600000 ms timeout.
        /// </summary>
        private Hashtable _praticheStart = null;
        private object _praticheStartSyncRoot = null;

        /// <summary>
        /// Maps the same key to the DORSARIOPratica being watched. Its Count against
        /// _maxPraticheInRun decides whether gestioneParallelismo must keep waiting.
        /// </summary>
        private Hashtable _praticheInRun = null;
        private object _praticheInRunSyncRoot = null;

        /// <summary>
        /// Overwritten with field 11. gestioneParallelismo blocks while this many pratiche or more
        /// are tracked; with 2, a third pratica waits until one of the first two is released.
        /// </summary>
        private int _maxPraticheInRun = 1;
        /// <summary>
        /// Checked after the read loop. While it is false, the suspension taken on the first data
        /// line is lifted.
        /// </summary>
        private bool esisteSospensione = false;

        private StreamWriter sw_spy = null;

        public bool cnfFileKo = false;

        /// <summary>
        /// Counts every line read, including blank lines, command lines and the second line
        /// consumed by PrtIT. Error messages quote it as the row number, the .spy file stores it on
        /// cancel, and the notification mail reports it.
        /// </summary>
        private long lTotRecordRead = 0;

        /// <summary>
        /// totPrtCreate, primaPratica and ultimaPratica are updated only by
        /// _controller_CreatePratica. They feed the notification mail's count and code range.
        /// </summary>
        private int totPrtCreate = 0;
        private string primaPratica = "";
        private string ultimaPratica = "";

        /// <summary>
        /// Field 19. With "S", each created pratica produces a full FireMessage line; otherwise the
        /// message is "%NoGrid%§" followed by the code alone.
        /// </summary>
        private string writeEventToGrid = "S";

        private WOption _option = null;
        private DORSARIOSendMail.DORSARIOSendMail _DorsarioSendMail = new DORSARIOSendMail.DORSARIOSendMail();
        private string toAdd = "";
        private string infoMsg = "";


        /// <summary>
        /// Number of rows the NDG query returned in the latest controlloRecord call. trattaPratica
        /// reads it right after that call to decide on the "P.A." prefix, so the two calls must
        /// stay adjacent.
        /// </summary>
        private int contaNdgPar = 0;
        private bool addName = false;

        private DORSARIOWebSospendiServizio mySosp = null;

        /// <summary>
        /// The connection and the prepared stato_pratica command are created once per worker, and
        /// only when onlyProcesses is not "S". gestioneParallelismo reuses them for every poll, and
        /// Dispose releases them.
        /// </summary>
        private DORSARIOConnection _connCheckStati = null;
        private IDbCommand _idbcCheckStati = null;

        /// <summary>
        /// Set by controlloRecord and consumed by the trattaPratica call that follows it for the
        /// same pool.
        /// </summary>
        private string ndgDescrizionePratica = "";

        /// <summary>
        /// The chained constructor runs first, and its _CommonCtor assigns a FileSystemUtility.
        /// This body then replaces it with the supplied utility, so the caller's utility is the one
        /// Elabora uses.
        /// </summary>
        public DORSARIOProcFileWorker(
            string _pfileName
            , PropertyBag _pPropertyBag
            , DORSARIODiaWriter _pDiaWriter
            , StringBuilder _pParms
            , IFileUtility fileUtility
            )
            : this(_pfileName, _pPropertyBag, _pDiaWriter, _pParms)
        {
            _fileUtility = fileUtility;
        }
        private IFileUtility _fileUtility;

        //Controller to manage pratica
		private Controller _controller = null;

        private WebCommonBaseHelper _v12basehelper = null;


        /// <summary>
        /// Forces the implementation context to V12VersionAuto first, because InitV12BaseHelper
        /// throws for any other context. It adds the user from field 10 to the caller's dictionary;
        /// Dictionary.Add throws if that key is already present. The helper's Logger then serves as
        /// the dia writer.
        /// </summary>
        public DORSARIOProcFileWorker(
            string _pfileName,
            StringBuilder _pParms,
            Dictionary<string, string> V12Context)
        {
            V12CommonHelper.DefaultImplementationContext = V12CommonHelper.VarBdgImplementationContextEnum.V12VersionAuto;

            V12Context.Add("V12VarAutoUserName", _GetUserFromParams(_pParms));
            _mPropertyBag = InitV12BaseHelper(V12Context);
            _CommonCtor(_pfileName, _v12basehelper.Logger, _pParms);
 
        }

        public DORSARIOProcFileWorker(
            string _pfileName, 
            PropertyBag _pPropertyBag, 
            DORSARIODiaWriter _pDiaWriter, 
            StringBuilder _pParms
            
            )
        {
            // In a V12 context the supplied bag is used only to build the V12 helper, and the
            // helper's own property bag is kept. Otherwise the supplied bag is used as given.
            if (V12CommonHelper._IsV12Context)
                _mPropertyBag = InitV12BaseHelper(_pPropertyBag, _pParms); 
            else 
                _mPropertyBag = _pPropertyBag;
 
            _CommonCtor(_pfileName, _pDiaWriter , _pParms);
        }

        /// <summary>
        /// Shared by all constructors. It stores the inputs, parses the ';'-separated parameter
        /// string into the fields above, creates the three tracking tables and, when onlyProcesses
        /// is not "S", prepares the status query. _option must exist before Elabora reads its
        /// options.
        /// </summary>
        private void _CommonCtor(
            string _pfileName,
            DORSARIODiaWriter _pDiaWriter,
            StringBuilder _pParms
            )
        {

            _diaWriter = _pDiaWriter;
            _fileName = _pfileName;
            _parms = _pParms;

            _fileUtility = new FileSystemUtility();

			//**********************************************************************************
			//*  INIZIALIZZAZIONE VARIABILI
			//**********************************************************************************

			//carico i parametri nelle variabili di processo dalla stringa passata in ingresso
			_option = new WOption(_mPropertyBag);

			// The string needs at least 20 fields, indices 0 to 19; fewer fields throw
			// IndexOutOfRangeException during construction. Cedente names sit at odd indices 3, 5
			// and 7, and ricevente names at even indices 4, 6 and 8.
			string[] v = _parms.ToString().Split(new char[]{';'});
			tipoEntitaPtf = v[0];
			tipoEntitaSeg = v[1];
			tipoEntitaUo = v[2];
			nomeParPtfCed = v[3];
			nomeParSegCed = v[5];
			nomeParUoCed = v[7];
			nomeParPtfRic = v[4];
			nomeParSegRic = v[6];
			nomeParUoRic = v[8];
			nomeParNdg = v[9];
			myUtente = v[10];
			// Field 11 must be an integer, otherwise Convert.ToInt32 throws and the worker is
			// never built.
			_maxPraticheInRun = Convert.ToInt32(v[11]);

			_praticheInRun = new Hashtable();
			// The SyncRoot objects are kept separately so that every later lock on a table uses
			// the same object.
			_praticheInRunSyncRoot = _praticheInRun.SyncRoot;
			_praticheStart = new Hashtable();
			_praticheStartSyncRoot = _praticheStart.SyncRoot;
			_praticheInterface = new Hashtable();
			_praticheInterfaceSyncRoot = _praticheInterface.SyncRoot;


			nomeParPtfOldCed = v[12];
			nomeParPtfOldRic = v[13];
			tipoEntitaTPF = v[14];
			periodoLen = v[15];

            onlyProcesses = v[16];
            prtDescrMass = v[17];
            tracePrtTime = v[18];

            writeEventToGrid = v[19];

            if (onlyProcesses != "S")
            { 
                // ForceSameConnection is set on this connection before the command is built and
                // prepared on it.
                _connCheckStati = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(), Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]), (string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);
                _connCheckStati.ForceSameConnection = true;

                SqlParameter[] sqlPars_Exist = new SqlParameter[8];
                sqlPars_Exist[0] = new SqlParameter("@BANCA", SqlDbType.Int);
                sqlPars_Exist[0].Direction = ParameterDirection.Input;
                sqlPars_Exist[1] = new SqlParameter("@PRT", SqlDbType.VarChar, 10);
                sqlPars_Exist[1].Direction = ParameterDirection.Input;

                // Only @BANCA and @PRT appear in the statement. gestioneParallelismo assigns their
                // values before each ExecuteScalar.
                _idbcCheckStati = _connCheckStati.GetDbCommand("select stato_pratica from vwaprt where banca = @BANCA and cod_pratica = @PRT ", sqlPars_Exist);
                _idbcCheckStati.Prepare();
            }
		}


        /// <summary>
        /// Deletes a temporary file if it exists and ignores null or empty names. A failure is
        /// logged when a dia writer exists and is never rethrown, so cleanup cannot stop the end of
        /// Elabora.
        /// </summary>
        private void DeleteTempFile(string fullName)
        {
            try
            {
                if (!string.IsNullOrEmpty(fullName))
                    if (File.Exists(fullName))
                        File.Delete(fullName);
            }
            catch (Exception ex)
            {
                if (_diaWriter != null)
                    _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Errore cancellando il file temporaneo " + fullName, 0, 1, ex.Message + ex.StackTrace));
            }
        }

        /// <summary>
        /// Refreshes the shared date and time strings that every message prints. Messages reuse
        /// whatever values the last call left, so each handler calls it before building its text.
        /// </summary>
        private void _getDate()
        {
            //get date info

            giorno = DateTime.Now.Day.ToString("00");
            mese = DateTime.Now.Month.ToString("00");
            anno = DateTime.Now.Year.ToString("0000");

            ora = DateTime.Now.Hour.ToString("00");
            minuti = DateTime.Now.Minute.ToString("00");
            secondi = DateTime.Now.Second.ToString("00");
            millisec = DateTime.Now.Millisecond.ToString("000");

        }

		/// <summary>
		/// Runs once per file. It reads all lines, builds and queues pools, and dispatches command
		/// lines. It then waits for the Controller to end, lifts the suspension, sends the optional
		/// mail, closes and uploads the two logs, and finally raises either FireCancel or FireDone.
		/// </summary>
		public  void Elabora()
		{

			var reportForCaller = false;

			string activityLogFile = _fileName + "_msgElab";
			FileNavigationUtility _fileNavigator;
			// When the file utility is a FileNavigationUtility, the input is downloaded to a
			// temporary file. Both logs are then written to temporary files and uploaded at the
			// end under the usual derived names. Otherwise all files sit beside the input.
			if ((_fileNavigator = _fileUtility as FileNavigationUtility) != null)
			{
				reportForCaller = true;
				activityLogFile = Comune.GetDORSARIORandomFileName();
			}

			activityLogger = new StreamWriter(activityLogFile);

			_getDate();

			toAdd = "- File  : " + IdThread.ToString("00")
				+ " - " + giorno + "/" + mese + "/" + anno
				+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec  + " § Trattamento di: "+ _fileName;
			
			FireMessage(IdThread, toAdd);
			// The activity log gets '#' wherever the FireMessage text carries '§'.
			activityLogger.WriteLine(toAdd.Replace('§','#'));

            // Four slots, each of the form "TAG;cedente;ricevente§". Every slot is cleared and
            // rebuilt on each valid data line, so a pool's entities come from its last valid line.
            string[] cntEntVar = new string[] { " ", " ", " ", " " };
            string _fileBanc = _fileName;

            string _fileRecErr = _fileName + "_recordScartati";

			StreamReader sr = null;
			try
			{
				if (_fileUtility.Exists(_fileName))
				{
					string _tempDownloadedFile = "";
					if (reportForCaller)
					{
						_tempDownloadedFile = Comune.GetDORSARIORandomFileName();

						// A failed download throws into the outer catch, which logs the error and
						// sends the error mail when that is configured.
						if (!_fileNavigator.Download(_fileName, _tempDownloadedFile))
						{
							throw new Exception(string.Format("Download of '{0}' failed", _fileName));
						}

						_fileBanc = _tempDownloadedFile;
						_fileRecErr = Comune.GetDORSARIORandomFileName();
					}
					
					sr = new StreamReader(_fileBanc);				

					errFileWriter = new StreamWriter(_fileRecErr);

					// Number of data lines in the current pool. It is set to 1 at a new group and
					// to 0 when a line is rejected. Only a nonzero value lets the last pool be
					// processed after the loop.
					long lTotRec = 0;

					long lTotKo = 0;

					// peer variazioni viene messo il conto cliente in sostituzione del pool name
					string progressivoSave = "";

					string bancaSave = "";	
					string periodoRifSave = "";
					// Accumulates "'ndg'," for each valid line of the pool, with single quotes
					// doubled. The NDGs 123 and 4'5 give "'123','4''5',"; controlloRecord removes
					// the trailing comma.
					string ndgString = "";

					// Once set, the pool is not checked or queued at the next group boundary, but
					// the remaining lines of the pool are still parsed.
					bool recordKo = false;

					modalita = "";
					bancaSave = "";	
					periodoRifSave = "";

                    // The notification mail is sent only when at least one data line was read.
                    bool righeLette = false;

                    mySosp = new DORSARIOWebSospendiServizio(_mPropertyBag[_mPropertyBag.FSWEBPATH].ToString().TrimEnd('\\') + "\\Sospensione", myUtente, _fileUtility);
                    
                    bool isNum = true;
                    int banca_num = 0;

                    addName = false;
                    // The option decides whether controlloRecord appends the INTESTAZIONE of the
                    // first NDG to the pratica description. When the option is missing, addName
                    // stays false.
                    if (_option.ExistOption(_option.TIPO_SYSTEM, _option.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "ADD_NDG_NAME"))
                    {
                        if ("S" == _option.GetOption(_option.TIPO_SYSTEM, _option.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "ADD_NDG_NAME", "N"))
                        {
                            addName = true;
                            Console.Out.WriteLine("ADD_NDG_NAME = 'S'");
                        }
                        else
                        {
                            Console.Out.WriteLine("ADD_NDG_NAME = 'N'");
                        }
                    }

					// A new Controller is built for each file, and its handlers are attached
					// before any Add so that no creation or error event is missed.
					_controller = new Controller(_mPropertyBag, _diaWriter, _maxPraticheInRun, _fileUtility);
					if (V12CommonHelper._IsV12Context)
						_controller.SetV12Helper(_v12basehelper);

                    _controller.CheckerError += 
						new Controller.ControllerEventHandler(_controller_CheckerError);
					_controller.CreatePratica += 
						new Controller.ControllerEventHandler(_controller_CreatePratica);
					_controller.CreatePraticaError += 
						new Controller.ControllerEventHandler(_controller_CreatePraticaError);
					_controller.QueuerError += 
						new Controller.ControllerEventHandler(_controller_QueuerError);
					_controller.ThreadPraticaError += 
						new Controller.ControllerEventHandler(_controller_ThreadPraticaError);

					DORSARIODataUtils.TRACE_SPOT(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(), new string[] { "0000000000","INI ELAB"});

					while ((inString = sr.ReadLine()) != null)
					{
                        // A cancel request stops reading at once. A pool still open at that point
                        // is still checked and queued after the loop, because lTotRec stays above
                        // zero.
                        if (IsCanceled)
						{
                            break;
						}
						lTotRecordRead++;

						try
						{
							// Empty lines are counted in lTotRecordRead but otherwise skipped.
							if (inString.Length > 0)
							{
                                // A non-empty line shorter than five characters makes Substring
                                // throw, and the per-line catch handles it. A line is a data line
                                // only if its first five characters parse as an Int32 and are not
                                // one of the listed tags. Any other prefix goes to the command
                                // switch.
                                isNum = Int32.TryParse((inString.Substring(0, 5)), out banca_num);
                                if ((inString.Substring(0, 5) != "PrtKO" && inString.Substring(0, 5) != "PrtAU" && inString.Substring(0, 5) != "PrtIT" &&
                                    inString.Substring(0, 5) != "PrtSP" && inString.Substring(0, 5) != "PrtRp" && inString.Substring(0, 5) != "PrtRf" &&
                                    inString.Substring(0, 5) != "PrtRs")
                                    && isNum) // righe dati
								{
									lTotRec++;
                                    righeLette = true;
									try
									{
										// A buffer that does not fit the layout ends the whole
										// file: the catch breaks out of the loop, and lTotRec is
										// zeroed so no pool is queued afterwards.
										if (periodoLen == "8")
											myRecIn.Buffer8 = inString;
										else
											myRecIn.Buffer = inString;
									}
									catch (Exception exBuffer)
									{
										infoMsg = "Errore: Formato del file non valido o tipo record sconosciuto. [" + exBuffer.Message + "] - Fine trattamento del file - ";

										toAdd = _fileName +
											" § - Thread: " + IdThread.ToString("00")
											+ " - " + giorno + "/" + mese + "/" + anno
											+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                                            + " § " + infoMsg;

                                        _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));

										FireMessage(IdThread, toAdd);
										activityLogger.WriteLine(toAdd.Replace('§','#'));

										recordKo = true;
										lTotRec = 0;
										lTotKo++;
										break;
									}

									// Only when the very first line of the file is a data line is
									// the suspension taken and progressivoSave seeded. Seeding
									// progressivoSave keeps the group-boundary test from firing on
									// that first line. A file that starts with a command line
									// skips the suspension.
									if (lTotRecordRead == 1)
									{
										saveInString = inString;
										progressivoSave = myRecIn.Progressivo;
										try
										{
                                            lock (_lockSospensione)
                                            {
                                                if (V12CommonHelper._IsV12Context)
                                                {
                                                    try
                                                    {
                                                        V12CommonHelper.AttivaV12SospensioneVar(_v12basehelper);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        var exString =
                                                            "Errore in Attivazione sospensione V12. Error: " +
                                                            ex.Message + Environment.NewLine +
                                                            " - Stack: " + ex.StackTrace;

                                                        // Walks the whole InnerException chain so that the
                                                        // logged text carries every nested message and
                                                        // stack.
                                                        var myex = ex.InnerException;
                                                        while (myex != null)
                                                        {
                                                            exString += Environment.NewLine + "In Error: " +
                                                                        myex.Message + Environment.NewLine +
                                                                        " - In Stack: " + myex.StackTrace;
                                                            myex = myex.InnerException;
                                                        }

                                                        _diaWriter.WriteLog(new DORSARIODiaMessage(
                                                            DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                                                            "Console variazioni di budget", 0, 1, exString));
                                                    }
                                                }
                                                else
                                                    mySosp.Sospendi(DORSARIOWebSospendiAmbiente.TipoAmbiente.Variazioni, "",
                                                        Int32.Parse(myRecIn.Banca).ToString());
                                            }
										}
										catch (Exception exCheck)
										{
											infoMsg = "Errore: " + exCheck.Message + " - Fine trattamento del file - ";

											toAdd = _fileName +
												" § - Thread: " + IdThread.ToString("00")
												+ " - " + giorno + "/" + mese + "/" + anno
												+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                                                + " § " + infoMsg;

                                            _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));

											FireMessage(IdThread, toAdd);
											activityLogger.WriteLine(toAdd.Replace('§','#'));

											recordKo = true;
											lTotRec = 0;
											lTotKo++;
											break;

										}
									}

									// A new Progressivo closes the previous pool. With Progressivo
									// values A, A, B, the first B line sends pool A, with its two
									// lines, through controlloRecord and trattaPratica. lTotRec
									// then restarts at 1 for B.
									if (myRecIn.Progressivo != progressivoSave)
									{
										if (! recordKo)
										{
											//controllo riga record e la inserisco in pratica
                                            Hashtable htParms = null;

                                            // The values passed in are the ones saved from the
                                            // previous group: bancaSave, ndgString, cntEntVar,
                                            // periodoRifSave and progressivoSave. They must not be
                                            // overwritten before this call.
                                            if (controlloRecord(bancaSave, ndgString, cntEntVar, periodoRifSave, progressivoSave, out htParms))
                                                trattaPratica(bancaSave, periodoRifSave, progressivoSave, false, htParms);
										}
										recordKo = false;
										lTotRec = 1;
										ndgString = "";
									}
									//testo le entità caricate nel rec
									cntEnt = TestEntitaInput(myRecIn);
									if (cntEnt[0].Trim() == "")
									{
										_getDate();

										string sErr = "";
										switch ((DORSARIOProcFileWorker.ErroriFile) errorType)
										{
											case ErroriFile.bancaNotNum:
												sErr = "Campo [Banca] non numerico";
												break;

											case ErroriFile.progrNotNum:
												sErr = "Campo [Progressivo] non numerico";
												break;

											case ErroriFile.ndgNotPresent:
												sErr = "Campo [NDG] mancante";
												break;

											case ErroriFile.ndgNotNum:
												sErr = "Campo [NDG] non numerico";
												break;

											case ErroriFile.periodoNotNum:
												sErr = "Campo [PeriodoRif] non numerico";
												break;

											case ErroriFile.entitaMancanti:
												sErr = "Campo [Entita PTF/UO/SEG] mancante";
												break;

											case ErroriFile.entitaNonCongruentiPtf:
												sErr = "Campo [PTF Cedente] non congruente con [PFT Ricevente]";
												break;

											case ErroriFile.entitaNonCongruentiSeg:
												sErr = "Campo [SEG Cedente] non congruente con [SEG Ricevente]";
												break;

											case ErroriFile.entitaNonCongruentiUo:
												sErr = "Campo [UO Cedente] non congruente con [UO Ricevente]";
												break;
										}

										infoMsg = "- Errore a riga: " + lTotRecordRead.ToString()
											+ " su input file: " + _fileName
											+ " -  Il pool con progressivo: " + myRecIn.Progressivo + " viene perso.";

										infoMsg = infoMsg + " Motivo dello scarto: " + sErr;

										toAdd = _fileName +
											" § - Thread: " + IdThread.ToString("00")
											+ " - " + giorno + "/" + mese + "/" + anno
											+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                                            + " § " + infoMsg;

										_diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
										// The failing line itself goes to the rejected-records
										// file. The pool is marked KO, so it will be dropped at
										// the next boundary.
										errFileWriter.WriteLine(inString);

										FireMessage(IdThread, toAdd);
										activityLogger.WriteLine(toAdd.Replace('§','#'));

										recordKo = true;
										lTotRec = 0;
										lTotKo++;
									}
									else
									{
										// NDGs from every valid line of the pool are collected,
										// unlike the entity values, which come from the last valid
										// line only.
										ndgString += "'" + myRecIn.Ndg.Replace("'", "''") + "',";
										//appendo le entità all'array
										int v01 = 0;
										// Example: a line with UO and PTF values gives cntEnt {"
										// UO","PTF"," "," "}. That yields cntEntVar {"
										// UO;uoCed;uoRic§","PTF;ptfCed;ptfRic§","",""}.
										for(v01=0;v01<4;v01++)
										{
                                            cntEntVar[v01] = "";
											if(cntEnt[v01].Trim() != "")
											{
												cntEntVar[v01] += cntEnt[v01] + ";";									// entita

												if (cntEnt[v01] == nomiEntitaParms.cEntPtf)
												{
													cntEntVar[v01] += myRecIn.PtfCed + ";";							// valore entità cedente
													cntEntVar[v01] += myRecIn.PtfRic + "§";							// valore entità ricevente
												}
												else if (cntEnt[v01] == nomiEntitaParms.cEntSeg)
												{
													cntEntVar[v01] += myRecIn.SegCed + ";";							// valore entità cedente
													cntEntVar[v01] += myRecIn.SegRic + "§";							// valore entità ricevente
												}
												else if (cntEnt[v01] == nomiEntitaParms.cEntUo)
												{
													cntEntVar[v01] += myRecIn.UoCed + ";";							// valore entità cedente
													cntEntVar[v01] += myRecIn.UoRic + "§";							// valore entità ricevente
												}
												else if (cntEnt[v01] == nomiEntitaParms.cEntPtfOld)
												{
													cntEntVar[v01] += myRecIn.PtfOldCed + ";";						// valore entità cedente
													cntEntVar[v01] += myRecIn.PtfOldRic + "§";						// valore entità ricevente
												}
											}
										}

										//appendo il resto dei valori
										modalita = myRecIn.Modalita;
										bancaSave = myRecIn.Banca;
										// With the 8-position layout, only the first six
										// characters are kept, so "12345678" becomes "123456".
										if (periodoLen == "8")
											periodoRifSave = myRecIn.PeriodoRif.Substring(0, 6);
										else
											periodoRifSave = myRecIn.PeriodoRif;							
									}//fine else entità presenti

									// Updated for rejected lines too, so a rejected line that
									// carries a new Progressivo still opens its own group.
									progressivoSave = myRecIn.Progressivo;
									saveInString = inString;
								}//fine righe comuni
								else
								{
									// tratta righe autorizzazioni pratiche
									switch (inString.Substring(0, 5))
									{
										case "PrtKO":
											TrattaPraticheErrate(inString);
											break;
										case "PrtAU":
											TrattaAutorizzazioni(inString);
											break;
										case "PrtSP":
											TrattaSottopratica(inString);
											break;
										case "PrtRp":
											TrattaRipristinoUltimaFase(inString);
											break;
										case "PrtRf":
											TrattaReinizializzaFase(inString);
											break;
										case "PrtRs":
											ReinizializzaFaseSottopratica(inString);
											break;
                                        case "PrtRR":
                                            RiapriReport(inString);
                                            break;
										case "PrtIT":
                                                // PrtIT also consumes the following line. A negative
                                                // return marks the read as failed, and the line
                                                // counter already includes the second line.
                                                int retVal = TrattaAutorizzazioniITER(inString, sr);
                                                if (retVal == -1)
                                                {
                                                    infoMsg = "- Errore a riga: " +
                                                              lTotRecordRead.ToString() + ". Fine file inattesa...";
                                                    toAdd = _fileName +
                                                            " § - Thread: " + IdThread.ToString("00")
                                                            + " - " + giorno + "/" + mese + "/" + anno
                                                            + " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                                                            + " § " + infoMsg;

                                                    _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
                                                    FireMessage(IdThread, toAdd);
                                                    activityLogger.WriteLine(toAdd.Replace('§','#'));

                                                    recordKo = true;
                                                    lTotRec = 0;
                                                    lTotKo++;
                                                }
                                                else if (retVal == -2)
                                                {
												    infoMsg = "- Errore a riga: " +
												    lTotRecordRead.ToString() + ". Manca la seconda riga di specifiche per la pratica...";
												    toAdd = _fileName +
													    " § - Thread: " + IdThread.ToString("00")
													    + " - " + giorno + "/" + mese + "/" + anno
													    + " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
													    + " § " + infoMsg;

												    _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
												    FireMessage(IdThread, toAdd);
												    activityLogger.WriteLine(toAdd.Replace('§','#'));

												    recordKo = true;
												    lTotRec = 0;
												    lTotKo++;
                                                }
										    	break;
										// Reached for any five-character prefix that neither
										// parses as a number nor matches a known tag.
										default:
											infoMsg = "- Errore a riga: " + lTotRecordRead.ToString()
												+ ". Tipo record non valido.";

											toAdd = _fileName +
												" § - Thread: " + IdThread.ToString("00")
												+ " - " + giorno + "/" + mese + "/" + anno
												+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                                                + " § " + infoMsg;

											_diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
											FireMessage(IdThread, toAdd);
											activityLogger.WriteLine(toAdd.Replace('§','#'));

											recordKo = true;
											lTotRec = 0;
											lTotKo++;
											break;

									}
									//fine tratta righe autorizzazioni pratiche
								}

							}
						}
						catch(Exception eFile)
						{
							// Any exception raised while handling a line lands here. The file goes
							// on with the next line, the open pool is marked KO, and saveInString
							// goes to the rejected file.
							if(myRecIn.Progressivo != null)
								infoMsg = "- Errore a riga: " + lTotRecordRead.ToString() + " " +  eFile.Message + " -  Il pool con progressivo: " + myRecIn.Progressivo + " viene perso.";
							else
								infoMsg = "- Errore a riga: " + lTotRecordRead.ToString() + ". Il record non ha un formato valido o pratica inesistente";

							toAdd = _fileName +
								" § - Thread: " + IdThread.ToString("00")
								+ " - " + giorno + "/" + mese + "/" + anno
								+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                                + " § " + infoMsg;
							try
							{
								FireMessage(IdThread, toAdd);
								activityLogger.WriteLine(toAdd.Replace('§','#'));
 
                                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
							}
							catch
							{}

							recordKo = true;
							lTotRec = 0;
							lTotKo++;
							errFileWriter.WriteLine(saveInString);
						}//fine try read
					}//fine ciclo di lettura

					//tratto l'ultimo pool				
					if(lTotRec > 0)
					{
                        Hashtable htParms = null;
                        if (controlloRecord(bancaSave, ndgString, cntEntVar, periodoRifSave, progressivoSave, out htParms))
                            trattaPratica(bancaSave, periodoRifSave, progressivoSave, true, htParms);
					}					    					
					//chiudo file input
					sr.Close();
					sr = null;
					
                    //cancella file banca in locale
					if (reportForCaller)
						DeleteTempFile(_tempDownloadedFile);

					//wait for workers end
					_controller.StopAtEnd = true;
                    if (_controller.State != Controller.StateEnum.Undefined)
                        while (_controller.State != Controller.StateEnum.Ended)
                            System.Threading.Thread.Sleep(5);
                    else
                    {
                        _getDate();
                        infoMsg = "Attenzione! Nessuna pratica creata! Verificare il flusso di input.";

                        toAdd = _fileName +
                            " § - Thread: " + IdThread.ToString("00")
                            + " - " + giorno + "/" + mese + "/" + anno
                            + " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                            + " § " + infoMsg;

                        _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Worker variazioni di budget", 0, 1, infoMsg));
                        FireMessage(IdThread, toAdd);
                        activityLogger.WriteLine(toAdd.Replace('§', '#'));
                    }
					DORSARIODataUtils.TRACE_SPOT(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(), new string[] { "9999999999", "END ELAB" });

					// In V12 the suspension is cancelled through the helper. Otherwise it is
					// lifted only if the current holder returned by GetUser is myUtente.
					if(!esisteSospensione)
                    {
                        if (V12CommonHelper._IsV12Context)
                        {
                            try
                            {
                                V12CommonHelper.AnnullaV12SospensioneVar(_v12basehelper);
                            }
                            catch (Exception ex)
                            {
                                var exString = "Errore in Annulla sospensione V12. Error: " +
                                               ex.Message + Environment.NewLine +
                                               "Stack: " + ex.StackTrace;

                                var myex = ex.InnerException;
                                while (myex != null)
                                {
                                    exString += Environment.NewLine + "In Error: " +
                                                myex.Message + Environment.NewLine +
                                                "In Stack: " + myex.StackTrace;
                                    myex = myex.InnerException;
                                }

                                _diaWriter.WriteLog(new DORSARIODiaMessage(
                                    DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError,
                                    "Console variazioni di budget", 0, 1, exString));
                            }
                        }
                        else
                        {
                            if (mySosp.GetUser(DORSARIOWebSospendiAmbiente.TipoAmbiente.Variazioni) == myUtente)
                                mySosp.AnnullaSospendi(DORSARIOWebSospendiAmbiente.TipoAmbiente.Variazioni);
                        }
                    }

                    mySosp = null;

                    if (righeLette)
                    {
                        try
                        {
                            if (_option.ExistOption(_option.TIPO_SYSTEM, _option.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "NOTIFICA_VARAUTO"))
                                if ("S" == _option.GetOption(_option.TIPO_SYSTEM, _option.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "NOTIFICA_VARAUTO", "N"))
                                {
                                    var oggetto = "Elaborazione pratiche automatiche Variazioni di budget del: " + DateTime.Now.Day.ToString("00") + "/" + DateTime.Now.Month.ToString("00") + "/" + DateTime.Now.Year.ToString("0000");
                                    var messaggio = "---- Messaggio automatico inviato dal processo DorsarioWinPollingVarBdg ----" + Environment.NewLine + Environment.NewLine;
                                    messaggio = messaggio + "Fine trattamento del file........: " + _fileName + Environment.NewLine + Environment.NewLine;
                                    messaggio = messaggio + "Totale record letti da file......: " + lTotRecordRead.ToString("000000") + Environment.NewLine + Environment.NewLine;
                                    // File names containing "_AGGR_" only change the label of the
                                    // created-pratiche count.
                                    if (!_fileName.Contains("_AGGR_"))
                                        messaggio = messaggio + "Totale pratiche create...........: " + totPrtCreate.ToString("000000") + Environment.NewLine + Environment.NewLine + Environment.NewLine;
                                    else
                                        messaggio = messaggio + "Totale pratiche create(Multi NDG): " + totPrtCreate.ToString("000000") + Environment.NewLine + Environment.NewLine + Environment.NewLine;

                                    messaggio = messaggio + "Pratiche create da codice........: [" + primaPratica + "]  a codice: [" + ultimaPratica + "]" + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine;
                                    messaggio += "Consultare la console ed il file di log per il dettaglio dell'elaborazione avvenuta.";

                                    _sendMail(oggetto, messaggio);
                                }
                        }
                        catch
                        {
                            // Skip failed mail and proceed
                        }
                    }

				}//fine l'input file non esiste
				else
				{
					_getDate();

					infoMsg = "Input file non trovato ! ";

					toAdd = _fileName +
						" § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                        + " § " + infoMsg;

                    _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Worker variazioni di budget", 0, 1, infoMsg));
					FireMessage(IdThread, toAdd);
					activityLogger.WriteLine(toAdd.Replace('§','#'));
				}
			}
			catch(Exception eFile)
			{
				if (sr != null)
					sr.Close();
				_getDate();

				infoMsg = "Errore: " + eFile.Message + " - Fine trattamento del file - ";

				toAdd = _fileName +
					" § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                    + " § " + infoMsg;

				FireMessage(IdThread, toAdd);				
  				activityLogger.WriteLine(toAdd.Replace('§','#'));
                try
                {
                    _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));

                    if (_option.ExistOption(_option.TIPO_SYSTEM, _option.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "NOTIFICA_VARAUTO"))
                        if ("S" == _option.GetOption(_option.TIPO_SYSTEM, _option.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "NOTIFICA_VARAUTO", "N"))
                        {
                            var oggetto = "Elaborazione pratiche automatiche Variazioni di budget del: " + DateTime.Now.Day.ToString("00") + "/" + DateTime.Now.Month.ToString("00") + "/" + DateTime.Now.Year.ToString("0000");
                            var messaggio = "---- Messaggio automatico inviato dal processo DorsarioWinPollingVarBdg ----" + Environment.NewLine + Environment.NewLine;
                            messaggio = messaggio + "Fine trattamento del file........: " + _fileName + Environment.NewLine + Environment.NewLine;
                            messaggio = messaggio + "Totale record letti da file......: " + lTotRecordRead.ToString("000000") + Environment.NewLine + Environment.NewLine;
                            if (!_fileName.Contains("_AGGR_"))
                                messaggio = messaggio + "Totale pratiche create...........: " + totPrtCreate.ToString("000000") + Environment.NewLine + Environment.NewLine + Environment.NewLine;
                            else
                                messaggio = messaggio + "Totale pratiche create(Multi NDG): " + totPrtCreate.ToString("000000") + Environment.NewLine + Environment.NewLine + Environment.NewLine;

                            messaggio = messaggio + "Pratiche create da codice........: [" + primaPratica + "]  a codice: [" + ultimaPratica + "]" + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine;
                            messaggio = messaggio + "Processo terminato in modo anomalo con errore. Messaggio di errore:" + Environment.NewLine + Environment.NewLine + Environment.NewLine;
                            messaggio = messaggio + eFile.Message + Environment.NewLine + Environment.NewLine;
                            messaggio += "Consultare la console ed il file di log per il dettaglio dell'elaborazione avvenuta.";

                            _sendMail(oggetto, messaggio);
                        }
                }
                catch
                {
                    // Skip failed mail and proceed
                }
			}//fine catch error

			// The rejected-records file is uploaded when a navigator is in use, and the temporary
			// copy is deleted only if the upload succeeds.
			if (errFileWriter != null)
			{
				errFileWriter.Close();
				errFileWriter = null;
                if (reportForCaller)
                {
                    if (_fileNavigator.Upload(_fileRecErr, _fileName + "_recordScartati"))
                        DeleteTempFile(_fileRecErr);
                }
            }

			if (activityLogger != null)
			{
				activityLogger.Close();
				activityLogger = null;
                if (reportForCaller)
                {
                    if (_fileNavigator.Upload(activityLogFile, _fileName + "_msgElab"))
                        DeleteTempFile(activityLogFile);
                }
			}

			// A cancelled run writes the .spy file and raises FireCancel, without FireDone. Any
			// other run, including one that ended in the outer catch, logs the end of the file and
			// raises FireDone.
			if (IsCanceled)
			{
                WriteInfoOnCancelRequest();
				FireCancel(IdThread);
			}
			else
			{
				_getDate();
				
				infoMsg = " - Fine trattamento del file - ";
				
				toAdd = _fileName +
					" § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                    + " § " + infoMsg;

                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeInformation, "Console variazioni di budget", 0, 1, infoMsg));
				FireMessage(IdThread, toAdd);
				FireDone(IdThread);
			}
		}

		/// <summary>
		/// All controller handlers follow one pattern: refresh the timestamp, log to the dia writer
		/// with the exception carried in Details, and fire the message. None of them writes to the
		/// activity log except _controller_CreatePratica.
		/// </summary>
		void _controller_ThreadPraticaError(object source, Controller.PraticaDetails Details)
		{
			_getDate();
					
			infoMsg = "Errore nella gestione del thread di pratica. Verificare lo stato della pratica: " + Details.CodPratica;
				
			toAdd = _fileName +
				" § - Thread: " + IdThread.ToString("00")
				+ " - " + giorno + "/" + mese + "/" + anno
				+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                + " § " + infoMsg;
            _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg, Details.Exc));

			FireMessage(IdThread, toAdd);
		}

		void _controller_QueuerError(object source, Controller.PraticaDetails Details)
		{
			_getDate();
					
			infoMsg = "Errore nella gestione della coda di pratica. Verificare lo stato della pratica: " + Details.CodPratica;
				
			toAdd = _fileName +
				" § - Thread: " + IdThread.ToString("00")
				+ " - " + giorno + "/" + mese + "/" + anno
				+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                + " § " + infoMsg;

            _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg, Details.Exc));
			FireMessage(IdThread, toAdd);
		}

		void _controller_CreatePraticaError(object source, Controller.PraticaDetails Details)
		{
			_getDate();
					
			infoMsg = "Errore nella generazione della pratica per il progressivo file: " + Details.ProgrFile;
				
			toAdd = _fileName +
				" § - Thread: " + IdThread.ToString("00")
				+ " - " + giorno + "/" + mese + "/" + anno
				+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                + " § " + infoMsg;

            _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg, Details.Exc));
			FireMessage(IdThread, toAdd);
		}

		/// <summary>
		/// Counts created pratiche and records the first and the latest code for the mail.
		/// writeEventToGrid decides between the full message and the "%NoGrid%" form.
		/// </summary>
		void _controller_CreatePratica(object source, Controller.PraticaDetails Details)
		{
			_getDate();
					
			toAdd = _fileName +
				" § - Thread: " + IdThread.ToString("00")
				+ " - " + giorno + "/" + mese + "/" + anno
				+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
				+ " § Creata pratica n. : " + Details.CodPratica + " per Banca : " + Details.Banca + " Progr. File: " + Details.ProgrFile;
			totPrtCreate++;
			if (totPrtCreate == 1)
				primaPratica = Details.CodPratica;
			ultimaPratica = Details.CodPratica;

            if (writeEventToGrid == "S")
                FireMessage(IdThread, toAdd);
            else
                FireMessage(IdThread, "%NoGrid%§" + Details.CodPratica);
						
			activityLogger.WriteLine(toAdd.Replace('§','#'));
		}

		void _controller_CheckerError(object source, Controller.PraticaDetails Details)
		{
			_getDate();
					
			infoMsg = "Errore nel processo di gestione delle code.";
				
			toAdd = _fileName +
				" § - Thread: " + IdThread.ToString("00")
				+ " - " + giorno + "/" + mese + "/" + anno
				+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                + " § " + infoMsg;

            _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg, Details.Exc));
			FireMessage(IdThread, toAdd);
		}

		
		/// <summary>
		/// Validates one pool and fills htParms. Each entity slot is resolved to "code" + char(2) +
		/// "description" for both cedente and ricevente through REDVEN. The pool's NDGs are
		/// resolved through REAGDG into the NDG parameter and ndgDescrizionePratica. It returns
		/// false, after logging and writing saveInString to the rejected file, on the first
		/// failure.
		/// </summary>
		private bool controlloRecord(
			string banca
			, string parNdgString
			, string[] parEntita
			, string periodoRif
            , string progrPool
            , out Hashtable htParms
			)
		{
            htParms = new Hashtable();

			DORSARIOConnection conn = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),
				Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]),
				(string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);

			StringBuilder entNdg = new StringBuilder();
			string[] strPtfDes = new string[]{" ", " ", " ", " "};
			string[] strPtfDesRic = new string[]{" ", " ", " ", " "};

			string[] divIn = new string[]{" ", " ", " ", " ", " ", " ", " ", " "};

			string instCod = _mPropertyBag[_mPropertyBag.INSTALLAZIONE].ToString();
			string queryStr11 = "";
			string strEnt = "";
			string strEntVal = "";
			string strEntValRic = "";
			// Character codes 2 and 1 separate a value from its description and one NDG row from
			// the next in the strings passed to the Controller.
			string divisorVal = Convert.ToChar(2).ToString();
			string divisorRow = Convert.ToChar(1).ToString();


			// Each non-blank slot splits on '§' into "TAG;ced;ric", and then on ';' into divIn
			// [TAG, ced, ric]. The tags are three characters long, and the UO tag includes its
			// leading space, so Substring(0,3) matches it exactly.
			for (int i=0; i < 4; i++)
			{
				if(parEntita[i].Trim() != "")
				{
					string[] strEntArray = parEntita[i].Split(new char[]{'§'});
					if (strEntArray.Length > 0)
					{			
						strEnt = "";
						if (strEntArray[0].Substring(0,3) == nomiEntitaParms.cEntPtf)
						{
							strEnt = tipoEntitaPtf;
							divIn = strEntArray[0].Split(new char[]{';'});
						}
						else if (strEntArray[0].Substring(0,3) == nomiEntitaParms.cEntSeg)
						{
							strEnt = tipoEntitaSeg;
							divIn = strEntArray[0].Split(new char[]{';'});
						}
						else if (strEntArray[0].Substring(0,3) == nomiEntitaParms.cEntUo)
						{
							strEnt = tipoEntitaUo;
							divIn = strEntArray[0].Split(new char[]{';'});
						}
						else if (strEntArray[0].Substring(0,3) == nomiEntitaParms.cEntPtfOld)
						{
							strEnt = tipoEntitaTPF;
							divIn = strEntArray[0].Split(new char[]{';'});
						}

						strEntVal = divIn[1];
						strEntValRic = divIn[2];

						// Looks up both codes under both the Banca and the installation code. For
						// cedente A1 and ricevente B2, the B2 row fills strPtfDesRic and the A1
						// row fills strPtfDes. If several rows share a code, the last one read
						// wins.
						queryStr11 = "SELECT DISTINCT COD_ENTITA, DESCRIZIONE_VAL_ENTITA "
							+ "FROM REDVEN "
							+ "WHERE BANCA IN(@BANCA, @INST) "
							+ "  AND TIPO_ENTITA = @TIPO "
							+ "  AND COD_ENTITA IN (@RIC, @CED)";

						IDataReader dr11 = conn.GetDataReader(queryStr11, new SqlParameter[] {
							new SqlParameter("@BANCA", banca),
							new SqlParameter("@INST", instCod),
							new SqlParameter("@TIPO", strEnt),
							new SqlParameter("@RIC", strEntValRic),
							new SqlParameter("@CED", strEntVal) });
						while (dr11.Read())
						{
							if (Convert.ToString(dr11["COD_ENTITA"]).Trim() == strEntValRic.Trim())
								strPtfDesRic[i] = Convert.ToString(dr11["COD_ENTITA"]) + divisorVal
									+ Convert.ToString(dr11["DESCRIZIONE_VAL_ENTITA"]);
							else
								strPtfDes[i] = Convert.ToString(dr11["COD_ENTITA"]) + divisorVal
									+ Convert.ToString(dr11["DESCRIZIONE_VAL_ENTITA"]);							
						}
						dr11.Close();
						dr11.Dispose();

						_getDate();

						// Neither code was found, so the pool is dropped.
						if (strPtfDes[i].Trim() == "" && strPtfDesRic[i].Trim() == "")
						{
							infoMsg = "Entità non presenti in REDVEN. Codici entità: " + strEntValRic + "," + strEntVal;
							toAdd = _fileName +
								" § - Thread: " + IdThread.ToString("00")
								+ " - " + giorno + "/" + mese + "/" + anno
								+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
								+ " § Il pool con progressivo: " + progrPool + " viene perso. "
                                + infoMsg;

                            _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
							FireMessage(IdThread, toAdd);
							errFileWriter.WriteLine(saveInString);
							activityLogger.WriteLine(toAdd.Replace('§','#'));
							conn.CloseConnection();
							conn.Dispose();
							return false;
						}
						
                        // A side missing from REDVEN is accepted only when cedente and ricevente
                        // codes are equal. For cedente = ricevente = A1, the single row goes to
                        // the ricevente slot and is copied to the cedente slot here.
                        if (strPtfDes[i].Trim() == "")
						{
							if (strEntValRic != strEntVal)
							{
								infoMsg = "Entità cedente non censita in REDVEN. Codice entità: " + strEntVal;
								toAdd = _fileName +
									" § - Thread: " + IdThread.ToString("00")
									+ " - " + giorno + "/" + mese + "/" + anno
									+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
									+ " § Il pool con progressivo: " + progrPool + " viene perso. "
                                    + infoMsg;

                                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
								FireMessage(IdThread, toAdd);
								errFileWriter.WriteLine(saveInString);
								activityLogger.WriteLine(toAdd.Replace('§','#'));
								conn.CloseConnection();
								conn.Dispose();
								return false;
							}
							else
								strPtfDes[i] = strPtfDesRic[i];
						}
                        else if (strPtfDesRic[i].Trim() == "")
						{
							if (strEntValRic != strEntVal)
							{
								infoMsg = "Entità ricevente non censita in REDVEN. Codice entità: " + strEntValRic;
								toAdd = _fileName +
									" § - Thread: " + IdThread.ToString("00")
									+ " - " + giorno + "/" + mese + "/" + anno
									+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
									+ " § Il pool con progressivo: " + progrPool + " viene perso. "
                                    + infoMsg;

                                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
								FireMessage(IdThread, toAdd);
								errFileWriter.WriteLine(saveInString);
								activityLogger.WriteLine(toAdd.Replace('§','#'));
								conn.CloseConnection();
								conn.Dispose();
								return false;
							}
							else
								strPtfDesRic[i] = strPtfDes[i];
						}
					}
				}
			}

			conn.CloseConnection();
			conn.Dispose();
			conn = null;


			// Each tag appears at most once among the four slots, because TestEntitaInput adds
			// each tag at most once. Hashtable.Add therefore meets no duplicate key from this
			// loop.
			for (int i=0; i < 4; i++)
			{
				if(parEntita[i].Trim() != "")
				{			
					if (parEntita[i].Substring(0,3) == nomiEntitaParms.cEntPtf)
					{
						htParms.Add(nomeParPtfCed, strPtfDes[i]);								
						htParms.Add(nomeParPtfRic, strPtfDesRic[i]);
					}

					if (parEntita[i].Substring(0,3) == nomiEntitaParms.cEntSeg)
					{
						htParms.Add(nomeParSegCed, strPtfDes[i]);
						htParms.Add(nomeParSegRic, strPtfDesRic[i]);
					}

					if (parEntita[i].Substring(0,3) == nomiEntitaParms.cEntUo)
					{
						htParms.Add(nomeParUoCed, strPtfDes[i]);
						htParms.Add(nomeParUoRic, strPtfDesRic[i]);
					}

					if (parEntita[i].Substring(0,3) == nomiEntitaParms.cEntPtfOld)
					{
						htParms.Add(nomeParPtfOldCed, strPtfDes[i]);								
						htParms.Add(nomeParPtfOldRic, strPtfDesRic[i]);
					}
				}
			}
            
            ndgDescrizionePratica = "";
            
            try
            {
                // The NDG lookup uses the client database connection chosen for this Banca. The
                // Banca is parsed and formatted, so "00012" selects the key for "12".
                DORSARIOConnection connNdg = new DORSARIOConnection(_mPropertyBag.GetSpecificKey(_mPropertyBag.CLIENTEDBSTRING, new PBSKConnectionString(int.Parse(banca).ToString("####"), "N", null)), Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]), (string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);

                // Drops the trailing comma from ndgString. An empty ndgString makes LastIndexOf
                // return -1, Substring throws, and the catch below drops the pool.
                var ndgInList = parNdgString.Substring(0, parNdgString.LastIndexOf(","));
                var globArray = ndgInList.Split(new char[] { ',' });

                string dynSql = "";

                // Above 500 NDGs, the values are loaded row by row into a temp table of this
                // connection's own session, which other workers do not see, and joined, instead of
                // being put in an IN list. The table is dropped first if it is left over, and
                // dropped again after the read.
                if (globArray.Length > 500)
                {
                    connNdg.ForceSameConnection = true;
                    if (connNdg.ExistTable("#NDGLIST"))
                    {
                        dynSql = "DROP TABLE #NDGLIST";
                        connNdg.ExecuteSql(dynSql);
                    }

                    dynSql = "CREATE TABLE #NDGLIST (NDG CHAR(16), BANCA INT)";
                    connNdg.ExecuteSql(dynSql);

                    dynSql = "INSERT INTO #NDGLIST VALUES (";

                    for (int myInx = 0; myInx < globArray.Length; myInx++)
                    {
                        // Each element is already quoted, so it is inserted as-is next to the
                        // numeric Banca.
                        connNdg.ExecuteSql(dynSql + globArray[myInx] + "," + Int32.Parse(banca).ToString() + ")");
                    }

                    dynSql = "SELECT G.NDG, G.INTESTAZIONE FROM #NDGLIST L INNER JOIN REAGDG G ON "
                    + " G.NDG = L.NDG "
                    + " AND G.BANCA = L.BANCA " 
                    + " WHERE G.BANCA = " + Int32.Parse(banca).ToString();
                } 
                else
                {
                    dynSql = "SELECT NDG, INTESTAZIONE FROM REAGDG WHERE BANCA = " + Int32.Parse(banca).ToString() + " AND NDG IN (" + ndgInList + ")";
                }
                

                contaNdgPar = 0;

                IDataReader dr2 = connNdg.GetDataReader(dynSql); 
                while (dr2.Read())
                {
                    contaNdgPar++;

                    // Only the first row returned sets the description: the NDG, plus "-" and the
                    // INTESTAZIONE with quotes doubled when addName is set.
                    if (contaNdgPar == 1)
                    {
                        ndgDescrizionePratica = Convert.ToString(dr2["NDG"]).Trim();
                        
                        if (addName)
                            ndgDescrizionePratica = ndgDescrizionePratica + "-" + Convert.ToString(dr2["INTESTAZIONE"]).Trim().Replace("'","''");
                    }

                    // Builds "ndg" + char(2) + "intestazione" + char(1) for each row. The final
                    // char(1) is cut off when the value is stored in htParms.
                    entNdg.Append(Convert.ToString(dr2["NDG"]).Trim());
                    entNdg.Append(divisorVal);
                    entNdg.Append(Convert.ToString(dr2["INTESTAZIONE"]).Trim());
                    entNdg.Append(divisorRow);
                }
                dr2.Close();
                dr2.Dispose();

                if (connNdg.ExistTable("#NDGLIST"))
                {
                    dynSql = "DROP TABLE #NDGLIST";
                    connNdg.ExecuteSql(dynSql);
                }

                connNdg.CloseConnection();
                connNdg.Dispose();
                connNdg = null;

                // With two or more NDG rows, the configured mass description replaces the first
                // NDG.
                if (contaNdgPar > 1)
                {
                    ndgDescrizionePratica = prtDescrMass;
                }

                // No matching row in REAGDG means the pool has no client, so it is dropped.
                if (entNdg.Length > 0)
                    htParms.Add(nomeParNdg, entNdg.ToString().Substring(0, entNdg.Length - 1));
                else
                {					
                    infoMsg = "NDG del pool in trattamento non censiti in REAGDG. Progressivo: " + progrPool;
					toAdd = _fileName +
						" § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § " + infoMsg
						+ " Il pool viene perso";

                    _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
					FireMessage(IdThread, toAdd);
					errFileWriter.WriteLine(saveInString);
					activityLogger.WriteLine(toAdd.Replace('§','#'));
					return false;
                } 

            }
            catch (Exception cnErr)
            {
                infoMsg = "Progressivo scartato. Errore : " + cnErr.Message + " Banca = " + banca; 
                toAdd = _fileName +
                    " § - Thread: " + IdThread.ToString("00")
                    + " - " + giorno + "/" + mese + "/" + anno
                    + " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                    + " § " + infoMsg 
                    + " Il pool viene perso";

                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
                FireMessage(IdThread, toAdd);
                errFileWriter.WriteLine(saveInString);
                activityLogger.WriteLine(toAdd.Replace('§', '#'));
                return false;
            }

			return true;
		}

		/// <summary>
		/// Prefixes "P.A." only when exactly one NDG row was found. It then retries Controller.Add
		/// every 5 ms until the Controller accepts the pratica, so this call blocks while the
		/// Controller is full. An exception is logged, and the last line of the pool goes to the
		/// rejected file.
		/// </summary>
		private void trattaPratica(
			string banca
			, string periodoRif
            , string progrPool
            , bool isLastPrt
            , Hashtable htParms
			)
		{
			try
			{
                if (contaNdgPar == 1)
                    ndgDescrizionePratica = "P.A." + ndgDescrizionePratica;
                    
				while (! _controller.Add(banca, ndgDescrizionePratica, modalita, periodoRif, htParms, myUtente, progrPool))
					System.Threading.Thread.Sleep(5);
			}
			catch(Exception e)
			{
				_getDate();
					
				infoMsg = e.Message.ToString();
				
				toAdd = _fileName
					+ " § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § " + infoMsg;

                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
				FireMessage(IdThread, toAdd);
				errFileWriter.WriteLine(saveInString);
				activityLogger.WriteLine(toAdd.Replace('§','#'));
			}
		}

		/// <summary>
		/// Every command handler ends here, so the reading thread stops until gestioneParallelismo
		/// finds a free slot.
		/// </summary>
		private void gestisciStack(DORSARIOPratica myPrt, bool isLastPrt)
		{
			gestioneParallelismo(myPrt, isLastPrt);
		}

		/// <summary>
		/// Looks only at the first entry of ReportsAll and reports whether its Tipologia is "P". An
		/// empty collection gives false.
		/// </summary>
		private bool _IsFirstReportProcess(DORSARIOPratica Prt)
		{
			foreach(DictionaryEntry _de in Prt.ReportsAll)
				return (((DORSARIOPraticaReport)_de.Value).Tipologia == "P");

			return false;
		}

		/// <summary>
		/// Handles "PrtKO;banca;code". When the pratica has a next phase, its VWAAUTOERR rows are
		/// deleted and that phase is reinitialised as myUtente. The feedback handler is attached
		/// before Reinizializza, so any async work it starts is tracked. The catch also reads
		/// parStr[2], so a line with fewer than three fields throws from the catch and reaches
		/// Elabora's per-line handler.
		/// </summary>
		private void TrattaPraticheErrate(string rigaIn)
		{
			string[] parStr = rigaIn.Split(new char[]{';'});
			string feedBackMsg = "";
			string sqlStmt = "";

			try
			{
				DORSARIOVariazione dorsarioVar = V12CommonHelper._IsV12Context
											? new DORSARIOVariazione(_v12basehelper, _fileUtility)
											: new DORSARIOVariazione(_mPropertyBag, null, _diaWriter, _fileUtility);
				dorsarioVar.AsyncExecutionFeedBack +=
					new DORSARIOVariazione.AsyncExecutionFeedBackHandler(_variazione_AsyncExecutionFeedBack);
				DORSARIOPratica prtControl = new DORSARIOPratica(dorsarioVar, Convert.ToInt32(parStr[1]),parStr[2]);

				DORSARIOPraticaFase f0 = prtControl.GetFaseNext();
				_getDate();
				DORSARIOConnection conn = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),
					Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]),
					(string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);
				if (f0 != null)
				{
					sqlStmt = "DELETE FROM VWAAUTOERR WHERE BANCA= " + prtControl.Banca.ToString() + " AND COD_PRATICA=@PRT";
					conn.ExecuteSql(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prtControl.CodPratica) });
					f0.Reinizializza(f0.CodFase, myUtente);
					feedBackMsg = _fileName + " § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Risottomessa pratica : " + prtControl.CodPratica + " Da fase: -"
						+ f0.CodFase + "- per Banca : " + prtControl.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				else
				{
					feedBackMsg = _fileName + " § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Non ci sono fasi correnti per la pratica : " + prtControl.CodPratica + " per Banca : " + prtControl.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				gestisciStack(prtControl,false);
				conn.CloseConnection();
				conn.Dispose();
				conn = null;
			}
			catch (Exception eagt)
			{
				_getDate();

				infoMsg = "Errore in gestione pratica " + parStr[2] + ": " + eagt.Message.ToString();

				feedBackMsg = _fileName +
					" § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § " + infoMsg;

                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
				FireMessage(IdThread, feedBackMsg);
			}
			return;
		}

		/// <summary>
		/// Same flow as TrattaPraticheErrate, but it restarts the current phase from GetFase()
		/// instead of the next one. It also does not pass the file utility to DORSARIOVariazione.
		/// </summary>
		private void TrattaRipristinoUltimaFase(string rigaIn)
		{
			string[] parStr = rigaIn.Split(new char[]{';'});
			string feedBackMsg = "";
			string sqlStmt = "";

			try
			{
				DORSARIOVariazione dorsarioVar = V12CommonHelper._IsV12Context
											? new DORSARIOVariazione(_v12basehelper)
											: new DORSARIOVariazione(_mPropertyBag, null, _diaWriter);
				DORSARIOPratica prt = new DORSARIOPratica(dorsarioVar, Convert.ToInt32(parStr[1]), parStr[2]);
				DORSARIOPraticaFase f0 = prt.GetFase();
				dorsarioVar.AsyncExecutionFeedBack += 
					new DORSARIOVariazione.AsyncExecutionFeedBackHandler(_variazione_AsyncExecutionFeedBack);
 
				_getDate();
 
				DORSARIOConnection conn = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),
					Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]),
					(string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);
				if (f0 != null)
				{
					sqlStmt = "DELETE FROM VWAAUTOERR WHERE BANCA= " + prt.Banca.ToString() + " AND COD_PRATICA=@PRT";
					conn.ExecuteSql(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prt.CodPratica) });
					f0.Reinizializza(f0.CodFase, myUtente);
					feedBackMsg = _fileName + " § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Ripristino ultima fase per pratica : " + prt.CodPratica + " Da fase: -"
						+ f0.CodFase + "- per Banca : " + prt.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				else
				{
					feedBackMsg = _fileName + " § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Non ci sono fasi correnti per la pratica : " + prt.CodPratica
						+ " per Banca : " + prt.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				gestisciStack(prt, false);
				conn.CloseConnection();
				conn.Dispose();
				conn = null;
			}
			catch (Exception eagt)
			{
				_getDate();

				infoMsg = "Errore in gestione pratica " + parStr[2] + ": " + eagt.Message.ToString();

				feedBackMsg = _fileName +
					" § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § " + infoMsg;

                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
				FireMessage(IdThread, feedBackMsg);
			}
			return;
		}

		/// <summary>
		/// Handles "PrtRR;banca;code;fase;report", and the report number must be an integer. It
		/// clears VWAAUTOERR and any VWAstatoProcessi rows of that report with STATO_PROCESSO above
		/// 0, then reruns the report as "OPERATORE". In onlyProcesses mode it waits, polling every
		/// 10 ms with no limit, until the feedback handler has registered the pratica.
		/// </summary>
		private void RiapriReport(string rigaIn)
		{
			string[] parStr = rigaIn.Split(new char[]{';'});
			string feedBackMsg = "";
			string sqlStmt = "";
            
            try
			{
				DORSARIOVariazione dorsarioVar = V12CommonHelper._IsV12Context
											? new DORSARIOVariazione(_v12basehelper)
											: new DORSARIOVariazione(_mPropertyBag, null, _diaWriter);
				DORSARIOPratica prt = new DORSARIOPratica(dorsarioVar, Convert.ToInt32(parStr[1]), parStr[2]);
				DORSARIOPraticaFase f0 = prt.GetFase(parStr[3]);
                int r0 = Int32.Parse(parStr[4]);

                DORSARIOPraticaReport rep = f0 != null ? f0.GetReport(r0) : null;
	
 
				dorsarioVar.AsyncExecutionFeedBack += 
					new DORSARIOVariazione.AsyncExecutionFeedBackHandler(_variazione_AsyncExecutionFeedBack);

				_getDate();
 
				DORSARIOConnection conn = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),
					Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]),
					(string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);
				if (f0 != null)
				{
                    //elimino gli errori in vwaauto
					sqlStmt = "DELETE FROM VWAAUTOERR WHERE BANCA= "
                        + prt.Banca.ToString()
                        + " AND COD_PRATICA=@PRT";
					conn.ExecuteSql(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prt.CodPratica) });
                    // Tolgo da VWstatoProcessi eventuali elaborazioni prossimi ad 1
                    sqlStmt = "DELETE FROM VWAstatoProcessi WHERE BANCA= "
                        + prt.Banca.ToString()
                        + " AND COD_PRATICA=@PRT and p_report = " + r0 + " "
                        + "AND STATO_PROCESSO > 0";
                    conn.ExecuteSql(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prt.CodPratica) });

                    dorsarioVar.EseguiReportBatch(prt, f0, rep, "OPERATORE", true);
                    if (onlyProcesses == "S")
                    {
                        while (!_praticheInterface.ContainsKey(prt.Banca.ToString() + "§" + prt.CodPratica))
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                    }

					feedBackMsg = _fileName + " § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Riesecuzione report per pratica : " + prt.CodPratica + " Da fase: -"
						+ f0.CodFase + "- per Banca : " + prt.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				else
				{
					feedBackMsg = _fileName + " § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Non ci sono fasi correnti per la pratica : " + prt.CodPratica
						+ " per Banca : " + prt.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				gestisciStack(prt, false);
				conn.CloseConnection();
				conn.Dispose();
				conn = null;
			}
			catch (Exception eagt)
			{
				_getDate();

				infoMsg = "Errore in gestione pratica " + parStr[2] + ": " + eagt.Message.ToString();

				feedBackMsg = _fileName +
					" § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § " + infoMsg;

                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
				FireMessage(IdThread, feedBackMsg);
			}
			return;
		}

		/// <summary>
		/// Handles "PrtRf;banca;code;fase" and reinitialises the named phase. When
		/// TIPOLOGIA_PRATICA is "A", TIPOLOGIA is also set to 'A' first. An unknown phase gives the
		/// "no current phases" message and no database change.
		/// </summary>
		private void TrattaReinizializzaFase(string rigaIn)
		{
			string[] parStr = rigaIn.Split(new char[]{';'});
			string feedBackMsg = "";
			string sqlStmt = "";
            string tipo = "";
			try
			{
                DORSARIOVariazione dorsarioVar = V12CommonHelper._IsV12Context
							? new DORSARIOVariazione(_v12basehelper)
							: new DORSARIOVariazione(_mPropertyBag, null, _diaWriter);
				DORSARIOPratica prt = new DORSARIOPratica(dorsarioVar, Convert.ToInt32(parStr[1]), parStr[2]);
				DORSARIOPraticaFase f0 = prt.GetFase(parStr[3]);
				dorsarioVar.AsyncExecutionFeedBack += 
					new DORSARIOVariazione.AsyncExecutionFeedBackHandler(_variazione_AsyncExecutionFeedBack);

				giorno = DateTime.Now.Day.ToString("00");
				mese = DateTime.Now.Month.ToString("00");
				anno = DateTime.Now.Year.ToString("0000");
				ora = DateTime.Now.Hour.ToString("00");
				minuti = DateTime.Now.Minute.ToString("00");
				secondi = DateTime.Now.Second.ToString("00");
				millisec = DateTime.Now.Millisecond.ToString("000");

				DORSARIOConnection conn = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),
					Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]),
					(string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);
				if (f0 != null)
				{
					sqlStmt = "DELETE FROM VWAAUTOERR WHERE BANCA= "
                        + prt.Banca.ToString()
						+ " AND COD_PRATICA=@PRT";
					conn.ExecuteSql(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prt.CodPratica) });

                    sqlStmt = "SELECT TIPOLOGIA_PRATICA FROM VWAPRT WHERE BANCA = " + prt.Banca.ToString() + " AND COD_PRATICA=@PRT";
                    tipo = conn.GetSingleValue(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prt.CodPratica) }).ToString();

                    if (tipo == "A")
                    {
                        sqlStmt = "UPDATE VWAPRT SET TIPOLOGIA = 'A' WHERE BANCA= " + prt.Banca.ToString() + " AND COD_PRATICA=@PRT";
                        conn.ExecuteSql(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prt.CodPratica) });
                    }

					f0.Reinizializza(f0.CodFase, myUtente);
					feedBackMsg = _fileName + " § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Reinizializzazione fase per pratica : " + prt.CodPratica + " Da fase: -"
						+ f0.CodFase + "- per Banca : " + prt.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				else
				{
					feedBackMsg = _fileName + " § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Non ci sono fasi correnti per la pratica : " + prt.CodPratica + " per Banca : " + prt.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}

				gestisciStack(prt, false);
				conn.CloseConnection();
				conn.Dispose();
				conn = null;
			}
			catch (Exception eagt)
			{
				_getDate();

				infoMsg = "Errore in gestione pratica " + parStr[2] + ": " + eagt.Message.ToString();

				feedBackMsg = _fileName +
					" § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § " + infoMsg;

                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
				FireMessage(IdThread, feedBackMsg);
			}
			return;
		}

		/// <summary>
		/// Handles "PrtRs". With exactly three fields, the phase is the first row of
		/// VWAPRAsottopratica by progressivo, and the code must parse as Int64. With more fields,
		/// the given phase is used only if such a row exists. No phase found means a message and no
		/// change.
		/// </summary>
		private void ReinizializzaFaseSottopratica(string rigaIn)
		{
			string[] parStr = rigaIn.Split(new char[]{';'});
			string feedBackMsg = "";
			string sqlStmt = "";
            string tipo = "";
            try
            {
                DORSARIOVariazione dorsarioVar = V12CommonHelper._IsV12Context
							? new DORSARIOVariazione(_v12basehelper)
							: new DORSARIOVariazione(_mPropertyBag, null, _diaWriter);
				DORSARIOPratica prt = new DORSARIOPratica(dorsarioVar, Convert.ToInt32(parStr[1]), parStr[2]);
				DORSARIOConnection conn = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),
					Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]),
					(string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);
				DORSARIOPraticaFase f0 = null;
				_getDate();

				string selStmt = "";
				SqlParameter[] selPars = null;
				if (parStr.Length == 3)
				{
					selStmt = " select top 1 fase from VWAPRAsottopratica where banca = " + prt.Banca.ToString() + " and cod_pratica = @PRT order by progressivo asc ";
					selPars = new SqlParameter[] { new SqlParameter("@PRT", Int64.Parse(parStr[2].Trim())) };
				}
				else 
				{
					selStmt = " select fase from VWAPRAsottopratica where banca = " + prt.Banca.ToString() + " and cod_pratica = @PRT and fase = @FASE";
					selPars = new SqlParameter[] { new SqlParameter("@PRT", parStr[2]), new SqlParameter("@FASE", parStr[3]) };
				}
				string faseEstratta = "";
				object o1 = conn.GetSingleValue(selStmt, selPars);
				if (o1 != null) 
					faseEstratta = o1.ToString();
				if (faseEstratta != null && faseEstratta != "")
				{
					f0 = prt.GetFase(faseEstratta);
					dorsarioVar.AsyncExecutionFeedBack +=
						new DORSARIOVariazione.AsyncExecutionFeedBackHandler(_variazione_AsyncExecutionFeedBack);
				}

				if (f0 != null)
				{
					sqlStmt = "DELETE FROM VWAAUTOERR WHERE BANCA= " + prt.Banca.ToString() 
						+ " AND COD_PRATICA=@PRT";
					conn.ExecuteSql(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prt.CodPratica) });

                    sqlStmt = "SELECT TIPOLOGIA_PRATICA FROM VWAPRT WHERE BANCA = " + prt.Banca.ToString() + " AND COD_PRATICA=@PRT";
                    tipo = conn.GetSingleValue(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prt.CodPratica) }).ToString();

                    if (tipo == "A")
                    {
                        sqlStmt = "UPDATE VWAPRT SET TIPOLOGIA = 'A' WHERE BANCA= " + prt.Banca.ToString() + " AND COD_PRATICA=@PRT";
                        conn.ExecuteSql(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prt.CodPratica) });
                    }

					f0.Reinizializza(f0.CodFase, myUtente);
					feedBackMsg = _fileName + " § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Reinizializzazione fase per pratica : " + prt.CodPratica + " Da fase: -"
						+ f0.CodFase + "- per Banca : " + prt.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				else
				{
					feedBackMsg = _fileName + " § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Non ci sono fasi correnti di sottopratica per la pratica : " + prt.CodPratica + " per Banca : " + prt.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				gestisciStack(prt, false);
				conn.CloseConnection();
				conn.Dispose();
				conn = null;
			}
			catch (Exception eagt)
			{
				_getDate();

				infoMsg = "Errore in gestione pratica " + parStr[2] + ": " + eagt.Message.ToString();

				feedBackMsg = _fileName +
					" § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § " + infoMsg;

                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
				FireMessage(IdThread, feedBackMsg);
			}
			return;
		}

		/// <summary>
		/// Handles "PrtAU;banca;code;uid", and only a pratica in state DaAutorizzare is accepted. A
		/// blank UID falls back to myUtente; a non-blank one must exist in VWDUSR. It sets
		/// AUTORIZZATA='S' on every VWAITER row of the pratica and marks the first report of the
		/// current phase Terminato. An exception returns before gestisciStack is reached.
		/// </summary>
		private void TrattaAutorizzazioni(string rigaIn)
		{
			string[] parStr = rigaIn.Split(new char[]{';'});
			string feedBackMsg = "";
			DORSARIOPratica prt = null;
			DORSARIOPraticaFase f0 = null;
            string sqlStmt = "";
            string utenteAutorizzazione = "";
			DORSARIOVariazione dorsarioVar = V12CommonHelper._IsV12Context
											? new DORSARIOVariazione(_v12basehelper)
											: new DORSARIOVariazione(_mPropertyBag, null, _diaWriter);
			dorsarioVar.AsyncExecutionFeedBack += 
				new DORSARIOVariazione.AsyncExecutionFeedBackHandler(_variazione_AsyncExecutionFeedBack);

			DORSARIOConnection conn = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),
				Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]),
				(string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);

			try
			{
				prt = new DORSARIOPratica(dorsarioVar, Convert.ToInt32(parStr[1]), parStr[2]);
				f0 = prt.GetFase();
				if (prt.Stato != DORSARIOVariazione.StatiPratica.DaAutorizzare)
				{
					_getDate();

					feedBackMsg = _fileName +
						" § - Thread: " + IdThread.ToString("00") + " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Autorizzazione automatica non ammessa per pratica: " + prt.CodPratica + " - per Banca : " + prt.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				else
				{
					string selStmt = "";
					bool uidError = false;
					if(parStr[3].Trim().Length > 0)
					{
						utenteAutorizzazione = parStr[3];
                        //verifico se uid censito
                        int uidCntr = 0;
                        selStmt = "SELECT UID from VWDUSR where UID = @UID";
                        IDataReader dr10 = conn.GetDataReader(selStmt, new SqlParameter[] { new SqlParameter("@UID", utenteAutorizzazione.Trim()) });
                        while (dr10.Read())
                            uidCntr++;

                        if (uidCntr == 0)
                        {
                            _getDate();

                            feedBackMsg = _fileName +
                                " § - Thread: " + IdThread.ToString("00") + " - " + giorno + "/" + mese + "/" + anno
                                + " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                                + " § UID: " + utenteAutorizzazione + " non censito! Autorizzazione automatica non ammessa per pratica: " + prt.CodPratica + " - per Banca : " + prt.Banca.ToString();
                            FireMessage(IdThread, feedBackMsg);
                            uidError = true;
                        }

                        dr10.Close();
                        dr10.Dispose();
                        dr10 = null;
					}
					else
						utenteAutorizzazione = myUtente;

					if (!uidError)
					{							
						sqlStmt = "UPDATE VWAITER SET AUTORIZZATA = 'S' WHERE BANCA= " + prt.Banca.ToString() + " AND COD_PRATICA=@PRT";
						conn.ExecuteSql(sqlStmt, new SqlParameter[] { new SqlParameter("@PRT", prt.CodPratica) });

						// The break means only the first report in f0.Reports is updated.
						foreach (DictionaryEntry _de in f0.Reports)
						{
							DORSARIOPraticaReport report = (DORSARIOPraticaReport) _de.Value;
							string phReport = f0.GetReport(report.PReport).ToString();

							dorsarioVar.AggiornaStatoReport(parStr[1], parStr[2], report.PReport.ToString(),
								DORSARIOVariazione.StatiReport.Terminato, utenteAutorizzazione, true, true);								

							break;
						}

						_getDate();

						feedBackMsg = _fileName +
							" § - Thread: " + IdThread.ToString("00") + " - " + giorno + "/" + mese + "/" + anno
							+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
							+ " § Autorizzazione automatica pratica : " + parStr[2]
							+ " - per Banca : " + parStr[1];
						FireMessage(IdThread, feedBackMsg);
					}
				}
			}
			catch (Exception)
			{
				_getDate();

				feedBackMsg = _fileName +
					" § - Thread: " + IdThread.ToString("00") + " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § Autorizzazione automatica non ammessa per pratica: " + parStr[2] + " - per Banca : " + parStr[1];
				FireMessage(IdThread, feedBackMsg);
				conn.CloseConnection();
				conn.Dispose();
				return;
			}

			gestisciStack(prt, false);
			conn.CloseConnection();
			conn.Dispose();
			conn = null;
		}

		/// <summary>
		/// Handles a PrtIT line together with the line after it, which carries the ricevente entity
		/// and UID. It returns -1 at end of file and -2 when Banca or code differ. Either way the
		/// second line has already been consumed and counted. Otherwise it returns 0, even after a
		/// caught error.
		/// </summary>
		private int TrattaAutorizzazioniITER(string rigaIn1, StreamReader fileReader)
		{
			string[] parStr = rigaIn1.Split(new char[]{';'});
			string feedBackMsg = "";
			string rigaIn2;
			
			rigaIn2 = fileReader.ReadLine();
			lTotRecordRead++;

			if (rigaIn2 == null)
			{
				return -1;
			}
			string[] parStr1 = rigaIn2.Split(new char[]{';'});
			if (parStr[1].Trim() != parStr1[1].Trim() || parStr[2].Trim() != parStr1[2].Trim())
			{
				return -2;
			}

			string utenteCed = "";
			string utenteRic = "";
			string updStmt = "";
			
			DORSARIOVariazione dorsarioVar = V12CommonHelper._IsV12Context
											? new DORSARIOVariazione(_v12basehelper)
											: new DORSARIOVariazione(_mPropertyBag, null, _diaWriter);
			DORSARIOPratica prt = new DORSARIOPratica(dorsarioVar, Convert.ToInt32(parStr[1]), parStr[2]);
			dorsarioVar.AsyncExecutionFeedBack +=
				new DORSARIOVariazione.AsyncExecutionFeedBackHandler(_variazione_AsyncExecutionFeedBack);

			DORSARIOConnection conn = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),
				Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]),
				(string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);

			try
			{
				DORSARIOPraticaFase f0 = prt.GetFase();

				// test lo stato di pratica
				if(prt.Stato != DORSARIOVariazione.StatiPratica.DaAutorizzare && prt.Stato != DORSARIOVariazione.StatiPratica.DaEsportare)
				{
					_getDate();

					feedBackMsg = _fileName +
						" § - Thread: " + IdThread.ToString("00") + " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Autorizzazione automatica non ammessa per pratica: " + prt.CodPratica + " - per Banca : " + prt.Banca.ToString();
					FireMessage(IdThread, feedBackMsg);
				}
				else
				{
					string selStmt = "";
					bool uidError = false;
					// Both UIDs must be present, or both fall back to myUtente. The IN query
					// counts distinct existing rows, so the UIDs must exist and differ; "U1" and
					// "U1" return one row and are rejected.
					if(parStr[4].Trim().Length > 0 && parStr1[4].Trim().Length > 0)
					{
						utenteCed = parStr[4];
						utenteRic = parStr1[4];
						
	                    // verifico se uid censito
						int uidCntr = 0;
						selStmt = "SELECT UID from VWDUSR where UID in (@UCED, @URIC) ";
						IDataReader dr10 = conn.GetDataReader(selStmt, new SqlParameter[] {
							new SqlParameter("@UCED", utenteCed.Trim()),
							new SqlParameter("@URIC", utenteRic.Trim()) });
						while (dr10.Read())
							uidCntr++;

						if (uidCntr < 2)
						{
							_getDate();
							feedBackMsg = _fileName +
								" § - Thread: " + IdThread.ToString("00") + " - " + giorno + "/" + mese + "/" + anno
								+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
								+ " § UID non censito o non differenziato per entità! Autorizzazione automatica non ammessa per pratica: " + prt.CodPratica + " - per Banca : " + prt.Banca.ToString();
							FireMessage(IdThread, feedBackMsg);
							uidError = true;
						}
						dr10.Close();
						dr10.Dispose();
						dr10 = null;
					}
					else
					{
						utenteCed = myUtente;
						utenteRic = myUtente;
					}
				
					if (!uidError)
					{
						// UID differenti per entità
						_getDate();
						// DATA is written as year, month and day digits and ORA as hour, minute
						// and second digits. The one-second sleep between the two updates makes
						// the ricevente row's ORA at least one second later than the cedente
						// row's.
						string dataMod = anno.Trim() + mese.Trim() + giorno.Trim();
						string oraMod = ora.Trim() + minuti.Trim() + secondi.Trim();
						updStmt = "UPDATE VWAITER SET AUTORIZZATA = 'S', UID= @UID"
							+ ", DATA='" + dataMod.Trim() + "', ORA ='" + oraMod.Trim()
							+ "' WHERE BANCA= " + prt.Banca.ToString() + " AND COD_PRATICA= @PRT"
							+ " AND COD_ENTITA= @ENT";
						conn.ExecuteSql(updStmt, new SqlParameter[] {
							new SqlParameter("@UID", utenteCed.Trim()),
							new SqlParameter("@PRT", prt.CodPratica),
							new SqlParameter("@ENT", parStr[3]) });
					
						System.Threading.Thread.Sleep(1000);
						_getDate();
						dataMod = anno.Trim() + mese.Trim() + giorno.Trim();
						oraMod = ora.Trim() + minuti.Trim() + secondi.Trim();
						updStmt = "UPDATE VWAITER SET AUTORIZZATA = 'S', UID= @UID"
							+ ", DATA='" + dataMod.Trim() + "', ORA ='" + oraMod.Trim()
							+ "' WHERE BANCA= " + prt.Banca.ToString() + " AND COD_PRATICA= @PRT"
							+ " AND COD_ENTITA= @ENT";
						conn.ExecuteSql(updStmt, new SqlParameter[] {
							new SqlParameter("@UID", utenteRic.Trim()),
							new SqlParameter("@PRT", prt.CodPratica),
							new SqlParameter("@ENT", parStr1[3]) });

						// sblocco report della fase corrente (utente del secondo record)
						if(prt.Stato == DORSARIOVariazione.StatiPratica.DaAutorizzare)
						{
							foreach (DictionaryEntry _de in f0.Reports)
							{
								DORSARIOPraticaReport report = (DORSARIOPraticaReport)_de.Value;
								string phReport = f0.GetReport(report.PReport).ToString();

								dorsarioVar.AggiornaStatoReport(parStr[1], parStr[2], report.PReport.ToString(),
									DORSARIOVariazione.StatiReport.Terminato, utenteRic, true, true);

								break;
							}
						}

						_getDate();

						feedBackMsg = _fileName +
							" § - Thread: " + IdThread.ToString("00") + " - " + giorno + "/" + mese + "/" + anno
							+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
							+ " § Autorizzazione automatica pratica : " + parStr[2]
							+ " - per Banca : " + parStr[1];
						FireMessage(IdThread, feedBackMsg);
					}
				}
			}
			catch (Exception eAut)
			{
				_getDate();

				infoMsg = "Autorizzazione automatica non ammessa per pratica: " + parStr[2] + " - per Banca : " + parStr[1];
				feedBackMsg = _fileName +
					" § - Thread: " + IdThread.ToString("00") + " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § " + infoMsg;
				_diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg, eAut));
				FireMessage(IdThread, feedBackMsg);
			}

			gestisciStack(prt, false);
			conn.CloseConnection();
			conn.Dispose();
			conn = null;

			return 0;
		}

		/// <summary>
		/// A second field exactly 10 characters long is taken as a single pratica code; any other
		/// length is taken as a period.
		/// </summary>
		private void TrattaSottopratica(string rigaIn)
		{
			string[] parStr = rigaIn.Split(new char[]{';'});
			if (parStr[2].Length == 10)
				trattaSottopraticaSingolaPratica(rigaIn);
			else
				trattaSottopraticaPeriodo(rigaIn);
		}

		/// <summary>
		/// Activates the sub-pratica of one pratica as myUtente and then waits for a slot. The
		/// pratica is built outside the try, so a bad Banca or code propagates to Elabora.
		/// </summary>
		private void trattaSottopraticaSingolaPratica(string rigaIn)
		{
			string[] parStr = rigaIn.Split(new char[]{';'});
			
			DORSARIOVariazione lDORSARIOVariazione = V12CommonHelper._IsV12Context
							? new DORSARIOVariazione(_v12basehelper)
							: new DORSARIOVariazione(_mPropertyBag, null, _diaWriter);
			lDORSARIOVariazione.AsyncExecutionFeedBack +=
				new DORSARIOVariazione.AsyncExecutionFeedBackHandler(_variazione_AsyncExecutionFeedBack);

			DORSARIOPratica prt = new DORSARIOPratica(lDORSARIOVariazione, Convert.ToInt32(parStr[1]), parStr[2].Trim());

			try
			{				
				lDORSARIOVariazione.AttivaSottoPratica(prt, myUtente);

				_getDate();
					
				toAdd = _fileName +
					" § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § Trattamento sottopratica per pratica :  " + parStr[2] + " - per Banca : " + parStr[1];
										
				FireMessage(IdThread, toAdd);
				gestisciStack(prt, false);
			}
			catch (Exception eagt)
			{
				_getDate();

				infoMsg = "Errore in attivazione sottopratica per pratica : " + parStr[2] + ". " + eagt.Message.ToString();

				toAdd = _fileName +
					" § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § " + infoMsg;
                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg, eagt));
				FireMessage(IdThread, toAdd);
			}
		}

		/// <summary>
		/// Activates every pratica of the Banca with SOTTOPRATICA = 1 and STATO_SOTTOPRATICA '2'
		/// for the given period. Each failure is logged and the loop goes on. The reader stays open
		/// while each activation and slot wait runs.
		/// </summary>
		private void trattaSottopraticaPeriodo(string rigaIn)
		{
			string[] parStr = rigaIn.Split(new char[]{';'});
			string banca = parStr[1].Trim();
			string tipoSelect = "SELECT COD_PRATICA FROM VWAPRT "
				+ "WHERE BANCA = " + Convert.ToInt32(banca).ToString() + " AND SOTTOPRATICA = 1 AND STATO_SOTTOPRATICA = '2' " + " AND PERIODO_RIF = @PERIODO";

			DORSARIOVariazione lDORSARIOVariazione = V12CommonHelper._IsV12Context
				? new DORSARIOVariazione(_v12basehelper)
				: new DORSARIOVariazione(_mPropertyBag, null, _diaWriter);
			lDORSARIOVariazione.AsyncExecutionFeedBack +=
				new DORSARIOVariazione.AsyncExecutionFeedBackHandler(_variazione_AsyncExecutionFeedBack);
			DORSARIOConnection conn = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),
				Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]),
				(string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]);

			IDataReader recSs = conn.GetDataReader(tipoSelect, new SqlParameter[] { new SqlParameter("@PERIODO", parStr[2].Trim()) });

			while (recSs.Read())
			{
				try
				{				
					DORSARIOPratica prt = new DORSARIOPratica(lDORSARIOVariazione, Convert.ToInt32(banca), recSs["COD_PRATICA"].ToString());					
					lDORSARIOVariazione.AttivaSottoPratica(prt, myUtente);
					if (onlyProcesses == "S")
					{
						while (!_praticheInterface.ContainsKey(prt.Banca.ToString() + "§" + prt.CodPratica))
						{
							System.Threading.Thread.Sleep(10);
						}
					}
			
					_getDate();
					
					toAdd = _fileName +
						" § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § Trattamento sottopratica per pratica :  " + recSs["COD_PRATICA"].ToString() + " - per Banca : " + banca;
										
					FireMessage(IdThread, toAdd);
					gestisciStack(prt, false);
				}
				catch (Exception eagt)
				{
					_getDate();

					infoMsg = "Errore in attivazione sottopratica per pratica : " + recSs["COD_PRATICA"].ToString() + ". " + eagt.Message.ToString() + ". " + eagt.Message;

					toAdd = _fileName +
						" § - Thread: " + IdThread.ToString("00")
						+ " - " + giorno + "/" + mese + "/" + anno
						+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
						+ " § " + infoMsg;
					_diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg, eagt));
					FireMessage(IdThread, toAdd);
				}

			}

			recSs.Close();
			recSs.Dispose();
			recSs = null;
			conn.CloseConnection();
			conn.Dispose();
			conn = null;			
		}

		/// <summary>
		/// Registers the pratica unless the feedback handler already did, or onlyProcesses is "S".
		/// It then loops every 10 ms while the tracked count is at or above _maxPraticheInRun, or,
		/// with pIsEnd, while any pratica is tracked. Each pass marks finished or timed-out
		/// pratiche and removes them. With a limit of 3 and three tracked, it returns once one of
		/// them finishes.
		/// </summary>
		private void gestioneParallelismo(DORSARIOPratica pPratica, bool pIsEnd)
		{
			try
			{
				int idStato = 0;
				ArrayList _KeysToRemove = new ArrayList();
				if (onlyProcesses != "S" && !_praticheInterface.ContainsKey(pPratica.Banca.ToString() + "§" + pPratica.CodPratica))
				{
					lock (_praticheInRunSyncRoot)
					{
						_praticheInRun[pPratica.Banca.ToString() + "§" + pPratica.CodPratica] = pPratica;
					}
					lock (_praticheStartSyncRoot)
					{
						_praticheStart[pPratica.Banca.ToString() + "§" + pPratica.CodPratica] = DateTime.Now;
					}
				}

				lock (_praticheInRunSyncRoot)
				{
					// The whole wait runs under the _praticheInRun lock. Registrations from the
					// feedback handler that need this lock are held off until the wait ends.
					while (_praticheInRun.Count >= _maxPraticheInRun || (pIsEnd && _praticheInRun.Count > 0))
					{
						System.Threading.Thread.Sleep(10);

						foreach (DictionaryEntry de in _praticheInRun)
						{
							DORSARIOPratica aPrt = (DORSARIOPratica)(de.Value);
							if (onlyProcesses == "S")
							{
								bool foundPthInRun = false;
								// In onlyProcesses mode a pratica is finished when none of its
								// feedback objects reports ThreadsInRunAndStateInRun. Its
								// feedbacks are then disposed and its key is queued for removal.
								lock (_praticheInterface[de.Key])
								foreach (DORSARIOPraticaReportFeedback f1 in (List<DORSARIOPraticaReportFeedback>)_praticheInterface[de.Key])
								{
									try
									{
										if (f1.ThreadsInRunAndStateInRun)
										{
											foundPthInRun = true;
											break;
										}
										else
											DORSARIODataUtils.TRACE_SPOT(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(), new string[] { f1.CodPratica, "PRIMO TERMINE PRATICA" });
									}
									catch
									{
										infoMsg = "Errore in _praticheInterface. Verificare lo stato della pratica: " + f1.CodPratica;
										toAdd = _fileName +
											" § - Thread: " + IdThread.ToString("00")
											+ " - " + giorno + "/" + mese + "/" + anno
											+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
											+ " § " + infoMsg;
										
                                        _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg));
										FireMessage(IdThread, toAdd);

									}
								}
								if (!foundPthInRun)
								{
									lock (_praticheInterface[de.Key])
									foreach (DORSARIOPraticaReportFeedback f1 in (List<DORSARIOPraticaReportFeedback>)_praticheInterface[de.Key])
										f1.Dispose();

									if (!_KeysToRemove.Contains(de.Key))
										_KeysToRemove.Add(de.Key);

                                    if (tracePrtTime == "S")
                                    {
                                        string timeEnd = DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00");
                                        _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeInformation, "Console variazioni di budget", 0, 1, " Pratica: " + aPrt.CodPratica + " chiusa alle: " + timeEnd));
                                    }
                                }
							}
							else
							{
                                ((SqlParameter)_idbcCheckStati.Parameters["@BANCA"]).Value = aPrt.Banca;
                                ((SqlParameter)_idbcCheckStati.Parameters["@PRT"]).Value = aPrt.CodPratica;

                                // Reuses the command prepared in _CommonCtor, so the pratica state
                                // is re-read from VWAPRT on every pass.
                                idStato = Int32.Parse(_idbcCheckStati.ExecuteScalar().ToString());
                                // Any state other than InLavorazione, NonDefinito, DaAutorizzare or
                                // AutorizzataInLavorazione counts as finished. A new in-progress state added to
                                // StatiPratica must also be listed here, or its cases will be
                                // freed from the parallelism slot too early.
                                if (idStato != (int)DORSARIOVariazione.StatiPratica.InLavorazione
                                        && idStato != (int)DORSARIOVariazione.StatiPratica.NonDefinito
                                        && idStato != (int)DORSARIOVariazione.StatiPratica.DaAutorizzare
										&& idStato != (int)DORSARIOVariazione.StatiPratica.AutorizzataInLavorazione
                                        ) 
                                {
                                    if (!_KeysToRemove.Contains(de.Key))
                                        _KeysToRemove.Add(de.Key);

                                    if (tracePrtTime == "S")
                                    {
                                        string timeEnd = DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00");
                                        _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeInformation, "Console variazioni di budget", 0, 1, " Pratica: " + aPrt.CodPratica + " chiusa alle: " + timeEnd));
                                    }
                                }
							}
							// 600000 ms is ten minutes since tracking began. Only in onlyProcesses
							// mode does a timeout cancel the running threads, set the pratica to
							// InErrore, add a 'Timeout forzato!' row to VWAAUTOERR and free the
							// slot. In the other mode the pratica keeps waiting for its database
							// state.
							if (DateTime.Now.Subtract((DateTime)_praticheStart[de.Key]).TotalMilliseconds >= 600000)
							{
								if (onlyProcesses == "S")
								{
									lock (_praticheInterface[de.Key])
									foreach (DORSARIOPraticaReportFeedback f1 in (List<DORSARIOPraticaReportFeedback>)_praticheInterface[de.Key])
									{
										if (!_KeysToRemove.Contains(de.Key))
										{
											f1.CancelAllThreadInRun();
											System.Threading.Thread.Sleep(1000);
										}
									}
									try
									{
										string sqlUpd = "UPDATE VWAPRT SET STATO_PRATICA='" + Convert.ToInt32(DORSARIOVariazione.StatiPratica.InErrore).ToString()
											+ "' WHERE BANCA=" + aPrt.Banca.ToString() + " AND COD_PRATICA=@PRT";

										using (DORSARIOConnection conn = new DORSARIOConnection(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(),
											Convert.ToInt32(_mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL]),
											(string)_mPropertyBag[_mPropertyBag.LOG_SQL_PATH]))
										{
											conn.ExecuteSql(sqlUpd, new SqlParameter[] { new SqlParameter("@PRT", aPrt.CodPratica) });
											sqlUpd = "INSERT INTO VWAAUTOERR VALUES (" + aPrt.Banca.ToString() + ", @PRT,'Timeout forzato!')";
											conn.ExecuteSql(sqlUpd, new SqlParameter[] { new SqlParameter("@PRT", aPrt.CodPratica) });

										}
									}
									catch (Exception ueCanc)
									{
										_getDate();
										infoMsg = "Errore in aggiornamento pratica forzato. " + ueCanc.Message.ToString();
										toAdd = _fileName +
											" § - Thread: " + IdThread.ToString("00")
											+ " - " + giorno + "/" + mese + "/" + anno
											+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
											+ " § " + infoMsg;
										_diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg, ueCanc));
										FireMessage(IdThread, toAdd);
									}


									if (!_KeysToRemove.Contains(de.Key))
										_KeysToRemove.Add(de.Key);
								}

							}

						}

						// _KeysToRemove keeps its keys across passes. Hashtable.Remove on a
						// missing key does nothing, so removing a key again is harmless.
						foreach (string _key in _KeysToRemove)
						{
							_praticheInRun.Remove(_key);
							lock (_praticheStartSyncRoot)
								_praticheStart.Remove(_key);
							if (onlyProcesses == "S")
							{
								_praticheInterface.Remove(_key);
								DORSARIODataUtils.TRACE_SPOT(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString(), new string[] { _key.Split(new char[] { '§' })[1], "TERMINE PRATICA" });
							}
							else if (_praticheInterface.ContainsKey(_key))
							{
								lock (_praticheInterface[_key])
								foreach (DORSARIOPraticaReportFeedback f1 in (List<DORSARIOPraticaReportFeedback>)_praticheInterface[_key])
									f1.Dispose();

								_praticheInterface.Remove(_key);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				_getDate();

				infoMsg = "Errore in gestione parallelismo. " + ex.Message.ToString();

				toAdd = _fileName +
					" § - Thread: " + IdThread.ToString("00") + " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § " + infoMsg;
                
                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg, ex));
				FireMessage(IdThread, toAdd);
			}
			// With pIsEnd true and nothing left tracked, FireDone is raised from here as well.
			if (pIsEnd && _praticheInRun.Count == 0)
				FireDone(IdThread);
		}

		/// <summary>
		/// Called for each async feedback object. The first feedback for a "Banca§CodPratica" key
		/// registers the pratica in all three tables with the current time; later feedbacks are
		/// only appended to its list. An error is logged and also raised through FireError.
		/// </summary>
		private void _variazione_AsyncExecutionFeedBack(object source, RDBIPkgAsync pIPkgAsync)
		{
			try
			{
				string _key = ((DORSARIOPraticaReportFeedback)pIPkgAsync).Banca + "§" + ((DORSARIOPraticaReportFeedback)pIPkgAsync).CodPratica;
				lock (_praticheInterfaceSyncRoot)
				{
					if (!_praticheInterface.ContainsKey(_key))
					{
						DORSARIOPratica aPrt = new DORSARIOPratica((DORSARIOVariazione)source, Convert.ToInt32(((DORSARIOPraticaReportFeedback)pIPkgAsync).Banca), ((DORSARIOPraticaReportFeedback)pIPkgAsync).CodPratica);

						lock (_praticheInRunSyncRoot)
						{
							_praticheInRun[_key] = aPrt;
						}
						lock (_praticheStartSyncRoot)
						{
							_praticheStart[_key] = DateTime.Now;
						}
						lock (_praticheInRunSyncRoot)
						{
							_praticheInterface[aPrt.Banca.ToString() + "§" + aPrt.CodPratica] = new List<DORSARIOPraticaReportFeedback>();
						}
					}
					lock (_praticheInterface[_key])
						((List<DORSARIOPraticaReportFeedback>)_praticheInterface[_key]).Add((DORSARIOPraticaReportFeedback)pIPkgAsync);
				}
			}
			catch (Exception ex)
			{
				_getDate();
				infoMsg = "Errore in ExecutionFeedBack. " + ex.Message.ToString();
				toAdd = _fileName +
					" § - Thread: " + IdThread.ToString("00")
					+ " - " + giorno + "/" + mese + "/" + anno
					+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
					+ " § " + infoMsg;
                _diaWriter.WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.DORSARIOMessageTypeError, "Console variazioni di budget", 0, 1, infoMsg, ex));
				FireMessage(IdThread, toAdd);
				FireError(IdThread, ex);
			}
		}

		/// <summary>
		/// Checks run in a fixed order: Banca numeric, Progressivo numeric, NDG present, PeriodoRif
		/// numeric, at least one entity value, then each cedente paired with its ricevente. The
		/// first failure sets errorType and returns four blank slots. On success, the tags fill the
		/// slots in the order UO, SEG, PTF, TPF; UoCed and PtfCed alone give {" UO","PTF"," "," "}.
		/// </summary>
		private string[] TestEntitaInput(recIn inRecord)
		{
			errorType = 0;

			string[] _entita = new string[]{" ", " ", " ", " "};

			if(! Comune.IsNumeric(inRecord.Banca))
			{
				errorType = (int)DORSARIOProcFileWorker.ErroriFile.bancaNotNum;
				return _entita;
			}

			if(! Comune.IsNumeric(inRecord.Progressivo))
			{
				errorType = (int)DORSARIOProcFileWorker.ErroriFile.progrNotNum;
				return _entita;
			}
						
			if (inRecord.Ndg == null || inRecord.Ndg.Trim() == "")
			{
				errorType = (int)DORSARIOProcFileWorker.ErroriFile.ndgNotPresent;
				return _entita;
			}

			if(! Comune.IsNumeric(inRecord.PeriodoRif))
			{
				errorType = (int)DORSARIOProcFileWorker.ErroriFile.periodoNotNum;
				return _entita;
			}

			if ((inRecord.PtfCed.Trim() == null || inRecord.PtfCed.Trim() == "")
				&& (inRecord.PtfRic.Trim() == null || inRecord.PtfRic.Trim() == "")
				&& (inRecord.UoCed.Trim() == null || inRecord.UoCed.Trim() == "")
				&& (inRecord.UoRic.Trim() == null || inRecord.UoRic.Trim() == "")
				&& (inRecord.SegCed.Trim() == null || inRecord.SegCed.Trim() == "")
				&& (inRecord.SegRic.Trim() == null || inRecord.SegRic.Trim() == "")
				&& (inRecord.PtfOldCed.Trim() == null || inRecord.PtfOldCed.Trim() == "")
				&& (inRecord.PtfOldRic.Trim() == null || inRecord.PtfOldRic.Trim() == "")
				)
			{
				errorType = (int)DORSARIOProcFileWorker.ErroriFile.entitaMancanti;
				return _entita;
			}

			if (inRecord.PtfCed.Trim() != "")
			{
				if (inRecord.PtfRic.Trim() == "")
				{
					errorType = (int)DORSARIOProcFileWorker.ErroriFile.entitaNonCongruentiPtf;
					return _entita;
				}
			}

			if (inRecord.UoCed.Trim() != "")
			{
				if (inRecord.UoRic.Trim() == "")
				{
					errorType = (int)DORSARIOProcFileWorker.ErroriFile.entitaNonCongruentiUo;
					return _entita;
				}
			}

			if (inRecord.SegCed.Trim() != "")
			{
				if (inRecord.SegRic.Trim() == "")
				{
					errorType = (int)DORSARIOProcFileWorker.ErroriFile.entitaNonCongruentiSeg;
					return _entita;
				}
			}

			if (inRecord.PtfOldCed.Trim() != "")
			{
				if (inRecord.PtfOldRic.Trim() == "")
				{
					errorType = (int)DORSARIOProcFileWorker.ErroriFile.entitaNonCongruentiPtfOld;
					return _entita;
				}
			}

			int populated = 0;
			if(inRecord.UoCed.Trim() != "")
			{
				_entita[populated] = nomiEntitaParms.cEntUo;
				populated++;
			}

			if(inRecord.SegCed.Trim() != "")
			{
				_entita[populated] = nomiEntitaParms.cEntSeg;
				populated++;
			}
			if(inRecord.PtfCed.Trim() != "")
			{
				_entita[populated] = nomiEntitaParms.cEntPtf;
				populated++;
			}
			if(inRecord.PtfOldCed.Trim() != "")
			{
				_entita[populated] = nomiEntitaParms.cEntPtfOld;
			}

			return _entita;
		}

	    /// <summary>
	    /// Writes the number of lines read so far as five digits, 42 as "00042", to the ".spy"
	    /// file. A failed upload throws, and since Elabora calls this outside its try, the
	    /// exception leaves Elabora.
	    /// </summary>
	    public void WriteInfoOnCancelRequest()
	    {
            bool reportForCaller = false;
	        string spyFile = _fileName + ".spy";
	        string origSpyFile = _fileName + ".spy";
            FileNavigationUtility _fileNavigator;
            if ((_fileNavigator = _fileUtility as FileNavigationUtility) != null)
            {
                reportForCaller = true;
                spyFile = Comune.GetDORSARIORandomFileName();
            }
            sw_spy = new StreamWriter(spyFile);
            sw_spy.WriteLine(lTotRecordRead.ToString("00000"));
            sw_spy.Close();
            sw_spy = null;
            if (reportForCaller)
            {
                if (!_fileNavigator.Upload(spyFile, origSpyFile))
                    throw new Exception(string.Format("Upload of '{0}' ('{1}') failed", spyFile, origSpyFile));

                try {System.IO.File.Delete(spyFile); }
                catch (Exception) { }
            }

		
			infoMsg = " Processo interrotto a riga: " + lTotRecordRead.ToString("00000");

			toAdd = _fileName +
				" § - Thread: " + IdThread.ToString("00")
				+ " - " + giorno + "/" + mese + "/" + anno
				+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                + " § " + infoMsg;

			FireMessage(IdThread, toAdd);		
	    }


		/// <summary>
		/// Does nothing unless the MAIL_VARAUTO_TO option exists. An empty address or SkipMail
		/// prints the body to the console instead. A blank SMTP_CREDENTIAL skips sending without
		/// any message. The mail attaches _fileName + "_msgElab" and uses a 120000 ms timeout. A
		/// send failure only produces a FireMessage.
		/// </summary>
		private void _sendMail(string oggetto, string messaggio)
		{
			if (_option.ExistOption(_option.TIPO_SYSTEM, _option.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "MAIL_VARAUTO_TO"))
			{
				string mailVarAutoTo = _option.GetOption(_option.TIPO_SYSTEM, _option.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "MAIL_VARAUTO_TO", "");

                if (SkipMail || String.IsNullOrEmpty(mailVarAutoTo))
                {
                    Console.Out.WriteLine(messaggio);
                    return;
                }

				if( _mPropertyBag[_mPropertyBag.SMTP_CREDENTIAL].ToString() != "")
				{
					try
					{
						_DorsarioSendMail.SmtpHostServer = _mPropertyBag[_mPropertyBag.SMTP_HOST_SERVER].ToString();
						_DorsarioSendMail.SmtpCredential = _mPropertyBag[_mPropertyBag.SMTP_CREDENTIAL].ToString();
						_DorsarioSendMail.MailFrom = _mPropertyBag[_mPropertyBag.MAIL_FROM].ToString();
						_DorsarioSendMail.MailTo = mailVarAutoTo;
						_DorsarioSendMail.Subject = oggetto;
						_DorsarioSendMail.Body = messaggio;
						_DorsarioSendMail.TimeOut = 120000;

						_DorsarioSendMail.Attachment = new string[]{_fileName + "_msgElab"};

						_DorsarioSendMail.SendMail();
					}
					catch(Exception)
					{
						infoMsg = "Attenzione! Invio e-mail non riuscito. Controllare il LogFile.";

						toAdd = _fileName +
							" § - Thread: " + IdThread.ToString("00")
							+ " - " + giorno + "/" + mese + "/" + anno
							+ " - " + ora + ":" + minuti + ":" + secondi + ":" + millisec
                            + " § " + infoMsg;
						
						FireMessage(IdThread, toAdd);
					}
				}
			}			
		}

        /// <summary>
        /// Releases the status-check connection and command built in _CommonCtor. Errors during
        /// release are swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_connCheckStati != null)
                {
                    _connCheckStati.CloseConnection();
                    _connCheckStati.Dispose();
                    _connCheckStati = null;
                }

                if (_idbcCheckStati != null)
                {
                    _idbcCheckStati.Dispose();
                    _idbcCheckStati = null;
                }
            }
            catch { }
        }

		/// <summary>
		/// Fixed-width input record. DORSARIOSetBuffer cuts the line at the offsets in _tracing or
		/// _tracing8. The two tables differ only from PtfCed onwards, by two positions, because of
		/// the longer period.
		/// </summary>
		public struct recIn
		{
			/// <summary>
			/// Null in a default struct, so every field getter throws NullReferenceException until
			/// Buffer or Buffer8 has been assigned.
			/// </summary>
			private string[] _buffer;

			public string Banca { get { return _buffer[0]; } set { _buffer[0] = value; } }
			public string Progressivo { get { return _buffer[1]; } set { _buffer[1] = value; } }
			public string Ndg { get { return _buffer[2]; } set { _buffer[2] = value; } }
			public string PeriodoRif { get { return _buffer[3]; } set { _buffer[3] = value; } }			
			public string Modalita { get { return _buffer[4]; } set { _buffer[4] = value; } }
			public string PtfCed { get { return _buffer[5]; } set { _buffer[5] = value; } }
			public string UoCed { get { return _buffer[6]; } set { _buffer[6] = value; } }
			public string SegCed { get { return _buffer[7]; } set { _buffer[7] = value; } }
			public string PtfRic { get { return _buffer[8]; } set { _buffer[8] = value; } }
			public string UoRic { get { return _buffer[9]; } set { _buffer[9] = value; } }
			public string SegRic { get { return _buffer[10]; } set { _buffer[10] = value; } }
			public string PtfOldCed { get { return _buffer[11]; } set { _buffer[11] = value; } }
			public string PtfOldRic { get { return _buffer[12]; } set { _buffer[12] = value; } }
			/// <summary>
			/// The getter rebuilds the line from the fields through DORSARIOSetBuffer.Make. The
			/// setter splits a line using the standard offsets.
			/// </summary>
			public string Buffer { get { return DORSARIOSetBuffer.Make(_buffer); } set { _buffer = DORSARIOSetBuffer.Init(value, _tracing); } }
            public string Buffer8 { get { return DORSARIOSetBuffer.Make(_buffer); } set { _buffer = DORSARIOSetBuffer.Init(value, _tracing8); } }

			/// <summary>
			/// Both tables hold thirteen entries, one for each field indexed 0 to 12 above.
			/// </summary>
			private static int[] _tracing = { 0, 5, 9, 25, 31, 41, 51, 56, 66, 76, 81, 91, 101};
            private static int[] _tracing8 = { 0, 5, 9, 25, 33, 43, 53, 58, 68, 78, 83, 93, 103 };
		}

		/// <summary>
		/// Each tag is three characters, so it can be compared with Substring(0,3) of a slot
		/// string; the UO tag keeps its leading space for that reason.
		/// </summary>
		public struct NomiEntitaParametro
		{		
			public string cEntPtf {get {return "PTF";}}
			public string cEntUo {get {return " UO";}}
			public string cEntSeg {get {return "SEG";}}
			public string cEntPtfOld {get {return "TPF";}}
		}

		//Enumerazione errori in file input.

		public enum ErroriFile
		{
			bancaNotNum = 1,
			progrNotNum,
			ndgNotPresent,
			ndgNotNum,
			periodoNotNum,
			entitaMancanti,
			entitaNonCongruentiPtf,
			entitaNonCongruentiUo,
			entitaNonCongruentiSeg,
			entitaNonCongruentiPtfOld
		}

		/// <summary>
		/// Builds the V12 context from the property bag, using "" for missing keys and "*" when
		/// V12Application is absent. The user is taken from field 10 of the parameters.
		/// </summary>
		public PropertyBag InitV12BaseHelper(PropertyBag Pb, StringBuilder Parameters)
		{
			Dictionary<string, string> V12Context = new Dictionary<string, string>();
			V12Context.Add("V12Config", Pb["V12Config"]?.ToString() ?? "");
			V12Context.Add("V12VarAutoUserName", _GetUserFromParams(Parameters));
			V12Context.Add("V12CNFGConnString", Pb["V12CNFGConnString"]?.ToString() ?? "");
			V12Context.Add("V12Application", Pb.ContainsKey("V12Application") ? Pb["V12Application"]?.ToString() ?? "" : "*");
			return InitV12BaseHelper(V12Context);
		}

		/// <summary>
		/// Throws unless the context is V12 automatic. The helper is created only once per worker,
		/// after Shell.Init has run with the configuration connection string. Later calls just
		/// return its current property bag.
		/// </summary>
		public PropertyBag InitV12BaseHelper(Dictionary<string, string> V12Context)
		{
			if (!V12CommonHelper._IsV12ContextAuto)
				throw new Exception(string.Format("Contesto non valido: {0}. Contesto previsto: {1}.",
					V12CommonHelper._GetImplementationContext(),
					V12CommonHelper.VarBdgImplementationContextEnum
						.V12VersionAuto));

			if (_v12basehelper == null)
			{
				var V12Config = V12Context["V12Config"];
				var V12VarAutoUserName = V12Context["V12VarAutoUserName"];

				var V12CNFGConnString = V12Context["V12CNFGConnString"];
				var V12Application =
					V12Context.ContainsKey("V12Application") ? V12Context["V12Application"] ?? "" : "*";

				AuthContext aV12auth = new AuthContext();
				aV12auth.Config = V12Config;
				aV12auth.Application = V12Application;
				aV12auth.User = V12VarAutoUserName;

				Shell.Init(V12CNFGConnString);
				_v12basehelper = new WebBdgVarAutoHelper(aV12auth);
			}

			return _v12basehelper.CurrentPropertyBag;
		}

		/// <summary>
		/// Stores a clone from CloneHelper instead of the caller's instance.
		/// </summary>
		public void SetV12Helper(WebCommonBaseHelper V12basehelper)
		{
			_v12basehelper = V12basehelper.CloneHelper();
		}

		/// <summary>
		/// Field 10 of the ';'-separated parameters is the user; a string with fewer than eleven
		/// fields throws.
		/// </summary>
		private string _GetUserFromParams(StringBuilder Parameters)
		{
			string[] parStr = Parameters.ToString().Split(new char[] { ';' });
			return parStr[10];
		}

    }

}
