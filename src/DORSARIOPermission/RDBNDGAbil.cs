using System.Collections;
using System.Data.SqlClient;
using DORSARIODataManager;
using NorbeNix;

namespace DORSARIOPermission
{
    /// <summary>
    /// The customers (NDG) of a bank that a user may see: those the user is enabled to in VWDABIL
    /// under the entity type that stands for customers (RICANA_ENTITYFORABIL).
    /// </summary>
    public class RDBNDGAbil
    {
        private readonly PropertyBag _propBag;
        private readonly string _user;
        private readonly string _banca;
        private readonly string _entityForAbil;

        public RDBNDGAbil(PropertyBag pPropertyBag, string pUser, string pBanca, string pEntityForAbil)
        {
            _propBag = pPropertyBag;
            _user = pUser;
            _banca = pBanca;
            _entityForAbil = pEntityForAbil;
        }

        /// <summary>The NDGs of the list the user may see.</summary>
        public ArrayList GetNDGAbil(string[] pNdgs)
        {
            ArrayList enabled = new ArrayList();
            using (DORSARIOConnection cn = new DORSARIOConnection(_propBag[_propBag.WEBDBSTRING].ToString()))
            {
                foreach (string ndg in pNdgs)
                    if (cn.GetSingleValue("SELECT COD_ENTITA FROM VWDABIL WHERE UID=@UID AND BANCA=@BANCA AND TIPO_ENTITA=@TIPO AND COD_ENTITA=@NDG",
                        new SqlParameter("@UID", _user), new SqlParameter("@BANCA", _banca), new SqlParameter("@TIPO", _entityForAbil), new SqlParameter("@NDG", ndg.Trim())) != null)
                        enabled.Add(ndg);
                cn.CloseConnection();
            }
            return enabled;
        }
    }
}
