/*
 * Lets a caller start a task without awaiting it and sends any exception to an optional callback.
 */
using System;
using System.Threading.Tasks;

namespace Bluetooth.Dralelin.Database
{
    public static class TaskExtensions
    {
        public static async void SafeFireAndForget(this Task task, bool returnToCallingContext, Action<Exception> onException = null)
        {
            try
            {
                await task.ConfigureAwait(returnToCallingContext);
            }
            catch (Exception ex) when (onException != null)
            {
                onException(ex);
            }
        }
    }
}
