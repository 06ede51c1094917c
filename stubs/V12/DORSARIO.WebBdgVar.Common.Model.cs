// Stand-in for the V12 web platform's budget-variation model (see DORSARIO.WebBudget.Common.cs).
using System;

namespace DORSARIO.WebBdgVar.Common.Model
{
    public class WebBdgVarDomainEntities
    {
        public WebBdgVarDomainEntities(string pConnectionString, object pOther) { }
        public static string EntitiesConnectionString(string pDBWebBudget) { return pDBWebBudget; }
    }

    public class BdgVarOption
    {
        public string PdvBanks { get; set; }
    }
}
