using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DORSARIODataManager;

namespace NorbeNix
{
    /// <summary>
    /// Options of the web database, table RWDOPT (TIPO, ENTITA, OPZIONE, CODICE, VALORE): an option
    /// is set for the system (TIPO 'S', ENTITA 'SYSTEM') or for a bank (TIPO 'B', ENTITA the bank).
    /// </summary>
    public class WOption
    {
        private readonly PropertyBag _propBag;

        public WOption(PropertyBag pPropertyBag)
        {
            _propBag = pPropertyBag;
        }

        public string TIPO_SYSTEM { get { return "S"; } }
        public string ENTITA_SYSTEM { get { return "SYSTEM"; } }
        public string TIPO_BANCA { get { return "B"; } }
        public string OPTION_VARIAZIONI_BUDGET { get { return "VARIAZIONI_BUDGET"; } }
        public string OPTION_VARIAZIONI_BUDGET_RTXOPTION { get { return "VARIAZIONI_BUDGET_RTXOPTION"; } }
        public string VAR_COLONNE_NO_EXPORT { get { return "VAR_COLONNE_NO_EXPORT"; } }
        public string BUDGET_CS { get { return "BUDGET_CS"; } }
        public string BDG_MENU_EXCEL { get { return "BDG_MENU_EXCEL"; } }
        public string DISABLE_EXCEL_BTN_CLOSE { get { return "DISABLE_EXCEL_BTN_CLOSE"; } }

        private List<string[]> _Read(string pSql, params SqlParameter[] pParams)
        {
            List<string[]> rows = new List<string[]>();
            using (DORSARIOConnection cn = new DORSARIOConnection(_propBag[_propBag.WEBDBSTRING].ToString()))
            {
                using (IDataReader dr = cn.GetDataReader(pSql, pParams))
                {
                    while (dr.Read())
                    {
                        string[] row = new string[dr.FieldCount];
                        for (int i = 0; i < dr.FieldCount; i++)
                            row[i] = dr.IsDBNull(i) ? "" : dr.GetValue(i).ToString().Trim();
                        rows.Add(row);
                    }
                }
                cn.CloseConnection();
            }
            return rows;
        }

        /// <summary>The value of the option; null when it is not set.</summary>
        public string GetOption(string pTipo, string pEntita, string pOpzione, string pCodice)
        {
            List<string[]> rows = _Read("SELECT VALORE FROM RWDOPT WHERE TIPO=@TIPO AND ENTITA=@ENTITA AND OPZIONE=@OPZIONE AND CODICE=@CODICE",
                new SqlParameter("@TIPO", pTipo), new SqlParameter("@ENTITA", pEntita),
                new SqlParameter("@OPZIONE", pOpzione), new SqlParameter("@CODICE", pCodice));
            return rows.Count == 0 ? null : rows[0][0];
        }

        /// <summary>The value of the option; pDefault when it is not set.</summary>
        public string GetOption(string pTipo, string pEntita, string pOpzione, string pCodice, string pDefault)
        {
            return GetOption(pTipo, pEntita, pOpzione, pCodice) ?? pDefault;
        }

        public bool ExistOption(string pTipo, string pEntita, string pOpzione, string pCodice)
        {
            return GetOption(pTipo, pEntita, pOpzione, pCodice) != null;
        }

        /// <summary>Every code of the option with its value, as { CODICE, VALORE }.</summary>
        public List<string[]> GetListOption(string pTipo, string pEntita, string pOpzione)
        {
            return _Read("SELECT CODICE, VALORE FROM RWDOPT WHERE TIPO=@TIPO AND ENTITA=@ENTITA AND OPZIONE=@OPZIONE ORDER BY CODICE",
                new SqlParameter("@TIPO", pTipo), new SqlParameter("@ENTITA", pEntita), new SqlParameter("@OPZIONE", pOpzione));
        }

        /// <summary>
        /// The entities that set the code of the option, grouped by type; pTipo, when not null,
        /// keeps one type only.
        /// </summary>
        public Dictionary<string, List<string>> GetListEntities(string pOpzione, string pCodice, string pTipo)
        {
            Dictionary<string, List<string>> entities = new Dictionary<string, List<string>>();
            foreach (string[] row in _Read("SELECT TIPO, ENTITA FROM RWDOPT WHERE OPZIONE=@OPZIONE AND CODICE=@CODICE ORDER BY TIPO, ENTITA",
                new SqlParameter("@OPZIONE", pOpzione), new SqlParameter("@CODICE", pCodice)))
            {
                if (pTipo != null && row[0] != pTipo) continue;
                if (!entities.ContainsKey(row[0])) entities[row[0]] = new List<string>();
                entities[row[0]].Add(row[1]);
            }
            return entities;
        }
    }
}
