/*
 * Sets up the base helper for the VariazioniAuto context with an entities factory over the web
 * budget database, and fills the property bag with connection strings and settings. Strings are
 * added once with an empty company and again per bank. The bank list is read from the budget
 * option fetched with no bank. It is computed once and drives the per-bank loop in AddKeyForBanks.
 */
using System;
using System.Collections.Generic;
using DORSARIO.WebShell;
using NorbeNix;
using DORSARIO.WebDoc.Helpers;
using DORSARIO.WebBudget.Common;
using DORSARIO.WebBdgVar.Common.Model;

namespace DORSARIO.WebBdgVar.Common {
    public class WebBdgVarAutoHelper : WebCommonBaseHelper {
        public WebBdgVarAutoHelper(AuthContext Context) : base(Context, true, DORSARIO.WebEvo.Common.CommonBaseConstant.SystemContextEnum.VariazioniAuto, CreateWebBdgVarDomainEntities) {
            // The clone delegate lets the base class create a fresh helper on the same context.
            SetCloneHelperDelegate(CloneBdgVarAutoHelper);
        }
        public WebBdgVarAutoHelper CloneBdgVarAutoHelper() {
            return new WebBdgVarAutoHelper(__context);
        }
        private static WebBdgVarDomainEntities CreateWebBdgVarDomainEntities(ShellHelper sh) {
            return new WebBdgVarDomainEntities(WebBdgVarDomainEntities.EntitiesConnectionString(sh.GetDORSARIOWebDoc_DBWebBudget()), null);
        }

        /// <summary>
        /// Caches options per bank string; a null bank is stored under the empty key, so
        /// GetBudgetOption() and GetBudgetOption("") share one entry.
        /// </summary>
        private Dictionary<string, BdgVarOption> _bdgopt = new Dictionary<string, BdgVarOption>();

        
        /// <summary>
        /// Null until GetPropertyBagAllBudgetBanks first runs, then reused for the life of this
        /// helper.
        /// </summary>
        private int[] _banks = null;
        /// <summary>
        /// Returns the key name itself, not its value, when the configuration holds any value for
        /// it. Otherwise it returns whatever DefaultHandler gives for a null argument. With the
        /// throwing handler used below, a missing key ends in an exception.
        /// </summary>
        private static string _GetBudgetKey(string Config, string key, Func<string, string> DefaultHandler) {
            var ret = DORSARIO.Proxy.Shell.GetConfigValue(Config, key, null);
            if (ret != null) return key;
            return DefaultHandler(null);
        }
        public static string GetBdgVarDatiCliKey(string Config) {
            return _GetBudgetKey(Config, DORSARIO.WebBudget.Common.CommonDomainValues.ValParParamKeyDatiBdgVarCli, ThrowKeyMandatoryDatiCliException);
        }
        
        public static string ThrowKeyMandatoryDatiCliException(string Config) {
            throw new Exception("Chiave " + DORSARIO.WebBudget.Common.CommonDomainValues.ValParParamKeyDatiBdgVarCli + " obbligatoria non valorizzata nella Configurazione corrente.");
        }
        public override string GetBdgVarDatiCliKey() {
            return GetBdgVarDatiCliKey(__context.Config);
        }
        public string GetVarBdgDatiCliProvider() {
            // The configured value of the mandatory key names the provider; it falls back to an
            // empty string if the value is absent at this point.
            return Shell.GetConfigValue(GetBdgVarDatiCliKey(), "") as string;
        }
        public string GetDBDatiCliVarBdg(string Azienda) {
            return Shell.GetDORSARIOWebDoc_DBDati(CommonConverterHelper.FormatAzienda(Azienda), GetVarBdgDatiCliProvider());
        }

        
        protected override void _OverridePropertyBag(PropertyBag PropBag) {
            base._OverridePropertyBag(PropBag);
	        // Runs after the base so these entries replace any that the base set; the empty
	        // company gives the default connection strings.
	        PropBag[PropBag.CLIENTEDBSTRING] = GetDBDatiCliVarBdg("");
            PropBag[PropBag.VARIAZIONIDBSTRING] = GetDBDatiVarBudget("");

	        PropBag["ReportingRequestContext"] = "VariazioniAutoV12";
	        PropBag["PublishDataMergeVV"] = "";
	        PropBag.Add("VARProcRepExecProp", Shell.GetConfigValue("RDBWEBDOC_VARPROCREPEXECPROP", ";;;N;S;S;ClienteConnectionString;;DominiConnectionString;;;;;;;;;;;;;;;;;"));
	        
            // Warn and info levels default to the current error level when their own settings are
            // missing.
            PropBag.Add(PropBag.LOG_WARN_LEVEL, Shell.GetConfigValue("DORSARIO_LOG_WARN_LEVEL", PropBag[PropBag.LOG_ERROR_LEVEL]));
            PropBag.Add(PropBag.LOG_INFO_LEVEL, Shell.GetConfigValue("DORSARIO_LOG_INFO_LEVEL", PropBag[PropBag.LOG_ERROR_LEVEL]));

            // FSWEBPATH and RemoteFSServicePath both copy FSSERVICESPATH, or use an empty string
            // when it is null.
            PropBag.Add(PropBag.FSWEBPATH, (PropBag[PropBag.FSSERVICESPATH] == null ? "" : PropBag[PropBag.FSSERVICESPATH].ToString()));
            PropBag.Add("LocalFSServicePath", Shell.GetConfigValue("RDBWEBDOC_LOCALFSSERVICEPATH", ""));
            PropBag.Add("RemoteFSServicePath", (PropBag[PropBag.FSSERVICESPATH] == null ? "" : PropBag[PropBag.FSSERVICESPATH].ToString()));
        }

        public override void AddKeyForBanks(PropertyBag PropBag, string ProviderDBDati, string ProviderDBConsuntivi, string ProviderDBLogico) {
            base.AddKeyForBanks(PropBag, ProviderDBDati, ProviderDBConsuntivi, ProviderDBLogico);
            
            int[] Banks = GetPropertyBagAllBudgetBanks();
            string Key = null, Azienda = null;
            // For each bank, three connection keys are built from the bank, and each one gets a
            // companion "TableNames_" entry for the same company.
            for (int i = 0; i < Banks.Length; i++) {
                Azienda = CommonConverterHelper.BankToAzienda(Banks[i]);

                Key = GetBaseKeyForPBSKCriteria(PropBag.CLIENTEDBSTRING, Banks[i]);
                PropBag[Key] = GetDBDatiCliVarBdg(Azienda);
                PropBag["TableNames_" + Key] = Shell.GetDORSARIOWebDoc_TableNames(Azienda, Key);

                Key = GetBaseKeyForPBSKCriteria(PropBag.VARIAZIONIDBSTRING, Banks[i]);
                PropBag[Key] = GetDBDatiVarBudget(Azienda);
                PropBag["TableNames_" + Key] = Shell.GetDORSARIOWebDoc_TableNames(Azienda, Key);

                Key = GetBaseKeyForPBSKCriteria(PropBag.RICANADBSTRING, Banks[i]);
                PropBag[Key] = GetDBRicana(Azienda);
                PropBag["TableNames_" + Key] = Shell.GetDORSARIOWebDoc_TableNames(Azienda, Key);
            }
        }
        public BdgVarOption GetBudgetOption(string banca = null) {
            var key = banca == null ? "" : banca;
            if (!_bdgopt.ContainsKey(key)) {
                _bdgopt[key] = WebBdgVarHelper.GetOption(Shell, banca);
            }
                    
            return _bdgopt[key];
        }
        /// <summary>
        /// Bank list from PdvBanks of the option read with no bank, computed once and cached in
        /// _banks.
        /// </summary>
        protected override int[] GetPropertyBagAllBudgetBanks() {
            if (_banks == null) {
                BdgVarOption opt = GetBudgetOption();
                _banks = _GetInternalAllBudgetBanks(opt.PdvBanks);
            }
            return _banks;
        }
    }
}
