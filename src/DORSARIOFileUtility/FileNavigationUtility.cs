using System;
using System.IO;

namespace DORSARIOFileUtility
{
    /// <summary>
    /// The service's files live in a remote store, reached by path; the service works on local
    /// copies, downloaded before use and uploaded after. A failed transfer answers false.
    /// </summary>
    public class FileNavigationUtility : FileSystemUtility
    {
        /// <summary>The files of a folder of the store that match the pattern.</summary>
        public string[] GetFiles(string pFolder, string pPattern)
        {
            return Directory.Exists(pFolder) ? Directory.GetFiles(pFolder, pPattern) : new string[0];
        }

        public bool Download(string pRemotePath, string pLocalPath)
        {
            return _Copy(pRemotePath, pLocalPath);
        }

        public bool Upload(string pLocalPath, string pRemotePath)
        {
            return _Copy(pLocalPath, pRemotePath);
        }

        private static bool _Copy(string pFrom, string pTo)
        {
            try
            {
                string folder = Path.GetDirectoryName(pTo);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.Copy(pFrom, pTo, true);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
