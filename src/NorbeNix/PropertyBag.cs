using System;
using System.Collections;
using System.Data;
using DORSARIODataManager;

namespace NorbeNix
{
    /// <summary>
    /// Configuration of a service: the key/value rows (CHIAVE, VALORE) of a configuration table.
    /// The key names are exposed as properties, which return the key text to use with the indexer.
    /// A key may be given per bank ("KEY_0001" style is not used: "KEY_&lt;bank&gt;") and per bank and
    /// class ("KEY_&lt;bank&gt;_&lt;class&gt;"); GetSpecificKey resolves them, falling back to the plain key.
    /// </summary>
    public class PropertyBag
    {
        private readonly Hashtable _values = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public PropertyBag()
        {
        }

        public PropertyBag(string pConnString, string pTableConfig)
        {
            ConnectionString = pConnString;
            ConfigTable = pTableConfig;
            using (DORSARIOConnection cn = new DORSARIOConnection(pConnString))
            {
                using (IDataReader dr = cn.GetDataReader("SELECT CHIAVE, VALORE FROM " + pTableConfig))
                {
                    while (dr.Read())
                        _values[dr["CHIAVE"].ToString().Trim()] = dr["VALORE"] == DBNull.Value ? "" : dr["VALORE"].ToString();
                }
                cn.CloseConnection();
            }
        }

        public string ConnectionString { get; private set; }
        public string ConfigTable { get; private set; }

        /// <summary>The value of a key; null when the key is not configured.</summary>
        public object this[string pKey]
        {
            get { return pKey == null ? null : _values[pKey]; }
            set { _values[pKey] = value; }
        }

        /// <summary>Adds a key that is not yet configured; an existing key is an error.</summary>
        public void Add(string pKey, object pValue)
        {
            _values.Add(pKey, pValue);
        }

        public bool ContainsKey(string pKey)
        {
            return _values.ContainsKey(pKey);
        }

        /// <summary>
        /// The value of the most specific key that exists: per bank and class, per bank, then the
        /// plain key.
        /// </summary>
        public string GetSpecificKey(string pKey, PBSKConnectionString pCriteria)
        {
            object value = this[_SpecificKeyName(pKey, pCriteria)];
            return value == null ? null : value.ToString();
        }

        /// <summary>The name of the most specific key of pKey that exists for the bank.</summary>
        public string GetKeyForAttribute(string pKey, PropBagAttributeKey.Key pAttribute, string pBanca)
        {
            return _SpecificKeyName(pKey, new PBSKConnectionString(pBanca));
        }

        private string _SpecificKeyName(string pKey, PBSKConnectionString pCriteria)
        {
            if (pCriteria != null && !string.IsNullOrEmpty(pCriteria.Banca))
            {
                string bankKey = pKey + "_" + pCriteria.Banca;
                if (!string.IsNullOrEmpty(pCriteria.Classe) && ContainsKey(bankKey + "_" + pCriteria.Classe))
                    return bankKey + "_" + pCriteria.Classe;
                if (ContainsKey(bankKey))
                    return bankKey;
            }
            return pKey;
        }

        /// <summary>
        /// An attribute of an element of the user interface (the "skin"), such as the caption of a
        /// button, configured under "&lt;element&gt;_&lt;attribute&gt;"; "" when not configured.
        /// </summary>
        public string GetDORSARIOSkin(string pElement, string pAttribute)
        {
            object value = this[pElement + "_" + pAttribute];
            return value == null ? "" : value.ToString();
        }

        /// <summary>The reporting settings held, as a buffer, under REPORTING_PROP.</summary>
        public TrkReportingProperty ReportingPropertyFormat
        {
            get { return new TrkReportingProperty { Buffer = this[REPORTING_PROP] == null ? "" : this[REPORTING_PROP].ToString() }; }
        }

        public string WEBDBSTRING { get { return "WEBDBSTRING"; } }
        public string CLIENTEDBSTRING { get { return "CLIENTEDBSTRING"; } }
        public string VARIAZIONIDBSTRING { get { return "VARIAZIONIDBSTRING"; } }
        public string CONSUNTIVIDBSTRING { get { return "CONSUNTIVIDBSTRING"; } }
        public string DOMDBSTRING { get { return "DOMDBSTRING"; } }
        public string RICANADBSTRING { get { return "RICANADBSTRING"; } }
        public string INSTALLAZIONE { get { return "INSTALLAZIONE"; } }
        public string FSSERVICESPATH { get { return "FSSERVICESPATH"; } }
        public string FSWEBPATH { get { return "FSWEBPATH"; } }
        public string FSXLACLIENTPATH { get { return "FSXLACLIENTPATH"; } }
        public string WEBSERVICESPATH { get { return "WEBSERVICESPATH"; } }
        public string WEBSERVICESHOST { get { return "WEBSERVICESHOST"; } }
        public string LOG_ERROR_LEVEL { get { return "LOG_ERROR_LEVEL"; } }
        public string LOG_WARN_LEVEL { get { return "LOG_WARN_LEVEL"; } }
        public string LOG_INFO_LEVEL { get { return "LOG_INFO_LEVEL"; } }
        public string LOG_ERROR_PATH { get { return "LOG_ERROR_PATH"; } }
        public string LOG_ERROR_PATH_VAR { get { return "LOG_ERROR_PATH_VAR"; } }
        public string LOG_SQL_PATH { get { return "LOG_SQL_PATH"; } }
        public string LOG_FOLDER { get { return "LOG_FOLDER"; } }
        public string MAIL_FROM { get { return "MAIL_FROM"; } }
        public string SMTP_HOST_SERVER { get { return "SMTP_HOST_SERVER"; } }
        public string SMTP_CREDENTIAL { get { return "SMTP_CREDENTIAL"; } }
        public string REPORTING_PROP { get { return "REPORTING_PROP"; } }
        public string RICANA_ENTITYFORABIL { get { return "RICANA_ENTITYFORABIL"; } }
        public string RTX_PATH { get { return "RTX_PATH"; } }
        public string LOCK_FEED { get { return "LOCK_FEED"; } }
        public string XLANAMEVAR { get { return "XLANAMEVAR"; } }
        public string XLANAMEVAR_AUTO { get { return "XLANAMEVAR_AUTO"; } }
        public string XLANAMEVAR_BANCA { get { return "XLANAMEVAR_BANCA"; } }
        public string XLANAMEVAR_UTENTE { get { return "XLANAMEVAR_UTENTE"; } }
        public string CAPTION { get { return "CAPTION"; } }
    }
}
