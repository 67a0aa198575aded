namespace Dralelin.Logging
{
    /// <summary>
    /// Writes one entry to the application log. The format and its arguments follow string.Format.
    /// </summary>
    public interface ILoggingService
    {
        void Info(string format, params object[] args);

        void Warn(string format, params object[] args);

        void Error(string format, params object[] args);
    }
}
