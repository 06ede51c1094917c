// Stand-in for the V12 web platform (its budget library): the helper that gives a web or
// automatic context its configuration, property bag, logger and permissions. The platform itself
// cannot be had here; this plain replacement lets the project's V12 code run.
using System;
using System.Collections.Generic;
using DORSARIO.WebShell;
using DORSARIO.WebBdgVar.Common.Model;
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

        public WebCommonBaseHelper(AuthContext pContext, bool pAuto, DORSARIO.WebEvo.Common.CommonBaseConstant.SystemContextEnum pSystemContext,
            Func<ShellHelper, WebBdgVarDomainEntities> pEntitiesFactory)
        {
            __context = pContext;
            SystemContext = pSystemContext;
        }

        public AuthContext Context { get { return __context; } }
        public DORSARIO.WebEvo.Common.CommonBaseConstant.SystemContextEnum SystemContext { get; private set; }
        protected ShellHelper Shell { get; } = new ShellHelper();
        public PropertyBag CurrentPropertyBag { get { throw new NotImplementedException(); } }
        public DORSARIODiaWriter Logger { get { throw new NotImplementedException(); } }
        public RDBDBDefinition DBWebBudget { get { throw new NotImplementedException(); } }

        protected void SetCloneHelperDelegate(Func<WebCommonBaseHelper> pClone)
        {
            _clone = pClone;
        }

        public WebCommonBaseHelper CloneHelper()
        {
            return _clone();
        }

        public RDBDBDefinition GetDBWebBudgetDefinition() { throw new NotImplementedException(); }
        public string GetUserRights(string pTipoEntita, string pPuntoDiVista, int? pBanca) { throw new NotImplementedException(); }
        public string GetBdgVarDatiProvider() { throw new NotImplementedException(); }
        public string GetBudgetConsuntiviProvider() { throw new NotImplementedException(); }
        public string GetBudgetLogicoProvider() { throw new NotImplementedException(); }
        public string GetDBDatiVarBudget(string pAzienda) { throw new NotImplementedException(); }
        public string GetDBRicana(string pAzienda) { throw new NotImplementedException(); }
        public string GetBaseKeyForPBSKCriteria(string pKeyName, int pBank) { throw new NotImplementedException(); }
        protected int[] _GetInternalAllBudgetBanks(string pPdvBanks) { throw new NotImplementedException(); }

        public virtual string GetBdgVarDatiCliKey() { throw new NotImplementedException(); }
        protected virtual void _OverridePropertyBag(PropertyBag pPropBag) { }
        public virtual void AddKeyForBanks(PropertyBag pPropBag, string pProviderDBDati, string pProviderDBConsuntivi, string pProviderDBLogico) { }
        protected virtual int[] GetPropertyBagAllBudgetBanks() { throw new NotImplementedException(); }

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
        public static List<Tuple<string, string, string, string, string>> GetAbilReport(WebCommonBaseHelper pHelper) { throw new NotImplementedException(); }
    }

    public static class CommonFactory
    {
        public static DORSARIOWebPermission GetWebPermission(PropertyBag pPropertyBag, string pUserRights, RDBDBDefinition pDBWebBudget) { throw new NotImplementedException(); }
    }
}
