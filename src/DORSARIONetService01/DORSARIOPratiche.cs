/*
 * Loads the practices of one bank that a user may see, keeps them as raw row groups, builds pages
 * of them as DORSARIOPratica objects, turns a page into the linked DataTables of a nested list,
 * and rewrites a practice's XML notes. Construction runs _LoadTableParam, which bulk-copies
 * permission and filter values into temporary work tables, then _Load, which runs the filter query
 * and groups its rows by practice code into RecordPratche, keyed so that higher Rilevanza sorts
 * first. Callers then choose a page with LoadFromFor or LoadFrom, which rebuild Pratiche and
 * PraticheOrderBy and drop invalid practices, before calling CreaDtPratiche, Fasi or Reports,
 * which work on that page. Building the tables also writes the column captions into the static
 * NomeColonna.Prt fields, which every instance shares. The V12 constructor and
 * GetPraticheLoadedV12 move the loaded state in and out without touching the database.
 */
namespace NorbeNix.DORSARIONetService01 {
  using System;
  using DORSARIOPermission;
  using NorbeNix;
  using System.Collections;
  using System.Collections.Generic;
  using System.Xml;
  using System.Data;
  using System.Data.SqlClient;
  using System.Security;

  /// <summary>
  /// Holds one bank's practice list for an optional user; each public constructor except the V12
  /// one ends in _DORSARIOPratiche, so the database is queried at construction time.
  /// </summary>
  public class DORSARIOPratiche {
    /// <summary>
    /// -1 means no limit. When it is set and lower than RecordPratche.Count, _ImpostaColonnePratica
    /// hides every detail column, and any value other than -1 makes _Load use the limited SQLFiltro
    /// overload.
    /// </summary>
    public double MaxPrtForDetails {
      get {
        return this._maxPrtForDatails;
      }
    }

    /// <summary>
    /// Ritorna numero massimo di pratiche individuabili dalla query impostata per il parametro TRACKING_PRT_EXTRACT_ONLY_TOP
    /// </summary>
    public double ExtractOnlyTopPrt {
      // Stays -1 unless the six-argument constructor or the V12 snapshot sets it; like the detail
      // limit, any other value selects the limited query overload in _Load.
      get {
        return _extractOnlyTop;
      }
    }

    /// <summary>
    /// ritorna il numero di pratiche che trova la query
    /// </summary>
    public double PraticheTotalCount {
      // -1 until _Load runs its query, and still -1 when neither a permission nor a filter table
      // was built; otherwise the number of grouped records, replaced by NUMPRT_TOT when the query
      // returns a second result set with a row.
      get {
        return _totPratiche;
      }
    }

    //Questo valore mi rappresenta le pratiche totali anche quelle non caricate nella collection.
    //Quella che poi sarà visualizzata nella pagina ma solo il resort.
    private double _totPratiche = -1;
    /// <summary>
    /// The initial -1 also acts as the default that the shorter constructors pass back into
    /// _DORSARIOPratiche, since field initializers run before the constructor body.
    /// </summary>
    private double _maxPrtForDatails = -1;
    private double _extractOnlyTop = -1;
    // gestione delle variazioni
    private DORSARIOVariazione _variazione = null;
    private string mBanca = "";
    //Utente x il quale trackare le pratiche
    public string UserAbil = "";
    //Se non è vuoto calcola le nuove pratiche in base alle abilitazioni ai parametri per il profilo dell'utente
    //Profilo di abilitazione dell'utente UserAbil
    public string ProfileAbil = "";

    //Pratiche grezze gestite (lista delle pratiche per utente ma senza dettagli) EX mPratiche
    public SortedList Pratiche = null;
    /// <summary>
    /// Maps relevance key + cSepCol + practice code to the practice code; because it is sorted, its
    /// enumeration order is the row order in CreaDtPratiche. _LoadPratiche and RemovePratica keep
    /// it in step with Pratiche.
    /// </summary>
    public SortedList PraticheOrderBy = null;
    //Record dalla query di caricamento pratiche
    public SortedList RecordPratche = null;
    //nomi delle colonne elenco pratiche
    private SortedList ColonnePratiche = null;

    /// <summary>
    /// Passes the field's initial -1 as the detail limit and -1 as the top limit, so _Load uses the
    /// unlimited query and no user is set.
    /// </summary>
    public DORSARIOPratiche( DORSARIOVariazione pVariazione, int pBanca, DORSARIOVariazione.TrkFiltriPratiche pFiltri ) {
      _DORSARIOPratiche( pVariazione, pBanca, pFiltri, null, _maxPrtForDatails, -1 );
    }
    /// <summary>
    /// A non-null user makes _LoadPratiche build practices with user data and, outside V12,
    /// triggers the profile lookup.
    /// </summary>
    public DORSARIOPratiche( DORSARIOVariazione pVariazione, int pBanca, DORSARIOVariazione.TrkFiltriPratiche pFiltri, string pUserForAbil ) {
      _DORSARIOPratiche( pVariazione, pBanca, pFiltri, pUserForAbil, _maxPrtForDatails, -1 );
    }
    /// <summary>
    /// Only the detail limit is set; UserAbil stays empty, so practices are built with the
    /// two-argument DORSARIOPratica constructor.
    /// </summary>
    public DORSARIOPratiche( DORSARIOVariazione pVariazione, int pBanca, DORSARIOVariazione.TrkFiltriPratiche pFiltri, double pMaxPrtForDetails ) {
      _DORSARIOPratiche( pVariazione, pBanca, pFiltri, null, pMaxPrtForDetails, -1 );
    }
    public DORSARIOPratiche( DORSARIOVariazione pVariazione, int pBanca, DORSARIOVariazione.TrkFiltriPratiche pFiltri, string pUserForAbil, double pMaxPrtForDetails ) {
      _DORSARIOPratiche( pVariazione, pBanca, pFiltri, pUserForAbil, pMaxPrtForDetails, -1 );
    }
    public DORSARIOPratiche( DORSARIOVariazione pVariazione, int pBanca, DORSARIOVariazione.TrkFiltriPratiche pFiltri, string pUserForAbil, double pMaxPrtForDetails, double pExtractOnlyTop ) {
      _DORSARIOPratiche( pVariazione, pBanca, pFiltri, pUserForAbil, pMaxPrtForDetails, pExtractOnlyTop );
    }

    /// <summary>
    /// Shared body of the constructors; being public, it can be called again, which replaces the
    /// three lists and queries anew. An empty string user, unlike null, still triggers the profile
    /// lookup but leaves UserAbil empty, so _LoadPratiche ignores it.
    /// </summary>
    public void _DORSARIOPratiche( DORSARIOVariazione pVariazione, int pBanca, DORSARIOVariazione.TrkFiltriPratiche  pFiltri, string pUserForAbil, double pMaxPrtForDetails, double pExtractOnlyTop ) {
      _maxPrtForDatails = pMaxPrtForDetails;
      _extractOnlyTop = pExtractOnlyTop;
      _variazione = pVariazione;
      mBanca = pBanca.ToString();
      Pratiche = new SortedList();
      PraticheOrderBy = new SortedList();
      RecordPratche = new SortedList();
      if ( pUserForAbil != null ) {
        UserAbil = pUserForAbil;
        // ProfileAbil is read only outside the V12 context. In V12 it stays "", and _LoadPratiche
        // still passes it to DORSARIOPratica whenever UserAbil is set.
        if ( !V12CommonHelper._IsV12Context )
          using ( DORSARIOWebPermission perm = new DORSARIOWebPermission( _variazione._mPropertyBag ) )
            ProfileAbil = perm.GetProfile( UserAbil );
      }
      // _Load fills only RecordPratche; the DORSARIOPratica objects in Pratiche are built later by
      // LoadFromFor or LoadFrom.
      _Load( pBanca, pFiltri );
      _RemovePrtNotValid();
    }

    /// <summary>
    /// Ritorna la collection delle fasi per Pratica
    /// </summary>
    /// <returns></returns>
    public SortedList Fasi {
      // Builds a new list on every read, keyed by practice code and holding each loaded practice's
      // own Fasi collection; only practices of the current page appear.
      get {
        SortedList Buffer = new SortedList();
        //add elenco pratiche
        foreach ( DictionaryEntry ObjEntryPratica in this.Pratiche ) {
          Buffer.Add(
            ObjEntryPratica.Key.ToString(),
            ((DORSARIOPratica)ObjEntryPratica.Value).Fasi
            );
        }
        return Buffer;

      }

    }

    /// <summary>
    /// Ritorna la collection dei reports per fase per pratica
    /// </summary>
    /// <returns></returns>
    public SortedList Reports {
      // Flattens two levels into keys of practice code + cSepCol + phase code, e.g. P1 + cSepCol +
      // F2; SortedList.Add throws if two combinations give the same string.
      get {
        SortedList Buffer = new SortedList();
        //add lista report per ogni fase di ogni pratica utente
        foreach ( DictionaryEntry ObjEntryPratica in this.Pratiche ) {
          foreach ( DictionaryEntry ObjEntryFase in ((DORSARIOPratica)ObjEntryPratica.Value).Fasi ) {
            Buffer.Add(
              ObjEntryPratica.Key.ToString() + DORSARIOVariazione.cSepCol +
              ObjEntryFase.Key.ToString(),
              ((DORSARIOPraticaFase)ObjEntryFase.Value).Reports
              );
          }
        }
        return Buffer;
      }
    }

    /// <summary>
    /// Crea le datatable contenenti i dati dell'elenco pratiche, delle fasi e dei reports delle pratiche caricate
    /// creo anche dt vuote necessarie per tabelle annidate dello y-tab
    /// </summary>
    public ArrayList CreaDtPratiche() {



      // Builds the tables from the current page only. They are linked by hidden keys:
      // dtFasi.HiddenPrt is the practice code, HiddenPrtFase is code + phase code in dtFasi and
      // dtReport, and HiddenPrtPReport is code + report number in dtReport and dtRepVis. Any
      // failure is logged and rethrown.
      try {
        DataTable dtPratiche = new DataTable();
        DataTable dtFasi = new DataTable();
        DataTable dtReport = new DataTable();
        DataTable dtRepVis = new DataTable();
        // dtRepPar and dtNulla get no columns and no rows; they only hold their positions in the
        // returned list.
        DataTable dtRepPar = new DataTable();
        DataTable dtNulla = new DataTable();
        ArrayList retAray = new ArrayList();
        //Elenco parametri/filtri abilitati per l'utente
        SortedList myParametri = _ElencoParametri();
        //Carico il nome delle colonne impostato sull'option
        //nome dei parametri trackati
        //creo le colonne fisse della DT per Pratiche
        //  creo le colonne della DT dei parametri, fasi



        //vado a vedere se ho troppe NDG
        NorbeNix.WOption myOption = new WOption( _variazione._mPropertyBag );
        // The option must parse as an int, and any other text falls back to 10, because int.Parse
        // runs on it again for every NDG parameter below.
        string MaxPrt_Ndg = myOption.GetOption( myOption.TIPO_SYSTEM, myOption.ENTITA_SYSTEM, myOption.OPTION_VARIAZIONI_BUDGET, "MAX_PRT_NDG", "10" );
        try {
          int prova = int.Parse( MaxPrt_Ndg );
        } catch {
          MaxPrt_Ndg = "10";
        }

        // The caption must have exactly two ';' parts: the first goes in the Stato column and the
        // second in Tipologia of the single row that replaces an over-long NDG list.
        string MaxNgds_Caption = myOption.GetOption( myOption.TIPO_SYSTEM, myOption.ENTITA_SYSTEM, myOption.OPTION_VARIAZIONI_BUDGET, "MAX_NDG_CAPTION", "XXX;Elenco di NDG" );
        string[] split_Caption = MaxNgds_Caption.Split( new char[] { ';' } );
        if ( split_Caption.Length != 2 ) {
          //ci metto lo stesso separatore, mi da errore nel caso di rollback del worker process
          //messaggio riportato in caso si siano troppi ndg
          split_Caption = new string[] { "XXX", "Elenco di NDG" };
        }

        //Vado a creare le colonne che formeranno l'elenco delle pratiche
        SortedList posColonne = _ImpostaColonnePratica( ref dtPratiche, myParametri, _maxPrtForDatails );


        // Names and order match the constants of NomeColonna.Fase; the object arrays added to
        // dtFasi below rely on this order.
        dtFasi = _AddColumns( dtFasi, new object[]{
            "Codice Fase","Descrizione","Stato",
            "HiddenStatoNum","HiddenPrt","HiddenPrtFase",
            "HiddenFaseAbil","HiddenFaseSp"
          } );

        // Matches NomeColonna.Rep_e_Par in order. The same columns hold report rows and parameter
        // rows, and for parameter rows Descrizione, Stato and Tipologia hold the parameter
        // description, its value and the value's description.
        dtReport = _AddColumns( dtReport, new object[]{ 
            "HiddenPReport","HiddenTipo","HiddenNome",
            "Descrizione","Stato","HiddenStatoNum",
            "Tipologia","HiddenManuale","HiddenNum Budget",
            "HiddenVersione","HiddenProgressivo",
            "HiddenPrtFase", "HiddenPrtPReport", "HiddenReportAbil"
          } );
        // Matches NomeColonna.RepVis in order; HiddenPrtPReport links each row to its parent
        // report row in dtReport.
        dtRepVis = _AddColumns( dtRepVis, new object[]{
            "HiddenPReport","HiddenTipo","HiddenNome","HiddenStato","HiddenStatoNum",
             "HiddenTipologia","Descrizione","HiddenManuale","HiddenNum Budget","HiddenVersione","HiddenProgressivo","HiddenPrtPReport","HiddenPrtPReport2"} );

        //Carico le righe del elenco pratiche
        string sFase = "";

        // Rows follow PraticheOrderBy, so higher Rilevanza comes first and then code order; each
        // entry's value is a code that is looked up again in Pratiche.
        foreach ( DictionaryEntry objEntryPrt in this.PraticheOrderBy ) {
          DORSARIOPratica objPratica = (DORSARIOPratica)Pratiche[objEntryPrt.Value.ToString()];
          // GetFase gives the phase shown in the FASE column; a null result is shown as ERROR.
          DORSARIOPraticaFase objFase = objPratica.GetFase();
          sFase = objFase == null ? "ERROR" : objFase.CodFase;
          objFase = null;
          ArrayList objRow = new ArrayList();
          // The hash of StatoSottoPratica is added after all configured cells. With the columns
          // built by _ImpostaColonnePratica it fills the HiddenSottoPratica column appended last,
          // because the SOTTOPRATICA tag has no case in the switch below.
          string cKeyColore = objPratica.StatoSottoPratica.GetHashCode().ToString();
          //Prendo i parametri della pratica totale o della fase non ancora calcolata solo se il report non è in errore
          for ( int col = 0; col < posColonne.Count; col++ ) {
            switch ( posColonne[ col ].ToString() ) {
              case "COD_PRATICA":
                objRow.Add( objPratica.CodPratica );
                break;
              case "PARAMETRI_ELENCO":
                string buffer = "";
                // Cells follow myParametri order, the same list the columns were made from, and a
                // parameter the practice lacks gives an empty cell. Example: value A1 with
                // description Centro gives "A1 - Centro", and a blank description gives just "A1".
                foreach ( DictionaryEntry objEntry in myParametri ) {
                  buffer = "";
                  //devo vede se il parametro x la pratica si trova, ed è stato caricato (per poterlo andare a formattare o meno)
                  foreach ( DictionaryEntry objEntryParam in objPratica.Parametri ) {
                    if ( objEntry.Value.ToString().Split( ';' )[ 0 ] == ( (DORSARIOPraticaReportParam)objEntryParam.Value).Parametro ) {
                      buffer = ( (DORSARIOPraticaReportParam)objEntryParam.Value).ValParametro;
                      if ( ( (DORSARIOPraticaReportParam)objEntryParam.Value).ValParametroDescr.Trim() != "" ) buffer = buffer + " - " + ( (DORSARIOPraticaReportParam)objEntryParam.Value).ValParametroDescr.Trim();
                      break;
                    }
                  }
                  objRow.Add( buffer );
                }

                break;
              case "PERIODO_RIF":
                // PeriodoRif is read as YYYYMM, giving the first four characters, a dash and the
                // next two; a value shorter than six characters throws and ends in the catch.
                objRow.Add( objPratica.PeriodoRif.Substring( 0, 4 ) + "-" + objPratica.PeriodoRif.Substring( 4, 2 ) );
                break;
              case "STATO_PRATICA":
                // Two cells: the decoded text for the Stato column and the raw number for the
                // hidden StatoNum column added right after it.
                objRow.Add( _variazione.DecodeStati( "P", System.Convert.ToInt32( objPratica.Stato ) ) );
                objRow.Add( System.Convert.ToInt32( objPratica.Stato ) );
                break;
              case "ITER":
                string csFaseIter = "";
                // Flattens every iter step into one string. Steps are joined by cBufferSepRow;
                // inside a step, phase, report, entity, authorization, user, date and time are
                // joined by cBufferSepCol, with no separator after the time.
                foreach ( DictionaryEntry entryIter in objPratica.IterAutorizzativo.IterCompleteSorted ) {
                  DORSARIOPraticaIter.DORSARIOReportIterProperty iterProperty;
                  for ( int fasi = 0; fasi < ( (ArrayList)entryIter.Value ).Count; fasi++ ) {
                    if ( csFaseIter != "" ) csFaseIter += DORSARIOBufferVar.cBufferSepRow;
                    iterProperty = ( (DORSARIOPraticaIter.DORSARIOReportIterProperty)( (ArrayList)entryIter.Value )[ fasi ] );
                    csFaseIter += iterProperty.DescrFase + DORSARIOBufferVar.cBufferSepCol;
                    csFaseIter += iterProperty.DescrReport + DORSARIOBufferVar.cBufferSepCol;
                    csFaseIter += iterProperty.CodEntita + DORSARIOBufferVar.cBufferSepCol;
                    csFaseIter += iterProperty.Autorizzata + DORSARIOBufferVar.cBufferSepCol;
                    csFaseIter += iterProperty.User + DORSARIOBufferVar.cBufferSepCol;
                    csFaseIter += iterProperty.Data + DORSARIOBufferVar.cBufferSepCol;
                    csFaseIter += iterProperty.Ora;
                  }
                }
                //metto in dt una cella vuota dove ci sarà la tabella annidata, sono dentro un ciclo
                objRow.Add( "        " );
                //metto le due celle successive che sono quelle hidden necessarie per l'utilizzo dell'iconstate
                objRow.Add( csFaseIter );
                // The third cell fills HiddenIterAutorization with the practice's AuthorizedState.
                objRow.Add( objPratica.IterAutorizzativo.AuthorizedState.ToString() );
                break;
              case "DESCRIZIONE":
                objRow.Add( objPratica.Descrizione );
                break;
              case "FASE":
                objRow.Add( sFase );
                break;
              case "TIPOLOGIA":
                objRow.Add( objPratica.TipoPratica );
                break;
              case "MODALITA":
                objRow.Add( objPratica.Modalita );
                break;
              case "UID_CREAZIONE":
                objRow.Add( objPratica.UtenteCreazione );
                break;
              case "DATA_CREAZIONE":
                objRow.Add( Comune.FormatDateFromDB_YYYY_MM_DD( objPratica.DataCreazione ) );
                break;
              case "UID_AGGIORNAMENTO":
                objRow.Add( objPratica.UtenteAggiornamento );
                break;
              case "DATA_AGGIORNAMENTO":
                objRow.Add( Comune.FormatDateFromDB_YYYY_MM_DD( objPratica.DataAggiornamento ) );
                break;
              case "UID_ESPORTAZIONE":
                objRow.Add( objPratica.UtenteEsportazione );
                break;
              case "DATA_ESPORTAZIONE":
                objRow.Add( Comune.FormatDateFromDB_YYYY_MM_DD( objPratica.DataEsportazione ) );
                break;
              case "NUM_BUDGET":
                objRow.Add( objPratica.NumBudgetExport );
                break;
              case "NOTE":
                string strNote = "";
                string strNoteAltriUsers = "";
                // Stored notes are XML whose children each carry UID, DATA and ORA attributes. The
                // current user's entries go to the NoteText cell and all others to
                // NoteTextAltriUser, each as "DATA:ORA:text" joined by cBufferSepRow; blank notes
                // give two empty strings.
                if ( objPratica.Note.Trim() != "" ) {
                  XmlDocument xDoc = new XmlDocument();
                  // With no resolver, no external resources are fetched while the stored text is
                  // parsed.
                  xDoc.XmlResolver = null;
                  xDoc.LoadXml( objPratica.Note.Trim() );
                  foreach ( XmlNode objNode in xDoc.DocumentElement.ChildNodes ) {
                    if ( objNode.Attributes[ "UID" ].Value == UserAbil ) {
                      if ( strNote != "" ) strNote += DORSARIOBufferVar.cBufferSepRow;
                      strNote = strNote + objNode.Attributes[ "DATA" ].Value + ":" + objNode.Attributes[ "ORA" ].Value + ":" + objNode.InnerText;
                    } else {
                      if ( strNoteAltriUsers != "" ) strNoteAltriUsers += DORSARIOBufferVar.cBufferSepRow;
                      strNoteAltriUsers = strNoteAltriUsers + objNode.Attributes[ "DATA" ].Value + ":" + objNode.Attributes[ "ORA" ].Value + ":" + objNode.InnerText;
                    }
                  }
                  xDoc = null;
                }
                // The visible Note cell stays empty; the note text lives only in the two hidden
                // cells that follow it.
                objRow.Add( "" );
                objRow.Add( strNote );
                objRow.Add( strNoteAltriUsers );
                break;
              case "RILEVANZA":
                objRow.Add( objPratica.Rilevanza );
                break;
              case "SOTTOPRATICA_DECO":
                objRow.Add( objPratica.StatoSottoPratica.ToString() );
                break;
            }
          }
          objRow.Add( cKeyColore );


          // DataRowCollection.Add throws if the array has more values than dtPratiche has columns,
          // and leaves missing trailing cells at their default.
          dtPratiche.Rows.Add( ( objRow.ToArray() ) );

          //Gestisco la visualizzazione dei parametri/abilitazione
          //Creo la tabella di dettaglo parametri,tutti i parametri abilitati mi servono per la parte Germala
          foreach ( DictionaryEntry objEntryParam in objPratica.Parametri ) {
            // Parameters with TipoEntita "11" are written in this first pass and the others in the
            // next one, so their rows come first under this practice's synthetic Parametri phase.
            if ( ( (DORSARIOPraticaReportParam)objEntryParam.Value ).TipoEntita == "11" ) {
              // With the default limit of 10, a list of 11 NDG entries collapses into one caption
              // row; 10 or fewer give one row each.
              if ( ( (DORSARIOPraticaReportParam)objEntryParam.Value ).NdgList.Count > int.Parse( MaxPrt_Ndg ) ) {
                dtReport.Rows.Add( new object[] { "", "", "", "NDG", split_Caption[ 0 ], "", split_Caption[ 1 ], "", "", "", "", objPratica.CodPratica + "FaseParam", "", "" } );
              } else {
                foreach ( DictionaryEntry objEntryNDG in ( (DORSARIOPraticaReportParam)objEntryParam.Value ).NdgList ) {
                  // Each NDG value is split as "code;description", so a value without ';' throws.
                  dtReport.Rows.Add( new object[] { "", "", "", "NDG", objEntryNDG.Value.ToString().Split( ';' )[ 0 ], "", objEntryNDG.Value.ToString().Split( ';' )[ 1 ], "", "", "", "", objPratica.CodPratica + "FaseParam", "", "" } );
                }
              }
            }
          }
          foreach ( DictionaryEntry objEntryParam in objPratica.Parametri ) {
            if ( ( (DORSARIOPraticaReportParam)objEntryParam.Value ).TipoEntita != "11" ) {

              dtReport.Rows.Add( new object[] { "", "", "", ( (DORSARIOPraticaReportParam)objEntryParam.Value ).Descrizione, ( (DORSARIOPraticaReportParam)objEntryParam.Value ).ValParametro, "", ( (DORSARIOPraticaReportParam)objEntryParam.Value ).ValParametroDescr.Trim(), "", "", "", "", objPratica.CodPratica + "FaseParam", "", "" } );
            }
          }

          // A synthetic "Parametri" phase row with key CodPratica + "FaseParam" is the parent of
          // the parameter rows added above; its HiddenFaseSp is always "0".
          dtFasi.Rows.Add( new object[] { "Parametri", "", "", "", objPratica.CodPratica, objPratica.CodPratica + "FaseParam", "", "0" } );
          //Prelevo solo la fasi della pratica associate al processo
          ArrayList fasiAssociatePratica = null;
          // A list of associated phases exists only when the sub-practice module is active;
          // otherwise every phase gets HiddenFaseSp "0".
          if ( _variazione.ModuleSottoPraticaActive() )
            fasiAssociatePratica = _variazione.getFasiSottopratica( objPratica.Banca, objPratica.CodPratica );
          foreach ( DictionaryEntry objEntryFase in objPratica.Fasi ) {

            DORSARIOPraticaFase objFasi = (DORSARIOPraticaFase)objEntryFase.Value;
            sFase = objFasi.CodFase;
            string FaseSociata = "0";
            if ( fasiAssociatePratica != null ) {
              if ( fasiAssociatePratica.Contains( sFase ) ) {
                FaseSociata = "1";
              }
            }
            // FaseAbil starts as "S" and becomes "N" once any report of the phase is shown only
            // through an enabled linked report.
            string FaseAbil = "S";

            foreach ( DictionaryEntry objEntryRep in objFasi.ReportsAll ) {
              DORSARIOPraticaReport objReport = (DORSARIOPraticaReport)objEntryRep.Value;
              //Processo oppure Simulazione ABI (Editing)
              if ( objReport.Tipologia == "P" || objReport.Tipologia == "E" ) {
                string RepAbil = "S";
                //se non è abilitato non lo aggiungo se non ha la simulazione abilitata X la visualizzazione
                if ( objFasi.GetReport( objReport.PReport ) == null ) {
                  // A report kept this way is marked RepAbil "N" and marks its whole phase
                  // FaseAbil "N"; a report with no linked reports is skipped outright.
                  if ( objReport.ReportCollegati.Count > 0 ) {
                    bool CtrlAbil = false;
                    foreach ( DictionaryEntry objReportCol in objReport.ReportCollegati ) {
                      if ( ( (DORSARIOPraticaReport)objReportCol.Value ).ReportAbil ) {
                        CtrlAbil = true;
                        break;
                      }
                    }
                    if ( !CtrlAbil ) {
                      continue;
                    }
                    RepAbil = "N";
                    FaseAbil = "N";
                  } else
                    continue;
                }
                // The report row links upward through CodPratica + CodFase and downward through
                // CodPratica + PReport, which the dtRepVis rows use as their parent key.
                dtReport.Rows.Add( new object[] {
                objReport.PReport, objReport.Tipo, objReport.Nome, objReport.Descrizione, _variazione.DecodeStati( "R", Convert.ToInt32( objReport.Stato ) ), System.Convert.ToInt32( objReport.Stato ), ( objReport.Tipologia == "P" ? "P - Processo" : "E - Editing" ), objReport.FlagManuale, objReport.NumBudget, objReport.Versione, objReport.Progressivo,
                objReport.CodPratica + objFasi.CodFase, objReport.CodPratica + objReport.PReport.ToString(),RepAbil } );



                //Aggiungo la tabella nested figlia del report da trackare
                int r = 0;
                // nearestId becomes the parent key only on the last linked report. With three
                // linked reports only the third, if enabled, carries it in HiddenPrtPReport2, and
                // the earlier ones get an empty string.
                string nearestId = "";
                foreach ( DictionaryEntry objEntry in objReport.ReportCollegati ) {
                  r++;
                  if ( r == objReport.ReportCollegati.Count )
                    nearestId = objReport.CodPratica + objReport.PReport.ToString();
                  DORSARIOPraticaReport objReportCol = (DORSARIOPraticaReport)objEntry.Value;
                  // Linked reports without ReportAbil get no dtRepVis row but still count toward
                  // r.
                  if ( objReportCol.ReportAbil ) {
                    dtRepVis.Rows.Add( new object[] { objReportCol.PReport, objReportCol.Tipo, objReportCol.Nome, _variazione.DecodeStati( "R", Convert.ToInt32( objReportCol.Stato ) ), System.Convert.ToInt32( objReportCol.Stato ), "V - Visualizzazione", objReportCol.Descrizione, objReportCol.FlagManuale, objReportCol.NumBudget, objReportCol.Versione, objReportCol.Progressivo, objReport.CodPratica + objReport.PReport.ToString(), nearestId } );
                  }
                  objReportCol = null;
                }
              }
              objReport = null;
            }
            // Real phases use CodPratica + CodFase as their key, the value the report rows above
            // carry in HiddenPrtFase.
            dtFasi.Rows.Add( new object[] { objFasi.CodFase, objFasi.Descrizione, _variazione.DecodeStati( "F", Convert.ToInt32( objFasi.Stato ) ), System.Convert.ToInt32( objFasi.Stato ), objFasi.CodPratica, objFasi.CodPratica + objFasi.CodFase, FaseAbil, FaseSociata } );
            objFasi = null;
          }
          objPratica = null;
          objRow.Clear();
          objRow = null;
        }

        // Callers read the tables by position, so this order is fixed: list, empty, phases,
        // reports and parameters, linked reports, empty.
        retAray.Add( dtPratiche );
        retAray.Add( dtRepPar );
        retAray.Add( dtFasi );
        retAray.Add( dtReport );
        retAray.Add( dtRepVis );
        retAray.Add( dtNulla );
        return retAray;
      } catch ( Exception ex ) {
        _variazione._WriteLog( new DORSARIOLogger.DORSARIODiaMessage(
          DORSARIOLogger.DORSARIOMessageType.Error, "Creazione Data Tables Pratiche",
          0, 1, UserAbil, ex, "Errore imprevisto in creazione DT Pratiche: " + ex.Message ), (int)DORSARIOLogger.DORSARIODiaMessageSegment.Header
          );
        throw ex;
      }

    }

    /// <summary>
    /// Replaces the current user's notes on one practice and returns the other users' notes, all
    /// inside one serializable transaction that is committed on success and rolled back on any
    /// exception. note holds entries joined by the first character of cBufferSepRow, each
    /// "DATA:ORA:text"; an empty note deletes the user's notes.
    /// </summary>
    public string aggiornaNote( string codPrt, string note ) {
      string sRet = "";
      try {
        string noteXml = "";
        string strNote = "";
        string strSql = "SELECT NOTE FROM VWAPRT WHERE BANCA = @BANCA AND COD_PRATICA = @CODPRT";
        // Set before the transaction begins and reset in finally, whatever the outcome.
        _variazione._mConnectDB.ForceSameConnection = true;
        _variazione._mConnectDB.BeginTransaction( IsolationLevel.Serializable );
        IDataReader myReader = _variazione._mConnectDB.GetDataReader( strSql, new SqlParameter( "@BANCA", mBanca ), new SqlParameter( "@CODPRT", codPrt ) );
        // A missing practice or a NULL NOTE leaves noteXml empty; when the practice is missing,
        // the later UPDATE matches no row.
        if ( myReader.Read() && !myReader.IsDBNull( myReader.GetOrdinal( "NOTE" ) ) )
          noteXml = myReader.GetString( myReader.GetOrdinal( "NOTE" ) );
        myReader.Close();
        myReader.Dispose();
        myReader = null;
        bool trovato = false;
        XmlDocument xDoc = new XmlDocument();
        xDoc.XmlResolver = null;
        if ( noteXml.Trim() != "" ) {
          xDoc.LoadXml( noteXml.Trim() );
          //lo vado a sverginare,poi lo ricostruisco
          foreach ( XmlNode objNode in xDoc.DocumentElement.ChildNodes ) {
            // trovato turns true as soon as the stored XML has any child node, whoever owns it.
            trovato = true;
            // Emptying in place keeps ChildNodes unchanged during the foreach, since removing the
            // node would alter the live list being enumerated. Other users' notes are copied to
            // the return value as "DATA:ORA:text".
            if ( objNode.Attributes[ "UID" ].Value == UserAbil )
              objNode.RemoveAll();
            else {
              if ( sRet != "" ) sRet += DORSARIOBufferVar.cBufferSepRow;
              sRet = sRet + objNode.Attributes[ "DATA" ].Value + ":" + objNode.Attributes[ "ORA" ].Value + ":" + objNode.InnerText;
            }
          }
        }
        // With no existing children, a fresh NOTE document holds only this user's entries.
        // Example: "D:H:ciao" gives a NOTA element with DATA D, ORA H and text ciao; an entry
        // without ':' throws and rolls back.
        if ( !trovato && note.Trim() != "" ) {
          //NON ESISTE NESSUN XML, bisogna crearlo e mettere il valore delle note
          string[] nXml = note.Split( DORSARIOBufferVar.cBufferSepRow.ToCharArray()[ 0 ] );
          strNote = "<NOTE>";
          foreach ( string xStr in nXml ) {
            strNote += "<NOTA UID='" + SecurityElement.Escape( UserAbil ) + "' DATA='" + SecurityElement.Escape( xStr.Split( ':' )[ 0 ] ) + "' ORA='" + SecurityElement.Escape( xStr.Split( ':' )[ 1 ] ) + "'>";
            string tmp = xStr.Replace( xStr.Split( ':' )[ 0 ] + ":" + xStr.Split( ':' )[ 1 ] + ":", "" );
            strNote += SecurityElement.Escape( tmp ) + "</NOTA>";
          }
          strNote += "</NOTE>";

        } else if ( note.Trim() != "" ) {
          // Reaching here means the stored root had children, so its serialized form ends in an
          // explicit closing tag. Each new element is inserted just before it, after the old ones,
          // which needs the root to be named NOTE.
          strNote = xDoc.InnerXml;
          string[] nXml;
          nXml = note.Split( DORSARIOBufferVar.cBufferSepRow.ToCharArray()[ 0 ] );
          foreach ( string xStr in nXml ) {
            string data = xStr.Split( ':' )[ 0 ];
            string ora = xStr.Split( ':' )[ 1 ];
            string tmp = xStr.Replace( xStr.Split( ':' )[ 0 ] + ":" + xStr.Split( ':' )[ 1 ] + ":", "" );
            strNote = strNote.Insert( strNote.IndexOf( "</NOTE>" ), "<NOTA UID='" + SecurityElement.Escape( UserAbil ) + "' DATA='" + SecurityElement.Escape( data ) + "' ORA='" + SecurityElement.Escape( ora ) + "'>" + SecurityElement.Escape( tmp ) + "</NOTA>" );
          }
        } else
          strNote = xDoc.InnerXml;
        xDoc = null;

        // With an empty note, strNote is the stored XML with this user's elements emptied, or an
        // empty string if nothing was stored.
        if ( strNote != "" ) {
          // Drops the NOTA elements emptied by RemoveAll when they serialize with a separate end
          // tag.
          strNote = strNote.Replace( "<NOTA></NOTA>", "" );
        }

        strSql = "UPDATE VWAPRT SET NOTE = @NOTE WHERE BANCA = @BANCA AND COD_PRATICA = @CODPRT";
        // An empty strNote is stored as an empty string, not as NULL.
        _variazione._mConnectDB.ExecuteSql( strSql, new SqlParameter( "@NOTE", strNote ), new SqlParameter( "@BANCA", mBanca ), new SqlParameter( "@CODPRT", codPrt ) );
        _variazione._mConnectDB.Commit();
      } catch ( Exception ex ) {
        _variazione._mConnectDB.Rollback();
        _variazione._WriteLog( new DORSARIOLogger.DORSARIODiaMessage(
          DORSARIOLogger.DORSARIOMessageType.Error, "Aggiornamento Note Pratica " + codPrt,
          0, 1, UserAbil, ex, "Errore imprevisto in aggiornamento Note Pratica: " + ex.Message ), (int)DORSARIOLogger.DORSARIODiaMessageSegment.Header
          );
        throw ex;
      }finally {
        _variazione._mConnectDB.ForceSameConnection = false;
      }
      // Reached only after the commit; other users' notes are returned in stored order.
      return sRet;
    }

    /// <summary>
    /// Each spec in pFields is "field;condition;fieldValue;code;replace;global" and needs all six
    /// parts. For every record group in RecordPratche, every spec is tested on every stored row;
    /// the "replace=value" pieces are ordered by code and then row and joined with ';', giving one
    /// string per record, with duplicates across records dropped.
    /// </summary>
    public List<string> GetFormattedFields( params string[] pFields ) {
      List<string> ret = new List<string>();
      foreach ( DictionaryEntry entryReportParams in this.RecordPratche ) {
        // indice counts the group's rows; it is the second sort key and, after the loop, the row
        // number given to placeholder entries.
        int indice = 0;
        string retString = "";
        List<string> retPos = new List<string>();
        List<string> fieldsAdded = new List<string>();
        List<string> fieldsWorked = new List<string>();
        List<string> fieldsWorkedWithCondition = new List<string>();
        foreach ( object[] readObject in ( (DORSARIOVariazione.TrkPrtFaseReportParam)entryReportParams.Value ).ReadObject ) {
          DORSARIOVariazione.TrkPrtFaseReportParam buffer = new DORSARIOVariazione.TrkPrtFaseReportParam();
          buffer.Buffer = readObject;
          string val = "";
          for ( int pos = 0; pos < pFields.Length; pos++ ) {
            string[] subFields = pFields[ pos ].Split( ';' );
            string field = subFields[ 0 ];
            string condition = subFields[ 1 ];
            string fieldValue = subFields[ 2 ];
            string code = subFields[ 3 ];
            string replace = subFields[ 4 ];
            string global = subFields[ 5 ];

            val = buffer.GetFieldValueByName( field ).ToString();
            bool worked = false;
            // "!a,b" passes when the value is not in the list, "=a,b" when it is, and anything
            // else always passes. Wrapping in commas matches whole items only: "=1,3" checks
            // ",1,3," for ",3," and passes for value 3 but fails for 13.
            if ( condition.StartsWith( "!" ) ) {
              condition = "," + condition.Substring( 1 ) + ",";
              worked = condition.IndexOf( "," + val + "," ) < 0;
            } else if ( condition.StartsWith( "=" ) ) {
              condition = "," + condition.Substring( 1 ) + ",";
              worked = condition.IndexOf( "," + val + "," ) >= 0;
            } else
              worked = true;
            if ( worked ) {
              string lookupVal = "";
              //in fieldvalue ho @ x fare una query oppure dico il campo x sostituire return string
              if ( fieldValue.StartsWith( "@" ) ) {
                string query = fieldValue.Substring( 1 );
                //vedo di sostituire un eventuale stringa
                if ( fieldValue.IndexOf( "{" + field + "}" ) >= 0 ) {
                  query = query.Replace( "{" + field + "}", val.Replace( "'", "''" ) );
                  //creo reader
                  IDataReader rIn = _variazione._mConnectDB.GetDataReader( query );
                  while ( rIn.Read() ) {
                    string rInString = "";
                    for ( int i = 0; i < rIn.FieldCount; i++ ) {
                      if ( rInString.Length > 0 ) rInString += ";";
                      rInString += rIn[ i ].ToString();
                    }
                    if ( lookupVal.Length > 0 ) lookupVal += "|";
                    lookupVal += rInString;
                  }
                  rIn.Close();
                  rIn.Dispose();
                  rIn = null;
                }
              } else {
                lookupVal = buffer.GetFieldValueByName( fieldValue ).ToString();
              }
              if ( lookupVal.Length > 0 ) {
                // The code is left-padded to 16 characters so that string sorting follows the
                // number, then the row. Example: code 5, row 0, replace X and value abc give
                // "0000000000000005;0000000000000000;X=abc". Duplicates are checked without the
                // row, so the same code, replace and value from a later row are ignored.
                string layoutPos = code.PadLeft( 16, '0' ) + ";" + replace + "=" + lookupVal;
                string layoutPosFull = code.PadLeft( 16, '0' ) + ";" + indice.ToString().PadLeft( 16, '0' ) + ";" + replace + "=" + lookupVal;
                if ( !fieldsAdded.Contains( layoutPos ) ) {
                  retPos.Add( layoutPosFull );
                  fieldsAdded.Add( layoutPos );
                  // A non-global spec that produces a value leaves the pending list;
                  // Convert.ToBoolean needs "true" or "false" text here and throws otherwise.
                  if ( !Convert.ToBoolean( global ) ) fieldsWorkedWithCondition.Remove( pFields[ pos ] );
                  if ( !fieldsWorked.Contains( pFields[ pos ] ) ) fieldsWorked.Add( pFields[ pos ] );
                }
              }
            } else {
              // A non-global spec whose condition fails becomes pending unless it has already
              // produced a value.
              if ( !Convert.ToBoolean( global ) && !fieldsWorked.Contains( pFields[ pos ] ) && !fieldsWorkedWithCondition.Contains( pFields[ pos ] ) )
                fieldsWorkedWithCondition.Add( pFields[ pos ] );
            }
          }
          indice++;
        }
        //alla fine se ho array fields non elaborati lo metto come ultimo
        if ( fieldsWorkedWithCondition.Count == 0 && fieldsWorked.Count < pFields.Length ) {
          foreach ( string workString in pFields ) {
            if ( fieldsWorked.Contains( workString ) ) {
              continue;
            }
            string[] subFields = workString.Split( ';' );
            string code = subFields[ 3 ];
            string replace = subFields[ 4 ];
            string layoutPosFull = code.PadLeft( 16, '0' ) + ";" + indice.ToString().PadLeft( 16, '0' ) + ";" + replace + "=";
            retPos.Add( layoutPosFull );
          }
        } else if ( fieldsWorkedWithCondition.Count > 0 )
          retPos.RemoveAll( _PredicateRemoveAll );
        retPos.Sort();
        foreach ( string retVal in retPos ) {
          // Only the third part, "replace=value", is kept, with any ';' of the value. Entries are
          // joined with ';', and the leading ';' is cut before adding.
          retString += ";" + retVal.Split( new char[] { ';' }, 3 )[ 2 ];
        }
        if ( retString.Length > 0 )
          if ( !ret.Contains( retString.Substring( 1 ) ) )
            ret.Add( retString.Substring( 1 ) );
      }
      return ret;
    }
    /// <summary>
    /// Matches every string, so RemoveAll empties the list.
    /// </summary>
    private static bool _PredicateRemoveAll( string s ) {
      return true;
    }

    /// <summary>
    /// Metodo che legge il filtro di abiitlazione e popola la bulk
    /// </summary>
    /// <param name="pBulk"></param>
    /// <param name="pBanca"></param>
    /// <param name="pFiltro"></param>
    private void _BulkFilter( DORSARIODataManager.DORSARIOBulkCopy pBulk, int pBanca, DORSARIOVariazione.TrkParametriFiltro pFiltro ) {
      // Turns one filter into work-table rows: ValoreFiltro is split on ',' and each piece is
      // evaluated separately by GetUserParamPermission, and every key of every returned structure
      // becomes one row.
      DORSARIOPermission.DORSARIOWebPermission objPerm = null;
      if ( V12CommonHelper._IsV12Context )
        objPerm = V12CommonHelper.WebPermissionFactory( _variazione.V12BaseHelper, null );
      else
        objPerm = new DORSARIOPermission.DORSARIOWebPermission( _variazione._mPropertyBag );
      // An empty UserAbil passes false as the last permission argument.
      bool ctrlAbil = UserAbil != "";
      string[] PuntiDiVista = pFiltro.ValoreFiltro.Split( ',' );

      //Per ogni punto di vista devo formare i dati di abilitazione
      for ( int i = 0; i < PuntiDiVista.Length; i++ ) {
        ArrayList Abilitazioni = objPerm.GetUserParamPermission(
          UserAbil, _variazione._mPropertyBag[ _variazione._mPropertyBag.INSTALLAZIONE ].ToString(), pBanca.ToString(),
          pFiltro.TipoEntita, pFiltro.Parametro, pFiltro.PuntoDiVista,
          PuntiDiVista[ i ], Convert.ToInt32( pFiltro.Livello ), ctrlAbil );
        foreach ( DORSARIOStructManager.DORSARIOStrutture objAb in Abilitazioni ) {
          foreach ( DictionaryEntry objAbVal in objAb.Elementi ) {
            // Values are in the order PARAMETRO, TIPO_ENTITA, PUNTO_DI_VISTA, COD_ENTITA,
            // VAL_PARAMETRO, the same order the copy INSERT in _LoadTableParam selects from this
            // table.
            pBulk.AddRow( pBulk.NewRow( new object[]{
                pFiltro.Parametro,
                pFiltro.TipoEntita,
                pFiltro.PuntoDiVista,
                pFiltro.CodEntita,
                objAbVal.Key.ToString()
              } ) );
          }
        }
      }
      objPerm.Dispose();
    }
    /// <summary>
    /// ritorna il nome della tabella di work dove ho inserito i dati necessari per gli abilitati
    /// e quella per i filtri
    /// </summary>
    /// <returns></returns>
    private string _LoadTableParam( int pBanca, DORSARIOVariazione.TrkFiltriPratiche pFiltri ) {
      // Builds up to two temporary work tables, one for ParametriAbilitazioni and one for
      // ParametriFiltro, each only when its list has entries. The result joins both names with
      // cSepCol, and an empty name stands for a table not created: with only permissions given,
      // the second part is empty.
      DORSARIODataManager.DORSARIOBulkCopy objBulk = null;
      string UIDFilter = "";
      string tmpNameAb = "";
      string tmpName = "";

      if ( pFiltri.ParametriAbilitazioni != null && pFiltri.ParametriAbilitazioni.Count > 0 ) {
        // creo sicuramente la tabella di work x le abilitazioni degli utenti
        tmpNameAb = _variazione._mConnectDB.TableTemporaryNameDefString( DORSARIOVariazione.TrkFiltriPratiche.FilterParamAbilTableName );
        string strSqlTable = DORSARIOVariazione.TrkFiltriPratiche.GetFilterParamTableDef( tmpNameAb, _variazione._mConnectDB );
        _variazione._mConnectDB.ExecuteSql( strSqlTable );

        objBulk = new DORSARIODataManager.DORSARIOBulkCopy( _variazione._mConnectDB, tmpNameAb, DORSARIOVariazione.TrkFiltriPratiche.BatchSize, _variazione._mConnectDB.ForceSameConnection );
        // x evitare di tirare fuori ogni volta lo stesso filtro (caso di punti di vista/livello i questo caso) mi creo un pre buffer, cosi la valutazione del set di abilitazioni la faccio solo una volta per combinazione prametro/tabentità/puntodivista/filtro/livello
        Dictionary<String, String> prebufferProfili = new Dictionary<string, string>();
        // devo caricare il filtro 
        foreach ( DORSARIOVariazione.TrkParametriFiltro pFiltro in pFiltri.ParametriAbilitazioni ) {

          // The key leaves out Parametro and CodEntita, so filters that differ only there share
          // one evaluation. The later filter gets a copy of the earlier rows with only PARAMETRO
          // replaced, keeping the earlier COD_ENTITA.
          string codKey = _variazione._mPropertyBag[ _variazione._mPropertyBag.INSTALLAZIONE ].ToString() + "§" +
                        pBanca.ToString() + "§" + pFiltro.TipoEntita + "§" + pFiltro.PuntoDiVista + "§" + pFiltro.ValoreFiltro + "§" + pFiltro.Livello;
          if ( prebufferProfili.ContainsKey( codKey ) ) {
            // ho gia caricato una valutazione simile, faccio un insert nella tabella degli abilitati per coprire il valore dell'abilitazione corrente
            objBulk.Flush();
            _variazione._mConnectDB.ExecuteSql( "INSERT INTO " + tmpNameAb + " SELECT @PARAMETRO as PARAMETRO, TIPO_ENTITA, PUNTO_DI_VISTA, COD_ENTITA, VAL_PARAMETRO FROM " + tmpNameAb + " WHERE PARAMETRO=@PARAMETRO_ORIG",
              new SqlParameter( "@PARAMETRO", pFiltro.Parametro ), new SqlParameter( "@PARAMETRO_ORIG", prebufferProfili[ codKey ] ) );
          } else {
            _BulkFilter( objBulk, pBanca, pFiltro );
            prebufferProfili.Add( codKey, pFiltro.Parametro );
          }
        }
        objBulk.Flush();
        objBulk.Close();
        objBulk.Dispose();
        objBulk = null;
      }
      if ( pFiltri.ParametriFiltro != null && pFiltri.ParametriFiltro.Count > 0 ) {
        // creo sicuramente la tabella di work x i filtri
        tmpName = _variazione._mConnectDB.TableTemporaryNameDefString( DORSARIOVariazione.TrkFiltriPratiche.FilterParamTableName );
        string strSqlTable = DORSARIOVariazione.TrkFiltriPratiche.GetFilterParamTableDef( tmpName, _variazione._mConnectDB );
        _variazione._mConnectDB.ExecuteSql( strSqlTable );

        objBulk = new DORSARIODataManager.DORSARIOBulkCopy( _variazione._mConnectDB, tmpName, DORSARIOVariazione.TrkFiltriPratiche.BatchSize, _variazione._mConnectDB.ForceSameConnection );
        // devo caricare il filtro 
        // x evitare di tirare fuori ogni volta lo stesso filtro (caso di punti di vista/livello i questo caso) mi creo un pre buffer, cosi la valutazione del set di abilitazioni la faccio solo una volta per combinazione prametro/tabentità/puntodivista/filtro/livello
        Dictionary<String, String> prebufferProfili = new Dictionary<string, string>();
        foreach ( DORSARIOVariazione.TrkParametriFiltro pFiltro in pFiltri.ParametriFiltro ) {
          // Same reuse scheme as for the permission table, applied to the filter table.
          UIDFilter = _variazione._mPropertyBag[ _variazione._mPropertyBag.INSTALLAZIONE ].ToString() + "§" +
                        pBanca.ToString() + "§" + pFiltro.TipoEntita + "§" + pFiltro.PuntoDiVista + "§" + pFiltro.ValoreFiltro + "§" + pFiltro.Livello;
          if ( prebufferProfili.ContainsKey( UIDFilter ) ) {
            // ho gia caricato una valutazione simile, faccio un insert nella tabella degli abilitati per coprire il valore dell'abilitazione corrente
            objBulk.Flush();
            _variazione._mConnectDB.ExecuteSql( "INSERT INTO " + tmpName + " SELECT @PARAMETRO as PARAMETRO, TIPO_ENTITA, PUNTO_DI_VISTA, COD_ENTITA, VAL_PARAMETRO FROM " + tmpName + " WHERE PARAMETRO=@PARAMETRO_ORIG",
              new SqlParameter( "@PARAMETRO", pFiltro.Parametro ), new SqlParameter( "@PARAMETRO_ORIG", prebufferProfili[ UIDFilter ] ) );
          } else {
            _BulkFilter( objBulk, pBanca, pFiltro );
            prebufferProfili.Add( UIDFilter, pFiltro.Parametro );
          }
        }
        objBulk.Flush();
        objBulk.Close();
        objBulk.Dispose();
        objBulk = null;
      }
      return tmpNameAb + DORSARIOVariazione.cSepCol + tmpName;
    }
    /// <summary>
    /// Runs the filter query against the work tables and groups its rows into RecordPratche. The
    /// work tables are created, filled and read while ForceSameConnection is set, then dropped
    /// afterwards with errors ignored.
    /// </summary>
    private void _Load( int pBanca, DORSARIOVariazione.TrkFiltriPratiche pFiltri ) {

      DateTime myStart1 = DateTime.Now;
      _variazione._mConnectDB.ForceSameConnection = true;
      string myTblPar = "";
      // With neither list filled, myTblPar stays empty and splits into one element, so the load is
      // skipped with an informational log; RecordPratche stays empty and the total stays -1.
      if ( ( pFiltri.ParametriAbilitazioni != null && pFiltri.ParametriAbilitazioni.Count > 0 ) ||
        ( pFiltri.ParametriFiltro != null && pFiltri.ParametriFiltro.Count > 0 ) )
        myTblPar = _LoadTableParam( pBanca, pFiltri );
      string[] parameters = myTblPar.Split( DORSARIOVariazione.cSepCol.ToCharArray()[ 0 ] );
      if ( parameters.Length < 2 ) {
        _variazione._WriteLog( new DORSARIOLogger.DORSARIODiaMessage(
          DORSARIOLogger.DORSARIOMessageType.Information, "Load Pratiche",
          1, UserAbil, DateTime.Now.Subtract( myStart1 ).TotalMilliseconds, "Utente non abilitato", null ), (int)DORSARIOLogger.DORSARIODiaMessageSegment.Header
          );
      } else {
        //creo le twb dei parametri/filtri per il cliente
        string tmpIntoParamAbil = _variazione._mConnectDB.TableTemporaryNameDefString( DORSARIOVariazione.TrkFiltriPratiche.IntoParamAbilTableName );
        string tmpIntoParam = _variazione._mConnectDB.TableTemporaryNameDefString( DORSARIOVariazione.TrkFiltriPratiche.IntoParamTableName );
        // Both branches give the same nine column names, so the result shape does not depend on
        // the sub-practice module; without it, those columns hold empty strings or zero.
        string sqlForSottoPratica = _variazione.ModuleSottoPraticaActive() ? ", P.TIPOLOGIA_PRATICA,P.DATA_ESPORTAZIONE_PRATICA,P.UID_ESPORTAZIONE_PRATICA, P.SOTTOPRATICA,P.STATO_SOTTOPRATICA,P.DATA_ATTIVAZIONE_SOTTOPRATICA,P.DATA_ESPORTAZIONE_SOTTOPRATICA,P.UID_ATTIVAZIONE_SOTTOPRATICA,P.UID_ESPORTAZIONE_SOTTOPRATICA " : ", '' AS TIPOLOGIA_PRATICA,'' AS DATA_ESPORTAZIONE_PRATICA, '' AS UID_ESPORTAZIONE_PRATICA, 0 AS SOTTOPRATICA, '0' AS STATO_SOTTOPRATICA, '' AS DATA_ATTIVAZIONE_SOTTOPRATICA, '' AS DATA_ESPORTAZIONE_SOTTOPRATICA, '' AS UID_ATTIVAZIONE_SOTTOPRATICA, '' AS UID_ESPORTAZIONE_SOTTOPRATICA ";
        IDataReader myReader = null;
        // The unlimited SQLFiltro overload is used only when both limits are -1.
        if ( _maxPrtForDatails == -1 && _extractOnlyTop == -1 )
          myReader = _variazione._mConnectDB.GetDataReader( pFiltri.SQLFiltro( tmpIntoParamAbil, parameters[ 0 ], tmpIntoParam, parameters[ 1 ], pBanca ).Replace( "§SQLFORSOTTOPRATICA§", sqlForSottoPratica ) );
        else
          myReader = _variazione._mConnectDB.GetDataReader( pFiltri.SQLFiltro( tmpIntoParamAbil, parameters[ 0 ], tmpIntoParam, parameters[ 1 ], pBanca, _maxPrtForDatails, _extractOnlyTop ).Replace( "§SQLFORSOTTOPRATICA§", sqlForSottoPratica ) );

        _variazione._mConnectDB.ForceSameConnection = false;

        string CodPratica = "";
        string OrderBy = "";
        DORSARIOVariazione.TrkPrtFaseReportParam ObjPratica = new DORSARIOVariazione.TrkPrtFaseReportParam();
        DORSARIOVariazione.TrkPrtFaseReportParam TrkPratica = new DORSARIOVariazione.TrkPrtFaseReportParam();
        int indicePratica = 0;

        while ( myReader.Read() ) {
          // Rows are grouped by consecutive CodPratica, so the query must return each practice's
          // rows together. The previous group is stored before CodPratica and OrderBy move to the
          // new row, so its key uses its own code and relevance.
          myReader.GetValues( ObjPratica.Buffer = new object[ myReader.FieldCount ] );
          //Prima struttura record pratica => _RecordPratche [Pratica/Fasi] per grid grezza
          if ( CodPratica != "" && ObjPratica.CodPratica != CodPratica ) {
            //faccio anche l'order by qui
            RecordPratche[ OrderBy + DORSARIOVariazione.cSepCol + pBanca.ToString() + DORSARIOVariazione.cSepCol + CodPratica ] = TrkPratica;
            TrkPratica.ReadObject = new ArrayList();
            indicePratica += 1;
          }
          //OrderBy
          CodPratica = ObjPratica.CodPratica;
          // This key part sorts higher Rilevanza first in an ascending list: Rilevanza 120 gives
          // 9999999879 and Rilevanza 5 gives 9999999994. The full key then adds bank and code, so
          // ties fall back to code order.
          OrderBy = ( 9999999999 - Convert.ToInt32( ObjPratica.Rilevanza ) ).ToString().PadLeft( 10, '0' );
          myReader.GetValues( TrkPratica.Buffer = new object[ myReader.FieldCount ] );
        }
        //Salvo l'ultima pratica letta
        if ( TrkPratica.ReadObject != null && TrkPratica.ReadObject.Count > 0 ) {
          RecordPratche[ OrderBy + DORSARIOVariazione.cSepCol + pBanca.ToString() + DORSARIOVariazione.cSepCol + CodPratica ] = TrkPratica;
        }
        _totPratiche = RecordPratche.Count;
        // An optional second result set carrying NUMPRT_TOT overrides the grouped count.
        if ( myReader.NextResult() ) {
          if ( myReader.Read() )
            this._totPratiche = Convert.ToDouble( myReader[ "NUMPRT_TOT" ].ToString() );
        }
        myReader.Close();
        myReader.Dispose();
        myReader = null;

        // cancello le eventuali tabelle
        try {
          // Empty names, standing for tables not created, are skipped; a failing DROP silently
          // stops the remaining drops.
          for ( int i = 0; i < parameters.Length; i++ )
            if ( parameters[ i ].Trim() != "" )
              _variazione._mConnectDB.ExecuteSql( "DROP TABLE " + parameters[ i ] );
        } catch { }
        _variazione._WriteLog( new DORSARIOLogger.DORSARIODiaMessage(
          DORSARIOLogger.DORSARIOMessageType.Debug, "Load Pratiche",
          1, UserAbil, DateTime.Now.Subtract( myStart1 ).TotalMilliseconds, "Caricamento pratiche numero: " + Pratiche.Count.ToString(), null ), (int)DORSARIOLogger.DORSARIODiaMessageSegment.Debugging
          );
      }
    }

    /// <summary>
    /// carica le pratiche previste per la pagina che sto visualizzando
    /// </summary>
    /// <param name="pFrom"></param>
    /// <param name="pFor"></param>
    public void LoadFromFor( int pFrom, int pFor ) {
      // Replaces the current page with up to pFor records starting at index pFrom of
      // RecordPratche, in its sorted order. Example: pFrom 20 and pFor 10 with 25 records load
      // indexes 20 to 24; invalid practices are then dropped, so the page can be shorter.
      Pratiche = new SortedList();
      PraticheOrderBy = new SortedList();
      for ( int counter = 0, i = pFrom; counter < pFor; i++ ) {
        if ( pFrom + counter >= this.RecordPratche.Count ) {
          break;
        }
        _LoadPratiche( (DORSARIOVariazione.TrkPrtFaseReportParam)RecordPratche.GetByIndex( i ) );
        counter++;
      }
      _RemovePrtNotValid();
    }
    /// <summary>
    /// Builds one DORSARIOPratica, with user and profile when UserAbil is set, and registers it in
    /// both lists. SortedList.Add throws on a code already loaded, such as a repeated index passed
    /// to LoadFrom. The PraticheOrderBy key has no bank part, unlike the RecordPratche key, and the
    /// returned list is always new and empty.
    /// </summary>
    ArrayList _LoadPratiche( DORSARIOVariazione.TrkPrtFaseReportParam pTrkPratica ) {
      DORSARIOPratica objPratica = null;
      if ( UserAbil != "" )
        objPratica = new DORSARIOPratica( _variazione, pTrkPratica, UserAbil, ProfileAbil );
      else
        objPratica = new DORSARIOPratica( _variazione, pTrkPratica );

      Pratiche.Add( objPratica.CodPratica, objPratica );
      PraticheOrderBy.Add( ( 9999999999 - Convert.ToInt32( objPratica.Rilevanza ) ).ToString().PadLeft( 10, '0' ) + DORSARIOVariazione.cSepCol + objPratica.CodPratica, objPratica.CodPratica );
      //restituisco la pratica x importarmi alrtri parametri
      return new ArrayList();
    }

    /// <summary>
    /// Keys are collected first and removed afterwards, because changing a SortedList while
    /// enumerating it throws.
    /// </summary>
    void _RemovePrtNotValid() {
      ArrayList aRemove = new ArrayList();      //devo vedere se ci sono eventuali pratiche da levare
      foreach ( DictionaryEntry objEntry in Pratiche )
        if ( !( (DORSARIOPratica)objEntry.Value ).PraticaValida )
          aRemove.Add( objEntry.Key.ToString() );
      foreach ( string objKey in aRemove ) {
        DORSARIOPratica objRemove = (DORSARIOPratica)Pratiche[ objKey ];
        RemovePratica( objRemove );
      }
    }

    /// <summary>
    /// The PraticheOrderBy key is rebuilt from Rilevanza and code the same way _LoadPratiche built
    /// it, so it matches only while Rilevanza is unchanged; SortedList.Remove ignores a missing
    /// key.
    /// </summary>
    public void RemovePratica( DORSARIOPratica pPratica ) {
      PraticheOrderBy.Remove( ( 9999999999 - Convert.ToInt32( pPratica.Rilevanza ) ).ToString().PadLeft( 10, '0' ) + DORSARIOVariazione.cSepCol + pPratica.CodPratica );
      this.Pratiche.Remove( pPratica.CodPratica );
    }

    /// <summary>
    /// Reads PARAMETRI_ELENCO at bank level, falling back to the system value and then to empty.
    /// Entries are separated by '|' and each needs at least "code;caption", with extra parts
    /// dropped. Example: "P1;Filiale|P2;Area" gives {1: "P1;Filiale", 2: "P2;Area"}, with int keys
    /// from 1 keeping the configured order.
    /// </summary>
    private SortedList _ElencoParametri() {
      //prelievo parametro che si vuole vedere in elenco
      SortedList myquery = new SortedList();
      int intParametri = 0;

      NorbeNix.WOption myOption = new NorbeNix.WOption( _variazione._mPropertyBag );
      string myOptionSys = myOption.GetOption( myOption.TIPO_SYSTEM, myOption.ENTITA_SYSTEM, myOption.OPTION_VARIAZIONI_BUDGET, "PARAMETRI_ELENCO", "" );
      string myOptionBanca = myOption.GetOption( myOption.TIPO_BANCA, mBanca, myOption.OPTION_VARIAZIONI_BUDGET, "PARAMETRI_ELENCO", myOptionSys );

      if ( myOptionBanca != "" ) {
        string[] split1 = myOptionBanca.Split( '|' );
        for ( int k = 0; k < split1.Length; k++ ) {
          string[] split2 = split1[ k ].Split( ';' );
          intParametri += 1;
          //ATTENZIONE aggiungo un hidden dentro la DT in uscita
          myquery.Add( intParametri, split2[ 0 ] + ";" + split2[ 1 ] );

        }
      }
      return myquery;
    }

    /// <summary>
    /// Creates the dtPratiche columns from COLONNE_ELENCO entries "TAG;Caption;S|N" and returns
    /// position mapped to tag, which CreaDtPratiche walks to fill each row. A flag other than S, or
    /// a tag in showOnlyTags, prefixes the caption with Hidden. Each caption is also stored in the
    /// static NomeColonna.Prt fields, overwritten on every call.
    /// </summary>
    SortedList _ImpostaColonnePratica( ref DataTable dtPratiche, SortedList myParametri, double pMaxPrtForDetails ) {
      #region "Imposto il showonlytag"
      //se maxPrtForDetails e Record pratiche count (totale pratiche) sono diversi vado a rendere invisibili i tag
      List<string> showOnlyTags = new List<string>();
      // When the detail limit is set and below the record count, every tag except COD_PRATICA and
      // DESCRIZIONE is hidden. Example: a limit of 50 with 200 records leaves only code and
      // description visible, while a limit of 500 hides nothing.
      if ( _maxPrtForDatails != -1 && this._maxPrtForDatails < this.RecordPratche.Count ) {
        showOnlyTags.Add( "PARAMETRI_ELENCO" );
        showOnlyTags.Add( "PERIODO_RIF" );
        showOnlyTags.Add( "STATO_PRATICA" );
        showOnlyTags.Add( "FASE" );
        showOnlyTags.Add( "TIPOLOGIA" );
        showOnlyTags.Add( "MODALITA" );
        showOnlyTags.Add( "UID_CREAZIONE" );
        showOnlyTags.Add( "DATA_CREAZIONE" );
        showOnlyTags.Add( "UID_AGGIORNAMENTO" );
        showOnlyTags.Add( "DATA_AGGIORNAMENTO" );
        showOnlyTags.Add( "UID_ESPORTAZIONE" );
        showOnlyTags.Add( "DATA_ESPORTAZIONE" );
        showOnlyTags.Add( "NUM_BUDGET" );
        showOnlyTags.Add( "RILEVANZA" );
        showOnlyTags.Add( "SOTTOPRATICA_DECO" );
        showOnlyTags.Add( "NOTE" );
        showOnlyTags.Add( "ITER" );
      }
      #endregion
      //prelevo l'elenco delle colonne x l'elenco delle pratiche
      SortedList posColonna = new SortedList();
      NorbeNix.WOption MyOption = new NorbeNix.WOption( _variazione._mPropertyBag );
      string MyOptionSys = MyOption.GetOption( MyOption.TIPO_SYSTEM, MyOption.ENTITA_SYSTEM, MyOption.OPTION_VARIAZIONI_BUDGET, "COLONNE_ELENCO",
                  "COD_PRATICA;Codice Pratica;S|" +
                  "PARAMETRI_ELENCO;PARAMETRI_ELENCO;S|" +
                  "PERIODO_RIF;Periodo;S|" +
                  "STATO_PRATICA;Stato;S|" +
                  "ITER;Iter;S|" +
                  "DESCRIZIONE;Desc.;S|" +
                  "FASE;Fase;N|" +
                  "TIPOLOGIA;Tipo Pratica;N|" +
                  "MODALITA;Modalita;N|" +
                  "UID_CREAZIONE;Ut.Creazione;N|" +
                  "DATA_CREAZIONE;Data Creazione;N|" +
                  "UID_AGGIORNAMENTO;Ut. Aggiornamento;N|" +
                  "DATA_AGGIORNAMENTO;Data Aggiornamento;N|" +
                  "UID_ESPORTAZIONE;Ut. Esportazione;N|" +
                  "DATA_ESPORTAZIONE;Data Esportazione;N|" +
                  "NUM_BUDGET;N. Budget Exp.;N|" +
                  "NOTE;Note;S|" +
                  "RILEVANZA;Rilevanza;N|" +
                  "SOTTOPRATICA_DECO;Sotto Pratica;S" );
      // SOTTOPRATICA is always appended last, so the list ends with the hidden column that
      // receives the colour key in CreaDtPratiche.
      MyOptionSys = MyOptionSys + ( MyOptionSys.EndsWith( "|" )  ? "" : "|" ) +  "SOTTOPRATICA;SottoPratica;N";

      // Convert.ToChar needs cSepRow and cSepCol to be one-character strings; the default above
      // and the appended entry are written with '|' and ';'.
      string[] split = MyOptionSys.Split( System.Convert.ToChar( DORSARIOVariazione.cSepRow ) );
      for ( int k = 0; k < split.Length; k++ ) {
        string[] split2 = split[ k ].Split( System.Convert.ToChar( DORSARIOVariazione.cSepCol ) );
        posColonna.Add( k, split2[ 0 ] );
        //ATTENZIONE aggiungo un hidden dentro la DT in uscita, add nuovo param a clsvar
        string colName = split2[ 1 ];
        if ( split2[ 2 ] != "S" )
          colName = "Hidden" + colName;
        else if ( showOnlyTags.Contains( split2[ 0 ] ) )
          colName = "Hidden" + colName;
        //load colonne datatable
        if ( split2[ 0 ] == "PARAMETRI_ELENCO" ) {
          // Parameter columns take their names from the caption part of each myParametri entry and
          // are hidden under the same rule as the PARAMETRI_ELENCO tag; colName is not used for
          // them.
          foreach ( DictionaryEntry objEntry in myParametri ) {
            //nella normale configurazione delle colonne, mi ricordo il parametro elenco ma lo nascondo alla vista dell'utente. mentre nel caso dello showOnlyTags  mi metto le colonne dei parametri tutte quante.
            if ( split2[ 2 ] != "S" || showOnlyTags.Contains( split2[ 0 ] ) )
              dtPratiche.Columns.Add( "Hidden" + objEntry.Value.ToString().Split( ';' )[ 1 ] );
            else
              dtPratiche.Columns.Add( objEntry.Value.ToString().Split( ';' )[ 1 ] );
          }
        } else
          dtPratiche.Columns.Add( colName );
        //Mi segno i nomi delle colonne
        switch ( split2[ 0 ] ) {
          case "COD_PRATICA":
            NomeColonna.Prt.CodicePratica = colName;
            break;
          case "PARAMETRI_ELENCO":
            break;
          case "PERIODO_RIF":
            NomeColonna.Prt.Periodo = colName;
            break;
          case "STATO_PRATICA":
            NomeColonna.Prt.Stato = colName;
            // STATO_PRATICA, ITER and NOTE add their fixed hidden companion columns right after
            // their own, matching the extra cells written in CreaDtPratiche.
            dtPratiche.Columns.Add( NomeColonna.Prt.StatoNum );
            break;
          case "ITER":
            NomeColonna.Prt.Iter = colName;
            dtPratiche.Columns.Add( NomeColonna.Prt.IterText );
            dtPratiche.Columns.Add( NomeColonna.Prt.IterAutorization );
            break;
          case "DESCRIZIONE":
            NomeColonna.Prt.Descrizione = colName;
            break;
          case "FASE":
            NomeColonna.Prt.Fase = colName;
            break;
          case "TIPOLOGIA":
            NomeColonna.Prt.TipoPratica = colName;
            break;
          case "MODALITA":
            NomeColonna.Prt.Modalita = colName;
            break;
          case "UID_CREAZIONE":
            NomeColonna.Prt.UtenteCre = colName;
            break;
          case "DATA_CREAZIONE":
            NomeColonna.Prt.DataCre = colName;
            break;
          case "UID_AGGIORNAMENTO":
            NomeColonna.Prt.UtenteAgg = colName;
            break;
          case "DATA_AGGIORNAMENTO":
            NomeColonna.Prt.DataAgg = colName;
            break;
          case "UID_ESPORTAZIONE":
            NomeColonna.Prt.UtenteEsp = colName;
            break;
          case "DATA_ESPORTAZIONE":
            NomeColonna.Prt.DataEsp = colName;
            break;
          case "NUM_BUDGET":
            NomeColonna.Prt.NumBudgetExp = colName;
            break;
          case "NOTE":
            NomeColonna.Prt.Note = colName;
            dtPratiche.Columns.Add( NomeColonna.Prt.NoteText );
            dtPratiche.Columns.Add( NomeColonna.Prt.NoteTextAltriUser );
            break;
          case "RILEVANZA":
            NomeColonna.Prt.Rilevanza = colName;
            break;
          case "SOTTOPRATICA":
            NomeColonna.Prt.SottoPratica = colName;
            break;
        }
      }
      return posColonna;
    }

    /// <summary>
    /// Adds each element as a column and returns the same DataTable; every element must be a
    /// string, or the foreach cast throws.
    /// </summary>
    private DataTable _AddColumns( DataTable dt, Object[] columns ) {
      foreach ( string obj in columns ) dt.Columns.Add( obj );
      return dt;
    }

    /// <summary>
    /// Restores state saved by GetPraticheLoadedV12 without querying or building anything;
    /// ProfileAbil stays empty and MonitorCTRL is not read.
    /// </summary>
    public DORSARIOPratiche( DORSARIOVariazione pVariazione, DORSARIOPraticheLoadedV12 PraticheLoaded ) {
      this.ColonnePratiche = PraticheLoaded.ColonnePratiche;
      this._totPratiche = PraticheLoaded.PraticheTotalCount;
      this.Pratiche = PraticheLoaded.Pratiche;
      this.PraticheOrderBy = PraticheLoaded.PraticheOrderBy;
      this.RecordPratche = PraticheLoaded.RecordPratche;
      this.mBanca = PraticheLoaded.Banca;
      this._extractOnlyTop = PraticheLoaded.ExtractOnlyTopPrt;
      this._maxPrtForDatails = PraticheLoaded.MaxPrtForDetails;
      this.UserAbil = PraticheLoaded.UserAbil;
      _variazione = pVariazione;
    }

    /// <summary>
    /// Packs the fields that the V12 constructor reads back, plus the caller's MonitorCTRL flag.
    /// </summary>
    public DORSARIOPraticheLoadedV12 GetPraticheLoadedV12( bool MonitorCTRL ) {
      return new DORSARIOPraticheLoadedV12 {
        Banca = this.mBanca,
        ColonnePratiche = this.ColonnePratiche,
        ExtractOnlyTopPrt = this.ExtractOnlyTopPrt,
        MaxPrtForDetails = this.MaxPrtForDetails,
        Pratiche = this.Pratiche,
        PraticheOrderBy = this.PraticheOrderBy,
        PraticheTotalCount = this.PraticheTotalCount,
        RecordPratche = this.RecordPratche,
        UserAbil = this.UserAbil,
        MonitorCTRL = MonitorCTRL
      };
    }

    /// <summary>
    /// Carica un blocco di pratiche specifico (usato da Monitor Controllo)
    /// </summary>
    /// <param name="pFrom"></param>
    public void LoadFrom( int[] pFrom ) {
      // Loads the records at the given indexes in array order, then drops invalid ones. The loop
      // stops at the first index not below RecordPratche.Count, so later indexes are skipped: {3,
      // 99, 4} with 50 records loads only index 3.
      Pratiche = new SortedList();
      PraticheOrderBy = new SortedList();
      foreach ( int iEntry in pFrom ) {
        if ( iEntry >= this.RecordPratche.Count ) {
          break;
        }
        _LoadPratiche( (DORSARIOVariazione.TrkPrtFaseReportParam)RecordPratche.GetByIndex( iEntry ) );
      }
      _RemovePrtNotValid();
    }
    //Classe che serve ai worker perchè non possono leggere le costanti
    public struct NomeColonna {
      /// <summary>
      /// Matches the dtFasi columns built in CreaDtPratiche, in name and order.
      /// </summary>
      public struct Fase {
        public const string CodiceFase = "Codice Fase";
        public const string Descrizione = "Descrizione";
        public const string Stato = "Stato";
        public const string StatoNum = "HiddenStatoNum";
        public const string KeyPrt = "HiddenPrt";
        public const string KeyPrtFase = "HiddenPrtFase";
        public const string FaseAbil = "HiddenFaseAbil";
        public const string FaseSp = "HiddenFaseSp";
      }

      /// <summary>
      /// The static fields are set by _ImpostaColonnePratica from the configured captions and are
      /// null until it runs; as statics they are shared by every instance, and the last call wins.
      /// The constants name the hidden companion columns it adds.
      /// </summary>
      public struct Prt {
        public static string CodicePratica;
        public static string Periodo;
        public static string Stato;
        public const string StatoNum = "HiddenStatoNum";
        public static string Iter;
        public const string IterText = "HiddenIterText";
        public const string IterAutorization = "HiddenIterAutorization";
        public static string Descrizione;
        public static string Fase;
        public static string TipoPratica;
        public static string Modalita;
        public static string UtenteCre;
        public static string DataCre;
        public static string UtenteAgg;
        public static string DataAgg;
        public static string UtenteEsp;
        public static string DataEsp;
        public static string NumBudgetExp;
        public static string Note;
        public const string NoteText = "HiddenNoteText";
        public const string NoteTextAltriUser = "HiddenNoteTextAltriUser";
        public static string Rilevanza;
        public static string SottoPratica;
      }

      /// <summary>
      /// Matches the dtRepVis columns in name and order, including the two parent-key columns.
      /// </summary>
      public struct RepVis {
        public const string PReport = "HiddenPReport";
        public const string Tipo = "HiddenTipo";
        public const string Nome = "HiddenNome";
        public const string Stato = "HiddenStato";
        public const string StatoNum = "HiddenStatoNum";
        public const string Tipologia = "HiddenTipologia";
        public const string Descrizione = "Descrizione";
        public const string Manuale = "HiddenManuale";
        public const string NumBudget = "HiddenNum Budget";
        public const string Versione = "HiddenVersione";
        public const string Progressivo = "HiddenProgressivo";
        public const string KeyPrtPReport = "HiddenPrtPReport";
        public const string KeyPrtPReport2 = "HiddenPrtPReport2";
      }

      /// <summary>
      /// Matches the dtReport columns in name and order; the suffixed names give the meaning a
      /// column has on parameter rows.
      /// </summary>
      public struct Rep_e_Par {
        public const string PReport = "HiddenPReport";
        public const string Tipo = "HiddenTipo";
        public const string Nome = "HiddenNome";
        public const string Descrizione_DescPar = "Descrizione";
        public const string Stato_ValPar = "Stato";
        public const string StatoNum = "HiddenStatoNum";
        public const string Tipologia_DescValPar = "Tipologia";
        public const string Manuale = "HiddenManuale";
        public const string NumBudget = "HiddenNum Budget";
        public const string Versione = "HiddenVersione";
        public const string Progressivo = "HiddenProgressivo";
        public const string KeyPrtFase = "HiddenPrtFase";
        public const string KeyPrtPReport = "HiddenPrtPReport";
        public const string ReportAbil = "HiddenReportAbil";
      }
    }
  }
}
