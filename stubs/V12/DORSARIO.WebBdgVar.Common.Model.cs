// Stand-in for the V12 web platform's budget-variation model (see DORSARIO.WebBudget.Common.cs):
// the entities of the web-budget database and the budget option of the configuration.
namespace DORSARIO.WebBdgVar.Common.Model
{
    public class WebBdgVarDomainEntities
    {
        public WebBdgVarDomainEntities(string pConnectionString, object pOther)
        {
            ConnectionString = pConnectionString;
        }

        public string ConnectionString { get; private set; }

        public static string EntitiesConnectionString(string pDBWebBudget) { return pDBWebBudget; }
    }

    public class BdgVarOption
    {
        /// <summary>The budget banks of the point of view, separated by ','.</summary>
        public string PdvBanks { get; set; }
    }
}
