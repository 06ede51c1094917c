// Stand-in for the V12 web platform (its budget library): the helper that gives a web or
// automatic context its configuration, property bag, logger and permissions. The platform itself
// cannot be had here; this plain replacement lets the project's V12 code run. The property bag of
// a context takes, from its configuration (DORSARIO.Proxy.Shell), every key named as a PropertyBag
// key (INSTALLAZIONE, FSSERVICESPATH, LOG_ERROR_LEVEL, LOG_SQL_PATH …), WEBDBSTRING from the web
// database, CONSUNTIVIDBSTRING and DOMDBSTRING from the data databases of the providers named by
// DORSARIOWEBDOC_BDGCONSUNTIVI and DORSARIOWEBDOC_BDGLOGICO; the variations data come from the
// provider DORSARIOWEBDOC_VARBDGDATI, Ricana from DORSARIOWEBDOC_RICANA; the budget banks are
// PdvBanks; the log is DORSARIO_LOG_FILE.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using DORSARIO.WebShell;
using DORSARIO.WebBdgVar.Common.Model;
using DORSARIO.WebDoc.Helpers;
using DORSARIODataManager;
using DORSARIOLogger;
using DORSARIOPermission;
using NorbeNix;

namespace DORSARIO.WebBudget.Common
{
    public class WebCommonBaseHelper : IDisposable
    {
        protected AuthContext __context;
        private Func<WebCommonBaseHelper> _clone;
        private DORSARIODiaWriter _logger;

        public WebCommonBaseHelper(AuthContext pContext, bool pAuto, DORSARIO.WebEvo.Common.CommonBaseConstant.SystemContextEnum pSystemContext,
            Func<ShellHelper, WebBdgVarDomainEntities> pEntitiesFactory)
        {
            __context = pContext;
            SystemContext = pSystemContext;
            Shell = new ShellHelper(pContext);
            Entities = pEntitiesFactory(Shell);
        }

        public AuthContext Context { get { return __context; } }
        public DORSARIO.WebEvo.Common.CommonBaseConstant.SystemContextEnum SystemContext { get; private set; }
        protected ShellHelper Shell { get; private set; }
        protected WebBdgVarDomainEntities Entities { get; private set; }

        /// <summary>
        /// The property bag of the context: built from its configuration on the first read, then
        /// shared by the helpers of the context (clones included), as a service shares its bag.
        /// </summary>
        public PropertyBag CurrentPropertyBag
        {
            get { return _bags.GetValue(__context, c => _NewPropertyBag()); }
        }

        private static readonly ConditionalWeakTable<AuthContext, PropertyBag> _bags = new ConditionalWeakTable<AuthContext, PropertyBag>();

        private PropertyBag _NewPropertyBag()
        {
            PropertyBag bag = new PropertyBag();
            foreach (var key in typeof(PropertyBag).GetProperties().Where(p => p.PropertyType == typeof(string) && (p.GetValue(bag) as string) == p.Name))
                if (Shell.GetConfigValue(key.Name, null) != null) bag[key.Name] = Shell.GetConfigValue(key.Name, null);
            bag[bag.WEBDBSTRING] = Shell.GetDORSARIOWebDoc_DBWebBudget();
            bag[bag.CONSUNTIVIDBSTRING] = Shell.GetDORSARIOWebDoc_DBDati("", GetBudgetConsuntiviProvider());
            bag[bag.DOMDBSTRING] = Shell.GetDORSARIOWebDoc_DBDati("", GetBudgetLogicoProvider());
            _OverridePropertyBag(bag);
            return bag;
        }

        public DORSARIODiaWriter Logger
        {
            get { return _logger ?? (_logger = new DORSARIODiaWriter(Shell.GetConfigValue("DORSARIO_LOG_FILE", "DORSARIO.log").ToString())); }
        }

        public RDBDBDefinition DBWebBudget { get { return GetDBWebBudgetDefinition(); } }

        protected void SetCloneHelperDelegate(Func<WebCommonBaseHelper> pClone)
        {
            _clone = pClone;
        }

        public WebCommonBaseHelper CloneHelper()
        {
            return _clone();
        }

        public RDBDBDefinition GetDBWebBudgetDefinition()
        {
            return new RDBDBDefinition
            {
                ConnectionString = Shell.GetDORSARIOWebDoc_DBWebBudget(),
                NameFileLog = (string)Shell.GetConfigValue("LOG_SQL_PATH", null),
                ThresholdLevelForSQLTrace = Convert.ToInt32(Shell.GetConfigValue("LOG_ERROR_LEVEL", "0"))
            };
        }

        /// <summary>The user whose rights the permissions give.</summary>
        public string GetUserRights(string pTipoEntita, string pPuntoDiVista, int? pBanca)
        {
            return __context.User;
        }

        public string GetBdgVarDatiProvider() { return (string)Shell.GetConfigValue("DORSARIOWEBDOC_VARBDGDATI", ""); }
        public string GetBudgetConsuntiviProvider() { return (string)Shell.GetConfigValue("DORSARIOWEBDOC_BDGCONSUNTIVI", ""); }
        public string GetBudgetLogicoProvider() { return (string)Shell.GetConfigValue("DORSARIOWEBDOC_BDGLOGICO", ""); }

        public string GetDBDatiVarBudget(string pAzienda)
        {
            return Shell.GetDORSARIOWebDoc_DBDati(CommonConverterHelper.FormatAzienda(pAzienda), GetBdgVarDatiProvider());
        }

        public string GetDBRicana(string pAzienda)
        {
            return Shell.GetDORSARIOWebDoc_DBDati(CommonConverterHelper.FormatAzienda(pAzienda), (string)Shell.GetConfigValue("DORSARIOWEBDOC_RICANA", ""));
        }

        /// <summary>The key of a bank, as PropertyBag.GetSpecificKey looks it up: "&lt;key&gt;_&lt;bank&gt;".</summary>
        public string GetBaseKeyForPBSKCriteria(string pKeyName, int pBank)
        {
            return pKeyName + "_" + pBank;
        }

        /// <summary>The banks of a list separated by ',' (blanks ignored).</summary>
        protected int[] _GetInternalAllBudgetBanks(string pPdvBanks)
        {
            return (pPdvBanks ?? "").Split(',').Where(b => b.Trim() != "").Select(b => int.Parse(b.Trim())).ToArray();
        }

        public virtual string GetBdgVarDatiCliKey() { return CommonDomainValues.ValParParamKeyDatiBdgVarCli; }

        protected virtual void _OverridePropertyBag(PropertyBag pPropBag) { }

        /// <summary>Adds, for each budget bank, its connection to the final balances (consuntivi).</summary>
        public virtual void AddKeyForBanks(PropertyBag pPropBag, string pProviderDBDati, string pProviderDBConsuntivi, string pProviderDBLogico)
        {
            foreach (int bank in GetPropertyBagAllBudgetBanks())
                pPropBag[GetBaseKeyForPBSKCriteria(pPropBag.CONSUNTIVIDBSTRING, bank)] = Shell.GetDORSARIOWebDoc_DBDati(CommonConverterHelper.BankToAzienda(bank), pProviderDBConsuntivi);
        }

        protected virtual int[] GetPropertyBagAllBudgetBanks()
        {
            return _GetInternalAllBudgetBanks(DORSARIO.WebBdgVar.Common.WebBdgVarHelper.GetOption(Shell, null).PdvBanks);
        }

        public void Dispose()
        {
        }
    }

    public static class CommonDomainValues
    {
        public const string ValParParamKeyDatiBdgVarCli = "DORSARIOWEBDOC_VARBDGDATICLI";

        public static class Allegato
        {
            public static class TipologiaRaccordoPAllegato
            {
                public const string PAllegato_WD = "WD";
                public const string PAllegato_WA = "WA";
            }
        }
    }

    public static class SecurityHelper
    {
        /// <summary>
        /// The reports the context's user may use: those of VWRELR for the user's profile and the
        /// profiles under it, as (profile, report type, report name, user, application).
        /// </summary>
        public static List<Tuple<string, string, string, string, string>> GetAbilReport(WebCommonBaseHelper pHelper)
        {
            var reports = new List<Tuple<string, string, string, string, string>>();
            using (DORSARIOWebPermission perm = new DORSARIOWebPermission(pHelper.CurrentPropertyBag))
            using (DORSARIOConnection cn = new DORSARIOConnection(pHelper.DBWebBudget))
            using (IDataReader dr = cn.GetDataReader("SELECT PROFILO, TIPO_REPORT, NOME_REPORT FROM VWRELR WHERE PROFILO IN ("
                + perm.GetProfileSons(perm.GetProfile(pHelper.Context.User)) + ")"))
                while (dr.Read())
                    reports.Add(Tuple.Create(dr["PROFILO"].ToString().Trim(), dr["TIPO_REPORT"].ToString().Trim(), dr["NOME_REPORT"].ToString().Trim(),
                        pHelper.Context.User, pHelper.Context.Application));
            return reports;
        }
    }

    public static class CommonFactory
    {
        /// <summary>The permissions on the web database of the user pUserRights.</summary>
        public static DORSARIOWebPermission GetWebPermission(PropertyBag pPropertyBag, string pUserRights, RDBDBDefinition pDBWebBudget)
        {
            return new DORSARIOWebPermission(pPropertyBag);
        }
    }
}
