// Stands in for Android.App.Service (Mono.Android). ContextWrapper.StartService/StopService call
// these as Android does.
using Android.Content;
using Android.OS;

namespace Android.App
{
    public abstract class Service : ContextWrapper
    {
        public abstract IBinder OnBind(Intent aIntent);

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent aIntent, StartCommandFlags aFlags, int aStartId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnDestroy()
        {
        }
    }

    public enum StartCommandResult
    {
        Sticky = 1
    }

    // A first start passes no flag (0).
    [System.Flags]
    public enum StartCommandFlags
    {
    }
}
