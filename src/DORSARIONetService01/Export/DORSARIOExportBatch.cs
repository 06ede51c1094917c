/*
 * Selects practice records from the VWAPRT view, filtered by the bank, practice-code, period,
 * state and modality lists in the init parameters, and then exports or deletes them. Export()
 * reads the EXPORT_TO_ONE_FILE option to choose a path. One path groups the codes by bank and has
 * _variazione write one temporary file per bank, which movePrtFile later moves to that bank's
 * output folder. The other path walks a 1-based SortedList of "bank;code" strings one practice at
 * a time, under a suspension of the variations environment, and can send mail. Delete follows that
 * second path but calls Elimina. All paths share bInterrompi, alExportFiles, the ProgressPratiche
 * event and the level filter in _TraceLog.
 */
using System;
using System.Globalization;
using System.Collections;
using System.IO;
using System.Data;
using DORSARIODataManager;
using DORSARIOLogger;
using NorbeNix.DORSARIOWebLibrary;

namespace NorbeNix.DORSARIONetService01.Export
{
	public class DORSARIOExportBatch
	{
		/// <summary>
		/// Signature of ProgressPratiche, raised before, during and after each export or delete
		/// run.
		/// </summary>
		public delegate void ProgressPraticheHandler(object source, ProgressPraticheEventArgs pEventArgs);
		/// <summary>
		/// Signature of EndedExportPratiche, raised only by Export(object) after its files have
		/// been moved.
		/// </summary>
		public delegate void EndedExportPraticheHandler(object source, EndedExportPraticheEventArgs pEventArgs );

		/// <summary>
		/// Classe su cui verranno inviati gli eventi di progresso dell'esportazione/eliminazione
		/// </summary>
		public class ProgressPraticheEventArgs : EventArgs
		{
			/// <summary>
			/// Only Export and Delete are produced by this class; Undefined is never set here.
			/// </summary>
			public enum TypeProgressEnum
			{
				Undefined = 0,
				Export = 1,
				Delete = 2
			};

			public TypeProgressEnum TypeProgress;
			/// <summary>
			/// Number of items in the run: the SortedList count, or the total that _variazione
			/// reports on the grouped path.
			/// </summary>
			public int TotPratiche; 
			/// <summary>
			/// 1-based index of the item about to be processed, 0 before the first and equal to
			/// TotPratiche at the end. It is raised before the interruption check, so the last
			/// index reported may never be processed.
			/// </summary>
			public int CurrentPratica;
			public ProgressPraticheEventArgs(TypeProgressEnum TypeProgress, int TotPratiche, int CurrentPratica)
			{
				this.TypeProgress = TypeProgress;
				this.TotPratiche = TotPratiche;
				this.CurrentPratica = CurrentPratica;
			}
		}

		public class EndedExportPraticheEventArgs : System.EventArgs
		{
			/// <summary>
			/// Sum of the counts returned by EsportaPratiche for each bank processed.
			/// </summary>
			public int PraticheEsportate;
			/// <summary>
			/// Sum of the list sizes of the banks reached before any interruption, not of every
			/// bank in the input.
			/// </summary>
			public int PraticheInput;
			/// <summary>
			/// Value of bInterrompi when the run ended.
			/// </summary>
			public bool Interrotto;
			public EndedExportPraticheEventArgs(int PraticheEsportate, int PraticheInput, bool Interrotto)
			{
				this.PraticheEsportate = PraticheEsportate;
				this.PraticheInput = PraticheInput;
				this.Interrotto = Interrotto;
			}
		}

		/// <summary>
		/// Stop request read between items: before each bank on the grouped paths, and after each
		/// progress event in the per-item loops. Only Export(SortedList) and Delete(SortedList)
		/// reset it to false. A stop left set from an earlier grouped run therefore also stops the
		/// next grouped run before its first bank.
		/// </summary>
		public bool bInterrompi;

        /// <summary>
        /// FileNavigationUtility when UseFileNavigation is set, otherwise FileSystemUtility; it is
        /// passed to the suspension service and used by movePrtFile.
        /// </summary>
        DORSARIOFileUtility.IFileUtility _fileUtility;
        /// <summary>
        /// Set only in navigation mode, and movePrtFile uses it only in that branch for Upload.
        /// </summary>
        DORSARIOFileUtility.FileNavigationUtility _fn;

		DORSARIOInitParam _param;
		/// <summary>
		/// Livello di errore per la gestione del log
		/// </summary>
		int _logErrorLevel;

		//Classe contenente le informazioni di configurazione del sistema
		PropertyBag _propBag = null;

		//Oggetto per la gestione di sistema delle variazioni, incluso di importazione/esportazione pratiche
		private DORSARIOVariazione _variazione = null;
		//Oggetto per la gestione del log di importazione
		private DORSARIODiaWriter _logWriter = null;

		//Gestione opzioni di sistema
		private WOption _mailOption = null;
		/// <summary>
		/// One sender reused for every mail; _sendMail overwrites all of its settings before each
		/// send.
		/// </summary>
		private DORSARIOSendMail.DORSARIOSendMail _DorsarioSendMail = new DORSARIOSendMail.DORSARIOSendMail();

		/// <summary>
		/// Queue of "bank;tempfile" strings filled by Export(string, List) and drained by the move
		/// loops. Export(object) clears it after moving, but _ExportOptimized does not.
		/// </summary>
		private System.Collections.ArrayList alExportFiles = new System.Collections.ArrayList();

		/// <summary>
		/// All'apertura della dll l'oggetto di inizializzazione viene passato in input, in quanto contiene la stringa di connessione.
		/// </summary>
		/// <param name="pPar">Parametri di inizializzazione</param>
		public DORSARIOExportBatch(DORSARIOInitParam pPar)
		{
			bInterrompi = false;
			_param = pPar;
			// The property bag must exist first, because the logger levels, _variazione and
			// _mailOption all read from it.
			_propBag = new PropertyBag(_param.ConnString, _param.TableConfig);
			_logWriter = new DORSARIODiaWriter(_param.LogFile);
			// Convert.ToInt32 throws if LogLevel is not numeric, so construction fails before any
			// export.
			_logErrorLevel = Convert.ToInt32(_param.LogLevel);
			_variazione = new DORSARIOVariazione(_propBag, _logWriter,
				Convert.ToInt32(_propBag[_propBag.LOG_ERROR_LEVEL]), Convert.ToInt32(_propBag[_propBag.LOG_WARN_LEVEL]), Convert.ToInt32(_propBag[_propBag.LOG_INFO_LEVEL]));

			_mailOption = new WOption(_propBag);

			// Written straight to the log writer, so the level filter in _TraceLog does not apply.
			_logWriter.WriteLine("pPar.UseFileNavigation vale " + pPar.UseFileNavigation.ToString());
			if (pPar.UseFileNavigation)
			{
				_fileUtility = new DORSARIOFileUtility.FileNavigationUtility();
				_fn = _fileUtility as DORSARIOFileUtility.FileNavigationUtility;
			}
			else
                _fileUtility = new DORSARIOFileUtility.FileSystemUtility();
		}

		/// <summary>
		/// Each filter is appended as "AND ..." and the first three characters are then cut to make
		/// the WHERE clause. For example, BankIn "1, x,3" with every other list blank gives "SELECT
		/// * FROM VWAPRT WHERE  BANCA IN(1,3)".
		/// </summary>
		public string GetPRTSQL()
		{
			string vsSelect;
			string vsWhere="";

			//PER LE WHERE PREVEDERE L'IN E IL NOTIN
			
			vsSelect = "SELECT * FROM VWAPRT " ; 

			// Every filter parameter must be non-null, because Trim is called on it; an empty or
			// blank value means no filter.
			if  (_param.BankIn.Trim() != "")
				vsWhere += "AND BANCA IN(" + _SafeNumericList(_param.BankIn) + ")";
			if (_param.BankNotIn.Trim() != "")
				vsWhere += "AND BANCA NOT IN(" + _SafeNumericList(_param.BankNotIn) + ")";

			if  (_param.CodPrtIn.Trim() != "")
				vsWhere += "AND " + _GetWherePratica(_param.CodPrtIn.Trim(), true);
			if (_param.CodPrtNotIn.Trim() != "")
				vsWhere += "AND " + _GetWherePratica(_param.CodPrtNotIn.Trim(), false);

			if  (_param.CodPeriodIn.Trim() != "")
				vsWhere += "AND PERIODO_RIF IN(" +  Comune.FormatCharSQLValue(_param.CodPeriodIn, ',', '\'') + ")";
			if (_param.CodPeriodNotIn.Trim() != "")
				vsWhere += "AND PERIODO_RIF NOT IN(" + Comune.FormatCharSQLValue(_param.CodPeriodNotIn, ',', '\'') + ")";

			if  (_param.StateIn.Trim() != "")
				vsWhere += "AND STATO_PRATICA IN(" +  Comune.FormatCharSQLValue(_param.StateIn, ',', '\'') + ")";
			if (_param.StateNotIn.Trim() != "")
				vsWhere += "AND STATO_PRATICA NOT IN(" + Comune.FormatCharSQLValue(_param.StateNotIn, ',', '\'') + ")";

			if  (_param.ModalitaIn.Trim() != "")
				vsWhere += "AND MODALITA IN (" +  Comune.FormatCharSQLValue(_param.ModalitaIn, ',', '\'') + ")";
			if (_param.ModalitaNotIn.Trim() != "")
				vsWhere += "AND MODALITA NOT IN (" + Comune.FormatCharSQLValue(_param.ModalitaNotIn, ',', '\'') + ")";

			// Removes the leading "AND" of the first condition; this works only because every
			// condition starts with exactly "AND".
			if(vsWhere.Length>0)
				vsWhere = "WHERE " + vsWhere.Substring(3);

			return vsSelect +  vsWhere;

		}


		/// <summary>
		/// Builds the same query for a single bank. The bank equality comes first, so the other
		/// conditions just append, and BankIn and BankNotIn are ignored.
		/// </summary>
		public string GetPRTSQLUnicoFile(string banca)
		{
			string vsSelect;
			string vsWhere="";

			//PER LE WHERE PREVEDERE L'IN E IL NOTIN
			
			vsSelect = "SELECT * FROM VWAPRT " ; 

			// PER QUESTO TIPO DI EXPORT NON SERVE USARE PIU' CONDIZIONI IN IN

			vsWhere = " where BANCA = " + _SafeNumericList(banca);
			if (_param.CodPrtIn.Trim() != "")
				vsWhere += " AND " + _GetWherePratica(_param.CodPrtIn.Trim(), true);
			if (_param.CodPrtNotIn.Trim() != "")
				vsWhere += "AND " + _GetWherePratica(_param.CodPrtNotIn.Trim(), false);

			if  (_param.CodPeriodIn.Trim() != "")
				vsWhere += "AND PERIODO_RIF IN(" +  Comune.FormatCharSQLValue(_param.CodPeriodIn, ',', '\'') + ")";
			if (_param.CodPeriodNotIn.Trim() != "")
				vsWhere += "AND PERIODO_RIF NOT IN(" + Comune.FormatCharSQLValue(_param.CodPeriodNotIn, ',', '\'') + ")";

			if  (_param.StateIn.Trim() != "")
				vsWhere += "AND STATO_PRATICA IN(" +  Comune.FormatCharSQLValue(_param.StateIn, ',', '\'') + ")";
			if (_param.StateNotIn.Trim() != "")
				vsWhere += "AND STATO_PRATICA NOT IN(" + Comune.FormatCharSQLValue(_param.StateNotIn, ',', '\'') + ")";

			if  (_param.ModalitaIn.Trim() != "")
				vsWhere += "AND MODALITA IN (" +  Comune.FormatCharSQLValue(_param.ModalitaIn, ',', '\'') + ")";
			if (_param.ModalitaNotIn.Trim() != "")
				vsWhere += "AND MODALITA NOT IN (" + Comune.FormatCharSQLValue(_param.ModalitaNotIn, ',', '\'') + ")";

			return vsSelect +  vsWhere;

		}

		/// <summary>
		/// Restituisce la lista dei soli valori numerici validi, separati da virgola
		/// </summary>
		private static string _SafeNumericList(string pLista)
		{
			// A null list yields an empty string.
			if (pLista == null)
				return "";

			string vsRet = "";
			// Keeps each trimmed item that parses as a long with an optional sign, in its original
			// text. For example, "12, ab,-3, 4.5" gives "12,-3", because "4.5" fails with only
			// AllowLeadingSign.
			foreach (string vsItem in pLista.Split(','))
			{
				long vlValue;
				string vsTrim = vsItem.Trim();
				if (long.TryParse(vsTrim, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out vlValue))
				{
					if (vsRet != "")
						vsRet += ",";
					vsRet += vsTrim;
				}
			}
			return vsRet;
		}

		/// <summary>
		/// Turns a comma list of codes and "from:to" ranges into one parenthesised condition.
		/// Quotes are doubled, and each value is left-padded with '0' to 10 characters before the
		/// string comparison. For example, "5,10:20" with pPraticheIn true gives
		/// "((COD_PRATICA&gt;='0000000010' AND COD_PRATICA&lt;='0000000020') OR COD_PRATICA IN
		/// ('0000000005')) ".
		/// </summary>
		private string _GetWherePratica(string pListaPratiche, bool pPraticheIn)
		{
			string vsPratiche = "";
			string vsIntervalli = "";
			string[] vaPratiche;
			int i;
			string vsRet;

			vaPratiche = pListaPratiche.Split(new char[]{','});
			for(i=0; i<vaPratiche.Length; i++)
			{
				// Any item containing ':' is a range; only the first two parts of the split are
				// used.
				if(vaPratiche[i].IndexOf(':')>-1)
				{
					string[] vaIntervallo = vaPratiche[i].Split(':');
					string vsDa = vaIntervallo[0].Replace("'", "''").PadLeft(10, '0');
					string vsA = vaIntervallo[1].Replace("'", "''").PadLeft(10, '0');

					// Inclusion ranges are joined with OR, so a code matching any one range is
					// selected.
					if(pPraticheIn)
					{
						if(vsIntervalli!="")
							vsIntervalli += " OR ";
						vsIntervalli += "(COD_PRATICA>='" + vsDa + "' AND COD_PRATICA<='" + vsA + "')";
					}
					else
					{
						if(vsIntervalli!="")
							vsIntervalli += " AND ";
						// The exclusion range keeps only codes outside the bounds, so the bound
						// values themselves are excluded too, e.g. "45:120" drops '0000000045'.
						// Each range is joined with AND, so a code must lie outside every range.
						vsIntervalli += "(COD_PRATICA<'" + vsDa + "' OR COD_PRATICA>'" + vsA + "')";
					}
				}	
				else
				{
					if(vsPratiche!="")
						vsPratiche += ",";
					vsPratiche += "'" + vaPratiche[i].Replace("'", "''").PadLeft(10, '0') + "'";
				}
			}

			vsRet = "";
			if(vsIntervalli!="")
				vsRet = vsIntervalli;

			if(vsPratiche!="")
			{
				// For inclusion, a code passes if it is in any range or in the list; for
				// exclusion, it must be outside all ranges and not in the list.
				if(pPraticheIn)
				{
					if(vsRet!="")
						vsRet += " OR ";
					vsRet += "COD_PRATICA IN (" + vsPratiche + ")";
				}
				else
				{
					if(vsRet!="")
						vsRet += " AND ";
					vsRet += "COD_PRATICA NOT IN (" + vsPratiche + ")";
				}
			}

			//chiude le parentesi
			if(vsRet!="")
				vsRet = "(" + vsRet + ") ";

			return vsRet;
		}

		public void Export()
		{
			WOption _wo = new WOption(_propBag);
			// "S" selects the grouped per-bank export; a missing option counts as "N".
			if ("S" == _wo.GetOption(_wo.TIPO_SYSTEM, _wo.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "EXPORT_TO_ONE_FILE", "N"))
			{
				_ExportOptimized();
			}
			else
			{
				_ExportNotOptimized();
			}
		}

		private void _ExportOptimized()
		{
			DateTime dtStart = DateTime.Now;
			// Stores the run date as year, two-digit month and two-digit day in the shared
			// property bag, before any practice is exported.
			_propBag.Add("#_dt_ExportBatch#", dtStart.Year.ToString() + dtStart.Month.ToString("00") + dtStart.Day.ToString("00"));

			DORSARIOConnection cn = null;
			IDataReader dr = null;
			int _praticheEsportate = 0;
			int _praticheTotali = 0;

			//chiave: banca, valore: pratiche
			System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> dicPraticheRaggruppate = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string> >();

			try
			{
				//Recuperare tutte gli id delle pratiche da esportare
				cn = new DORSARIOConnection(new RDBDBDefinition()
				{
					ConnectionStringEx = _propBag[_propBag.WEBDBSTRING].ToString(),
					NameFileLog = _propBag[_propBag.LOG_SQL_PATH].ToString(),
					ThresholdLevelForSQLTrace = Convert.ToInt32(_propBag[_propBag.LOG_ERROR_LEVEL].ToString())
				});

				string sql = this.GetPRTSQL();
				dr = cn.GetDataReader(sql);

				while (dr.Read())
				{
					if (!dicPraticheRaggruppate.ContainsKey(dr["BANCA"].ToString()))
						dicPraticheRaggruppate.Add(dr["BANCA"].ToString(), new System.Collections.Generic.List<string>());

					dicPraticheRaggruppate[dr["BANCA"].ToString()].Add(dr["COD_PRATICA"].ToString());
				}
				// The reader and connection are closed and nulled before the long export, so the
				// finally block does not close them a second time.
				dr.Close();
				dr.Dispose();
				dr = null;
				cn.CloseConnection();
				cn.Dispose();
				cn = null;

				foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>> kvp in dicPraticheRaggruppate)
				{
					// A stop request ends the run only between banks; a bank already started
					// finishes.
					if (bInterrompi)
						break;
					_praticheTotali += kvp.Value.Count;
					// Progress from _variazione reaches ProgressPratiche only while Export(object)
					// has its handler attached, which this path does not do.
					_praticheEsportate += Export(kvp.Key, kvp.Value);
				}

				// Files are moved only after every bank has been exported. If one move throws, the
				// later files stay where they are and the error is logged and rethrown below.
				for (int i = 0; i < alExportFiles.Count; i++)
				{
					string[] par = alExportFiles[i].ToString().Split(';');
					this.movePrtFile(par[0], par[1]);
				}
			}
			catch (Exception ex)
			{
				_TraceLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Export automatico",
					1, "RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "Errore in determinazione pratiche da esportare", ex),
					0);
				throw ex;
			}
			finally
			{
				if (dr != null)
				{
					dr.Close();
					dr.Dispose();
					dr = null;
				}
				if (cn != null)
				{
					cn.CloseConnection();
					cn.Dispose();
					cn = null;
				}
			}
		} // Export Optimized

		private void _ExportNotOptimized()
		{
			DateTime dtStart = DateTime.Now;
			_propBag.Add("#_dt_ExportBatch#", dtStart.Year.ToString() + dtStart.Month.ToString("00") + dtStart.Day.ToString("00"));

			DORSARIOConnection cn = null;
			IDataReader dr = null;

			// Keys 1..n in read order, which is the exact form the loop in Export(SortedList)
			// expects.
			SortedList alPratiche = new SortedList();

			try
			{
				//Recuperare tutte gli id delle pratiche da esportare
				cn = new DORSARIOConnection(new RDBDBDefinition()
				{
					ConnectionString = _propBag[_propBag.WEBDBSTRING].ToString(),
					NameFileLog = _propBag[_propBag.LOG_SQL_PATH].ToString(),
					ThresholdLevelForSQLTrace = Convert.ToInt32(_propBag[_propBag.LOG_ERROR_LEVEL].ToString())
				});

				string sql = this.GetPRTSQL();
				dr = cn.GetDataReader(sql);
				int i = 0;
				while (dr.Read())
				{
					i++;
					alPratiche.Add(i, dr["BANCA"].ToString() + ";" + dr["COD_PRATICA"].ToString());
				}
				dr.Close();
				dr.Dispose();
				dr = null;
				cn.CloseConnection();
				cn.Dispose();
				cn = null;

				// Reached only when EXPORT_TO_ONE_FILE has just read as other than "S", so
				// Export(SortedList) takes its per-practice Esporta branch.
				this.Export(alPratiche);
			}
			catch (Exception ex)
			{
				_TraceLog(new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Export automatico",
					1, "RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "Errore in determinazione pratiche da esportare", ex),
					0);
				throw ex;
			}
			finally
			{
				if (dr != null)
				{
					dr.Close();
					dr.Dispose();
					dr = null;
				}
				if (cn != null)
				{
					cn.CloseConnection();
					cn.Dispose();
					cn = null;
				}
			}

		} // Export Not Optimized

		public event DORSARIOExportBatch.ProgressPraticheHandler ProgressPratiche;
		public event DORSARIOExportBatch.EndedExportPraticheHandler EndedExportPratiche;

		/// <summary>
		/// pParams must be an object[] whose first element is a Dictionary from bank to code list;
		/// anything else throws on the cast.
		/// </summary>
		public void Export(object pParams)
		{
			int vPraticheEsportate = 0;
			int vPraticheTotali = 0;
			System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> dicPraticheRaggruppate = (System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>) (((object[])pParams)[0]);
			// The handler is attached only for the duration of this call. Removing a new delegate
			// built from the same method detaches it, because delegates compare equal by target
			// and method.
			_variazione.ExportPratiche += new DORSARIOVariazione.ExportPraticheHandler(_variazione_ExportPratiche);
			foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>> kvp in dicPraticheRaggruppate)
			{
				if (bInterrompi)
					break;
				vPraticheTotali += kvp.Value.Count;
				vPraticheEsportate += Export(kvp.Key, kvp.Value);
			}

			// Files are always moved, and forgotten so that a later call does not move them again;
			// the end event is raised only when a handler is attached.
			for (int i = 0; i < alExportFiles.Count; i++)
			{
				string[] par = alExportFiles[i].ToString().Split(';');
				this.movePrtFile(par[0], par[1]);
			}
			alExportFiles.Clear();
			if (EndedExportPratiche != null)
				EndedExportPratiche.Invoke(this, new EndedExportPraticheEventArgs(vPraticheEsportate, vPraticheTotali, bInterrompi));

			_variazione.ExportPratiche -= new DORSARIOVariazione.ExportPraticheHandler(_variazione_ExportPratiche);
		}

		private void _variazione_ExportPratiche(object source, DORSARIOVariazione.ExportPraticheEventArgs pExportPratica)
		{
			if (ProgressPratiche != null)
				ProgressPratiche.Invoke(this, new ProgressPraticheEventArgs(ProgressPraticheEventArgs.TypeProgressEnum.Export,
					pExportPratica.TotPrtToExport, pExportPratica.ProgrExport));
		}

		/// <summary>
		/// Gives the bank its own random temporary file and queues it in alExportFiles before
		/// exporting, so a later move loop can place it. The messages from EsportaPratiche are
		/// discarded, and the return value is the count it reports.
		/// </summary>
		public int Export(string pBanca, System.Collections.Generic.List<string> pPratiche)
		{
			_TraceLog(
				new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Esportazione pratiche massiva", 0, 1,
					"RDBEXPORTAUTO", null, "Esportazione ottimizzata!!"),
				2);

			string fileout = Comune.GetDORSARIORandomFileName();
			System.Collections.Generic.List<string[]> messaggi = null;

			alExportFiles.Add(pBanca + ";" + fileout);

			return _variazione.EsportaPratiche(fileout, pBanca, pPratiche.ToArray(), "RDBEXPORTAUTO", out messaggi);
		}

		/// <summary>
		/// Operazione di Export Batch per una lista di pratiche
		/// </summary>
		/// <param name="pSLPratiche">Lista delle pratiche da Esportare</param>
		public void Export(SortedList pSLPratiche)
		{
			this.bInterrompi = false;
			DORSARIOWebSospendiServizio vSospendiServizio = null;
			DateTime dtStart = DateTime.Now;
			// Subject date as dd/MM/yyyy of the start time.
			string vMailSubject = "Export variazioni automatico. Elaborazione del: " + dtStart.Day.ToString("00") + "/" + dtStart.Month.ToString("00") + "/" +  dtStart.Year.ToString("0000");
			string vMailBody = "-- Messaggio automatico generato da DorsarioExportBatch --" + "\r" + "\r";
			int vPraticheEsportate = 0;

			bool vEsportaSuSingoloFile = false;
			string vFilePrt = Comune.GetDORSARIORandomFileName();
			// The stream is opened in all cases but written only in single-file mode.
			StreamWriter oTw = new StreamWriter(vFilePrt);

			try
			{
				if (ProgressPratiche != null)
					ProgressPratiche(this, new ProgressPraticheEventArgs(ProgressPraticheEventArgs.TypeProgressEnum.Export, pSLPratiche.Count, 0));

				_TraceLog(
					new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Export automatico",
						0, 1,
						"RDBEXPORTAUTO", null, "Sospensione ambiente variazioni"),
					2);
				// Sospendo servizio
				vSospendiServizio = new DORSARIOWebSospendiServizio(_propBag[_propBag.FSWEBPATH].ToString() + "\\Sospensione", "RDBEXPORTAUTO", _fileUtility);
				vSospendiServizio.Sospendi(DORSARIOWebSospendiAmbiente.TipoAmbiente.Variazioni, "", _propBag[_propBag.INSTALLAZIONE].ToString());

				_TraceLog(
					new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Export automatico",
						0, 1,
						"RDBEXPORTAUTO", null, "Inizio esportazione"),
					2);

				// Single-file mode needs the option both to exist and to be "S".
				if(_mailOption.ExistOption(_mailOption.TIPO_SYSTEM, _mailOption.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "EXPORT_TO_ONE_FILE"))
					if("S" == _mailOption.GetOption(_mailOption.TIPO_SYSTEM, _mailOption.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "EXPORT_TO_ONE_FILE", "N"))
						vEsportaSuSingoloFile = true;
				
				if(pSLPratiche!=null && pSLPratiche.Count>0)
				{
					//Pratiche singole se la lista delle chiavi per i valori istanziati non è nulla
					for (int i = 1; i <= pSLPratiche.Count; i++)
					{
						if (ProgressPratiche != null)
							ProgressPratiche(this, new ProgressPraticheEventArgs(ProgressPraticheEventArgs.TypeProgressEnum.Export, pSLPratiche.Count, i));

						if (bInterrompi)
						    break;

						// The bank part goes through Convert.ToInt32; a non-numeric bank throws
						// and aborts the whole run through the catch below.
						string[] vaPar = pSLPratiche[i].ToString().Split(';');
						DateTime dtStartCurrInp = DateTime.Now;
						DORSARIOPratica vPratica = new DORSARIOPratica(_variazione, Convert.ToInt32(vaPar[0]), vaPar[1]);

						// Esportare, aggiornare stato
						if(vEsportaSuSingoloFile)
							vPratica.EsportaSuSingoloFile(oTw,"RDBEXPORTAUTO");
						else
							vPratica.Esporta("RDBEXPORTAUTO");

						// Counts every practice whose export returned without throwing.
						vPraticheEsportate++;

						_TraceLog(
								new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Export automatico",
								1,
								"RDBEXPORTAUTO", DateTime.Now.Subtract(dtStartCurrInp).TotalMilliseconds, "Esportazione pratica: " + vaPar[1] + " Banca: " + vaPar[0] + " terminata", null),
								4);
					
					}
				}

				oTw.Close();
				oTw.Dispose();
				// Nulling the writer stops the finally block from closing it a second time.
				oTw=null;

				if (ProgressPratiche != null)
					ProgressPratiche(this, new ProgressPraticheEventArgs(ProgressPraticheEventArgs.TypeProgressEnum.Export, pSLPratiche.Count, pSLPratiche.Count));

				if (vPraticheEsportate > 0)
				{
					// When stopped early, the summary is logged but not added to the mail, so the
					// mail carries only its header line.
					if(bInterrompi)
						_TraceLog(
							new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Export automatico",
							1,
							"RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "Esportazione interrotta. Totale pratiche esportate: " + vPraticheEsportate.ToString() + " su " + pSLPratiche.Count.ToString() + " totali", null),
							0);
					else 
					{
						_TraceLog(
							new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Export automatico",
							1,
							"RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "Esportazione terminata correttamente. Totale pratiche esportate: " + vPraticheEsportate.ToString() + " su " + pSLPratiche.Count.ToString() + " totali", null),
							0);
						vMailBody += "Esportazione terminata correttamente. Totale pratiche esportate: " + vPraticheEsportate.ToString() + " su " + pSLPratiche.Count.ToString() + " totali";
					}

				}
				else
				{
					//Warning
					_TraceLog(
						new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Warning, "Export automatico",
						1,
						"RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "ATTENZIONE! Nessuna pratica esportata per i criteri richiesti.", null),
						0);
					vMailBody += "ATTENZIONE! Nessuna pratica esportata per i criteri richiesti.";
				}
			}
			catch (Exception ex)
			{
				_TraceLog(
					new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Export automatico",
					1,
					"RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "Esportazione terminata con errori", ex),
					0);
				vMailBody += "Esportazione terminata con errori." + Environment.NewLine +
					"Errore rilevato: " + Environment.NewLine + ex.Message + Environment.NewLine +
					"Stack trace: " + Environment.NewLine + ex.StackTrace;
				// Mail on failure is sent here, because the rethrow skips the notification after
				// the finally block.
				if("S" == _mailOption.GetOption(_mailOption.TIPO_SYSTEM, _mailOption.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "NOTIFICA_EXPORT", "N"))
				{
					_sendMail(vMailSubject, vMailBody);
				}
				throw ex;		
			}
			finally
			{
				if (oTw != null)
					oTw.Close();
				//Se il sospendi non è stato istanziato non faccio nulla
				if(vSospendiServizio != null && vSospendiServizio.GetUser(DORSARIOWebSospendiAmbiente.TipoAmbiente.Variazioni) == "RDBEXPORTAUTO")
					vSospendiServizio.AnnullaSospendi(DORSARIOWebSospendiAmbiente.TipoAmbiente.Variazioni);
			} // try
			
			// Reached only on success or early stop; the body holds the success text, the warning,
			// or just the header.
			if(_mailOption.ExistOption(_mailOption.TIPO_SYSTEM, _mailOption.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "NOTIFICA_EXPORT"))
			{
				if("S" == _mailOption.GetOption(_mailOption.TIPO_SYSTEM, _mailOption.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "NOTIFICA_EXPORT", "N"))
				{
					_sendMail(vMailSubject, vMailBody);
				}
			}

		} // Export

		/// <summary>
		/// Moves or uploads one temporary export file as
		/// "&lt;bank&gt;_ExportBdgVarFile_&lt;yyyyMMddHHmmss&gt;.inp". It goes into the bank's
		/// VAR_OUTPUT_PATH_EXPORT, or into "ExportFiles" under FSSERVICESPATH when that option is
		/// empty, null or "N". Two files for the same bank in the same second get one name, and the
		/// second replaces the first.
		/// </summary>
		private void movePrtFile(string pBanca, string pNomeFile)
		{
			WOption wo = new WOption(_propBag);
			string vpath = wo.GetOption(wo.TIPO_BANCA, pBanca, "VAR_OUTPUT_PATH_EXPORT", "VAR_OUTPUT_PATH_EXPORT");
			string ExportFileTime = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00") + DateTime.Now.Second.ToString("00");

			if(_param.UseFileNavigation)
			{
				string vDestPath = string.Empty;
				// No separator is added after FSSERVICESPATH, so that setting must end with one.
				if (vpath == "" || vpath == null || vpath == "N")
					vDestPath = _propBag[_propBag.FSSERVICESPATH].ToString() + "ExportFiles\\"+ pBanca+ "_ExportBdgVarFile_" + ExportFileTime + ".inp";
				else
					vDestPath = vpath + @"\"+ pBanca+ "_ExportBdgVarFile_" + ExportFileTime + ".inp";

                // Any remote file with the same name is deleted first, so the upload never meets
                // an existing file.
                if (_fileUtility.Exists(vDestPath))
                    _fileUtility.Delete(vDestPath);
                if (!_fn.Upload(pNomeFile, vDestPath))	
                    throw new Exception(String.Format("Upload of '{0}' ('{1}') failed", pNomeFile, vpath));
			}
			else
			{
				if (vpath == "" || vpath == null || vpath == "N")
				{
					// Checks for and creates the same folder; the trailing separator does not
					// change which directory it is.
					if(!Directory.Exists(_propBag[_propBag.FSSERVICESPATH].ToString() + "ExportFiles\\"))
						Directory.CreateDirectory(_propBag[_propBag.FSSERVICESPATH].ToString() + "ExportFiles");
				
					string vDestPath = _propBag[_propBag.FSSERVICESPATH].ToString() + "ExportFiles\\" + pBanca + "_ExportBdgVarFile_" + ExportFileTime + ".inp";
					if(File.Exists(vDestPath))
						File.Delete(vDestPath);
					File.Move(pNomeFile, vDestPath);
				}
				else
				{
					if(!Directory.Exists(vpath))
						Directory.CreateDirectory(vpath);
				
					string vDestPath = vpath + @"\" + pBanca + "_ExportBdgVarFile_" + ExportFileTime + ".inp";
					if(File.Exists(vDestPath))
						File.Delete(vDestPath);
					File.Move(pNomeFile, vDestPath);
				}


			}
		}

		#region Notifiche Mail
		/// <summary>
		/// Sends only when MAIL_EXPORT_TO exists, using that option as the recipient. Any failure
		/// is caught and only printed to the console, so mail never aborts or changes the result of
		/// an export.
		/// </summary>
		private void _sendMail(string oggetto, string messaggio)
		{
			try
			{
				if(_mailOption.ExistOption(_mailOption.TIPO_SYSTEM, _mailOption.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "MAIL_EXPORT_TO"))
				{
					_DorsarioSendMail.SmtpHostServer = _propBag[_propBag.SMTP_HOST_SERVER].ToString();
					// A missing, null or empty credential is sent as an empty string.
					_DorsarioSendMail.SmtpCredential = _propBag.ContainsKey(_propBag.SMTP_CREDENTIAL) && _propBag[_propBag.SMTP_CREDENTIAL]!=null && _propBag[_propBag.SMTP_CREDENTIAL].ToString()!="" ? _propBag[_propBag.SMTP_CREDENTIAL].ToString() : "";
					_DorsarioSendMail.MailFrom = _propBag[_propBag.MAIL_FROM].ToString();
					_DorsarioSendMail.MailTo = _mailOption.GetOption(_mailOption.TIPO_SYSTEM, _mailOption.ENTITA_SYSTEM, "VARIAZIONI_BUDGET", "MAIL_EXPORT_TO");
					_DorsarioSendMail.Subject = oggetto;
					_DorsarioSendMail.Body = messaggio;
					_DorsarioSendMail.TimeOut = 120000;
					_DorsarioSendMail.SendMail();
				}
			}
			catch(Exception)
			{
				Console.Out.WriteLine("Attenzione! Invio e-mail non riuscito.");
			}
		}
		#endregion

		/// <summary>
		/// Uses the same GetPRTSQL filters as the export, so the same parameters select the
		/// practices to delete. It builds the same 1-based "bank;code" list that Delete(SortedList)
		/// needs.
		/// </summary>
		public void Delete()
		{
			DateTime dtStart = DateTime.Now;

			DORSARIOConnection cn = null;
			IDataReader dr = null;

			SortedList alPratiche = new SortedList() ;

			try
			{
				//Recuperare tutte gli id delle pratiche da eliminare
				cn = new DORSARIOConnection(new RDBDBDefinition()
				{
					ConnectionString = _propBag[_propBag.WEBDBSTRING].ToString(),
					NameFileLog = _propBag[_propBag.LOG_SQL_PATH].ToString(),
					ThresholdLevelForSQLTrace = Convert.ToInt32(_propBag[_propBag.LOG_ERROR_LEVEL].ToString())
				});

				string sql = this.GetPRTSQL();
				dr = cn.GetDataReader(sql);
				int i = 0;
				while(dr.Read())
				{
					i++;
					alPratiche.Add(i, dr["BANCA"].ToString() + ";" + dr["COD_PRATICA"].ToString());
				}
				dr.Close();
				dr.Dispose();
				dr = null;
				cn.CloseConnection();
				cn.Dispose();
				cn = null;

				this.Delete(alPratiche);
			}
			catch(Exception e)
			{
				_TraceLog(
					new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Delete automatica",
					1, "RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "Errore in determinazione pratiche da eliminare", e),
					0);
				throw e;
			}
			finally
			{
				if(dr != null)
				{
					dr.Close();
					dr.Dispose();
					dr = null;
				}
				if(cn != null)
				{
					cn.CloseConnection();
					cn.Dispose();
					cn = null;
				}
			}
		}

		/// <summary>
		/// Deletes each entry under the same suspension, progress and logging rules as
		/// Export(SortedList), with no temporary file and no mail.
		/// </summary>
		public void Delete(SortedList pSLPratiche)
		{
			this.bInterrompi = false;
			DORSARIOWebSospendiServizio vSospendiServizio = null;
			DateTime dtStart = DateTime.Now;
			try
			{
				if (ProgressPratiche != null)
					ProgressPratiche(this, new ProgressPraticheEventArgs(ProgressPraticheEventArgs.TypeProgressEnum.Delete, pSLPratiche.Count, 0));

				_TraceLog(
					new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Eliminazione automatica",
						0, 1,
						"RDBEXPORTAUTO", null, "Sospensione ambiente variazioni"),
					2);
				// Sospendo servizio
                vSospendiServizio = new DORSARIOWebSospendiServizio(_propBag[_propBag.FSWEBPATH].ToString() + "\\Sospensione", "RDBEXPORTAUTO", _fileUtility);
				vSospendiServizio.Sospendi(DORSARIOWebSospendiAmbiente.TipoAmbiente.Variazioni, "", _propBag[_propBag.INSTALLAZIONE].ToString());

				_TraceLog(
					new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Eliminazione automatica",
						0, 1,
						"RDBEXPORTAUTO", null, "Inizio eliminazione"),
					2);
				int pratEliminate = 0;
				if(pSLPratiche!=null && pSLPratiche.Count>0)
				{
					//Pratiche singole se la lista delle chiavi per i valori istanziati non è nulla
					for (int i = 1; i <= pSLPratiche.Count; i++)
					{
						if (ProgressPratiche != null)
							ProgressPratiche(this, new ProgressPraticheEventArgs(ProgressPraticheEventArgs.TypeProgressEnum.Delete, pSLPratiche.Count, i));

						// As in the export loop, progress for item i is raised before the stop
						// check.
						if (bInterrompi)
						    break;

						string[] vaPar = pSLPratiche[i].ToString().Split(';');
						DateTime dtStartCurrInp = DateTime.Now;
						// A non-numeric bank part throws here, and the error is logged as a failed
						// deletion and rethrown.
						DORSARIOPratica vPratica = new DORSARIOPratica(_variazione, Convert.ToInt32(vaPar[0]), vaPar[1]);

						// Elimina
						vPratica.Elimina("RDBEXPORTAUTO");
						pratEliminate++;
						_TraceLog(
							new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Eliminazione automatica",
								1,
								"RDBEXPORTAUTO", DateTime.Now.Subtract(dtStartCurrInp).TotalMilliseconds, "Eliminazione pratica: " + vaPar[1] + " Banca: " + vaPar[0] + " terminata", null),
							4);
					}
				}
				
				if (ProgressPratiche != null)
					ProgressPratiche(this, new ProgressPraticheEventArgs(ProgressPraticheEventArgs.TypeProgressEnum.Delete, pSLPratiche.Count, pSLPratiche.Count));

				if (pratEliminate > 0)
				{
					if(bInterrompi)
						_TraceLog(
							new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Eliminazione automatica",
							1,
							"RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "Eliminazione interrotta. Totale pratiche eliminate: " + pratEliminate.ToString() + " su " + pSLPratiche.Count.ToString() + " totali", null),
							0);
					else 
						_TraceLog(
							new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Info, "Eliminazione automatica",
							1,
							"RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "Eliminazione terminata correttamente. Totale pratiche eliminate: " + pratEliminate.ToString() + " su " + pSLPratiche.Count.ToString() + " totali", null),
							0);
				}
				else
				{
					//Warning
					_TraceLog(
						new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Warning, "Eliminazione automatica",
						1,
						"RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "ATTENZIONE! Nessuna pratica eliminata per i criteri richiesti.", null),
						0);
				}
			}
			catch (Exception ex)
			{
				_TraceLog(
					new DORSARIODiaMessage(DORSARIOMessageType.DORSARIOMessageTypeEnum.Error, "Eliminazione automatica",
					1,
					"RDBEXPORTAUTO", DateTime.Now.Subtract(dtStart).TotalMilliseconds, "Eliminazione terminata con errori", ex),
					0);
				throw ex;		
			}
			finally
			{
				//Se il sospendi non è stato istanziato non faccio nulla
				if(vSospendiServizio != null && vSospendiServizio.GetUser(DORSARIOWebSospendiAmbiente.TipoAmbiente.Variazioni) == "RDBEXPORTAUTO")
					vSospendiServizio.AnnullaSospendi(DORSARIOWebSospendiAmbiente.TipoAmbiente.Variazioni);
			} // try
		} // Delete

		#region Log, Error
		/// <summary>
		/// Scrive otrput di log
		/// </summary>
		/// <param name="pMessage">Messaggio da scrivere</param>
		/// <param name="pErrorLevel">Livello di errore</param>
		private void _TraceLog(DORSARIODiaMessage pMessage, int pErrorLevel)
		{
			if (_logWriter == null)
				return;
			
			try
			{
				//bLogLevel sarà sempre maggiore di 0
				if (pErrorLevel <= _logErrorLevel)
				{
					_logWriter.WriteLog(pMessage);
				}
			}
			catch
			{
			}
		} // _TraceLog
		#endregion

	}
}
