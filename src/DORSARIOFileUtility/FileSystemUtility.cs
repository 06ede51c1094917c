/*
 * Answers IFileUtility by going straight to the local disk through File, with no mapping or
 * copying of paths.
 */
using System.IO;

namespace DORSARIOFileUtility
{
    /// <summary>The service's files are local files.</summary>
    public class FileSystemUtility : IFileUtility
    {
        public bool Exists(string pPath)
        {
            return File.Exists(pPath);
        }

        public void Delete(string pPath)
        {
            File.Delete(pPath);
        }
    }
}
