/*
 * Holds the filter data for practice extraction and turns it into a SQL script, and writes a
 * diagnostic report of the variation configuration. TrkParametriFiltro values are collected into a
 * TrkFiltriPratiche through AddParameter and AddParameterAbil. SQLFiltro then emits one filter
 * statement for the permission list and one per filter parameter, combines the resulting tables by
 * join or union, and passes the combined selection to TrkPrtFaseReportParam.SQLAllPrtFilter.
 * PrintAutoVarConfig reads the property bag and options and checks the client and variations
 * databases; with file navigation on, it writes locally and then uploads to the requested name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using DORSARIODataManager;
using NorbeNix;

using DORSARIO.WebBudget.Common;

namespace NorbeNix.DORSARIONetService01
{
    /// <summary>
    /// Classe di utilità per variazioni di budget.
    /// </summary>
    public partial class DORSARIOVariazione : IDisposable
    {
        #region Subclass

        /// <summary>
        /// Struttura contenente tutti i dati relativi ai filtri dei parametri da inserire nei filtri delle pratiche.
        /// </summary>
        public struct TrkParametriFiltro
        {
            #region Constructor

            #endregion

            #region Fields

            /// <summary>
            /// Backing fields are typed object although the setters only take strings, so every
            /// getter goes through _GetValue; a default-constructed value therefore reads "" on
            /// every property rather than null.
            /// </summary>
            private object _Parametro;
            private object _TipoEntita;
            private object _PuntoDiVista;
            private object _CodEntita;
            private object _Livello;
            private object _ValoreFiltro;

            #endregion

            #region Properties

            public String Parametro
            {
                get
                {
                    return _GetValue(_Parametro);
                }
                set
                {
                    _Parametro = value;
                }
            }

            public String TipoEntita
            {
                get
                {
                    return _GetValue(_TipoEntita);
                }
                set
                {
                    _TipoEntita = value;
                }
            }

            public String PuntoDiVista
            {
                get
                {
                    return _GetValue(_PuntoDiVista);
                }
                set
                {
                    _PuntoDiVista = value;
                }
            }

            public String CodEntita
            {
                get
                {
                    return _GetValue(_CodEntita);
                }
                set
                {
                    _CodEntita = value;
                }
            }

            public String Livello
            {
                get
                {
                    return _GetValue(_Livello);
                }
                set
                {
                    _Livello = value;
                }
            }

            public String ValoreFiltro
            {
                get
                {
                    return _GetValue(_ValoreFiltro);
                }
                set
                {
                    _ValoreFiltro = value;
                }
            }

            #endregion

            #region Private Method

            /// <summary>
            /// Returns "" for null or DBNull.Value and the value's ToString otherwise, so callers
            /// can compare properties against "" without null checks.
            /// </summary>
            private string _GetValue(object pObj)
            {
                if ((pObj == null) || (pObj == System.DBNull.Value))
                    return "";
                else
                    return pObj.ToString();
            }

            #endregion

            #region Public Method

            /// <summary>
            /// Assigns all six values through the setters and returns this; because
            /// TrkParametriFiltro is a struct the returned value is a copy, so the usual form is to
            /// call it on a fresh value and keep the result, as in new
            /// TrkParametriFiltro().SetFields(...).
            /// </summary>
            public TrkParametriFiltro SetFields(String pParametro, String pTipoEntita, String pPuntoDiVista, String pCodEntita, String pLivello, String pValoreFiltro)
            {
                this.Parametro = pParametro;
                this.TipoEntita = pTipoEntita;
                this.PuntoDiVista = pPuntoDiVista;
                this.CodEntita = pCodEntita;
                this.Livello = pLivello;
                this.ValoreFiltro = pValoreFiltro;

                return this;
            }

            #endregion
        }

        /// <summary>
        /// Struttura contenente tutti i dati relativi ai filtri da inserire nello script delle pratiche.
        /// </summary>
        public partial struct TrkFiltriPratiche
        {
            #region Constructor

            #endregion

            #region Fields

            #region Private Fields

            /// <summary>
            /// Scalar criteria are stored as object and read through _GetValue, so unset ones come
            /// back as ""; SQLFiltro relies on this when it compares Ndg with "" and ParamFiltroOR
            /// with "1".
            /// </summary>
            private object _CodPratica;
            private object _DescrizionePrt;
            private object _PeriodoRif;
            private object _Modalita;
            private object _DataCreazione;
            private object _UtenteCreazione;
            private object _DataAggiornamento;
            private object _UtenteAggiornamento;
            private object _DataEsportazione;
            private object _UtenteEsportazione;
            private object _StatoPratica;
            private object _Ndg;
            private object _Rilevanza;
            private object _StatoSottoPratica;
            private object _ParamFiltroOr;

            /// <summary>
            /// Lists of boxed TrkParametriFiltro values; both stay null until the first
            /// AddParameter or AddParameterAbil call, and SQLFiltro emits no filter tables when
            /// ParametriFiltro is null.
            /// </summary>
            private ArrayList _ParametriFiltro;
            private ArrayList _ParametriAbilitazioni;

            #endregion

            #endregion

            #region Properties

            #region Public Properties

            public String CodPratica
            {
                get
                {
                    return _GetValue(_CodPratica);
                }
                set
                {
                    _CodPratica = value;
                }
            }

            public String DescrizionePrt
            {
                get
                {
                    return _GetValue(_DescrizionePrt);
                }
                set
                {
                    _DescrizionePrt = value;
                }
            }

            public String PeriodoRif
            {
                get
                {
                    return _GetValue(_PeriodoRif);
                }
                set
                {
                    _PeriodoRif = value;
                }
            }

            public String Modalita
            {
                get
                {
                    return _GetValue(_Modalita);
                }
                set
                {
                    _Modalita = value;
                }
            }

            public String DataCreazione
            {
                get
                {
                    return _GetValue(_DataCreazione);
                }
                set
                {
                    _DataCreazione = value;
                }
            }

            public String UtenteCreazione
            {
                get
                {
                    return _GetValue(_UtenteCreazione);
                }
                set
                {
                    _UtenteCreazione = value;
                }
            }

            public String DataAggiornamento
            {
                get
                {
                    return _GetValue(_DataAggiornamento);
                }
                set
                {
                    _DataAggiornamento = value;
                }
            }

            public String UtenteAggiornamento
            {
                get
                {
                    return _GetValue(_UtenteAggiornamento);
                }
                set
                {
                    _UtenteAggiornamento = value;
                }
            }

            public String DataEsportazione
            {
                get
                {
                    return _GetValue(_DataEsportazione);
                }
                set
                {
                    _DataEsportazione = value;
                }
            }

            public String UtenteEsportazione
            {
                get
                {
                    return _GetValue(_UtenteEsportazione);
                }
                set
                {
                    _UtenteEsportazione = value;
                }
            }

            public String StatoPratica
            {
                get
                {
                    return _GetValue(_StatoPratica);
                }
                set
                {
                    _StatoPratica = value;
                }
            }

            public String Ndg
            {
                get
                {
                    return _GetValue(_Ndg);
                }
                set
                {
                    _Ndg = value;
                }
            }

            public ArrayList ParametriFiltro
            {
                get
                {
                    return _ParametriFiltro;
                }
                set
                {
                    _ParametriFiltro = value;
                }
            }

            public ArrayList ParametriAbilitazioni
            {
                get
                {
                    return _ParametriAbilitazioni;
                }
                set
                {
                    _ParametriAbilitazioni = value;
                }
            }

            public String Rilevanza
            {
                get
                {
                    return _GetValue(_Rilevanza);
                }
                set
                {
                    _Rilevanza = value;
                }
            }

            public String StatoSottoPratica
            {
                get
                {
                    return _GetValue(_StatoSottoPratica);
                }
                set
                {
                    _StatoSottoPratica = value;
                }
            }

            /// <summary>
            /// Only the exact value "1" selects OR mode in SQLFiltro; any other value, including
            /// "", gives AND mode.
            /// </summary>
            public string ParamFiltroOR
            {
                get
                {
                    return _GetValue(_ParamFiltroOr);
                }
                set
                {
                    _ParamFiltroOr = value;
                }
            }
            #endregion

            #endregion

            #region Private Method

            private string _GetValue(object pObj)
            {
                if ((pObj == null) || (pObj == System.DBNull.Value))
                    return "";
                else
                    return pObj.ToString();
            }

            #endregion

            #region Public Method

            /// <summary>
            /// Creates the list on first use; since TrkFiltriPratiche is a struct, the call must be
            /// made on a variable, because a call on a copy leaves the original unchanged. The
            /// parameter is boxed into the ArrayList, so later changes to the caller's value are
            /// not seen in the list.
            /// </summary>
            public void AddParameter(TrkParametriFiltro pParamFilter)
            {
                if (this.ParametriFiltro == null)
                    this.ParametriFiltro = new ArrayList();
                this.ParametriFiltro.Add(pParamFilter);
            }

            /// <summary>
            /// Same lazy creation as AddParameter, for the permission list that SQLFiltro turns
            /// into its first table.
            /// </summary>
            public void AddParameterAbil(TrkParametriFiltro pParamAbil)
            {
                if (this.ParametriAbilitazioni == null)
                    this.ParametriAbilitazioni = new ArrayList();
                this.ParametriAbilitazioni.Add(pParamAbil);
            }

            /// <summary>
            /// Builds a CREATE TABLE statement with five character columns, each declared with the
            /// connection's SQLServerCollate so that comparisons with other tables use one
            /// collation; pTableName is concatenated exactly as given.
            /// </summary>
            public static string GetFilterParamTableDef(string pTableName, DORSARIOConnection pConnection)
            {
                string vSQL = "CREATE TABLE " + pTableName
                            + "(PARAMETRO VARCHAR(16) COLLATE " + pConnection.SQLServerCollate
                            + ", TIPO_ENTITA CHAR(2) COLLATE " + pConnection.SQLServerCollate
                            + ", PUNTO_DI_VISTA VARCHAR(6) COLLATE " + pConnection.SQLServerCollate
                            + ", COD_ENTITA VARCHAR(16) COLLATE " + pConnection.SQLServerCollate
                            + ", VAL_PARAMETRO VARCHAR(255) COLLATE " + pConnection.SQLServerCollate + ")";
                return vSQL;
            }

            public string SQLFiltro(string pNameTableIntoAbil, string pNameTableJoinAbil, string pNameTableIntoFilter, string pNameTableJoinFilter, int pBanca)
            {
                return SQLFiltro(pNameTableIntoAbil, pNameTableJoinAbil, pNameTableIntoFilter, pNameTableJoinFilter, pBanca, -1, -1);
            }

            /// <summary>
            /// Builds the script in stages: the permission filter statement, one filter statement
            /// per entry of ParametriFiltro, a combined COD_PRATICA selection over those tables,
            /// then the practice script from SQLAllPrtFilter with the bank filled in. A value of -1
            /// in pMaxPrtForDatails or pExtractOnlyTop disables that limit; any other value in
            /// either one switches to the counted form.
            /// </summary>
            public string SQLFiltro(string pNameTableIntoAbil, string pNameTableJoinAbil, string pNameTableIntoFilter, string pNameTableJoinFilter, int pBanca, double pMaxPrtForDatails, double pExtractOnlyTop)
            {
                // Table names in creation order; index 0 is always the permission table, which the
                // join code below uses as its base.
                ArrayList vTab = new ArrayList();

                string vSQL = "";
             
                // The permission statement comes first because every later join starts from
                // pNameTableIntoAbil.
                vSQL += _SQLCreaFiltroSpecifico(this.ParametriAbilitazioni, pNameTableJoinAbil, pNameTableIntoAbil, pBanca, true);
                vTab.Add(pNameTableIntoAbil);

                // Counts filters so that each one gets a distinct table suffix starting from 1.
                int vContaFiltri = 0;

                if (ParametriFiltro != null)
                {
                    foreach (TrkParametriFiltro cFiltroValore in ParametriFiltro)
                    {
                        vContaFiltri++;
                        // Each filter gets its own numbered table, e.g. pNameTableIntoFilter "X"
                        // gives "X1" and "X2" for two filters, so the statements do not write to
                        // the same table.
                        String vNameTableFilterIter = pNameTableIntoFilter + vContaFiltri.ToString();
                        vSQL += System.Environment.NewLine + _SQLCreaFiltroSpecifico(this.ParametriFiltro, pNameTableJoinFilter, vNameTableFilterIter, pBanca, false);

                        // Restricts this statement to the current parameter; the condition is
                        // joined with AND when Ndg is set and opens a WHERE when Ndg is empty.
                        // Single quotes are doubled so that a value like O'K stays one SQL
                        // literal.
                        vSQL += (this.Ndg != "" ? " AND " : " WHERE ") + pNameTableJoinFilter + ".PARAMETRO='" + cFiltroValore.Parametro.Replace("'", "''") + "'";

                        vTab.Add(vNameTableFilterIter);
                    }
                }

                String vSQLInner = "";
                String vSQLInner_1 = "";

                // OR mode: each filter table is inner-joined to the first table (the permission
                // table), and those joins are merged with UNION. The first table only provides the
                // base and adds no SELECT of its own, so with no filters the AND mode below selects
                // the permission table alone.
                if (this.ParamFiltroOR == "1" && vTab.Count > 1)
                {
                    foreach (String vNameTable in vTab)
                    {
                        String vInner = "";
                        if (vSQLInner != "")
                        {
                            vInner += System.Environment.NewLine + "SELECT " + vSQLInner + ".COD_PRATICA FROM " + vSQLInner + " " + System.Environment.NewLine
                                    + "INNER JOIN " + vNameTable + " ON " + vSQLInner + ".COD_PRATICA = " + vNameTable + ".COD_PRATICA";
                        }

                        // UNION is added only before the second and later SELECTs: with tables A,
                        // F1, F2 the first pass adds nothing and remembers A, the second adds the
                        // A–F1 join, and the third adds UNION and then the A–F2 join.
                        if (vSQLInner_1 != "")
                            vSQLInner_1 = vSQLInner_1 + System.Environment.NewLine
                                        + " UNION " + System.Environment.NewLine;

                        vSQLInner_1 += vInner;

                        // vSQLInner stays on the first table for the whole loop, so each join is
                        // made against the permission table and not against the previous filter
                        // table.
                        if (vSQLInner == "")
                            vSQLInner = vNameTable;
                    }
                }
                else
                {
                    // AND mode chains each table to the one before it: A, F1, F2 gives SELECT
                    // A.COD_PRATICA FROM A INNER JOIN F1 ON A.COD_PRATICA = F1.COD_PRATICA INNER
                    // JOIN F2 ON F1.COD_PRATICA = F2.COD_PRATICA, so only practices present in
                    // every table remain; with the permission table alone it is a plain SELECT.
                    foreach (String vNameTable in vTab)
                    {
                        if (vSQLInner == "")
                            vSQLInner_1 = vSQLInner_1 + System.Environment.NewLine + "SELECT " + vNameTable + ".COD_PRATICA FROM " + vNameTable + " ";
                        else
                            vSQLInner_1 = vSQLInner_1 + System.Environment.NewLine + "INNER JOIN " + vNameTable + " ON " + vSQLInner + ".COD_PRATICA = " + vNameTable + ".COD_PRATICA";

                        vSQLInner = vNameTable;
                    }
                }

                // Built before any TOP wrapping, so the count covers every matching practice even
                // when only the first pExtractOnlyTop rows are extracted; the {0} slot is left in
                // the text and is not filled here.
                String vSQLCount = "SELECT {0}COUNT(DISTINCT COD_PRATICA) FROM(" + vSQLInner_1 + ") AS TCOUNT" + System.Environment.NewLine;

                // With pExtractOnlyTop = 50 the selection becomes SELECT TOP 50 * FROM (SELECT TOP
                // 9999999999 * FROM (...) AS TORD ORDER BY COD_PRATICA) AS TTOP; the inner TOP is
                // there because SQL Server accepts ORDER BY in a derived table only together with
                // TOP.
                if (pExtractOnlyTop != -1)
                    vSQLInner_1 = "SELECT TOP " + pExtractOnlyTop.ToString() + " * FROM (SELECT TOP 9999999999 * FROM ("
                                                + vSQLInner_1
                                            + ") AS TORD ORDER BY COD_PRATICA) AS TTOP" + System.Environment.NewLine;

                // Subquery that replaces references to the VWARepParNDG view in the generated
                // script, limited to the requested bank and to PROGRESSIVO below 26.
                String vSQLRestore = "(SELECT * FROM VWAREPPARNDG WHERE BANCA = " + pBanca.ToString() + " AND PROGRESSIVO < 26" + ")";

                string vSQLProc = "";
                // The longer overload also receives the count query and pMaxPrtForDatails; setting
                // either limit selects it.
                if (pMaxPrtForDatails == -1 && pExtractOnlyTop == -1)
                    vSQLProc = TrkPrtFaseReportParam.SQLAllPrtFilter("" + vSQLInner_1 + "");
                else
                    vSQLProc = TrkPrtFaseReportParam.SQLAllPrtFilter("" + vSQLInner_1 + "", vSQLCount, pMaxPrtForDatails);

                // string.Replace is case-sensitive, so only occurrences spelled exactly
                // VWARepParNDG are swapped for the bank-restricted subquery.
                vSQLProc = vSQLProc.Replace("VWARepParNDG", vSQLRestore);

                // string.Format fills {0} in the practice script with the bank number, so any
                // other brace in that text must be doubled or Format throws FormatException. The
                // counted form adds a final result set that reads @NUMPRT, which this path relies
                // on the counted script to declare and set.
                if (pMaxPrtForDatails == -1 && pExtractOnlyTop == -1)
                    return vSQL + System.Environment.NewLine + string.Format(vSQLProc, pBanca);
                else
                    return vSQL + System.Environment.NewLine + string.Format(vSQLProc, pBanca) + System.Environment.NewLine + "SELECT @NUMPRT AS NUMPRT_TOT";
            }

            #endregion
        }

        #endregion

        #region Static

        /// <summary>
        /// Separator strings for buffers, rows, columns and elements; they are public static and
        /// not readonly, so a change made anywhere applies to every instance in the process.
        /// </summary>
        public static String cSepBuffer = "§";
        public static String cSepRow = "|";
        public static String cSepCol = ";";
        public static String cSepElem = ",";

        #endregion

        #region static SyncObject
        /// <summary>
        /// Static, so every instance in the process locks on the same object.
        /// </summary>
        public static Object SyncObject = new Object();  //for Exclusive File access
        #endregion

        #region Method Diagnostic

        /// <summary>
        /// Writes a plain-text diagnostic for the given bank. It covers the start time and runtime
        /// version, the property bag connection strings, the budget-variation options with their
        /// defaults, whether static REACOM tables can be used on the client and variations
        /// databases, the skip-index entities, and the reporting and log settings. With file
        /// navigation the text goes to a local random file, which is uploaded to pFileName and then
        /// deleted; otherwise pFileName is written directly.
        /// </summary>
        public void PrintAutoVarConfig(string pFileName, String pBanca)
        {
            // X XV File di diagnostica
            string vLocalDiagFileName = pFileName;
            if (UseFileNavigation)
            {
                // A local random name is used because pFileName is then the target of the upload,
                // not a local path.
                vLocalDiagFileName = Comune.GetDORSARIORandomFileName();
            }

            // StreamWriter creates or overwrites the file before the bank is parsed, so a later
            // failure such as a non-numeric pBanca leaves an empty or partial file behind.
            using (StreamWriter vWriter = new StreamWriter(vLocalDiagFileName))
            {
                // Converting through int normalises the bank code, e.g. "007" becomes "7"; a null
                // string converts to 0, and a non-numeric one throws FormatException.
                string vBanca = Convert.ToInt32(pBanca).ToString();

                // Generiche
                vWriter.WriteLine(String.Format("START PROCESSO: \t{0}", System.DateTime.Now.ToString()));
                vWriter.WriteLine();
                vWriter.WriteLine(String.Format("Framework version: \t{0}", Environment.Version.ToString()));
                vWriter.WriteLine();

                // Configurazione
                RDBDBDefinition vDBDef = RDBDBDefinition.GetDefinition(_mPropertyBag.ConnectionString);
                vWriter.WriteLine(String.Format("Configurazione"));
                vWriter.WriteLine(String.Format("\tPropertyBag ({0}): \t{1}",
                            _mPropertyBag.ConfigTable, vDBDef.ConnectionstringFormat.Server + " - " + vDBDef.ConnectionstringFormat.Database));
                vWriter.WriteLine(String.Format("\t\t{0}: \t\t{1}", _mPropertyBag.WEBDBSTRING, _mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString()));
                // The client and variations connection strings are bank-specific, so they are
                // resolved through GetSpecificKey with the normalised bank and are not read
                // directly from the bag.
                vWriter.WriteLine(String.Format("\t\t{0}: \t{1}", _mPropertyBag.CLIENTEDBSTRING,
                                _mPropertyBag.GetSpecificKey(_mPropertyBag.CLIENTEDBSTRING, new PBSKConnectionString(vBanca, "N"))));
                vWriter.WriteLine(String.Format("\t\t{0}: \t{1}", _mPropertyBag.VARIAZIONIDBSTRING,
                                _mPropertyBag.GetSpecificKey(_mPropertyBag.VARIAZIONIDBSTRING, new PBSKConnectionString(vBanca, "U"))));
                vWriter.WriteLine(String.Format("\t\t{0}: \t{1}", _mPropertyBag.DOMDBSTRING, _mPropertyBag[_mPropertyBag.DOMDBSTRING].ToString()));
                vWriter.WriteLine(String.Format("\t\t{0}: \t\t{1}", _mPropertyBag.REPORTING_PROP, _mPropertyBag[_mPropertyBag.REPORTING_PROP].ToString()));
                vWriter.WriteLine();

                // Opzioni
                WOption vOptions = new WOption(_mPropertyBag);
                RDBDBDefinition vDefOption = null;
                // Options are read from the WEBDBSTRING database when the bag has that key and
                // from DOMDBSTRING otherwise; only the server and database names are printed.
                vDefOption = _mPropertyBag.ContainsKey(_mPropertyBag.WEBDBSTRING)
                    ? RDBDBDefinition.GetDefinition(_mPropertyBag[_mPropertyBag.WEBDBSTRING].ToString())
                    : RDBDBDefinition.GetDefinition(_mPropertyBag[_mPropertyBag.DOMDBSTRING].ToString());
                vWriter.WriteLine(String.Format("Opzioni"));
                vWriter.WriteLine(String.Format("\tWoption (RWDOPT): \t\t\t{0}", vDefOption.ConnectionstringFormat.Server + " -  " + vDefOption.ConnectionstringFormat.Database));

                // Each option line shows the stored value or, when it is absent, the default
                // passed to GetOption, followed by a fixed description.
                vWriter.WriteLine(String.Format("\t\tTRACE_SPOT\t\t=\t{0} \t\t{1}",
                            vOptions.GetOption(vOptions.TIPO_SYSTEM, vOptions.ENTITA_SYSTEM, vOptions.OPTION_VARIAZIONI_BUDGET, "TRACE_SPOT", "N"),
                            "Traccia il Log di dettaglio in _TRACE_SPOT (WEBDBSTRING)"));
                vWriter.WriteLine(String.Format("\t\tSERIALIZE_FIRST_PRT\t=\t{0} \t\t{1}",
                            vOptions.GetOption(vOptions.TIPO_SYSTEM, vOptions.ENTITA_SYSTEM, vOptions.OPTION_VARIAZIONI_BUDGET, "SERIALIZE_FIRST_PRT", "N"),
                            "Serializza la prima pratica del processo"));
                vWriter.WriteLine(String.Format("\t\tFORCE_USE_ADAPTER\t=\t{0} \t\t{1}",
                            vOptions.GetOption(vOptions.TIPO_SYSTEM, vOptions.ENTITA_SYSTEM, vOptions.OPTION_VARIAZIONI_BUDGET, "FORCE_USE_ADAPTER", ""),
                            "Forza l'utilizzo/staticizzazione di un adapter al pubblicatore"));

                vWriter.WriteLine(String.Format("\t\tUSECALCVAR\t\t=\t{0} \t\t{1}",
                            vOptions.GetOption(vOptions.TIPO_SYSTEM, vOptions.ENTITA_SYSTEM, vOptions.OPTION_VARIAZIONI_BUDGET, "USECALCVAR", "N"),
                            "Forza l'utilizzo del CALC in alimentazione"));
                vWriter.WriteLine(String.Format("\t\tFEED_UDV_L\t\t=\t{0} \t\t{1}",
                            vOptions.GetOption(vOptions.TIPO_SYSTEM, vOptions.ENTITA_SYSTEM, vOptions.OPTION_VARIAZIONI_BUDGET, "FEED_UDV_L", "N"),
                            "Con USECALCVAR=N forza la scrittura dei file da alimentare in memoria (MemoryStream)"));
                vWriter.WriteLine(String.Format("\t\tFEED_UDV_L_SYNC\t\t=\t{0} \t\t{1}",
                            vOptions.GetOption(vOptions.TIPO_SYSTEM, vOptions.ENTITA_SYSTEM, vOptions.OPTION_VARIAZIONI_BUDGET, "FEED_UDV_L_SYNC", "N"),
                            "Serializza le alimentazioni"));

                vWriter.WriteLine(String.Format("\t\tUSER_AUTO\t\t=\t{0} \t{1}",
                            vOptions.GetOption(vOptions.TIPO_SYSTEM, vOptions.ENTITA_SYSTEM, vOptions.OPTION_VARIAZIONI_BUDGET, "USER_AUTO", "RDBAUTOMATICO"),
                            "Utente per variazioni automatiche"));
                vWriter.WriteLine(String.Format("\t\tUDVNAME\t\t\t=\t{0} \t{1}",
                            vOptions.GetOption(vOptions.TIPO_SYSTEM, vOptions.ENTITA_SYSTEM, vOptions.OPTION_VARIAZIONI_BUDGET, "UDVNAME", "REAUDV,REAUDV"),
                            "Nome REAUDV utilizzata"));
                vWriter.WriteLine(String.Format("\t\tVAR_OUTPUT_MOVE_FILE\t=\t{0} \t\t{1}",
                            vOptions.GetOption(vOptions.TIPO_SYSTEM, vOptions.ENTITA_SYSTEM, vOptions.OPTION_VARIAZIONI_BUDGET, "VAR_OUTPUT_MOVE_FILE", "S"),
                            "Muove i file al termine dell'elaborazione"));
                vWriter.WriteLine();

                // Ottimizzazioni
                vWriter.WriteLine(String.Format("Dettaglio ottimizzazioni"));

                // Reporting
                TrkReportingProperty vRepPropFormat = _mPropertyBag.ReportingPropertyFormat;

                // Static tables count as active for a database only when the reporting flag is on
                // and that database holds REAPKS.
                bool bStaticTable = vRepPropFormat.DoStaticTable;

                vWriter.WriteLine(String.Format("\tFlag attivazione REACOM Statiche: \t\t\t{0}", vRepPropFormat.DoStaticTable));

                bool dbContainStatic = false;

                using (DORSARIOConnection vConnLocal = new DORSARIOConnection(
                            RDBDBDefinition.GetDefinition(_mPropertyBag.GetSpecificKey(_mPropertyBag.CLIENTEDBSTRING, new PBSKConnectionString(vBanca, "N")))))
                {
                    // A non-empty NameDBStaticTemp redirects the REAPKS lookup to that database.
                    if (vRepPropFormat.NameDBStaticTemp != "")
                        vConnLocal.Database = vRepPropFormat.NameDBStaticTemp;
                    dbContainStatic = vConnLocal.ExistTable("REAPKS");

                    vWriter.WriteLine(String.Format("\tDB CLIENTE. TABELLA PER STATICIZZAZIONE (REAPKS): \t{0}", dbContainStatic.ToString()));

                    bStaticTable = bStaticTable && dbContainStatic;
                }

                vWriter.WriteLine(String.Format("\tREACOM Statiche attive (CLIENTE): \t\t\t{0}", bStaticTable.ToString()));

                // Reset to the flag alone so that the variations result does not inherit a false
                // value from the client check.
                bStaticTable = vRepPropFormat.DoStaticTable;

                using (DORSARIOConnection vConnLocal = new DORSARIOConnection(
                            RDBDBDefinition.GetDefinition(_mPropertyBag.GetSpecificKey(_mPropertyBag.VARIAZIONIDBSTRING, new PBSKConnectionString(vBanca, "U")))))
                {
                    if (vRepPropFormat.NameDBStaticTemp != "")
                        vConnLocal.Database = vRepPropFormat.NameDBStaticTemp;
                    dbContainStatic = vConnLocal.ExistTable("REAPKS");

                    vWriter.WriteLine(String.Format("\tDB VARIAZIONI. TABELLA PER STATICIZZAZIONE (REAPKS): \t{0}", dbContainStatic.ToString()));

                    bStaticTable = bStaticTable && dbContainStatic;
                }

                vWriter.WriteLine(String.Format("\tREACOM Statiche attive (VARIAZIONI): \t\t\t{0}", bStaticTable.ToString()));


                // Each entry's key is passed as the type argument to GetOption together with every
                // entity in its list, giving one entity/value line per pair.
                foreach (KeyValuePair<String, List<String>> vListSkipEntity in vOptions.GetListEntities("REP_REACOM", "SKIP_INDEX", null))
                {
                    foreach (String vEntity in vListSkipEntity.Value)
                        vWriter.WriteLine(String.Format("\tREACOM Skip Index: \t\t\t\t\t{0}/{1}", vEntity, vOptions.GetOption(vListSkipEntity.Key, vEntity, "REP_REACOM", "SKIP_INDEX", "")));

                }
                vWriter.WriteLine();

                vWriter.WriteLine(String.Format("\tReporting Run MultiThread: \t\t\t\t{0}", vRepPropFormat.EnableMultiThreadForRun.ToString()));
                vWriter.WriteLine(String.Format("\tReporting Slice MultiThread: \t\t\t\t{0}", vRepPropFormat.EnableMultiThreadForSlice.ToString()));
                vWriter.WriteLine(String.Format("\tReporting Log Error Level: \t\t\t\t{0}", vRepPropFormat.LogThresholdLevel.ToString()));
                vWriter.WriteLine(String.Format("\tReporting Save Temporary Table: \t\t\t{0}", vRepPropFormat.SaveTemporaryTable.ToString()));

                vWriter.WriteLine();
                vWriter.WriteLine(String.Format("\tPropertyBag Log Error Level: \t\t\t\t{0}", _mPropertyBag[_mPropertyBag.LOG_ERROR_LEVEL].ToString()));
                vWriter.WriteLine(String.Format("\tPropertyBag Log Warning Level: \t\t\t\t{0}", _mPropertyBag[_mPropertyBag.LOG_WARN_LEVEL].ToString()));

                vWriter.WriteLine(String.Format("\tPropertyBag PublishNotVerboseLog: \t\t\t{0}", _mPropertyBag["PublishNotVerboseLog"].ToString()));

                vWriter.WriteLine();
            }

            // X Upload
            if (UseFileNavigation)
            {
                // A false return from Upload raises an exception and skips the deletion, so the
                // local file is removed only after a successful upload.
                if (!_fn.Upload(vLocalDiagFileName, pFileName))
                    throw new Exception(String.Format("Upload of '{0}' ('{1}') failed",vLocalDiagFileName, pFileName));

                try
                {
                    // Deletion failures are swallowed so that a leftover local file does not turn
                    // a successful upload into an error.
                    File.Delete(vLocalDiagFileName);
                }
                catch (Exception)
                {
                    
                }
                
            }
        }

        #endregion

        #region Property

        /// <summary>
        /// Restituisce l'oggetto di accesso per la gestione delle variazioni (market).
        /// </summary>
        public WebCommonBaseHelper V12BaseHelper
        {
            get
            {
                // In a V12 context a missing helper is an error; outside that context the getter
                // may return null.
                if (V12CommonHelper._IsV12Context && _v12basehelper == null)
                    throw new System.Exception("Helper obbligatorio in contesto V12 Web/Auto!");
                return _v12basehelper;
            }
        }

        public Poller.Controller ControllerAuto
        {
            // Set by the constructor that takes a controller; the three other V12 constructors do
            // not set it.
            get
            {
                return _controller;
            }
        }

        #endregion
    }
}
