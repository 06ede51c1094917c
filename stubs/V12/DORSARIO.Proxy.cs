// Stand-in for the V12 web platform's proxy (see DORSARIO.WebBudget.Common.cs): configuration
// values and the suspension of the variations environment.
using System;

namespace DORSARIO.Proxy
{
    public static class Shell
    {
        public static void Init(string pCnfgConnString) { throw new NotImplementedException(); }
        public static object GetConfigValue(string pConfig, string pKey, object pDefault) { throw new NotImplementedException(); }
        public static void AttivaSospensioneVariazioniV12(string pConfig) { throw new NotImplementedException(); }
        public static void AnnullaSospensioneVariazioniV12(string pConfig) { throw new NotImplementedException(); }
    }
}
