namespace DORSARIOPackageManager
{
    /// <summary>A package execution running in the background, as handed back by ExecuteAsync.</summary>
    public interface RDBIPkgAsync
    {
    }
}
