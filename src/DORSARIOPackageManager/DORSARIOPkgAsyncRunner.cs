using DORSARIOMultiThreading;

namespace DORSARIOPackageManager
{
    /// <summary>
    /// Runner of asynchronous package executions: ExecuteAsync runs the package through it and
    /// hands it back as the running execution; the package is the sender of its done and error handlers.
    /// </summary>
    public class DORSARIOPkgAsyncRunner : DORSARIOThreadsRunner, RDBIPkgAsync
    {
    }
}
