/*
 * Creates and updates dossiers ("pratiche") and their reports in SQL tables, going through the
 * shared `_mConnectDB` connection and `_mPropertyBag` settings. `_AggiornaHistory` appends a
 * history row numbered from the current maximums. `_AggiornaStatoPratica` derives a dossier state
 * from its current phase's report states, under a process-wide lock, and hands it to
 * `AggiornaStatoPratica`. That method gets its UPDATE text from `_SQLForUpdateStatoPratica`, which
 * may also move the sub-dossier state, run a preliminary UPDATE and send a mail.
 * `_salvaPraticaReport` inserts the `VWAPRT` header, then calls `_SalvaDettaglioPratica` for the
 * main tables and, when the sub-dossier module is active, again for the `SottoPratica` tables; on
 * failure it deletes the dossier's rows through `_rollback`. `AttivaSottoPratica` later copies
 * those saved rows back into the main tables and re-runs the state updates.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using DORSARIOLogger;
using NorbeNix;

namespace NorbeNix.DORSARIONetService01
{
	public partial class DORSARIOVariazione : IDisposable
	{
		/// <summary>
		/// crea un parametro sql; un valore null viene passato come stringa vuota
		/// </summary>
		private static SqlParameter _sqlParam(string pName, object pValue)
		{
			// Only a real null is replaced; `DBNull.Value` is not null and passes through
			// unchanged, which is how callers such as `_AggiornaHistory` store a SQL NULL.
			return new SqlParameter(pName, pValue ?? "");
		}
		
		/// <summary>
		/// aggiorna central history del report
		/// </summary>
		/// <param name="pBanca">banca su cui sta lavorando</param>
		/// <param name="pCodPratica">pratica su cui sta lavorando</param>
		/// <param name="pPReport">report su cui sta lavorando</param>
		/// <param name="pStato">stato attuale</param>
		/// <param name="pUser">utente che lo fa</param>
		private void _AggiornaHistory(string pBanca, string pCodPratica, string pPReport, StatiReport pStato, string pUser, string pDescrizione, string pVersRipristinata, bool pUpdateVersione)
		{
			// Each part is zero-padded, so the date is always 8 characters and the time 6. Both
			// are written as quoted text literals in the INSERT below.
			string mData = DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");	//yyyymmdd
			string mOra = DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00") + DateTime.Now.Second.ToString("00");	//hhmmss
			// The next activity id is the current maximum plus one; when the report has no history
			// yet, `_getMaxFieldValue` returns 0, so the first row gets `IDATTIVITA` 1.
			int iMaxAttivita = this._getMaxFieldValue(pBanca,pCodPratica,pPReport,"IDATTIVITA") + 1;
			// The version stays at the current maximum unless `pUpdateVersione` is set. For
			// example, a max of 3 is written as 3, or as 4 with the flag; with no history and no
			// flag it is 0.
			int iMaxVersione = this._getMaxFieldValue(pBanca,pCodPratica,pPReport,"VERSIONE");
			if (pUpdateVersione) iMaxVersione++;
			
			// An empty restored-version string becomes `DBNull`, so the column is stored as NULL.
			// A null string instead reaches `_sqlParam` as null and is stored as an empty string.
			object pVersIns = pVersRipristinata;	
			if (pVersRipristinata == "") pVersIns = DBNull.Value;
			
			// The state is stored as the enum's integer value inside quotes. `IDATTIVITA` and
			// `VERSIONE` are inlined as numbers, while the text values go in as parameters.
			string mSql = "INSERT INTO VWAStatiHistory (BANCA,COD_PRATICA,P_REPORT, DATA,ORA,STATO_PROCESSO,DESCRIZIONE, UID,IDATTIVITA,VERSIONE,VERS_RIPRISTINATA) "
							+ "VALUES (@BANCA,@COD_PRATICA,@P_REPORT"
							+ ",'" + mData + "','" + mOra + "','" + Convert.ToInt32(pStato).ToString()
							+ "',@DESCRIZIONE,@UID," + iMaxAttivita.ToString() + "," + iMaxVersione.ToString() + ",@VERS_RIPRISTINATA"
							+ ")";
			
			this._mConnectDB.ExecuteSql(mSql,
			                            _sqlParam("@BANCA", pBanca),
			                            _sqlParam("@COD_PRATICA", pCodPratica),
			                            _sqlParam("@P_REPORT", pPReport),
			                            _sqlParam("@DESCRIZIONE", pDescrizione),
			                            _sqlParam("@UID", pUser),
			                            _sqlParam("@VERS_RIPRISTINATA", pVersIns));
		}
		
		/// <summary>
		/// riprende il campo pField della tabella VWAStatiHistory relativo al massimo attivita
		/// </summary>
		/// <param name="pField">IDATTIVITA,VERSIONE</param>
		private int _getMaxFieldValue(string pBanca, string pCodPratica, string pPReport, string pField)
		{
			// `pField` is concatenated into the statement as a column name, so it must be one of
			// the column names the summary lists. MAX over no matching rows still returns one row,
			// holding NULL.
			string mSql = "SELECT MAX(" + pField + ") AS MAXVALUE FROM VWAStatiHistory WHERE BANCA="
					+ "@BANCA AND COD_PRATICA=@COD_PRATICA AND P_REPORT=@P_REPORT";
			
			object mIdAttivita = this._mConnectDB.GetSingleValue(mSql,
			                                                     _sqlParam("@BANCA", pBanca),
			                                                     _sqlParam("@COD_PRATICA", pCodPratica),
			                                                     _sqlParam("@P_REPORT", pPReport));
			
			// A NULL maximum comes back as `DBNull` and is turned into 0. The unboxing cast needs
			// the column to arrive as an `Int32`; any other numeric type throws
			// `InvalidCastException`.
			if( mIdAttivita != DBNull.Value )
				return (int)mIdAttivita;
			else
				return 0;
			
		}
		
		
		
		/// <summary>
		/// aggiorna lo stato della pratica relativa al report pReport
		/// 
		///      verifica gli stati di tutti i report che compongono la pratica e in base
		///      a questi aggiorna lo stato della pratica
		/// </summary>
		/// <param name="pBanca">banca su cui sta lavorando</param>
		/// <param name="pCodPratica">pratica su cui sta lavorando</param>
		/// <param name="pUser">utente che lo fa</param>
		/// <returns>true se tutto aggiornato ok, altrimenti false</returns>
		private bool _AggiornaStatoPratica(string pBanca, string pCodPratica, string pUser)
		{
			// The state is read, worked out and written as one step: a report that ends on another
			// thread meanwhile would otherwise have its state overwritten with the one read before.
			lock (_lockStatoPratica)
				return _AggiornaStatoPraticaLocked(pBanca, pCodPratica, pUser);
		}

		/// <summary>
		/// Static, so it serialises state recalculation across every instance in the process, for
		/// all dossiers at once; it does not coordinate with other processes writing the same
		/// tables.
		/// </summary>
		private static readonly object _lockStatoPratica = new object();

		private bool _AggiornaStatoPraticaLocked(string pBanca, string pCodPratica, string pUser)
		{
			// Stays `NonDefinito` when no branch below matches, or when the dossier has no current
			// phase.
			StatiPratica mStatoNuovo = StatiPratica.NonDefinito;
			
			// The bank code is converted to `int` here, so a non-numeric `pBanca` throws
			// `FormatException` before anything is read.
			DORSARIOPratica mPratica = new DORSARIOPratica(this,Convert.ToInt32(pBanca),pCodPratica);
			
			DORSARIOPraticaFase mFase = mPratica.GetFase();
			// Without a current phase nothing is written and the method returns true.
			if (mFase != null)
			{
				int nTot = 0;
				int nPro = 0;
				int nTer = 0;
				
				bool bHaErrori = false;
				bool bHaDaEse = false; // in controllo autorizzaziome la leggo dalla pratica
				bool bHaElae = false;
				bool bPrimo = false;
				bool bUltimo = false;
				
				// The phase counts as last when the "next" phase has the same code as the current
				// one, and as first when the "previous" one does. A single-phase dossier is
				// therefore both first and last.
				if (mFase.CodFase.CompareTo(mPratica.GetFaseNext().CodFase)==0)
					bUltimo = true;
				if (mFase.CodFase.CompareTo(mPratica.GetFasePrev().CodFase)==0)
					bPrimo = true;
				
				// Only reports not of type "V" are counted. States not listed in the switch add to
				// `nTot` alone, so they keep both the "all to execute" and "all finished" branches
				// from matching.
				foreach ( DictionaryEntry mDE in mFase.ReportsAll)
				{
					DORSARIOPraticaReport mReport = (DORSARIOPraticaReport) mDE.Value;

					// Puo' succedere che la fase abbia un report di tipo variabile
					if ( mReport.Tipologia != "V") {
						nTot++;
						switch (mReport.Stato)
						{
							case StatiReport.NonDefinito:
								bHaErrori = true;
								break;
							case StatiReport.TerminatoConErrori:
								// in questo caso abbiamo un errore ma da parte dell'editing che
								// in base alla gestione delle percentuali non permette di far
								// proseguire la pratica
								// occorre di conseguenza dare la possibilita' al reviewer di
								// correggere il report
								bHaErrori = true;
								break;
							case StatiReport.DaAutorizzare:
								bHaDaEse = true;
								break;
							case StatiReport.DaEseguire:
								nPro++;
								break;
							case StatiReport.Terminato:
								nTer++;
								break;
							case StatiReport.InEsecuzione:
								bHaElae = true;
								break;
						}
					}
				}
				
				// The precedence is: errors, then running reports, then reports awaiting
				// authorisation, then all to execute, then all finished. With 3 reports all
				// `Terminato` in the first phase, `nTot` and `nTer` are both 3 and the result is
				// `DaEsportare`; in a later phase it would be `InLavorazione`. With zero counted
				// reports, `nTot` equals `nPro` (both 0), giving `Pronta` in the last phase. A mix
				// of `DaEseguire` and `Terminato` with no flag set matches no branch and leaves
				// `NonDefinito`.
				if (bHaErrori)
					mStatoNuovo = StatiPratica.InErrore;
				
				else
					if (bHaElae)
						mStatoNuovo = StatiPratica.InLavorazione;
				
				else
					if (bHaDaEse)
						mStatoNuovo = StatiPratica.DaAutorizzare;
				
				else
					if (nTot == nPro)
				{
					if (bUltimo)
						mStatoNuovo = StatiPratica.Pronta;
					else
						mStatoNuovo = StatiPratica.InLavorazione;
				}
				else
						if ( nTot == nTer )
				{
					if (bPrimo)
						mStatoNuovo = StatiPratica.DaEsportare;
					else
						mStatoNuovo = StatiPratica.InLavorazione;
				}
				
				// An authorised dossier gets the authorised variant of the in-progress state.
				if (mStatoNuovo == StatiPratica.InLavorazione)
				{
					if (mPratica.Autorizzata)
						mStatoNuovo = StatiPratica.AutorizzataInLavorazione;
				}                
				
				// The update runs when the state changes, and always for the two in-progress
				// states, so those also refresh the update user and date. Its result is returned;
				// skipped updates return true.
				if ((mPratica.Stato != mStatoNuovo) || (mStatoNuovo == StatiPratica.InLavorazione) ||(mStatoNuovo == StatiPratica.AutorizzataInLavorazione))
					return AggiornaStatoPratica(pBanca,
					                            pCodPratica,
					                            mStatoNuovo,
					                            pUser);
			}
			
			return true;
		}
		
		/// <summary>
		/// Ritorna lo stato della sottopratica per la pratica passata.
		/// Se il modulo non è installato ritorna nessuna cosa.
		/// </summary>
		public StatiSottoPratica GetStatoSottoPratica(string pBanca, string pCodPratica)
		{
			// With the module off, no query is run and the result is `Nessuna`.
			if (!this.ModuleSottoPraticaActive())
				return StatiSottoPratica.Nessuna;
			
			object result = this._mConnectDB.GetSingleValue(
				"SELECT TOP 1 STATO_SOTTOPRATICA FROM VWAPRT WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA",
				_sqlParam("@BANCA", pBanca), _sqlParam("@COD_PRATICA", pCodPratica));
			
			// When no row is found the value is null, which `Convert.ToInt32` turns into 0, so the
			// result is the enum member with value 0. A stored NULL arrives as `DBNull` and throws
			// here.
			return (StatiSottoPratica)Convert.ToInt32(result);		
		}
		
		/// <summary>
		/// Crea la stringa sql per l'Update dello stato della pratica
		/// Previene gli errori in fase di esportazione nel caso di sottopratica non presente anche se modulo installato ma non attivato
		/// </summary>
		private string _SQLForUpdateStatoPratica(string pBanca, string pCodPratica, StatiPratica pStato, StatiSottoPratica pStatoSottoPratica, string pUser)
		{
			string mData = "";
			
			// When an export batch has put its date in the property bag, that date is used instead
			// of today, so every dossier in the batch gets the same value.
			if( this._mPropertyBag.ContainsKey("#_dt_ExportBatch#") ) {
				mData = this._mPropertyBag["#_dt_ExportBatch#"].ToString();
			} else {
				mData = DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");	//yyyymmdd
			}

			string mUserField = "UID_AGGIORNAMENTO";
			string mDateField = "DATA_AGGIORNAMENTO";
			
			// An export records who exported and when, in place of the last-update user and date.
			if (pStato == StatiPratica.Esportata)
			{
				mUserField = "UID_ESPORTAZIONE";
				mDateField = "DATA_ESPORTAZIONE";
			}

			string mSetTipologia = "";
			
			// Reloads the dossier with the four-argument constructor to read its type. The mail
			// for type "M" is sent here, while the SQL is still being built, so it goes out even
			// if the final UPDATE later fails.
			if (pStato == StatiPratica.DaEsportare)
			{
				// Check if new pratica and send mail to open it
				DORSARIOPratica mTmp = new DORSARIOPratica( this, Convert.ToInt32( pBanca) , pCodPratica, true);
				if( mTmp.TipoPratica == "M")
				{
					WOption opt = new WOption( _mPropertyBag );
					if( opt.GetOption( opt.TIPO_SYSTEM , opt.ENTITA_SYSTEM, opt.OPTION_VARIAZIONI_BUDGET, "NOTIFICA_NEWPRT", "N") == "S")
						this._sendNewPrtMail(pBanca, pCodPratica, pUser, opt);
				}
				
				// Type "A" dossiers are switched to type 'M' by the same UPDATE that sets the
				// exported state.
				if (mTmp.TipoPratica == "A")
					mSetTipologia = "TIPOLOGIA='M',";
			}

			string mSetStatoSottoPratica = "";
			string mSetUserAttivaSottoPratica = "";
			string mSetDataAttivaSottoPratica = "";

			// The sub-dossier columns are touched only with the module on and a sub-dossier
			// present; otherwise only the main state, user and date change.
			if( this.ModuleSottoPraticaActive() )
			{
				if( pStatoSottoPratica != StatiSottoPratica.Nessuna )
				{
					if( pStato == StatiPratica.DaEsportare )
					{
						// This runs immediately, before the returned UPDATE changes `TIPOLOGIA`,
						// so it saves the type the dossier had before export. It only fills an
						// empty `TIPOLOGIA_PRATICA` and never overwrites it. `AttivaSottoPratica`
						// restores this value later.
						this._mConnectDB.ExecuteSql("UPDATE VWAPRT SET TIPOLOGIA_PRATICA=TIPOLOGIA WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND (TIPOLOGIA_PRATICA IS NULL OR TIPOLOGIA_PRATICA='')" 
							                                          ,_sqlParam("@BANCA", pBanca), _sqlParam("@COD_PRATICA", pCodPratica));
					}
					
					// In progress with a sub-dossier still to activate: the sub-state is left as
					// it is.
					if( pStato == StatiPratica.InLavorazione && pStatoSottoPratica == StatiSottoPratica.DaAttivare )
					{
						//nessuna modifica allo stato
					}
					else if( pStato == StatiPratica.NonDefinito && pStatoSottoPratica == StatiSottoPratica.DaAttivare )
					{
						// Activation case: the main export date and user are cleared, the
						// sub-dossier becomes `Attiva`, and the activation user and date are
						// recorded through the shared `@UID` and `@DATA` parameters.
						mSetStatoSottoPratica = "DATA_ESPORTAZIONE='', UID_ESPORTAZIONE='',";
						// `GetHashCode` on an int-backed enum yields its integer value, the same
						// number `Convert.ToInt32` gives for `STATO_PRATICA`.
						mSetStatoSottoPratica += "STATO_SOTTOPRATICA='" + StatiSottoPratica.Attiva.GetHashCode().ToString() + "', ";
						mSetUserAttivaSottoPratica = "UID_ATTIVAZIONE_SOTTOPRATICA=@UID, ";
						mSetDataAttivaSottoPratica = "DATA_ATTIVAZIONE_SOTTOPRATICA=@DATA, ";
					}
					else if( pStato == StatiPratica.DaEsportare || pStato == StatiPratica.Esportata )
					{
						// On export, a sub-dossier that could not be activated becomes "to
						// activate". An active or to-export one follows the dossier into
						// `DaEsportare` or `Esportata`.
						if( pStatoSottoPratica == StatiSottoPratica.NonAttivabile )
							mSetStatoSottoPratica = "STATO_SOTTOPRATICA='" + StatiSottoPratica.DaAttivare.GetHashCode().ToString() + "', ";
						else if( pStatoSottoPratica == StatiSottoPratica.Attiva || pStatoSottoPratica == StatiSottoPratica.DaEsportare)
						{
							if( pStato == StatiPratica.DaEsportare )
								mSetStatoSottoPratica = "STATO_SOTTOPRATICA='" + StatiSottoPratica.DaEsportare.GetHashCode().ToString() + "', ";
							else if( pStato == StatiPratica.Esportata )
							{
								mSetStatoSottoPratica = "STATO_SOTTOPRATICA='" + StatiSottoPratica.Esportata.GetHashCode().ToString() + "', ";
								// The variables named for activation are reused here to hold the
								// sub-dossier's export user and date fields.
								mSetUserAttivaSottoPratica = "UID_ESPORTAZIONE_SOTTOPRATICA=@UID, ";
								mSetDataAttivaSottoPratica = "DATA_ESPORTAZIONE_SOTTOPRATICA=@DATA, ";
							}
						}
					}
					else if( pStatoSottoPratica == StatiSottoPratica.DaEsportare ||  pStatoSottoPratica == StatiSottoPratica.Esportata )
						mSetStatoSottoPratica = "STATO_SOTTOPRATICA='" + StatiSottoPratica.Attiva.GetHashCode().ToString() + "', ";
				}
			}

			// Each optional fragment ends in a comma, so any combination yields a valid SET list
			// closed by the user and date fields. For example, `Esportata` with an `Attiva`
			// sub-dossier gives `STATO_PRATICA`, `STATO_SOTTOPRATICA`,
			// `DATA_ESPORTAZIONE_SOTTOPRATICA`, `UID_ESPORTAZIONE_SOTTOPRATICA`,
			// `UID_ESPORTAZIONE`, `DATA_ESPORTAZIONE`.
			string mSql = "UPDATE VWAPRT SET STATO_PRATICA='" + Convert.ToInt32(pStato).ToString() 
				+ "'," + mSetTipologia + mSetStatoSottoPratica + mSetDataAttivaSottoPratica + mSetUserAttivaSottoPratica
				+ mUserField + "=@UID"
				+ "," + mDateField + "=@DATA"
				+ " WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA";
			
			return mSql;
		}
		
		/// <summary>
		/// aggiorna lo stato della pratica impostando lo stato passato
		/// </summary>
		/// <param name="pStato">stato attuale</param>
		/// <param name="pUser">utente che lo fa</param>
		/// <returns>true se tutto aggiornato ok, altrimenti false</returns>
		public bool AggiornaStatoPratica(string pBanca, string pCodPratica, StatiPratica pStato, string pUser)
		{
			// The current sub-state decides which sub-dossier columns the generated UPDATE will
			// change.
			StatiSottoPratica mStatoSottoPratica = this.GetStatoSottoPratica(pBanca, pCodPratica);
			
			// Built outside the try block: exceptions from the preliminary UPDATE, the reload or
			// the mail propagate to the caller instead of returning false.
			string mSql = this._SQLForUpdateStatoPratica(pBanca, pCodPratica, pStato, mStatoSottoPratica, pUser);
			
			// Same date rule as in the SQL builder, supplied once as `@DATA` for every date column
			// in the statement.
			string mData = "";
			if( this._mPropertyBag.ContainsKey("#_dt_ExportBatch#") ) {
				mData = this._mPropertyBag["#_dt_ExportBatch#"].ToString();
			} else {
				mData = DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");	//yyyymmdd
			}
			
			try
			{
				this._mConnectDB.ExecuteSql(mSql,
				                            _sqlParam("@UID", pUser),
				                            _sqlParam("@DATA", mData),
				                            _sqlParam("@BANCA", pBanca),
				                            _sqlParam("@COD_PRATICA", pCodPratica));
				return true;
			}
			catch (Exception e)
			{
				// A failed UPDATE is logged with bank, dossier and numeric state, and reported as
				// false; nothing is retried.
				this._WriteLog(new DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DIAGNOSTICA,"Aggiorna stato pratica",0,1, e,
				               "Errore imprevisto in aggiornamento stato pratica (BANCA,COD_PRATICA,STATO)=("+pBanca+","+pCodPratica+","+Convert.ToInt32(pStato).ToString()+") : " + e.Message),0);
				return false;
			}
		}

		
		/// <summary>
		/// aggiorna il solo campo rilevanza della pratica
		/// </summary>
		/// <param name="pBanca">banca su cui sta lavorando</param>
		/// <param name="pCodPratica">pratica su cui sta lavorando</param>
		/// <param name="pRilevanza">nuova rilevanza</param>
		/// <param name="pUser">utente che lo fa</param>
		/// <returns>true se tutto aggiornato ok, altrimenti false</returns>
		public bool AggiornaRilevanzaPratica(string pBanca, string pCodPratica, string pRilevanza, string pUser)
		{
			// A blank relevance is stored as 0.
			if (pRilevanza.Trim() == "")
				pRilevanza = "0";
			
			try 
			{
				// The conversion only validates the text. Non-numeric or out-of-range input is
				// logged and returns false before the database is touched.
				int iRilevanza = Convert.ToInt32(pRilevanza);
			}
			catch (Exception eConvert)
			{
				this._WriteLog(new DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DIAGNOSTICA,"Aggiorna rilevanza pratica",0,1, eConvert,
				               "Errore in aggiornamento rilevanza pratica (BANCA,COD_PRATICA,RILEVANZA)=("+pBanca+","+pCodPratica+","+pRilevanza+") : codice rilevanza non valido (non numerico)"),0);
				return false;				
			}

			string mData = DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");	//yyyymmdd
							
			// The validated text itself is inlined as a number; the date is today's date, with no
			// batch-date override.
			string mSql = "UPDATE VWAPRT SET RILEVANZA=" + pRilevanza
							+ ", DATA_AGGIORNAMENTO='" + mData + "',UID_AGGIORNAMENTO=@UID"
							+ " WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA";
			
			try
			{
				this._mConnectDB.ExecuteSql(mSql, _sqlParam("@UID", pUser), _sqlParam("@BANCA", pBanca), _sqlParam("@COD_PRATICA", pCodPratica));
				return true;				
			}
			catch (Exception e)
			{
				this._WriteLog(new DORSARIODiaMessage(DORSARIOLogger.DORSARIOMessageType.DORSARIOMessageTypeEnum.DIAGNOSTICA,"Aggiorna rilevanza pratica",0,1, e,
				                                 "Errore imprevisto in aggiornamento rilevanza pratica (BANCA,COD_PRATICA,RILEVANZA)=("+pBanca+","+pCodPratica+","+pRilevanza+") : " + e.Message),0);
				return false;
			}
			
		}
		
		public bool ModuleSottoPraticaActive()
		{
			if (V12CommonHelper._IsV12ContextWeb)
			{				
				// Web context and realtime use separate checks; every sub-dossier branch in this
				// document goes through this method.
				return this.ModuleSottoPraticaActiveV12();
			}

			return _GetRealtimeModuleSottoPraticaActive();
		}

		/// <summary>
		/// Attiva la sottopratica
		/// </summary>
		public bool AttivaSottoPratica(DORSARIOPratica pPratica, string pUser)
		{		
			// Returns false with no writes when the module is off or the dossier is not flagged as
			// having a sub-dossier ("1").
			if (!this.ModuleSottoPraticaActive() || pPratica.SottoPratica != "1")
				return false;

			string mErrMsg = "";

			this.WriteLog(new DORSARIODiaMessage( DORSARIOMessageType.DORSARIOMessageTypeEnum.INFORMAZIONE
			                                ,"Attivazione sottopratica"
			                                ,0 
			                                ,1
			                                ,"Attivazione sottopratica " + pPratica.Banca.ToString() + "/" + pPratica.CodPratica + " da parte dell'utente " + pUser),0);	
		
			
			//Creo il duplicato della struttura pratica prima dell'esportazione
			//Estrapolo da SottoPratica il contenuto e lo piazzo in VWAPRA
			string[] myTables = new string[] { "VWAPRA","VWAReport","VWAReportCollegati","VWAReportParametri","VWARepParNdg","VWAAllegati" };
				
			// Copies each table's saved `SottoPratica` rows into the main table for this dossier.
			foreach( string table in myTables)
			{
				// Attachments are copied with an explicit column list rather than `SELECT *`.
				if ( table == "VWAAllegati" )
					this._mConnectDB.ExecuteSql("INSERT INTO " + table + " SELECT BANCA,COD_PRATICA,TIPOLOGIA,COD_TIPOLOGIA,PATH,DESCRIZIONE,FLAG_UTENTE FROM " + table + "SottoPratica WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA"
					                                          ,_sqlParam("@BANCA", pPratica.Banca), _sqlParam("@COD_PRATICA", pPratica.CodPratica));
				else
				{
					string mSql = "INSERT INTO " + table + " SELECT * FROM " + table + "SottoPratica WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA";
										
					// For the report tables, reports already present in the main table are
					// skipped, so they are not inserted twice. `VWAPRA` and `VWAReportCollegati`
					// are copied without that filter.
					if ( table == "VWAReport" || table == "VWAReportParametri" || table == "VWARepParNdg")
						mSql += " AND P_REPORT NOT IN (" + "SELECT P_REPORT FROM " + table + " WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA)";
					
					this._mConnectDB.ExecuteSql(mSql, _sqlParam("@BANCA", pPratica.Banca), _sqlParam("@COD_PRATICA", pPratica.CodPratica));	
				}
			}

			// Restores TIPOLOGIA and the export date/user saved when the sub-dossier was created,
			// only when a type was saved: NULL and empty values do not match.
			this._mConnectDB.ExecuteSql("UPDATE VWAPRT SET TIPOLOGIA=TIPOLOGIA_PRATICA, DATA_ESPORTAZIONE_PRATICA=DATA_ESPORTAZIONE, UID_ESPORTAZIONE_PRATICA=UID_ESPORTAZIONE WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA AND (NOT TIPOLOGIA_PRATICA IS NULL AND TIPOLOGIA_PRATICA<>'')"
				                                          ,_sqlParam("@BANCA", pPratica.Banca), _sqlParam("@COD_PRATICA", pPratica.CodPratica));

			//Aggiorno lo stato della pratica... Mi riposiziono su Pronto per poter riesportare la pratica
			StatiPratica mStatoPratica = pPratica.Stato;
			// The dossier is first set to `Pronta`, then set back to its earlier state unless that
			// was `DaEsportare` or `Esportata`. For example, `InLavorazione` goes to `Pronta` and
			// back, while `Esportata` stays `Pronta`. Each call also moves a to-export or exported
			// sub-dossier back to `Attiva`. The return values are not checked.
			this.AggiornaStatoPratica(pPratica.Banca.ToString(), pPratica.CodPratica, StatiPratica.Pronta, pUser);
			if (
				mStatoPratica != StatiPratica.DaEsportare && mStatoPratica != StatiPratica.Esportata
				)
				this.AggiornaStatoPratica(pPratica.Banca.ToString(), pPratica.CodPratica, mStatoPratica, pUser);

			//Determino e attivo la fase di Editing
			try
			{
				// A phase activation failure is logged and rethrown; the rows copied and states
				// set above remain.
				this.AttivaFase(pPratica.Banca.ToString(), pPratica.CodPratica, pUser);			
			}
			catch(Exception e)
			{
				mErrMsg = "Errore nella attivazione della sottopratica (VWAStatoProcessi)." + Environment.NewLine + e.Message;
			
				this.WriteLog(new DORSARIODiaMessage( DORSARIOMessageType.DORSARIOMessageTypeEnum.DIAGNOSTICA
				                                ,"Attivazione sottopratica"
				                                ,0 
				                                ,1 
				                                ,mErrMsg),0);

				throw new DORSARIOApplicationException(this.GetType(),1,mErrMsg);	
			}


			this.WriteLog(new DORSARIODiaMessage( DORSARIOMessageType.DORSARIOMessageTypeEnum.INFORMAZIONE
			                                ,"Attivazione sottopratica"
			                                ,0 
			                                ,1 
			                                ,string.Format("SottoPratica attivata correttamente. Banca={0}, Pratica={1}"
			                                              ,pPratica.Banca.ToString()
			                                              ,pPratica.CodPratica)),0);	

			return true;
		}
		
		/// <summary>
		/// salva la pratica con i report su mNET_DEDICATO
		/// </summary>
		/// <param name="pBanca">banca</param>
		/// <param name="pCodPratica">codice pratica</param>
		/// <param name="pDescri">descrizione</param>
		/// <param name="pTipologia">tipologia pratica</param>
		/// <param name="pModalita">modalita</param>
		/// <param name="pPeriodoRif">periodo riferimento</param>
		/// <param name="pParametri">parametri</param>
		/// <param name="pUser">utente</param>
		/// <returns>messaggio per eventuale errore, altrimenti stringa vuota</returns>
		private string _salvaPraticaReport(
			string pBanca
			, string pCodPratica
			, string pDescri
			, string pTipologia
			, string pModalita
			, string pPeriodoRif
			, Hashtable pParametri
			, string pUser)
		{
			string mSql = "";
			string sTable ="";
			string mData = DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");	//yyyymmdd		
			// A missing modality or a NULL budget number leaves `Numero_Budget` empty rather than
			// failing.
			object o = this._mConnectDB.GetSingleValue("SELECT NUM_BUDGET FROM VWDModalita WHERE MODALITA=@MODALITA", _sqlParam("@MODALITA", pModalita));
			string Numero_Budget = "";
			if (o != null && o != DBNull.Value)
				Numero_Budget = o.ToString().Trim();
			
			// lo stato iniziale della sottopratica e' da attivare.
			// proces table VWA_STATI verra modificata dopo esecuzione processo di attivazione automatica
			if (this.ModuleSottoPraticaActive())
			{
				// With the module on, a missing modality returns an error here, before any row is
				// written.
				object o_sct = this._mConnectDB.GetSingleValue("SELECT P_MODALITA FROM VWDModalita WHERE MODALITA=@MODALITA", _sqlParam("@MODALITA", pModalita));
				if (o_sct != null && o_sct != DBNull.Value)
				{						
					// Modalities that define sub-dossier phases create the header flagged
					// `SOTTOPRATICA` 1 in state "to activate"; others get 0 and `Nessuna`.
					// COUNT(*) returns an int, so the unboxing cast holds.
					if ((int)this._mConnectDB.GetSingleValue("SELECT COUNT(*) FROM VWDModalitaFasiSottoPratica WHERE P_MODALITA=" + o_sct.ToString()) > 0)		
						mSql = "INSERT INTO VWAPRT (BANCA,COD_PRATICA,DESCRIZIONE,DESCRIZIONE_ESTESA,PERIODO_RIF,TIPOLOGIA,MODALITA,DATA_CREAZIONE,STATO_PRATICA,NUM_BUDGET,UID_CREAZIONE,SOTTOPRATICA,STATO_SOTTOPRATICA) "
						+ "VALUES (@BANCA,@COD_PRATICA,@DESCRIZIONE,@DESCRIZIONE,@PERIODO_RIF,@TIPOLOGIA,@MODALITA,'" + mData + "','" + Convert.ToInt32(StatiPratica.NonDefinito).ToString() + "',@NUM_BUDGET,@UID,1,'" + StatiSottoPratica.DaAttivare.GetHashCode().ToString() + "')";
					else
						mSql = "INSERT INTO VWAPRT (BANCA,COD_PRATICA,DESCRIZIONE,DESCRIZIONE_ESTESA,PERIODO_RIF,TIPOLOGIA,MODALITA,DATA_CREAZIONE,STATO_PRATICA,NUM_BUDGET,UID_CREAZIONE,SOTTOPRATICA,STATO_SOTTOPRATICA) "
							+ "VALUES (@BANCA,@COD_PRATICA,@DESCRIZIONE,@DESCRIZIONE,@PERIODO_RIF,@TIPOLOGIA,@MODALITA,'" + mData + "','" + Convert.ToInt32(StatiPratica.NonDefinito).ToString() + "',@NUM_BUDGET,@UID,0,'" + StatiSottoPratica.Nessuna.GetHashCode().ToString() + "')";
				}
				else
					return "Errore imprevisto in reperimento modalita (VWDModalita). Modalita non trovata: " + pModalita;
			}
			else
				mSql = "INSERT INTO VWAPRT (BANCA,COD_PRATICA,DESCRIZIONE,DESCRIZIONE_ESTESA,PERIODO_RIF,TIPOLOGIA,MODALITA,DATA_CREAZIONE,STATO_PRATICA,NUM_BUDGET,UID_CREAZIONE) "
				+ "VALUES (@BANCA,@COD_PRATICA,@DESCRIZIONE,@DESCRIZIONE,@PERIODO_RIF,@TIPOLOGIA,@MODALITA,'" + mData + "','" + Convert.ToInt32(StatiPratica.NonDefinito).ToString() + "',@NUM_BUDGET,@UID)";
			
			try
			{
				// Every header starts in `NonDefinito`, whichever of the three INSERT texts was
				// chosen.
				this._mConnectDB.ExecuteSql(mSql,
				                            _sqlParam("@BANCA", pBanca),
				                            _sqlParam("@COD_PRATICA", pCodPratica),
				                            _sqlParam("@DESCRIZIONE", pDescri),
				                            _sqlParam("@PERIODO_RIF", pPeriodoRif),
				                            _sqlParam("@TIPOLOGIA", pTipologia),
				                            _sqlParam("@MODALITA", pModalita),
				                            _sqlParam("@NUM_BUDGET", Numero_Budget),
				                            _sqlParam("@UID", pUser));
			}
			catch (Exception e)
			{
				// The failed insert wrote no row: a header already there for the key stays.
				return "Errore imprevisto in inserimento VWAPRT: " + e.Message;
			}
			
			// `iPart` records whether the second pass began, which decides whether the rollback
			// also clears the `SottoPratica` tables. `sTable` receives the step in progress for
			// the error text.
			sTable ="";
			int iPRA = 0;
			int iPart = 0;
			try
			{
				iPart = 0;//Sottopratica
				// `iPRA` is shared by reference across both passes, so the second pass continues
				// numbering `PROGRESSIVO`. For example, 5 rows in the first pass make the
				// sub-dossier pass start at 6.
				this._SalvaDettaglioPratica(pBanca, pCodPratica, pDescri, pTipologia, pModalita, pPeriodoRif, pParametri, pUser, false, ref iPRA, ref sTable);

				if (this.ModuleSottoPraticaActive())
				{
					iPart++;
					// The second pass writes the same report set into the `SottoPratica` tables,
					// reading phases from `VWDModalitaFasiSottoPratica`.
					this._SalvaDettaglioPratica(pBanca, pCodPratica, pDescri, pTipologia, pModalita, pPeriodoRif, pParametri, pUser, true, ref iPRA, ref sTable);					//devo fare doppio giro perchè mi serve una chiave primaria delle tabelle normali attorno a cui clonare le sottopratiche
				}

				//Quando sono pratiche non da budget devo evitare di eseguire attivazione processi
				if (pTipologia != "C")
				{
					try
					{
						// A failure here returns its message from the inner catch, so the outer
						// rollback does not run and the rows written stay.
						this.AttivaFase(pBanca, pCodPratica, pUser);
					}
					catch (Exception e)
					{
						return "Errore in attivazione pratica (VWAStatoProcessi): " + e.Message;
					}
				}
			}
			catch (Exception e)
			{
				// The rollback removes the header, detail and process rows, plus the
				// `SottoPratica` copies only if their pass had started.
				string[] myTables = null;
				if (this.ModuleSottoPraticaActive() && iPart > 0 )
					myTables = new string[] { "VWAPRT", "VWAPRA", "VWAReport", "VWAReportCollegati", "VWAReportParametri", "VWARepParNdg", "VWAAllegati", "VWAStatoProcessi"
					                         ,"VWAPRASottoPratica", "VWAReportSottoPratica", "VWAReportCollegatiSottoPratica", "VWAReportParametriSottoPratica", "VWARepParNdgSottoPratica", "VWAAllegatiSottoPratica"};
				else
					myTables = new string[] { "VWAPRT", "VWAPRA", "VWAReport", "VWAReportCollegati", "VWAReportParametri", "VWARepParNdg", "VWAAllegati", "VWAStatoProcessi" };

				this._rollback(myTables, pBanca, pCodPratica);
				// `sTable` names the step that was running when the exception occurred.
				return "Errore imprevisto in inserimento dettaglio pratica (tabella " + sTable + "): " + e.Message;
			}
			
			return "";
		}
		
		
		/// <summary>
		/// Estrazione dei dati e inserimento su tabelle del dettaglio pratica
		/// </summary>
		private void _SalvaDettaglioPratica(string pBanca, string pCodPratica, string pDescri, string pTipologia, string pModalita, string pPeriodoRif, Hashtable pParametri, string pUser, bool pSalvaSottoPratica, ref int iPRA, ref string sTable)
		{
			string mSql, mErrore;
			// Empty for the main tables, "SottoPratica" for the copy pass; it is appended to the
			// table names below.
			string mTable = "";
			
			// Flag sottopratica su nomi tabelle
			if (pSalvaSottoPratica)
				mTable = "SottoPratica";
			
			// `sTable` is reset before each step so the caller's error message names the step that
			// failed.
			sTable ="VWAAllegati (Modalita)" + mTable;
			
			object o = this._mConnectDB.GetSingleValue("SELECT P_MODALITA FROM VWDModalita WHERE MODALITA=@MODALITA", _sqlParam("@MODALITA", pModalita));
			string mP_Modalita = "";
			if (o != null && o != DBNull.Value)
				mP_Modalita = o.ToString();

			//Non devo scrivere allegati di fase su sottopratica
			if (!pSalvaSottoPratica)
			{
				mErrore = this._salvaPraticaAllegati(pBanca, pCodPratica, "P", pCodPratica, mP_Modalita, pSalvaSottoPratica);
				if (mErrore != "")
				{
					throw new Exception(mErrore);
				}
			}
			
			// N.B. Per poter rigenerare la pratica
			//Devo memorizzare i valori originali delle Modalita'/fasi
			//su VWAModalitaFasi
			mSql = "SELECT F.P_FASE,F.FASE,F.DESCRIZIONE AS D_FASE,R.* " 
				+ "FROM VWDModalitaFasi" + mTable + " AS MF " 
				+ "INNER JOIN VWDFasiReport AS FR ON MF.P_FASE=FR.P_FASE " 
				+ "INNER JOIN VWDFasi AS F ON MF.P_FASE=F.P_FASE " 
				+ "INNER JOIN VWDReport AS R ON FR.P_REPORT=R.P_REPORT "
				+ "INNER JOIN VWDModalita AS M ON MF.P_MODALITA=M.P_MODALITA "
				+ "WHERE M.MODALITA=@MODALITA "
				+ "ORDER BY MF.PROGRESSIVO,FR.PROGRESSIVO";
			
			using IDataReader mDr = this._mConnectDB.GetDataReader(mSql, _sqlParam("@MODALITA", pModalita));
			
			string sFase1 = "";
			string sFase2 = "";
			
			Hashtable allReport = new Hashtable(0);
			while( mDr.Read() )
			{
				sTable ="VWAAllegati (Fase)" + mTable;
				
				// Phase attachments are saved when the phase code differs from the previous row's.
				// For the phase sequence A, A, B they are saved at rows 1 and 3.
				sFase1 = sFase2;
				sFase2 = mDr["FASE"].ToString();
				if (sFase2 != sFase1)
				{
					mErrore = this._salvaPraticaAllegati(pBanca, pCodPratica, "F", sFase2, mDr["P_FASE"].ToString(), pSalvaSottoPratica);
					if (mErrore != "")
						throw new Exception(mErrore);
				}
				
				// Each report row gets the next running number as its `PROGRESSIVO`.
				iPRA = iPRA + 1;

				sTable ="VWAPRA" + mTable;
				mSql = "INSERT INTO " + sTable + " (BANCA,COD_PRATICA,P_REPORT,PROGRESSIVO,FASE,D_FASE) " 
					+ "VALUES (@BANCA,@COD_PRATICA," + mDr["P_REPORT"].ToString() + "," + iPRA.ToString() + ",@FASE,@D_FASE"
					+ ")";
				this._mConnectDB.ExecuteSql(mSql,
				                            _sqlParam("@BANCA", pBanca),
				                            _sqlParam("@COD_PRATICA", pCodPratica),
				                            _sqlParam("@FASE", mDr["FASE"].ToString().Trim()),
				                            _sqlParam("@D_FASE", mDr["D_FASE"].ToString().Trim()));
												
				
				sTable ="VWAReport" + mTable;
				
				// Each report is stored with the version found by its type and trimmed name.
				string pVersione = this._findLastReportVersion(mDr["TIPO_REPORT"].ToString(), mDr["NOME_REPORT"].ToString().Trim());
				
				mSql = "INSERT INTO " + sTable + " (BANCA,COD_PRATICA,P_REPORT,TIPO_REPORT,NOME_REPORT,TIPOLOGIA,DESCRIZIONE,FLAG_MANUALE,NUM_BUDGET,VERSIONE) " 
					+ "VALUES (@BANCA,@COD_PRATICA," + mDr["P_REPORT"].ToString() + ",@TIPO_REPORT,@NOME_REPORT,"
					+ "@TIPOLOGIA,@DESCRIZIONE,"
					+ "@FLAG_MANUALE,@NUM_BUDGET,@VERSIONE)";
				this._mConnectDB.ExecuteSql(mSql,
				                            _sqlParam("@BANCA", pBanca),
				                            _sqlParam("@COD_PRATICA", pCodPratica),
				                            _sqlParam("@TIPO_REPORT", mDr["TIPO_REPORT"].ToString()),
				                            _sqlParam("@NOME_REPORT", mDr["NOME_REPORT"].ToString()),
				                            _sqlParam("@TIPOLOGIA", mDr["TIPOLOGIA"].ToString().Trim()),
				                            _sqlParam("@DESCRIZIONE", mDr["DESCRIZIONE"].ToString().Trim()),
				                            _sqlParam("@FLAG_MANUALE", mDr["FLAG_MANUALE"].ToString()),
				                            _sqlParam("@NUM_BUDGET", mDr["NUM_BUDGET"].ToString().Trim()),
				                            _sqlParam("@VERSIONE", pVersione));				
				
				
				sTable ="VWAReportParametri/VWARepParNdg";
				// Parameters for this report are saved from `pParametri`; a non-empty message
				// aborts the pass through the caller's catch.
				mErrore = this._salvaPraticaParametri(pBanca, pCodPratica, pDescri, mDr["P_REPORT"].ToString(), pParametri, pSalvaSottoPratica);
				if (mErrore != "")
					throw new Exception(mErrore);													
				
				sTable ="VWAReportCollegati" + mTable;
				// Copies the report's link definitions, stamped with this dossier's key.
				mSql = "INSERT INTO " + sTable + " (BANCA,COD_PRATICA,P_REPORT,P_COLLEGATO) "
					+ "SELECT @BANCA AS BANCA,@COD_PRATICA AS COD_PRATICA,P_REPORT,P_COLLEGATO " 
					+ "FROM VWDReportCollegati WHERE P_REPORT=" + mDr["P_REPORT"].ToString();
				this._mConnectDB.ExecuteSql(mSql, _sqlParam("@BANCA", pBanca), _sqlParam("@COD_PRATICA", pCodPratica));
												
				mSql = "SELECT R.* FROM VWDReport AS R "
					+ "INNER JOIN VWDReportCollegati AS RC ON R.P_REPORT=RC.P_COLLEGATO "
					+ "WHERE RC.P_REPORT=" + mDr["P_REPORT"].ToString();
				using IDataReader mDrCollegati = this._mConnectDB.GetDataReader(mSql);
				// Each linked report is inserted into `VWAReport` with its parameters, but not
				// into `VWAPRA`. `allReport` holds the linked reports already inserted in this
				// call, so each is written once per pass; the second pass starts with an empty
				// table.
				while ( mDrCollegati.Read() )
				{
					if (!allReport.ContainsKey("K" + mDrCollegati["P_REPORT"].ToString()))
					{
						pVersione = this._findLastReportVersion(mDrCollegati["TIPO_REPORT"].ToString(), mDrCollegati["NOME_REPORT"].ToString().Trim());
				
						mSql = "INSERT INTO VWAReport" + mTable + " (BANCA,COD_PRATICA,P_REPORT,TIPO_REPORT,NOME_REPORT,TIPOLOGIA,DESCRIZIONE,FLAG_MANUALE,NUM_BUDGET,VERSIONE) " 
							+ "VALUES (@BANCA,@COD_PRATICA," + mDrCollegati["P_REPORT"].ToString() + ",@TIPO_REPORT,@NOME_REPORT,"
							+ "@TIPOLOGIA,@DESCRIZIONE,"
							+ "@FLAG_MANUALE,@NUM_BUDGET,@VERSIONE)";
						this._mConnectDB.ExecuteSql(mSql,
						                            _sqlParam("@BANCA", pBanca),
						                            _sqlParam("@COD_PRATICA", pCodPratica),
						                            _sqlParam("@TIPO_REPORT", mDrCollegati["TIPO_REPORT"].ToString()),
						                            _sqlParam("@NOME_REPORT", mDrCollegati["NOME_REPORT"].ToString()),
						                            _sqlParam("@TIPOLOGIA", mDrCollegati["TIPOLOGIA"].ToString().Trim()),
						                            _sqlParam("@DESCRIZIONE", mDrCollegati["DESCRIZIONE"].ToString().Trim()),
						                            _sqlParam("@FLAG_MANUALE", mDrCollegati["FLAG_MANUALE"].ToString()),
						                            _sqlParam("@NUM_BUDGET", mDrCollegati["NUM_BUDGET"].ToString().Trim()),
						                            _sqlParam("@VERSIONE", pVersione));				

						mErrore = this._salvaPraticaParametri(pBanca, pCodPratica, pDescri, mDrCollegati["P_REPORT"].ToString(), pParametri, pSalvaSottoPratica);
						if (mErrore != "")
							throw new Exception(mErrore);													

						// The "K" prefix builds the key from the report id.
						allReport.Add("K" + mDrCollegati["P_REPORT"].ToString(), "X");
					}
				}
				// Linked readers are closed on each iteration; on an exception the using
				// declarations close both readers.
				mDrCollegati.Close();
				mDrCollegati.Dispose();

				sTable ="VWAAllegati (Report)" + mTable;
				// Report-level attachments (type "R") are saved in both passes.
				mErrore = this._salvaPraticaAllegati(pBanca, pCodPratica, "R", mDr["P_REPORT"].ToString(), pSalvaSottoPratica);		
				if (mErrore != "")
					throw new Exception(mErrore);
			}

			// The main reader is closed only after every row has been processed.
			mDr.Close();
			mDr.Dispose();

		}		
		
		private void _rollback(string[] myTables, string pBanca, string pCodPratica)
		{
			string mSql = "";
			// Deletes the dossier's rows table by table in the given order, each as its own
			// statement. A failing delete throws and the remaining tables are not cleared.
			for(int i=0; i < myTables.Length; i++)
			{
				mSql = "DELETE FROM " + myTables[i] + " WHERE BANCA=@BANCA AND COD_PRATICA=@COD_PRATICA";
				this._mConnectDB.ExecuteSql(mSql, _sqlParam("@BANCA", pBanca), _sqlParam("@COD_PRATICA", pCodPratica));
			}
		}
	}
}
