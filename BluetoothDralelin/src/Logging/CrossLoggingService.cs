using System;
using System.Threading;

namespace Dralelin.Logging
{
    /// <summary>
    /// Gives the one logging service of the application. It is created on first use, so nothing
    /// has to initialise it.
    /// </summary>
    public static class CrossLoggingService
    {
        private static readonly Lazy<ILoggingService> mImplementation =
            new Lazy<ILoggingService>(() => new NLogLoggingService(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static ILoggingService Current
        {
            get
            {
                return mImplementation.Value;
            }
        }
    }
}
