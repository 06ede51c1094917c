// Stand-in for the V12 web platform's shell (see DORSARIO.WebBudget.Common.cs): the context of a
// request and the access to the platform's configuration.
using System;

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
        public object GetConfigValue(string pKey, object pDefault) { throw new NotImplementedException(); }
        public string GetDORSARIOWebDoc_DBDati(string pAzienda, string pProvider) { throw new NotImplementedException(); }
        public object GetDORSARIOWebDoc_TableNames(string pAzienda, string pKey) { throw new NotImplementedException(); }
        public string GetDORSARIOWebDoc_DBWebBudget() { throw new NotImplementedException(); }
    }
}
