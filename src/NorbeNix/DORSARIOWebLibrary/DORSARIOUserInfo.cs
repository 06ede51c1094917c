using System.Data;
using System.Data.SqlClient;
using DORSARIODataManager;

namespace NorbeNix.DORSARIOWebLibrary
{
    /// <summary>
    /// The web session of a request, read by its SID from RDBWSSessionInfo; an unknown SID gives
    /// an empty SID and user.
    /// </summary>
    public class DORSARIOUserInfo
    {
        public DORSARIOUserInfo(PropertyBag pPropertyBag, string pSID)
        {
            SID = "";
            WEBUserID = "";
            using (DORSARIOConnection cn = new DORSARIOConnection(pPropertyBag[pPropertyBag.WEBDBSTRING].ToString()))
            {
                using (IDataReader dr = cn.GetDataReader("SELECT SID, WEBUserID FROM RDBWSSessionInfo WHERE SID=@SID", new SqlParameter("@SID", pSID)))
                {
                    if (dr.Read())
                    {
                        SID = dr["SID"].ToString().Trim();
                        WEBUserID = dr["WEBUserID"].ToString().Trim();
                    }
                }
                cn.CloseConnection();
            }
        }

        public string SID { get; private set; }
        public string WEBUserID { get; private set; }
    }
}
