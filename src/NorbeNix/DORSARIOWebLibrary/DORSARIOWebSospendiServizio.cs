using System;
using System.IO;
using DORSARIOFileUtility;

namespace NorbeNix.DORSARIOWebLibrary
{
    /// <summary>
    /// Suspends an environment of the web application while a batch works on it: the marker file
    /// &lt;folder&gt;\&lt;environment&gt;.sosp holds the user that suspended it, the installation and the time;
    /// the web application refuses work on a suspended environment.
    /// </summary>
    public class DORSARIOWebSospendiServizio
    {
        private readonly string _folder;
        private readonly string _user;
        private readonly IFileUtility _fileUtility;

        public DORSARIOWebSospendiServizio(string pFolder, string pUser, IFileUtility pFileUtility)
        {
            _folder = pFolder;
            _user = pUser;
            _fileUtility = pFileUtility;
        }

        private string _Marker(DORSARIOWebSospendiAmbiente.TipoAmbiente pAmbiente)
        {
            return _folder.TrimEnd('\\') + "\\" + pAmbiente + ".sosp";
        }

        /// <summary>Suspends the environment on behalf of the user given at construction.</summary>
        public void Sospendi(DORSARIOWebSospendiAmbiente.TipoAmbiente pAmbiente, string pMessaggio, string pInstallazione)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllLines(_Marker(pAmbiente), new string[] { _user, pInstallazione, DateTime.Now.ToString("yyyyMMddHHmmss"), pMessaggio });
        }

        /// <summary>The user that suspended the environment; "" when it is not suspended.</summary>
        public string GetUser(DORSARIOWebSospendiAmbiente.TipoAmbiente pAmbiente)
        {
            return _fileUtility.Exists(_Marker(pAmbiente)) ? File.ReadAllLines(_Marker(pAmbiente))[0] : "";
        }

        public void AnnullaSospendi(DORSARIOWebSospendiAmbiente.TipoAmbiente pAmbiente)
        {
            if (_fileUtility.Exists(_Marker(pAmbiente))) _fileUtility.Delete(_Marker(pAmbiente));
        }
    }
}
