namespace Dralelin.BackgroundService
{
    /// <summary>
    /// Sent through MessagingCenter with the key "StartLongRunningTask"; the platform starts its
    /// service, which starts the periodic jobs.
    /// </summary>
    public class StartLongRunningTask
    {
    }

    /// <summary>
    /// Sent through MessagingCenter with the key "StopLongRunningTask"; the platform stops its
    /// service, which stops the periodic jobs.
    /// </summary>
    public class StopLongRunningTask
    {
    }
}
