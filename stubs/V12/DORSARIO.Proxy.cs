// Stand-in for the V12 web platform's proxy (see DORSARIO.WebBudget.Common.cs): the platform's
// configuration and the suspension of the variations environment. The configuration is a text
// file of "KEY=VALUE" lines in one "[name]" section per configuration ('#' starts a comment);
// the suspension of a configuration is the marker file "<configuration file>.<name>.sosp".
using System;
using System.Collections.Generic;
using System.IO;

namespace DORSARIO.Proxy
{
    public static class Shell
    {
        private static string _file;
        private static Dictionary<string, Dictionary<string, string>> _configs;

        /// <summary>Reads the configuration file pCnfgConnString.</summary>
        public static void Init(string pCnfgConnString)
        {
            var configs = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(pCnfgConnString))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    configs[line.Substring(1, line.Length - 2).Trim()] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else if (line != "" && !line.StartsWith("#") && line.Contains("=") && section != null)
                    section[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            _configs = configs;
            _file = pCnfgConnString;
        }

        private static Dictionary<string, string> _Section(string pConfig)
        {
            if (_configs == null) throw new InvalidOperationException("Shell.Init non eseguito.");
            Dictionary<string, string> section;
            if (!_configs.TryGetValue(pConfig ?? "", out section))
                throw new ArgumentException("Configurazione " + pConfig + " inesistente.");
            return section;
        }

        /// <summary>The value of pKey in the configuration pConfig; pDefault when it is not there.</summary>
        public static object GetConfigValue(string pConfig, string pKey, object pDefault)
        {
            string value;
            return _Section(pConfig).TryGetValue(pKey, out value) ? value : pDefault;
        }

        private static string _Sospensione(string pConfig)
        {
            _Section(pConfig);
            return _file + "." + pConfig + ".sosp";
        }

        public static void AttivaSospensioneVariazioniV12(string pConfig)
        {
            File.WriteAllText(_Sospensione(pConfig), DateTime.Now.ToString("yyyyMMddHHmmss"));
        }

        public static void AnnullaSospensioneVariazioniV12(string pConfig)
        {
            File.Delete(_Sospensione(pConfig));
        }
    }
}
