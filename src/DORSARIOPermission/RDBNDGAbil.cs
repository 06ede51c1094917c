using System;
using System.Collections;
using NorbeNix;

namespace DORSARIOPermission
{
    /// <summary>The customers (NDG) of a bank that a user may see.</summary>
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

        public ArrayList GetNDGAbil(string[] pNdgs)
        {
            throw new NotImplementedException();
        }
    }
}
