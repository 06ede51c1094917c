namespace DORSARIOFileUtility
{
    /// <summary>Access to the files of the service's file system.</summary>
    public interface IFileUtility
    {
        bool Exists(string pPath);
        void Delete(string pPath);
    }
}
