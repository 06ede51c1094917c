// Stand-in for the V12 web platform's shell (see DORSARIO.WebBudget.Common.cs): the context of a
// request and the access to its configuration. The databases are named in the configuration:
// DORSARIOWEBDOC_DBWEBBUDGET the web database, DORSARIOWEBDOC_DBDATI_<provider>_<company> the data
// database of a provider for a company (DORSARIOWEBDOC_DBDATI_<provider> for every company),
// DORSARIOWEBDOC_TABLENAMES_<key> the table names of a connection key.
namespace DORSARIO.WebShell
{
    public class AuthContext
    {
        public string Config { get; set; }
        public string Application { get; set; }
        public string User { get; set; }
    }

    public class ShellHelper
    {
        private readonly AuthContext _context;

        public ShellHelper(AuthContext pContext)
        {
            _context = pContext;
        }

        /// <summary>The value of a key of the context's configuration; pDefault when it is not there.</summary>
        public object GetConfigValue(string pKey, object pDefault)
        {
            return DORSARIO.Proxy.Shell.GetConfigValue(_context.Config, pKey, pDefault);
        }

        public string GetDORSARIOWebDoc_DBDati(string pAzienda, string pProvider)
        {
            string key = "DORSARIOWEBDOC_DBDATI_" + pProvider;
            return (GetConfigValue(key + "_" + pAzienda, null) ?? GetConfigValue(key, null)) as string;
        }

        public object GetDORSARIOWebDoc_TableNames(string pAzienda, string pKey)
        {
            return GetConfigValue("DORSARIOWEBDOC_TABLENAMES_" + pKey, null);
        }

        public string GetDORSARIOWebDoc_DBWebBudget()
        {
            return GetConfigValue("DORSARIOWEBDOC_DBWEBBUDGET", null) as string;
        }
    }
}
