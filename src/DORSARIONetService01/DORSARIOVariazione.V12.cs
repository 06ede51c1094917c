/*
 * Builds DORSARIOVariazione for the V12 web and automatic contexts and supplies the V12 lookups
 * for report permissions, modality lists and the sub-practice module. Each constructor first runs
 * _DORSARIOVariazione, which clones the helper, takes its property bag, opens the web database
 * connection and reads the log levels. The controller and file-utility overloads then turn on file
 * navigation when they are given a FileNavigationUtility. Report permissions are loaded once
 * through _GetReportAbil and reused by _GetReportAbilV12 and _GetElencoModalitaV12, and the
 * sub-practice flag is likewise computed once and cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using DORSARIODataManager;
using DORSARIOPermission;
using NorbeNix;
using DORSARIOFileUtility;

using DORSARIO.WebBudget.Common;


namespace NorbeNix.DORSARIONetService01
{
    public partial class DORSARIOVariazione
    {
        #region Constructor

        /// <summary>
        /// Costruttore per V12 Web/Auto
        /// </summary>
        /// <param name="V12BaseHelper">Helper per V12 Web/Auto</param>
        public DORSARIOVariazione(WebCommonBaseHelper V12BaseHelper, Poller.Controller ControllerAutomatiche)
        {
            // The common setup runs first so that _logWriter exists for the trace line below.
            _DORSARIOVariazione(V12BaseHelper, false);

            _controller = ControllerAutomatiche;

            // File navigation is turned on only when the controller's file utility is a
            // FileNavigationUtility; otherwise _fn and UseFileNavigation are left as they are.
            if (_controller != null && _controller._fileUtility is FileNavigationUtility)
            {
                this._fn = _controller._fileUtility as FileNavigationUtility;

                UseFileNavigation = true;
            }

            _logWriter.WriteLine("DORSARIOVarizionie _useFileNavigation is" + UseFileNavigation.ToString());

            // Register Callback
            if (_controller != null)
                this.AsyncExecutionFeedBack += new AsyncExecutionFeedBackHandler(_controller.var_AsyncExecutionFeedBack);
        }

        /// <summary>
        /// Costruttore per V12 Web/Auto
        /// </summary>
        /// <param name="V12BaseHelper">Helper per V12 Web/Auto</param>
        public DORSARIOVariazione(WebCommonBaseHelper V12BaseHelper)
        {
            _DORSARIOVariazione(V12BaseHelper, false);
        }

        public DORSARIOVariazione(WebCommonBaseHelper V12BaseHelper, IFileUtility fileUtility)
        {
            _DORSARIOVariazione(V12BaseHelper, false);

            // Same file-navigation switch as the controller overload, but with no controller and
            // no feedback handler registered.
            if (fileUtility is FileNavigationUtility)
            {
                this._fn = fileUtility as FileNavigationUtility;

                UseFileNavigation = true;
            }
        }

        /// <summary>
        ///  Costruttore per V12 Web/Auto (Neutro)
        /// </summary>
        /// <param name="V12BaseHelper">Helper per V12 Web/Auto</param>
        /// <param name="SkipConnectionForBank">Non aggiungere le stringhe di connessione da PropertyBag</param>
        public DORSARIOVariazione(WebCommonBaseHelper V12BaseHelper, Boolean SkipConnectionForBank)
        {
            _DORSARIOVariazione(V12BaseHelper, SkipConnectionForBank);
        }

        /// <summary>
        /// Ctor V12 Comune
        /// </summary>
        /// <param name="V12BaseHelper">Evo V1.2 Base helper</param>
        /// <param name="SkipConnectionForBank">Non aggiungere le stringhe di connessione da PropertyBag</param>
        private void _DORSARIOVariazione(WebCommonBaseHelper V12BaseHelper, Boolean SkipConnectionForBank)
        {
            // The instance owns this clone and releases it in DisposeV12; the property bag below
            // is taken from the caller's helper, not from the clone.
            this._v12basehelper = V12BaseHelper.CloneHelper();

            // Proprietà
            this._mPropertyBag = V12BaseHelper.CurrentPropertyBag;
            // With SkipConnectionForBank true the bag is used as it is, without the AddKeyForBanks
            // call on the three providers.
            if(!SkipConnectionForBank)
                V12BaseHelper.AddKeyForBanks(this._mPropertyBag, V12BaseHelper.GetBdgVarDatiProvider(), V12BaseHelper.GetBudgetConsuntiviProvider(), V12BaseHelper.GetBudgetLogicoProvider());

            this._wi = V12CommonHelper.ApplicationIdentity;

            // The connection reads WEBDBSTRING, LOG_ERROR_LEVEL and LOG_SQL_PATH from the bag;
            // Convert.ToInt32 throws FormatException if a level is not numeric, and the direct
            // cast requires LOG_SQL_PATH to be a string or null.
            this._mConnectDB = new DORSARIOConnection(this._mPropertyBag[this._mPropertyBag.WEBDBSTRING].ToString(), Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_ERROR_LEVEL]), (string)this._mPropertyBag[this._mPropertyBag.LOG_SQL_PATH]);
            this._logWriter = V12BaseHelper.Logger;
            this._logErrorLevel = Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_ERROR_LEVEL]);
            this._logWarnLevel = Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_WARN_LEVEL]);
            this._logInfoLevel = Convert.ToInt32(this._mPropertyBag[this._mPropertyBag.LOG_INFO_LEVEL]);

            // TabStati is loaded last, after the connection and the log levels are in place.
            TabStati = _GetTabStati();
        }

        /// <summary>
        /// Recupera le abilitazioni ai report dell'utente
        /// </summary>
        /// <returns></returns>
        private List<Tuple<string,string,string,string,string>> _GetReportAbil()
        {
            // Permissions are fetched on the first call and cached for the life of the instance;
            // later calls, including those from _GetReportAbilV12 and _GetElencoModalitaV12, reuse
            // the same list.
            if (_cachereportabil == null)
            {
                using (DORSARIOWebPermission vPerm = V12CommonHelper.WebPermissionFactory(V12BaseHelper))
                {
                    _cachereportabil = SecurityHelper.GetAbilReport(V12BaseHelper);
                }
            }
            return _cachereportabil;
        }
        #endregion
        #region IDisposable Members
        private void DisposeV12()
        {
            // Nulling the field makes a second call do nothing; after this call the V12BaseHelper
            // getter throws in a V12 context.
            if (_v12basehelper != null)
            {
                _v12basehelper.Dispose();
                _v12basehelper = null;
            }
        }
        #endregion

        public bool ModuleSottoPraticaActiveV12()
        {
            // The nullable field holds the first result, so the column and option checks run once
            // per instance.
            if (!_modulesottopraticaactiveinternal.HasValue)
            {
                _modulesottopraticaactiveinternal = _GetRealtimeModuleSottoPraticaActive();
            }
                
            return _modulesottopraticaactiveinternal.Value;
        }

        private Boolean _GetRealtimeModuleSottoPraticaActive()
        {
            WOption vOption = new WOption(this._mPropertyBag);
             
            // && short-circuits: the option is read only when VWAPRT has a SOTTOPRATICA column,
            // and the module counts as active only when SOTTOPRATICA_CAMPO_UDV is also non-empty.
            return this._mConnectDB.ExistColumn("VWAPRT", "SOTTOPRATICA") &&
                "" != vOption.GetOption(vOption.TIPO_SYSTEM, vOption.ENTITA_SYSTEM, vOption.OPTION_VARIAZIONI_BUDGET, "SOTTOPRATICA_CAMPO_UDV", "");
        }

        private Hashtable _GetReportAbilV12()
        {
            Hashtable vTabHash = new Hashtable();

            foreach (Tuple<string, string, string, string, string> vitem in _GetReportAbil())
                vTabHash[vitem.Item2 + vitem.Item3] = vitem.Item3;

            return vTabHash;
        }



        /// <summary>
        /// V12
        /// </summary>
        /// <param name="pTipologia"></param>
        /// <param name="pBanca"></param>
        /// <returns></returns>
        private ArrayList _GetElencoModalitaV12(string pTipologia, string pBanca)
        {
            #region Get Elenco Modalità
            //--- V12
            ArrayList vTmp = new ArrayList();

            // The key uses "§" between report type and name and ignores case. A pair the
            // permission list holds twice is kept once.
            Dictionary<string, string> vXRepNome = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

                
            foreach (Tuple<string, string, string, string, string> vItem in _GetReportAbil())
                vXRepNome[vItem.Item2 + "§" + vItem.Item3] = vItem.Item3;


            // The installation value is concatenated into the SQL and not bound as a parameter, so
            // modalities whose BANCA equals it are returned alongside those of the requested bank.
            string vInst = this._mPropertyBag[this._mPropertyBag.INSTALLAZIONE].ToString();
            string vSQL = "";
            string vDescr = "";
            // Only the first phase and the first report of each modality are joined, rows are
            // ordered by MODALITA, and DISTINCT removes duplicates that the joins produce.
            vSQL = "SELECT DISTINCT M.TIPOLOGIA,M.P_MODALITA,M.MODALITA,M.DESCRIZIONE,R.TIPO_REPORT,R.NOME_REPORT FROM VWDModalita AS M INNER JOIN VWDModalitaFasi AS MF ON M.P_MODALITA=MF.P_MODALITA INNER JOIN VWDModalitaBanche AS MB ON M.P_MODALITA=MB.P_MODALITA INNER JOIN VWDFasiReport AS FR ON MF.P_FASE=FR.P_FASE INNER JOIN VWDReport AS R ON FR.P_REPORT=R.P_REPORT WHERE MF.PROGRESSIVO=1 AND FR.PROGRESSIVO=1 AND M.TIPOLOGIA=@TIPOLOGIA AND (MB.BANCA=@BANCA OR MB.BANCA=" + vInst + ") ORDER BY M.MODALITA";
            // A null pTipologia is sent as ""; pBanca goes through Convert.ToInt32, so null
            // becomes 0 and a non-numeric code throws FormatException before the query runs.
            SqlParameter[] vParams = new SqlParameter[]
            {
                new SqlParameter("@TIPOLOGIA", pTipologia ?? ""),
                new SqlParameter("@BANCA", Convert.ToInt32(pBanca))
            };
            using (IDataReader vReader = this._mConnectDB.GetDataReader(vSQL, vParams))
            {
                while (vReader.Read())
                {
                    // A modality is listed only when the type and name of its first report match a
                    // permitted pair, compared without regard to case.
                    if (vXRepNome.ContainsKey(vReader["TIPO_REPORT"].ToString() + "§" + vReader["NOME_REPORT"].ToString()))
                    {
                        vDescr = vReader["DESCRIZIONE"].ToString().Trim();

                        // Each entry is "TIPOLOGIA;MODALITA;DESCRIZIONE" with the description
                        // trimmed; a ';' inside the description adds an extra field for any code
                        // that splits on it.
                        vTmp.Add(
                            vReader["TIPOLOGIA"].ToString() + ";" +
                            vReader["MODALITA"].ToString() + ";" +
                            vDescr);
                    }
                }

                vReader.Close();
            }

            return vTmp;
            #endregion
        }
    }
}
