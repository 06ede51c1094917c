using System;
using System.Collections;
using NorbeNix;

namespace DORSARIOPermission
{
    /// <summary>The permissions of the web users: their profile and the entities they may see.</summary>
    public class DORSARIOWebPermission : IDisposable
    {
        private readonly PropertyBag _propBag;

        public DORSARIOWebPermission(PropertyBag pPropertyBag)
        {
            _propBag = pPropertyBag;
        }

        public string GetProfile(string pUser)
        {
            throw new NotImplementedException();
        }

        public string GetProfileSons(string pProfile)
        {
            throw new NotImplementedException();
        }

        public bool IsUserAbil(string pUser, string pInstallazione, string pBanca, string pTipoEntita, string pPuntoDiVista, string pCodEntita)
        {
            throw new NotImplementedException();
        }

        public ArrayList GetUserParamPermission(string pUser, string pInstallazione, string pBanca, string pTipoEntita, string pPuntoDiVista, bool pCheckAbil)
        {
            throw new NotImplementedException();
        }

        public ArrayList GetUserParamPermission(string pUser, string pInstallazione, string pBanca, string pTipoEntita, string pParametro,
            string pPuntoDiVista, string pCodEntita, int pLivello, bool pCheckAbil)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}
