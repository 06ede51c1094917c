/*
 * Manages budget-variation "pratica" cases against the database held in _mConnectDB, with settings
 * read from the shared PropertyBag: it allocates case numbers, creates cases, sends notification
 * mails, activates phases and records report status changes. Every constructor opens the
 * connection and loads the status-description table into TabStati, so the database must be
 * reachable before any instance exists. Creation goes NuovaPratica → GetNewNumPratica →
 * _salvaPraticaReport → optional mail. A report status goes through AggiornaStatoReport; a
 * Terminato status calls AttivaFase, whose _AttivaFase marks the next phase's reports DaEseguire
 * through AggiornaStatoReport and then runs them through EseguiReportBatch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using NorbeNix;
using NorbeNix.DORSARIONetService01.Poller;
using DORSARIODataManager;
using DORSARIOFileUtility;
using DORSARIOLogger;

namespace NorbeNix.DORSARIONetService01
{
	public partial class DORSARIOVariazione : IDisposable
	{
		/// <summary>
		/// Setting this to true moves every service, web and log path into LocalFSServicePath;
		/// setting it to false only clears the flag and leaves the paths in the property bag as
		/// they are.
		/// </summary>
		internal bool UseFileNavigation
		{
			get { return _useFileNavigation; }
			set
			{
				// The flag is stored before the checks below, so it is already true if the
				// LocalFSServicePath check then throws.
				_useFileNavigation = value;
				if (value)
				{
					//Impostazione di tutte le path a LocalFSServicePath

					if (!this._mPropertyBag.ContainsKey("LocalFSServicePath") || "" == (this._mPropertyBag["LocalFSServicePath"]?.ToString() ?? "").Trim())
						throw new Exception("LocalFSServicePath Obbligatoria non impostata sul PropertyBag!");

					// Makes sure a Template\ subfolder exists under the local service path;
					// CreateDirectory is only called when the folder is missing.
					var temp = System.IO.Path.Combine( this._mPropertyBag["LocalFSServicePath"]?.ToString() ?? "", @"Template\");
					if( !System.IO.Directory.Exists( temp ) )
						System.IO.Directory.CreateDirectory( temp );
					// The service path and the web path both become the local service path itself.
					this._mPropertyBag[this._mPropertyBag.FSSERVICESPATH] = this._mPropertyBag["LocalFSServicePath"];
					this._mPropertyBag[this._mPropertyBag.FSWEBPATH] = this._mPropertyBag["LocalFSServicePath"];
					// Only the file name of the current SQL log path is kept and moved under the
					// local folder. For example, LocalFSServicePath "X:\Svc\" and LOG_SQL_PATH
					// "Y:\logs\sql.log" give "X:\Svc\sql.log"; the trailing backslash is trimmed
					// first so it is not doubled.
					this._mPropertyBag[this._mPropertyBag.LOG_SQL_PATH] = this._mPropertyBag["LocalFSServicePath"]?.ToString().TrimEnd( '\\' ) + @"\" + System.IO.Path.GetFileName( this._mPropertyBag[this._mPropertyBag.LOG_SQL_PATH]?.ToString() );
					// The error log is moved the same way. It must be rewritten before the
					// reporting property below, because that property takes this new path as its
					// LogPointer.
					this._mPropertyBag[this._mPropertyBag.LOG_ERROR_PATH] = this._mPropertyBag["LocalFSServicePath"]?.ToString().TrimEnd( '\\' ) + @"\" + System.IO.Path.GetFileName( this._mPropertyBag[this._mPropertyBag.LOG_ERROR_PATH]?.ToString() );

					// The REPORTING_PROP value is passed through TrkReportingProperty together
					// with the new error-log path, and its Buffer is written back to the bag. Both
					// keys must hold non-null values, because ToString is called on them directly.
					TrkReportingProperty tempReporting = new TrkReportingProperty
					{
						Buffer = this._mPropertyBag[this._mPropertyBag.REPORTING_PROP].ToString(),
						LogPointer = this._mPropertyBag[this._mPropertyBag.LOG_ERROR_PATH].ToString()
					};
					this._mPropertyBag[this._mPropertyBag.REPORTING_PROP] = tempReporting.Buffer;

					_logWriter.WriteLine( "Il nuovo FSServicePath e': " + this._mPropertyBag[this._mPropertyBag.FSSERVICESPATH]?.ToString() );
				}
			}
		}

		/// <summary>
		/// The file utility passed to the four-argument identity constructor; the other
		/// constructors leave it null.
		/// </summary>
		private IFileUtility _fileUtility;
		private bool _useFileNavigation;
		/// <summary>
		/// Stays null when the instance is built by a constructor that takes no WindowsIdentity.
		/// </summary>
		internal System.Security.Principal.WindowsIdentity _wi;

		/// <summary>
		/// Set only when the supplied file utility is a FileNavigationUtility, and a non-null value
		/// switches UseFileNavigation on in the constructor.
		/// </summary>
		private FileNavigationUtility _fn = null;

		/// <summary>
		/// Maps TIPO followed by COD_STATO to the trimmed extended description; it is filled once
		/// at construction by _GetTabStati and read by both DecodeStati overloads.
		/// </summary>
		private System.Collections.Hashtable TabStati = new System.Collections.Hashtable();

		internal PropertyBag _mPropertyBag = null;
		internal DORSARIODataManager.DORSARIOConnection _mConnectDB = null;
		internal DORSARIOLogger.DORSARIODiaWriter _logWriter = null;
		/// <summary>
		/// The three log levels come from the property bag, or from explicit arguments in the
		/// constructors that take them.
		/// </summary>
		internal int _logErrorLevel = 0;
		internal int _logInfoLevel = 0;
		internal int _logWarnLevel = 0;

		private System.Collections.Generic.Dictionary<string, string> _cacheCLD = null;

		private DORSARIOLogger.DORSARIODiaMessage _rtxTraceLog = null;

		private DORSARIO.WebBudget.Common.WebCommonBaseHelper _v12basehelper = null;

		/// <summary>
		/// Null until TraceVar is read for the first time, then caches the option for the life of
		/// the instance.
		/// </summary>
		private bool? _trace_var = null;
		public bool TraceVar
		{
			get
			{
				// The TRACE_SPOT option is read only once; later changes to that option are not
				// seen by this instance.
				if( !this._trace_var.HasValue )
				{
					NorbeNix.WOption mOption = new NorbeNix.WOption( this._mPropertyBag );
					// Only the exact value "S" enables tracing; a missing option falls back to
					// "N".
					this._trace_var = ( "S" == mOption.GetOption( mOption.TIPO_SYSTEM, mOption.ENTITA_SYSTEM, mOption.OPTION_VARIAZIONI_BUDGET, "TRACE_SPOT", "N" ) );
				}
				return this._trace_var.Value;
			}
		}

		public event AsyncExecutionFeedBackHandler AsyncExecutionFeedBack;
		public event NotifyExecEventHandler AsyncExecutionXLAFeedBack;
		public event ExportPraticheHandler ExportPratiche;

		/// <summary>
		/// Uses a FileSystemUtility, so file navigation stays off unless that type is a
		/// FileNavigationUtility.
		/// </summary>
		public DORSARIOVariazione(NorbeNix.PropertyBag pb, WindowsIdentity pWI, DORSARIODiaWriter mDiaWriter)
			: this( pb, pWI, mDiaWriter, new FileSystemUtility() )
		{
		}

		public DORSARIOVariazione(NorbeNix.PropertyBag pb, System.Security.Principal.WindowsIdentity pWI, DORSARIOLogger.DORSARIODiaWriter mDiaWriter, IFileUtility fileUtility)
		{
			_mPropertyBag = pb;
			_wi = pWI;
			// The connection takes its error level from the bag here too, even in the constructors
			// that receive explicit log levels.
			_mConnectDB = new DORSARIOConnection(this._mPropertyBag[this._mPropertyBag.WEBDBSTRING].ToString(), System.Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_ERROR_LEVEL]), (string)this._mPropertyBag[this._mPropertyBag.LOG_SQL_PATH]);
			_logWriter = mDiaWriter;
			_logErrorLevel = System.Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_ERROR_LEVEL]);
			_logWarnLevel = System.Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_WARN_LEVEL]);
			_logInfoLevel = System.Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_INFO_LEVEL]);
			// Loaded eagerly, so a failing VWASTATI query or a duplicate status key makes
			// construction throw.
			TabStati = this._GetTabStati();
			this._fn = fileUtility as FileNavigationUtility;
			this._fileUtility = fileUtility;
			// Setting the property rather than the field runs the path redirection, which needs
			// LocalFSServicePath in the bag.
			if( null != _fn ) UseFileNavigation = true;
			_logWriter.WriteLine( "RDBVarizionie _useFileNavigation is" + UseFileNavigation.ToString() );
		}

		/// <summary>
		/// This constructor sets no file utility, so _fileUtility and _fn stay null and file
		/// navigation stays off.
		/// </summary>
		public DORSARIOVariazione(NorbeNix.PropertyBag pb, DORSARIOLogger.DORSARIODiaWriter mDiaWriter)
		{
			_mPropertyBag = pb;
			_wi = null;
			_mConnectDB = new DORSARIOConnection(this._mPropertyBag[this._mPropertyBag.WEBDBSTRING].ToString(), System.Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_ERROR_LEVEL]), (string)this._mPropertyBag[this._mPropertyBag.LOG_SQL_PATH]);
			_logWriter = mDiaWriter;
			_logErrorLevel = System.Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_ERROR_LEVEL]);
			_logWarnLevel = System.Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_WARN_LEVEL]);
			_logInfoLevel = System.Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_INFO_LEVEL]);
			TabStati = this._GetTabStati();
		}

		/// <summary>
		/// Same as the two-argument form, except the three log-level fields come from the arguments
		/// and not from the bag.
		/// </summary>
		public DORSARIOVariazione(NorbeNix.PropertyBag pb, System.Security.Principal.WindowsIdentity pWI, DORSARIOLogger.DORSARIODiaWriter mDiaWriter, int pLogErrorLevel, int pLogWarnLevel, int pLogInfoLevel)
		{
			_mPropertyBag = pb;
			_wi = pWI;
			_mConnectDB = new DORSARIOConnection(this._mPropertyBag[this._mPropertyBag.WEBDBSTRING].ToString(), System.Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_ERROR_LEVEL]), (string)this._mPropertyBag[this._mPropertyBag.LOG_SQL_PATH]);
			_logWriter = mDiaWriter;
			_logErrorLevel = pLogErrorLevel;
			_logWarnLevel = pLogWarnLevel;
			_logInfoLevel = pLogInfoLevel;
			TabStati = this._GetTabStati();
		}

		public DORSARIOVariazione(NorbeNix.PropertyBag pb, DORSARIOLogger.DORSARIODiaWriter mDiaWriter, int pLogErrorLevel, int pLogWarnLevel, int pLogInfoLevel)
		{
			_mPropertyBag = pb;
			_wi = null;
			_mConnectDB = new DORSARIOConnection(this._mPropertyBag[this._mPropertyBag.WEBDBSTRING].ToString(), System.Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_ERROR_LEVEL]), (string)this._mPropertyBag[this._mPropertyBag.LOG_SQL_PATH]);
			_logWriter = mDiaWriter;
			_logErrorLevel = pLogErrorLevel;
			_logWarnLevel = pLogWarnLevel;
			_logInfoLevel = pLogInfoLevel;
			TabStati = this._GetTabStati();
		}

		/// <summary>
		/// DECODIFICA UN CODICE
		/// </summary>
		/// <param name="pTable">TABELLA in cui reperire i campi su cui effettuare la decodifica</param>
		/// <returns>CODIFICA decodificata</returns>
		public System.Data.DataTable GetErrorDecode(string pTable)
		{
			// The given name is resolved through OBJECT_ID and returned as a quoted schema.table
			// name; a name that matches no object gives NULL, so only an existing object's quoted
			// name is ever put into the SELECT below.
			object lTable = this._mConnectDB.GetSingleValue(
				"SELECT QUOTENAME(OBJECT_SCHEMA_NAME(OBJECT_ID(@TABLE))) + '.' + QUOTENAME(OBJECT_NAME(OBJECT_ID(@TABLE)))",
				new SqlParameter[] { new SqlParameter("@TABLE", pTable ?? "") });
			if (lTable == null || lTable == DBNull.Value)
				throw new Exception("Tabella non trovata: " + pTable);

			// The full table is read through the connection's current definition and returned as a
			// DataTable.
			return DORSARIODataManager.DORSARIODataUtils.GetDataTable(this._mConnectDB.CurrentDefinition, "SELECT * FROM " + lTable.ToString());
		}

		/// <summary>
		/// CREA UN NUOVO NUMERO PRATICA
		/// </summary>
		/// <param name="pBanca">BANCA</param>
		/// <returns>Nuovo numero pratica</returns>
		public string GetNewNumPratica(string pBanca)
		{
			string lRet = "";
			IDataReader lRdr = null;
			bool lFlagSuccesso = false;
			// Calls spu_GetNewNumPratica at most 100 times. An exception in one attempt is ignored
			// and the next attempt runs; the loop stops at the first call that returns a row.
			for (int i = 0; i < 100; i++)
			{
				try
				{
					lRdr = this._mConnectDB.GetDataReader("spu_GetNewNumPratica",
						  CommandType.StoredProcedure,
						  new SqlParameter("@BANCA", pBanca)
					  );

					if (lRdr.Read())
					{
						// The number is the trimmed NUMPRATICA of the first row. The reader is set
						// to null after closing so the finally block does not dispose it a second
						// time.
						lRet = lRdr["NUMPRATICA"].ToString().Trim();
						lRdr.Close();
						lRdr.Dispose();
						lRdr = null;
						lFlagSuccesso = true;
						break;
					}
				}
				catch { }
				finally
				{
					// A reader left with no row, or by an exception, is closed before the next attempt.
					if (lRdr != null) lRdr.Dispose();
				}
			}

			// When all 100 attempts fail, the failure is logged and "" is returned instead of
			// throwing, so callers must check for an empty number.
			if (!lFlagSuccesso)
			{
				this._WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.ERROR, "Creazione Pratica", 0, 1, "Non è stato possibile assegnare un numero pratica: riprovare tra qualche istante."), 0);
				return "";
			}
			else
				return lRet;
		}

		/// <summary>
		/// RESTITUISCE L'ELENCO DEI REPORT PER I QUALI È IL PROFILO IMPOSTATO È INIDOVEO ALL'ABILITAZIONE
		/// </summary>
		/// <param name="pProfile">PROFILO UTENTE</param>
		/// <returns>ELENCO DEI REPORT ABILITATI</returns>
		public System.Collections.Hashtable GetReportAbil(string pProfile)
		{
			// In a V12 context the profile argument is ignored and the list comes from
			// _GetReportAbilV12.
			if (V12CommonHelper._IsV12Context)
			{
				return this._GetReportAbilV12();
			}
			else
			{
				// Keys are TIPO_REPORT followed by NOME_REPORT and values are NOME_REPORT; a
				// repeated key overwrites the earlier entry instead of throwing, because the
				// indexer is used rather than Add.
				System.Collections.Hashtable lRetVal = new System.Collections.Hashtable();
				using (DORSARIOPermission.DORSARIOWebPermission lPermission = new DORSARIOPermission.DORSARIOWebPermission(this._mPropertyBag))
				{
					// The profile and its child profiles from GetProfileSons are placed as text
					// inside IN(...), so that method must return a valid SQL list.
					System.Data.IDataReader lRdr = this._mConnectDB.GetDataReader("SELECT * FROM VWRELR WHERE PROFILO IN (" + lPermission.GetProfileSons(pProfile) + ")");
					while (lRdr.Read())
						lRetVal[lRdr["TIPO_REPORT"].ToString() + lRdr["NOME_REPORT"].ToString()] = lRdr["NOME_REPORT"].ToString();

					lRdr.Close();
					lRdr.Dispose();
					lRdr = null;

					return lRetVal;
				}
			}
		}

		/// <summary>
		/// RESTITUISCE L'ELENCO DELLE MODALITA' ASSOCIATE AD UNA TIPOLOGIA DEFINITA E AD UNA BANCA
		/// </summary>
		/// <returns>ELENCO MODALITA'</returns>
		public System.Collections.ArrayList ElencoModalita(string pProfilo, string pTipologia, string pBanca)
		{
			System.Collections.ArrayList lRetVal = new System.Collections.ArrayList();
			if (V12CommonHelper._IsV12Context)
			{
				// In a V12 context the profile is not used and the list comes from
				// _GetElencoModalitaV12.
				lRetVal = _GetElencoModalitaV12(pTipologia, pBanca);
			}
			else
			{
				using (DORSARIOPermission.DORSARIOWebPermission lPermission = new DORSARIOPermission.DORSARIOWebPermission(this._mPropertyBag))
				{
					string ProfiloSons = lPermission.GetProfileSons(pProfilo);
					System.Collections.SortedList lElencoModalita = new System.Collections.SortedList();

					// The installation code is put into the SQL as text, so modes linked either to
					// the requested bank or to the installation itself are returned.
					string lInstallazione = this._mPropertyBag[this._mPropertyBag.INSTALLAZIONE].ToString();
					string sql = "";
					sql += "SELECT DISTINCT M.TIPOLOGIA,M.P_MODALITA,M.MODALITA,M.DESCRIZIONE,R.TIPO_REPORT,R.NOME_REPORT ";
					sql += "FROM VWDModalita AS M INNER JOIN ";
					sql += "VWDModalitaFasi AS MF ON M.P_MODALITA=MF.P_MODALITA INNER JOIN ";
					sql += "VWDModalitaBanche AS MB ON M.P_MODALITA=MB.P_MODALITA INNER JOIN ";
					sql += "VWDFasiReport AS FR ON MF.P_FASE=FR.P_FASE INNER JOIN ";
					sql += "VWDReport AS R ON FR.P_REPORT=R.P_REPORT INNER JOIN ";
					sql += "VWRELR AS RR ON R.TIPO_REPORT=RR.TIPO_REPORT AND R.NOME_REPORT=RR.NOME_REPORT ";
					// Only the step with PROGRESSIVO 1 of both the mode-phase link and the
					// phase-report link is joined, and the report must be enabled for one of the
					// profiles from GetProfileSons.
					sql += "WHERE MF.PROGRESSIVO=1 AND FR.PROGRESSIVO=1 AND RR.PROFILO IN (" + ProfiloSons + ") ";
					sql += "AND M.TIPOLOGIA=@TIPOLOGIA ";
					sql += "AND (MB.BANCA=@BANCA OR MB.BANCA=" + lInstallazione + ")";
					sql += "ORDER BY M.MODALITA";

					IDataReader lRdr = this._mConnectDB.GetDataReader(sql, new SqlParameter("@TIPOLOGIA", pTipologia ?? ""), new SqlParameter("@BANCA", pBanca));
					string lAggiungi = "";
					while (lRdr.Read())
					{
						lAggiungi = lRdr["DESCRIZIONE"].ToString().Trim();
						// Each entry is "TIPOLOGIA;MODALITA;DESCRIZIONE", with the description
						// trimmed, in mode order as sorted by the query; DISTINCT works on the
						// report columns too, so one mode can show up once for each of its
						// reports.
						lRetVal.Add(lRdr["TIPOLOGIA"].ToString() + ";"
							+ lRdr["MODALITA"].ToString() + ";"
							+ lAggiungi);
					}

					lRdr.Close();
					lRdr.Dispose();
					lRdr = null;
				}
			}

			return lRetVal;
		}

		/// <summary>
		/// Returns the description for the type and code, or "" when the pair is not in TabStati.
		/// </summary>
		public string DecodeStati(string tipoStato, int stato)
		{
			string retval = "";
			if (TabStati.Contains(tipoStato + stato.ToString()))
				retval = TabStati[tipoStato + stato.ToString()].ToString();

			return retval;
		}

		/// <summary>
		/// DECODIFICA UN CODICE STATO
		/// </summary>
		/// <param name="tipoStato">TIPO STATO DA DECODIFICARE</param>
		/// <param name="stato">CODICE STATO DA DECODIFICARE</param>
		/// <returns>DECODIFICA DELLO STATO IN INPUT</returns>
		public string DecodeStati(string tipoStato, int stato, bool concatena)
		{
			// Starts from the bare code. For example, code 5 with a matching entry gives "5 - "
			// followed by its description, and an unknown code gives "5".
			string retval = stato.ToString();
			if (TabStati.Contains(tipoStato + stato.ToString()))
				retval = retval + " - " + TabStati[tipoStato + stato.ToString()].ToString();
			// Only an unknown code -1 becomes ""; a -1 that has an entry in TabStati still returns
			// "-1 - " followed by its description.
			if (retval == "-1")
				return "";
			else
				return retval;
		}

		/// <summary>
		/// RESTITUISCE UNA LISTA CHE CONTIENE LA DECODIFICA DI TUTTI I CODICI STATO
		/// </summary>
		/// <returns>LISTA DI DECODIFICA CODICI STATO</returns>
		System.Collections.Hashtable _GetTabStati()
		{
			IDataReader lRdr = this._mConnectDB.GetDataReader("SELECT * FROM VWASTATI ORDER BY TIPO, COD_STATO");
			System.Collections.Hashtable lTabStati = new System.Collections.Hashtable();
			while (lRdr.Read())
				lTabStati.Add(lRdr["TIPO"].ToString()+lRdr["COD_STATO"].ToString(), lRdr["DESCRIZIONE_ESTESA"].ToString().Trim());
			lRdr.Close();
			lRdr.Dispose();
			lRdr = null;

			return lTabStati;
		}

		Controller _controller = null;

		private List<Tuple<string, string, string, string, string>> _cachereportabil = null;
		private bool? _modulesottopraticaactiveinternal = null;

        #region NUOVA / APPROVA / FASE

        /// <summary>
		/// CREA UNA NUOVA PRATICA
		/// </summary>
		/// <param name="pBanca">BANCA</param>
		/// <param name="pDescrizione">DESCRIZIONE</param>
		/// <param name="pTipologia">TIPOLOGIA</param>
		/// <param name="pModalita">MODALITA</param>
		/// <param name="pPeriodoRif">PERIODO DI RIFERIMENTO</param>
		/// <param name="pParametri">PARAMETRI</param>
		/// <param name="pUser">UTENTE</param>
		/// <returns>VALORE DI RITORNO VUOTO IN CASO DI SUCCESSO</returns>
		public DORSARIOPratica NuovaPratica(string pBanca, string pDescrizione, string pTipologia, string pModalita, string pPeriodoRif, System.Collections.Hashtable pParametri, string pUser)
        {
            // In this overload the trace runs before the empty-number check, so an empty number is
            // traced before the exception below.
            string NumPratica = GetNewNumPratica(pBanca);
			if (TraceVar)
				DORSARIODataManager.DORSARIODataUtils.TRACE_SPOT(this._mPropertyBag[this._mPropertyBag.WEBDBSTRING].ToString(), new string[] { NumPratica, "START CREAZIONE" });

            if (string.IsNullOrEmpty(NumPratica))
				throw new Exception("Impossibile assegnare un numero pratica");

			// _salvaPraticaReport returns "" on success; any other text is thrown as the exception
			// message, so no mail is sent and no case object is returned.
			string ret = _salvaPraticaReport( pBanca, NumPratica, pDescrizione, pTipologia, pModalita, pPeriodoRif, pParametri, pUser );

			if( ret != "" )
				throw new Exception( ret );
			else
			{
				// Type "C" cases are saved but return null instead of an DORSARIOPratica, so callers
				// must handle null. Only type "M" can send the creation e-mail.
				if( pTipologia == "C" )
				{
					return null;
				}


				if (pTipologia == "M")
				{
					// The creation mail is sent only when the NOTIFICA_NEWPRT option is exactly
					// "S".
					WOption mOption = new WOption(this._mPropertyBag);
					if ("S" == mOption.GetOption(mOption.TIPO_SYSTEM, mOption.ENTITA_SYSTEM, mOption.OPTION_VARIAZIONI_BUDGET, "NOTIFICA_NEWPRT", "N"))
					{
						_sendNewPrtMail(pBanca, NumPratica, pPeriodoRif, pParametri, pUser, mOption);
					}
				}
			}

			// The bank code must be numeric, because Convert.ToInt32 runs on it here after the
			// case has already been saved.
			return new DORSARIOPratica( this, Convert.ToInt32( pBanca ), NumPratica );
		}

		public DORSARIOPratica NuovaPratica(string pBanca, string pDescrizione, string pTipologia, string pPeriodoRif, System.Collections.Hashtable pParametri, string pUser)
        {
			// The MODALITA_DEFAULT option stores a P_MODALITA value. It is compared as trimmed
			// text with the mode key, and the matching MODALITA for the given type is returned.
			string lModalitaDefaultSql = "SELECT MODALITA FROM VWDModalita " +
				"WHERE TIPOLOGIA= @TIPOLOGIA" +
				" AND RTRIM(CAST(P_MODALITA AS VARCHAR(50)))=" +
				 "(SELECT RTRIM(VALORE) FROM RWDOPT " +
				 " WHERE TIPO='S' AND ENTITA='SYSTEM' " +
				 " AND OPZIONE='MODALITA_DEFAULT' AND CODICE='MODALITA_DEFAULT')";

			var sqlParams = new SqlParameter[] { new SqlParameter("@TIPOLOGIA", pTipologia ?? "") };

			object oModalitaDefault = _mConnectDB.GetSingleValue(lModalitaDefaultSql, sqlParams);
			// A missing default mode throws before GetNewNumPratica runs, so no number is used up.
			if (oModalitaDefault == null || oModalitaDefault == DBNull.Value)
				throw new Exception("Impossibile determinare una modalità di default");
			string lModalitaDefault = oModalitaDefault.ToString().Trim();

			string NumPratica = GetNewNumPratica(pBanca);

			// Unlike the other overload, the empty number is checked before tracing.
			if (NumPratica == "")
				throw new Exception("Impossibile assegnare un numero pratica");

			if (TraceVar)
				DORSARIODataManager.DORSARIODataUtils.TRACE_SPOT(this._mPropertyBag[this._mPropertyBag.WEBDBSTRING].ToString(), new string[] { NumPratica, "START CREAZIONE" });

			string ret = _salvaPraticaReport(pBanca, NumPratica, pDescrizione, pTipologia, lModalitaDefault, pPeriodoRif, pParametri, pUser);

			if (ret != "")
				throw new Exception(ret);
			else
			{
				if( pTipologia == "C" )
				{
					return null;
				}

				if (pTipologia == "M")
				{
					WOption mOption = new WOption(this._mPropertyBag);
					if ("S" == mOption.GetOption(mOption.TIPO_SYSTEM, mOption.ENTITA_SYSTEM, mOption.OPTION_VARIAZIONI_BUDGET, "NOTIFICA_NEWPRT", "N"))
					{
						_sendNewPrtMail(pBanca, NumPratica, pPeriodoRif, pParametri, pUser, mOption);
					}
				}
			}

			return new DORSARIOPratica(this, Convert.ToInt32(pBanca), NumPratica);
        }

		private void _sendNewPrtMail(string pBanca, string pCodPratica, string pPeriodoRif, System.Collections.Hashtable pParametri, string pUser, WOption mOption)
        {
			// The start of the mail is logged with the ERROR message type and level 0.
			this._WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.ERROR,
						  "_sendNewPrtMail", 0, 1, "Invio mail"), 0);

			try
            {
				// Character 2 separates multiple values inside a parameter and is shown as " - "
				// in the mail body.
				string wcar1 = System.Convert.ToChar(2).ToString();

				string subject = "Variazioni Budget: creazione della pratica n. <" + pCodPratica + ">";
				string mailctt = "E' stata inserita la pratica manuale numero " + pCodPratica + " per Banca " + pBanca + " ";
				mailctt = mailctt + "e periodo " + pPeriodoRif + " dall'utente " + pUser + "." + Environment.NewLine;
				mailctt += Environment.NewLine;
				mailctt += Environment.NewLine;
				mailctt = mailctt + "La pratica è stata creata con i seguenti parametri: " + Environment.NewLine + Environment.NewLine;

				// PARAMETRI_FILTRO lists entries separated by '|', each as KEY;Label, and the
				// whole string is upper-cased. For example "ndg2;Conto|cdc;Centro" becomes
				// "NDG2;CONTO|CDC;CENTRO", and a present CDC parameter writes "CENTRO: value".
				string sPARAMETRI_FILTRO_CTT = mOption.GetOption(mOption.TIPO_SYSTEM, mOption.ENTITA_SYSTEM, mOption.OPTION_VARIAZIONI_BUDGET, "PARAMETRI_FILTRO").ToUpper();
				string[] arrPARAMETRI_FILTRO_CTT = sPARAMETRI_FILTRO_CTT.Split('|');

				// NDG is always listed first when present, apart from the filter list.
				if (pParametri.ContainsKey("NDG"))
				{
					mailctt += "NDG: " + pParametri["NDG"].ToString().Replace(wcar1, " - ") + Environment.NewLine;
				}

				for (int i = 0; i < arrPARAMETRI_FILTRO_CTT.Length; i++)
				{
					string[] arrCurFIL = arrPARAMETRI_FILTRO_CTT[i].Split(';');

					// An entry whose key is in the parameters must contain a ';', or reading the
					// label throws and the outer handler logs the error.
					if (pParametri.ContainsKey(arrCurFIL[0].Trim()))
					{
						mailctt += arrCurFIL[1] + ": " + pParametri[arrCurFIL[0].Trim()].ToString().Replace(wcar1, " - ") + Environment.NewLine;
					}
				}

				mailctt += Environment.NewLine + Environment.NewLine;
				mailctt += Environment.NewLine + "- Messaggio inviato in automatico da procedura di Variazioni Budget -";

				string toRec = "";

				try
				{
					// Recipients are a bank-level option whose entity is the bank code parsed and
					// formatted with "####", which drops leading zeros: "0042" becomes "42".
					if (mOption.ExistOption(mOption.TIPO_BANCA, int.Parse(pBanca).ToString("####"), mOption.OPTION_VARIAZIONI_BUDGET, "MAIL_NEWPRT_TO"))
					{
						NorbeNix.DORSARIOSendMail.DORSARIOSendMail adp = new NorbeNix.DORSARIOSendMail.DORSARIOSendMail();

						toRec = mOption.GetOption(mOption.TIPO_BANCA, int.Parse(pBanca).ToString("####"), mOption.OPTION_VARIAZIONI_BUDGET, "MAIL_NEWPRT_TO");

						adp.SmtpHostServer = this._mPropertyBag[this._mPropertyBag.SMTP_HOST_SERVER].ToString();
						adp.MailFrom = this._mPropertyBag[this._mPropertyBag.MAIL_FROM].ToString();
						adp.Subject = subject;
						adp.Body = mailctt;
						adp.MailTo = toRec;

						// Credentials are set only when SMTP_CREDENTIAL is non-empty; the host,
						// sender and credential keys must hold non-null values.
						if (this._mPropertyBag[this._mPropertyBag.SMTP_CREDENTIAL].ToString() != "") adp.SmtpCredential = this._mPropertyBag[this._mPropertyBag.SMTP_CREDENTIAL].ToString();

						adp.SendMail();
					}
					else
					{
						// A bank without MAIL_NEWPRT_TO gets no mail, only a log entry.
						this._WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.ERROR,
							  "Invio e-mail creazione pratica ", 0, 1, "Non è stato possibile inviare la mail. Utenti dest. non censiti."), 0);
					}
				}
				catch (Exception ex)
				{
					// Sending errors are logged with the inner exception's message when there is
					// one, and are not rethrown, so the case stays created.
					this._WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.ERROR,
						"Invio e-mail creazione pratica ", 0, 1, ex, "Non è stato possibile inviare la e-mail. Errore:" + (ex.InnerException ?? ex).Message), 0);
				}
			}
			catch (Exception ex2)
            {
				// Errors while building the body, for example a missing PARAMETRI_FILTRO option or
				// a bad entry, are logged the same way and not rethrown.
				this._WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.ERROR,
					  "Errore in gestione e-mail", 0, 1, ex2, "Non è stato possibile inviare la e-mail. Errore:" + (ex2.InnerException ?? ex2).Message), 0);
			}
        }

		/// <summary>
		/// Builds the approval mail and sends it to the same MAIL_NEWPRT_TO recipients as the
		/// creation mail; failures are logged and not rethrown.
		/// </summary>
		private void _sendNewPrtMail(string pBanca, string pCodPratica, string pUser, WOption mOption)
		{
			string subject = "Variazioni Budget: approvazione della pratica n. <" + pCodPratica + ">";
			string mailctt = "La pratica manuale in oggetto è stata autorizzata ";
			mailctt = mailctt + "dall'utente " + pUser + "." + Environment.NewLine;
			mailctt = mailctt + Environment.NewLine + Environment.NewLine;
			mailctt = mailctt + Environment.NewLine + "- Messaggio inviato in automatico da procedura di Variazioni Budget -";

			string toRec = "";

			try
			{
				// A non-numeric bank code makes int.Parse throw inside this try, so it is logged
				// as a sending error.
				if (mOption.ExistOption(mOption.TIPO_BANCA, int.Parse(pBanca).ToString("####"), mOption.OPTION_VARIAZIONI_BUDGET, "MAIL_NEWPRT_TO"))
				{
					NorbeNix.DORSARIOSendMail.DORSARIOSendMail adp = new NorbeNix.DORSARIOSendMail.DORSARIOSendMail();

					toRec = mOption.GetOption(mOption.TIPO_BANCA, int.Parse(pBanca).ToString("####"), mOption.OPTION_VARIAZIONI_BUDGET, "MAIL_NEWPRT_TO");

					adp.SmtpHostServer = this._mPropertyBag[this._mPropertyBag.SMTP_HOST_SERVER].ToString();
					adp.MailFrom = this._mPropertyBag[this._mPropertyBag.MAIL_FROM].ToString();
					adp.Subject = subject;
					adp.Body = mailctt;
					adp.MailTo = toRec;

					if (this._mPropertyBag[this._mPropertyBag.SMTP_CREDENTIAL].ToString() != "") adp.SmtpCredential = this._mPropertyBag[this._mPropertyBag.SMTP_CREDENTIAL].ToString();

					adp.SendMail();
				}
				else
				{
					this._WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.ERROR,
						  "Invio e-mail autorizzazione pratica", 0, 1, "Non è stato possibile inviare la mail. Utenti dest. non censiti."), 0);
				}
			}
			catch (Exception ex)
			{
				this._WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.ERROR,
					"Invio e-mail autorizzazione pratica", 0, 1, ex, "Non è stato possibile inviare la e-mail. Errore:" + (ex.InnerException ?? ex).Message), 0);
			}
		}

		/// <summary>
		/// Activates the next phase and runs its reports; pForceNoExec false means the reports are
		/// executed.
		/// </summary>
		public void AttivaFase(string pBanca, string pCodPratica, string pUser)
        {
			AttivaFase(pBanca, pCodPratica, pUser, false);
        }


		/// <summary>
		/// ATTIVA UNA FASE
		/// </summary>
		/// <param name="pBanca">BANCA DELLA PRATICA</param>
		/// <param name="pCodPratica">NUMERO DELLA PRATICA</param>
		/// <param name="pUser">UTENTE</param>
		public void AttivaFase(string pBanca, string pCodPratica, string pUser, bool pForceNoExec)
		{
			try
			{
				// The case is loaded again from the database, so phase states reflect what has
				// already been written.
				DORSARIOPratica p = new DORSARIOPratica(this, Convert.ToInt32(pBanca), pCodPratica);
				DORSARIOPraticaFase fase = p.GetFase();
				string lNewFase = "";
				// With no current phase the first next phase is chosen; with a current phase only
				// a closed one moves on to the following one. An open current phase, or no next
				// phase, leaves lNewFase empty and nothing happens.
				if (fase == null)
				{
					fase = p.GetFaseNext();
					if (fase != null)
						lNewFase = fase.CodFase;
				}
				else
				{
					if (fase.Stato == StatiFase.Chiusa)
					{
						fase = p.GetFaseNext(fase.CodFase);
						if (fase != null)
							lNewFase = fase.CodFase;
					}
				}

				if (lNewFase != "")
					_AttivaFase(p, lNewFase, pUser, pForceNoExec);
			}
			catch (Exception ex)
			{
				// Errors are logged and rethrown, so callers such as AggiornaStatoReport see the
				// failure too.
				this._WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.ERROR,
					  "Attiva fase", 0, 1, ex, "Errore imprevisto in attivazione fase: " + ex.Message), 0);
				throw ex;
			}
		}

		private void _AttivaFase(DORSARIOPratica pPratica, string pCodFase, string pUser, bool pForceNoExec)
		{
			// The phase must exist in the case, or fase is null and the loop below throws.
			DORSARIOPraticaFase fase = pPratica.GetFase(pCodFase);

			// All status updates run before any execution starts: every report except type "V" is
			// set to DaEseguire, with history written, no version update and the case status
			// refreshed.
			for (int i = 0; i < fase.ReportsAll.Count; i++)
			{
				DORSARIOPraticaReport r = (DORSARIOPraticaReport)fase.ReportsAll.GetByIndex(i);
				if (r.Tipologia != "V")
					AggiornaStatoReport(pPratica.Banca.ToString(), pPratica.CodPratica, r.PReport.ToString(), StatiReport.DaEseguire, pUser, true, false);
			}

			// With pForceNoExec the reports stay DaEseguire and are not started.
			if (!pForceNoExec)
			{
				foreach (DictionaryEntry lRep in fase.ReportsAll)
				{
					DORSARIOPraticaReport r = (DORSARIOPraticaReport)lRep.Value;
					// Automatic cases ("A") run every non-"V" report; manual cases ("M") run only
					// type "P" reports whose FlagManuale is "N". Other case types run nothing.
					if (((pPratica.TipoPratica == "A") && (r.Tipologia != "V"))
						||
						(pPratica.TipoPratica == "M" && r.Tipologia == "P" && r.FlagManuale == "N"
						)
					)
					{
						EseguiReportBatch(pPratica, fase, r, pUser, true);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Writes a status with no description, refreshes the case status and restores no version.
		/// </summary>
		public void AggiornaStatoReport(string pBanca, string pCodPratica, string pReport, StatiReport pStato, string pUser, bool pUpdateHistory, bool pUpdateVersione)
        {
			AggiornaStatoReport(pBanca, pCodPratica, pReport, pStato, pUser, "", pUpdateHistory, pUpdateVersione, true, "");
        }

		public void AggiornaStatoReport(string pBanca, string pCodPratica, string pReport, StatiReport pStato, string pUser, string pDescri, bool pUpdateHistory, bool pUpdateVersione)
		{
			AggiornaStatoReport(pBanca, pCodPratica, pReport, pStato, pUser, pDescri, pUpdateHistory, pUpdateVersione, true, "");
		}

		/// <summary>
		/// Same as the form above, but the message's process reference is added to the stored
		/// description.
		/// </summary>
		public void AggiornaStatoReport(string pBanca, string pCodPratica, string pReport, StatiReport pStato, string pUser, string pDescri, bool pUpdateHistory, bool pUpdateVersione, DORSARIODiaMessage MessageLogReference)
		{
			AggiornaStatoReport(pBanca, pCodPratica, pReport, pStato, pUser, pDescri, pUpdateHistory, pUpdateVersione, true, "", MessageLogReference);
		}

		/// <summary>
		/// AGGIORNA LO STATO DI UN REPORT
		/// </summary>
		/// <param name="pBanca">CODICE DELLA BANCA DELLA PRATICA</param>
		/// <param name="pCodPratica">CODICE DELLA PRATICA</param>
		/// <param name="pReport">CODICE DEL REPORT DA AGGIORNARE</param>
		/// <param name="pStato">STATO DA AGGIORNARE</param>
		/// <param name="pUser">UTENTE</param>
		public void AggiornaStatoReport(string pBanca, string pCodPratica, string pReport, StatiReport pStato, string pUser, string pDescri, bool pUpdateHistory, bool pUpdateVersione, bool pUpdateStatoPrt, string pVersRipristinata)
		{
			// Passes a null log message, so only the trace log reference, if any, is added.
			AggiornaStatoReport(pBanca, pCodPratica, pReport, pStato, pUser, pDescri, pUpdateHistory, pUpdateVersione, pUpdateStatoPrt, pVersRipristinata, null);
		}

		public void AggiornaStatoReport(string pBanca, string pCodPratica, string pReport, StatiReport pStato, string pUser, string pDescri, bool pUpdateHistory, bool pUpdateVersione, bool pUpdateStatoPrt, string pVersRipristinata, DORSARIODiaMessage MessageLogReference=null)
		{
			try
			{
				// Builds the reference suffix: a message reference "X" and trace reference "Y"
				// give " LogReference: [@X,Y]", only "X" gives " LogReference: [@X]", and only "Y"
				// gives ",Y]".
				string tempLogRef = MessageLogReference != null ? " LogReference: [@" + MessageLogReference.ProcessReference : "";
				if (_rtxTraceLog != null)
					tempLogRef += "," + _rtxTraceLog.ProcessReference;
				if (!string.IsNullOrWhiteSpace(tempLogRef))
					tempLogRef += "]";

				// DATA is an eight-digit year-month-day string and ORA a six-digit
				// hour-minute-second string on the 24-hour clock, both built from the local clock.
				string lData = System.DateTime.Now.Year.ToString("0000") + System.DateTime.Now.Month.ToString("00") + System.DateTime.Now.Day.ToString("00");
				string lOra = System.DateTime.Now.Hour.ToString("00") + System.DateTime.Now.Minute.ToString("00") + System.DateTime.Now.Second.ToString("00");

                var lSql = "INSERT INTO VWAStatoProcessi ([BANCA],[COD_PRATICA],[P_REPORT],[DATA],[ORA],[STATO_PROCESSO],[DESCRIZIONE],[UID]) VALUES (@BANCA,@COD_PRATICA,@P_REPORT,@DATA,@ORA,@STATO_PROCESSO,@DESCRIZIONE,@UID)";
                this._mConnectDB.ExecuteSql(lSql, new SqlParameter("@BANCA", pBanca), new SqlParameter("@COD_PRATICA", pCodPratica ?? ""),
                     new SqlParameter("@P_REPORT", pReport), new SqlParameter("@DATA", lData), new SqlParameter("@ORA", lOra),
                     new SqlParameter("@STATO_PROCESSO", Convert.ToInt32(pStato).ToString()),
                     new SqlParameter("@DESCRIZIONE", (pDescri == null ? "" : pDescri + tempLogRef)),
                     new SqlParameter("@UID", pUser ?? ""));

                // A finished report triggers AttivaFase, which may open the next phase and start
                // its reports, before the case status and history are updated.
                if (pStato == StatiReport.Terminato)
					AttivaFase(pBanca, pCodPratica, pUser);

				// The case status is refreshed after the status row is written, so it can take the
				// new row into account.
				if (pUpdateStatoPrt)
					_AggiornaStatoPratica(pBanca, pCodPratica, pUser);
				if (pUpdateHistory)
					_AggiornaHistory(pBanca, pCodPratica, pReport, pStato, pUser, pDescri, pVersRipristinata, pUpdateVersione);
			}
			catch (Exception ex)
			{
				// Any failure, including one from phase activation, is logged with bank, case,
				// report and numeric status, then rethrown.
				this._WriteLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.ERROR,
					  "Aggiorna stato report", 0, 1, ex, "Errore imprevisto in aggiornamento stato report (BANCA,COD_PRATICA,P_REPORT,STATO)=(" + pBanca + "," + pCodPratica + "," + pReport.ToString() + "," + Convert.ToInt32(pStato).ToString() + ") : " + ex.Message), 0);
				throw ex;
			}
		}
	}
}
