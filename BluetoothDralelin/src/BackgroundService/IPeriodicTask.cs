using System;
using System.Threading.Tasks;

namespace Dralelin.BackgroundService
{
    /// <summary>
    /// A job of the background service: StartJob runs once every Interval while the service runs.
    /// </summary>
    public interface IPeriodicTask
    {
        TimeSpan Interval { get; }

        Task<bool> StartJob();
    }
}
