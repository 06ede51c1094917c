using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DORSARIODataManager;
using DORSARIOStructManager;
using NorbeNix;

namespace DORSARIOPermission
{
    /// <summary>
    /// The permissions of the web users, on the web database: VWDUSR gives a user's profile,
    /// VWDPROFILI the tree of profiles (a profile inherits what its descendants are enabled to),
    /// VWDABIL the entities (REDVEN) of a bank each user may see, by entity type and point of view.
    /// </summary>
    public class DORSARIOWebPermission : IDisposable
    {
        private readonly DORSARIOConnection _connection;

        public DORSARIOWebPermission(PropertyBag pPropertyBag)
        {
            _connection = new DORSARIOConnection(pPropertyBag[pPropertyBag.WEBDBSTRING].ToString());
        }

        /// <summary>The profile of the user; "" when the user is unknown.</summary>
        public string GetProfile(string pUser)
        {
            object profile = _connection.GetSingleValue("SELECT PROFILO FROM VWDUSR WHERE UID=@UID", new SqlParameter("@UID", pUser));
            return profile == null || profile == DBNull.Value ? "" : profile.ToString().Trim();
        }

        /// <summary>The profile and all its descendants, as a quoted SQL list: 'P','P1','P2'.</summary>
        public string GetProfileSons(string pProfile)
        {
            List<string> profiles = new List<string> { pProfile ?? "" };
            for (int i = 0; i < profiles.Count; i++)
                using (IDataReader dr = _connection.GetDataReader("SELECT PROFILO FROM VWDPROFILI WHERE PROFILO_PADRE=@PADRE", new SqlParameter("@PADRE", profiles[i])))
                    while (dr.Read())
                        if (!profiles.Contains(dr["PROFILO"].ToString().Trim())) profiles.Add(dr["PROFILO"].ToString().Trim());
            return Comune.FormatCharSQLValue(string.Join(",", profiles), ',', '\'');
        }

        public bool IsUserAbil(string pUser, string pInstallazione, string pBanca, string pTipoEntita, string pPuntoDiVista, string pCodEntita)
        {
            return _UserEntities(pUser, pBanca, pTipoEntita, pPuntoDiVista).Elementi.ContainsKey(pCodEntita);
        }

        /// <summary>
        /// The entities of the type the user may see, as one structure; without pCheckAbil every
        /// entity of the type in REDVEN.
        /// </summary>
        public ArrayList GetUserParamPermission(string pUser, string pInstallazione, string pBanca, string pTipoEntita, string pPuntoDiVista, bool pCheckAbil)
        {
            return new ArrayList { pCheckAbil ? _UserEntities(pUser, pBanca, pTipoEntita, pPuntoDiVista) : _AllEntities(pBanca, pInstallazione, pTipoEntita) };
        }

        /// <summary>
        /// The entities the user may see for a parameter of a report, under the entity pCodEntita
        /// when one is given (entities are not nested here: that entity alone); a user enabled to no
        /// entity of the type and point of view is refused with code 1.
        /// </summary>
        public ArrayList GetUserParamPermission(string pUser, string pInstallazione, string pBanca, string pTipoEntita, string pParametro,
            string pPuntoDiVista, string pCodEntita, int pLivello, bool pCheckAbil)
        {
            ArrayList structures = GetUserParamPermission(pUser, pInstallazione, pBanca, pTipoEntita, pPuntoDiVista, pCheckAbil);
            Hashtable elements = ((DORSARIOStrutture)structures[0]).Elementi;
            if (!string.IsNullOrEmpty(pCodEntita))
                foreach (object key in new ArrayList(elements.Keys))
                    if (key.ToString() != pCodEntita.Trim()) elements.Remove(key);
            if (pCheckAbil && elements.Count == 0)
                throw new DORSARIOApplicationException(GetType(), 1, "Utente " + pUser + " non abilitato al parametro " + pParametro);
            return structures;
        }

        private DORSARIOStrutture _UserEntities(string pUser, string pBanca, string pTipoEntita, string pPuntoDiVista)
        {
            return _Structure("SELECT COD_ENTITA FROM VWDABIL WHERE UID=@UID AND BANCA=@BANCA AND TIPO_ENTITA=@TIPO AND PUNTO_DI_VISTA=@PDV",
                new SqlParameter("@UID", pUser), new SqlParameter("@BANCA", pBanca), new SqlParameter("@TIPO", pTipoEntita), new SqlParameter("@PDV", pPuntoDiVista ?? ""));
        }

        private DORSARIOStrutture _AllEntities(string pBanca, string pInstallazione, string pTipoEntita)
        {
            return _Structure("SELECT COD_ENTITA FROM REDVEN WHERE BANCA IN (@BANCA, @INST) AND TIPO_ENTITA=@TIPO",
                new SqlParameter("@BANCA", pBanca), new SqlParameter("@INST", pInstallazione), new SqlParameter("@TIPO", pTipoEntita));
        }

        private DORSARIOStrutture _Structure(string pSql, params SqlParameter[] pParams)
        {
            DORSARIOStrutture structure = new DORSARIOStrutture();
            using (IDataReader dr = _connection.GetDataReader(pSql, pParams))
                while (dr.Read())
                    structure.Elementi[dr["COD_ENTITA"].ToString().Trim()] = dr["COD_ENTITA"].ToString().Trim();
            return structure;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
